/*
 * A static debug log that the host enables by setting Sink and DebugOn. Verbose writes on every
 * call. Every and Due pace output per string key, using one shared dictionary of last-write times
 * read from a Stopwatch started with the class. Due records a write without writing anything, so a
 * caller pairs it with Verbose. Every and Due calls on the same key share one timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace WelbeTec.Core
{
    // A debug log for the rule classes, which do not depend on the game.
    // The host sets Sink and DebugOn. Until both are set and DebugOn
    // returns true, Verbose and Every write nothing and Due returns false.
    public static class RuleLog
    {
        public static Action<string> Sink { get; set; }
        public static Func<bool> DebugOn { get; set; }

        public static bool On
        {
            // DebugOn is invoked on every check, so the host can turn logging on or off at any
            // time.
            get { return Sink != null && DebugOn != null && DebugOn(); }
        }

        public static bool IsOn()
        {
            return On;
        }

        public static void Verbose(string message)
        {
            if (On)
            {
                Sink(message);
            }
        }

        public static bool Every(string key, double seconds, string message)
        {
            if (!On)
            {
                return false;
            }
            long now = Clock.ElapsedMilliseconds;
            // The lock guards the shared dictionary; Sink is called after the lock is released.
            lock (LastWritten)
            {
                long wrote;
                // Example with seconds 2: a key written at 1000 ms is refused at 2500 ms, since
                // 1500 is below 2000, and passes at 3000 ms. A key never seen passes at once.
                if (LastWritten.TryGetValue(key, out wrote) && now - wrote < seconds * MillisPerSecond)
                {
                    return false;
                }
                LastWritten[key] = now;
            }
            Sink(message);
            return true;
        }

        public static bool Due(string key, double seconds)
        {
            if (!On)
            {
                return false;
            }
            long now = Clock.ElapsedMilliseconds;
            lock (LastWritten)
            {
                long wrote;
                if (LastWritten.TryGetValue(key, out wrote) && now - wrote < seconds * MillisPerSecond)
                {
                    return false;
                }
                LastWritten[key] = now;
            }
            // Reads On again rather than returning true, so DebugOn is called a second time.
            return On;
        }

        // Forgets when each key was last written, so the next Every or
        // Due for any key passes.
        public static void ForgetPacing()
        {
            lock (LastWritten)
            {
                LastWritten.Clear();
            }
        }

        // A value on one line, capped at MaxShownLength characters.
        public static string Shown(object value)
        {
            string text = value == null ? "null" : value.ToString();
            // CRLF is replaced first so a Windows line break becomes one separator rather than
            // two.
            text = text.Replace("\r\n", " | ").Replace("\n", " | ").Replace("\r", " | ")
                .Replace("CHECK OFF", "CHECK_OFF");
            // Example: a 200-character text becomes its first 160 characters followed by "... (200
            // chars)".
            return text.Length > MaxShownLength
                ? text.Substring(0, MaxShownLength) + "... (" + text.Length + " chars)"
                : text;
        }

        private static readonly Dictionary<string, long> LastWritten = new Dictionary<string, long>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private const double MillisPerSecond = 1000;
        private const int MaxShownLength = 160;
    }
}
