/*
 * Checks the config-key helpers for per-mount overrides. These cover building a section name from
 * a prefab, checking a name against the section grammar and its 80-character cap, parsing the
 * Adjusted Mounts list, and dropping one clone suffix. They also check which functions an override
 * allows.
 */
using WelbeTec.Features.Riding.Domain;
using Xunit;

namespace WelbeTec.Tests.Domain
{
    public class MountOverrideKeysTests
    {
        [Theory]
        [InlineData(" Troll ", "Mount - Troll")]
        [InlineData(null, "Mount - ")]
        public void SectionOfJoinsTheTrimmedName(string prefab, string expected)
        {
            // The name is trimmed and joined to "Mount - ". Null gives just the prefix.
            Assert.Equal(expected, MountOverrideKeys.SectionOf(prefab));
        }

        [Theory]
        [InlineData(" Wolf ", true)]
        [InlineData("Lox Boss", false)]
        [InlineData("Lox[1]", false)]
        [InlineData("  ", false)]
        [InlineData(null, false)]
        public void IsValidNameFollowsTheSectionGrammar(string name, bool expected)
        {
            // Outer spaces are allowed because they are trimmed, but an inner space, brackets,
            // blank or null fail.
            Assert.Equal(expected, MountOverrideKeys.IsValidName(name));
        }

        [Theory]
        [InlineData(80, true)]
        [InlineData(81, false)]
        public void IsValidNameCapsTheLength(int length, bool expected)
        {
            // 80 characters pass and 81 fail.
            Assert.Equal(expected, MountOverrideKeys.IsValidName(new string('a', length)));
        }

        [Fact]
        public void ParseListKeepsValidFirstSpellingsOnly()
        {
            // The list splits on both ';' and ','. Blank and invalid entries are dropped, and
            // later entries that match an earlier one ignoring case ("wolf", "Lox") are dropped,
            // so the first spelling wins.
            Assert.Equal(new[] { "Wolf", "lox" }, MountOverrideKeys.ParseList("Wolf; lox,wolf, ,Bad Name,,Lox"));
        }

        [Fact]
        public void ParseListOfBlankIsEmpty()
        {
            // Whitespace alone yields an empty list, not one blank entry.
            Assert.Empty(MountOverrideKeys.ParseList("  "));
        }

        [Theory]
        [InlineData("Wolf (Clone)", "Wolf")]
        [InlineData("Wolf(Clone)(Clone)", "Wolf(Clone)")]
        [InlineData("Wolf(clone)", "Wolf(clone)")]
        [InlineData(null, "")]
        public void NameOfDropsOneCloneSuffix(string objectName, string expected)
        {
            // Only one exact "(Clone)" is removed, along with a space before it. Lower-case
            // "(clone)" stays, and null gives "".
            Assert.Equal(expected, MountOverrideKeys.NameOf(objectName));
        }

        [Theory]
        [InlineData(MountFunction.Controls)]
        [InlineData(MountFunction.Jump)]
        [InlineData(MountFunction.Attack)]
        [InlineData(MountFunction.Sprint)]
        public void OverrideRefusesOnlyTheFunctionSwitchedOff(object function)
        {
            var off = (MountFunction)function;
            // The constructor takes Disable All first, then one switch each for controls, jump,
            // attack and sprint. Only the switch for the function under test is set.
            var o = new MountOverride(false, off == MountFunction.Controls, off == MountFunction.Jump,
                off == MountFunction.Attack, off == MountFunction.Sprint);
            foreach (MountFunction f in new[] { MountFunction.Controls, MountFunction.Jump, MountFunction.Attack, MountFunction.Sprint })
                Assert.Equal(f != off, o.Allows(f));
        }

        [Fact]
        public void DisableAllRefusesEveryFunction()
        {
            // With Disable All true, every function is refused even though each separate switch is
            // false.
            var o = new MountOverride(true, false, false, false, false);
            Assert.False(o.Allows(MountFunction.Controls));
            Assert.False(o.Allows(MountFunction.Sprint));
        }
    }
}
