/*
 * Named handshakes the test runner calls through TestHook attributes. Each reads mod or game state
 * at call time, returns its verdict and logs it, and none keeps state between calls.
 */
using System;
using KydlCore.Common;
using WelbeTec.Bootstrap;
using WelbeTec.Features.Riding.Domain;
using WelbeTec.Features.Riding.Infrastructure;

namespace WelbeTec.Testing.TestHooks
{
    // The mod's own test handshakes. Every handshake logs its verdict as a
    // fact first, so testruns stay explainable from the game log alone.
    internal static partial class ModTestHooks
    {
        [TestHook("WelbeTec.mountAllows")]
        private static string MountAllows(string function)
        {
            // Asks about the test mount (RidingTestHooks) and the named
            // mount function; an unknown function never allows.
            global::Character mount = RidingTestHooks.TestMount != null
                ? RidingTestHooks.TestMount.GetComponent<global::Character>()
                : null;
            // Case-insensitive parse. When it fails, the && below skips MountOverrides.Allows
            // entirely and the answer is false.
            bool knownFunction = Enum.TryParse(function, true, out MountFunction id);
            // The mount can be null here, when there is no test mount or it has no Character, and
            // it is still passed on.
            bool allows = knownFunction && MountOverrides.Allows(mount, id);
            string verdict = "allows " + allows + " " + function +
                             " (mounts listed " + MountOverrides.Count + ", mount " +
                             (mount != null ? mount.name : "none") + ", known part " + knownFunction + ")";
            ModLog.Info("ModTestHooks.MountAllows: " + verdict);
            return verdict;
        }

        [TestHook("WelbeTec.featureRunning")]
        private static bool FeatureRunning(string id)
        {
            // Verbose: the runner polls this handshake, and callers report
            // the verdict as their own fact.
            bool running = ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);
            ModLog.Verbose("ModTestHooks.FeatureRunning: '" + id + "' running " + running +
                           " (installer " + (ModInstaller.Current != null ? "present" : "missing") + ")");
            return running;
        }
    }
}
