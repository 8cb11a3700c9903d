using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Testing;

namespace WelbeTec.Integrations.Harmony;

/// <summary>
/// Lets the test hooks replace the left-stick reading that the game gets from
/// <c>ZInput.GetJoyLeftStick</c>.
/// </summary>
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetJoyLeftStick))]
internal static class ZInputJoyLeftStickPatch
{
    private static void Postfix(ref Vector2 __result)
    {
        // Armed is checked first, so Apply runs only while a test has armed it. The log is written
        // only when Apply reports true.
        if (TestHooks.RideTestStick.Armed && TestHooks.RideTestStick.Apply(ref __result))
        {
            ModLog.Every("ZInputJoyLeftStickPatch", 5,
                $"ZInputJoyLeftStickPatch: the game reads the faked left stick ({__result.x:0.##},{__result.y:0.##})");
        }
    }
}
