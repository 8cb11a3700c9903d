using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace WelbeTec.Integrations.Harmony;

/// <summary>
/// While the mod backs up a mount, a negative forward_speed becomes positive. The base layer then
/// plays its walk animation while the mount steps back.
/// </summary>
[HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetFloat), typeof(int), typeof(float))]
internal static class ZSyncAnimationSetFloatPatch
{
    /// <summary>
    /// The hash is computed once and compared against every SetFloat call.
    /// </summary>
    private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");

    /// <summary>
    /// Prefix, so the changed value is what the game stores and syncs.
    /// </summary>
    private static void Prefix(ZSyncAnimation __instance, int hash, ref float value)
    {
        // Only while the mod is backing up this character.
        if (WelbeTec.Features.Riding.Infrastructure.MountSteering.AnyBacking && hash == ForwardSpeed && value < 0f
            && WelbeTec.Features.Riding.Infrastructure.MountSteering.IsBacking(__instance))
        {
            var original = value;
            // Example: -0.6 becomes 0.6.
            value = -value;
            ModLog.Every("ZSyncAnimationSetFloatPatch.base", 2, $"ZSyncAnimationSetFloatPatch: forward_speed {original:0.##} -> {value:0.##} (base layer walks while stepping back)");
        }
    }
}
