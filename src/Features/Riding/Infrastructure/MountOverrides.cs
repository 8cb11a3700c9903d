/*
 * Keeps one config section for each mount named in the AdjustedMounts setting and tells, per mount
 * and function, whether the mod may act on it. Initialize stores the config and hooks Sync to
 * changes of that setting, so the list and the sections stay in step while the game runs. Sync
 * binds sections for new names through BindSection and removes those of dropped names through
 * UnbindSection, which also saves the file. Allows finds a mount by MountOverrideKeys.NameOf of
 * its object name and reads the section's switches as they stand at that call.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    // Per-mount overrides. Every mount named in AdjustedMounts gets its own config section. The section
    // holds a Disable All switch and, below it, one switch for each thing WelbeTec does to a mount.
    internal static class MountOverrides
    {
        /// <summary>
        /// Matches the five entries held by MountEntries; it only feeds log text.
        /// </summary>
        private const int EntryCount = 5;

        // One bound section: the shared switch and the four per-function switches.
        private sealed class MountEntries
        {
            internal ConfigEntry<bool> All;
            internal ConfigEntry<bool> Controls;
            internal ConfigEntry<bool> Jump;
            internal ConfigEntry<bool> Attack;
            internal ConfigEntry<bool> Sprint;

            /// <summary>
            /// Builds a fresh MountOverride from the entries' current values on each call, so a
            /// switch changed in the config takes effect on the next lookup without any rebinding.
            /// </summary>
            internal MountOverride Read()
            {
                var decision=new MountOverride(All.Value,Controls.Value,Jump.Value,Attack.Value,Sprint.Value);
                if(ModLog.IsDue(nameof(MountEntries)+"."+nameof(Read),2d))
                    ModLog.Verbose($"{nameof(MountEntries)}.{nameof(Read)}: returns {decision}");
                return decision;
            }
        }

        /// <summary>
        /// Keys ignore case, so list names that differ only in case share one section; Sync matches
        /// dropped names the same way.
        /// </summary>
        private static readonly Dictionary<string,MountEntries> Bound=
            new Dictionary<string,MountEntries>(StringComparer.OrdinalIgnoreCase);

        internal static int Count => Bound.Count;

        // The mod's own config, taken at Initialize.
        private static ConfigFile _config;

        // Takes the config and binds what the list already names, then keeps the sections in step with it.
        internal static bool Initialize(ConfigFile config)
        {
            // _config has to be set before the first Sync, because BindSection and UnbindSection
            // both use it.
            _config=config;
            // Hooked before the first Sync, so every later edit of the list rebinds; the handler
            // ignores its arguments and rereads the setting itself.
            ModSettings.AdjustedMounts.SettingChanged+=(s,e)=>{Sync();};
            var bound=Sync();
            // True when the bound sections are as many as the parsed list has names; this only
            // reports, nothing is undone on false.
            var good=bound==MountOverrideKeys.ParseList(ModSettings.AdjustedMounts.Value).Count;
            ModLog.Verbose($"{nameof(MountOverrides)}.{nameof(Initialize)}: {bound} mount section(s) bound, matches the list {good}");
            return good;
        }

        // Binds a section for every list name that has none.
        // Unbinds the sections of the names that the list no longer holds.
        internal static int Sync()
        {
            ModLog.Verbose($"{nameof(MountOverrides)}.{nameof(Sync)}(): {Bound.Count} bound, list '{ModSettings.AdjustedMounts.Value}'");
            var names=MountOverrideKeys.ParseList(ModSettings.AdjustedMounts.Value);
            foreach(var prefab in names)
            {
                // ContainsKey ignores case, so a bound name is never bound twice. Example: with
                // Alpha bound, the list 'alpha, Beta' binds only Beta.
                if(!Bound.ContainsKey(prefab))
                    Bound[prefab]=BindSection(prefab);
            }
            // Dropped names are gathered first and removed afterwards, since Bound cannot change
            // while its keys are being enumerated.
            var gone=new List<string>();
            foreach(var prefab in Bound.Keys)
            {
                // Example: Bound holds Alpha and Gamma and the list is 'Alpha, Beta'; Beta was
                // bound above, Gamma is found missing here and unbound below, and Sync returns 2.
                if(!names.Exists(w=>string.Equals(w,prefab,StringComparison.OrdinalIgnoreCase)))
                    gone.Add(prefab);
            }
            foreach(var prefab in gone)
            {
                // UnbindSection runs before the key goes, while its entries are still in hand.
                UnbindSection(prefab,Bound[prefab]);
                Bound.Remove(prefab);
            }
            var count=Bound.Count;
            ModLog.Verbose($"{nameof(MountOverrides)}.{nameof(Sync)}: returns {count} mount(s) with a section ({gone.Count} removed)");
            return count;
        }

        // What the config gives the given mount for one function. The answer is true where the mount is not bound.
        internal static bool Allows(Character mount,MountFunction function)
        {
            // Starts as true, so a null mount, no listed mounts or an unlisted name all allow the
            // function.
            var allows=true;
            MountEntries e=null;
            if(Bound.Count>0 && mount!=null && Bound.TryGetValue(MountOverrideKeys.NameOf(mount.name),out e))
                allows=e.Read().Allows(function);
            if(ModLog.IsDue(nameof(MountOverrides)+"."+nameof(Allows),2d))
            {
                ModLog.Verbose($"{nameof(MountOverrides)}.{nameof(Allows)}"
                    +$"({(mount!=null ? mount.name : "<none>")}, {function}): returns {allows} "
                    +$"({Bound.Count} mount(s) listed)");
            }
            return allows;
        }

        // The description of one switch. Order keeps the switches of a section in declaration order in a settings GUI.
        private static ConfigDescription Described(string text,int n)
        {
            ModLog.Verbose($"{nameof(MountOverrides)}.{nameof(Described)}(n={n})");
            // Order runs from 1000 for n=0 down to 996 for n=4, so Disable All carries the highest
            // value of its section.
            return new ConfigDescription(text,null,new ConfigurationManagerAttributes{Order=1000-n});
        }

        private static MountEntries BindSection(string prefab)
        {
            ModLog.Verbose($"{nameof(MountOverrides)}.{nameof(BindSection)}(prefab={prefab})");
            // Bind loads a value already stored in the file under this section and key, so the
            // defaults below only fill in missing entries.
            var section=MountOverrideKeys.SectionOf(prefab);
            var entries=new MountEntries();
            // Disable All defaults to true and the four others to false, so a newly listed mount
            // starts with Disable All on.
            entries.All=_config.Bind(section,"Disable All",true,Described(
                "On: WelbeTec leaves "+prefab+" alone, it rides exactly as in the normal game, whatever the boxes below say. "
                +"Off: the boxes below decide which parts of WelbeTec still work on "+prefab+".",0));
            entries.Controls=_config.Bind(section,"Disable Custom Controls",false,Described(
                "Only used while Disable All is off. On: "+prefab+" is steered as in the normal game "
                +"(W goes, S stops, no walking backwards) and keeps the game's own acceleration, turning and stopping.",1));
            entries.Jump=_config.Bind(section,"Disable Mount Jump",false,Described(
                "Only used while Disable All is off. On: Space gets you off "+prefab+" as in the normal game, it does not jump.",2));
            entries.Attack=_config.Bind(section,"Disable Mount Attack",false,Described(
                "Only used while Disable All is off. On: attacking gets you off "+prefab+" as in the normal game, it does not attack.",3));
            entries.Sprint=_config.Bind(section,"Disable Mount Sprint",false,Described(
                "Only used while Disable All is off. On: "+prefab+" runs and uses saddle stamina as in the normal game, "
                +"WelbeTec' faster sprint and its Enable Mount Sprint switch do not apply to it.",4));
            ModLog.Verbose($"{nameof(MountOverrides)}.{nameof(BindSection)}: returns the {EntryCount} entries of section '{section}'");
            return entries;
        }

        // Takes one section away. Its entries leave the config, and the file is saved without them.
        private static void UnbindSection(string prefab,MountEntries e)
        {
            ModLog.Verbose($"{nameof(MountOverrides)}.{nameof(UnbindSection)}(prefab={prefab})");
            // The ConfigFile is also a dictionary of its bound entries keyed by definition;
            // removing an entry there takes it out of the config.
            var bound=_config as IDictionary<ConfigDefinition,ConfigEntryBase>;
            var entries=new[]{e.All,e.Controls,e.Jump,e.Attack,e.Sprint};
            var removed=0;
            foreach(var entry in entries)
            {
                // Remove gives false for a definition that is no longer present, so removed can
                // end below five.
                if(bound.Remove(entry.Definition))
                    removed++;
            }
            _config.Save();
            ModLog.Verbose($"{nameof(MountOverrides)}.{nameof(UnbindSection)}: removed {removed} of {EntryCount} entries of '{prefab}'");
        }
    }
}
