/*
 * Checks per-mount overrides against the live config. Listing mounts under Adjusted Mounts adds
 * their sections to the config file, and dropping a mount removes both its entries and its
 * section. Allows follows each section's switches.
 */
using System.IO;
using BepInEx.Configuration;
using WelbeTec.Features.Riding.Domain;
using WelbeTec.Features.Riding.Infrastructure;
using Xunit;

namespace WelbeTec.Tests
{
    [Collection(nameof(World))]
    public class MountOverridesTests
    {
        private readonly World _world;

        public MountOverridesTests(World world) { _world = world; }

        [Fact]
        public void AdjustedMountsAddsAndRemovesSectionsAndAllowsFollowsTheirSwitches()
        {
            Character lox = _world.Ride();
            // With no override listed, every function is allowed.
            Assert.True(MountOverrides.Allows(lox, MountFunction.Jump));

            _world.Set("General", "Adjusted Mounts", "Lox, Boar");
            Assert.Equal(2, MountOverrides.Count);
            Assert.Contains("[Mount - Lox]", File.ReadAllText(_world.Config.ConfigFilePath));
            // A newly added section refuses jump before any of its switches are edited, as this
            // test shows.
            Assert.False(MountOverrides.Allows(lox, MountFunction.Jump));

            _world.Set("Mount - Lox", "Disable All", "false");
            _world.Set("Mount - Lox", "Disable Mount Jump", "true");
            // With Disable All off and only jump disabled, jump stays refused while attack is
            // allowed.
            Assert.False(MountOverrides.Allows(lox, MountFunction.Jump));
            Assert.True(MountOverrides.Allows(lox, MountFunction.Attack));

            _world.Set("General", "Adjusted Mounts", "Boar");
            Assert.Equal(1, MountOverrides.Count);
            // Removing Lox from the list removes its entries from the config and its section from
            // the file, and Lox is allowed everything again.
            Assert.False(_world.Config.ContainsKey(new ConfigDefinition("Mount - Lox", "Disable All")));
            Assert.DoesNotContain("[Mount - Lox]", File.ReadAllText(_world.Config.ConfigFilePath));
            Assert.True(MountOverrides.Allows(lox, MountFunction.Jump));
        }
    }
}
