/*
 * Drives the mod's test hooks through World.Hook, which hands a command string to TestBridge and
 * then runs a tenth of a second of frames. The tests check the selftest report before and after
 * Enable Mod is switched off. They also check the runner's error text for unknown hooks and for
 * bad, missing or extra arguments. A full boulder scenario rides a mount toward a boulder, jumps
 * at the signalled point, lands on top and removes the boulder.
 */
using UnityEngine;
using Xunit;

namespace WelbeTec.Tests
{
    [Collection(nameof(World))]
    public class TestHookTests
    {
        private readonly World _world;

        public TestHookTests(World world) { _world = world; }

        [Fact]
        public void SelfTestPassesItsChecksOnceThePluginRuns()
        {
            _world.Fresh();
            string report = _world.Hook("WelbeTec.selftest");
            Assert.Contains("Startup_ConfigBound: PASS", report);
            // With the mod on, its one installed feature is running; once it is switched off the
            // count stays at 1 but 0 are running, and the config check reports SKIP.
            Assert.Contains("Startup_FeaturesInstalled: PASS: 1 feature(s), 1 running", report);
            Assert.Contains("Startup_CoreLoaded: PASS", report);
            Assert.Contains("World_PlayerPresent: PASS", report);

            _world.Set("General", "Enable Mod", "false");
            report = _world.Hook("WelbeTec.selftest");
            Assert.Contains("Startup_ConfigBound: SKIP", report);
            Assert.Contains("Startup_FeaturesInstalled: PASS: 1 feature(s), 0 running", report);
        }

        [Fact]
        public void TheRunnerReportsUnknownHooksAndBadArgumentsWithoutCallingThem()
        {
            _world.Fresh();
            Assert.Equal("ERROR: unknown hook WelbeTec.nothing", _world.Hook("WelbeTec.nothing"));
            // Arguments are checked in order, so the bad min is reported before max is looked at,
            // and a too-short list names the first missing parameter.
            Assert.Equal("ERROR: WelbeTec.speed: argument min is not a Double: fast", _world.Hook("WelbeTec.speed fast 2"));
            Assert.Equal("ERROR: WelbeTec.speed: missing argument max", _world.Hook("WelbeTec.speed 1"));
            Assert.Equal("ERROR: WelbeTec.featureRunning takes at most 1 argument(s)", _world.Hook("WelbeTec.featureRunning riding x"));
            Assert.Equal("True", _world.Hook("WelbeTec.featureRunning riding"));
            Assert.StartsWith("allows True Jump", _world.Hook("WelbeTec.mountAllows Jump"));
        }

        [Fact]
        public void BoulderRowSpawnJumpLandOnTopAndRemove()
        {
            Character mount = _world.Ride();
            Assert.StartsWith("boulder 1 rock1_mountain top 1.0", _world.Hook("WelbeTec.boulderSpawn 3 0 1"));
            _world.Hook("WelbeTec.rideInput 0 1 8");
            string point = "wait";
            // Polls at most 100 times, and each poll runs 0.1 s of frames, so the mount has
            // roughly 10 s to reach the jump point before the assertion fails.
            for (int i = 0; i < 100 && point == "wait"; i++) point = _world.Hook("WelbeTec.boulderJumpPoint");
            Assert.Equal("jump", point);
            _world.Tap(KeyCode.Space);
            _world.Wait(2f);
            Assert.Equal("ok", _world.Hook("WelbeTec.boulderLanded"));
            // A height above 0.9 m shows the mount came to rest on the boulder rather than on the
            // ground.
            Assert.True(mount.transform.position.y > 0.9f);
            Assert.Equal("boulder removed", _world.Hook("WelbeTec.boulderRemove"));
        }
    }
}
