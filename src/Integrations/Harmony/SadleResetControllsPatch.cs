using HarmonyLib;
using KydlCore.Common;
using WelbeTec.Features.Riding.Infrastructure;

namespace WelbeTec.Integrations.Harmony
{
    /// <summary>
    /// Stops the back-step mode when the mount's controls are reset, so the mount returns to
    /// walking forwards.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "ResetControlls")]
    internal static class SadleResetControllsPatch
    {
        private static void Postfix(Sadle __instance)
        {
            // Runs after the vanilla reset, so the back step ends together with the rest of the
            // controls.
            bool wasBack = MountSteering.Reset(__instance);
            ModLog.Verbose(string.Format("SadleResetControllsPatch: controls reset, back step stopped {0}", wasBack));
        }
    }
}
