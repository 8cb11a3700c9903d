// Stand-in for KydlCore's flight recorder: keeps the tracked objects with a label and a facts
// callback; nothing is recorded.
using System;
using System.Collections.Generic;

namespace KydlCore.Features.Diagnostics.Contracts
{
    public static class FlightRecorder
    {
        private static readonly List<(UnityEngine.Object Target, string Label, Func<string> Facts)> Tracked =
            new List<(UnityEngine.Object, string, Func<string>)>();

        /// <summary>Tracks target until it is destroyed; false when it is null or already tracked.</summary>
        public static bool Track(UnityEngine.Object target, string label, Func<string> facts)
        {
            Tracked.RemoveAll(t => t.Target == null);
            if (target == null || Tracked.Exists(t => ReferenceEquals(t.Target, target))) return false;
            Tracked.Add((target, label, facts));
            return true;
        }
    }
}
