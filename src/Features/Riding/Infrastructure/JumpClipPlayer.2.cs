/*
 * Overrides a mount's pose with its bundled jump clip for one jump. StartOn needs both the clip
 * and a child animator, stops any backwards walk so only this graph writes the pose, and reuses or
 * adds the component before Begin rebuilds the graph at time 0. Update asks the jump rules for the
 * next clip time from ground contact, the left-ground latch and the elapsed time, and ends and
 * removes the component when that time is negative. LateUpdate evaluates the graph and, at most
 * every half second, checks at the end of the frame that the evaluated pose was kept.
 */
using System.Collections;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure;

/// <summary>
/// Plays a mount's jump clip from the start through the mount's own playable graph. The graph is
/// advanced in manual time and evaluated after the animator in every LateUpdate.
/// </summary>
internal sealed class JumpClipPlayer : MonoBehaviour
{
    /// <summary>
    /// ZDO key of the synced ground flag, computed once from the hashed name; OnGround reads it on
    /// clients that do not own the mount.
    /// </summary>
    private static readonly int OnGroundZdoKey = 438569 + ZSyncAnimation.GetHash("onGround");

    /// <summary>
    /// Shared by all mounts, it holds the summary of the last jump that ended on any of them.
    /// </summary>
    internal static string LastReport { get; set; } = "none";

    private PlayableGraph _graph;
    private AnimationClipPlayable _clip;
    private Animator? _animator;
    private Character? _character;
    private ZNetView? _view;
    private float _time;
    /// <summary>
    /// Seconds since Begin; passed to the rules and kept for the report.
    /// </summary>
    private float _elapsed;
    private bool _leftGround;
    /// <summary>
    /// Seconds during which the clip time stayed at 1.1666666 on consecutive frames; used only in
    /// the report.
    /// </summary>
    private float _held;
    private float _poseAfterEvaluate;
    /// <summary>
    /// Unscaled time after which the next end-of-frame pose check may start.
    /// </summary>
    private float _nextPoseCheck;

    /// <summary>Starts the jump clip on a mount whose jump clip is in the bundle.</summary>
    internal static bool StartOn(GameObject mount)
    {
        var clip = mount != null ? HandMadeClips.JumpFor(mount.name) : null;
        var animator = mount != null ? mount.GetComponentInChildren<Animator>() : null;
        if (clip == null || animator == null)
        {
            ModLog.Verbose($"JumpClipPlayer.StartOn: {(mount != null ? mount.name : "<none>")} keeps the game's pose (clip {clip != null}, animator {animator != null})");
            // This branch runs only when the clip or the animator is missing, so the result here
            // is always false.
            return clip != null && animator != null;
        }

        // Both players would write to the same animator, so the backwards walk is removed before
        // the jump starts.
        BackwardWalkPlayer.StopOn(mount, "jump");

        // A jump that arrives while another plays reuses the component and restarts from the
        // beginning.
        var player = mount.GetComponent<JumpClipPlayer>() ?? mount.AddComponent<JumpClipPlayer>();
        player.Begin(animator, clip);
        var playing = player._graph.IsValid() && player._graph.IsPlaying();
        ModLog.Verbose($"JumpClipPlayer.StartOn: {mount!.name} clip {clip.name} {clip.length:0.00} s -> playing {playing}");
        return playing;
    }

    private void Begin(Animator animator, AnimationClip clip)
    {
        // Frees the graph of an earlier jump so it is not left behind when the new one is created.
        if (_graph.IsValid())
        {
            _graph.Destroy();
        }

        _animator = animator;
        _character = GetComponent<Character>();
        _view = GetComponent<ZNetView>();

        _graph = PlayableGraph.Create($"WelbeTec jump {name}");
        _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
        var output = AnimationPlayableOutput.Create(_graph, "WelbeTec jump", animator);
        _clip = AnimationClipPlayable.Create(_graph, clip);
        _clip.SetApplyFootIK(false);
        output.SetSourcePlayable(_clip);

        _time = 0f;
        _elapsed = 0f;
        _held = 0f;
        _leftGround = false;
        _graph.Play();

        ModLog.State($"jump look of {name}", "none", clip.name, "jump pressed");
    }

    private void Update()
    {
        if (!_graph.IsValid())
        {
            if (ModLog.IsDue("JumpClipPlayer.noGraph", 5))
            {
                ModLog.Verbose($"JumpClipPlayer: {name} has no graph (ended)");
            }

            return;
        }

        var onGround = OnGround();
        // Latches: once the mount is off the ground at or past 0.26666668 s of clip time, it
        // counts as having left, even after landing.
        _leftGround = _leftGround || (!onGround && _time >= 0.26666668f);

        _elapsed += Time.deltaTime;
        var time = JumpClipRules.NextTime(_time, Time.deltaTime, onGround, _leftGround, _elapsed);
        // Counts time only when both the new and the previous time equal 1.1666666, that is, when
        // the clip stayed there across frames.
        if (Mathf.Approximately(time, 1.1666666f) && Mathf.Approximately(_time, 1.1666666f))
        {
            _held += Time.deltaTime;
        }

        // A negative time from the rules ends the jump. End runs before Destroy, so OnDestroy
        // finds no graph left.
        if (time < 0f)
        {
            End("clip over");
            Destroy(this);
            ModLog.Verbose($"JumpClipPlayer: {name} finished - {LastReport}");
            return;
        }

        _time = time;
        _clip.SetTime(_time);
        ModLog.Every("JumpClipPlayer.Update", 0.5,
            $"JumpClipPlayer: {name} at {_time:0.00}/{1.7333333f:0.00} s, " +
            $"on ground {onGround}, left ground {_leftGround}, held {_held:0.00} s");
    }

    private void LateUpdate()
    {
        // The animator writes its pose after Update, so evaluating here makes the jump graph
        // write the pose last.
        if (_graph.IsValid() && _animator != null)
        {
            _graph.Evaluate();
            ModLog.Every("JumpClipPlayer.LateUpdate", 0.5,
                $"JumpClipPlayer.LateUpdate: {name} drew the jump clip at {_time:0.00}/{1.7333333f:0.00} s after " +
                "the game's animator ran (a pose written in Update is replaced by the animator)");
            // Taken right after evaluation, to be compared with the pose at the end of the frame.
            _poseAfterEvaluate = PoseSum();
            if (Time.unscaledTime >= _nextPoseCheck)
            {
                // Limits the check to one coroutine per half second of real time, whatever the
                // time scale.
                _nextPoseCheck = Time.unscaledTime + 0.5f;
                StartCoroutine(CheckPoseAtEndOfFrame());
            }
        }
        else
        {
            ModLog.Every("JumpClipPlayer.LateUpdate.idle", 5,
                $"JumpClipPlayer.LateUpdate: {name} drew nothing - graph valid {_graph.IsValid()}, animator {(_animator != null ? "present" : "missing")} " +
                "(no jump clip is playing, the game's own pose stays)");
        }
    }

    /// <summary>
    /// At the end of the frame, measures the mount's pose again. If it is the same as the pose the graph
    /// evaluated, the clip's pose is the one that is drawn.
    /// </summary>
    private IEnumerator CheckPoseAtEndOfFrame()
    {
        yield return new WaitForEndOfFrame();
        // The jump may have ended during the frame, and then there is nothing to compare.
        if (!_graph.IsValid() || _animator == null)
        {
            yield break;
        }

        var afterFrame = PoseSum();
        // Equal within 0.0001 means nothing wrote the bones after this graph's evaluation.
        var drawn = Mathf.Abs(afterFrame - _poseAfterEvaluate) < 0.0001f;
        ModLog.Info($"JumpClipPlayer.Pose: {name} at {_time:0.00} s pose after our graph {_poseAfterEvaluate:0.0000}, " +
            $"end of frame {afterFrame:0.0000} -> {(drawn ? "our clip is drawn" : "something changed the pose after us")} " +
            $"(controller {(_animator.runtimeAnimatorController != null ? _animator.runtimeAnimatorController.name : "none")}, enabled {_animator.enabled})");
    }

    /// <summary>Sum of every bone's rotation in the mount - enough to tell one pose from another.</summary>
    private float PoseSum()
    {
        var sum = 0f;
        var bones = 0;
        // GetComponentsInChildren includes the animator's own transform, and the w part of each
        // rotation is left out.
        foreach (var bone in _animator!.GetComponentsInChildren<Transform>())
        {
            var rotation = bone.localRotation;
            sum += rotation.x + rotation.y + rotation.z;
            bones++;
        }

        ModLog.Every("JumpClipPlayer.PoseSum", 2,
            $"JumpClipPlayer.PoseSum: {name} {bones} bone(s), rotation sum {sum:0.0000} " +
            "(compared before and after the end of the frame to see whether something replaced our pose; 0 bones means that check can tell nothing)");
        return sum;
    }

    /// <summary>The owner asks the character. Other clients read the synced onGround value from the ZDO.</summary>
    private bool OnGround()
    {
        var owns = _view != null && _view.IsValid() && _view.IsOwner();
        var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
        // The owner reads the character directly; other clients read the ZDO int. There a missing
        // key reads 1 and a missing ZDO also counts as on the ground, so the mount is assumed
        // grounded when nothing is known.
        var onGround = owns && _character != null
            ? _character.IsOnGround()
            : zdo == null || zdo.GetInt(OnGroundZdoKey, 1) == 1;
        if (ModLog.IsDue("JumpClipPlayer.OnGround", 1))
        {
            ModLog.Verbose($"JumpClipPlayer.OnGround: {name} owner {owns} -> {onGround}");
        }

        return onGround;
    }

    private void End(string why)
    {
        // Built before the graph is destroyed, because the clip name can only be read from a valid
        // playable.
        LastReport = $"{(_clip.IsValid() ? _clip.GetAnimationClip().name : "?")}: left the ground {_leftGround}, held {_held:0.00} s, {_elapsed:0.00} s, ended ({why})";
        if (_graph.IsValid())
        {
            _graph.Destroy();
        }

        ModLog.State($"jump look of {name}", "jump clip", "none", LastReport);
    }

    private void OnDestroy()
    {
        // Only acts when the component is removed without End, since End has already destroyed the
        // graph.
        if (_graph.IsValid())
        {
            _graph.Destroy();
            ModLog.Verbose($"JumpClipPlayer.OnDestroy: {name} graph destroyed with the mount");
        }
    }
}
