/*
 * Lists the looks a back-step can get, as BackwardWalkRules.PickLook chooses them from a
 * BackwardAnimation style and whether a hand-made clip loaded. BackwardWalkRules.PlaybackRate
 * gives each look its rate.
 */
namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// What a mount shows while it steps back.
    /// </summary>
    internal enum BackStepLook
    {
        /// <summary>
        /// The mount's forward walk clip played backward.
        /// </summary>
        ReversedWalk,

        /// <summary>
        /// The hand-made walk-backward clip, played forward.
        /// </summary>
        BackwardWalk,

        /// <summary>
        /// The game's own forward walk; the mod plays no clip.
        /// </summary>
        Moonwalk
    }
}
