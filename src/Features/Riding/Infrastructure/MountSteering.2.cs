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
    internal static class MountSteering
    {
        // ReSharper disable InconsistentNaming
        /// <summary>Whether the mount steps back.</summary>
        internal const string ZdoBack = "WelbeTec_back";
        /// <summary>Which animation backward movement uses.</summary>
        internal const string ZdoStyle = "WelbeTec_style";
        // ReSharper restore InconsistentNaming

        private static readonly Dictionary<Sadle, MountSteerState> States =
            new Dictionary<Sadle, MountSteerState>();
        /// <summary>
        /// SetBack and Prune keep these sets in step with each state's Back, so patches can ask per
        /// mount or per animation without finding the state.
        /// </summary>
        private static readonly HashSet<Character> Backing = new HashSet<Character>();
        private static readonly HashSet<ZSyncAnimation> BackingAnims = new HashSet<ZSyncAnimation>();
        /// <summary>
        /// Scratch list reused by every Prune and cleared at its start.
        /// </summary>
        private static readonly List<Sadle> Gone = new List<Sadle>();

        internal static bool AnyBacking => Backing.Count > 0;
        internal static bool IsBacking(Character mount) => Backing.Contains(mount);
        internal static bool IsBacking(ZSyncAnimation anim) => BackingAnims.Contains(anim);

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

        internal static MountSteerState Find(Sadle saddle)
        {
            // Unlike For, this never creates a state. An unknown saddle gives null.
            States.TryGetValue(saddle, out MountSteerState state);
            if (ModLog.IsDue("MountSteering.Find", 5.0))
            {
                ModLog.Verbose("MountSteering.Find: " + (state == null ? "unknown saddle" : state.Facts()));
            }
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

        /// <summary>Forgets the ride. Returns whether the mount is back walking forwards.</summary>
        internal static bool Reset(Sadle saddle)
        {
            MountSteerState state = Find(saddle);
            bool clear;
            if (state != null)
            {
                state.Cruising = false;
                state.BackLatched = false;
                // Emptied so the first decision after the reset is logged even if its reason
                // repeats.
                state.LastReason = string.Empty;
                SetBack(state, false);
                ZNetView view = state.Mount != null ? state.Mount.GetComponent<ZNetView>() : null;
                // Only the owner writes the mount's ZDO.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    WriteZdo(state);
                }
            }
            clear = state == null || !state.Back;
            ModLog.Verbose(
                "MountSteering.Reset: " + (state == null ? "unknown saddle" : Name(state.Mount))
                + ", stepping back now " + !clear);
            return clear;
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

        private static void Prune()
        {
            Gone.Clear();
            foreach (KeyValuePair<Sadle, MountSteerState> entry in States)
            {
                // Unity's == null is true for a destroyed saddle or mount.
                if (entry.Key == null || entry.Value.Mount == null)
                {
                    Gone.Add(entry.Key);
                }
            }
            foreach (Sadle saddle in Gone)
            {
                // A gone mount also leaves both backing sets, so AnyBacking does not stay true
                // because of it.
                Backing.Remove(States[saddle].Mount);
                if (States[saddle].Anim != null)
                {
                    BackingAnims.Remove(States[saddle].Anim);
                }
                States.Remove(saddle);
            }
            if (Gone.Count > 0)
            {
                ModLog.Verbose("MountSteering.Prune: forgot " + Gone.Count + " gone mount(s), " + States.Count + " left");
            }
        }

        /// <summary>
        /// The instance id tells apart mounts that share m_name.
        /// </summary>
        private static string Name(Character mount) =>
            mount != null ? mount.m_name + " (" + mount.GetInstanceID() + ")" : "<none>";
    }

    internal sealed class MountSteerState
    {
        internal MountSteerState(Sadle saddle, Character mount)
        {
            Saddle = saddle;
            Mount = mount;
            // Looked up once. Null when the mount has no ZSyncAnimation.
            Anim = mount != null ? mount.GetComponent<ZSyncAnimation>() : null;
            ModLog.Verbose(
                "MountSteerState: made for " + (mount != null ? mount.m_name : "<none>")
                + " (saddle " + (saddle != null ? saddle.name : "<none>")
                + ", animation sync " + (Anim != null) + ")");
        }

        internal Sadle Saddle { get; }

        internal Character Mount { get; }

        internal ZSyncAnimation Anim { get; }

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

        /// <summary>Whether the back step is latched.</summary>
        internal bool BackLatched { get; set; }

        /// <summary>
        /// Set true only through Steer on a client that owns the mount.
        /// </summary>
        internal bool Back { get; set; }

        internal Vector3 Face { get; set; }

        internal Vector3 Move { get; set; }

        internal BackwardAnimation Style { get; set; }

        /// <summary>Last back state written to the mount's ZDO, so a quiet tick writes nothing.</summary>
        internal bool WrittenBack { get; set; }

        /// <summary>Last animation style written to the mount's ZDO.</summary>
        internal int WrittenStyle { get; set; } = -1;

        internal string Facts()
        {
            return "back=" + Back + " style=" + Style + " cruising=" + Cruising
                + " face=(" + Face.x.ToString("0.##") + "," + Face.z.ToString("0.##") + ")"
                + " move=(" + Move.x.ToString("0.##") + "," + Move.z.ToString("0.##") + ")"
                + " last=" + LastReason;
        }
    }
}
