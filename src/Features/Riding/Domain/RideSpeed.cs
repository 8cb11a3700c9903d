/*
 * Lists the speed levels a RideCommand asks of the mount. The level is sent as an int with the
 * saddle's controls RPC, so the order follows the game's saddle speed list: no change, stop, walk,
 * run, turn.
 */
namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// The speed level of one frame's ride command.
    /// </summary>
    internal enum RideSpeed
    {
        /// <summary>
        /// Keep whatever speed the mount has.
        /// </summary>
        NoChange,

        /// <summary>
        /// Stand still.
        /// </summary>
        Stop,

        /// <summary>
        /// Walk forward, the game's walk speed.
        /// </summary>
        Forward,

        /// <summary>
        /// Run.
        /// </summary>
        Run,

        /// <summary>
        /// Turn in place.
        /// </summary>
        Turn
    }
}
