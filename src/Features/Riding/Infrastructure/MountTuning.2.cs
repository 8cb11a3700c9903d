using System.Collections.Generic;
using KydlCore.Common;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    /// <summary>
    /// The mount's own riding feel is swapped for the ridden values while it is ridden and swapped back
    /// when it is free. Tuning writes only when the target changes.
    /// </summary>
    internal static class MountTuning
    {
        /// <summary>
        /// True only between a tuning write and its restore, while the mount's own values are held
        /// here.
        /// </summary>
        internal static bool IsTuned(Character mount) { return mount != null && Tuned.ContainsKey(mount); }

        /// <summary>
        /// Returns true when the mount's state matches ridden, meaning tuned while ridden and
        /// untouched otherwise. A null mount counts as done.
        /// </summary>
        internal static bool Update(Sadle saddle, Character mount, bool ridden)
        {
            if (mount == null) // no character yet - nothing to tune
            {
                if (ModLog.IsDue("MountTuning.noMount", 10d)) ModLog.Verbose("MountTuning: saddle " + (saddle != null ? saddle.name : "<none>") + " has no character yet (ridden " + ridden + ") - nothing to tune this frame");
                return true;
            }
            if (!ridden)
            {
                if (ModLog.IsDue("MountTuning.unridden", 10d)) ModLog.Verbose("MountTuning: " + mount.m_name + " not ridden, " + Tuned.Count + " mount(s) carry ridden values");
                // Only a mount this class tuned is written back, so an unridden mount it never
                // touched keeps its values.
                return Tuned.Count == 0 || !Tuned.ContainsKey(mount) || Restore(saddle, mount, "nobody rides it");
            }
            RideFactors factors = Current();
            Applied have;
            // Same factors as the last write means the values are already in place and nothing is
            // written. SameAs tolerates float noise.
            if (Tuned.TryGetValue(mount, out have) && have.Factors.SameAs(factors))
            {
                if (ModLog.IsDue("MountTuning.same", 10d)) ModLog.Verbose("MountTuning: " + mount.m_name + " ridden, values unchanged (" + factors + ")");
                return have.Factors.SameAs(factors); // unchanged: nothing to write
            }
            // Own values are read only on the first tuning. A later factor change must scale from
            // them, not from the tuned values already on the mount, or the factors would compound.
            if (have == null)
            {
                Prune();
                have = new Applied { Own = Read(saddle, mount) };
                Tuned[mount] = have;
            }
            have.Factors = factors;
            // Always computed from the stored own values, never from what is on the mount now.
            RideTuning ridden2 = RideTuningRules.Tune(have.Own, factors);
            Write(saddle, mount, ridden2);
            ModLog.State("ride feel of " + mount.m_name, "own values", "ridden values", factors + ": " + have.Own + " -> " + ridden2);
            return Tuned.ContainsKey(mount);
        }

        /// <summary>Own values back.</summary>
        internal static bool Restore(Sadle saddle, Character mount, string why)
        {
            Applied have;
            if (mount != null && Tuned.TryGetValue(mount, out have))
            {
                // Written back before Remove, because once the entry is gone the own values are
                // lost.
                Write(saddle, mount, have.Own);
                Tuned.Remove(mount);
                ModLog.State("ride feel of " + mount.m_name, "ridden values", "own values", why + ": " + have.Own);
            }
            ModLog.Verbose("MountTuning.Restore: " + (mount != null ? mount.m_name : "<none>") + " (" + why + ") -> tuned " + IsTuned(mount));
            return !IsTuned(mount);
        }

        private static RideFactors Current()
        {
            return new RideFactors(
                ModSettings.SprintSpeedFactor.Value, ModSettings.SprintStaminaFactor.Value,
                ModSettings.RideAccelerationFactor.Value, ModSettings.RideTurnFactor.Value,
                ModSettings.RideJumpFactor.Value, RidingFeature.SprintOn);
        }

        private static RideTuning Read(Sadle saddle, Character mount)
        {
            return new RideTuning(mount.m_acceleration, mount.m_turnSpeed, mount.m_runTurnSpeed,
                mount.m_runSpeed, saddle != null ? saddle.m_runStaminaDrain : 0f, mount.m_jumpForce);
        }

        private static void Write(Sadle saddle, Character mount, RideTuning values)
        {
            mount.m_acceleration = values.Acceleration;
            mount.m_turnSpeed = values.TurnSpeed;
            mount.m_runTurnSpeed = values.RunTurnSpeed;
            mount.m_runSpeed = values.RunSpeed;
            mount.m_jumpForce = values.JumpForce;
            // Without a saddle the stamina drain is neither written nor read; Read reports 0 for
            // it.
            if (saddle != null) saddle.m_runStaminaDrain = values.RunStaminaDrain;
            ModLog.Verbose("MountTuning.Write: " + mount.m_name + " now " + Read(saddle, mount));
        }

        /// <summary>
        /// Entries of unloaded mounts would pile up over a long session.
        /// </summary>
        private static void Prune()
        {
            // Nothing is pruned below 16 entries. Only keys that compare equal to null are
            // dropped.
            if (Tuned.Count < 16) { ModLog.Verbose("MountTuning.Prune: " + Tuned.Count + " mount(s) tuned, nothing to forget yet"); return; }
            List<Character> gone = new List<Character>();
            foreach (Character c in Tuned.Keys) if (c == null) gone.Add(c);
            gone.ForEach(delegate(Character g) { Tuned.Remove(g); });
            ModLog.Verbose("MountTuning.Prune: " + gone.Count + " unloaded mount(s) forgotten, " + Tuned.Count + " left");
        }

        private sealed class Applied
        {
            internal RideTuning Own;
            internal RideFactors Factors;
        }

        private static readonly Dictionary<Character, Applied> Tuned = new Dictionary<Character, Applied>();
    }
}
