/*
 * Holds one faked left-stick value and an expiry time on Unity's clock. Arm sets both, Disarm
 * pushes the expiry into the past, and Apply overwrites the caller's stick and returns true only
 * while the current time is before the expiry.
 */
using UnityEngine;
using WelbeTec.Features.Riding.Infrastructure;
using KydlCore.Common;

namespace WelbeTec.Testing.TestHooks
{
    /// <summary>
    /// A fake left stick for the test build. While armed, <see cref="Apply"/> replaces
    /// the stick value it is given with the armed one until the time runs out.
    /// </summary>
    internal static class RideTestStick
    {
        private static Vector2 _stick;
        /// <summary>
        /// -1 is earlier than any Time.time, so the stick starts out disarmed.
        /// </summary>
        private static float _until = -1f;

        internal static bool Armed => Time.time < _until;

        internal static void Arm(float x, float y, float seconds)
        {
            _stick = new Vector2(x, y);
            // Arm(0, 1, 3) at time 10 sets the expiry to 13, and Armed stays true until Time.time
            // reaches 13.
            _until = Time.time + seconds;
            ModLog.Info($"RideTestStick: fake left stick ({x:0.##},{y:0.##}) for {seconds:0.#} s");
        }

        internal static void Disarm(string why)
        {
            bool was = Armed;
            _until = -1f;
            ModLog.Info($"RideTestStick: disarmed ({why}, was armed {was})");
        }

        /// <summary>
        /// Replaces the stick if a test has one armed. Elsewhere it passes the stick
        /// through and stays quiet.
        /// </summary>
        internal static bool Apply(ref Vector2 stick)
        {
            bool armed = Armed;
            if (armed)
            {
                stick = _stick;
                ModLog.Every("RideTestStick.Apply", 1.0,
                    $"RideTestStick: left stick faked ({_stick.x:0.##},{_stick.y:0.##}), "
                    + $"{_until - Time.time:0.0} s left");
            }
            return armed;
        }
    }
}
