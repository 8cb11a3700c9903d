/*
 * Lists the styles the "BackwardAnimationStyle" setting offers for a mount that steps back.
 * BackwardWalkRules.PickLook turns a style into a BackStepLook. The style also travels between
 * peers as an int, and a ZDO without one reads 0, so BackwardWalk, the default, is the zero value.
 */
namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// How a mount looks while it steps back: the hand-made walk-backward
    /// clip, or the game's own forward walk.
    /// </summary>
    internal enum BackwardAnimation
    {
        /// <summary>
        /// The hand-made walk-backward clip where the mount has one, else the
        /// reversed walk.
        /// </summary>
        BackwardWalk,

        /// <summary>
        /// No clip of the mod: the game's forward walk plays on.
        /// </summary>
        Moonwalk
    }
}
