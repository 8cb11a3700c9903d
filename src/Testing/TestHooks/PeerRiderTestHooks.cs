/*
 * Sets up the peer-rider scenario in one call. PeerRider checks for a valid mount view and a local
 * player, then uses FindOtherPlayer to pick the first character ZDO of another user. It writes
 * that user into the mount's ZDO, starts a PeerSeat on the mount and registers the mount with
 * FlightRecorder through TrackMount, whose callback is MountFacts. The report gathers each step's
 * outcome, so a partial success shows in the verdict.
 */
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;

namespace WelbeTec.Testing.TestHooks
{
    // End-to-end check of a mount ridden by another player: one handshake
    // writes another player's user id as the test mount's user, seats that
    // player's character on the saddle through a PeerSeat component and
    // hands the mount to the flight recorder, so the mount's own lines show
    // what happens while a remote character sits in the saddle.
    internal static class PeerRiderTestHooks
    {
        // Writes another player's user id as the test mount's user straight
        // into the mount's ZDO, seats that player's character and tracks
        // the mount.
        [TestHook("WelbeTec.peerRider")]
        private static string PeerRider()
        {
            UnityEngine.GameObject mount = RidingTestHooks.TestMount;
            ZNetView view = mount != null ? mount.GetComponent<ZNetView>() : null;
            Player player = Player.m_localPlayer;
            // IsValid is checked before any ZDO access; every failed precondition gives the same
            // answer, and the log says which one failed.
            if (view == null || !view.IsValid() || player == null || ZNet.instance == null)
            {
                ModLog.Warn("PeerRiderTestHooks.PeerRider: mount " +
                            (view != null && view.IsValid()) + ", player " + (player != null) +
                            ", ZNet " + (ZNet.instance != null));
                return "no mount or no player";
            }

            // The local user id, so the local player's own character is never picked as the peer.
            long mine = player.GetZDOID().UserID;
            ZDO other = FindOtherPlayer(mine, out int characters);
            if (other == null)
            {
                ModLog.Warn("PeerRiderTestHooks.PeerRider: no other player's character among " +
                            characters + " (mine " + mine + ")");
                return "no other player";
            }

            // Written directly on the mount's ZDO without asking for ownership; the report shows
            // whether this client owns it.
            view.GetZDO().Set(ZDOVars.s_user, other.m_uid.UserID);
            // Reuses a PeerSeat from an earlier call, and Begin restarts it with the new rider.
            PeerSeat seat = mount.GetComponent<PeerSeat>() ?? mount.AddComponent<PeerSeat>();
            bool seated = seat.Begin(other);
            bool tracked = TrackMount(mount);
            // Measured from the rider's ZDO position before PeerSeat has moved it in any later
            // frame.
            float distance = UnityEngine.Vector3.Distance(other.GetPosition(), mount.transform.position);
            string report = "user set " + other.m_uid.UserID + ", seated " + seated +
                            ", rider " + distance.ToString("0.0") + " m from the mount (saddle range 10 " +
                            "m), owner me " + view.IsOwner() + ", tracked " + tracked;
            ModLog.Info("PeerRiderTestHooks.PeerRider: " + report);
            return report;
        }

        // First character, by ZDO, whose user id is not this client's own.
        private static ZDO FindOtherPlayer(long mine, out int characters)
        {
            ZDO found = null;
            characters = 0;
            // Counts every character ZDO, even after a match, so the warning can say how many were
            // checked.
            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                characters++;
                // Keeps the first match only, so enumeration order decides which peer is chosen
                // when there are several.
                if (found == null && zdo.m_uid.UserID != mine)
                {
                    found = zdo;
                }
            }

            ModLog.Verbose("PeerRiderTestHooks.FindOtherPlayer: " + characters + " character(s), mine " +
                           mine + " -> " + found);
            return found;
        }

        // Hands the test mount to the flight recorder with a facts callback
        // over its saddle, MonsterAI and character state.
        private static bool TrackMount(UnityEngine.GameObject mount)
        {
            Sadle saddle = mount.GetComponentInChildren<Sadle>();
            MonsterAI ai = mount.GetComponent<MonsterAI>();
            Character character = mount.GetComponent<global::Character>();
            // MountFacts needs all three.
            if (saddle == null || ai == null || character == null)
            {
                ModLog.Warn("PeerRiderTestHooks.TrackMount: saddle " + (saddle != null) +
                            ", MonsterAI " + (ai != null) + ", character " + (character != null) +
                            " - not tracked");
                return saddle != null && ai != null && character != null;
            }

            // The lambda captures these three components, so the facts are read afresh every time
            // the recorder calls it.
            bool tracked = FlightRecorder.Track(character, "WelbeTec peer-ridden test mount",
                () => MountFacts(saddle, ai, character));
            ModLog.Verbose("PeerRiderTestHooks.TrackMount: " + mount.name + " tracked " + tracked + " - " +
                           MountFacts(saddle, ai, character));
            return tracked;
        }

        private static string MountFacts(Sadle saddle, MonsterAI ai, global::Character character)
        {
            // Traverse reads private fields of the saddle and AI by name through reflection, at
            // the moment MountFacts runs.
            Traverse saddleState = Traverse.Create(saddle);
            Traverse aiState = Traverse.Create(ai);
            UnityEngine.Vector3 control = saddleState.Field("m_controlDir").GetValue<UnityEngine.Vector3>();
            UnityEngine.Vector3 move = character.GetMoveDir();
            UnityEngine.GameObject follow = ai.GetFollowTarget();
            global::Character target = aiState.Field("m_targetCreature").GetValue<global::Character>();
            // m_speed is read untyped and printed through its own ToString.
            return "validUser=" + saddle.HaveValidUser() + " speed=" +
                   saddleState.Field("m_speed").GetValue() + " control=(" +
                   control.x.ToString("0.##") + "," + control.z.ToString("0.##") + ") " +
                   "move=(" + move.x.ToString("0.##") + "," + move.z.ToString("0.##") + ") run=" +
                   character.IsRunning() + " follow=" + (follow != null ? follow.name : "none") + " " +
                   "target=" + (target != null ? target.m_name : "none") + " alerted=" + ai.IsAlerted() + " " +
                   "randomTarget=" + aiState.Field("m_randomMoveTarget").GetValue<UnityEngine.Vector3>() + " " +
                   "reachedRandom=" + aiState.Field("m_reachedRandomMoveTarget").GetValue<bool>();
        }
    }
}
