/*
 * Carries one frame's mounted key presses and the per-mount key choices as an immutable value.
 * AnyPress tells whether any of its five key flags is set, and ToString gives the labelled form
 * for the input log.
 */
using WelbeTec.Configuration;
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// The controlling player's mounted keys this frame: which keys just went
    /// down, and the per-mount key choices.
    /// </summary>
    internal readonly record struct MountActionInput
    {
        /// <summary>
        /// The input with the key flags and the per-mount key choices.
        /// Operand: MountSwitches.
        /// </summary>
        internal MountActionInput(bool jump, bool attack, bool secondary, bool dodge,
            MountSwitches switches, bool tertiary = false)
        {
            // tertiary defaults to false, so a caller passing only four flags builds an input with
            // no Tertiary Attack Key press.
            Jump = jump;
            Attack = attack;
            Secondary = secondary;
            Dodge = dodge;
            // As a record struct, two inputs are equal only when all six values, Switches
            // included, are equal.
            Switches = switches;
            Tertiary = tertiary;
            if (RuleLog.Due("MountActionInput.ctor", 2d))
            {
                RuleLog.Verbose("MountActionInput: jump=" + jump + ", attack=" + attack + ", "
                    + "secondary=" + secondary + ", dodge=" + dodge + ", "
                    + "switches=" + switches + ", tertiary=" + tertiary + " (one sample every 2 s)");
            }
        }

        /// <summary>
        /// Whether the Jump key just went down.
        /// </summary>
        internal bool Jump { get; }

        /// <summary>
        /// Whether the attack key just went down.
        /// </summary>
        internal bool Attack { get; }

        /// <summary>
        /// Whether the dodge key just went down.
        /// </summary>
        internal bool Dodge { get; }

        /// <summary>
        /// Whether the secondary attack key just went down.
        /// </summary>
        internal bool Secondary { get; }

        /// <summary>
        /// Whether the Tertiary Attack Key just went down.
        /// </summary>
        internal bool Tertiary { get; }

        /// <summary>
        /// The per-mount key choices.
        /// </summary>
        internal MountSwitches Switches { get; }

        /// <summary>
        /// Whether any key was just pressed.
        /// </summary>
        internal bool AnyPress
        {
            // Covers all five key flags; Switches plays no part.
            get { return Jump || AnyAttack || Tertiary; }
        }

        /// <summary>
        /// Groups the three attack-like keys, dodge included; only AnyPress reads it.
        /// </summary>
        private bool AnyAttack
        {
            get { return Attack || Secondary || Dodge; }
        }

        /// <summary>
        /// The key set, labelled, for the input log lines.
        /// </summary>
        public override string ToString()
        {
            // Replaces the record's generated ToString; Switches is appended through its own
            // ToString.
            string text = "jump=" + Jump + " attack=" + Attack + " "
                + "secondary=" + Secondary + " dodge=" + Dodge + " tertiary=" + Tertiary + " " + Switches;
            if (RuleLog.IsOn())
            {
                RuleLog.Every("MountActionInput.ToString:52", 2.0, "MountActionInput.ToString: returns "
                    + text + " (line 52)");
            }
            return text;
        }
    }
}
