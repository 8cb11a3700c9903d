/*
 * Holds the mount's six movement numbers for one frame as a readonly record struct: acceleration,
 * walk and run turn speeds, run speed, run stamina drain and jump force. The constructor stores
 * them and writes a paced sample; ToString formats them with unit labels. Every instance shares
 * one constructor log key, including those RideTuningRules.Tune builds, so all of them compete for
 * one sample every two seconds.
 */
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    // The mount's movement numbers for this frame: acceleration, turn
    // speeds, run speed, run stamina drain and jump force.
    internal readonly record struct RideTuning
    {
        /// <summary>
        /// Interval for both paced log keys in this struct.
        /// </summary>
        private const double LogEverySeconds = 2.0;

        internal RideTuning(float acceleration, float turnSpeed,
            float runTurnSpeed, float runSpeed, float runStaminaDrain,
            float jumpForce)
        {
            _acceleration = acceleration;
            _turnSpeed = turnSpeed;
            _runTurnSpeed = runTurnSpeed;
            _runSpeed = runSpeed;
            _runStaminaDrain = runStaminaDrain;
            _jumpForce = jumpForce;
            // A fixed key rather than per instance, so the original tuning and the scaled tuning
            // share one two-second slot.
            if (RuleLog.Due("RideTuning.ctor", LogEverySeconds))
            {
                RuleLog.Verbose(
                    "RideTuning: acceleration=" + acceleration + ", turnSpeed=" + turnSpeed
                    + ", runTurnSpeed=" + runTurnSpeed + ", "
                    + "runSpeed=" + runSpeed + ", runStaminaDrain=" + runStaminaDrain
                    + ", jumpForce=" + jumpForce
                    + " (one sample every " + LogEverySeconds + " s)");
            }
        }

        internal float Acceleration { get { return _acceleration; } }
        internal float TurnSpeed { get { return _turnSpeed; } }
        internal float RunTurnSpeed { get { return _runTurnSpeed; } }
        internal float RunSpeed { get { return _runSpeed; } }
        internal float RunStaminaDrain { get { return _runStaminaDrain; } }
        internal float JumpForce { get { return _jumpForce; } }

        public override string ToString()
        {
            // Turn speeds keep one decimal and the others two, so 90.25 prints as 90.3 and 7.456
            // as 7.46. The units are only labels in the text.
            string text =
                "acceleration=" + Acceleration.ToString("0.##")
                + " turn=" + TurnSpeed.ToString("0.#") + " deg/s"
                + " runTurn=" + RunTurnSpeed.ToString("0.#") + " deg/s "
                + "run=" + RunSpeed.ToString("0.##") + " m/s"
                + " drain=" + RunStaminaDrain.ToString("0.##") + "/s"
                + " jump=" + JumpForce.ToString("0.##") + " m/s";
            // IsOn is checked first, so the prefixed message is not built while logging is off.
            if (RuleLog.IsOn()) RuleLog.Every("RideTuning.ToString", LogEverySeconds, "RideTuning.ToString: " + text);
            return text;
        }

        /// <summary>
        /// These fields are all the state, so the generated record equality compares these six
        /// values.
        /// </summary>
        private readonly float _acceleration;
        private readonly float _turnSpeed;
        private readonly float _runTurnSpeed;
        private readonly float _runSpeed;
        private readonly float _runStaminaDrain;
        private readonly float _jumpForce;
    }
}
