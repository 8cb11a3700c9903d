/*
 * Holds one mount's per-function opt-outs and answers whether the feature may take over a given
 * function. Allows combines the master DisableAll flag with the function's own flag, which IsOff
 * looks up; every step logs through Core.RuleLog under a key built from the method name.
 */
namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// Which of the mount functions the feature leaves alone for one mount:
    /// the controls, the jump, the attack, the sprint, or everything.
    /// </summary>
    internal readonly record struct MountOverride
    {
        
        internal MountOverride(bool disableAll, bool noControls, bool noJump, bool noAttack, bool noSprint)

        {
            DisableAll = disableAll;
            NoControls = noControls;
            NoJump     = noJump;
            NoAttack   = noAttack;
            NoSprint   = noSprint;

            // Logs only when Core.RuleLog.Due approves the single constructor key with a 2-second
            // argument.
            if (Core.RuleLog.Due($"{nameof(MountOverride)}.ctor", 2d))
                Core.RuleLog.Verbose($"MountOverride: disableAll={disableAll}, controls off={noControls}, jump off={noJump}, "
                    + $"attack off={noAttack}, sprint off={noSprint} (one sample every 2 s)");
        }

        internal bool DisableAll { get; }
        internal bool NoControls { get; }
        internal bool NoJump { get; }
        internal bool NoAttack { get; }
        internal bool NoSprint { get; }

        /// <summary>
        /// Whether the feature may handle the function on this mount. The
        /// master switch answers no for everything; otherwise the function's
        /// own flag decides.
        /// </summary>
        internal bool Allows(MountFunction function)
        {
            // For example, DisableAll false with NoJump true gives false for Jump and true for
            // Attack, while DisableAll true gives false for every function.
            bool result = !DisableAll && !IsOff(function);

            if (Core.RuleLog.IsOn())
                Core.RuleLog.Every($"{nameof(MountOverride)}.{nameof(Allows)}", 2d, $"{nameof(MountOverride)}.{nameof(Allows)}({function}): returns {result}");
                       

            return result;
        }

        private bool IsOff(MountFunction function)
        {
            // A function without its own flag is never off on its own account, so only DisableAll
            // can refuse it.
            bool result = function switch
            {
                MountFunction.Controls => NoControls,
                MountFunction.Jump     => NoJump,
                MountFunction.Attack   => NoAttack,
                MountFunction.Sprint   => NoSprint,
                _                      => false
            };
            
            if (Core.RuleLog.IsOn())
                Core.RuleLog.Every($"{nameof(MountOverride)}.{nameof(IsOff)}", 2d, $"{nameof(MountOverride)}.{nameof(IsOff)}({function}): returns {result}");

            return result;
        }
    }
}
