using HarmonyLib;
using KydlCore.Common;
using WelbeTec.Features.Riding.Infrastructure;

namespace WelbeTec.Integrations.Harmony
{
    /// <summary>
    /// Registers the back step's RPC during Game.Start, once the network session is set up,
    /// and logs whether it went up.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartRegisterPatch
    {
        private static void Postfix()
        {
            // Returns false while ZRoutedRpc is not ready; SadleAwakePatch calls Register again
            // whenever a saddle wakes.
            bool registered = BackwardWalkSync.Register();
            ModLog.Verbose("GameStartRegisterPatch: back-step RPC " + (registered ? "registered" : "NOT registered (ZRoutedRpc is not ready)")
                + " - other clients " + (registered ? "are told when a mount steps back" : "cannot be told about back steps until it is"));
        }
    }
}
