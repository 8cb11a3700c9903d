/*
 * Holds one resolved set of a mount's ride factors as an immutable value and compares sets within
 * a float tolerance. The constructor stores its arguments unchanged. SameAs checks each float
 * through Near and the sprint flag exactly, so two sets that differ only by rounding count as the
 * same. The generated record equality, by contrast, compares every field exactly.
 */
using System;

namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// One resolved set of a mount's ride factors: sprint speed and stamina,
    /// acceleration, turn, jump, and whether the sprint is on.
    /// </summary>
    internal readonly record struct RideFactors
    {
        
        
        internal RideFactors(float sprintSpeed, float sprintStamina, float acceleration, float turn, float jump, bool sprintOn)

        {
            SprintSpeed   = sprintSpeed;
            SprintStamina = sprintStamina;
            Acceleration  = acceleration;
            Turn          = turn;
            Jump          = jump;
            SprintOn      = sprintOn;

            // Sampled logging through Core.RuleLog.Due under one constructor key with a 2-second
            // argument.
            if (Core.RuleLog.Due($"{nameof(RideFactors)}.ctor", 2d))
                Core.RuleLog.Verbose($"{nameof(RideFactors)}: sprintSpeed={sprintSpeed}, sprintStamina={sprintStamina}, "
                    + $"acceleration={acceleration}, turn={turn}, jump={jump}, sprintOn={sprintOn} (one sample every "
                    + "2 s)");

        }

        internal float SprintSpeed { get; }
        internal float SprintStamina { get; }
        internal float Acceleration { get; }
        internal float Turn { get; }
        internal float Jump { get; }
        internal bool SprintOn { get; }

        /// <summary>
        /// Equal within a small tolerance.
        /// </summary>
        internal bool SameAs(RideFactors other)
        {
            // Split into two groups only for layout; both must hold for SameAs to return true.
            bool speed   = Near(SprintSpeed, other.SprintSpeed) && Near(SprintStamina, other.SprintStamina)
                && Near(Acceleration, other.Acceleration);
            bool rest    = Near(Turn, other.Turn) && Near(Jump, other.Jump) && SprintOn == other.SprintOn;
            
            if (Core.RuleLog.IsOn()) Core.RuleLog.Every($"{nameof(RideFactors)}.{nameof(SameAs)}", 2d, $"{nameof(RideFactors)}.{nameof(SameAs)}({nameof(other)}={other})");

            return speed && rest;
        }

        /// <summary>
        /// A strict bound: 1 against 1.000001 differs by 0.000001 and counts as near, while 1
        /// against 1.0001 does not.
        /// </summary>
        private const float SameWithin = 0.00001f;

        private static bool Near(float a, float b)
        {
            if (Core.RuleLog.IsOn()) Core.RuleLog.Every($"{nameof(RideFactors)}.{nameof(Near)}", 2d, $"{nameof(RideFactors)}.{nameof(Near)}({nameof(a)}={a}, {nameof(b)}={b})");

            return Math.Abs(a - b) < SameWithin;
        }

        public override string ToString()
        {
            // Each factor prints as a multiplier with at most two decimals, so 1.25 shows as x1.25
            // and 1.5 as x1.5.
            string description = $"sprint x{SprintSpeed:0.##} stamina x{SprintStamina:0.##} acceleration x{Acceleration:0.##} turn "
                + $"x{Turn:0.##} jump x{Jump:0.##} sprintOn={SprintOn}";

            if (Core.RuleLog.IsOn()) Core.RuleLog.Every($"{nameof(RideFactors)}.{nameof(ToString)}", 2d, $"{nameof(RideFactors)}.{nameof(ToString)}: {description}");

            return description;
        }

    }
}
