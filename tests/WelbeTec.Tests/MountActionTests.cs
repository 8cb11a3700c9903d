/*
 * Drives mount actions through real key taps in the shared World fixture. Jump height is checked
 * against the jump force and gravity, an attack must hit a spawned target without hurting the
 * rider, and the tertiary key must act only with OwnKeys. A mount whose jump is switched off must
 * let the jump key dismount the rider instead.
 */
using UnityEngine;
using Xunit;

namespace WelbeTec.Tests
{
    [Collection(nameof(World))]
    public class MountActionTests
    {
        private readonly World _world;

        public MountActionTests(World world) { _world = world; }

        /// <summary>The highest the mount gets over the given time, above where it stood.</summary>
        private float Peak(Character mount, float seconds)
        {
            // The peak starts at 0, so a mount that only sinks reports 0 rather than a negative
            // height.
            float start = mount.transform.position.y, peak = 0f;
            // Steps fixed frames until the time is used up and keeps the highest rise seen.
            for (float t = 0f; t < seconds; t += Frames.FrameTime)
            {
                Frames.Step();
                peak = Mathf.Max(peak, mount.transform.position.y - start);
            }
            return peak;
        }

        [Fact]
        public void JumpKeyMakesTheMountJumpByItsJumpForceTimesTheFactorAndLand()
        {
            Character mount = _world.Ride();
            _world.Set("Tuning", "Ride Jump Factor", "0.5");
            float force = ZNetScene.instance.GetPrefab("Lox").GetComponent<Character>().m_jumpForce * 0.5f;
            _world.Tap(KeyCode.Space);
            float peak = Peak(mount, 2f);
            // A jump speed v rises v² / (2g), with gravity's y negated. For example, v = 10 with g
            // = 9.81 gives about 5.1. The mount must be back on the ground, still ridden.
            Assert.Equal(force * force / (2f * -Physics.gravity.y), peak, 1);
            Assert.True(mount.IsOnGround());
            Assert.True(Player.m_localPlayer.IsRiding());
            Assert.Equal("Jump started -", _world.Hook("WelbeTec.lastMountAction"));
        }

        [Fact]
        public void AttackKeyMakesTheMountAttackWithItsFirstItemAndHitTheTarget()
        {
            _world.Ride();
            // A Boar target with 100 health is placed before the attack, so the hit check has
            // something to damage.
            Assert.StartsWith("target Boar health 100", _world.Hook("WelbeTec.targetSpawn"));
            // Records the rider's state so the riderUnhurt check can compare against it.
            _world.Hook("WelbeTec.riderMark");
            _world.Tap(KeyCode.Mouse0);
            _world.Wait(0.5f);
            // The light attack uses the mount's first item, lox_bite.
            Assert.Equal("LightAttack started lox_bite", _world.Hook("WelbeTec.lastMountAction"));
            Assert.Equal("ok", _world.Hook("WelbeTec.targetHit"));
            Assert.Equal("ok", _world.Hook("WelbeTec.riderUnhurt"));
            Assert.True(Player.m_localPlayer.IsRiding());
        }

        [Fact]
        public void TertiaryKeyAttacksWithTheThirdItemOnlyWithOwnKeys()
        {
            _world.Ride();
            _world.Tap(KeyCode.Mouse2);
            _world.Wait(0.2f);
            // Under the default Cycle style the middle button does nothing on the mount.
            Assert.Equal("none", _world.Hook("WelbeTec.lastMountAction"));

            _world.Set("Riding", "Attack Keys", "OwnKeys");
            _world.Tap(KeyCode.Mouse2);
            _world.Wait(0.2f);
            // Under OwnKeys the same tap attacks with the third item, lox_ram.
            Assert.Equal("TertiaryAttack started lox_ram", _world.Hook("WelbeTec.lastMountAction"));
        }

        [Fact]
        public void MountSwitchedOffForJumpLetsTheJumpKeyGetTheRiderOff()
        {
            Character mount = _world.Ride();
            // Adding Lox creates its section. Disable All is then cleared, so only the jump switch
            // refuses.
            _world.Set("General", "Adjusted Mounts", "Lox");
            _world.Set("Mount - Lox", "Disable All", "false");
            _world.Set("Mount - Lox", "Disable Mount Jump", "true");
            _world.Tap(KeyCode.Space);
            // The mount does not rise at all, and the same tap dismounts the rider because the
            // press is left to the game.
            Assert.Equal(0f, Peak(mount, 1f));
            Assert.False(Player.m_localPlayer.IsRiding());
            Assert.Equal("none", _world.Hook("WelbeTec.lastMountAction"));
        }
    }
}
