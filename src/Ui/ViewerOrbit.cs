/*
 * Holds the trophy viewer's camera pose as yaw, pitch, zoom and a three-axis pan, and changes it
 * from drag, pan, wheel and zoom-step input. Each change goes through the limits in one shared
 * ViewerSettings instance and the ViewerMath helpers. Drag, Pan, StepZoom and Wheel return whether
 * the pose actually moved. Reset also runs in the constructor, so a new orbit already stands at
 * the configured start pose. An optional log callback receives text lines, and without it nothing
 * is logged.
 */
using System;
using UnityEngine;

namespace WelbeTec.Ui {
    /// <summary>
    /// The trophy viewer camera's pose: where it looks from, as yaw, pitch, zoom and a pan.
    /// Frame-driven, not Update-driven, and IMGUI-free, so it can be driven without a running scene.
    /// </summary>
    internal sealed class ViewerOrbit {
        /// <summary>
        /// Tolerance under which two floats count as equal in the change tests.
        /// </summary>
        private const float Tiny = 1e-06f;
        private readonly Action<string> _log;
        private readonly ViewerSettings _settings;

        internal ViewerOrbit(ViewerSettings settings, Action<string> log = null) {
            _settings = settings ?? new ViewerSettings();
            _log = log;
            Reset();
        }

        internal float Yaw { get; private set; }
        internal float Pitch { get; private set; }
        internal float Zoom { get; private set; }

        // The frame's centre, in view lengths along the screen axes.
        internal float PanX { get; private set; }
        internal float PanY { get; private set; }
        internal float PanZ { get; private set; }

        private static bool Differs(float a, float b) {
            // Written as a negated "<=" so that a NaN on either side counts as different.
            return !(Math.Abs(a - b) <= Tiny);
        }

        internal bool Reset() {
            float yaw = ViewerMath.WrapYaw(_settings.StartYaw);
            float pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);
            // True when any pan component is non-zero; with the yaw, pitch and zoom tests, Reset
            // returns false only when the pose already was the start pose.
            bool wasCentred = (PanX != 0f) || (PanY != 0f) || (PanZ != 0f);
            bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch) || Differs(Zoom, 1f) || wasCentred;
            Yaw = yaw;
            Pitch = pitch;
            Zoom = 1f;
            PanX = 0f;
            PanY = 0f;
            PanZ = 0f;
            Log("ViewerOrbit: reset to " + this + (changed ? "" : " (already there)"));
            return changed;
        }

        /// <summary>
        /// Slides the framed point by a drag of (dx, dy) pixels, downwards positive.
        /// <paramref name="frameHeightPx"/> is the viewport's height in points.
        /// </summary>
        internal bool Pan(float dx, float dy, float frameHeightPx) {
            if (float.IsNaN(dx) || float.IsNaN(dy)) {
                Log("ViewerOrbit: pan with NaN ignored");
                return false;
            }
            // The negated ">=" also rejects NaN, and the infinity test rejects +Infinity, so only
            // a finite height of at least one point goes on.
            if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx)) {
                Log("ViewerOrbit: pan ignored, frame height " + F(frameHeightPx) + " px is not usable");
                return false;
            }
            // Example: PanSpeed 1, height 420 and zoom 2 give 1/840 view lengths per pixel, so an
            // 84-pixel drag moves the centre 0.1; the 0.01 floor keeps the divisor positive.
            float perPixel = _settings.PanSpeed / (frameHeightPx * Math.Max(0.01f, Zoom));
            ViewerMath.CameraAxes(Yaw, Pitch, out float rx, out float ry, out float rz,
                out float ux, out float uy, out float uz);
            // dx is subtracted along the r axis and dy added along the u axis that CameraAxes
            // gives for the current yaw and pitch.
            float x = PanX + (-rx * dx + ux * dy) * perPixel;
            float y = PanY + (-ry * dx + uy * dy) * perPixel;
            float z = PanZ + (-rz * dx + uz * dy) * perPixel;
            bool hit = ViewerMath.ClampLength(ref x, ref y, ref z, _settings.PanLimit);
            // A move below Tiny on every axis is not stored, so a tiny drag leaves the pose as it
            // was and returns false.
            bool moved = Math.Abs(x - PanX) > Tiny || Math.Abs(y - PanY) > Tiny || Math.Abs(z - PanZ) > Tiny;
            if (moved) {
                PanX = x;
                PanY = y;
                PanZ = z;
            }
            if (!moved && hit) {
                Log("ViewerOrbit: pan at the limit (" + F(_settings.PanLimit) + " view heights), view " + this);
            }
            return moved;
        }

        /// <summary>
        /// Orbits from a drag of (dx, dy) pixels, downwards positive. Yaw turns against the
        /// horizontal drag; pitch clamps at the configured limit. The framed point stays.
        /// </summary>
        internal bool Drag(float dx, float dy) {
            if (float.IsNaN(dx) || float.IsNaN(dy)) {
                Log("ViewerOrbit: drag with NaN ignored");
                return false;
            }
            // Example: RotateSpeed 0.4 and a 10-pixel drag lower yaw by 4 degrees before WrapYaw;
            // pitch takes dy with the same factor and is clamped to PitchLimit. Drag writes no
            // log.
            float yaw = ViewerMath.WrapYaw(Yaw - dx * _settings.RotateSpeed);
            float pitch = ViewerMath.ClampPitch(Pitch + dy * _settings.RotateSpeed, _settings.PitchLimit);
            bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch);
            Yaw = yaw;
            Pitch = pitch;
            return changed;
        }

        /// <summary>Steps the zoom. One tick in is the same picture however far into the scale it is.</summary>
        internal bool StepZoom(float steps) {
            float zoom = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);
            bool changed = Differs(zoom, Zoom);
            // Logged before Zoom is assigned, so the line shows old and new values; it is written
            // on every call, including calls that change nothing.
            Log("ViewerOrbit: zoom " + F(Zoom) + " -> " + F(zoom) + " (" + F(steps) + " step(s), range " +
                F(_settings.ZoomMin) + ".." + F(_settings.ZoomMax) + ")" + (changed ? "" : " - at the limit"));
            Zoom = zoom;
            return changed;
        }

        /// <summary>A mouse-wheel detent: one zoom step against the sign of the wheel delta.</summary>
        internal bool Wheel(float deltaY) {
            if (deltaY == 0f || float.IsNaN(deltaY)) {
                return false;
            }
            // Any positive delta becomes -1 step and any negative one +1, whatever its size.
            return StepZoom(deltaY > 0f ? -1f : 1f);
        }

        private static string F(float v) {
            // Invariant culture keeps the decimal point the same in logs on any system locale,
            // with at most two decimals.
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        public override string ToString() {
            return "yaw " + F(Yaw) + " deg, pitch " + F(Pitch) + " deg, zoom x" + F(Zoom) +
                   ", pan (" + F(PanX) + ", " + F(PanY) + ", " + F(PanZ) + ") view heights";
        }

        private void Log(string s) {
            if (_log != null) {
                _log(s);
            }
        }
    }
}
