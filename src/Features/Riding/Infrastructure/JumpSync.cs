/*
 * Relays the start of a jump to every client through one routed RPC that carries the mount's ZDO
 * id. Register has to be called until it returns true. Broadcast sends the id, and OnJump on each
 * receiver looks up its own copy of the mount and starts the jump clip there.
 */
using KydlCore.Common;
using UnityEngine;

namespace WelbeTec.Features.Riding.Infrastructure
{
    // Only the owner knows when a jump starts, so it tells every other client once and each of them
    // plays the jump clip on its copy of the mount.
    internal static class JumpSync
    {
        internal const string Rpc = "WelbeTec_Jump_v1";
        /// <summary>
        /// The ZRoutedRpc instance the handler was registered on. A new instance differs from it
        /// and is registered again, while the same instance is never registered twice.
        /// </summary>
        private static ZRoutedRpc _registered;

        // Re-attempted until the instance exists: the game creates it some frames after the mod loads
        // and it can be replaced later.
        internal static bool Register()
        {
            var routed = ZRoutedRpc.instance;
            if (routed != null && routed != _registered)
            {
                routed.Register<ZDOID>(Rpc, OnJump);
                _registered = routed;
                ModLog.Verbose("JumpSync: RPC " + Rpc + " registered");
            }
            var ready = routed != null && routed == _registered;
            if (ModLog.IsDue("JumpSync.Register", 10.0))
            {
                ModLog.Verbose("JumpSync.Register: " + (routed == null ? "no ZRoutedRpc yet" : "ok") + $" -> {ready}");
            }
            return ready;
        }

        internal static bool Broadcast(Character mount)
        {
            var view = mount != null ? mount.GetComponent<ZNetView>() : null;
            var sent = ZRoutedRpc.instance != null && view != null && view.IsValid();
            if (sent)
            {
                // Only the ZDO id travels, and each receiver resolves it to its own copy of the
                // mount.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, view.GetZDO().m_uid);
            }
            ModLog.Verbose($"JumpSync.Broadcast: {(mount != null ? mount.m_name : "<none>")} sent {sent}");
            return sent;
        }

        private static void OnJump(long sender, ZDOID id)
        {
            // A mount not loaded on this client gives null, so no clip plays; the outcome is only
            // logged.
            var mount = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var played = mount != null && JumpClipPlayer.StartOn(mount);
            ModLog.Decision("jump of " + (mount != null ? mount.name : id.ToString()) + " seen here",
                played ? "jump clip" : "game pose", $"RPC from {sender}, loaded {mount != null}");
        }
    }
}
