/*
 * Wraps Character.UpdateRotation. The prefix saves and zeroes the private move direction of a
 * character that MountSteering reports as backing, passing the saved value through Harmony's
 * __state. The postfix then puts it back, so only the rotation step sees no move direction.
 */
using HarmonyLib;
using UnityEngine;
using WelbeTec.Features.Riding.Infrastructure;
using KydlCore.Common;

namespace WelbeTec.Integrations.Harmony
{
    /// <summary>
    /// Makes a mount turn with its look direction, not with the way it is stepping, while
    /// it steps back: the move direction is hidden for the rotation update and restored
    /// right after it.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateRotation")]
    internal static class CharacterUpdateRotationPatch
    {
        private static void Prefix(Character __instance, ref Vector3 ___m_moveDir, out Vector3 __state)
        {
            // A zero state tells the postfix there is nothing to restore.
            __state = Vector3.zero;
            // AnyBacking is tested first, so IsBacking is only asked while some mount steps back.
            if (MountSteering.AnyBacking && MountSteering.IsBacking(__instance))
            {
                __state = ___m_moveDir;
                ___m_moveDir = Vector3.zero;
                ModLog.Every("CharacterUpdateRotationPatch.hide", 2.0,
                    $"CharacterUpdateRotationPatch: {__instance.m_name} turns by its look direction "
                    + $"while stepping back (move ({__state.x:0.##},{__state.z:0.##}) hidden for the turn)");
            }
        }

        private static void Postfix(ref Vector3 ___m_moveDir, Vector3 __state)
        {
            // A move direction that was already zero is not restored, but it stays zero anyway.
            if (__state != Vector3.zero)
            {
                ___m_moveDir = __state;
                ModLog.Every("CharacterUpdateRotationPatch.restore", 2.0,
                    $"CharacterUpdateRotationPatch: move direction ({__state.x:0.##},{__state.z:0.##}) "
                    + "restored after the turn");
            }
        }
    }
}
