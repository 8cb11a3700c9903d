/*
 * Plays one chosen clip on a mount so its walk looks like stepping backwards, writing over the
 * pose the animator produced. StartOn picks the look from the style and from whether a hand-made
 * clip exists, then keeps, replaces or removes the component, while StopOn ends and removes it.
 * Begin builds a manual-time graph with a single clip output aimed at the child animator. Update
 * moves the phase by the signed rate, and LateUpdate evaluates the graph. The graph is freed
 * either by End before removal or by OnDestroy.
 */
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;
using Object = UnityEngine.Object;

namespace WelbeTec.Features.Riding.Infrastructure;

/// <summary>
/// Plays the backwards walking clip on one mount instance through the mount's own playable graph.
/// The graph is advanced in manual time and evaluated after the animator in every LateUpdate.
/// </summary>
internal sealed class BackwardWalkPlayer : MonoBehaviour
{
    /// <summary>
    /// Clip names of the controller that WalkClipOf read last, shared by every player. Entries stay
    /// aligned by index with that clip array so a picked index can be used on it. Begin prints them
    /// when nothing can play.
    /// </summary>
    private static readonly List<string> Names = new();

    private PlayableGraph _graph;
    private AnimationClipPlayable _clip;
    private float _length;
    /// <summary>
    /// Current clip time in seconds; Update writes it to the clip every frame.
    /// </summary>
    private float _phase;
    /// <summary>
    /// Signed playback rate from the rules: the sign picks the direction, and positive means
    /// backwards.
    /// </summary>
    private float _rate;

    internal BackStepLook Look { get; private set; }
    internal string ClipName { get; private set; } = string.Empty;
    internal float Phase => _phase;
    internal float Length => _length;
    /// <summary>
    /// False once End has destroyed the graph, and also when Begin found nothing to play, since the
    /// default graph is never valid.
    /// </summary>
    internal bool Playing => _graph.IsValid() && _graph.IsPlaying();

    /// <summary>Keeps the player matching the settings built for this mount.</summary>
    internal static bool StartOn(GameObject mount, BackwardAnimation style)
    {
        var handMade = HandMadeClips.For(mount.name);
        var look = BackwardWalkRules.PickLook(style, handMade != null);
        // Moonwalk uses no clip of its own, so any player left from another look is removed and
        // the result is StopOn's.
        if (look == BackStepLook.Moonwalk)
        {
            var stopped = StopOn(mount, "Moonwalk style: the game's forward walk plays");
            ModLog.Verbose($"BackwardWalkPlayer.StartOn: {mount.name} style {style} -> {look}, no clip of the mod ({stopped})");
            return stopped;
        }

        var player = mount.GetComponent<BackwardWalkPlayer>();
        // A player with another look is ended and removed, while one with the same look is kept as
        // it is, with its graph and phase running on. Destroy only takes effect at the end of the
        // frame, so the reference is cleared by hand to make the next block add a fresh component.
        if (player != null && player.Look != look)
        {
            player.End($"look {player.Look} -> {look}");
            Destroy(player);
            player = null;
        }

        if (player == null)
        {
            player = mount.AddComponent<BackwardWalkPlayer>();
            player.Begin(look, handMade);
        }

        // False when Begin had no animator or clip, so callers learn that the look could not be
        // shown.
        var playing = player.Playing;
        ModLog.Verbose($"BackwardWalkPlayer.StartOn: {mount.name} style {style} -> {look}, playing {playing} (clip {player.ClipName})");
        return playing;
    }

    /// <summary>Stops and removes the player from the mount.</summary>
    internal static bool StopOn(GameObject mount, string why)
    {
        var player = mount != null ? mount.GetComponent<BackwardWalkPlayer>() : null;
        if (player != null)
        {
            player.End(why);
            Destroy(player);
        }

        ModLog.Verbose($"BackwardWalkPlayer.StopOn: {(mount != null ? mount.name : "<none>")} - {why} (was playing {player != null})");
        // End has destroyed any graph, so Playing reads false and the result is true both with and
        // without a player.
        return player == null || !player.Playing;
    }

    private void Begin(BackStepLook look, AnimationClip handMade)
    {
        Look = look;
        // The pose is written on the animator the mount carries in its children.
        var animator = GetComponentInChildren<Animator>();
        // BackwardWalk plays the hand-made clip; any other look plays a walk clip picked from the
        // controller's clip names.
        var clip = look == BackStepLook.BackwardWalk ? handMade : WalkClipOf(animator);
        if (animator == null || clip == null)
        {
            ModLog.Warn($"BackwardWalkPlayer: nothing to play on {name} for {look} (animator {animator != null}, clips: {string.Join(", ", Names)})");
            return;
        }

        _graph = PlayableGraph.Create($"WelbeTec back step {name}");
        // In manual mode the graph neither advances time nor evaluates by itself: Update sets the
        // time and LateUpdate evaluates.
        _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        var output = AnimationPlayableOutput.Create(_graph, "WelbeTec back step", animator);
        _clip = AnimationClipPlayable.Create(_graph, clip);
        _clip.SetApplyFootIK(false);
        output.SetSourcePlayable(_clip);

        _length = clip.length;
        _rate = BackwardWalkRules.PlaybackRate(look, ModSettings.BackStepSpeedFactor.Value);
        // A positive rate means backwards, so the phase starts at the clip's end. For example, a
        // 1.2 s clip at rate 0.8 starts at 1.2 s, while a rate of 0 or below starts at 0.
        _phase = _rate > 0f ? _length : 0f;
        ClipName = clip.name;
        _graph.Play();

        ModLog.State($"back-step look of {name}", "none", look.ToString(),
            $"clip {clip.name} {_length:0.##} s, rate {_rate:0.##} (positive = backwards)");
    }

    private static AnimationClip? WalkClipOf(Animator animator)
    {
        // Without an animator or controller the list is empty, so Names is cleared and left empty.
        var clips = animator != null && animator.runtimeAnimatorController != null
            ? animator.runtimeAnimatorController.animationClips
            : new AnimationClip[0];
        Names.Clear();
        foreach (var candidate in clips)
        {
            // A null clip adds an empty name instead of being skipped, so each name keeps the
            // index of its clip.
            Names.Add(candidate != null ? candidate.name : string.Empty);
        }

        var index = BackwardWalkRules.PickWalkClip(Names);
        ModLog.Every("BackwardWalkPlayer.WalkClipOf", 10,
            $"BackwardWalkPlayer: walk clip {index} of {clips.Length}");
        // A negative index means no walk clip was picked, and Begin then logs a warning and builds
        // no graph.
        return index < 0 ? null : clips[index];
    }

    private void Update()
    {
        if (!_graph.IsValid())
        {
            return;
        }

        // The rules derive the next phase from frame time, clip length and rate. The result is
        // only set on the clip here; LateUpdate draws it.
        _phase = BackwardWalkRules.NextPhase(_phase, Time.deltaTime, _length, _rate);
        _clip.SetTime(_phase);
        ModLog.Every("BackwardWalkPlayer.Update", 2,
            $"BackwardWalkPlayer: {name} {Look} clip {ClipName} at {_phase:0.00}/{_length:0.00} s (rate {_rate:0.##})");
    }

    private void LateUpdate()
    {
        // The animator writes its pose after Update, so evaluating here makes the graph write
        // the pose last.
        if (_graph.IsValid())
        {
            _graph.Evaluate();
            ModLog.Every("BackwardWalkPlayer.LateUpdate", 2,
                $"BackwardWalkPlayer.LateUpdate: {name} drew {ClipName} at {_phase:0.00}/{_length:0.00} s after the game's animator ran " +
                "(a pose written in Update is replaced by the animator, so the clip would not show)");
        }
    }

    private void End(string why)
    {
        // The old look is logged only if a graph really existed, so a player that never started
        // reports none to none.
        var stopped = _graph.IsValid();
        if (stopped)
        {
            _graph.Destroy();
        }

        ModLog.State($"back-step look of {name}", stopped ? Look.ToString() : "none", "none", why);
    }

    private void OnDestroy()
    {
        // The graph goes away together with the mount.
        if (_graph.IsValid())
        {
            // After End the graph is already invalid, so this only acts when the component goes
            // without End, for example together with the mount.
            _graph.Destroy();
            ModLog.Verbose($"BackwardWalkPlayer.OnDestroy: {name} graph destroyed with the mount");
        }
    }
}
