/*
 * Register binds OnBackStep to the routed RPC again only when ZRoutedRpc.instance is a different
 * object from the one last used. Broadcast sends the mount's ZDO id, the back flag and the style
 * as an int. Each receiver finds the id in its ZNetScene, and Apply starts or stops
 * BackwardWalkPlayer on that object. ApplyFromZdo reads the same two values from ZDO keys instead.
 */
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    //Shares the back step of a mount with every client: the mod's own routed RPC
    //carries the mount's ZDO id, and each client shows it on its local view
    //through BackwardWalkPlayer.
    internal static class BackwardWalkSync
    {
        internal const string Rpc = "WelbeTec_BackStep_v1";

        private static ZRoutedRpc _registered;

        internal static bool Register()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc != null && rpc != _registered)
            {
                rpc.Register<ZDOID, bool, int>(Rpc, OnBackStep);
                _registered = rpc;
                ModLog.Verbose($"BackwardWalkSync: RPC {Rpc} registered");
            }
            // True only when the current instance carries the handler, and false while
            // ZRoutedRpc.instance is still null.
            bool done = rpc != null && rpc == _registered;
            ModLog.Verbose($"BackwardWalkSync.Register: {(rpc == null ? "no ZRoutedRpc yet" : "ok")} -> {done}");
            return done;
        }

        internal static void Broadcast(Character mount, bool back, BackwardAnimation style)
        {
            var view = mount != null ? mount.GetComponent<ZNetView>() : null;
            if (ZRoutedRpc.instance != null && view != null && view.IsValid())
            {
                // Target 0L addresses every peer. The style travels as an int to match the
                // registered ZDOID, bool, int signature and is cast back in OnBackStep.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, view.GetZDO().m_uid, back, (int)style);
                ModLog.Verbose($"BackwardWalkSync.Broadcast: {mount.m_name} back {back} style {style}");
            }
            else
            {
                ModLog.Verbose($"BackwardWalkSync.Broadcast: not sent (rpc {ZRoutedRpc.instance != null}, view " +
                               $"valid {view != null && view.IsValid()})");
            }
        }

        //Applies the state the mount's ZDO carries to the local view, for newly
        //loaded instances (the RPC below covers the rest).
        internal static void ApplyFromZdo(Character mount)
        {
            var view = mount != null ? mount.GetComponent<ZNetView>() : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;

            // Missing keys default to false and 0, so a mount with nothing stored is left as it
            // is.
            if (zdo != null && zdo.GetBool("WelbeTec_back", false))
            {
                Apply(mount.gameObject, true, (BackwardAnimation)zdo.GetInt("WelbeTec_style", 0), "ZDO on load");
                return;
            }
            ModLog.Every("BackwardWalkSync.ApplyFromZdo", 10, "BackwardWalkSync: " + (mount != null ? mount.m_name : "<none>") + " loaded here, its ZDO says " +
                            "WelbeTec_back = false (ZDO " + (zdo != null ? "read" : "not available") + "), so it is not shown stepping back");
        }

        private static void OnBackStep(long sender, ZDOID id, bool back, int style)
        {
            // FindInstance gives null when the mount is not loaded on this client, and the message
            // is then only logged.
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (go != null) Apply(go, back, (BackwardAnimation)style, $"RPC from {sender}");
            else ModLog.Verbose($"BackwardWalkSync.OnBackStep: mount {id} is not loaded here (back {back}) - its ZDO is read when it " +
                                $"loads");
        }

        private static void Apply(GameObject go, bool back, BackwardAnimation style, string why)
        {
            // The back flag picks StartOn with the style or StopOn; the result only feeds the log.
            bool applied = back ? BackwardWalkPlayer.StartOn(go, style) : BackwardWalkPlayer.StopOn(go, "back step ended");
            ModLog.Decision("back step of " + go.name + " seen here", back ? "show style " + style : "normal",
                $"{why}, applied {applied}");
        }
    }
}
