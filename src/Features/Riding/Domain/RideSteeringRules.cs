/*
 * Maps one RideInput to a RideCommand tagged with a reason string. Decide normalises the look
 * direction, then applies the dead zone to the move input and works out the new cruising state. It
 * then picks one branch: a cruise stop, WithMove for camera-relative movement, or NoMove for
 * cruise, run, turn in place or stop. Decide keeps the last reason in static state shared by every
 * call, so it can log branch changes at once and sample the rest. BackLatch is a standalone helper
 * that uses the same backward threshold.
 */
using System;

using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    // Turns one frame of rider input into a ride command. Movement keys
    // are read relative to the flat look direction: the mount moves and
    // faces toward the pressed direction, steps back on a backward input,
    // runs, cruises or turns in place.
    internal static class RideSteeringRules
    {
        // Below this look length there is no look direction, so nothing
        // moves.
        private const float MinLookLength = 0.0001f;

        // Move input shorter than this counts as no move.
        internal const float DeadZone = 0.1f;

        // A forward/back axis below minus this value is a backward input.
        internal const float BackThreshold = 0.3f;

        /// <summary>
        /// Pacing interval for the sampled log keys in this class.
        /// </summary>
        internal const double LogEverySeconds = 2.0;

        // Why a command came out the way it did: each branch's reason.
        internal const string NoLook = "no look direction";
        internal const string Stopped = "no input, stop";
        internal const string Cruise = "cruising ahead";
        internal const string RunAhead = "run key alone, run ahead";
        internal const string TurnInPlace = "block alone, turn in place";
        internal const string StepBack = "backward input, step back";
        internal const string MoveCameraRelative = "direction input, move camera-relative";
        internal const string CruiseStop = "backward input while cruising: stop and end the auto-run";
        /// <summary>
        /// Static, so consecutive Decide calls from any caller compare against one shared previous
        /// reason; empty until the first call.
        /// </summary>
        private static string _lastReason = string.Empty;

        internal static RideCommand Decide(RideInput input)
        {
            RideCommand command;
            // Length of the look vector on the flat plane; dividing by it gives a unit forward
            // direction.
            float lookLength = (float)Math.Sqrt(
                input.LookX * input.LookX + input.LookZ * input.LookZ);
            // NaN compares false with everything, so without the IsNaN test a NaN look axis would
            // pass the length check and spread NaN into every direction.
            if (lookLength < MinLookLength || float.IsNaN(lookLength))
            {
                // With no look direction the incoming cruising flag passes through unchanged, so
                // an auto-run press this frame is not applied.
                command = new RideCommand(0f, 0f, 0f, 0f, RideSpeed.NoChange, false,
                    input.Cruising, NoLook);
            }
            else
            {
                float forwardX = input.LookX / lookLength;
                float forwardZ = input.LookZ / lookLength;
                // Dead zone example: move (0.05, 0.05) has length about 0.071, below 0.1, so it
                // counts as no move.
                bool hasMove = (float)Math.Sqrt(
                    input.MoveX * input.MoveX + input.MoveZ * input.MoveZ) >= DeadZone;
                bool cruising = Cruising(input, hasMove);
                // A backward input while cruising stops the mount and ends
                // the auto-run.
                if (input.Cruising && hasMove && input.MoveZ < -BackThreshold)
                {
                    command = new RideCommand(0f, 0f, 0f, 0f, RideSpeed.Stop, false,
                        false, CruiseStop);
                }
                else if (hasMove)
                {
                    command = WithMove(input, forwardX, forwardZ, cruising);
                }
                else
                {
                    command = NoMove(input, forwardX, forwardZ, cruising);
                }
            }
            // Log when the reason changes, sample otherwise.
            string previousReason = _lastReason;
            // On the very first call the previous reason is empty, so the first command always
            // counts as a change.
            bool changed = !string.Equals(command.Reason, previousReason, StringComparison.Ordinal);
            _lastReason = command.Reason;
            // When the reason changed, Due is skipped by short-circuit, so a change log does not
            // restart the sampling timer.
            if (changed || RuleLog.Due("RideSteeringRules.Decide", LogEverySeconds))
            {
                RuleLog.Verbose("RideSteeringRules.Decide: "
                    + (changed ? "branch " + previousReason + " -> " + command.Reason : "same branch")
                    + " - input " + RuleLog.Shown(input) + " -> " + RuleLog.Shown(command));
            }
            return command;
        }

        // The auto-run key toggles cruising; a backward move ends it.
        private static bool Cruising(RideInput input, bool hasMove)
        {
            // Backward movement wins over the toggle: with moveZ -0.5 and auto-run pressed, the
            // result is false whatever the current state. Otherwise a press flips the flag and no
            // press keeps it.
            bool cruising = hasMove && input.MoveZ < -BackThreshold ? false
                : input.AutoRunPressed ? !input.Cruising : input.Cruising;
            if (cruising != input.Cruising)
            {
                RuleLog.Verbose("RideSteeringRules.Cruising: " + input.Cruising
                    + " -> " + cruising + " (hasMove=" + hasMove + ", "
                    + "autoRunPressed=" + input.AutoRunPressed + ")");
            }
            return cruising;
        }

        // The move input is turned into a world direction relative to the
        // look direction. A forward-facing input moves and faces that way;
        // a backward input keeps facing the look direction and steps back.
        private static RideCommand WithMove(
            RideInput input, float forwardX, float forwardZ, bool cruising)
        {
            // Rotates the move input into the world by the unit forward (forwardX, forwardZ). With forward (0,
            // 1), input (1, 0) gives (1, 0) and input (0, 1) gives (0, 1).
            float worldX = input.MoveZ * forwardX + input.MoveX * forwardZ;
            float worldZ = input.MoveZ * forwardZ - input.MoveX * forwardX;
            // The rotation keeps length, so this equals the move input's length, at least 0.1 on
            // every Decide path here, and the divisions below never divide by zero.
            float worldLength = (float)Math.Sqrt(worldX * worldX + worldZ * worldZ);
            worldX /= worldLength;
            worldZ /= worldLength;
            // A slight backward input such as moveZ -0.2 stays above -0.3, so it is not a step
            // back; the mount moves and turns toward that world direction instead.
            bool stepBack = input.MoveZ < -BackThreshold;
            // The run key is ignored while stepping back.
            RideSpeed speed = !stepBack && input.Run ? RideSpeed.Run : RideSpeed.Forward;
            // The step-back command keeps the first pair at the look direction and always clears
            // cruising.
            RideCommand command = stepBack
                ? new RideCommand(forwardX, forwardZ, worldX, worldZ, speed, true, false, StepBack)
                : new RideCommand(worldX, worldZ, worldX, worldZ, speed, false, cruising,
                    MoveCameraRelative);
            if (RuleLog.Due("RideSteeringRules.WithMove", LogEverySeconds))
            {
                RuleLog.Verbose(
                    "RideSteeringRules.WithMove: world move ("
                    + worldX.ToString("0.###") + "," + worldZ.ToString("0.###")
                    + ") from length " + worldLength.ToString("0.###") + ", "
                    + "back=" + stepBack + " (moveZ " + input.MoveZ.ToString("0.##")
                    + " vs -" + BackThreshold + ")");
            }
            return command;
        }

        // Set by a stopped cruise or an earlier latch, and held only while
        // the move input stays backward.
        internal static bool BackLatch(bool latched, bool stoppedCruise, float moveZ)
        {
            // Example: a stopped cruise with moveZ -0.5 sets the latch, and later frames hold it
            // while moveZ stays below -0.3. Once moveZ rises, the latch clears and stays clear
            // until another stopped cruise.
            bool result = (latched || stoppedCruise) && moveZ < -BackThreshold;
            if (result != latched)
            {
                RuleLog.Verbose("RideSteeringRules.BackLatch: " + latched + " -> " + result
                    + " (stopped cruise " + stoppedCruise + ", moveZ " + moveZ.ToString("0.##") + ")");
            }
            return result;
        }

        // No move input. A cruise keeps going ahead, the run key alone
        // runs ahead, block alone turns in place, otherwise the mount stops.
        private static RideCommand NoMove(
            RideInput input, float forwardX, float forwardZ, bool cruising)
        {
            RideCommand command;
            // Cruising is checked first, so block does nothing while cruising, and the run key
            // only raises the cruise speed.
            if (cruising)
            {
                command = new RideCommand(forwardX, forwardZ, forwardX, forwardZ,
                    input.Run ? RideSpeed.Run : RideSpeed.Forward, false, true, Cruise);
            }
            else if (input.Run)
            {
                command = new RideCommand(forwardX, forwardZ, forwardX, forwardZ, RideSpeed.Run, false, false,
                    RunAhead);
            }
            else if (input.Block)
            {
                // Block turns the mount in place toward the look direction
                // with no world move.
                command = new RideCommand(forwardX, forwardZ, 0f, 0f, RideSpeed.Turn, false, false,
                    TurnInPlace);
            }
            else
            {
                // The no-input stop also clears cruising.
                command = new RideCommand(0f, 0f, 0f, 0f, RideSpeed.Stop, false, false,
                    Stopped);
            }
            // One sample every LogEverySeconds.
            if (RuleLog.Due("RideSteeringRules.NoMove", LogEverySeconds))
            {
                RuleLog.Verbose("RideSteeringRules.NoMove: cruising=" + cruising
                    + " run=" + input.Run + " block=" + input.Block + " "
                    + "-> " + command.Reason);
            }
            return command;
        }
    }
}
