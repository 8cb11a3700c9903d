/*
 * A component that records the highest y its object reaches after Begin, and removes itself, not
 * the object, once MaxSeconds have passed.
 */
using KydlCore.Common;
using UnityEngine;

namespace WelbeTec.Testing.TestHooks {
    /// <summary>
    /// Records how high an object gets above where it started, for up to 20 s, then removes its own
    /// script.
    /// </summary>
    internal sealed class AirSampler : MonoBehaviour {
        private const float MaxSeconds = 20f;

        /// <summary>
        /// Time.time deadline. Begin must run first: while this is still 0, the first Update after
        /// the game clock passes 0 removes the component.
        /// </summary>
        private float _until;

        internal float StartY { get; private set; }
        internal float PeakY { get; private set; }

        private void Update() {
            if (Time.time > _until) {
                ModLog.Verbose(string.Format("AirSampler: {0} done (peak {1:0.00} m above the start)", name, PeakY - StartY));
                Destroy(this);
                return;
            }
            float y = transform.position.y;
            // Only the maximum is kept; a drop below the start height is not recorded.
            if (y > PeakY) {
                PeakY = y;
            }
            ModLog.Every("AirSampler.Update", 2.0, string.Format("AirSampler: {0} y {1:0.00} m, peak {2:0.00} m above the start", name, y, PeakY - StartY));
        }

        internal void Begin() {
            StartY = transform.position.y;
            PeakY = StartY;
            _until = Time.time + MaxSeconds;
            ModLog.Verbose(string.Format("AirSampler.Begin: {0} at y {1:0.00} m for {2:0} s", name, StartY, MaxSeconds));
        }
    }
}
