using WelbeTec.Core;
using WelbeTec.Features.Riding.Infrastructure;

namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>Which of the three mount features are on right now (settings, plus the mod's master switch).</summary>
    internal readonly struct MountSwitches
    {
        internal MountSwitches(bool jump, bool attack, bool controls)
        {
            JumpOn = jump;
            AttackOn = attack;
            ControlsOn = controls;
            if (RuleLog.Due("MountSwitches.ctor", 2)) RuleLog.Verbose("MountSwitches: " + RuleLog.Shown(this) + " (one sample every 2 s)");
        }

        internal bool JumpOn { get; }
        internal bool AttackOn { get; }
        internal bool ControlsOn { get; }

        public override string ToString() { return "jumpOn=" + JumpOn + " attackOn=" + AttackOn + " controlsOn=" + ControlsOn; }
    }

    /// <summary>
    /// The keys pressed on a ridden mount this frame, plus the feature switches. Pure: the caller reads
    /// the switches and the Unity input.
    /// </summary>
    internal readonly struct MountActionInput
    {
        internal MountActionInput(bool jump, bool attack, bool secondary, bool dodge, MountSwitches switches)
        {
            Jump = jump;
            Attack = attack;
            Secondary = secondary;
            Dodge = dodge;
            Switches = switches;
            if (RuleLog.Due("MountActionInput.ctor", 2)) RuleLog.Verbose("MountActionInput: " + RuleLog.Shown(this) + " (one sample every 2 s)");
        }

        internal bool Jump { get; }
        internal bool Attack { get; }
        internal bool Secondary { get; }
        internal bool Dodge { get; }
        internal MountSwitches Switches { get; }
        /// <summary>Whether anything was pressed at all this frame.</summary>
        internal bool AnyPress { get { return Jump || Attack || Secondary || Dodge; } }

        public override string ToString() { return "jump=" + Jump + " attack=" + Attack + " secondary=" + Secondary + " dodge=" + Dodge + " " + Switches; }
    }

    /// <summary>Which keys the mod takes (and so the game has to skip) plus the logged reason; no Unity dependency.</summary>
    internal readonly struct MountActionDecision
    {
        internal MountActionDecision(MountActionKind action, bool takeJump, bool takeAttack, bool takeSecondary, bool takeDodge, string reason)
        {
            Action = action;
            TakeJump = takeJump;
            TakeAttack = takeAttack;
            TakeSecondary = takeSecondary;
            TakeDodge = takeDodge;
            Reason = reason;
            if (RuleLog.Due("MountActionDecision.ctor", 2)) RuleLog.Verbose("MountActionDecision: " + RuleLog.Shown(this) + " (one sample every 2 s)");
        }

        internal MountActionKind Action { get; }
        internal bool TakeJump { get; }
        internal bool TakeAttack { get; }
        internal bool TakeSecondary { get; }
        internal bool TakeDodge { get; }
        internal string Reason { get; }
        /// <summary>Whether the mod takes anything at all this frame.</summary>
        internal bool AnyTaken { get { return TakeJump || TakeAttack || TakeSecondary || TakeDodge; } }

        public override string ToString() { return "action=" + Action + " take(jump=" + TakeJump + " attack=" + TakeAttack + " secondary=" + TakeSecondary + " dodge=" + TakeDodge + ") reason=" + Reason; }
    }

    /// <summary>
    /// Pure decisions on what the mod does with a ridden mount's key presses.
    /// </summary>
    internal static class MountActionRules
    {
        internal const string NoPress = "no press";
        internal const string Attack = "attack: light attack";
        internal const string Secondary = "secondary attack: next heavy attack";
        internal const string Jump = "jump: the mount jumps";
        internal const string DodgeOnly = "dodge: no dismount, nothing else";
        internal const string Game = "switched off: the game's dismount";

        /// <summary>
        /// Index of the light attack, returned for a single-hit attack.
        /// </summary>
        internal const int LightIndex = 0;

        /// <summary>
        /// Which press the mod takes: attack the light attack, secondary attack the next heavy attack,
        /// jump the mount's jump, dodge nothing else; attacks need the attack switch, jump the jump switch,
        /// dodge the controls switch. A press the mod does not take stays with the game.  Pure.
        /// </summary>
        internal static MountActionDecision Decide(MountActionInput input)
        {
            MountSwitches s = input.Switches;
            // Each press is taken when its own switch is on, whichever action wins below.
            bool light = input.Attack && s.AttackOn;
            bool heavy = input.Secondary && s.AttackOn;
            bool jump = input.Jump && s.JumpOn;
            bool dodge = input.Dodge && s.ControlsOn;
            MountActionKind action;
            string reason;
            // Priority is light attack, heavy attack, jump, then dodge. Only one action runs, but
            // every enabled press is still taken: with attack and jump together the mount attacks,
            // and the jump is kept from the game as well.
            if (light)
            {
                action = MountActionKind.LightAttack;
                reason = Attack;
            }
            else if (heavy)
            {
                action = MountActionKind.HeavyAttack;
                reason = Secondary;
            }
            else if (jump)
            {
                action = MountActionKind.Jump;
                reason = MountActionRules.Jump;
            }
            else if (dodge)
            {
                // The dodge is taken, so the game skips it, yet no mount action follows.
                action = MountActionKind.None;
                reason = DodgeOnly;
            }
            else
            {
                action = MountActionKind.None;
                // Presses whose switch is off stay with the game.
                reason = input.AnyPress ? MountActionRules.Game : NoPress;
            }
            // The argument order is jump, attack, secondary, dodge, which differs from the order
            // the flags are computed in above.
            MountActionDecision decision = new MountActionDecision(action, jump, light, heavy, dodge, reason);
            if (input.AnyPress && RuleLog.IsOn()) RuleLog.Verbose("MountActionRules.Decide: " + RuleLog.Shown(input) + " -> " + RuleLog.Shown(decision));
            return decision;
        }

        /// <summary>
        /// Next index of the multi-hit heavy attack: 1,2,...,count-1,1,2,... A single-hit attack gives
        /// <see cref="LightIndex"/>, no attack at all -1.
        /// </summary>
        internal static int NextHeavy(int count, int last)
        {
            int next;
            // Chains skip index 0. Count 3 gives 1, 2, 1, 2 and so on. A last of 0, -1 or one out
            // of range restarts at 1.
            if (count <= 0) next = -1; // not handled
            else if (count == 1) next = LightIndex; // no chain
            else next = last >= 1 && last < count - 1 ? last + 1 : 1;
            if (RuleLog.IsOn()) RuleLog.Verbose("MountActionRules.NextHeavy(count=" + count + ", last=" + last + ") -> " + next);
            return next;
        }
    }
}
