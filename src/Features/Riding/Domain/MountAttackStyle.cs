/*
 * Lists the ways the mounted attack keys can be split. MountSwitches carries the chosen style, and
 * MountActionRules.Decide reads it: only OwnKeys gives the secondary and tertiary keys attacks of
 * their own. Cycle is the zero value, the default when the setting is missing.
 */
namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// How the mounted attack keys map to the mount's attacks.
    /// </summary>
    internal enum MountAttackStyle
    {
        /// <summary>
        /// The secondary key cycles through the heavy attacks.
        /// </summary>
        Cycle,

        /// <summary>
        /// The secondary and tertiary keys each keep an attack of their own.
        /// </summary>
        OwnKeys
    }
}
