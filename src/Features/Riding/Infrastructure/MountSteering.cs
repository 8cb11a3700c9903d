/*
 * Turns one tick of rider input into a ride command for each saddle and publishes the result for
 * the mount. For returns or creates the MountSteerState of a saddle, pruning destroyed ones first;
 * Steer filters the input, asks RideSteeringRules for the command and passes it to Publish.
 * Publish stores the facing and move vectors, sets the back step through SetBack, which keeps the
 * Backing sets and the broadcast in step, and writes the back flag and style to the mount's ZDO
 * when this client owns it. IsBacking and AnyBacking answer from those sets, and Reset clears a
 * saddle's state.
 */
using System;
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;
using WelbeTec.Configuration;
using WelbeTec.Core;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    // The steering state of one saddle, kept for each Sadle instance.
    internal sealed partial class MountSteerState
    {
        internal MountSteerState(Sadle saddle,Character mount)
        {
            Saddle=saddle;
            Mount=mount;
            // The animation sync component is looked up once here; with a null mount it stays null
            // and no animation of this saddle is ever tracked in BackingAnims.
            Anim=mount!=null ? mount.GetComponent<ZSyncAnimation>() : null;
            ModLog.Verbose($"{nameof(MountSteerState)}: made for {(mount!=null ? mount.m_name : "<none>")} "
                +$"(saddle {(saddle!=null ? saddle.name : "<none>")}, animation sync {Anim!=null})");
        }
        internal Sadle Saddle { get; }
        internal Character Mount { get; }
        internal ZSyncAnimation Anim { get; }
        /// <summary>
        /// Set and cleared only through RideSteeringRules.BackLatch in Steer, and cleared by Reset;
        /// while set, Steer drops backward input below -0.3.
        /// </summary>
        internal bool BackLatched { get; set; }
        internal Vector3 Face { get; set; }
        internal Vector3 Move { get; set; }
        internal BackwardAnimation Style { get; set; }
        /// <summary>
        /// WriteZdo compares against WrittenBack and WrittenStyle and writes only on a difference;
        /// -1 marks that no style has been written yet.
        /// </summary>
        internal int WrittenStyle { get; set; } = -1;

        // What this mount's cruise, back step and latch are doing right now. Used for a recording or a dump.
        internal string Facts()
        {
            var facts=$"back={Back} style={Style} cruising={Cruising} face=({Face.x:0.##},{Face.z:0.##}) "
                +$"move=({Move.x:0.##},{Move.z:0.##}) last={LastReason}";
            if(RuleLog.IsOn())
                ModLog.Every(nameof(MountSteerState)+"."+nameof(Facts),2d,$"{nameof(MountSteerState)}.{nameof(Facts)}: {facts}");
            return facts;
        }
    }

    internal static partial class MountSteering
    {
        /// <summary>
        /// Keyed by saddle only: the mount given to For when the saddle is first seen stays with
        /// that state.
        /// </summary>
        private static readonly Dictionary<Sadle,MountSteerState> States=new Dictionary<Sadle,MountSteerState>();
        /// <summary>
        /// SetBack adds and removes mounts here and Prune drops destroyed ones; BackingAnims is
        /// kept in step with it the same way.
        /// </summary>
        private static readonly HashSet<Character> Backing=new HashSet<Character>();
        // The animation components of the same mounts.
        private static readonly HashSet<ZSyncAnimation> BackingAnims=new HashSet<ZSyncAnimation>();
        /// <summary>
        /// Scratch list for Prune, cleared at the start of each call.
        /// </summary>
        private static readonly List<Sadle> Gone=new List<Sadle>();

        internal static bool AnyBacking => Backing.Count>0;

        internal static bool IsBacking(Character mount)
        {
            if(RuleLog.IsOn()) ModLog.Every("MountSteering."+nameof(IsBacking),2d,$"MountSteering.{nameof(IsBacking)}(mount={mount})");
            return Backing.Contains(mount);
        }

        internal static bool IsBacking(ZSyncAnimation anim)
        {
            if(RuleLog.IsOn()) ModLog.Every("MountSteering."+nameof(IsBacking),2d,$"MountSteering.{nameof(IsBacking)}(anim={anim})");
            return BackingAnims.Contains(anim);
        }

        internal static MountSteerState Find(Sadle saddle)
        {
            MountSteerState state;
            // Find never creates a state; an unknown saddle gives null.
            States.TryGetValue(saddle,out state);
            if(ModLog.IsDue(nameof(MountSteering)+"."+nameof(Find),5d))
                ModLog.Verbose($"{nameof(MountSteering)}.{nameof(Find)}: "+(state==null ? "unknown saddle" : state.Facts()));
            return state;
        }

        // Only a new press of the auto-run key counts. The game hands one press to several control ticks.
        private static bool CountAutoRun(MountSteerState state,bool autoRun)
        {
            // Example: autoRun over four ticks true, true, false, true gives true, false, false,
            // true.
            var pressed=autoRun && !state.AutoRunWas;
            state.AutoRunWas=autoRun;
            if(autoRun && !pressed && ModLog.IsDue(nameof(MountSteering)+".autoRunHeld",2d))
                ModLog.Verbose($"{nameof(MountSteering)}: auto-run key still held for {Name(state.Mount)} (autoRun {autoRun}, counted as a "
                    +$"new press {pressed}) - not toggled again; the game hands one press to several control "
                    +"ticks");
            return pressed;
        }

        private static void Publish(MountSteerState state,RideCommand command,bool back,Vector3 moveDir,bool run,bool block,bool isOwner)
        {
            if(command.Back && !isOwner && ModLog.IsDue(nameof(MountSteering)+".notOwner",2d))
                ModLog.Warn($"{nameof(MountSteering)}: back step asked for {Name(state.Mount)} "
                    +$"but this client does not own it yet - it walks that way instead");
            state.Face=new Vector3(command.FaceX,0f,command.FaceZ);
            state.Move=new Vector3(command.MoveX,0f,command.MoveZ);
            // The style is reread each tick, with BackwardWalk while the setting is not bound; it
            // is set before SetBack so the broadcast and the ZDO carry the current style.
            state.Style=ModSettings.BackwardAnimationStyle != null
                ? ModSettings.BackwardAnimationStyle.Value : BackwardAnimation.BackwardWalk;
            SetBack(state,back);
            // Comparing reasons keeps the decision log to changes instead of one entry per tick.
            if(!string.Equals(command.Reason,state.LastReason,StringComparison.Ordinal))
            {
                ModLog.Decision($"steering of {Name(state.Mount)}",command.Reason,
                    $"move=({moveDir.x:0.##},{moveDir.z:0.##}) run={run} block={block} owner={isOwner} -> "
                    +$"speed {command.Speed}, back {back}");
                state.LastReason=command.Reason;
            }
            // Only the owner writes the ZDO, the same condition that lets back be true at all.
            if(isOwner)
                WriteZdo(state);
        }

        internal static bool Reset(Sadle saddle)
        {
            var state=Find(saddle);
            if(state!=null)
            {
                // AutoRunWas is kept, so an auto-run key still held through the reset is not
                // counted as a new press.
                state.Cruising=false;
                state.BackLatched=false;
                state.LastReason=string.Empty;
                // SetBack(false) takes the mount out of the Backing sets and, if it was stepping
                // back, broadcasts the end and clears its move direction.
                SetBack(state,false);
                var view=state.Mount!=null ? state.Mount.GetComponent<ZNetView>() : null;
                if(view!=null && view.IsValid() && view.IsOwner())
                    WriteZdo(state);
            }
            // True when the saddle has no state or its back step is now off.
            var cleared=state==null || !state.Back;
            ModLog.Verbose($"{nameof(MountSteering)}.{nameof(Reset)}: "
                +$"{(state!=null ? Name(state.Mount) : "unknown saddle")}, stepping back now {!cleared}");
            return cleared;
        }

        // Forgets the states of saddles or mounts that were destroyed.
        private static void Prune()
        {
            Gone.Clear();
            foreach(var pair in States)
            {
                // A destroyed Unity object compares equal to null, which is how destroyed saddles
                // and mounts are found; a dead mount drops its state even while the saddle lives.
                if(pair.Key==null || pair.Value.Mount==null)
                    Gone.Add(pair.Key);
            }
            // Removal follows the enumeration, as States cannot change while it is being
            // enumerated.
            foreach(var saddle in Gone)
            {
                // Taken out of the Backing sets before the state goes, so IsBacking forgets these
                // mounts too.
                Backing.Remove(States[saddle].Mount);
                if(States[saddle].Anim is not null)   // a destroyed Anim still has to leave the set
                    BackingAnims.Remove(States[saddle].Anim);
                States.Remove(saddle);
            }
            if(Gone.Count>0)
                ModLog.Verbose($"{nameof(MountSteering)}.{nameof(Prune)}: forgot {Gone.Count} gone mount(s), {States.Count} left");
        }

        private static string Name(Character mount)
        {
            if(RuleLog.IsOn()) ModLog.Every("MountSteering."+nameof(Name),2d,$"MountSteering.{nameof(Name)}(mount={mount})");
            // The instance ID tells apart mounts that share a display name.
            return mount!=null ? $"{mount.m_name} ({mount.GetInstanceID()})" : "<none>";
        }
    }
}
