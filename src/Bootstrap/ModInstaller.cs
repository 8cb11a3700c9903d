/*
 * Holds the mod's features and starts each one whose IsEnabled is true, stopping it again when
 * that changes (Apply) or when the mod unloads (Uninstall). Current is the installed instance.
 */
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Core;

namespace WelbeTec.Bootstrap
{
    internal sealed class ModInstaller
    {
        internal static ModInstaller Current { get; private set; }

        internal FeatureSet Features { get; } = new FeatureSet();

        internal static ModInstaller Install(params IFeature[] features)
        {
            var installer = new ModInstaller();
            installer.Features.All.AddRange(features);
            Current = installer;
            installer.Apply();
            return installer;
        }

        /// <summary>Starts the enabled features that are stopped and stops the others.</summary>
        internal void Apply()
        {
            foreach (IFeature feature in Features.All)
            {
                bool want = feature.IsEnabled();
                if (want == Features.IsRunning(feature.Id)) continue;
                bool done = want ? feature.Start() : feature.Stop();
                if (done && want) Features.Running.Add(feature.Id);
                if (done && !want) Features.Running.Remove(feature.Id);
                ModLog.Info("ModInstaller: feature " + feature.Id + (want ? " started" : " stopped") + (done ? string.Empty : " - FAILED"));
            }
        }

        internal void Uninstall()
        {
            foreach (IFeature feature in Features.All)
            {
                if (Features.IsRunning(feature.Id) && feature.Stop()) Features.Running.Remove(feature.Id);
            }
            if (Current == this) Current = null;
        }

        internal sealed class FeatureSet
        {
            internal List<IFeature> All { get; } = new List<IFeature>();
            internal HashSet<string> Running { get; } = new HashSet<string>();
            internal int Count => All.Count;
            internal bool IsRunning(string id) { return Running.Contains(id); }
        }
    }
}
