using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Features.Riding.Domain;
using WelbeTec.Features.Riding.Infrastructure;
using WelbeTec.Testing.TestHooks;

namespace WelbeTec.Integrations.Harmony
{
    /// <summary>
    /// Replaces Sadle.ApplyControlls with the mod's steering: the pressed move direction and the
    /// look direction go through the steering state, and the mount's Controls RPC is sent with
    /// the move direction while backing and the facing otherwise, the speed and the ride skill.
    /// Sprint is dropped when mount sprint is disabled. Falls back to the vanilla method when
    /// steering is off or there is no player, mount or valid view.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
    internal static class SadleApplyControllsPatch
    {
        /// <summary>The mount's controls RPC.</summary>
        private const string ControlsRpc = "Controls";

        private static bool Prefix(Sadle __instance, Vector3 moveDir, Vector3 lookDir, ref bool run, bool autoRun, bool block, Character ___m_character, ZNetView ___m_nview)
        {
            // Sprint is blocked both before and after the test input, since the test input can set
            // run again.
            BlockSprint(ref run, "keys");
            bool vanilla = !RidingFeature.SteeringOn || Player.m_localPlayer == null || ___m_character == null || ___m_nview == null || !___m_nview.IsValid();
            if (vanilla)
            {
                if (ModLog.IsDue("SadleApplyControllsPatch.vanilla", 5.0))
                    ModLog.Verbose(string.Format("SadleApplyControllsPatch: vanilla controls (steering on {0}, player {1}, view valid {2})",
                        RidingFeature.SteeringOn, Player.m_localPlayer != null, ___m_nview != null && ___m_nview.IsValid()));
                // true here lets the vanilla ApplyControlls run.
                return vanilla;
            }
            // Test input replaces the key direction before steering, so tests go through the same
            // path as real keys.
            bool testInput = RideTestInput.Apply(ref moveDir, ref run);
            BlockSprint(ref run, "test input");
            MountSteerState state = MountSteering.For(__instance, ___m_character);
            RideCommand command = MountSteering.Steer(state, moveDir, lookDir, run, autoRun, block, ___m_nview.IsOwner());
            // While backing the RPC carries the move direction; otherwise the facing, which the
            // look drives.
            Vector3 direction = state.Back ? state.Move : state.Face;
            float skill = Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
            // The speed is sent as its int value.
            ___m_nview.InvokeRPC(ControlsRpc, direction, (int)command.Speed, skill);
            ModLog.Every("SadleApplyControllsPatch.sent", 2.0, string.Format(
                "SadleApplyControllsPatch: sent {0} dir=({1:0.##},{2:0.##}) speed={3} skill={4:0.##} back={5} testInput={6}",
                ControlsRpc, direction.x, direction.z, command.Speed, skill, state.Back, testInput));
            // false here skips the vanilla method, because the controls were already sent.
            return vanilla;
        }

        private static void BlockSprint(ref bool run, string from)
        {
            if (run && RidingFeature.SprintBlocked)
            {
                run = false;
                if (ModLog.IsDue("SadleApplyControllsPatch.noSprint", 5.0))
                    ModLog.Verbose("SadleApplyControllsPatch: sprint ignored (" + from + ", Enable Mount Sprint off)");
            }
        }
    }
}
