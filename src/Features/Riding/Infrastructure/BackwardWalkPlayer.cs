/*
 * A component added to a mount builds a manually timed PlayableGraph whose single clip writes to
 * the mount's Animator. Update moves the clip's phase, and LateUpdate evaluates the graph after
 * the game's animator so the pose stays. StartOn chooses the look from the style setting and
 * whether a hand-made clip exists. The Moonwalk look removes the component, and a different look
 * replaces it. StopOn and OnDestroy release the graph.
 */
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    //Plays the chosen back-step clip on one mount through its own playable graph.
    internal sealed class BackwardWalkPlayer : MonoBehaviour
    {
        private AnimationClipPlayable _clip;
        /// <summary>
        /// Default (invalid) until Begin succeeds, and invalid again after End or OnDestroy; every
        /// per-frame step checks IsValid first.
        /// </summary>
        private PlayableGraph _graph;
        private float _rate;

        internal BackStepLook Look { get; private set; }

        internal float Phase { get; private set; }

        internal float Length { get; private set; }

        internal bool Playing => _graph.IsValid() && _graph.IsPlaying();

        private void Update()
        {
            if (!_graph.IsValid()) return;

            // In manual mode nothing advances the clip by itself. Phase is moved by the rules from
            // frame time, clip length and rate, then written back as the clip time.
            Phase = BackwardWalkRules.NextPhase(Phase, Time.deltaTime, Length, _rate);
            _clip.SetTime(Phase);

            ModLog.Every("BackwardWalkPlayer.Update", 2, $"BackwardWalkPlayer: {name} {Look} clip {ClipName} at {Phase:0.00}/{Length:0.00} s " +
                            $"(rate {_rate:0.##})");
        }

        //LateUpdate runs after the game's animator wrote this frame's pose; a pose
        //written in Update would be replaced before the frame is drawn.
        private void LateUpdate()
        {
            if (!_graph.IsValid()) return;
            // Evaluate(0f) applies the pose at the time set in Update without advancing graph
            // time.
            _graph.Evaluate(0f);
            ModLog.Every("BackwardWalkPlayer.LateUpdate", 2, $"BackwardWalkPlayer.LateUpdate: {name} drew {ClipName} at {Phase:0.00}/{Length:0.00} s after the " +
                            $"game's animator ran (a pose written in Update is replaced by the animator, so the clip would not show)");
        }

        private void OnDestroy()
        {
            if (_graph.IsValid())
            {
                // A PlayableGraph is not freed along with the GameObject, so it is destroyed here.
                _graph.Destroy();
                ModLog.Verbose($"BackwardWalkPlayer.OnDestroy: {name} graph destroyed with the mount");
            }
        }

        internal static bool StartOn(GameObject mount, BackwardAnimation style)
        {
            var hand = HandMadeClips.For(mount.name);
            // The look depends on the style setting and on whether a hand-made clip exists for
            // this mount's name.
            var look = BackwardWalkRules.PickLook(style, hand != null);

            if (look == BackStepLook.Moonwalk)
            {
                bool stopped = StopOn(mount, "Moonwalk style: the game's forward walk plays");
                ModLog.Verbose($"BackwardWalkPlayer.StartOn: {mount.name} style {style} -> {look}, no clip of the mod ({stopped})");
                return stopped;
            }

            var player = mount.GetComponent<BackwardWalkPlayer>();
            if (player != null && player.Look != look)          //back after the setting changed
            {
                player.End($"look {player.Look} -> {look}");
                // End has already destroyed the graph. The old component is only removed at the
                // end of the frame by Destroy, so it does nothing in any remaining Update or
                // LateUpdate.
                Destroy(player);
                player = null;
            }
            // A player with the same look is kept unchanged, so its Phase carries on instead of
            // restarting.
            if (player == null)
            {
                player = mount.AddComponent<BackwardWalkPlayer>();
                player.Begin(look, hand);
            }

            bool playing = player.Playing;

            ModLog.Verbose($"BackwardWalkPlayer.StartOn: {mount.name} style {style} -> {look}, playing {playing} " +
                            $"(clip {player.ClipName})");
            return playing;
        }

        internal static bool StopOn(GameObject mount, string why)
        {
            var player = mount != null ? mount.GetComponent<BackwardWalkPlayer>() : null;
            if (player != null)
            {
                player.End(why);
                Destroy(player);
            }

            ModLog.Verbose($"BackwardWalkPlayer.StopOn: {(mount != null ? mount.name : "<none>")} - {why} (was " +
                            $"playing {player != null})");
            // End has destroyed the graph, so Playing is false afterwards and this returns true in
            // both branches.
            return player == null || !player.Playing;
        }

        private void Begin(BackStepLook look, AnimationClip handMade)
        {
            Look = look;
            var animator = GetComponentInChildren<Animator>();
            var clip = look == BackStepLook.BackwardWalk ? handMade : WalkClipOf(animator);

            // With no animator or clip the graph stays invalid. The component remains attached but
            // idle, and StartOn reports false.
            if (animator == null || clip == null)
            {
                ModLog.Warn($"BackwardWalkPlayer: nothing to play on {name} for {look} (animator {animator != null}, " +
                               $"clips: {string.Join(", ", Names)})");
                return;
            }

            _graph = PlayableGraph.Create($"WelbeTec back step {name}");
            // UpdateMode.Manual: the clip time is set frame by frame in Update; the
            // graph must not also run on its own time
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);

            var output = AnimationPlayableOutput.Create(_graph, "WelbeTec back step", animator);
            _clip = AnimationClipPlayable.Create(_graph, clip);
            _clip.SetApplyFootIK(false);
            output.SetSourcePlayable(_clip);

            Length = clip.length;
            //a positive rate plays backwards, so the clip then starts at its end
            _rate = BackwardWalkRules.PlaybackRate(look, ModSettings.BackStepSpeedFactor.Value);
            // For example, a 1.2 s clip with a positive rate starts at Phase 1.2, while a rate of
            // zero or below starts at 0.
            Phase = _rate > 0f ? Length : 0f;
            ClipName = clip.name;

            _graph.Play();
            ModLog.State("back-step look of " + name, "none", look.ToString(),
                $"clip {clip.name} {Length:0.##} s, rate {_rate:0.##} (positive = backwards)");
        }

        private void End(string why)
        {
            bool had = _graph.IsValid();
            if (had) _graph.Destroy();
            ModLog.State("back-step look of " + name, had ? Look.ToString() : "none", "none", why);
        }

        internal string ClipName { get; private set; } = string.Empty;

        private static AnimationClip WalkClipOf(Animator animator)
        {
            var clips = animator != null && animator.runtimeAnimatorController != null
                ? animator.runtimeAnimatorController.animationClips
                : new AnimationClip[0];

            Names.Clear();
            // Null clips are kept as empty names so the picked index still lines up with the clips
            // array.
            foreach (var clip in clips) Names.Add(clip != null ? clip.name : string.Empty);

            int index = BackwardWalkRules.PickWalkClip(Names);
            ModLog.Every("BackwardWalkPlayer.WalkClipOf", 10, $"BackwardWalkPlayer: walk clip {index} of {clips.Length}");
            return index < 0 ? null : clips[index];
        }

        /// <summary>
        /// Shared scratch list, refilled by each WalkClipOf call and listed in Begin's warning.
        /// </summary>
        private static readonly List<string> Names = new List<string>();
    }
}
