using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace WelbeTec.Integrations.Harmony;

/// <summary>
/// Runs after the game's <c>Sadle.UpdateRiding</c>. It tunes the mount and holds a mount the mod
/// keeps still. It also steers a mount that the rider is backing up.
/// </summary>
[HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateRiding))]
internal static class SadleUpdateRidingPatch
{
    /// <summary>
    /// Postfix: the game's UpdateRiding has already run, so __result holds its answer and the
    /// steering set below overwrites its move for this frame. __result is only ever raised to true
    /// here, never lowered.
    /// </summary>
    private static void Postfix(Sadle __instance, ref bool __result, Character ___m_character,
        MonsterAI ___m_monsterAI)
    {
        // Riding needs the feature running, a character and a valid user. MountTuning.Update runs
        // on every call and gets the flag, so it also sees the mount when nobody rides it.
        bool riding = WelbeTec.Features.Riding.Infrastructure.RidingFeature.Running != null
            && ___m_character != null && __instance.HaveValidUser();
        WelbeTec.Features.Riding.Infrastructure.MountTuning.Update(__instance, ___m_character, riding);

        // A held mount reports true even if the game itself returned false.
        if (riding && WelbeTec.Features.Riding.Infrastructure.MountStop.Hold(__instance, ___m_character, ___m_monsterAI))
        {
            __result = true;
        }

        // The cheap AnyBacking check comes first so most frames skip the per-mount lookup. The
        // back step runs only when __result is true after the game or the hold.
        var backing = __result && WelbeTec.Features.Riding.Infrastructure.MountSteering.AnyBacking
            && ___m_character != null && WelbeTec.Features.Riding.Infrastructure.MountSteering.IsBacking(___m_character)
                ? WelbeTec.Features.Riding.Infrastructure.MountSteering.Find(__instance) : null;
        if (backing != null)
        {
            StepBack(___m_character, backing);
        }
        else if (ModLog.IsDue("SadleUpdateRidingPatch.vanilla", 10))
        {
            ModLog.Verbose(
                $"SadleUpdateRidingPatch: no back step (riding {__result}, any mount backing " +
                $"{WelbeTec.Features.Riding.Infrastructure.MountSteering.AnyBacking}) - the game walks the mount");
        }
    }

    private static void StepBack(Character mount, WelbeTec.Features.Riding.Infrastructure.MountSteerState state)
    {
        // The backwards move is the walk direction scaled by the configured factor.
        float factor = WelbeTec.Configuration.ModSettings.BackStepSpeedFactor.Value;
        // Look direction and move direction are set separately, so the mount can face one way
        // while moving another.
        mount.SetLookDir(state.Face, 0f);
        // Example: with a factor of 0.5, a walk direction of length 1 becomes a move of length
        // 0.5.
        mount.SetMoveDir(state.Move * factor);
        // Backing never runs.
        mount.SetRun(false);

        ModLog.Every("SadleUpdateRidingPatch.back", 2,
            $"SadleUpdateRidingPatch: {mount.m_name} steps back - face=({state.Face.x:0.##},{state.Face.z:0.##}) " +
            $"move=({state.Move.x:0.##},{state.Move.z:0.##}) x{factor:0.##} of walk, velocity {mount.GetVelocity().magnitude:0.##} m/s");
    }
}
