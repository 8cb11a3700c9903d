/*
 * Calls BackwardWalkSync.Register after Game.Start and logs the outcome. A false result is logged
 * as not registered because ZRoutedRpc is not ready.
 */
using HarmonyLib;
using WelbeTec.Features.Riding.Infrastructure;
using KydlCore.Common;

namespace WelbeTec.Integrations.Harmony
{
    /// <summary>
    /// Registers the back-step sync RPC once Game.Start has run, so other clients are told
    /// when a mount steps back.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartRegisterPatch
    {
        private static void Postfix()
        {
            bool registered = BackwardWalkSync.Register();
            string state = registered ? "registered" : "NOT registered (ZRoutedRpc is not ready)";
            string effect = registered ? "are told when a mount steps back" : "cannot be told about back steps until it is";
            ModLog.Verbose($"GameStartRegisterPatch: back-step RPC {state} - other clients {effect}");
        }
    }
}
