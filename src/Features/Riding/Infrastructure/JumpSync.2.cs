using KydlCore.Common;
using UnityEngine;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure;

/// <summary>
/// Sends a mount's jump to every client through a routed RPC. Each client that has the mount loaded
/// plays the jump clip on it.
/// </summary>
internal static class JumpSync
{
    /// <summary>
    /// Sender and receivers must register this same name.
    /// </summary>
    internal const string Rpc = "WelbeTec_Jump_v1";

    /// <summary>
    /// The instance last registered on. A new ZRoutedRpc gets the receiver again.
    /// </summary>
    private static ZRoutedRpc? _registered;

    /// <summary>Registers the receiver once a ZRoutedRpc exists.</summary>
    internal static bool Register()
    {
        var routed = ZRoutedRpc.instance;
        if (routed != null && routed != _registered)
        {
            // The single ZDOID parameter must match the argument sent in Broadcast.
            routed.Register<ZDOID>(Rpc, OnJump);
            _registered = routed;
            ModLog.Verbose($"JumpSync: RPC {Rpc} registered");
        }

        var registered = routed != null && routed == _registered;
        if (ModLog.IsDue("JumpSync.Register", 10))
        {
            ModLog.Verbose($"JumpSync.Register: {(routed == null ? "no ZRoutedRpc yet" : "ok")} -> {registered}");
        }

        return registered;
    }

    /// <summary>Tells every client to play the jump clip on this mount.</summary>
    internal static bool Broadcast(Character mount)
    {
        var view = mount != null ? mount.GetComponent<ZNetView>() : null;
        var sent = ZRoutedRpc.instance != null && view != null && view.IsValid();
        if (sent)
        {
            // Only the mount's id is sent. Jump state is not stored in the ZDO, so a client that
            // loads the mount later never sees the jump.
            ZRoutedRpc.instance!.InvokeRoutedRPC(0, Rpc, view!.GetZDO().m_uid);
        }

        ModLog.Verbose($"JumpSync.Broadcast: {(mount != null ? mount.m_name : "<none>")} sent {sent}");
        return sent;
    }

    private static void OnJump(long sender, ZDOID id)
    {
        var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        // StartOn runs only for a mount loaded on this client.
        var applied = instance != null && JumpClipPlayer.StartOn(instance);
        ModLog.Decision($"jump of {(instance != null ? instance.name : id.ToString())} seen here", applied ? "jump clip" : "game pose",
            $"RPC from {sender}, loaded {instance != null}");
    }
}
