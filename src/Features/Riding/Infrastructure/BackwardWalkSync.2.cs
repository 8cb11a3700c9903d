/*
 * Carries a mount's back-step state between clients and turns it into a started or stopped
 * BackwardWalkPlayer. Register binds OnBackStep to the routed RPC and has to run once a ZRoutedRpc
 * exists. Broadcast sends the mount's ZDO id, flag and style, and OnBackStep finds the loaded
 * instance and passes them to Apply. A mount that was not loaded when the RPC arrived is handled
 * by ApplyFromZdo, which reads two ZDO keys instead.
 */
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure;

/// <summary>
/// Makes a mount's backwards walk visible to every client. A routed RPC sends each change to all
/// clients. A mount that loads on a client later reads the state from its ZDO.
/// </summary>
internal static class BackwardWalkSync
{
    /// <summary>
    /// Name shared by sender and receiver. The payload order ZDOID, bool, int must match between
    /// Register and Broadcast.
    /// </summary>
    internal const string Rpc = "WelbeTec_BackStep_v1";

    /// <summary>
    /// The ZRoutedRpc the handler is bound to. Comparing against it avoids a second registration on
    /// the same instance and re-registers when a new instance appears.
    /// </summary>
    private static ZRoutedRpc? _registered;

    /// <summary>Registers the receiver once a ZRoutedRpc exists.</summary>
    internal static bool Register()
    {
        var routed = ZRoutedRpc.instance;
        if (routed != null && routed != _registered)
        {
            routed.Register<ZDOID, bool, int>(Rpc, OnBackStep);
            _registered = routed;
            ModLog.Verbose($"BackwardWalkSync: RPC {Rpc} registered");
        }

        // True only when the current instance carries the handler, so callers can retry while it
        // is false.
        var registered = routed != null && routed == _registered;
        ModLog.Verbose($"BackwardWalkSync.Register: {(routed == null ? "no ZRoutedRpc yet" : "ok")} -> {registered}");
        return registered;
    }

    /// <summary>Sends the mount's back-step state to every client.</summary>
    internal static void Broadcast(Character mount, bool back, BackwardAnimation style)
    {
        var view = mount != null ? mount.GetComponent<ZNetView>() : null;
        if (ZRoutedRpc.instance != null && view != null && view.IsValid())
        {
            // Sends the ZDO uid so each receiver can look the mount up by id; the style goes as an
            // int and is cast back on arrival.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, view.GetZDO().m_uid, back, (int)style);
            ModLog.Verbose($"BackwardWalkSync.Broadcast: {mount!.m_name} back {back} style {style}");
        }
        else
        {
            ModLog.Verbose($"BackwardWalkSync.Broadcast: not sent (rpc {ZRoutedRpc.instance != null}, view valid {view != null && view.IsValid()})");
        }
    }

    /// <summary>Shows a mount that loads here as stepping back if its ZDO says so.</summary>
    internal static void ApplyFromZdo(Character mount)
    {
        var view = mount != null ? mount.GetComponent<ZNetView>() : null;
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        // A missing back key counts as false, and a missing style key reads 0 before the cast.
        if (zdo != null && zdo.GetBool("WelbeTec_back", false))
        {
            Apply(mount!.gameObject, true, (BackwardAnimation)zdo.GetInt("WelbeTec_style", 0), "ZDO on load");
        }
        else
        {
            ModLog.Every("BackwardWalkSync.ApplyFromZdo", 10,
                $"BackwardWalkSync: {(mount != null ? mount.m_name : "<none>")} loaded here, its ZDO says WelbeTec_back = false " +
                $"(ZDO {(zdo != null ? "read" : "not available")}), so it is not shown stepping back");
        }
    }

    private static void OnBackStep(long sender, ZDOID id, bool back, int style)
    {
        // FindInstance gives null when this client has no loaded object for the id.
        var instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        if (instance != null)
        {
            Apply(instance, back, (BackwardAnimation)style, $"RPC from {sender}");
        }
        else
        {
            ModLog.Verbose($"BackwardWalkSync.OnBackStep: mount {id} is not loaded here (back {back}) - its ZDO is read when it loads");
        }
    }

    private static void Apply(GameObject go, bool back, BackwardAnimation style, string why)
    {
        // A true flag starts the player with the style, which stops it instead for Moonwalk; a
        // false flag stops and removes it.
        var applied = back ? BackwardWalkPlayer.StartOn(go, style) : BackwardWalkPlayer.StopOn(go, "back step ended");
        ModLog.Decision($"back step of {go.name} seen here", back ? $"show style {style}" : "normal",
            $"{why}, applied {applied}");
    }
}
