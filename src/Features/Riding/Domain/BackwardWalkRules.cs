/*
 * Holds the stateless rules for walking a mount backward: which look to use, how fast the walk
 * clip runs, which clip of a rig is the forward walk, and how its phase moves each frame. PickLook
 * turns the configured style and whether a hand-made clip loaded into a look. PlaybackRate turns
 * that look into a signed rate, and NextPhase steps a phase by that rate and wraps it into the
 * clip. PrefabName strips the instance suffix so that HandMadeClipName, and
 * JumpClipRules.ClipName, can match names in HandMadeMounts.
 */
using System.Collections.Generic;
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// Static with no mutable state, so its methods can be called from any frame in any order; they
    /// only log through RuleLog.
    /// </summary>
    internal static class BackwardWalkRules
    {
        /// <summary>
        /// Prefab names of the mounts that have hand-made clips; every other
        /// mount keeps the reversed walk.
        /// </summary>
        internal static readonly string[] HandMadeMounts =
        {
            "Lox", "Asksvin", "Moose",
        };

        /// <summary>
        /// The hand-made walk-backward clip's name for a mount prefab, or the
        /// empty string for a mount without one. Operand:
        /// BackwardWalkRules.HandMadeMounts.
        /// </summary>
        internal static string HandMadeClipName(string prefabName)
        {
            string prefab = PrefabName(prefabName);
            // Example: "Lox(Clone)" becomes "Lox", is found, and gives "WelbeTec_Lox_WalkBack";
            // a name not in the list gives the empty string.
            string clipName = System.Array.IndexOf(HandMadeMounts, prefab) >= 0
                ? "WelbeTec_" + prefab + "_WalkBack"
                : System.String.Empty;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("BackwardWalkRules.HandMadeClipName("
                    + prefabName + ") -> '" + clipName + "'");
            }
            return clipName;
        }

        /// <summary>
        /// The backward look to use: Moonwalk when chosen, the hand-made
        /// BackwardWalk when chosen and its clip is loaded, the ReversedWalk
        /// otherwise.
        /// </summary>
        internal static BackStepLook PickLook(BackwardAnimation style, bool handMadeClipLoaded)
        {
            // ReversedWalk is the default, so any style other than the two checked, and
            // BackwardWalk without a loaded clip, falls back to it.
            BackStepLook look = BackStepLook.ReversedWalk;
            if (style == BackwardAnimation.Moonwalk)
            {
                look = BackStepLook.Moonwalk;
            }
            if (style == BackwardAnimation.BackwardWalk && handMadeClipLoaded)
            {
                look = BackStepLook.BackwardWalk;
            }
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("BackwardWalkRules.PickLook(style="
                    + style + ", clip loaded=" + handMadeClipLoaded
                    + ") -> " + look);
            }
            return look;
        }

        /// <summary>
        /// The rate the look runs the walk at: the back-step factor for the
        /// ReversedWalk, -1 for the hand-made clip, 0 for the Moonwalk.
        /// </summary>
        internal static float PlaybackRate(BackStepLook look, float backStepFactor)
        {
            // Starts at 0, so the Moonwalk and any look not checked below get rate 0, which
            // NextPhase turns into a standing phase.
            float rate = 0f;
            if (look == BackStepLook.ReversedWalk)
            {
                rate = backStepFactor;
            }
            if (look == BackStepLook.BackwardWalk)
            {
                // A rate of -1 makes NextPhase add the time step, running the hand-made clip
                // forward at normal speed.
                rate = -1f;
            }
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose(string.Format("BackwardWalkRules.PlaybackRate({0}, factor {1:0.##}) -> {2:0.##}",
                    look, backStepFactor, rate));
            }
            return rate;
        }

        /// <summary>
        /// The mount's forward walk clip among its clip names: a name that is
        /// exactly "walk" or a numbered copy of it; failing that, the first name
        /// starting "walk" that names no left, right or turn. -1 when the rig
        /// has no walk clip at all.
        /// </summary>
        internal static int PickWalkClip(IReadOnlyList<string> clipNames)
        {
            // Both searches always run, and an exact match wins even when a loose one comes
            // earlier: ["walk_slow", "Walk"] gives 1.
            int exact = FindClip(clipNames, IsExactWalk);
            int loose = FindClip(clipNames, IsLooseWalk);
            int chosen = exact >= 0 ? exact : loose;
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("BackwardWalkRules.PickWalkClip(" + (clipNames != null ? clipNames.Count : 0)
                    + " clips): exact " + exact + ", loose " + loose + " -> " + chosen);
            }
            return chosen;
        }

        /// <summary>
        /// The index of the first clip name, trimmed and lower-cased, that
        /// accepts; -1 when none does.
        /// </summary>
        private static int FindClip(IReadOnlyList<string> clipNames,
            System.Func<string, bool> accepts)
        {
            int found = -1;
            // found < 0 in the loop condition stops at the first match; a null list runs no pass
            // and gives -1.
            for (int i = 0; clipNames != null && i < clipNames.Count && found < 0; i++)
            {
                // A null entry is read as the empty string, which matches neither test.
                string name = (clipNames[i] ?? string.Empty).Trim().ToLowerInvariant();
                if (accepts(name))
                {
                    found = i;
                }
            }
            if (RuleLog.IsOn())
            {
                RuleLog.Verbose("BackwardWalkRules.FindClip(" + (clipNames != null ? clipNames.Count : 0)
                    + " clips) -> " + found);
            }
            return found;
        }

        /// <summary>
        /// Whether the clip name is the forward walk itself: exactly "walk", or
        /// a copy of it per IsCopyOfWalk.
        /// </summary>
        private static bool IsExactWalk(string lowerName)
        {
            bool exact = lowerName == WalkName || IsCopyOfWalk(lowerName);
            if (RuleLog.Due("BackwardWalkRules.IsExactWalk", 5d))
            {
                RuleLog.Verbose("BackwardWalkRules.IsExactWalk(" + lowerName + ") -> " + exact);
            }
            return exact;
        }

        /// <summary>
        /// Whether the clip name starts with "walk" and names no left, right or
        /// turn.
        /// </summary>
        private static bool IsLooseWalk(string lowerName)
        {
            // Contains is tested on the lower-cased name, so "walk_left" and "walkturn" are
            // rejected while "walk_back" is accepted.
            bool side = lowerName.Contains("left") || lowerName.Contains("right")
                || lowerName.Contains("turn");
            bool loose = lowerName.StartsWith(WalkName, System.StringComparison.Ordinal)
                && !side;
            if (RuleLog.Due("BackwardWalkRules.IsLooseWalk", 5d))
            {
                RuleLog.Verbose("BackwardWalkRules.IsLooseWalk(" + lowerName
                    + ") -> " + loose);
            }
            return loose;
        }

        /// <summary>
        /// The walk's phase one frame ahead: the phase minus the time step times
        /// the rate, wrapped into the clip length. A clip of no length stands the
        /// phase at 0.
        /// </summary>
        internal static float NextPhase(float phase, float deltaSeconds, float clipLength,
            float rate)
        {
            float next = 0f;
            // A clip of 0.0001 s or less returns 0, which also keeps the remainder away from a
            // zero divisor.
            if (clipLength > MinClipLength)
            {
                // Example: phase 0.1, step 0.3 s, rate 1, length 1: 0.1 - 0.3 = -0.2, the
                // remainder stays -0.2 and is wrapped to 0.8.
                next = (phase - deltaSeconds * rate) % clipLength;
                // The C# remainder keeps the dividend's sign: wrap it into its
                // non-negative image.
                if (next < 0f)
                {
                    next += clipLength;
                }
            }
            if (RuleLog.Due("BackwardWalkRules.NextPhase", 2d))
            {
                RuleLog.Verbose(string.Format("BackwardWalkRules.NextPhase: {0:0.###} - {1:0.###} s x {2:0.##} ",
                    phase, deltaSeconds, rate)
                    + string.Format("in {0:0.###} s -> {1:0.###}", clipLength, next));
            }
            return next;
        }

        /// <summary>
        /// A prefab name with the "(Clone)" suffix of an instance cut away; a
        /// name without the suffix back as it is.
        /// </summary>
        internal static string PrefabName(string name)
        {
            string trimmed = (name ?? string.Empty).Trim();
            // The cut is made at the first "(Clone)", so any text after it is dropped; a null name
            // gives the empty string.
            int i = trimmed.IndexOf("(Clone)", System.StringComparison.Ordinal);
            string prefab = i >= 0 ? trimmed.Substring(0, i).Trim() : trimmed;
            if (RuleLog.Due("BackwardWalkRules.PrefabName", 5d))
            {
                RuleLog.Verbose("BackwardWalkRules.PrefabName: " + name
                    + " -> " + prefab);
            }
            return prefab;
        }

        /// <summary>
        /// Whether the lower-cased name is "walk" plus a copy suffix (see
        /// IsCopySuffix). Operand: IsCopySuffix.
        /// </summary>
        private static bool IsCopyOfWalk(string lowerName)
        {
            // The length check rules out "walk" alone, which IsExactWalk accepts by itself.
            bool copy = lowerName.Length > WalkName.Length
                && lowerName.StartsWith(WalkName, System.StringComparison.Ordinal)
                && IsCopySuffix(lowerName.Substring(WalkName.Length));
            if (RuleLog.Due("BackwardWalkRules.IsCopyOfWalk", 5d))
            {
                RuleLog.Verbose("BackwardWalkRules.IsCopyOfWalk(" + lowerName
                    + ") -> " + copy);
            }
            return copy;
        }

        /// <summary>
        /// Whether the rest letters are a number of up to three digits, possibly
        /// led by "_", "(" or spaces and closed by ")".
        /// </summary>
        private static bool IsCopySuffix(string rest)
        {
            // Example: "walk (1)" leaves " (1)", trimmed to "(1)" and stripped to "1", a number;
            // "walk_back" leaves "back", which does not parse. Four digits or more fail the length
            // check.
            string unwrapped = rest.Trim().TrimStart('_', '(', ' ').TrimEnd(')');
            bool number = unwrapped.Length > 0 && unwrapped.Length <= 3
                && int.TryParse(unwrapped, out _);
            if (RuleLog.Due("BackwardWalkRules.IsCopySuffix", 5d))
            {
                RuleLog.Verbose("BackwardWalkRules.IsCopySuffix(" + rest
                    + ") -> " + number);
            }
            return number;
        }

        /// <summary>
        /// Lower-case, because names are lower-cased before they reach IsCopyOfWalk.
        /// </summary>
        private const string WalkName = "walk";

        /// <summary>
        /// A clip length too short for the phase to wrap against.
        /// </summary>
        private const float MinClipLength = 0.0001f;
    }
}
