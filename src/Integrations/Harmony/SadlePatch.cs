/*
 * Harmony patches on the saddle and input classes that take over steering of a ridden mount. The
 * ApplyControlls prefix turns the rider's input into per-saddle MountSteering state and sends it
 * as the Controls RPC, skipping the game's method unless steering is off or the player or view is
 * missing. The UpdateRiding postfix later reads that same state to push a backing mount backwards.
 * Awake registers the mod's RPCs and restores a stored back step, ResetControlls clears the state,
 * and the animation prefix flips a backing mount's negative forward speed.
 */
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Configuration;
using WelbeTec.Core;
using WelbeTec.Features.Riding.Domain;
using WelbeTec.Features.Riding.Infrastructure;
using WelbeTec.Testing;

namespace WelbeTec.Integrations.Harmony
{
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
    internal static class SadleApplyControllsPatch
    {
        private const string ControlsRpc = "Controls";

        /// <summary>
        /// Harmony prefix: returning true lets the game's ApplyControlls run, and returning false
        /// skips it. The triple-underscore parameters are the saddle's private m_character and
        /// m_nview fields, injected by Harmony.
        /// </summary>
        private static bool Prefix(Sadle __instance,
                                   Vector3 moveDir, Vector3 lookDir, ref bool run,
                                   bool autoRun, bool block,
                                   Character ___m_character, ZNetView ___m_nview)
        {
            // Runs before the vanilla check. Because run is passed by ref, the game's own method
            // also receives run = false when sprint is blocked for this mount.
            BlockSprint(ref run, "keys", ___m_character);

            bool noPlayer = Player.m_localPlayer == null || ___m_character == null;
            bool noView = ___m_nview == null || !___m_nview.IsValid();
            bool steering = RidingFeature.SteeringOnFor(___m_character);
            // Any one of these hands control back to the game: steering off for this mount, no
            // local player or mount, or no valid network view.
            bool vanilla = !steering || noPlayer || noView;

            if (vanilla)
            {
                if (ModLog.IsDue("SadleApplyControllsPatch.vanilla", 5))
                    ModLog.Verbose($"SadleApplyControllsPatch: vanilla controls " +
                                   $"(steering on {steering}, " +
                                   $"player {Player.m_localPlayer != null}, " +
                                   $"view valid {(___m_nview != null && ___m_nview.IsValid())})");
                return vanilla;
            }

            // The test hook may overwrite both the move direction and the run flag; its returned
            // bool only feeds the log.
            bool testInput = Testing.TestHooks.RideTestInput.Apply(ref moveDir, ref run);
            BlockSprint(ref run, "test input", ___m_character);   //the test input also sets the run bool

            var state = MountSteering.For(__instance, ___m_character);
            var command = MountSteering.Steer(state, moveDir, lookDir, run, autoRun, block, ___m_nview.IsOwner());

            // While backing, the RPC carries the movement vector rather than the facing, so the
            // direction sent matches what StepBack later feeds to SetMoveDir.
            Vector3 controlsDir = state.Back ? state.Move : state.Face;
            float skill = Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);

            // On this path the original method is skipped, so this RPC carries the direction, the
            // speed as an int and the rider's Ride skill factor to the mount's view.
            ___m_nview.InvokeRPC(ControlsRpc, controlsDir, (int)command.Speed, skill);

            ModLog.Every("SadleApplyControllsPatch.sent", 2, $"SadleApplyControllsPatch: sent {ControlsRpc} dir=({controlsDir.x:0.##},{controlsDir.z:0.##}) " +
                            $"speed={command.Speed} skill={skill:0.##} back={state.Back} testInput={testInput}");
            return vanilla;
        }

        /// <summary>
        /// Clears run only when it is set and sprint is blocked for this mount.
        /// </summary>
        private static void BlockSprint(ref bool run, string from, Character mount)
        {
            if (!run || !RidingFeature.SprintBlockedFor(mount)) return;
            run = false;
            if (ModLog.IsDue("SadleApplyControllsPatch.noSprint", 5))
                ModLog.Verbose($"SadleApplyControllsPatch: sprint ignored ({from}, Enable Mount Sprint off)");
        }
    }

    [HarmonyPatch(typeof(Sadle), "Awake")]
    internal static class SadleAwakePatch
    {
        /// <summary>
        /// Runs after each saddle's Awake, so the RPC registrations repeat for every saddle;
        /// BackwardWalkSync.Register binds its handler only once per ZRoutedRpc instance.
        /// </summary>
        private static void Postfix(Character ___m_character, ZNetView ___m_nview)
        {
            MountActions.Register(___m_nview, ___m_character);
            BackwardWalkSync.Register();                       //the mod's own back-step RPC
            JumpSync.Register();
            BackwardWalkSync.ApplyFromZdo(___m_character);
            ModLog.Every("SadleAwakePatch", 10, $"SadleAwakePatch: saddle of {(___m_character != null ? ___m_character.m_name : "<none>")} loaded");
        }
    }

    [HarmonyPatch(typeof(Sadle), "ResetControlls")]
    internal static class SadleResetControllsPatch
    {
        private static void Postfix(Sadle __instance)
        {
            bool stopped = MountSteering.Reset(__instance);
            ModLog.Verbose($"SadleResetControllsPatch: controls reset, back step stopped {stopped}");
        }
    }

    [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
    internal static class SadleUpdateRidingPatch
    {
        private static void Postfix(Sadle __instance, ref bool __result,
                                    Character ___m_character, MonsterAI ___m_monsterAI)
        {
            bool ridden = RidingFeature.Running != null && ___m_character != null && __instance.HaveValidUser();

            MountTuning.Update(__instance, ___m_character, ridden);

            // When the mount is ridden, its Controls function is allowed and MountStop.Hold
            // returns true, the frame counts as riding even if the game returned false.
            if (ridden && MountOverrides.Allows(___m_character, MountFunction.Controls) &&
                MountStop.Hold(__instance, ___m_character, ___m_monsterAI))
                __result = true;

            ModLog.Every("SadleUpdateRidingPatch.Postfix", 2, $"SadleUpdateRidingPatch.Postfix: ridden {ridden}, " +
                            $"riding {__result}, mount {___m_character}");

            // Called last so it sees the final __result, including the MountStop override.
            ApplyBackStep(__instance, ___m_character, __result);
        }

        private static void ApplyBackStep(Sadle saddle, Character mount, bool riding)
        {
            // AnyBacking short-circuits the per-mount IsBacking lookup when no mount is backing.
            // Find may still return null, which also leaves the game's walk in place.
            MountSteerState stepping = riding && MountSteering.AnyBacking && mount != null && MountSteering.IsBacking(mount)
                ? MountSteering.Find(saddle) : null;

            if (stepping != null)
            {
                StepBack(mount, stepping);
                return;
            }

            if (ModLog.IsDue($"SadleUpdateRidingPatch.vanilla", 10))
                ModLog.Verbose($"SadleUpdateRidingPatch: no back step (riding {riding}, any mount " +
                               $"backing {MountSteering.AnyBacking}) - the game walks the mount");
        }

        private static void StepBack(Character mount, MountSteerState state)
        {
            float factor = ModSettings.BackStepSpeedFactor.Value;

            mount.SetLookDir(state.Face, 0f);                  //turn to the direction of view first
            // Move is scaled by the setting. For example, Move (0,0,-1) with factor 0.5 gives
            // (0,0,-0.5).
            mount.SetMoveDir(state.Move * factor);
            mount.SetRun(false);

            ModLog.Every("SadleUpdateRidingPatch.back", 2, $"SadleUpdateRidingPatch: {mount.m_name} steps back - " +
                            $"face=({state.Face.x:0.##},{state.Face.z:0.##}) " +
                            $"move=({state.Move.x:0.##},{state.Move.z:0.##}) x{factor:0.##} of walk, " +
                            $"velocity {mount.GetVelocity().magnitude:0.##} m/s");
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetJoyLeftStick))]
    internal static class ZInputJoyLeftStickPatch
    {
        private static void Postfix(ref Vector2 __result)
        {
            // Armed is checked first, and the stick value is only logged when Apply returns true.
            if (!Testing.TestHooks.RideTestStick.Armed || !Testing.TestHooks.RideTestStick.Apply(ref __result)) return;

            ModLog.Every("ZInputJoyLeftStickPatch", 5, $"ZInputJoyLeftStickPatch: the game reads the faked left stick " +
                            $"({__result.x:0.##},{__result.y:0.##})");
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetFloat),
                  new[] { typeof(int), typeof(float) })]
    internal static class ZSyncAnimationSetFloatPatch
    {
        private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");

        //While the rider steps back the mount's base layer plays the forward walk.
        private static void Prefix(ZSyncAnimation __instance, int hash, ref float value)
        {
            // Only a negative forward_speed is a candidate, and none is while no mount is backing.
            if (!MountSteering.AnyBacking || hash != ForwardSpeed || value >= 0f) return;
            if (!MountSteering.IsBacking(__instance)) return;

            float was = value;
            // Flips the sign, so -0.8 becomes 0.8 and the animator gets a forward speed for a
            // mount moving backwards.
            value = -value;
            ModLog.Every("ZSyncAnimationSetFloatPatch.base", 2, $"ZSyncAnimationSetFloatPatch: forward_speed {was:0.##} -> {value:0.##} (base layer walks while " +
                            $"stepping back)");
        }
    }
}
