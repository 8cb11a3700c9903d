using System;
using System.Globalization;

namespace WelbeTec.Ui
{
    /// <summary>The model-viewer camera's state: where it looks and how close it is, as plain floats.
    /// Input -- mouse drag, wheel, keys, pad -- only calls these methods. Nothing here reads UnityEngine,
    /// so the maths runs without one.</summary>
    internal sealed class ViewerOrbit
    {
        private readonly ViewerSettings _settings;
        private const float Tiny = 1e-6f;

        /// <summary>
        /// Written as a negated &lt;= so that a NaN on either side counts as a difference.
        /// </summary>
        private static bool Differs(float a, float b) => !(Math.Abs(a - b) <= Tiny);

        internal float Yaw { get; private set; }
        internal float Pitch { get; private set; }
        internal float Zoom { get; private set; }
        internal float PanX { get; private set; }
        internal float PanY { get; private set; }
        internal float PanZ { get; private set; }

        /// <summary>
        /// A null settings object falls back to defaults. The log is set before Reset so that the
        /// first reset is logged.
        /// </summary>
        internal ViewerOrbit(ViewerSettings settings, Action<string> log = null)
        { _settings = settings ?? new ViewerSettings(); _log = log; Reset(); }

        private readonly Action<string> _log;

        /// <summary>Look at the object again and stand back: the start frame. True when anything changed.</summary>
        internal bool Reset()
        {
            float yaw = ViewerMath.WrapYaw(_settings.StartYaw);
            float pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);
            bool pan = PanX != 0f || PanY != 0f || PanZ != 0f;
            // Zoom starts at 0, so the reset in the constructor always reports a change.
            bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch) || Differs(Zoom, 1f) || pan;
            Yaw = yaw; Pitch = pitch; Zoom = 1f; PanX = 0f; PanY = 0f; PanZ = 0f;
            Log($"ViewerOrbit: reset to {this}{(changed ? "" : " (already there)")}");
            return changed;
        }

        /// <summary>Slide the camera and its target by this much. dx right and dy up, in pixels of a frame
        /// of the given height; the slide shrinks as the camera gets closer. Slides along the camera's own
        /// horizontal and vertical axes (<see cref="ViewerMath.CameraAxes"/>), so panning up while looking
        /// down moves the camera back and up over the model. The pan's length is held to the limit.</summary>
        internal bool Pan(float dx, float dy, float frameHeightPx)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy)) { Log("ViewerOrbit: pan with NaN ignored"); return false; }
            // The negated test also rejects NaN, zero and negative heights.
            if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx))
            { Log($"ViewerOrbit: pan ignored, frame height {F(frameHeightPx)} px is not usable"); return false; }
            // With PanSpeed 1, a 420 px frame and zoom 1, a 420 px drag pans 1 view height; at
            // zoom 2 it pans half that. The 0.01 floor keeps a zero zoom from dividing by zero.
            float scale = _settings.PanSpeed / (frameHeightPx * Math.Max(0.01f, Zoom));
            ViewerMath.CameraAxes(Yaw, Pitch, out float rx, out float ry, out float rz, out float ux, out float uy, out float uz);
            // The right axis enters with a minus, so a rightward drag moves the camera left along
            // its own right axis.
            float px = PanX + (-rx * dx + ux * dy) * scale;
            float py = PanY + (-ry * dx + uy * dy) * scale;
            float pz = PanZ + (-rz * dx + uz * dy) * scale;
            bool pinned = ViewerMath.ClampLength(ref px, ref py, ref pz, _settings.PanLimit);
            // Changes at or below Tiny are dropped, so a drag pressing against the limit leaves
            // the pan unchanged.
            bool moved = Math.Abs(px - PanX) > Tiny || Math.Abs(py - PanY) > Tiny || Math.Abs(pz - PanZ) > Tiny;
            if (moved) { PanX = px; PanY = py; PanZ = pz; }
            else if (pinned) Log($"ViewerOrbit: pan at the limit ({F(_settings.PanLimit)} view heights), view {this}");
            return moved;
        }

        /// <summary>Turn around: dx is the mouse moving right, dy moving up. True when the camera moved.</summary>
        internal bool Drag(float dx, float dy)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy)) { Log("ViewerOrbit: drag with NaN ignored"); return false; }
            // Dragging right lowers yaw, and dragging up raises pitch.
            float yaw = ViewerMath.WrapYaw(Yaw - dx * _settings.RotateSpeed);
            float pitch = ViewerMath.ClampPitch(Pitch + dy * _settings.RotateSpeed, _settings.PitchLimit);
            bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch);
            Yaw = yaw; Pitch = pitch;
            return changed;
        }

        /// <summary>Whole notches of zoom; positive steps back away. True when the zoom moved.</summary>
        internal bool StepZoom(float steps)
        {
            float zoom = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);
            bool changed = Differs(zoom, Zoom);
            Log($"ViewerOrbit: zoom {F(Zoom)} -> {F(zoom)} ({F(steps)} step(s), range {F(_settings.ZoomMin)}..{F(_settings.ZoomMax)})" + (changed ? "" : " - at the limit"));
            Zoom = zoom;
            return changed;
        }

        /// <summary>Mouse wheel: positive moves in one step, negative backs away one step. True when the zoom moved.</summary>
        internal bool Wheel(float deltaY)
        {
            if (deltaY == 0f || float.IsNaN(deltaY)) return false;
            // Only the sign counts: any wheel delta is one notch, and forward moves in.
            return StepZoom(deltaY > 0f ? -1f : 1f);
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot in logs on any locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        public override string ToString() => $"yaw {F(Yaw)} deg, pitch {F(Pitch)} deg, zoom x{F(Zoom)}, pan ({F(PanX)}, {F(PanY)}, {F(PanZ)}) view heights";

        private void Log(string s) => _log?.Invoke(s);
    }
}
