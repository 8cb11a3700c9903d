using KydlCore.Common;
using KydlCore.Core;
using WelbeTec.Configuration;

namespace WelbeTec.Features.Riding.Infrastructure
{
    /// <summary>
    /// The riding feature. The switches come from the settings: controls on/off, jump, avatar attack,
    /// sprint - each also requires the master switch and a running feature.
    /// </summary>
    internal sealed class RidingFeature : IFeature
    {
        internal const string FeatureId = "riding";

        /// <summary>The running feature instance; null while stopped.</summary>
        internal static RidingFeature Running { get; private set; }
        public string Id { get { return FeatureId; } }

        /// <summary>
        /// Every switch is false while the feature is stopped, whatever the settings say.
        /// </summary>
        internal static bool SteeringOn { get { return Running != null && ModSettings.FeatureOn(ModSettings.CustomControlsEnable); } }
        internal static bool JumpOn { get { return Running != null && ModSettings.FeatureOn(ModSettings.MountJumpEnable); } }
        internal static bool AttackOn { get { return Running != null && ModSettings.FeatureOn(ModSettings.MountAttackEnable); } }

        /// <summary>The mount sprint switch.</summary>
        internal static bool SprintOn { get { return Running != null && ModSettings.FeatureOn(ModSettings.MountSprintEnable); } }

        /// <summary>
        /// True while the mod is on but the mount sprint setting is switched off.
        /// </summary>
        internal static bool SprintBlocked { get { return Running != null && ModSettings.On && ModSettings.MountSprintEnable != null && !ModSettings.MountSprintEnable.Value; } }

        public bool IsEnabled()
        {
            // Only the master switch decides whether the feature runs. The separate settings gate
            // SteeringOn, JumpOn, AttackOn and SprintOn.
            bool need = ModSettings.FeatureOn(null); // the master switch only
            ModLog.Verbose("RidingFeature.IsEnabled: " + need + " (Enable Mod " + ModSettings.On + ")");
            return need;
        }

        public bool Start()
        {
            // The last started instance becomes the running one.
            Running = this;
            ModLog.State("riding feature", "stopped", "started", "Enable Mod on, custom controls " + ModSettings.CustomControlsEnable?.Value + ", backward animation " + ModSettings.BackwardAnimationStyle?.Value);
            return Running == this;
        }

        public bool Stop()
        {
            // Only the running instance clears Running, so stopping a different instance leaves it
            // in place.
            if (Running == this) Running = null;
            ModLog.State("riding feature", "started", "stopped", "Enable Mod off or mod unloading: mounts ride as in the normal game");
            return Running == null;
        }
    }
}
