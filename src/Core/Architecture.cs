/*
 * Holds a constant spec version, 1, and a tag naming it.
 */
using System;

namespace WelbeTec.Core
{
    // The spec version and its tag.
    internal static class Architecture
    {
        internal const int Version = 1;
        internal static readonly string Tag = "WelbeTec-KYDL-SPEC-V1";
    }
}
