/*
 * Checks the mod's startup against the shared World fixture. Loading the plugin must install and
 * run the riding feature and Harmony-patch exactly the expected methods. The back-step RPC must
 * register only once a Game starts. Settings must bind in order and appear as rows on the hub tab.
 * Toggling Enable Mod must stop and restart the feature. Every test except the first calls Fresh
 * first, so it starts with default settings and no mount.
 */
using System.Linq;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using WelbeTec.Bootstrap;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Infrastructure;
using Xunit;

namespace WelbeTec.Tests
{
    [Collection(nameof(World))]
    public class StartTests
    {
        private readonly World _world;

        public StartTests(World world) { _world = world; }

        [Fact]
        public void PluginStartInstallsAndRunsTheRidingFeatureAndPatchesEveryTarget()
        {
            Assert.True(ModInstaller.Current.Features.IsRunning(RidingFeature.FeatureId));
            Assert.NotNull(RidingFeature.Running);
            // Collects each method whose Harmony patch info lists this plugin's id as an owner,
            // names it Type.Method and sorts the names so the comparison does not depend on patch
            // order.
            string[] patched = HarmonyLib.Harmony.GetAllPatchedMethods()
                .Where(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id))
                .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            // The match is exact, so adding or removing any patch means changing this list.
            Assert.Equal(new[]
            {
                "Character.UpdateRotation", "Game.Start", "Player.SetControls", "Sadle.ApplyControlls", "Sadle.Awake",
                "Sadle.ResetControlls", "Sadle.UpdateRiding", "ZInput.GetJoyLeftStick", "ZSyncAnimation.SetFloat",
            }, patched);
        }

        [Fact]
        public void BackStepRpcIsNotRegisteredBeforeGameStartAndIsByItsPatch()
        {
            _world.Fresh();
            // With the Game and all ZNetViews destroyed, Register is expected to return false.
            Object.Destroy(Game.instance.gameObject);
            foreach (ZNetView view in Object.FindObjectsOfType<ZNetView>()) Object.Destroy(view.gameObject);
            Assert.False(BackwardWalkSync.Register());

            // Creating a Game and stepping one frame lets its Start run, and the Game.Start patch
            // registers the RPC there and logs the line checked below.
            new GameObject("_GameMain").AddComponent<Game>();
            Frames.Step();
            Assert.Contains(_world.Log, l => l.Contains("GameStartRegisterPatch: back-step RPC registered"));
            Assert.True(BackwardWalkSync.Register());
        }

        [Fact]
        public void SettingsAreBoundInOrderAndTheHubPageShowsThemAsRows()
        {
            _world.Fresh();
            // Assert.Same makes sure the entry bound under General/Enable Mod is the very object
            // ModSettings exposes.
            Assert.Same(_world.Config[new BepInEx.Configuration.ConfigDefinition("General", "Enable Mod")], ModSettings.EnableMod);
            // Order reads the ConfigurationManagerAttributes tag: Enable Mod must come first and
            // Adjusted Mounts last.
            Assert.Equal(ConfigOrder.FirstOrder, Order(ModSettings.EnableMod));
            Assert.Equal(ConfigOrder.LastOrder, Order(ModSettings.AdjustedMounts));

            Assert.True(KyHub.HasTab(Plugin.Id, "settings"));
            KyTab tab = KyHub.TabsOf(Plugin.Id).Single();
            Assert.Equal("welbetec_tab_settings", tab.Title);
            VisualElement general = tab.Build().Children().First(s => s.name == "General");
            string[] rows = general.Children().OfType<Label>().Select(l => l.text).ToArray();
            // The section holds its header label followed by one "Key: value" label per setting,
            // and Adjusted Mounts shows nothing after the colon at its default.
            Assert.Equal(new[] { "General", "Enable Mod: True", "Adjusted Mounts: " }, rows);
        }

        [Fact]
        public void SwitchingTheModOffStopsTheFeatureAndOnStartsItAgain()
        {
            _world.Fresh();
            _world.Set("General", "Enable Mod", "false");
            Assert.False(ModInstaller.Current.Features.IsRunning(RidingFeature.FeatureId));
            Assert.Null(RidingFeature.Running);
            _world.Set("General", "Enable Mod", "true");
            Assert.True(ModInstaller.Current.Features.IsRunning(RidingFeature.FeatureId));
        }

        private static int? Order(BepInEx.Configuration.ConfigEntryBase entry)
        {
            // Single throws unless exactly one ConfigurationManagerAttributes tag is attached, so
            // a missing or doubled tag fails the test.
            return entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().Order;
        }
    }
}
