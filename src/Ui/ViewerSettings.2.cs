using System;
using System.Globalization;

namespace WelbeTec.Ui
{
    /// <summary>The model viewer's tunables: plain floats read from the mod's config, sanitised before
    /// use -- an out-of-range entry is clamped into its range and a non-number put back to its default
    /// rather than handed on. No dependency on UnityEngine.Input, so the mouse and wheel handling built
    /// on these can be exercised without the game.</summary>
    internal sealed class ViewerSettings
    {
        // Ranges Clamp holds the values to, and their defaults. A value outside its range is clamped
        // into it; a non-number is put back to the default.
        internal const float RotateSpeedMin = 0.05f, RotateSpeedMax = 2f, RotateSpeedDefault = 0.4f;
        /// <summary>
        /// The step is kept above 1 so a wheel notch never multiplies by exactly 1.
        /// </summary>
        internal const float ZoomStepMin = 1.02f, ZoomStepMax = 2f, ZoomStepDefault = 1.2f;
        /// <summary>
        /// ZoomMax is never below 1 and ZoomMin never above 1, so after Clamp the reset zoom of 1
        /// always lies in range.
        /// </summary>
        internal const float ZoomMaxMin = 1f, ZoomMaxMax = 20f, ZoomMaxDefault = 8f;
        internal const float ZoomMinMin = 0.2f, ZoomMinMax = 1f, ZoomMinDefault = 0.5f;
        /// <summary>
        /// A limit of 0 keeps the camera level.
        /// </summary>
        internal const float PitchLimitMin = 0f, PitchLimitMax = 89f, PitchLimitDefault = 80f;
        internal const float FrameHeightMin = 200f, FrameHeightMax = 800f, FrameHeightDefault = 420f;
        internal const float MarginMin = 0f, MarginMax = 0.5f, MarginDefault = 0.08f;
        /// <summary>
        /// The start yaw is clamped to -180..180. The start pitch is also held to plus or minus
        /// PitchLimit further down.
        /// </summary>
        internal const float StartYawMin = -180f, StartYawMax = 180f, StartYawDefault = 20f;
        internal const float StartPitchMin = -89f, StartPitchMax = 89f, StartPitchDefault = 12f;
        internal const float PanSpeedMin = 0.2f, PanSpeedMax = 3f, PanSpeedDefault = 1f;
        /// <summary>
        /// A pan limit of 0 keeps the middle of the picture on the object.
        /// </summary>
        internal const float PanLimitMin = 0f, PanLimitMax = 3f, PanLimitDefault = 0.8f;
        internal const float KeyLightMin = 0f, KeyLightMax = 2f, KeyLightDefault = 0.7f;
        internal const float FillLightMin = 0f, FillLightMax = 1.5f, FillLightDefault = 0.25f;
        internal const float AmbientMin = 0f, AmbientMax = 1f, AmbientDefault = 0.22f;

        /// <summary>Degrees the camera turns per pixel of mouse drag.</summary>
        internal float RotateSpeed = RotateSpeedDefault;

        /// <summary>Multiplier applied per wheel step; above 1, and kept only down to ZoomMin or up to ZoomMax.</summary>
        internal float ZoomStep = ZoomStepDefault;
        internal float ZoomMax = ZoomMaxDefault;
        internal float ZoomMin = ZoomMinDefault;

        /// <summary>Up towards the sky, down the other way; at most 89 degrees from level so the
        /// camera never flips over the top.</summary>
        internal float PitchLimit = PitchLimitDefault;

        /// <summary>Pixel height of the square picture.</summary>
        internal float FrameHeight = FrameHeightDefault;

        /// <summary>Breathing room kept between the model and the picture's edge, as a share of the frame.</summary>
        internal float Margin = MarginDefault;

        /// <summary>Where the camera stands to begin with and after a reset: towards the front of the model...</summary>
        internal float StartYaw = StartYawDefault;

        /// <summary>...and up at a slight downward angle.</summary>
        internal float StartPitch = StartPitchDefault;

        /// <summary>Right-drag pan speed: the model slides under the cursor at this share of distance per frame height.</summary>
        internal float PanSpeed = PanSpeedDefault;

        /// <summary>Furthest the middle of the picture may slide from where the object actually is, in view heights. Beyond this the picture does not move.</summary>
        internal float PanLimit = PanLimitDefault;

        /// <summary>
        /// Light strengths are clamped like the rest, but the orbit maths does not read them.
        /// </summary>
        internal float KeyLight = KeyLightDefault;
        internal float FillLight = FillLightDefault;
        internal float Ambient = AmbientDefault;

        /// <summary>Puts every value into its range; returns how many values had to change.</summary>
        internal int Clamp(Action<string> log = null)
        {
            // Every field is fixed on its own first; only the StartPitch check at the end depends
            // on order.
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
            // The start pitch must lie within the pitch limit, so the limit never bites on the first frame.
            if (StartPitch > PitchLimit || StartPitch < -PitchLimit)
            {
                float was = StartPitch;
                // This check runs after both values are fixed, because it reads the clamped
                // PitchLimit. With limit 10 and start 12, the start becomes 10. A start of 100 is
                // first cut to 89, then to a limit of 80, and counts twice.
                StartPitch = Math.Max(-PitchLimit, Math.Min(PitchLimit, StartPitch)); changed++;
                log?.Invoke($"ViewerSettings: StartPitch {F(was)} is outside PitchLimit {F(PitchLimit)}, using {F(StartPitch)}");
            }
            log?.Invoke($"ViewerSettings: {this} ({changed} value(s) put into range)");
            return changed;
        }

        private static float Fix(string name, float v, float min, float max, float def, ref int changed, Action<string> log)
        {
            // A non-finite value goes to the default, not the nearest bound, so +infinity becomes
            // the default rather than the maximum.
            float fixed_ = float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(min, Math.Min(max, v));
            // Negated so that a NaN input, whose difference is NaN, still counts as changed and is
            // logged.
            if (!(Math.Abs(fixed_ - v) <= 1e-6f))
            {
                changed++;
                log?.Invoke($"ViewerSettings: {name} {F(v)} is outside {F(min)}..{F(max)}, using {F(fixed_)}");
            }
            return fixed_;
        }

        /// <summary>
        /// Three decimals in invariant culture, so 1.02 logs as 1.02 in any locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        public override string ToString() =>
            $"rotate {F(RotateSpeed)} deg/px, zoom step x{F(ZoomStep)}, zoom {F(ZoomMin)}..{F(ZoomMax)}, pitch limit {F(PitchLimit)} deg, frame {F(FrameHeight)} px, margin {F(Margin)}, start yaw {F(StartYaw)} / pitch {F(StartPitch)} deg, pan speed x{F(PanSpeed)}, pan limit {F(PanLimit)} view heights, light key {F(KeyLight)} / fill {F(FillLight)} / ambient {F(Ambient)}";
    }
}
