using System;
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// The steering decision's input: move stick (forward positive, right positive), look direction,
    /// and the run, auto-run, block and cruise states. Pure data.
    /// </summary>
    internal readonly struct RideInput
    {
        internal RideInput(float moveX, float moveZ, float lookX, float lookZ, bool run, bool autoRunPressed, bool block, bool cruising)
        {
            MoveX = moveX;
            MoveZ = moveZ;
            LookX = lookX;
            LookZ = lookZ;
            Run = run;
            AutoRunPressed = autoRunPressed;
            Block = block;
            Cruising = cruising;
            if (RuleLog.Due("RideInput.ctor", 2)) RuleLog.Verbose("RideInput: " + RuleLog.Shown(this) + " (one sample every 2 s)");
        }

        internal float MoveX { get; }
        internal float MoveZ { get; }
        internal float LookX { get; }
        internal float LookZ { get; }
        internal bool Run { get; }
        internal bool AutoRunPressed { get; }
        internal bool Block { get; }
        internal bool Cruising { get; }

        public override string ToString() { return "move=(" + MoveX.ToString("0.##") + "," + MoveZ.ToString("0.##") + ") look=(" + LookX.ToString("0.##") + "," + LookZ.ToString("0.##") + ") run=" + Run + " autoRunPressed=" + AutoRunPressed + " block=" + Block + " cruising=" + Cruising; }
    }

    /// <summary>
    /// What one tick hands the engine: the facing direction, the world-space move direction (empty
    /// for "stop" and for the in-place turn), the speed, whether it steps back, the cruise state and
    /// the logged reason.
    /// </summary>
    internal readonly struct RideCommand
    {
        internal RideCommand(float faceX, float faceZ, float moveX, float moveZ, RideSpeed speed, bool back, bool cruising, string reason)
        {
            FaceX = faceX;
            FaceZ = faceZ;
            MoveX = moveX;
            MoveZ = moveZ;
            Speed = speed;
            Back = back;
            Cruising = cruising;
            Reason = reason;
            if (RuleLog.Due("RideCommand.ctor", 2)) RuleLog.Verbose("RideCommand: " + RuleLog.Shown(this) + " (one sample every 2 s)");
        }

        internal float FaceX { get; }
        internal float FaceZ { get; }
        internal float MoveX { get; }
        internal float MoveZ { get; }
        internal RideSpeed Speed { get; }
        internal bool Back { get; }
        internal bool Cruising { get; }
        internal string Reason { get; }

        public override string ToString() { return Reason + ": speed=" + Speed + " back=" + Back + " face=(" + FaceX.ToString("0.##") + "," + FaceZ.ToString("0.##") + ") move=(" + MoveX.ToString("0.##") + "," + MoveZ.ToString("0.##") + ") cruising=" + Cruising; }
    }

    /// <summary>
    /// The steering decision for a ridden mount: camera-relative movement with a stick dead zone,
    /// run, block-only turn in place, stepping back and the auto-run cruise.  Pure: deterministic
    /// code on floats; the caller hands the command to the mount.
    /// </summary>
    internal static class RideSteeringRules
    {
        /// <summary>Stick dead zone: below this magnitude the move stick counts as unpressed.</summary>
        internal const float DeadZone = 0.1f;

        /// <summary>Backward threshold on the stick's forward component.</summary>
        internal const float BackThreshold = 0.3f;

        /// <summary>One sample every two seconds for the per-frame "kept" lines; a changed branch logs at once.</summary>
        internal const double LogEverySeconds = 2;

        /// <summary>The look points nowhere: nothing changes.</summary>
        internal const string NoLook = "no look direction";
        /// <summary>Nothing pressed and not cruising: stop.</summary>
        internal const string Stopped = "no input, stop";
        /// <summary>Auto-run cruise ahead, no direction pressed.</summary>
        internal const string Cruise = "cruising ahead";
        /// <summary>The run key alone: run straight into the look direction.</summary>
        internal const string RunAhead = "run key alone, run ahead";
        /// <summary>The block key alone: the mount turns instead of moving.</summary>
        internal const string TurnInPlace = "block alone, turn in place";
        /// <summary>Backward input: step back.</summary>
        internal const string StepBack = "backward input, step back";
        /// <summary>A direction input: move camera-relative.</summary>
        internal const string MoveCameraRelative = "direction input, move camera-relative";
        /// <summary>Backward input while cruising: the mount stops and the cruise ends.</summary>
        internal const string CruiseStop = "backward input while cruising: stop and end the auto-run";

        /// <summary>
        /// The branch that decided last tick; a changed branch logs at once, otherwise at most every
        /// two seconds. Purely a logging detail.
        /// </summary>
        private static string _lastReason = "";
        internal static RideCommand Decide(RideInput input)
        {
            RideCommand command;
            // The NaN test is needed because NaN < 0.0001 is false. Without a look direction the
            // cruise state is kept and no speed change is asked for.
            float lookLength = (float)Math.Sqrt(input.LookX * input.LookX + input.LookZ * input.LookZ);
            if (lookLength < 0.0001f || float.IsNaN(lookLength)) command = new RideCommand(0, 0, 0, 0, RideSpeed.NoChange, false, input.Cruising, NoLook);
            else
            {
                // Unit look direction; the length here is at least 0.0001.
                float fx = input.LookX / lookLength;
                float fz = input.LookZ / lookLength;
                // The dead zone applies to the stick magnitude, so (0.05, 0.05), about 0.07 long,
                // counts as unpressed.
                bool hasMove = (float)Math.Sqrt(input.MoveX * input.MoveX + input.MoveZ * input.MoveZ) >= DeadZone;
                bool cruising = Cruising(input, hasMove);
                // Checked before WithMove, so backward input while cruising stops the mount
                // outright instead of stepping back.
                if (input.Cruising && hasMove && input.MoveZ < -BackThreshold)
                {
                    // Back while cruising: stop and end the auto-run.
                    command = new RideCommand(0, 0, 0, 0, RideSpeed.Stop, false, false, CruiseStop);
                }
                else command = hasMove ? WithMove(input, fx, fz, cruising) : NoMove(input, fx, fz, cruising);
            }
            // Static state shared by every call. It only chooses when to log, never what is
            // decided.
            bool changed = !string.Equals(command.Reason, _lastReason, StringComparison.Ordinal);
            string previous = _lastReason;
            _lastReason = command.Reason;
            if (changed || RuleLog.Due("RideSteeringRules.Decide", 2)) RuleLog.Verbose("RideSteeringRules.Decide: " + (changed ? "branch " + previous + " -> " + command.Reason : "same branch") + " - input " + RuleLog.Shown(input) + " -> " + RuleLog.Shown(command));
            return command;
        }

        /// <summary>
        /// Cruise bookkeeping: the auto-run key toggles it, backward input ends it.
        /// </summary>
        private static bool Cruising(RideInput input, bool hasMove)
        {
            // Backward input ends the cruise even if auto-run was pressed the same frame.
            // Otherwise the auto-run key toggles it.
            bool cruising = hasMove && input.MoveZ < -BackThreshold ? false : input.AutoRunPressed ? !input.Cruising : input.Cruising;
            if (cruising != input.Cruising) RuleLog.Verbose("RideSteeringRules.Cruising: " + input.Cruising + " -> " + cruising + " (hasMove=" + hasMove + ", autoRunPressed=" + input.AutoRunPressed + ")");
            return cruising;
        }

        /// <summary>Move stick held: world move = look direction rotated by the stick.</summary>
        private static RideCommand WithMove(RideInput input, float fx, float fz, bool cruising)
        {
            // Rotates the stick by the look direction. Look (0,1) with stick right (1,0) gives
            // (1,0), and stick forward gives the look itself. The rotation keeps length, so length
            // equals the stick magnitude, at least DeadZone, and the division below cannot be by
            // zero.
            float wx = input.MoveZ * fx + input.MoveX * fz;
            float wz = input.MoveZ * fz - input.MoveX * fx;
            float length = (float)Math.Sqrt(wx * wx + wz * wz);
            // After normalizing, the stick only sets direction; speed comes from Run alone.
            wx /= length;
            wz /= length;
            bool back = input.MoveZ < -BackThreshold;
            // Stepping back always walks, even with Run held.
            RideSpeed speed = back || !input.Run ? RideSpeed.Walk : RideSpeed.Run; // back: walking speed
            // A back-step keeps facing the look direction and ends the cruise. Otherwise the mount
            // faces where it moves, and the cruise flag carries on after the stick is released.
            RideCommand command = back ? new RideCommand(fx, fz, wx, wz, speed, true, false, StepBack) : new RideCommand(wx, wz, wx, wz, speed, false, cruising, MoveCameraRelative);
            if (RuleLog.Due("RideSteeringRules.WithMove", 2)) RuleLog.Verbose("RideSteeringRules.WithMove: world move (" + wx.ToString("0.###") + "," + wz.ToString("0.###") + ") from length " + length.ToString("0.###") + ", back=" + back + " (moveZ " + input.MoveZ.ToString("0.##") + " vs -" + BackThreshold + ")");
            return command;
        }

        /// <summary>
        /// The back latch: armed by a latched state or a stopped cruise, kept only while the stick
        /// points backwards.
        /// </summary>
        internal static bool BackLatch(bool latched, bool stoppedCruise, float moveZ)
        {
            // Stays armed only while moveZ < -0.3. A stopped cruise with moveZ -0.5 gives true;
            // moveZ -0.2 releases it.
            bool arm = (latched | stoppedCruise) && moveZ < -BackThreshold;
            if (arm != latched) RuleLog.Verbose("RideSteeringRules.BackLatch: " + latched + " -> " + arm + " (stopped cruise " + stoppedCruise + ", moveZ " + moveZ.ToString("0.##") + ")");
            return arm;
        }

        /// <summary>No move pressed: cruise, run ahead, turn in place or stop.</summary>
        private static RideCommand NoMove(RideInput input, float fx, float fz, bool cruising)
        {
            RideCommand command;
            // Priority is cruise, run, block, then stop. A cruise runs only while Run is held.
            // Turning in place faces the look direction with no movement.
            if (cruising) command = new RideCommand(fx, fz, fx, fz, input.Run ? RideSpeed.Run : RideSpeed.Walk, false, true, Cruise);
            else if (input.Run) command = new RideCommand(fx, fz, fx, fz, RideSpeed.Run, false, false, RunAhead);
            else if (input.Block) command = new RideCommand(fx, fz, 0, 0, RideSpeed.Turn, false, false, TurnInPlace);
            else command = new RideCommand(0, 0, 0, 0, RideSpeed.Stop, false, false, Stopped);
            if (RuleLog.Due("RideSteeringRules.NoMove", 2)) RuleLog.Verbose("RideSteeringRules.NoMove: cruising=" + cruising + " run=" + input.Run + " block=" + input.Block + " -> " + command.Reason);
            return command;
        }
    }

    /// <summary>The (possibly scaled) riding feel, no Unity dependency.</summary>
    internal readonly struct RideTuning
    {
        internal RideTuning(float acceleration, float turnSpeed, float runTurnSpeed, float runSpeed, float runStaminaDrain, float jumpForce)
        {
            Acceleration = acceleration;
            TurnSpeed = turnSpeed;
            RunTurnSpeed = runTurnSpeed;
            RunSpeed = runSpeed;
            RunStaminaDrain = runStaminaDrain;
            JumpForce = jumpForce;
            if (RuleLog.Due("RideTuning.ctor", 2)) RuleLog.Verbose("RideTuning: " + RuleLog.Shown(this) + " (one sample every 2 s)");
        }

        internal float Acceleration { get; }
        internal float TurnSpeed { get; }
        internal float RunTurnSpeed { get; }
        internal float RunSpeed { get; }
        internal float RunStaminaDrain { get; }
        internal float JumpForce { get; }

        public override string ToString() { return "acceleration=" + Acceleration.ToString("0.##") + " turn=" + TurnSpeed.ToString("0.#") + " deg/s runTurn=" + RunTurnSpeed.ToString("0.#") + " deg/s run=" + RunSpeed.ToString("0.##") + " m/s drain=" + RunStaminaDrain.ToString("0.##") + "/s jump=" + JumpForce.ToString("0.##") + " m/s"; }
    }

    /// <summary>The ridden-mount feel factors from the settings, no Unity dependency.</summary>
    internal readonly struct RideFactors
    {
        internal RideFactors(float sprintSpeed, float sprintStamina, float acceleration, float turn, float jump, bool sprintOn)
        {
            SprintSpeed = sprintSpeed;
            SprintStamina = sprintStamina;
            Acceleration = acceleration;
            Turn = turn;
            Jump = jump;
            SprintOn = sprintOn;
            if (RuleLog.Due("RideFactors.ctor", 2)) RuleLog.Verbose("RideFactors: " + RuleLog.Shown(this) + " (one sample every 2 s)");
        }

        internal float SprintSpeed { get; }
        internal float SprintStamina { get; }
        internal float Acceleration { get; }
        internal float Turn { get; }
        internal float Jump { get; }
        internal bool SprintOn { get; }

        internal bool SameAs(RideFactors other)
        {
            // SprintOn is compared too, so flipping the sprint switch re-tunes a ridden mount.
            return Near(SprintSpeed, other.SprintSpeed) && Near(SprintStamina, other.SprintStamina)
                && Near(Acceleration, other.Acceleration) && Near(Turn, other.Turn) && Near(Jump, other.Jump) && SprintOn == other.SprintOn;
        }

        /// <summary>
        /// The tolerance keeps float noise from counting as a change that would trigger a rewrite.
        /// </summary>
        private static bool Near(float a, float b) { return Math.Abs(a - b) < 0.00001f; }

        public override string ToString() { return "sprint x" + SprintSpeed.ToString("0.##") + " stamina x" + SprintStamina.ToString("0.##") + " acceleration x" + Acceleration.ToString("0.##") + " turn x" + Turn.ToString("0.##") + " jump x" + Jump.ToString("0.##") + " sprintOn=" + SprintOn; }
    }
}
