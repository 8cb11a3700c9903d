using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Bootstrap;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure;

/// <summary>
/// Gets each mount's hand-made clips from the mod's bundle by the mount's prefab name. These are the
/// backwards walk and the jump. Each clip is loaded once and then cached.
/// </summary>
internal static partial class HandMadeClips
{
    /// <summary>
    /// Null results are cached too, so a missing clip is not looked up in the bundle again.
    /// </summary>
    private static readonly Dictionary<string, AnimationClip> Cache = new();
}
