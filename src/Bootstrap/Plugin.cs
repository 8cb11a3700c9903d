/*
 * The mod's BepInEx entry point. Awake binds the settings and the per-mount sections, loads the
 * mod's asset bundle when one lies beside the assembly, installs and starts the features, applies
 * the Harmony patches and registers the hub page. Update polls the Tertiary Attack Key. OnDestroy
 * undoes each of these.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Configuration;
using WelbeTec.Core;
using WelbeTec.Features.Riding.Infrastructure;
using WelbeTec.Presentation.Hub.Registration;

namespace WelbeTec.Bootstrap
{
    [BepInPlugin(Id, "WelbeTec", "1.0.0")]
    [BepInDependency(CoreId)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Id = "com.velvemex.WelbeTec";
        internal const string CoreId = "com.velvemex.KydlCore";

        /// <summary>The bundle file that holds the hand-made clips, looked for beside the assembly.</summary>
        internal const string BundleName = "welbetec";

        /// <summary>The mod's asset bundle; null when none ships.</summary>
        internal static AssetBundle Bundle { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            RuleLog.Sink = ModLog.Verbose;
            RuleLog.DebugOn = () => true;
            ModSettings.Bind(Config);
            MountOverrides.Initialize(Config);
            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location) ?? string.Empty, BundleName);
            Bundle = AssetBundle.LoadFromFile(bundlePath);
            ModLog.Info("WelbeTec: asset bundle " + (Bundle != null ? "loaded from " + bundlePath : "not found, no hand-made clips"));
            ModInstaller.Install(new RidingFeature());
            Config.SettingChanged += (s, e) => ModInstaller.Current?.Apply();
            _harmony = new Harmony(Id);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            HubTabs.RegisterModPage(Config);
            ModLog.Info("WelbeTec: loaded, " + ModInstaller.Current.Features.Count + " feature(s)");
        }

        /// <summary>Reads the Tertiary Attack Key once a frame, before the player's controls.</summary>
        private void Update()
        {
            TertiaryKey.Poll();
        }

        private void OnDestroy()
        {
            HubTabs.UnregisterModPage();
            _harmony?.UnpatchAll(Id);
            ModInstaller.Current?.Uninstall();
            Bundle?.Unload(false);
            Bundle = null;
            RuleLog.Sink = null;
            ModLog.Info("WelbeTec: unloaded");
        }
    }
}
