/*
 * Checks the pure steering rule that turns stick, look direction and run/auto-run/block keys into
 * a ride command. The command holds a move and face direction, a speed, a back flag, the next
 * cruise state and a reason. Also checks the latch that keeps a back step going while the stick
 * stays back.
 */
using WelbeTec.Features.Riding.Domain;
using Xunit;

namespace WelbeTec.Tests.Domain
{
    public class RideSteeringRulesTests
    {
        /// <summary>
        /// The default look is straight ahead (0, 1), and the default keys and cruise are all off.
        /// </summary>
        private static RideCommand Decide(float moveX, float moveZ, float lookX = 0f, float lookZ = 1f,
            bool run = false, bool autoRun = false, bool block = false, bool cruising = false)
        {
            return RideSteeringRules.Decide(new RideInput(moveX, moveZ, lookX, lookZ, run, autoRun, block, cruising));
        }

        /// <summary>
        /// Compares each component to three decimals, since rotated and normalized vectors are not
        /// exact.
        /// </summary>
        private static void Vec(float x, float z, float actualX, float actualZ)
        {
            Assert.Equal(x, actualX, 3);
            Assert.Equal(z, actualZ, 3);
        }

        [Theory]
        [InlineData(0f)]
        [InlineData(float.NaN)]
        public void NoLookDirectionChangesNothingAndKeepsCruise(float look)
        {
            // A zero or NaN look direction cannot rotate the stick. Nothing moves, the speed is
            // left unchanged and cruising carries on.
            RideCommand c = Decide(0f, 1f, look, look, autoRun: true, cruising: true);
            Assert.Equal(RideSteeringRules.NoLook, c.Reason);
            Assert.Equal(RideSpeed.NoChange, c.Speed);
            Assert.True(c.Cruising);
            Vec(0f, 0f, c.MoveX, c.MoveZ);
        }

        [Theory]
        [InlineData(0.05f, 0.05f, RideSteeringRules.Stopped)]
        [InlineData(0.1f, 0f, RideSteeringRules.MoveCameraRelative)]
        public void DeadZoneDecidesWhetherTheStickCounts(float x, float z, string reason)
        {
            // A stick of (0.05, 0.05), length about 0.07, falls inside the dead zone and stops.
            // (0.1, 0) counts as a move.
            Assert.Equal(reason, Decide(x, z).Reason);
        }

        [Fact]
        public void MoveIsRotatedByLookNormalizedAndFaced()
        {
            // Looking east (+x), the stick half right points south.
            RideCommand c = Decide(0.5f, 0f, lookX: 2f, lookZ: 0f);
            // The half-length stick still yields a unit move, and the mount faces where it moves.
            // The look (2, 0) is normalized before use.
            Vec(0f, -1f, c.MoveX, c.MoveZ);
            Vec(0f, -1f, c.FaceX, c.FaceZ);
            Assert.Equal(RideSpeed.Forward, c.Speed);
            Assert.False(c.Back);
        }

        [Fact]
        public void RunKeyRunsAMoveAndCarriesTheCruise()
        {
            // Run turns a move into Run speed and leaves an ongoing cruise in place.
            RideCommand c = Decide(0f, 1f, run: true, cruising: true);
            Assert.Equal(RideSpeed.Run, c.Speed);
            Assert.True(c.Cruising);
        }

        [Fact]
        public void BackwardInputStepsBackFacingTheLookAndIgnoresRun()
        {
            // A stick of -0.5 with the look east makes the mount face east and move west. The back
            // flag is set, and the speed stays Forward even with run pressed.
            RideCommand c = Decide(0f, -0.5f, lookX: 1f, lookZ: 0f, run: true);
            Assert.Equal(RideSteeringRules.StepBack, c.Reason);
            Assert.True(c.Back);
            Assert.Equal(RideSpeed.Forward, c.Speed);
            Vec(1f, 0f, c.FaceX, c.FaceZ);
            Vec(-1f, 0f, c.MoveX, c.MoveZ);
        }

        [Fact]
        public void SlightBackwardInputTurnsTowardItInsteadOfSteppingBack()
        {
            // At -0.2 the stick is not far enough back to step back. The mount turns to face the
            // stick instead: south, with the default look north.
            RideCommand c = Decide(0f, -0.2f);
            Assert.Equal(RideSteeringRules.MoveCameraRelative, c.Reason);
            Assert.False(c.Back);
            Vec(0f, -1f, c.FaceX, c.FaceZ);
        }

        [Fact]
        public void BackwardInputWhileCruisingStopsAndEndsTheCruise()
        {
            // A firm back press during cruising only ends the cruise and stops. It does not start
            // a back step.
            RideCommand c = Decide(0f, -0.5f, autoRun: true, cruising: true);
            Assert.Equal(RideSteeringRules.CruiseStop, c.Reason);
            Assert.Equal(RideSpeed.Stop, c.Speed);
            Assert.False(c.Cruising);
            Assert.False(c.Back);
        }

        [Theory]
        [InlineData(false, true, false, false, RideSteeringRules.Cruise, RideSpeed.Forward, true)]
        [InlineData(true, false, true, true, RideSteeringRules.Cruise, RideSpeed.Run, true)]
        [InlineData(true, true, false, false, RideSteeringRules.Stopped, RideSpeed.Stop, false)]
        [InlineData(false, false, true, true, RideSteeringRules.RunAhead, RideSpeed.Run, false)]
        [InlineData(false, false, false, true, RideSteeringRules.TurnInPlace, RideSpeed.Turn, false)]
        [InlineData(false, false, false, false, RideSteeringRules.Stopped, RideSpeed.Stop, false)]
        public void WithoutMoveCruiseRunTurnOrStop(bool cruising, bool autoRun, bool run, bool block,
            string reason, object speed, bool cruisingAfter)
        {
            // The columns are cruising, auto-run, run and block. Auto-run starts a cruise, or ends
            // one already running. Run carries on a cruise or, with block, runs ahead. Block alone
            // turns in place, and nothing pressed stops.
            RideCommand c = Decide(0f, 0f, lookX: 0f, lookZ: 3f, run: run, autoRun: autoRun, block: block, cruising: cruising);
            Assert.Equal(reason, c.Reason);
            Assert.Equal((RideSpeed)speed, c.Speed);
            Assert.Equal(cruisingAfter, c.Cruising);
        }

        [Fact]
        public void TurnInPlaceFacesTheLookWithoutMoving()
        {
            // The look (-4, 0) is normalized to face (-1, 0), and the move stays zero.
            RideCommand c = Decide(0f, 0f, lookX: -4f, lookZ: 0f, block: true);
            Vec(-1f, 0f, c.FaceX, c.FaceZ);
            Vec(0f, 0f, c.MoveX, c.MoveZ);
        }

        [Theory]
        [InlineData(false, true, -0.5f, true)]
        [InlineData(true, false, -0.5f, true)]
        [InlineData(true, true, -0.2f, false)]
        [InlineData(false, false, -0.9f, false)]
        public void BackLatchHoldsOnlyWhileTheStickStaysBack(bool latched, bool stoppedCruise, float moveZ, bool expected)
        {
            // The latch holds at -0.5 if it was already latched or a cruise was just stopped. At
            // -0.2 it drops even when latched, and without either cause it never sets, even at
            // -0.9.
            Assert.Equal(expected, RideSteeringRules.BackLatch(latched, stoppedCruise, moveZ));
        }
    }
}
