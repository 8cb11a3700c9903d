/*
 * Gathers the switches that decide whether mounted steering, jump, attack and sprint are driven by
 * the mod, as static properties that other code can read without holding the feature. Every gate
 * property except AttackStyle first checks Running, which Start sets to this instance and Stop
 * clears, so none of them reads true before Start or after the matching Stop. The per-mount
 * methods combine one global gate with MountOverrides.Allows for that mount. The two sprint gates
 * split the sprint switch into "driven" and "switched off". Each per-mount method logs its result
 * only when ModLog.IsDue lets its key through.
 */
using KydlCore.Common;
using KydlCore.Core;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    /// <summary>
    /// The mount-steering feature. While it is installed, the custom mount
    /// controls, the mount jump, the mount attack and the mount sprint follow
    /// their switches under "Enable Mod", and each mount's own overrides.
    /// </summary>
    internal sealed class RidingFeature : IFeature
    {
        /// <summary>
        /// The identifier of this feature.
        /// </summary>
        internal const string FeatureId = "riding";

        /// <summary>
        /// The installed feature between a Start and the matching Stop; null
        /// otherwise. Reader: the gates below.
        /// </summary>
        internal static RidingFeature Running { get; private set; }

        /// <summary>
        /// Whether mounts are steered by the custom controls: the feature
        /// installed and the "Custom Mount Controls" switch on. Operand:
        /// ModSettings.FeatureOn, ModSettings.CustomControlsEnable.
        /// </summary>
        internal static bool SteeringOn
        {
            get
            {
                // Running is checked first, so with the feature stopped the settings are not read
                // at all; the switch itself is judged by ModSettings.FeatureOn.
                return Running != null
                    && ModSettings.FeatureOn(ModSettings.CustomControlsEnable);
            }
        }

        /// <summary>
        /// Whether the Jump key drives the mount: the feature installed and the
        /// "Mount Jump" switch on. Operand: ModSettings.FeatureOn,
        /// ModSettings.MountJumpEnable.
        /// </summary>
        internal static bool JumpOn
        {
            get
            {
                return Running != null
                    && ModSettings.FeatureOn(ModSettings.MountJumpEnable);
            }
        }

        /// <summary>
        /// Whether the mouse buttons drive the mount's attack: the feature
        /// installed and the "Mount Attack" switch on. Operand:
        /// ModSettings.FeatureOn, ModSettings.MountAttackEnable.
        /// </summary>
        internal static bool AttackOn
        {
            get
            {
                return Running != null
                    && ModSettings.FeatureOn(ModSettings.MountAttackEnable);
            }
        }

        /// <summary>
        /// The chosen split of the mounted attack keys. A missing setting counts
        /// as Cycle. Operand: ModSettings.AttackKeys.
        /// </summary>
        internal static MountAttackStyle AttackStyle
        {
            get
            {
                // This gate does not check Running, so it reports the chosen style even while the
                // feature is stopped.
                return ModSettings.AttackKeys == null
                    ? MountAttackStyle.Cycle
                    : ModSettings.AttackKeys.Value;
            }
        }

        /// <summary>
        /// Whether the configurable "Tertiary Attack Key" is live: the attack
        /// on, the own-keys split chosen, and the key setting present.
        /// Operand: RidingFeature.AttackOn, RidingFeature.AttackStyle,
        /// ModSettings.TertiaryAttackKey.
        /// </summary>
        internal static bool TertiaryKeyActive
        {
            get
            {
                // AttackOn already carries the Running check; a null key setting keeps the key
                // inactive even with the own-keys style chosen.
                return AttackOn
                    && AttackStyle == MountAttackStyle.OwnKeys
                    && ModSettings.TertiaryAttackKey != null;
            }
        }

        /// <summary>
        /// Whether the Sprint key drives the mounted run: the feature installed
        /// and the "Mount Sprint" switch on. Operand: ModSettings.FeatureOn,
        /// ModSettings.MountSprintEnable.
        /// </summary>
        internal static bool SprintOn
        {
            get
            {
                return Running != null
                    && ModSettings.FeatureOn(ModSettings.MountSprintEnable);
            }
        }

        /// <summary>
        /// Whether the mounted sprint is switched off: the feature installed,
        /// "Enable Mod" on and the "Mount Sprint" switch off. Operand:
        /// RidingFeature.Running, ModSettings.On, ModSettings.MountSprintEnable.
        /// </summary>
        internal static bool SprintBlocked
        {
            get
            {
                // Unlike SprintOn, this reads the switch directly: a null MountSprintEnable never
                // blocks, and the sprint counts as blocked only when the setting exists and is
                // false. With ModSettings.On false nothing is blocked.
                return Running != null
                    && ModSettings.On
                    && ModSettings.MountSprintEnable != null
                    && !ModSettings.MountSprintEnable.Value;
            }
        }

        /// <summary>The feature identifier.</summary>
        public string Id
        {
            get { return FeatureId; }
        }

        /// <summary>
        /// Whether the mod runs at all, read off the "Enable Mod" switch.
        /// </summary>
        public bool IsEnabled()
        {
            bool enabled = ModSettings.FeatureOn(null);
            // The result is logged next to ModSettings.On so the two readings can be compared in
            // the log.
            ModLog.Verbose("RidingFeature.IsEnabled: " + enabled
                + " (Enable Mod " + ModSettings.On + ")");
            return enabled;
        }

        /// <summary>
        /// Installs the feature: remembers it so the gates above can read true.
        /// </summary>
        public bool Start()
        {
            // Setting Running first is what turns the static gates on; the log line uses ?. so a
            // missing setting prints empty instead of throwing.
            Running = this;
            ModLog.State("riding feature", "stopped", "started",
                "Enable Mod on, custom controls " + ModSettings.CustomControlsEnable?.Value
                + ", backward "
                + "animation " + ModSettings.BackwardAnimationStyle?.Value);
            // Returns true when this instance is the running one after the assignment.
            return Running == this;
        }

        /// <summary>
        /// Removes the feature: the gates above read false again and mounts ride
        /// as in the normal game.
        /// </summary>
        public bool Stop()
        {
            // Only the instance that is running clears Running, so a Stop on another instance
            // leaves the installed one in place and returns false.
            if (Running == this)
            {
                Running = null;
            }
            ModLog.State("riding feature", "started", "stopped",
                "Enable Mod off or mod unloading: mounts ride as in the normal game");
            return Running == null;
        }

        /// <summary>
        /// Whether one mount is steered by the custom controls. Operand:
        /// RidingFeature.SteeringOn, MountOverrides.Allows with
        /// MountFunction.Controls.
        /// </summary>
        internal static bool SteeringOnFor(Character mount)
        {
            // The && short-circuits: MountOverrides.Allows is asked only when the global switch is
            // on, so a stopped feature never consults the per-mount overrides.
            bool steering = SteeringOn
                && MountOverrides.Allows(mount, MountFunction.Controls);
            // The throttled log re-reads SteeringOn for the "switch" part instead of taking it
            // from the result, so the two values can be told apart.
            if (ModLog.IsDue("RidingFeature.SteeringOnFor", 2d))
            {
                ModLog.Verbose("RidingFeature.SteeringOnFor: returns " + steering
                    + " (switch " + SteeringOn + ")");
            }
            return steering;
        }

        /// <summary>
        /// Whether one mount's Jump key is driven by the mod. Operand:
        /// RidingFeature.JumpOn, MountOverrides.Allows with MountFunction.Jump.
        /// </summary>
        internal static bool JumpOnFor(Character mount)
        {
            // Same pattern as SteeringOnFor: the global JumpOn first, then the mount's Jump
            // override.
            bool jump = JumpOn
                && MountOverrides.Allows(mount, MountFunction.Jump);
            if (ModLog.IsDue("RidingFeature.JumpOnFor", 2d))
            {
                ModLog.Verbose("RidingFeature.JumpOnFor: returns " + jump
                    + " (switch " + JumpOn + ")");
            }
            return jump;
        }

        /// <summary>
        /// Whether one mount's attack is driven by the mouse buttons. Operand:
        /// RidingFeature.AttackOn, MountOverrides.Allows with
        /// MountFunction.Attack.
        /// </summary>
        internal static bool AttackOnFor(Character mount)
        {
            // Same pattern with AttackOn and the Attack override; AttackStyle and the tertiary key
            // play no part in this per-mount answer.
            bool attack = AttackOn
                && MountOverrides.Allows(mount, MountFunction.Attack);
            if (ModLog.IsDue("RidingFeature.AttackOnFor", 2d))
            {
                ModLog.Verbose("RidingFeature.AttackOnFor: returns " + attack
                    + " (switch " + AttackOn + ")");
            }
            return attack;
        }

        /// <summary>
        /// Whether one mount's run is driven by the Sprint key. Operand:
        /// RidingFeature.SprintOn, MountOverrides.Allows with
        /// MountFunction.Sprint.
        /// </summary>
        internal static bool SprintOnFor(Character mount)
        {
            // SprintOn first, then the mount's Sprint override.
            bool sprint = SprintOn
                && MountOverrides.Allows(mount, MountFunction.Sprint);
            if (ModLog.IsDue("RidingFeature.SprintOnFor", 2d))
            {
                ModLog.Verbose("RidingFeature.SprintOnFor: returns " + sprint
                    + " (switch " + SprintOn + ")");
            }
            return sprint;
        }

        /// <summary>
        /// Whether one mount's sprint is switched off. Operand:
        /// RidingFeature.SprintBlocked, MountOverrides.Allows with
        /// MountFunction.Sprint.
        /// </summary>
        internal static bool SprintBlockedFor(Character mount)
        {
            // The blocked answer also asks Allows with MountFunction.Sprint. For example, with
            // "Mount Sprint" off and the mount's override refusing the sprint function, the result
            // is false.
            bool blocked = SprintBlocked
                && MountOverrides.Allows(mount, MountFunction.Sprint);
            if (ModLog.IsDue("RidingFeature.SprintBlockedFor", 2d))
            {
                ModLog.Verbose("RidingFeature.SprintBlockedFor: returns " + blocked
                    + " (switch " + SprintBlocked + ")");
            }
            return blocked;
        }
    }
}
