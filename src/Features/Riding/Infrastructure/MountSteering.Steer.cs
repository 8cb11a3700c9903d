using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    /// <summary>
    /// Per-mount ride state and the ZDO protocol that carries it.
    /// The owning client writes the back step and its animation style to the
    /// mount's ZDO. One place owns the bookkeeping, so the steering patch and
    /// the animation patch cannot drift apart.
    /// </summary>
    internal static partial class MountSteering
    {
        // ReSharper disable InconsistentNaming
        /// <summary>Whether the mount steps back.</summary>
        internal const string ZdoBack = "WelbeTec_back";
        /// <summary>Which animation backward movement uses.</summary>
        internal const string ZdoStyle = "WelbeTec_style";
        // ReSharper restore InconsistentNaming

        /// <summary>
        /// The ride state of a saddle, made and tracked on first use.
        /// </summary>
        internal static MountSteerState For(Sadle saddle, Character mount)
        {
            if (!States.TryGetValue(saddle, out MountSteerState state))
            {
                // Pruning runs only when a new saddle arrives.
                Prune();
                state = new MountSteerState(saddle, mount);
                States[saddle] = state;
                bool tracked = FlightRecorder.Track(mount, "WelbeTec ridden mount", state.Facts);
                ModLog.Verbose(
                    "MountSteering: new state for " + Name(mount) + " (tracked " + tracked
                    + ", " + States.Count + " mount(s) known)");
            }
            ModLog.Every(
                "MountSteering.For", 5.0,
                "MountSteering: " + States.Count + " mount(s) known, "
                + Backing.Count + " stepping back");
            return state;
        }

        /// <summary>
        /// The rider's keys, turned into what this mount should do. The back
        /// step is written to the ZDO when this client owns the mount.
        /// </summary>
        internal static RideCommand Steer(
            MountSteerState state, Vector3 moveDir, Vector3 lookDir,
            bool run, bool autoRun, bool block, bool isOwner)
        {
            // While the back step is latched, a held backward key does not
            // reach the rules as backward input.
            float forward = moveDir.z;
            // With the latch on, a held backward key of -1 becomes 0, while a light -0.2 still
            // passes. forward keeps the raw value for BackLatch.
            if (state.BackLatched && forward < -0.3f)
            {
                moveDir.z = 0f;
            }

            // Edge detection: a key held over three control ticks counts as one press, on the
            // first tick.
            bool autoJustPressed = autoRun && !state.AutoRunWas;
            state.AutoRunWas = autoRun;
            if (autoRun && !autoJustPressed && ModLog.IsDue("MountSteering.autoRunHeld", 2.0))
            {
                ModLog.Verbose(
                    "MountSteering: auto-run key still held for " + Name(state.Mount)
                    + " (autoRun " + autoRun + ", counted as a new press " + autoJustPressed
                    + ") - not toggled again; the game hands one press to several control ticks");
            }

            RideCommand command = RideSteeringRules.Decide(new RideInput(
                moveDir.x, moveDir.z, lookDir.x, lookDir.z,
                run, autoJustPressed, block, state.Cruising));
            state.Cruising = command.Cruising;
            // This text must match the reason RideSteeringRules returns exactly, or the latch
            // never sees the cruise stop.
            state.BackLatched = RideSteeringRules.BackLatch(
                state.BackLatched, command.Reason == "backward input while cruising: stop and end the auto-run", forward);

            // Only the owner steps back. On other clients back stays false.
            bool back = command.Back && isOwner;
            if (command.Back && !isOwner && ModLog.IsDue("MountSteering.notOwner", 2.0))
            {
                ModLog.Warn(
                    "MountSteering: back step asked for " + Name(state.Mount)
                    + " but this client does not own it yet - it walks that way instead");
            }
            state.Face = new Vector3(command.FaceX, 0f, command.FaceZ);
            state.Move = new Vector3(command.MoveX, 0f, command.MoveZ);
            // Read every tick, so a setting change applies on the next steer. With no setting,
            // BackwardWalk is used.
            state.Style = ModSettings.BackwardAnimationStyle?.Value ?? BackwardAnimation.BackwardWalk;
            // Back is set before WriteZdo so the ZDO gets this tick's value.
            SetBack(state, back);

            // A decision is logged only when its reason changes.
            if (!string.Equals(command.Reason, state.LastReason, System.StringComparison.Ordinal))
            {
                ModLog.Decision(
                    "steering of " + Name(state.Mount), command.Reason,
                    "move=(" + moveDir.x.ToString("0.##") + "," + moveDir.z.ToString("0.##")
                    + ") run=" + run + " block=" + block + " owner=" + isOwner
                    + " -> speed " + command.Speed + ", back " + back);
                state.LastReason = command.Reason;
            }

            if (isOwner)
            {
                WriteZdo(state);
            }
            ModLog.Every(
                "MountSteering.Steer", 2.0,
                "MountSteering: " + Name(state.Mount) + " " + state.Facts()
                + " speed=" + command.Speed);
            return command;
        }

        private static void SetBack(MountSteerState state, bool back)
        {
            // Broadcast only on a change, not every tick.
            if (state.Back != back)
            {
                ModLog.State("back step of " + Name(state.Mount), state.Back.ToString(), back.ToString(),
                    "style " + state.Style
                    + ", face=(" + state.Face.x.ToString("0.##") + "," + state.Face.z.ToString("0.##") + ")");
                BackwardWalkSync.Broadcast(state.Mount, back, state.Style);
            }
            // Read before Back is overwritten.
            bool stopping = state.Back && !back;
            state.Back = back;

            // Stepping back runs on the move direction: a mount still carrying
            // the step when the flag drops turns round and walks forwards.
            if (stopping && state.Mount != null)
            {
                state.Mount.SetMoveDir(Vector3.zero);
                ModLog.Verbose(
                    "MountSteering.SetBack: back step of " + Name(state.Mount)
                    + " ended - move direction cleared so it does not turn round");
            }
            if (back)
            {
                Backing.Add(state.Mount);
                // A mount without ZSyncAnimation is tracked in Backing only.
                if (state.Anim != null)
                {
                    BackingAnims.Add(state.Anim);
                }
            }
            else
            {
                Backing.Remove(state.Mount);
                if (state.Anim != null)
                {
                    BackingAnims.Remove(state.Anim);
                }
            }
        }

        private static void WriteZdo(MountSteerState state)
        {
            int style = (int)state.Style;
            // WrittenStyle starts at -1, so the first call always writes: with back false and
            // style 0, the style still differs from -1.
            bool changed = state.WrittenBack != state.Back || state.WrittenStyle != style;
            // An unchanged state skips the component lookup and the write.
            ZNetView view = changed && state.Mount != null ? state.Mount.GetComponent<ZNetView>() : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo != null)
            {
                zdo.Set(ZdoBack, state.Back);
                zdo.Set(ZdoStyle, style);
                // Recorded only after a write, so a mount with no valid ZDO retries on the next
                // tick.
                state.WrittenBack = state.Back;
                state.WrittenStyle = style;
                ModLog.Verbose(
                    "MountSteering.WriteZdo: " + Name(state.Mount) + ' ' + ZdoBack + '=' + state.Back
                    + ' ' + ZdoStyle + '=' + state.Style);
            }
            else if (changed)
            {
                ModLog.Verbose("MountSteering.WriteZdo: " + Name(state.Mount) + " has no valid ZDO, nothing written");
            }
        }
    }

    internal sealed partial class MountSteerState
    {
        /// <summary>Whether the mount is on auto-run.</summary>
        internal bool Cruising { get; set; }

        /// <summary>
        /// Auto-run key of the previous tick, for edge detection in Steer.
        /// </summary>
        internal bool AutoRunWas { get; set; }

        /// <summary>
        /// Reason of the last logged steering decision, so only changes get
        /// a log line.
        /// </summary>
        internal string LastReason { get; set; } = string.Empty;

        /// <summary>
        /// Set true only through Steer on a client that owns the mount.
        /// </summary>
        internal bool Back { get; set; }

        /// <summary>Last back state written to the mount's ZDO, so a quiet tick writes nothing.</summary>
        internal bool WrittenBack { get; set; }
    }
}
