/*
 * Holds the outcome of one control frame's choice as an immutable value: the action to run, which
 * of the five keys it takes, and a reason string for the log. The MountActionKind enum beside it
 * lists the actions. default(MountActionDecision) has Action None, since None is the enum's first
 * and zero value, takes no key and has a null Reason.
 */
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// The action one control frame runs and which keys it takes.
    /// </summary>
    internal readonly record struct MountActionDecision
    {
        /// <summary>
        /// The decision. Operand: MountActionKind.
        /// </summary>
        internal MountActionDecision(MountActionKind action, bool takeJump, bool takeAttack, bool takeSecondary, bool takeDodge, string reason, bool takeTertiary = false)
        {
            // Any combination of action and taken keys is stored as given; takeTertiary defaults
            // to false, as MountActionInput's tertiary flag does.
            Action = action;
            TakeJump = takeJump;
            TakeAttack = takeAttack;
            TakeSecondary = takeSecondary;
            TakeDodge = takeDodge;
            // Reason is part of record equality, so two decisions with the same action and keys
            // but different reasons are not equal.
            Reason = reason;
            TakeTertiary = takeTertiary;
            if (RuleLog.Due("MountActionDecision.ctor", 2d))
            {
                RuleLog.Verbose("MountActionDecision: action=" + action + ", takeJump=" + takeJump
                    + ", takeAttack=" + takeAttack + ", takeSecondary=" + takeSecondary + ", takeDodge=" + takeDodge + ", reason=" + reason
                    + ", takeTertiary=" + takeTertiary + " (one sample every 2 s)");
            }
        }

        /// <summary>
        /// The action this frame runs.
        /// </summary>
        internal MountActionKind Action { get; }

        /// <summary>
        /// Whether the Jump key is taken this frame.
        /// </summary>
        internal bool TakeJump { get; }

        /// <summary>
        /// Whether the attack key is taken this frame.
        /// </summary>
        internal bool TakeAttack { get; }

        /// <summary>
        /// Whether the dodge key is taken this frame.
        /// </summary>
        internal bool TakeDodge { get; }

        /// <summary>
        /// Whether the secondary attack key is taken this frame.
        /// </summary>
        internal bool TakeSecondary { get; }

        /// <summary>
        /// Whether the Tertiary Attack Key is taken this frame.
        /// </summary>
        internal bool TakeTertiary { get; }

        /// <summary>
        /// Why this; rule lines only.
        /// </summary>
        internal string Reason { get; }

        /// <summary>
        /// Whether the jump, attack, secondary or dodge key took part in the
        /// decision.
        /// </summary>
        internal bool AnyTaken
        {
            // Built from four flags; TakeTertiary is left out, so a decision that takes only the
            // Tertiary Attack Key reads false here.
            get { return TakeJump || TakeAttack || TakeSecondary || TakeDodge; }
        }

        /// <summary>
        /// The decision with its reason, for the decision lines.
        /// </summary>
        public override string ToString()
        {
            // Replaces the generated record ToString; a null Reason prints as nothing after
            // "reason=".
            string text = "action=" + Action + " take(jump=" + TakeJump + " attack=" + TakeAttack + " "
                + "secondary=" + TakeSecondary + " dodge=" + TakeDodge + " tertiary=" + TakeTertiary + ") reason=" + Reason;
            if (RuleLog.IsOn())
            {
                RuleLog.Every("MountActionDecision.ToString", 2.0, "MountActionDecision.ToString: " + text);
            }
            return text;
        }
    }

    /// <summary>
    /// What a mounted player's key does this frame.
    /// </summary>
    internal enum MountActionKind
    {
        /// <summary>
        /// Nothing: the key is left to the game.
        /// </summary>
        None,

        /// <summary>
        /// The mount attack.
        /// </summary>
        Attack,

        /// <summary>
        /// Backward jump move.
        /// </summary>
        BackJump,

        /// <summary>
        /// Forward jump move.
        /// </summary>
        JumpForward,

        /// <summary>
        /// The mount's secondary attack.
        /// </summary>
        Secondary,

        /// <summary>
        /// The start of the Tertiary Attack Key's action.
        /// </summary>
        TertiaryKeyStart,

        /// <summary>
        /// The Tertiary Attack Key's action while it is held.
        /// </summary>
        TertiaryKeyHold,

        /// <summary>
        /// The light attack, the first in the mount's attack list.
        /// </summary>
        LightAttack,

        /// <summary>
        /// The next heavy attack in the cycle.
        /// </summary>
        HeavyAttack,

        /// <summary>
        /// The mount jumps.
        /// </summary>
        Jump,

        /// <summary>
        /// The second attack, under the own-keys style.
        /// </summary>
        SecondaryAttack,

        /// <summary>
        /// The third attack, under the own-keys style.
        /// </summary>
        TertiaryAttack
    }
}
