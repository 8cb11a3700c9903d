/*
 * Lists the mount functions a per-mount override can leave to the game. MountOverride.Allows
 * answers for one of them.
 */
namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// One function the feature may take over on a mount.
    /// </summary>
    internal enum MountFunction
    {
        /// <summary>
        /// The custom ride controls.
        /// </summary>
        Controls,

        /// <summary>
        /// The mount jump.
        /// </summary>
        Jump,

        /// <summary>
        /// The mount attacks.
        /// </summary>
        Attack,

        /// <summary>
        /// The mount sprint.
        /// </summary>
        Sprint
    }
}
