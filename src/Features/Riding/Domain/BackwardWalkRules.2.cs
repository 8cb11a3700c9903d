using System.Collections.Generic;
using WelbeTec.Core;

namespace WelbeTec.Features.Riding.Domain
{
    /// <summary>
    /// Backward-walk rules for ridden mounts: clip names, the chosen look, playback rate and phase.
    /// Pure.
    /// </summary>
    internal static class BackwardWalkRules
    {
        /// <summary>
        /// Mounts we ship our own clip for (name <c>WelbeTec_{prefab}_WalkBack</c>).
        /// </summary>
        internal static readonly string[] HandMadeMounts = { "Lox", "Asksvin", "Moose" };

        /// <summary>Name of our authored backward-walk clip for a mount prefab, (Clone) removed; empty when we ship none.</summary>
        internal static string HandMadeClipName(string prefabName)
        {
            string entry = PrefabName(prefabName);
            // Exact, case-sensitive match on the cleaned prefab name. "Lox(Clone)" gives
            // "WelbeTec_Lox_WalkBack", while "lox" gives empty.
            string name = System.Array.IndexOf(HandMadeMounts, entry) >= 0 ? "WelbeTec_" + entry + "_WalkBack" : "";
            if (RuleLog.IsOn()) RuleLog.Verbose("BackwardWalkRules.HandMadeClipName(" + prefabName + ") -> '" + name + "'");
            return name;
        }

        /// <summary>Which look a back-step gets out of the chosen animation and the clips on the mount.</summary>
        internal static BackStepLook PickLook(BackwardAnimation style, bool handMadeClipLoaded)
        {
            // Moonwalk needs no authored clip. BackwardWalk falls back to Walk when its clip is
            // not loaded.
            BackStepLook look = style == BackwardAnimation.Moonwalk ? BackStepLook.ReversedWalk
                : style == BackwardAnimation.BackwardWalk && handMadeClipLoaded ? BackStepLook.BackwardWalk
                : BackStepLook.Walk; // Default, or an authored clip that is not loaded
            if (RuleLog.IsOn()) RuleLog.Verbose("BackwardWalkRules.PickLook(style=" + style + ", clip loaded=" + handMadeClipLoaded + ") -> " + look);
            return look;
        }

        /// <summary>
        /// The playback rate that matches a back-step: -1 for the authored backward walk, the given
        /// factor for the reversed walk, 0 otherwise.
        /// </summary>
        internal static float PlaybackRate(BackStepLook look, float backStepFactor)
        {
            // NextPhase subtracts dt times rate, so -1 advances the authored clip forward, and a
            // positive factor runs the walk backwards.
            float rate = look == BackStepLook.BackwardWalk ? -1f
                : look == BackStepLook.ReversedWalk ? backStepFactor
                : 0f; // 0: leave whatever the game set
            if (RuleLog.IsOn()) RuleLog.Verbose("BackwardWalkRules.PlaybackRate(" + look + ", factor " + backStepFactor.ToString("0.##") + ") -> " + rate.ToString("0.##"));
            return rate;
        }

        /// <summary>
        /// The forward walk among the clips of a mount: "walk" or a numbered copy of it first, else the
        /// first clip whose name starts with "walk" and is not a turn ("WalkLeft"...). -1 when nothing fits.
        /// Names are compared case-insensitively; returns the index into the list.
        /// </summary>
        internal static int PickWalkClip(IReadOnlyList<string> clipNames)
        {
            int exact = -1;
            int loose = -1;
            for (int i = 0; clipNames != null && i < clipNames.Count; i++)
            {
                // Null names become empty and never match.
                string name = (clipNames[i] ?? "").Trim().ToLowerInvariant();
                bool direction = name.Contains("left") || name.Contains("right") || name.Contains("turn");
                // An exact or copy name wins even when a loose match came earlier. {"WalkLeft",
                // "Walk_Slow", "Walk(2)"} gives 2; without "Walk(2)" it gives 1, since "walkleft"
                // counts as a turn.
                if (exact < 0 && (name == "walk" || IsCopyOfWalk(name)))
                {
                    exact = i;
                    continue;
                }
                if (loose < 0 && name.StartsWith("walk", System.StringComparison.Ordinal) && !direction)
                    loose = i;
            }
            int picked = exact >= 0 ? exact : loose;
            if (RuleLog.IsOn()) RuleLog.Verbose("BackwardWalkRules.PickWalkClip(" + (clipNames != null ? clipNames.Count : 0) + " clips): exact " + exact + ", loose " + loose + " -> " + picked);
            return picked;
        }

        /// <summary>
        /// Next phase of the played walk in [0, clipLength): moves back by deltaSeconds times rate,
        /// 0 when the clip has no length. One log sample per two seconds.
        /// </summary>
        internal static float NextPhase(float phase, float deltaSeconds, float clipLength, float rate)
        {
            float next = 0f;
            if (clipLength > 0.0001f)
            {
                next = (phase - deltaSeconds * rate) % clipLength;
                // C# % keeps the dividend's sign. Phase 0.05, dt 0.1, rate 1 and length 1 give
                // -0.05, shifted here to 0.95.
                if (next < 0f) next += clipLength;
            }
            if (RuleLog.Due("BackwardWalkRules.NextPhase", 2))
                RuleLog.Verbose("BackwardWalkRules.NextPhase: " + phase.ToString("0.###") + " - " + deltaSeconds.ToString("0.###") + " s x " + rate.ToString("0.##") + " in " + clipLength.ToString("0.###") + " s -> " + next.ToString("0.###"));
            return next;
        }

        /// <summary>The mount prefab name: trimmed, without "(Clone)" and what follows.</summary>
        internal static string PrefabName(string name)
        {
            string trimmed = (name ?? "").Trim();
            // " Lox(Clone) 1" gives "Lox", and null gives empty.
            int cut = trimmed.IndexOf("(Clone)", System.StringComparison.Ordinal);
            string entry = cut >= 0 ? trimmed.Substring(0, cut).Trim() : trimmed;
            if (RuleLog.Due("BackwardWalkRules.PrefabName", 5)) RuleLog.Verbose("BackwardWalkRules.PrefabName: " + name + " -> " + entry);
            return entry;
        }

        /// <summary>"walk" + suffix that reads as a copy number: walk_2, walk(2), walk2.</summary>
        private static bool IsCopyOfWalk(string lowerName)
        {
            // Length over 4 leaves plain "walk" to the caller's exact test.
            bool copy = lowerName.Length > 4 && lowerName.StartsWith("walk", System.StringComparison.Ordinal) && IsCopySuffix(lowerName.Substring(4));
            if (RuleLog.Due("BackwardWalkRules.IsCopyOfWalk", 5)) RuleLog.Verbose("BackwardWalkRules.IsCopyOfWalk(" + lowerName + ") -> " + copy);
            return copy;
        }

        private static bool IsCopySuffix(string rest)
        {
            // walk_2, walk(2) and walk2 all reduce to "2". At most three digits count, so
            // "walk(1000)" is no copy.
            string digits = rest.Trim().TrimStart('_', '(', ' ').TrimEnd(')');
            bool copy = digits.Length > 0 && digits.Length <= 3 && int.TryParse(digits, out _);
            if (RuleLog.Due("BackwardWalkRules.IsCopySuffix", 5)) RuleLog.Verbose("BackwardWalkRules.IsCopySuffix(" + rest + ") -> " + copy);
            return copy;
        }
    }
}
