/*
 * Holds the viewer's tunable numbers as public fields, each with a Min, Max and Default constant.
 * Clamp pulls every field back into its range and replaces NaN and infinities with the field's
 * default. The fields start at their defaults and are not checked when assigned, so values set
 * from elsewhere stay as set until Clamp runs. After the per-field pass, Clamp also keeps
 * StartPitch within plus or minus PitchLimit, which is why PitchLimit must already be fixed by
 * then. ToString and Clamp's log lines format values in invariant culture.
 */
using System;
using UnityEngine;

namespace WelbeTec.Ui {
    /// <summary>
    /// The pictures framer's own settings, kept apart from ModSettings.cs so the orbit model can be
    /// read, changed and tested without the config files, the scene or IMGUI around it.
    /// </summary>
    internal sealed class ViewerSettings {
        private const float Epsilon = 1e-06f;

        /// <summary>
        /// Every Default lies inside its own Min..Max, so a settings object whose fields were never
        /// changed goes through Clamp with a count of zero.
        /// </summary>
        internal const float RotateSpeedMin = 0.05f;
        internal const float RotateSpeedMax = 2f;
        internal const float RotateSpeedDefault = 0.4f;
        /// <summary>
        /// The zoom step's range stays above 1.
        /// </summary>
        internal const float ZoomStepMin = 1.02f;
        internal const float ZoomStepMax = 2f;
        internal const float ZoomStepDefault = 1.2f;
        /// <summary>
        /// ZoomMax's lower bound equals ZoomMin's upper bound, so after Clamp ZoomMin never exceeds
        /// ZoomMax, even though the two are fixed independently.
        /// </summary>
        internal const float ZoomMaxMin = 1f;
        internal const float ZoomMaxMax = 20f;
        internal const float ZoomMaxDefault = 8f;
        internal const float ZoomMinMin = 0.2f;
        internal const float ZoomMinMax = 1f;
        internal const float ZoomMinDefault = 0.5f;
        /// <summary>
        /// With a limit of 0, the StartPitch check in Clamp forces StartPitch to 0.
        /// </summary>
        internal const float PitchLimitMin = 0f;
        internal const float PitchLimitMax = 89f;
        internal const float PitchLimitDefault = 80f;
        internal const float FrameHeightMin = 200f;
        internal const float FrameHeightMax = 800f;
        internal const float FrameHeightDefault = 420f;
        internal const float MarginMin = 0f;
        internal const float MarginMax = 0.5f;
        internal const float MarginDefault = 0.08f;
        internal const float StartYawMin = -180f;
        internal const float StartYawMax = 180f;
        internal const float StartYawDefault = 20f;
        internal const float StartPitchMin = -89f;
        internal const float StartPitchMax = 89f;
        internal const float StartPitchDefault = 12f;
        internal const float PanSpeedMin = 0.2f;
        internal const float PanSpeedMax = 3f;
        internal const float PanSpeedDefault = 1f;
        internal const float PanLimitMin = 0f;
        internal const float PanLimitMax = 3f;
        internal const float PanLimitDefault = 0.8f;
        internal const float KeyLightMin = 0f;
        internal const float KeyLightMax = 2f;
        internal const float KeyLightDefault = 0.7f;
        internal const float FillLightMin = 0f;
        internal const float FillLightMax = 1.5f;
        internal const float FillLightDefault = 0.25f;
        internal const float AmbientMin = 0f;
        internal const float AmbientMax = 1f;
        internal const float AmbientDefault = 0.22f;

        /// <summary>
        /// Puts every value into its range. <paramref name="log"/> gets one line per value that had
        /// to change. Returns the number of values that were out of range.
        /// </summary>
        internal int Clamp(Action<string> log = null) {
            // Counts the fields that changed; each Fix call adds at most one, and the StartPitch
            // check below can add one more.
            int changed = 0;
            RotateSpeed = Fix("RotateSpeed", RotateSpeed, RotateSpeedMin, RotateSpeedMax, RotateSpeedDefault, ref changed, log);
            ZoomStep = Fix("ZoomStep", ZoomStep, ZoomStepMin, ZoomStepMax, ZoomStepDefault, ref changed, log);
            ZoomMax = Fix("ZoomMax", ZoomMax, ZoomMaxMin, ZoomMaxMax, ZoomMaxDefault, ref changed, log);
            ZoomMin = Fix("ZoomMin", ZoomMin, ZoomMinMin, ZoomMinMax, ZoomMinDefault, ref changed, log);
            PitchLimit = Fix("PitchLimit", PitchLimit, PitchLimitMin, PitchLimitMax, PitchLimitDefault, ref changed, log);
            FrameHeight = Fix("FrameHeight", FrameHeight, FrameHeightMin, FrameHeightMax, FrameHeightDefault, ref changed, log);
            Margin = Fix("Margin", Margin, MarginMin, MarginMax, MarginDefault, ref changed, log);
            StartYaw = Fix("StartYaw", StartYaw, StartYawMin, StartYawMax, StartYawDefault, ref changed, log);
            StartPitch = Fix("StartPitch", StartPitch, StartPitchMin, StartPitchMax, StartPitchDefault, ref changed, log);
            PanSpeed = Fix("PanSpeed", PanSpeed, PanSpeedMin, PanSpeedMax, PanSpeedDefault, ref changed, log);
            PanLimit = Fix("PanLimit", PanLimit, PanLimitMin, PanLimitMax, PanLimitDefault, ref changed, log);
            KeyLight = Fix("KeyLight", KeyLight, KeyLightMin, KeyLightMax, KeyLightDefault, ref changed, log);
            FillLight = Fix("FillLight", FillLight, FillLightMin, FillLightMax, FillLightDefault, ref changed, log);
            Ambient = Fix("Ambient", Ambient, AmbientMin, AmbientMax, AmbientDefault, ref changed, log);
            // Runs after PitchLimit was fixed, so it compares against an in-range limit. Example:
            // PitchLimit 5 and StartPitch 12 give StartPitch 5 and one more in the count.
            if (StartPitch > PitchLimit || StartPitch < -PitchLimit) {
                float was = StartPitch;
                StartPitch = Math.Max(-PitchLimit, Math.Min(PitchLimit, StartPitch));
                changed++;
                if (log != null) {
                    log("ViewerSettings: StartPitch " + F(was) + " is outside PitchLimit " + F(PitchLimit) +
                        ", using " + F(StartPitch));
                }
            }
            if (log != null) {
                log("ViewerSettings: " + this + " (" + changed + " value(s) put into range)");
            }
            return changed;
        }

        private static float Fix(string name, float v, float min, float max, float def, ref int changed, Action<string> log) {
            // NaN and either infinity go to the default, not to the nearer bound: an infinite
            // RotateSpeed becomes 0.4, while a RotateSpeed of 5 becomes 2.
            float fixedValue = (float.IsNaN(v) || float.IsInfinity(v)) ? def : Math.Max(min, Math.Min(max, v));
            // Negated "<=" so that a NaN input, whose difference is also NaN, is still counted and
            // logged.
            if (!(Math.Abs(fixedValue - v) <= Epsilon)) {
                changed++;
                if (log != null) {
                    log("ViewerSettings: " + name + " " + F(v) + " is outside " + F(min) + ".." + F(max) +
                        ", using " + F(fixedValue));
                }
            }
            return fixedValue;
        }

        private static string F(float v) {
            // Invariant culture with up to three decimals, so logs read the same on any locale.
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        public override string ToString() {
            return "rotate " + F(RotateSpeed) + " deg/px, zoom step x" + F(ZoomStep) +
                   ", zoom " + F(ZoomMin) + ".." + F(ZoomMax) + ", pitch limit " + F(PitchLimit) +
                   " deg, frame " + F(FrameHeight) + " px, margin " + F(Margin) +
                   ", start yaw " + F(StartYaw) + " / pitch " + F(StartPitch) + " deg, pan speed x" + F(PanSpeed) +
                   ", pan limit " + F(PanLimit) + " view heights, light key " + F(KeyLight) +
                   " / fill " + F(FillLight) + " / ambient " + F(Ambient);
        }

        /// <summary>
        /// Mutable fields with no checks on write; Clamp is the one place here that enforces the
        /// ranges.
        /// </summary>
        internal float RotateSpeed = RotateSpeedDefault;
        internal float ZoomStep = ZoomStepDefault;
        internal float ZoomMax = ZoomMaxDefault;
        internal float ZoomMin = ZoomMinDefault;
        internal float PitchLimit = PitchLimitDefault;
        internal float FrameHeight = FrameHeightDefault;
        internal float Margin = MarginDefault;
        internal float StartYaw = StartYawDefault;
        internal float StartPitch = StartPitchDefault;
        internal float PanSpeed = PanSpeedDefault;
        internal float PanLimit = PanLimitDefault;
        internal float KeyLight = KeyLightDefault;
        internal float FillLight = FillLightDefault;
        internal float Ambient = AmbientDefault;
    }
}
