/*
 * Builds the effective RideTuning by multiplying each of the mount's own values by a factor from
 * RideFactors. Negative factors are clamped to zero first. Sprint speed and sprint stamina factors
 * apply only while SprintOn is set. HoldStill is a separate three-way test for keeping a ridden,
 * stopped, grounded mount still.
 */
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    // Scales the mount's own tuning by the active factors.
    internal static class RideTuningRules
    {
        private const double LogEverySeconds = 2.0;

        // Pure numbers in, pure numbers out.
        internal static RideTuning Tune(RideTuning own, RideFactors factors)
        {
            // Run speed and run stamina drain are scaled only while the
            // sprint is on.
            float speed = factors.SprintOn ? NotNegative(factors.SprintSpeed) : 1f;
            float stamina = factors.SprintOn ? NotNegative(factors.SprintStamina) : 1f;
            // One turn factor scales both the walk and the run turn speed.
            float turn = NotNegative(factors.Turn);
            RideTuning tuning = new RideTuning(
                own.Acceleration * NotNegative(factors.Acceleration),
                own.TurnSpeed * turn,
                own.RunTurnSpeed * turn,
                own.RunSpeed * speed,
                own.RunStaminaDrain * stamina,
                own.JumpForce * NotNegative(factors.Jump));
            // Unlike the paced logs elsewhere, this writes on every call while logging is on.
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("RideTuningRules.Tune: own " + RuleLog.Shown(own) + ", "
                    + RuleLog.Shown(factors) + " -> " + RuleLog.Shown(tuning));
            }
            return tuning;
        }

        // A ridden mount with a stop command on the ground holds still.
        internal static bool HoldStill(bool ridden, bool stopCommand, bool onGround)
        {
            // All three must hold; for example, a ridden mount with a stop command in the air does
            // not hold still.
            bool result = ridden && stopCommand && onGround;
            if (RuleLog.Due("RideTuningRules.HoldStill", LogEverySeconds))
            {
                RuleLog.Verbose("RideTuningRules.HoldStill(ridden=" + ridden
                    + ", stop=" + stopCommand + ", onGround=" + onGround
                    + ") -> " + result);
            }
            return result;
        }

        // A negative factor is clamped to zero.
        private static float NotNegative(float factor)
        {
            if (RuleLog.IsOn()) RuleLog.Every("RideTuningRules.NotNegative", LogEverySeconds, "RideTuningRules.NotNegative(factor=" + factor + ")");
            // Example: -0.5 becomes 0, so the scaled value is zero; NaN is not below zero and
            // passes through as it is.
            return factor < 0f ? 0f : factor;
        }
    }
}
