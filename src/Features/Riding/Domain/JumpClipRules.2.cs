using System;
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// Timeline of the authored jump clips: a push at the start, a hold while the mount is airborne,
    /// a touch-down frame for the landing and the clip's end. Pure.
    /// </summary>
    internal static class JumpClipRules
    {
        /// <summary>Authored rate: 30 frames per second.</summary>
        internal const float Fps = 30f;
        /// <summary>Push ends at frame 8.</summary>
        internal const float PushTime = 8f / Fps;
        /// <summary>Hold begins at frame 35: an airborne mount waits here until the touch-down.</summary>
        internal const float HoldTime = 35f / Fps;
        /// <summary>Touch-down frame: a landing resumes here.</summary>
        internal const float TouchTime = 38f / Fps;
        /// <summary>Clip length: 52 frames.</summary>
        internal const float EndTime = 52f / Fps;
        /// <summary>Safety net: a jump ends after this long.</summary>
        internal const float MaxSeconds = 6f;

        /// <summary>Returned by <see cref="NextTime"/> once the clip should end.</summary>
        internal const float Finished = -1f;

        /// <summary>Name of our authored jump clip for a mount prefab; empty when we ship none.</summary>
        internal static string ClipName(string prefabName)
        {
            // Same mount list as the backward walk, so "Moose(Clone)" gives
            // "WelbeTec_Moose_Jump".
            string entry = BackwardWalkRules.PrefabName(prefabName);
            string clip = Array.IndexOf(BackwardWalkRules.HandMadeMounts, entry) >= 0 ? "WelbeTec_" + entry + "_Jump" : "";
            if (RuleLog.IsOn()) RuleLog.Verbose("JumpClipRules.ClipName(" + prefabName + ") -> '" + clip + "'");
            return clip;
        }

        /// <summary>
        /// Sampling time of the next frame. Before touch-down the clip never moves backwards, so a
        /// landing jumps ahead to the touch-down; while still airborne the clip holds at the hold time;
        /// after the safety time or at the clip's end it is reported <see cref="Finished"/>.
        /// </summary>
        internal static float NextTime(float time, float dt, bool onGround, bool leftGround, float elapsed)
        {
            // A negative dt counts as zero, so plain playback never moves backwards.
            float next = time + Math.Max(0f, dt);
            string why;
            // The safety time is checked first, so even a mount stuck in the air ends its jump.
            if (elapsed > MaxSeconds)
            {
                next = Finished;
                why = "too long";
            }
            else if (time < TouchTime && leftGround && onGround)
            {
                // Needs leftGround, so standing on the ground before take-off does not skip to the
                // landing. An early landing jumps ahead to 38/30, about 1.267 s.
                next = Math.Max(next, TouchTime);
                why = "landed: touch-down";
            }
            else if (time < TouchTime && next > HoldTime && !onGround)
            {
                // At time 1.0 s with dt 0.2 s and the mount airborne, 1.2 s passes the hold and is
                // clamped to 35/30, about 1.167 s.
                next = HoldTime;
                why = "still in the air: hold";
            }
            else why = "play";
            // Checked after the branches, so any result at or past 52/30, about 1.733 s, ends the
            // clip.
            if (next >= EndTime)
            {
                next = Finished;
                why = "end";
            }
            if (RuleLog.Due("JumpClipRules.NextTime", 1))
                RuleLog.Verbose("JumpClipRules.NextTime: " + time.ToString("0.000") + " +" + dt.ToString("0.000") + " s (on ground " + onGround + ", left ground " + leftGround + ", " + elapsed.ToString("0.00") + " s) -> " + next.ToString("0.000") + " (" + why + ")");
            return next;
        }
    }
}
