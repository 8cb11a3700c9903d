/*
 * Four self-contained checks, each returning a line that begins with PASS, FAIL or SKIP followed
 * by what was found. They only read global state: the bound config entry, the installer's feature
 * registry, BepInEx's table of loaded plugins and the game's local player.
 */
using BepInEx.Bootstrap;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Bootstrap;
using WelbeTec.Configuration;

namespace WelbeTec.Testing {
    // Checks the mod ran, in the real game: the config bound, every feature installed, the core
    // library loaded and the local player present.
    internal static class InGameTests {
        private static string Startup_ConfigBound() {
            // A null entry means Bind never ran; it is tested first, so ModSettings.On is read
            // only once the entry exists.
            if (ModSettings.EnableMod == null) {
                return "FAIL: ModSettings.Bind did not run (EnableMod is null)";
            }
            if (!ModSettings.On) {
                return "SKIP: EnableMod is off in the config";
            }
            return "PASS: EnableMod on";
        }

        private static string Startup_FeaturesInstalled() {
            var installer = ModInstaller.Current;
            if (installer == null) {
                return "FAIL: ModInstaller.Install did not run";
            }
            int running = 0;
            // The number running only feeds the log and the PASS text; the check fails only when
            // nothing is registered.
            foreach (var feature in installer.Features.All) {
                if (installer.Features.IsRunning(feature.Id)) {
                    running++;
                }
            }
            ModLog.Verbose("InGameTests: Startup_FeaturesInstalled " + installer.Features.Count + " feature(s), " + running + " running");
            if (installer.Features.Count <= 0) {
                return "FAIL: no feature registered";
            }
            return "PASS: " + installer.Features.Count + " feature(s), " + running + " running";
        }

        private static string Startup_CoreLoaded() {
            // Looks the required plugin up by its GUID in the chainloader's table of loaded
            // plugins.
            bool coreLoaded = Chainloader.PluginInfos.ContainsKey("com.velvemex.KydlCore");
            ModLog.Verbose("InGameTests: Startup_CoreLoaded " + coreLoaded);
            if (!coreLoaded) {
                return "FAIL: com.velvemex.KydlCore is not loaded (this mod requires it)";
            }
            return "PASS: com.velvemex.KydlCore is loaded";
        }

        private static string World_PlayerPresent() {
            var player = Player.m_localPlayer;
            ModLog.Verbose("InGameTests: World_PlayerPresent player " + (player != null ? player.GetPlayerName() : "null"));
            if (player == null) {
                return "FAIL: no local player 5 s after the world loaded";
            }
            // "F1" prints each coordinate of the position with one decimal.
            return "PASS: " + player.GetPlayerName() + " at " + player.transform.position.ToString("F1");
        }
    }
}
