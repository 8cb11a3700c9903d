using KydlCore.Common;
using UnityEngine;

namespace WelbeTec.Testing.TestHooks
{
    /// <summary>
    /// Records the highest y reached for 20 s from Begin, then removes itself. Begin must run
    /// before the first Update, or the zero deadline ends the sampler at once.
    /// </summary>
    internal sealed class AirSampler : MonoBehaviour
    {
        private const float MaxSeconds = 20f;
        internal float StartY { get; private set; }
        internal float PeakY { get; private set; }
        private float _until;

        internal void Begin()
        {
            StartY = transform.position.y; PeakY = StartY;
            _until = Time.time + MaxSeconds;
            ModLog.Verbose($"AirSampler.Begin: {name} at y {StartY:0.00} m for {MaxSeconds:0} s");
        }

        private void Update()
        {
            if (Time.time > _until)
            {
                ModLog.Verbose($"AirSampler: {name} done (peak {PeakY - StartY:0.00} m above the start)");
                Destroy(this); return;
            }
            float y = transform.position.y;
            if (y > PeakY) PeakY = y;
            ModLog.Every("AirSampler.Update", 2.0, $"AirSampler: {name} y {y:0.00} m, peak {PeakY - StartY:0.00} m above the start");
        }
    }
}
