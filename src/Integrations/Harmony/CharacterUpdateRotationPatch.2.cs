using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Features.Riding.Infrastructure;

namespace WelbeTec.Integrations.Harmony
{
    /// <summary>
    /// While the rider sends a back step, <c>Character.UpdateRotation</c> is fed a zero move
    /// direction so the mount is turned by its look direction alone. The move direction is
    /// handed back unchanged once the turn has run.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateRotation")]
    internal static class CharacterUpdateRotationPatch
    {
        private static void Prefix(Character __instance, ref Vector3 ___m_moveDir, out Vector3 __state)
        {
            // Zero in __state means nothing was hidden; a move direction that was already zero
            // needs no restoring.
            __state = Vector3.zero;
            // AnyBacking is checked first so the per-character lookup is skipped while no mount
            // steps back.
            if (MountSteering.AnyBacking && MountSteering.IsBacking(__instance))
            {
                __state = ___m_moveDir;
                ___m_moveDir = Vector3.zero;
                ModLog.Every("CharacterUpdateRotationPatch.hide", 2.0, string.Format(
                    "CharacterUpdateRotationPatch: {0} turns by its look direction while stepping back (move ({1:0.##},{2:0.##}) hidden for the turn)",
                    __instance.m_name, __state.x, __state.z));
            }
        }

        private static void Postfix(ref Vector3 ___m_moveDir, Vector3 __state)
        {
            // Only a hidden direction is put back, so every other character's moveDir is left
            // untouched.
            if (__state != Vector3.zero)
            {
                ___m_moveDir = __state;
                ModLog.Every("CharacterUpdateRotationPatch.restore", 2.0, string.Format(
                    "CharacterUpdateRotationPatch: move direction ({0:0.##},{1:0.##}) restored after the turn", __state.x, __state.z));
            }
        }
    }
}
