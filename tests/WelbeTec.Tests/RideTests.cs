/*
 * Rides a mount in the shared World fixture and checks steering end to end. Forward input reaches
 * walk speed, side input turns the mount camera-relative and the gamepad stick steers like the
 * keys. Sprint runs at the scaled run speed unless switched off, and the mount stops when input
 * ends. With the mod off, the game's own controls take over.
 */
using UnityEngine;
using Xunit;

namespace WelbeTec.Tests
{
    [Collection(nameof(World))]
    public class RideTests
    {
        private readonly World _world;

        public RideTests(World world) { _world = world; }

        /// <summary>
        /// Speed along the mount's current facing, so sideways or backward motion does not count as
        /// forward.
        /// </summary>
        private static float Forward(Character mount) => Vector3.Dot(mount.GetVelocity(), mount.transform.forward);

        [Fact]
        public void ForwardInputMovesTheMountAhead()
        {
            Character mount = _world.Ride();
            // Marks the start position for the later moved check.
            Assert.Equal("marked", _world.Hook("WelbeTec.mark"));
            // The hook arguments are stick x, stick z and a duration in seconds, and the hook
            // replies "armed".
            Assert.Equal("armed", _world.Hook("WelbeTec.rideInput 0 1 2"));
            _world.Wait(1.5f);
            Assert.Equal("ok", _world.Hook("WelbeTec.moved forward 2"));
            // After 1.5 seconds of forward input the mount should move at its walk speed, compared
            // to one decimal.
            Assert.Equal(mount.m_speed, Forward(mount), 1);
        }

        [Fact]
        public void SideInputTurnsTheMountCameraRelative()
        {
            Character mount = _world.Ride();
            _world.Hook("WelbeTec.rideInput 1 0 3");
            _world.Wait(2f);
            // With the camera looking north, side input turns the mount to face east (x above
            // 0.95) and carries it more than 1 unit east.
            Assert.True(mount.transform.forward.x > 0.95f, "facing " + mount.transform.forward);
            Assert.True(mount.transform.position.x > 1f, "at " + mount.transform.position);
        }

        [Fact]
        public void GamepadStickSteersLikeTheKeys()
        {
            Character mount = _world.Ride();
            float z = mount.transform.position.z;
            // The stick's z axis is inverted compared with the keys, so -1 here drives the mount
            // north like forward input.
            Assert.Equal("armed", _world.Hook("WelbeTec.stick 0 -1 1.5"));
            _world.Wait(1f);
            Assert.True(mount.transform.position.z > z + 1f, "from " + z + " to " + mount.transform.position.z);
        }

        [Fact]
        public void SprintRunsAtTheMountsRunSpeedTimesTheSprintFactor()
        {
            Character mount = _world.Ride();
            float own = ZNetScene.instance.GetPrefab("Lox").GetComponent<Character>().m_runSpeed;
            _world.Set("Tuning", "Sprint Speed Factor", "1.5");
            _world.Hook("WelbeTec.rideInput 0 1 3 true");
            _world.Wait(2f);
            // Run speed times 1.5 is reached after 2 seconds of sprint input, within one decimal.
            Assert.Equal(own * 1.5f, Forward(mount), 1);
            // The speed hook checks the same result against a band of 1.4 to 1.6 times the run
            // speed.
            Assert.Equal("ok", _world.Hook("WelbeTec.speed " + (own * 1.4f) + " " + (own * 1.6f)));
        }

        [Fact]
        public void SprintSwitchedOffKeepsTheMountAtWalkingSpeed()
        {
            Character mount = _world.Ride();
            _world.Set("Riding", "Enable Mount Sprint", "false");
            _world.Hook("WelbeTec.rideInput 0 1 3 true");
            _world.Wait(2f);
            // With sprint switched off, the run flag is ignored and the mount walks.
            Assert.Equal(mount.m_speed, Forward(mount), 1);
        }

        [Fact]
        public void TheMountStopsWhenTheInputEnds()
        {
            Character mount = _world.Ride();
            _world.Hook("WelbeTec.rideInput 0 1 1.5 true");
            _world.Wait(1f);
            // Input lasts 1.5 seconds, so at 1 second the mount is still moving faster than 3.
            Assert.True(Forward(mount) > 3f);
            _world.Wait(0.6f);
            // At 1.6 seconds, just after the input ends, the mount should already be at rest.
            Assert.Equal(0f, mount.GetVelocity().magnitude, 2);
            Vector3 at = mount.transform.position;
            _world.Wait(1f);
            // A further second later it has not drifted at all, so it is held in place rather than
            // sliding.
            Assert.Equal(at, mount.transform.position);
        }

        [Fact]
        public void WithTheModOffTheGamesControlsRideTheMount()
        {
            Character mount = _world.Ride();
            // With the mod off, holding back does nothing and forward walks at the game's own
            // speed. The run speed is also left at the prefab's value.
            _world.Set("General", "Enable Mod", "false");
            _world.Hold(KeyCode.S);
            _world.Wait(1f);
            Assert.Equal(0f, mount.GetVelocity().magnitude, 2);
            Input.Release(KeyCode.S);
            _world.Hold(KeyCode.W);
            _world.Wait(1.5f);
            Assert.Equal(mount.m_speed, Forward(mount), 1);
            Assert.Equal(ZNetScene.instance.GetPrefab("Lox").GetComponent<Character>().m_runSpeed, mount.m_runSpeed);
        }
    }
}
