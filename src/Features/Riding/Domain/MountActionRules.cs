/*
 * Turns one frame's key presses and the player's switches into a single mount action, and maps an
 * attack to a position in a mount's attack list. Decide masks each press with its switch and lets
 * PickAttack choose among the attack keys first. It falls back to PickOther only when no attack
 * was taken. The decision keeps every masked flag as well as the chosen kind and a reason string.
 * NextHeavy and OwnKeyIndex are separate helpers that turn an attack into a list index, or -1 when
 * there is none.
 */
namespace WelbeTec.Features.Riding.Domain
{
    internal static class MountActionRules
    {
        internal const string NoPress      = "no press";
        internal const string Attack       = "attack: light attack";
        internal const string Secondary    = "secondary attack: next heavy attack";
        internal const string Jump         = "jump: the mount jumps";
        internal const string DodgeOnly    = "dodge: no dismount, nothing else";
        internal const string Game         = "switched off: the game's dismount";
        internal const string SecondaryOwn = "secondary attack: the second attack (own keys)";
        internal const string Tertiary     = "tertiary attack key: the third attack (own keys)";

        /// <summary>
        /// Positions in a mount's attack list used by OwnKeyIndex; the light attack sits at the
        /// front.
        /// </summary>
        internal const int SecondIndex = 1;
        internal const int ThirdIndex  = 2;
        internal const int LightIndex  = 0;

        internal static MountActionDecision Decide(MountActionInput input)
        {
            MountSwitches switches = input.Switches;

            // AttackOn gates all three attack keys, while the dodge is gated by ControlsOn rather
            // than by a switch of its own.
            bool takeAttack    = input.Attack    && switches.AttackOn;
            bool takeSecondary = input.Secondary && switches.AttackOn;
            bool takeJump = input.Jump     && switches.JumpOn;
            bool takeDodge = input.Dodge    && switches.ControlsOn;
            bool ownKeys = switches.AttackStyle == MountAttackStyle.OwnKeys;
            // The tertiary key counts only under the own-keys style, so under any other style a
            // tertiary press is dropped here.
            bool takeTertiary = input.Tertiary && switches.AttackOn && ownKeys;

            // Attacks win over the jump: with attack and jump both pressed the kind is
            // LightAttack, though takeJump still travels in the decision.
            MountActionKind kind = PickAttack(takeAttack, takeSecondary, takeTertiary, ownKeys, out string reason);

            if (kind == MountActionKind.None)
                kind = PickOther(input, takeJump, takeDodge, out reason);

            MountActionDecision decision = new MountActionDecision(kind, takeJump, takeAttack, takeSecondary, takeDodge, reason, takeTertiary);

            
            // Logged only when something was pressed, so idle frames add no line.
            if (input.AnyPress && Core.RuleLog.IsOn())
                Core.RuleLog.Verbose("MountActionRules.Decide: " + Core.RuleLog.Shown(input) + " -> " + Core.RuleLog.Shown(decision));

            return decision;
        }

        private static MountActionKind PickAttack(bool takeAttack, bool takeSecondary, bool takeTertiary, bool ownKeys, out string reason)
        {
            MountActionKind kind;
            // The order sets the priority: light attack, then secondary, then tertiary. Secondary
            // becomes SecondaryAttack under own keys and HeavyAttack otherwise; for example,
            // secondary alone under own keys gives SecondaryAttack.
            if (takeAttack)                  { kind = MountActionKind.LightAttack; reason = Attack; }
            else if (takeSecondary && ownKeys)   { kind = MountActionKind.SecondaryAttack;          reason = SecondaryOwn; }
            else if (takeSecondary)              { kind = MountActionKind.HeavyAttack;              reason = Secondary; }
            else if (takeTertiary)               { kind = MountActionKind.TertiaryAttack;           reason = Tertiary; }
            else                                 { kind = MountActionKind.None;                     reason = string.Empty; }

            if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"MountActionRules.PickAttack: {kind} ({reason})");

            return kind;
        }

        private static MountActionKind PickOther(MountActionInput input, bool takeJump, bool takeDodge, out string reason)
        {
            // Only a jump yields a kind here. A dodge leaves the kind None and differs only by its
            // reason. A press that nothing took gets the Game reason, and no press at all gets
            // NoPress.
            MountActionKind kind = takeJump ? MountActionKind.Jump : MountActionKind.None;

            if      (takeJump)        reason = Jump;
            else if (takeDodge)       reason = DodgeOnly;
            else                      reason = input.AnyPress ? Game : NoPress;

            if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"MountActionRules.PickOther: {kind} ({reason})");

            return kind;
        }

        /// <summary>
        /// Cycles over the heavy attacks at index 1 upward; 0 comes back only for a one-entry list
        /// and -1 for an empty one. With count 4, last 1 gives 2, last 2 gives 3, last 3 wraps to
        /// 1, and last 0 or -1 starts at 1.
        /// </summary>
        internal static int NextHeavy(int count, int last)
        {
            int index;
            if (count <= 0)
                index = -1;
            else if (count == 1)
                index = 0;
            else
                index = last >= 1 && last < count - 1
                    ? last + 1
                    : 1;

            if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"MountActionRules.NextHeavy(count={count}, last={last}) -> {index}");

            return index;
        }

        /// <summary>
        /// The list entry a style keeps under each of its own keys. Secondary
        /// answers the second attack, or the first when the mount brings only
        /// one, tertiary the third. Every other kind has no key of its own.
        /// </summary>
        internal static int OwnKeyIndex(MountActionKind kind, int count)
        {
            // Starts at -1 so any kind or count not matched below reports no key; for example,
            // tertiary with count 2 stays -1.
            int index = -1;
            if (kind == MountActionKind.SecondaryAttack && count >= 2) index = SecondIndex;
            if (kind == MountActionKind.SecondaryAttack && count == 1) index = LightIndex;
            if (kind == MountActionKind.TertiaryAttack && count >= 3)  index = ThirdIndex;

            if (Core.RuleLog.IsOn()) Core.RuleLog.Verbose($"MountActionRules.OwnKeyIndex(kind={kind}, count={count}) -> {index}");

            return index;
        }
    }
}
