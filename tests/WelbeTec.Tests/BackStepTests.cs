/*
 * Rides a mount in the shared World fixture and checks the backward step end to end. Holding back
 * input should move the mount against its facing at the configured fraction of its walk speed
 * without turning it, and report the step through the state and look hooks. A registered peer
 * should get one message when the step starts and another when it ends.
 */
using System.Collections.Generic;
using UnityEngine;
using WelbeTec.Features.Riding.Domain;
using WelbeTec.Features.Riding.Infrastructure;
using Xunit;

namespace WelbeTec.Tests
{
    [Collection(nameof(World))]
    public class BackStepTests
    {
        private readonly World _world;

        public BackStepTests(World world) { _world = world; }

        [Fact]
        public void HoldingBackStepsTheMountBackwardAtTheConfiguredFactorOfItsWalk()
        {
            Character mount = _world.Ride();
            // The factor is set after mounting and before input, so the step that follows runs
            // with 0.4.
            _world.Set("Tuning", "Back Step Speed Factor", "0.4");
            Vector3 facing = mount.transform.forward;
            _world.Hook("WelbeTec.rideInput 0 -1 3");
            _world.Wait(2f);
            // The velocity is projected on the facing taken before input, so a back step gives a
            // negative value: with a walk speed of 5 and factor 0.4 it is -2. Precision 1 compares
            // both values rounded to one decimal.
            Assert.Equal(-0.4f * mount.m_speed, Vector3.Dot(mount.GetVelocity(), facing), 1);
            // The facing must not change: the mount steps back instead of turning round to walk
            // away.
            Assert.Equal(facing, mount.transform.forward);
            Assert.Equal("back True style BackwardWalk zdoBack True", _world.Hook("WelbeTec.backState"));
            Assert.StartsWith("playing True look ReversedWalk clip walk", _world.Hook("WelbeTec.backStepLook"));
        }

        [Fact]
        public void ThePeerIsToldOfTheStartAndEndOfABackStep()
        {
            Character mount = _world.Ride();
            var seen = new List<(long Sender, ZDOID Mount, bool Back, int Style)>();
            ZRoutedRpc peer = Game.AddPeer(2, new Vector3(3f, 0f, 0f));
            peer.Register<ZDOID, bool, int>(BackwardWalkSync.Rpc, (sender, id, back, style) => seen.Add((sender, id, back, style)));
            _world.Set("Riding", "Backward Animation Style", "Moonwalk");

            _world.Hook("WelbeTec.rideInput 0 -1 1");
            _world.Wait(1.5f);

            ZDOID id = mount.GetZDOID();
            // Input lasts 1 second and the wait is 1.5, so the step both starts and ends. That
            // gives two messages, each from sender 1 with the mount's ZDOID, first true then
            // false, and the style sent as its int value.
            Assert.Equal(new[] { (1L, id, true, (int)BackwardAnimation.Moonwalk), (1L, id, false, (int)BackwardAnimation.Moonwalk) }, seen);
        }
    }
}
