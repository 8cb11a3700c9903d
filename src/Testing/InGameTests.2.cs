using BepInEx.Bootstrap;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Bootstrap;
using WelbeTec.Configuration;

namespace WelbeTec.Testing
{
    /// Automatic in-game assertions. Each returns a result starting with PASS:, FAIL: or SKIP:.
    internal static class InGameTests
    {
        private static string Startup_ConfigBound()
        {
            // Null means Bind never ran, which is a failure. A bound but disabled mod is a skip,
            // not a failure.
            if (ModSettings.EnableMod == null) return "FAIL: ModSettings.Bind did not run (EnableMod is null)";
            if (!ModSettings.On) return "SKIP: EnableMod is off in the config";
            return "PASS: EnableMod on";
        }

        private static string Startup_FeaturesInstalled()
        {
            ModInstaller installer = ModInstaller.Current;
            if (installer == null) return "FAIL: ModInstaller.Install did not run";
            // The running count is only reported. Passing needs at least one registered feature,
            // whether it is running or not.
            int running = 0;
            foreach (KydlCore.Core.IFeature f in installer.Features.All)
            { if (installer.Features.IsRunning(f.Id)) running++; }
            ModLog.Verbose($"InGameTests: Startup_FeaturesInstalled {installer.Features.Count} feature(s), {running} running");
            if (installer.Features.Count <= 0) return "FAIL: no feature registered";
            return $"PASS: {installer.Features.Count} feature(s), {running} running";
        }

        /// This mod requires KydlCore; the BepInEx Chainloader lists it by its plugin id.
        private static string Startup_CoreLoaded()
        {
            // Plugins are keyed by plugin id, so this must match the id exactly.
            bool loaded = Chainloader.PluginInfos.ContainsKey("com.kydldev.KydlCore");
            ModLog.Verbose($"InGameTests: Startup_CoreLoaded {loaded}");
            if (!loaded) return "FAIL: com.kydldev.KydlCore is not loaded (this mod requires it)";
            return "PASS: com.kydldev.KydlCore is loaded";
        }

        private static string World_PlayerPresent()
        {
            Player player = Player.m_localPlayer;
            ModLog.Verbose($"InGameTests: World_PlayerPresent player {(player != null ? player.GetPlayerName() : "null")}");
            if (player == null) return "FAIL: no local player 5 s after the world loaded";
            return $"PASS: {player.GetPlayerName()} at {player.transform.position.ToString("F1")}";
        }
    }
}
