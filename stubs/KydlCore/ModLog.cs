// Stand-in for KydlCore's shared log: writes each line through a BepInEx log source and paces
// the repeated ones per key by game time.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace KydlCore.Common
{
    public static class ModLog
    {
        private static readonly ManualLogSource Log = new ManualLogSource("ModLog");
        private static readonly Dictionary<string, float> LastDue = new Dictionary<string, float>();

        public static void Verbose(string text) { Log.LogDebug(text); }
        public static void Info(string text) { Log.LogInfo(text); }
        public static void Warn(string text) { Log.LogWarning(text); }

        /// <summary>True when key has not been due for the given seconds; marks it due now.</summary>
        public static bool IsDue(string key, double seconds)
        {
            float now = Time.time;
            lock (LastDue)
            {
                if (LastDue.TryGetValue(key, out float last) && now - last < seconds && now >= last) return false;
                LastDue[key] = now;
                return true;
            }
        }

        public static bool Every(string key, double seconds, string text)
        {
            if (!IsDue(key, seconds)) return false;
            Verbose(text);
            return true;
        }

        public static void State(string what, string from, string to, string why)
        {
            Info(what + ": " + from + " -> " + to + " (" + why + ")");
        }

        public static void Decision(string what, string outcome, string why)
        {
            Info(what + ": " + outcome + " (" + why + ")");
        }

        /// <summary>Logs a measured value against the expected one; true when within the tolerance.</summary>
        public static bool Check(string what, float actual, float expected, float tolerance, string unit)
        {
            bool ok = Math.Abs(actual - expected) <= tolerance;
            string line = "CHECK " + (ok ? "ok" : "FAIL") + " " + what + ": " + actual.ToString("0.###") + " " + unit
                + " (expected " + expected.ToString("0.###") + " +- " + tolerance.ToString("0.###") + ")";
            if (ok) Info(line); else Warn(line);
            return ok;
        }
    }

    /// <summary>The hub's translations: a missing key is shown as the key itself.</summary>
    public static class Loc
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        public static string T(string key)
        {
            return key != null && Texts.TryGetValue(key, out string text) ? text : key;
        }
    }
}
