/*
 * Checks the pure rules of the hand-made jump clip: which mounts get a clip name, and how the clip
 * time steps each frame. Depending on ground contact and elapsed time, the time advances, jumps to
 * touch-down, holds in the air or ends.
 */
using WelbeTec.Features.Riding.Domain;
using Xunit;

namespace WelbeTec.Tests.Domain
{
    public class JumpClipRulesTests
    {
        [Theory]
        [InlineData("Moose(Clone)", "WelbeTec_Moose_Jump")]
        [InlineData("Boar", "")]
        public void ClipNameOnlyForHandMadeMounts(string prefab, string expected)
        {
            // "Moose(Clone)" is cut to its prefab name before the lookup, and an unlisted mount
            // such as "Boar" gets an empty name.
            Assert.Equal(expected, JumpClipRules.ClipName(prefab));
        }

        [Theory]
        [InlineData(0.5f, 0.1f, true, false, 1f, 0.6f)]        // on the ground, never left: plays
        [InlineData(0.5f, -0.1f, true, false, 1f, 0.5f)]       // negative step: no rewind
        [InlineData(0.5f, 0.033f, true, true, 1f, JumpClipRules.TouchTime)]
        [InlineData(1.25f, 0.05f, true, true, 1f, 1.3f)]       // landing past touch-down keeps time
        [InlineData(1.15f, 0.033f, false, true, 1f, JumpClipRules.HoldTime)]
        [InlineData(1.3f, 0.033f, false, true, 1f, 1.333f)]    // past touch-down: no hold
        [InlineData(1.72f, 0.033f, true, true, 1f, JumpClipRules.Finished)]
        [InlineData(0.5f, 0.033f, false, true, 6.1f, JumpClipRules.Finished)]
        public void NextTimePlaysHoldsSkipsAndEnds(float time, float dt, bool onGround, bool leftGround,
            float elapsed, float expected)
        {
            // The cases run as follows. A mount that never left the ground plays on by dt (0.5 to
            // 0.6). Landing before touch-down skips ahead to TouchTime, while staying airborne
            // before touch-down holds at HoldTime. Past touch-down, time keeps running in both
            // cases. A time of 1.72 or an elapsed 6.1 seconds ends the clip with Finished.
            Assert.Equal(expected, JumpClipRules.NextTime(time, dt, onGround, leftGround, elapsed), 3);
        }
    }
}
