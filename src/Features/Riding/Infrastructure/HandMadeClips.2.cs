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
internal static class HandMadeClips
{
    /// <summary>
    /// Null results are cached too, so a missing clip is not looked up in the bundle again.
    /// </summary>
    private static readonly Dictionary<string, AnimationClip> Cache = new();

    /// <summary>The backwards travelling clip a mount stepping back plays, or null.</summary>
    internal static AnimationClip? For(string prefabName) =>
        Named(BackwardWalkRules.HandMadeClipName(prefabName), prefabName);

    /// <summary>The jump clip a mount plays, or null.</summary>
    internal static AnimationClip? JumpFor(string prefabName) =>
        Named(JumpClipRules.ClipName(prefabName), prefabName);

    private static AnimationClip? Named(string asset, string prefabName)
    {
        // An empty asset name means this prefab has no such clip. It is never cached, and the
        // lookup returns null.
        if (asset.Length > 0 && !Cache.ContainsKey(asset))
        {
            var loaded = Plugin.Bundle != null ? Plugin.Bundle.LoadAsset<AnimationClip>(asset) : null;
            Cache[asset] = loaded;
            ModLog.State($"hand-made clip {asset}", "unknown", loaded != null ? "loaded" : "missing",
                loaded != null ? $"{loaded.length:0.##} s" : Plugin.Bundle == null ? "the mod has no bundle" : "not in the bundle");
        }

        var clip = asset.Length > 0 ? Cache[asset] : null;
        ModLog.Every($"HandMadeClips.Named", 5, $"HandMadeClips.Named({prefabName}, '{asset}') -> {(clip != null ? clip.name : "none")}");
        return clip;
    }
}
