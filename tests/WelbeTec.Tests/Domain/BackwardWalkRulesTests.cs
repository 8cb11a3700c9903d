/*
 * Checks the pure backward-walk rules that need no game world. These cover cutting prefab names,
 * naming hand-made clips, choosing a look from the style and whether a clip loaded, the playback
 * rate per look, finding a walk clip in a name list, and stepping a wrapped clip phase.
 */
using WelbeTec.Features.Riding.Domain;
using Xunit;

namespace WelbeTec.Tests.Domain
{
    public class BackwardWalkRulesTests
    {
        [Theory]
        [InlineData(" Lox(Clone) 1", "Lox")]
        [InlineData("Wolf", "Wolf")]
        [InlineData(null, "")]
        public void PrefabNameCutsTheCloneSuffix(string name, string expected)
        {
            // The name is trimmed and "(Clone)" plus anything after it is cut, so " Lox(Clone) 1"
            // becomes "Lox". Null gives an empty string.
            Assert.Equal(expected, BackwardWalkRules.PrefabName(name));
        }

        [Theory]
        [InlineData("Asksvin(Clone)", "WelbeTec_Asksvin_WalkBack")]
        [InlineData("lox", "")]
        public void HandMadeClipNameOnlyForListedMounts(string prefab, string expected)
        {
            // The clone suffix is cut before the lookup. "lox" gets no clip name, so only mounts
            // on the list, as spelled there, get one.
            Assert.Equal(expected, BackwardWalkRules.HandMadeClipName(prefab));
        }

        [Theory]
        [InlineData(BackwardAnimation.Moonwalk, true, BackStepLook.Moonwalk)]
        [InlineData(BackwardAnimation.BackwardWalk, true, BackStepLook.BackwardWalk)]
        [InlineData(BackwardAnimation.BackwardWalk, false, BackStepLook.ReversedWalk)]
        public void PickLookFollowsStyleAndLoadedClip(object style, bool loaded, object expected)
        {
            // Moonwalk is kept whatever loaded. BackwardWalk needs its clip, and without one it
            // falls back to ReversedWalk.
            Assert.Equal((BackStepLook)expected, BackwardWalkRules.PickLook((BackwardAnimation)style, loaded));
        }

        [Theory]
        [InlineData(BackStepLook.ReversedWalk, 0.7f)]
        [InlineData(BackStepLook.BackwardWalk, -1f)]
        [InlineData(BackStepLook.Moonwalk, 0f)]
        public void PlaybackRatePerLook(object look, float expected)
        {
            // ReversedWalk plays at the rate passed in (0.7 here), BackwardWalk at a fixed -1 and
            // Moonwalk is frozen at 0.
            Assert.Equal(expected, BackwardWalkRules.PlaybackRate((BackStepLook)look, 0.7f));
        }

        [Theory]
        [InlineData(1, "walk_slow", "Walk")]
        [InlineData(1, "walk_back", "walk (2)")]
        [InlineData(0, "walk_slow", "walk(1000)")]
        [InlineData(1, "WalkLeft", "Walk_Slow")]
        [InlineData(-1, "Run", "walkturn")]
        public void PickWalkClipPrefersExactThenLoose(int expected, string first, string second)
        {
            // Each case gives the index of the chosen name or -1 when none qualifies: "Walk" beats
            // "walk_slow", while "Run" and "walkturn" give nothing.
            Assert.Equal(expected, BackwardWalkRules.PickWalkClip(new[] { first, second }));
        }

        [Fact]
        public void PickWalkClipOfNoListIsNone()
        {
            Assert.Equal(-1, BackwardWalkRules.PickWalkClip(null));
        }

        [Theory]
        [InlineData(0.5f, 0.1f, 1f, 1f, 0.4f)]
        [InlineData(0.1f, 0.3f, 1f, 1f, 0.8f)]
        [InlineData(0.9f, 0.2f, 1f, -1f, 0.1f)]
        [InlineData(0.5f, 0.1f, 0f, 1f, 0f)]
        public void NextPhaseStepsAndWrapsIntoTheClip(float phase, float dt, float length, float rate, float expected)
        {
            // With rate 1 the phase moves down by dt times rate and wraps into the clip length:
            // 0.5 becomes 0.4, and 0.1 - 0.3 = -0.2 wraps to 0.8. With rate -1 it moves up: 0.9 +
            // 0.2 = 1.1 wraps to 0.1. A zero length yields 0.
            Assert.Equal(expected, BackwardWalkRules.NextPhase(phase, dt, length, rate), 4);
        }
    }
}
