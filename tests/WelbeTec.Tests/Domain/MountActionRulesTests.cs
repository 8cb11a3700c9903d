/*
 * Checks the pure rules that turn one frame's pressed keys and the mount's switches into a single
 * mount action. They decide the action kind, a reason string and which presses are taken from the
 * game. Two index helpers are also checked: cycling heavy attacks and choosing the attack item for
 * secondary and tertiary keys by item count.
 */
using WelbeTec.Features.Riding.Domain;
using Xunit;

namespace WelbeTec.Tests.Domain
{
    public class MountActionRulesTests
    {
        /// <summary>
        /// The defaults describe a mount with every switch on and the Cycle attack style, so each
        /// test changes only the press or switch it is about. Note that tertiary is the last
        /// argument of MountActionInput.
        /// </summary>
        private static MountActionDecision Decide(bool jump = false, bool attack = false, bool secondary = false,
            bool dodge = false, bool tertiary = false, bool jumpOn = true, bool attackOn = true, bool controlsOn = true,
            MountAttackStyle style = MountAttackStyle.Cycle)
        {
            var switches = new MountSwitches(jumpOn, attackOn, controlsOn, style);
            return MountActionRules.Decide(new MountActionInput(jump, attack, secondary, dodge, switches, tertiary));
        }

        [Fact]
        public void AttackWinsOverJumpButBothAreTaken()
        {
            // Attack wins the action and the reason, yet the jump press is still taken, so the
            // game sees neither key.
            MountActionDecision d = Decide(jump: true, attack: true);
            Assert.Equal(MountActionKind.LightAttack, d.Action);
            Assert.Equal(MountActionRules.Attack, d.Reason);
            Assert.True(d.TakeJump);
            Assert.True(d.TakeAttack);
        }

        [Theory]
        [InlineData(MountAttackStyle.Cycle, MountActionKind.HeavyAttack, MountActionRules.Secondary)]
        [InlineData(MountAttackStyle.OwnKeys, MountActionKind.SecondaryAttack, MountActionRules.SecondaryOwn)]
        public void SecondaryDependsOnAttackStyle(object style, object kind, string reason)
        {
            // Under Cycle the secondary key means a heavy attack, and under OwnKeys it means its
            // own secondary attack, each with its own reason.
            MountActionDecision d = Decide(secondary: true, style: (MountAttackStyle)style);
            Assert.Equal((MountActionKind)kind, d.Action);
            Assert.Equal(reason, d.Reason);
            Assert.True(d.TakeSecondary);
        }

        [Theory]
        [InlineData(MountAttackStyle.OwnKeys, true, MountActionKind.TertiaryAttack, MountActionRules.Tertiary)]
        [InlineData(MountAttackStyle.Cycle, true, MountActionKind.None, MountActionRules.Game)]
        [InlineData(MountAttackStyle.OwnKeys, false, MountActionKind.None, MountActionRules.Game)]
        public void TertiaryNeedsOwnKeysAndTheAttackSwitch(object style, bool attackOn,
            object kind, string reason)
        {
            // The tertiary key acts only with OwnKeys and the attack switch on. Otherwise it is
            // left to the game and not taken.
            MountActionDecision d = Decide(tertiary: true, attackOn: attackOn, style: (MountAttackStyle)style);
            Assert.Equal((MountActionKind)kind, d.Action);
            Assert.Equal(reason, d.Reason);
            Assert.Equal((MountActionKind)kind == MountActionKind.TertiaryAttack, d.TakeTertiary);
        }

        [Theory]
        [InlineData(true, MountActionKind.Jump, MountActionRules.Jump)]
        [InlineData(false, MountActionKind.None, MountActionRules.Game)]
        public void JumpNeedsTheJumpSwitch(bool jumpOn, object kind, string reason)
        {
            // With the jump switch off, the press is neither acted on nor taken, so the game
            // handles it.
            MountActionDecision d = Decide(jump: true, jumpOn: jumpOn);
            Assert.Equal((MountActionKind)kind, d.Action);
            Assert.Equal(reason, d.Reason);
            Assert.Equal(jumpOn, d.TakeJump);
        }

        [Fact]
        public void AttackSwitchOffLeavesTheAttackToTheGame()
        {
            // With the attack switch off, the attack press is not taken and the reason is Game.
            MountActionDecision d = Decide(attack: true, attackOn: false);
            Assert.Equal(MountActionKind.None, d.Action);
            Assert.False(d.TakeAttack);
            Assert.Equal(MountActionRules.Game, d.Reason);
        }

        [Theory]
        [InlineData(true, true, MountActionRules.DodgeOnly)]
        [InlineData(false, false, MountActionRules.Game)]
        public void DodgeIsTakenUnderControlsWithoutAnAction(bool controlsOn, bool taken, string reason)
        {
            // Dodge never becomes an action. It is only taken, with reason DodgeOnly, while
            // controls are on.
            MountActionDecision d = Decide(dodge: true, controlsOn: controlsOn);
            Assert.Equal(MountActionKind.None, d.Action);
            Assert.Equal(taken, d.TakeDodge);
            Assert.Equal(reason, d.Reason);
        }

        [Fact]
        public void NoPressTakesNothing()
        {
            // With no press the reason is NoPress and nothing at all is taken.
            MountActionDecision d = Decide();
            Assert.Equal(MountActionRules.NoPress, d.Reason);
            Assert.False(d.AnyTaken);
        }

        [Theory]
        [InlineData(0, 1, -1)]
        [InlineData(1, 3, 0)]
        [InlineData(4, 1, 2)]
        [InlineData(4, 3, 1)]
        [InlineData(4, 0, 1)]
        public void NextHeavyCyclesFromOneUpward(int count, int last, int expected)
        {
            // Heavy attacks cycle through item indexes 1 to count-1. With 4 items, after 1 comes
            // 2, after 3 it wraps to 1, and after 0 it starts at 1. With one item it stays at 0,
            // and with none it gives -1.
            Assert.Equal(expected, MountActionRules.NextHeavy(count, last));
        }

        [Theory]
        [InlineData(MountActionKind.SecondaryAttack, 2, 1)]
        [InlineData(MountActionKind.SecondaryAttack, 1, 0)]
        [InlineData(MountActionKind.SecondaryAttack, 0, -1)]
        [InlineData(MountActionKind.TertiaryAttack, 3, 2)]
        [InlineData(MountActionKind.TertiaryAttack, 2, -1)]
        [InlineData(MountActionKind.HeavyAttack, 5, -1)]
        public void OwnKeyIndexPerKindAndCount(object kind, int count, int expected)
        {
            // Secondary uses item 1, or item 0 when there is only one item. Tertiary needs three
            // items for index 2. Heavy never has an own key, so it gives -1.
            Assert.Equal(expected, MountActionRules.OwnKeyIndex((MountActionKind)kind, count));
        }
    }
}
