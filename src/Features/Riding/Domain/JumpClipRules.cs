/*
 * Sets the timing rules for a mount's hand-made jump clip. ClipName picks the clip by prefab, and
 * NextTime steps the clip time once per frame, returning Finished (-1) when the jump is over. The
 * caller passes the returned time back in as the next frame's time, along with the ground flags
 * and the jump's elapsed seconds.
 */
using System;
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// The timing of a mount's jump clip at 30 fps: it plays on, holds while
    /// the mount is still in the air, skips ahead to the touch-down when the
    /// mount lands, and ends at the clip's end or after six seconds.
    /// </summary>
    internal static class JumpClipRules
    {
        /// <summary>
        /// The clip's frame rate.
        /// </summary>
        internal const float Fps = 30f;

        /// <summary>
        /// The push-off moment, frame 8.
        /// </summary>
        internal const float PushTime = 0.26666668f;

        /// <summary>
        /// Where the clip holds while the mount is still in the air.
        /// </summary>
        internal const float HoldTime = 1.1666666f;

        /// <summary>
        /// The touch-down moment the clip skips to when the mount lands.
        /// </summary>
        internal const float TouchTime = 1.2666667f;

        /// <summary>
        /// The clip's end.
        /// </summary>
        internal const float EndTime = 1.7333333f;

        /// <summary>
        /// The longest a jump may last before it ends.
        /// </summary>
        internal const float MaxSeconds = 6f;

        /// <summary>
        /// Time returned when the jump is over.
        /// </summary>
        internal const float Finished = -1f;

        /// <summary>
        /// The hand-made jump clip's name for a mount prefab, or the empty string
        /// for a mount without one. Operand: BackwardWalkRules.PrefabName,
        /// BackwardWalkRules.HandMadeMounts.
        /// </summary>
        internal static string ClipName(string prefabName)
        {
            // Reuses BackwardWalkRules' prefab cleaning and mount list, so "Asksvin(Clone)" gives
            // "WelbeTec_Asksvin_Jump".
            string prefab = BackwardWalkRules.PrefabName(prefabName);
            string clipName = Array.IndexOf(BackwardWalkRules.HandMadeMounts, prefab) >= 0
                ? "WelbeTec_" + prefab + "_Jump"
                : String.Empty;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("JumpClipRules.ClipName(" + prefabName + ") -> '" + clipName + "'");
            }
            return clipName;
        }

        /// <summary>
        /// The clip's next time: the clock advances; a landing before the
        /// touch-down skips to it, a mount still in the air holds at HoldTime,
        /// and the clip's end or a jump longer than six seconds finishes it.
        /// </summary>
        internal static float NextTime(float time, float dt, bool onGround, bool leftGround,
            float elapsed)
        {
            // A negative step is clamped to 0, so the clip never runs backward.
            float next = time + Math.Max(0f, dt);
            string reason;
            // The elapsed check comes first and overrides landing, holding and playing.
            if (elapsed > MaxSeconds)
            {
                next = JumpClipRules.Finished;
                reason = "too long";
            }
            else if (time < JumpClipRules.TouchTime && leftGround && onGround)
            {
                // Example: time 0.5, step 0.033, landed after leaving the ground: next becomes
                // 1.2666667, skipping the rest of the air part. Max keeps next if the step already
                // went past the touch-down.
                next = Math.Max(next, JumpClipRules.TouchTime);
                reason = "landed: touch-down";
            }
            else if (time < JumpClipRules.TouchTime && next > JumpClipRules.HoldTime && !onGround)
            {
                // Example: time 1.15, step 0.033, still in the air: next 1.183 passes HoldTime and
                // is pulled back to 1.1666666, where it stays each frame until landing. A mount on
                // the ground that never left it plays straight through.
                next = JumpClipRules.HoldTime;
                reason = "still in the air: hold";
            }
            else
            {
                reason = "play";
            }
            // Also applied after every case above; Finished is below EndTime, so it passes through
            // unchanged. Example: time 1.72 plus 0.033 reaches 1.753 and ends.
            if (next >= JumpClipRules.EndTime)
            {
                next = JumpClipRules.Finished;
                reason = "end";
            }
            if (RuleLog.Due("JumpClipRules.NextTime", 1d))
            {
                RuleLog.Verbose("JumpClipRules.NextTime: " + time.ToString("0.000")
                    + " +" + dt.ToString("0.000") + " s (on ground " + onGround
                    + ", left ground " + leftGround + ", " + elapsed.ToString("0.00")
                    + " s) -> " + next.ToString("0.000") + " (" + reason + ")");
            }
            return next;
        }
    }
}
