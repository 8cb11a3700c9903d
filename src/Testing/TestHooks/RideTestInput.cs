/*
 * Holds one armed move and run setting in static fields for a set time. Arm sets them, Disarm ends
 * the window at once, and a caller passes its current input to Apply, which overrides it only
 * while armed.
 */
using KydlCore.Common;

namespace WelbeTec.Testing.TestHooks
{
    // Test-only input driver for riding: while armed, Apply replaces the
    // move direction and the run flag with the armed ones. Time-bounded,
    // so an expired arming costs nothing.
    internal static class RideTestInput
    {
        private static UnityEngine.Vector3 _move;
        private static bool _run;
        /// <summary>
        /// -1 keeps the driver unarmed from the start, since game time is never negative.
        /// </summary>
        private static float _until = -1f;

        internal static bool Armed
        {
            get { return UnityEngine.Time.time < _until; }
        }

        internal static void Arm(float x, float z, float seconds, bool run)
        {
            _move = new UnityEngine.Vector3(x, 0f, z);
            _run = run;
            // Example: Arm(0, 1, 3, true) at time 10 drives forward at a run until time 13; arming
            // again replaces the earlier setting.
            _until = UnityEngine.Time.time + seconds;
            ModLog.Info("RideTestInput: armed move=(" + x.ToString("0.##") + "," + z.ToString("0.##") +
                        ") run=" + run + " for " + seconds.ToString("0.#") + " s");
        }

        internal static void Disarm(string why)
        {
            bool wasArmed = Armed;
            _until = -1f;
            ModLog.Info("RideTestInput: disarmed (" + why + ", was armed " + wasArmed + ")");
        }

        // The input actually applied while armed, with one fact line per
        // second.
        internal static bool Apply(ref UnityEngine.Vector3 moveDir, ref bool run)
        {
            bool armed = Armed;
            if (armed)
            {
                moveDir = _move;
                run = _run;
                ModLog.Every("RideTestInput.Apply", 1.0, "RideTestInput: test input move=(" +
                             _move.x.ToString("0.##") + "," + _move.z.ToString("0.##") + ") run=" +
                             _run + ", " + (_until - UnityEngine.Time.time).ToString("0.0") + " s left");
            }

            // Returns whether it overrode; when not armed, both refs stay as the caller passed
            // them.
            return armed;
        }
    }
}
