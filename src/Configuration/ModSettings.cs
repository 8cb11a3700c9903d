/*
 * The mod's settings, bound from the plugin's config file by Bind. Enable Mod is the master
 * switch; each feature switch counts only while it is on (FeatureOn). Rows are ordered with
 * ConfigOrder: the master switch first, the per-mount list last.
 */
using BepInEx.Configuration;
using UnityEngine;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Configuration
{
    /// <summary>
    /// Holds the mod's settings as static ConfigEntry properties that stay null until Bind runs
    /// with the plugin's ConfigFile, which Plugin.Awake does before it installs any feature. On and
    /// FeatureOn check the master switch first, so any check made before Bind counts as off. The
    /// entries fall into three config sections: General for the master switch and the mount list,
    /// Riding for the feature switches and key choices, and Tuning for numeric factors kept within
    /// ranges. Changing any entry raises the file's SettingChanged, on which Plugin runs
    /// ModInstaller.Apply again.
    /// </summary>
    internal static class ModSettings
    {
        /// <summary>
        /// These section names appear in brackets in the .cfg file, so renaming one leaves the
        /// values users wrote under the old name unbound.
        /// </summary>
        internal const string General = "General";
        internal const string Riding = "Riding";
        internal const string Tuning = "Tuning";

        /// <summary>
        /// Every entry is null until Bind has run, so read them only after it or through On and
        /// FeatureOn.
        /// </summary>
        internal static ConfigEntry<bool> EnableMod { get; private set; }
        internal static ConfigEntry<bool> CustomControlsEnable { get; private set; }
        internal static ConfigEntry<bool> MountJumpEnable { get; private set; }
        internal static ConfigEntry<bool> MountAttackEnable { get; private set; }
        internal static ConfigEntry<bool> MountSprintEnable { get; private set; }
        internal static ConfigEntry<MountAttackStyle> AttackKeys { get; private set; }
        internal static ConfigEntry<KeyboardShortcut> TertiaryAttackKey { get; private set; }
        internal static ConfigEntry<BackwardAnimation> BackwardAnimationStyle { get; private set; }
        internal static ConfigEntry<float> BackStepSpeedFactor { get; private set; }
        internal static ConfigEntry<float> RideJumpPushDelay { get; private set; }
        internal static ConfigEntry<float> RideTurnFactor { get; private set; }
        internal static ConfigEntry<float> RideJumpFactor { get; private set; }
        internal static ConfigEntry<float> RideAccelerationFactor { get; private set; }
        internal static ConfigEntry<float> SprintSpeedFactor { get; private set; }
        internal static ConfigEntry<float> SprintStaminaFactor { get; private set; }
        internal static ConfigEntry<string> AdjustedMounts { get; private set; }

        /// <summary>The master switch; false until Bind ran.</summary>
        internal static bool On => EnableMod != null && EnableMod.Value;

        /// <summary>The master switch and, when given, the feature's own switch.</summary>
        internal static bool FeatureOn(ConfigEntry<bool> feature)
        {
            // A null feature means only the master switch counts. With Enable Mod on,
            // FeatureOn(null) is true, but FeatureOn(MountJumpEnable) is false while the jump
            // switch is off. With Enable Mod off, every call gives false.
            return On && (feature == null || feature.Value);
        }

        /// <summary>
        /// Binding a section and key that is already bound returns the existing entry, so a second
        /// call with the same file keeps the current values.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            EnableMod = config.Bind(General, "Enable Mod", true, ConfigOrder.First("Master switch: off, every mount rides as in the normal game."));
            CustomControlsEnable = config.Bind(Riding, "Enable Custom Controls", true,
                "Steer the mount camera-relative with the move keys or the left stick, step back with S, turn in place with block.");
            MountJumpEnable = config.Bind(Riding, "Enable Mount Jump", true, "The jump key makes the mount jump instead of getting off.");
            MountAttackEnable = config.Bind(Riding, "Enable Mount Attack", true, "The attack keys make the mount attack instead of getting off.");
            MountSprintEnable = config.Bind(Riding, "Enable Mount Sprint", true, "Running on a mount uses the sprint factors below.");
            // Enum settings are written by name in the .cfg file, and a name that does not parse
            // leaves the value as it was.
            AttackKeys = config.Bind(Riding, "Attack Keys", MountAttackStyle.Cycle,
                "Cycle: the secondary attack cycles through the heavy attacks. OwnKeys: the secondary and the Tertiary Attack Key each keep one.");
            TertiaryAttackKey = config.Bind(Riding, "Tertiary Attack Key", new KeyboardShortcut(KeyCode.Mouse2),
                "With Attack Keys on OwnKeys: the key for the mount's third attack.");
            BackwardAnimationStyle = config.Bind(Riding, "Backward Animation Style", BackwardAnimation.BackwardWalk,
                "BackwardWalk: the hand-made walk-backward clip, else the reversed walk. Moonwalk: the forward walk plays on.");
            // A value outside the range is clamped when set: 2 reads back as 1, and 0.05 reads
            // back as 0.1.
            BackStepSpeedFactor = config.Bind(Tuning, "Back Step Speed Factor", 0.5f,
                new ConfigDescription("Speed of the back step as a share of the walk.", new AcceptableValueRange<float>(0.1f, 1f)));
            RideJumpPushDelay = config.Bind(Tuning, "Ride Jump Push Delay", 0.1f,
                new ConfigDescription("Seconds between the jump start and the upward push.", new AcceptableValueRange<float>(0f, 1f)));
            RideTurnFactor = config.Bind(Tuning, "Ride Turn Factor", 1f, Factor("Multiplies the mount's turn speed."));
            RideJumpFactor = config.Bind(Tuning, "Ride Jump Factor", 1f, Factor("Multiplies the mount's jump force."));
            RideAccelerationFactor = config.Bind(Tuning, "Ride Acceleration Factor", 1f, Factor("Multiplies the mount's acceleration."));
            SprintSpeedFactor = config.Bind(Tuning, "Sprint Speed Factor", 1.5f, Factor("Multiplies the mount's run speed."));
            SprintStaminaFactor = config.Bind(Tuning, "Sprint Stamina Factor", 1f, Factor("Multiplies the saddle stamina used while running."));
            // Only the names are stored here. MountOverrides.Initialize, which Plugin.Awake runs
            // right after Bind, builds the per-mount sections from them.
            AdjustedMounts = config.Bind(General, "Adjusted Mounts", "", ConfigOrder.Last(
                "Comma-separated mount prefab names (such as Lox); each gets a section of its own switches."));
        }

        /// <summary>
        /// This is the shared 0 to 5 range for the multiplier settings, so 0 is accepted as a value
        /// and anything above 5 is clamped to 5.
        /// </summary>
        private static ConfigDescription Factor(string text)
        {
            return new ConfigDescription(text, new AcceptableValueRange<float>(0f, 5f));
        }
    }
}
