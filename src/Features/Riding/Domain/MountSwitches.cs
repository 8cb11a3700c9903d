/*
 * Carries the four switches that MountActionRules.Decide reads. AttackOn gates the light,
 * secondary and tertiary keys, JumpOn gates the jump, ControlsOn gates the dodge, and AttackStyle
 * decides whether the attack keys are the mount's own. AttackStyle defaults to Cycle when the
 * constructor is called without it.
 */
namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// The player's switches on the mount's side of the game: the jump, the
    /// mount attacks, the ride controls, and the style of the attack keys.
    /// </summary>
    internal readonly record struct MountSwitches
    {
        internal MountSwitches(bool jump, bool attack, bool controls, MountAttackStyle attackStyle = MountAttackStyle.Cycle)

        {
            JumpOn   = jump;
            AttackOn = attack;
            ControlsOn = controls;
            AttackStyle = attackStyle;
            
            // Sampled logging through Core.RuleLog.Due under one constructor key with a 2-second
            // argument.
            if (Core.RuleLog.Due($"{nameof(MountSwitches)}.ctor", 2d))
                Core.RuleLog.Verbose($"MountSwitches: jump={jump}, attack={attack}, controls={controls}, attackStyle={attackStyle} (one " 
                    + "sample every 2 s)");
        }

        internal bool JumpOn { get; }
        internal bool AttackOn { get; }
        internal bool ControlsOn { get; }

        internal MountAttackStyle AttackStyle { get; }

        public override string ToString()
        {
            string description = $"jumpOn={JumpOn} attackOn={AttackOn} controlsOn={ControlsOn} attackStyle={AttackStyle}";

            if (Core.RuleLog.IsOn()) Core.RuleLog.Every($"{nameof(MountSwitches)}.{nameof(ToString)}:40", 2d, $"{nameof(MountSwitches)}.{nameof(ToString)}: returns {description} (line 40)");
                   

            return description;
        }
    }
}
