/*
 * Checks the pure tuning rules. These scale a mount's own ride values by the configured factors,
 * with sprint factors applied only while sprint is on and negative factors clamped. They also
 * check when a ridden mount is held still and how two factor sets are compared.
 */
using WelbeTec.Features.Riding.Domain;
using Xunit;

namespace WelbeTec.Tests.Domain
{
    public class RideTuningRulesTests
    {
        /// <summary>
        /// The values are Acceleration 10, TurnSpeed 90, RunTurnSpeed 60, RunSpeed 8,
        /// RunStaminaDrain 5 and JumpForce 4, in constructor order.
        /// </summary>
        private static readonly RideTuning Own = new RideTuning(10f, 90f, 60f, 8f, 5f, 4f);

        /// <summary>
        /// Compares all six fields to four decimals.
        /// </summary>
        private static void Same(RideTuning expected, RideTuning actual)
        {
            Assert.Equal(expected.Acceleration, actual.Acceleration, 4);
            Assert.Equal(expected.TurnSpeed, actual.TurnSpeed, 4);
            Assert.Equal(expected.RunTurnSpeed, actual.RunTurnSpeed, 4);
            Assert.Equal(expected.RunSpeed, actual.RunSpeed, 4);
            Assert.Equal(expected.RunStaminaDrain, actual.RunStaminaDrain, 4);
            Assert.Equal(expected.JumpForce, actual.JumpForce, 4);
        }

        [Fact]
        public void EveryFactorScalesItsValueWhileSprintIsOn()
        {
            // The factors are sprint speed 1.5, stamina 2, acceleration 0.5, turn 2 and jump 1.25.
            // So run speed 8 becomes 12 and drain 5 becomes 10, acceleration 10 halves to 5, the
            // turn factor doubles both turn speeds, and jump 4 becomes 5.
            RideTuning t = RideTuningRules.Tune(Own, new RideFactors(1.5f, 2f, 0.5f, 2f, 1.25f, true));
            Same(new RideTuning(5f, 180f, 120f, 12f, 10f, 5f), t);
        }

        [Fact]
        public void SprintFactorsAreIgnoredWhileSprintIsOff()
        {
            RideTuning t = RideTuningRules.Tune(Own, new RideFactors(1.5f, 2f, 0.5f, 2f, 1.25f, false));
            // With sprint off, run speed 8 and drain 5 keep their own values while the other
            // factors still apply.
            Same(new RideTuning(5f, 180f, 120f, 8f, 5f, 5f), t);
        }

        [Fact]
        public void NegativeFactorsAreClampedToZero()
        {
            // Every negative factor is treated as 0, so each value becomes 0 rather than changing
            // sign.
            RideTuning t = RideTuningRules.Tune(Own, new RideFactors(-1f, -2f, -0.5f, -2f, -1f, true));
            Same(new RideTuning(0f, 0f, 0f, 0f, 0f, 0f), t);
        }

        [Theory]
        [InlineData(true, true, true, true)]
        [InlineData(true, true, false, false)]
        [InlineData(true, false, true, false)]
        [InlineData(false, true, true, false)]
        public void HoldStillNeedsRiddenStopAndGround(bool ridden, bool stop, bool onGround, bool expected)
        {
            // All three conditions must hold. If any one is false, the mount is not held.
            Assert.Equal(expected, RideTuningRules.HoldStill(ridden, stop, onGround));
        }

        [Theory]
        [InlineData(1.000001f, true, true)]
        [InlineData(1.0001f, true, false)]
        [InlineData(1f, false, false)]
        public void FactorsSameAsWithinToleranceAndSprintSwitch(float turn, bool sprintOn, bool expected)
        {
            var a = new RideFactors(1f, 1f, 1f, 1f, 1f, true);
            // 1.000001 counts as the same turn factor and 1.0001 does not. A different sprint
            // switch always makes the sets differ.
            Assert.Equal(expected, a.SameAs(new RideFactors(1f, 1f, 1f, turn, 1f, sprintOn)));
        }
    }
}
