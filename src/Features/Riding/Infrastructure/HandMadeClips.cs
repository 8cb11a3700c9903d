/*
 * Maps a prefab name to an asset name through the back-step or jump rules and loads that clip from
 * Plugin.Bundle on first request. Each result is cached by asset name, a missing clip as null, so
 * later calls for that name never go back to the bundle.
 */
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Bootstrap;
using WelbeTec.Core;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    //Hand-made back-step and jump clips from the mod's asset bundle, loaded once
    //per asset name and cached.
    internal static partial class HandMadeClips
    {
        internal static AnimationClip For(string prefabName)
        {
            if (RuleLog.IsOn()) ModLog.Every("HandMadeClips.For", 2, $"HandMadeClips.For(prefabName={prefabName})");
            return Named(BackwardWalkRules.HandMadeClipName(prefabName), prefabName);
        }

        internal static AnimationClip JumpFor(string prefabName)
        {
            if (RuleLog.IsOn()) ModLog.Every("HandMadeClips.JumpFor", 2, $"HandMadeClips.JumpFor(prefabName={prefabName})");
            return Named(JumpClipRules.ClipName(prefabName), prefabName);
        }

        private static AnimationClip Named(string asset, string prefabName)
        {
            // An empty asset name means no hand-made clip for this prefab; it returns null without
            // touching the cache.
            if (asset.Length > 0 && !Cache.ContainsKey(asset))
            {
                var loaded = Plugin.Bundle != null ? Plugin.Bundle.LoadAsset<AnimationClip>(asset) : null;
                Cache[asset] = loaded;
                string missing = Plugin.Bundle == null ? "the mod has no bundle" : "not in the bundle";
                ModLog.State("hand-made clip " + asset, "unknown", loaded != null ? "loaded" : "missing",
                    loaded != null ? $"{loaded.length:0.##} s" : missing);
            }

            // The indexer cannot throw here, because the key was stored above for any non-empty
            // name.
            var clip = asset.Length > 0 ? Cache[asset] : null;

            ModLog.Every("HandMadeClips.Named", 5, $"HandMadeClips.Named({prefabName}, '{asset}') -> {(clip != null ? clip.name : "none")}");
            return clip;
        }
    }
}
