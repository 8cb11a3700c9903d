/*
 * Carries one frame of rider input as a readonly record struct: two move axes, a flat look
 * direction and four flags, each property returning the field the constructor set. The constructor
 * and ToString both write debug samples through RuleLog. Each uses a fixed key, so a stream of
 * inputs yields at most one line every two seconds per method.
 */
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    // Everything a ride decision needs from the player in one frame.
    // Pure data with no game types.
    internal readonly record struct RideInput
    {
        /// <summary>
        /// Pacing interval for both log keys below; when RuleLog is off nothing is written at any
        /// interval.
        /// </summary>
        private const double LogEverySeconds = 2.0;

        internal RideInput(float moveX, float moveZ, float lookX, float lookZ,
            bool run, bool autoRunPressed, bool block, bool cruising)
        {
            _moveX = moveX;
            _moveZ = moveZ;
            _lookX = lookX;
            _lookZ = lookZ;
            _run = run;
            _autoRunPressed = autoRunPressed;
            _block = block;
            _cruising = cruising;
            // The key is a fixed string rather than per instance, so across all inputs built, one
            // constructor call in two seconds is logged; with logging off Due returns false and
            // the message is never built.
            if (RuleLog.Due("RideInput.ctor", LogEverySeconds))
            {
                RuleLog.Verbose(
                    "RideInput: moveX=" + moveX + ", moveZ=" + moveZ + ", lookX="
                    + lookX + ", lookZ=" + lookZ + ", run=" + run + ", "
                    + "autoRunPressed=" + autoRunPressed + ", block=" + block
                    + ", cruising=" + cruising + " (one sample every "
                    + LogEverySeconds + " s)");
            }
        }

        internal float MoveX { get { return _moveX; } }
        internal float MoveZ { get { return _moveZ; } }
        internal float LookX { get { return _lookX; } }
        internal float LookZ { get { return _lookZ; } }
        internal bool Run { get { return _run; } }
        internal bool AutoRunPressed { get { return _autoRunPressed; } }
        internal bool Block { get { return _block; } }
        internal bool Cruising { get { return _cruising; } }

        public override string ToString()
        {
            // Axes show at most two decimals, so 0.456 prints as 0.46 and 1.0 as 1.
            string text =
                "move=(" + _moveX.ToString("0.##") + "," + _moveZ.ToString("0.##")
                + ") look=(" + _lookX.ToString("0.##") + "," + _lookZ.ToString("0.##")
                + ") run=" + Run + " "
                + "autoRunPressed=" + AutoRunPressed + " block=" + Block
                + " cruising=" + Cruising;
            // The IsOn check keeps the prefixed message from being concatenated when nothing could
            // be written.
            if (RuleLog.IsOn()) RuleLog.Every("RideInput.ToString", LogEverySeconds, "RideInput.ToString: " + text);
            return text;
        }

        /// <summary>
        /// These eight fields are the struct's whole state, so the generated record equality
        /// compares exactly these values.
        /// </summary>
        private readonly float _moveX;
        private readonly float _moveZ;
        private readonly float _lookX;
        private readonly float _lookZ;
        private readonly bool _run;
        private readonly bool _autoRunPressed;
        private readonly bool _block;
        private readonly bool _cruising;
    }
}
