/*
 * Applies scaled ride-feel values to a mount while it is ridden and puts its own values back once
 * it is not. Update runs per saddle update: for a ridden mount UpdateRidden builds the current
 * factors and, when they differ from the ones last applied, Retune writes values derived from the
 * mount's own values; for an unridden mount that was tuned, Restore writes its own values back and
 * drops the record. The own values are read only when a mount first enters the record, so every
 * retune starts from them and factors do not stack.
 */
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Configuration;
using WelbeTec.Core;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    // The mount's own ride-feel values are multiplied by the factor settings while it is ridden.
    // They are written back when nobody rides it. The mount's own values are kept in the record for that.
    internal static partial class MountTuning
    {
        /// <summary>
        /// Holds the factors last applied and the mount's values from before any tuning.
        /// </summary>
        private sealed class Applied
        {
            internal RideFactors Factors;
            internal RideTuning Own;
        }

        /// <summary>
        /// A mount is in here from its first Retune until Restore writes its own values back.
        /// </summary>
        private static readonly Dictionary<Character,Applied> Tuned=
            new Dictionary<Character,Applied>();
        /// <summary>
        /// Retune prunes destroyed mounts only once the record has reached this size.
        /// </summary>
        private const int MaxTracked=16;

        internal static bool IsTuned(Character mount)
        {
            if(RuleLog.IsOn()) ModLog.Every("MountTuning."+nameof(IsTuned),2d,$"MountTuning.{nameof(IsTuned)}(mount={mount})");
            return mount!=null && Tuned.ContainsKey(mount);
        }

        // Called once per saddle update.
        internal static bool Update(Sadle saddle,Character mount,bool ridden)
        {
            bool ret;
            if(mount==null)
            {
                if(ModLog.IsDue($"{nameof(MountTuning)}.noMount",10d))
                    ModLog.Verbose($"{nameof(MountTuning)}: saddle {(saddle!=null ? saddle.name : "<none>")} has no "
                    +$"character yet (ridden {ridden}) - nothing to tune this frame");
                // A missing mount counts as success, with nothing to do.
                ret=true;
            }
            else if(!ridden)
            {
                if(ModLog.IsDue($"{nameof(MountTuning)}.unridden",10d))
                    ModLog.Verbose($"{nameof(MountTuning)}: {mount.m_name} not ridden, {Tuned.Count} mount(s) carry ridden values");
                // True when this mount was never tuned; otherwise Restore writes its own values
                // back and reports whether it left the record.
                ret=Tuned.Count==0 || !Tuned.ContainsKey(mount) || Restore(saddle,mount,"nobody rides it");
            }
            else
            {
                ret=UpdateRidden(saddle,mount);
            }
            if(RuleLog.IsOn()) ModLog.Every(nameof(MountTuning)+"."+nameof(Update),2d,$"{nameof(MountTuning)}.{nameof(Update)}: returns {ret} - inputs (saddle={saddle}, mount={mount}, ridden={ridden})");
            return ret;
        }

        private static bool UpdateRidden(Sadle saddle,Character mount)
        {
            var factors=Current(mount);
            Applied applied;
            // Unchanged only when the mount is already tuned and its last factors match, so a
            // first ride or any changed setting leads to Retune.
            var unchanged=Tuned.TryGetValue(mount,out applied) && applied.Factors.SameAs(factors);
            {
                if(unchanged)
                {
                    if(ModLog.IsDue($"{nameof(MountTuning)}.same",10d))
                        ModLog.Verbose($"{nameof(MountTuning)}: {mount.m_name} ridden, values unchanged ({factors})");
                }
                else
                {
                    Retune(saddle,mount,applied,factors);
                }
            }
            // After Retune the mount is in the record, so both branches give true.
            var ret=unchanged || Tuned.ContainsKey(mount);
            if(RuleLog.IsOn()) ModLog.Every(nameof(MountTuning)+".UpdateRidden",2d,$"{nameof(MountTuning)}.UpdateRidden: returns {ret} (unchanged {unchanged}, {mount.m_name})");
            return ret;
        }

        private static void Retune(Sadle saddle,Character mount,Applied applied,RideFactors factors)
        {
            // A new record reads the own values before anything is written, so it holds the
            // mount's untouched values.
            if(applied==null)
            {
                Prune();
                applied=new Applied{Own=Read(saddle,mount)};
                Tuned[mount]=applied;
            }
            applied.Factors=factors;
            // Tune always starts from the stored own values. Example: a run-speed factor changed
            // twice during a ride is applied to the same own run speed both times.
            var values=RideTuningRules.Tune(applied.Own,factors);
            Write(saddle,mount,values);
            ModLog.State($"ride feel of {mount.m_name}","own values","ridden values",$"{factors}: {applied.Own} -> {values}");
        }

        internal static bool Restore(Sadle saddle,Character mount,string why)
        {
            Applied applied;
            if(mount!=null && Tuned.TryGetValue(mount,out applied))
            {
                Write(saddle,mount,applied.Own);
                // Removed after the write; the next ride creates a new record that reads the
                // restored values.
                Tuned.Remove(mount);
                ModLog.State($"ride feel of {mount.m_name}","ridden values","own values",$"{why}: {applied.Own}");
            }
            ModLog.Verbose($"{nameof(MountTuning)}.{nameof(Restore)}: "
                +$"{(mount!=null ? mount.m_name : "<none>")} ({why}) -> tuned {IsTuned(mount)}");
            // True for a null or never tuned mount as well.
            return !IsTuned(mount);
        }

        // The factors for this mount. Acceleration, turn and jump stay neutral where the mount's overrides switch them off.
        private static RideFactors Current(Character mount)
        {
            // Acceleration and turn fall back to the factor 1 where Controls is forbidden, jump
            // where Jump is; the two sprint factors pass as set and the sprint switch comes from
            // RidingFeature.SprintOnFor.
            var controls=MountOverrides.Allows(mount,MountFunction.Controls);
            var jump=MountOverrides.Allows(mount,MountFunction.Jump);
            var factors=new RideFactors(
                ModSettings.SprintSpeedFactor.Value,
                ModSettings.SprintStaminaFactor.Value,
                controls ? ModSettings.RideAccelerationFactor.Value : 1f,
                controls ? ModSettings.RideTurnFactor.Value : 1f,
                jump ? ModSettings.RideJumpFactor.Value : 1f,
                RidingFeature.SprintOnFor(mount));
            if(RuleLog.IsOn()) ModLog.Every("MountTuning."+nameof(Current),2d,$"MountTuning.{nameof(Current)}: {factors}");
            return factors;
        }

        private static RideTuning Read(Sadle saddle,Character mount)
        {
            if(RuleLog.IsOn()) ModLog.Every("MountTuning."+nameof(Read),2d,$"MountTuning.{nameof(Read)}(saddle={saddle}, mount={mount})");
            return new RideTuning(
                mount.m_acceleration,mount.m_turnSpeed,mount.m_runTurnSpeed,mount.m_runSpeed,
                saddle!=null ? saddle.m_runStaminaDrain : 0f,mount.m_jumpForce);
        }

        // Once the record is full, this forgets the mounts that were unloaded.
        private static void Prune()
        {
            // Example: with 15 tuned mounts nothing is checked; with 16 of which 3 are destroyed,
            // 13 stay and the new mount makes 14. Live mounts are never dropped, so the record can
            // grow past MaxTracked.
            if(Tuned.Count<MaxTracked)
            {
                ModLog.Verbose($"{nameof(MountTuning)}.{nameof(Prune)}: {Tuned.Count} mount(s) tuned, nothing to forget yet");
                return;
            }
            var remove=new List<Character>();
            foreach(var pair in Tuned)
            {
                if(pair.Key==null)
                    remove.Add(pair.Key);
            }
            // Removal follows the loop, as Tuned cannot change while it is being enumerated.
            remove.ForEach(gone=>Tuned.Remove(gone));
            ModLog.Verbose($"{nameof(MountTuning)}.{nameof(Prune)}: {remove.Count} unloaded mount(s) forgotten, {Tuned.Count} left");
        }
    }
}
