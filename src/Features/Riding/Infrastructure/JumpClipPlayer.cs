/*
 * Plays a hand-made jump clip on a mount through its own PlayableGraph, which runs beside the
 * mount's animator and is timed by hand. StartOn is the entry point: it finds the clip and the
 * animator, stops the backward-walk player, then adds or reuses this component and calls Begin,
 * which builds the graph and resets the per-jump state. Each Update reads whether the mount is on
 * the ground and asks JumpClipRules for the next clip time. It then either moves the clip to that
 * time or ends the jump and removes the component. LateUpdate evaluates the graph after the
 * animator, and a coroutine checks at the end of the frame whether that pose survived.
 */
using KydlCore.Common;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using WelbeTec.Core;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    // Jump pose. The mount's own animator is not driven: a graph is run beside it and evaluated at
    // LateUpdate, after the animator has done, so its output lies over the game's pose.
    internal sealed class JumpClipPlayer : MonoBehaviour
    {
        private UnityEngine.Animator _animator;
        private Character _character;
        private AnimationClipPlayable _clip;
        /// <summary>
        /// Seconds of frame time since Begin, passed to JumpClipRules; it grows every frame,
        /// whatever the clip time does.
        /// </summary>
        private float _elapsed;
        private PlayableGraph _graph;
        /// <summary>
        /// Seconds during which the clip time was at HeldPoseSeconds and stayed there; it is only
        /// reported in logs and LastReport.
        /// </summary>
        private float _held;
        /// <summary>
        /// Latches true once the mount is seen off the ground at or past TakeoffSeconds in the
        /// clip; only Begin clears it.
        /// </summary>
        private bool _leftGround;
        /// <summary>
        /// Bone rotation sum taken right after LateUpdate's evaluation, later compared by
        /// CheckPoseAtEndOfFrame.
        /// </summary>
        private float _poseAfterEvaluate;
        /// <summary>
        /// Unscaled time before which no new end-of-frame check starts, so at most one starts per
        /// PoseCheckSeconds.
        /// </summary>
        private float _nextPoseCheck;
        /// <summary>
        /// Current clip position in seconds, pushed to the clip playable each Update.
        /// </summary>
        private float _time;
        /// <summary>
        /// Static, so it holds the summary of whichever mount's jump ended last; End writes it.
        /// </summary>
        internal static string LastReport { get; set; } = "none";
        private ZNetView _view;
        private const float PoseCheckSeconds = 0.5f;
        private const float ClipSeconds = 1.7333333f;
        private const float TakeoffSeconds = 0.26666668f;
        private const float HeldPoseSeconds = 1.1666666f;

        /// <summary>
        /// ZDO key that OnGround reads on clients that do not own the mount: the game's hash of
        /// "onGround" plus a fixed offset.
        /// </summary>
        private static readonly int OnGroundZdoKey = ZSyncAnimation.GetHash("onGround") + 438569;

        private void Update()
        {
            if (!_graph.IsValid())
            {
                if (ModLog.IsDue("JumpClipPlayer.noGraph", 5.0))
                {
                    ModLog.Verbose("JumpClipPlayer: " + name + " has no graph (ended)");
                }
                return;
            }

            var onGround = OnGround();
            // Being off the ground counts only from TakeoffSeconds on. Example: off the ground at
            // clip time 0.1 leaves the latch false, at 0.3 it sets it, and |= keeps it set
            // afterwards.
            _leftGround |= !onGround && _time >= TakeoffSeconds;
            _elapsed += Time.deltaTime;

            // A negative result means the jump is over; otherwise it is the clip time to show this
            // frame.
            var nextTime = JumpClipRules.NextTime(_time, Time.deltaTime, onGround, _leftGround, _elapsed);
            // Both the old and new times must sit at the held pose, so the frame that first
            // reaches it adds nothing.
            if (Mathf.Approximately(nextTime, HeldPoseSeconds) && Mathf.Approximately(_time, HeldPoseSeconds))
            {
                _held += Time.deltaTime;
            }
            if (nextTime < 0.0f)
            {
                // End destroys the graph and writes LastReport first, so OnDestroy later finds no
                // valid graph to destroy again.
                End("clip over");
                Destroy(this);
                ModLog.Verbose("JumpClipPlayer: " + name + " finished - " + LastReport);
                return;
            }

            // The graph is in Manual time mode, so the position is set here and only drawn when
            // LateUpdate calls Evaluate.
            _time = nextTime;
            _clip.SetTime(_time);
            ModLog.Every("JumpClipPlayer.Update", PoseCheckSeconds,
                $"JumpClipPlayer: {name} at {_time:0.00}/{ClipSeconds:0.00} s, on ground {onGround}, left " +
                $"ground {_leftGround}, held {_held:0.00} s");
        }

        private void LateUpdate()
        {
            // Before Begin or after End there is no graph, and the game's pose is left as it is.
            if (!_graph.IsValid() || _animator == null)
            {
                ModLog.Every("JumpClipPlayer.LateUpdate.idle", 5.0,
                    $"JumpClipPlayer.LateUpdate: {name} drew nothing - graph valid {_graph.IsValid()}, " +
                    "animator " + (_animator != null ? "present" : "missing") + " (no jump clip is playing, the game's own pose stays)");
                return;
            }

            _graph.Evaluate();
            // What follows checks that our own pose is the one that stays at the end of the frame.
            ModLog.Every("JumpClipPlayer.LateUpdate", PoseCheckSeconds,
                $"JumpClipPlayer.LateUpdate: {name} drew the jump clip at {_time:0.00}/" +
                $"{ClipSeconds:0.00} s after the game's animator ran (a pose written in Update is replaced by the animator)");
            // The sum is taken every frame, but the end-of-frame comparison starts only when the
            // check interval has passed.
            _poseAfterEvaluate = PoseSum();
            if (Time.unscaledTime >= _nextPoseCheck)
            {
                _nextPoseCheck = Time.unscaledTime + PoseCheckSeconds;
                StartCoroutine(CheckPoseAtEndOfFrame());
            }
        }

        private void OnDestroy()
        {
            // Covers a component removed while a jump is still running; after End the graph is
            // already invalid.
            if (_graph.IsValid())
            {
                _graph.Destroy();
                ModLog.Verbose("JumpClipPlayer.OnDestroy: " + name + " graph destroyed with the mount");
            }
        }

        internal static bool StartOn(GameObject mount)
        {
            // Without a mount, both lookups are skipped and the call returns false.
            var clip = mount != null ? HandMadeClips.JumpFor(mount.name) : null;
            var animator = mount != null ? mount.GetComponentInChildren<UnityEngine.Animator>() : null;
            // A jump without its clip or without an animator keeps the game's pose.
            if (clip == null || animator == null)
            {
                ModLog.Verbose("JumpClipPlayer.StartOn: " + (mount != null ? mount.name : "<none>") + " keeps the game's pose " +
                               $"(clip {clip != null}, animator {animator != null})");
                // At least one of the two is missing here, so this returns false.
                return clip != null && animator != null;
            }

            // The backward walk is stopped while the jump is up: it would otherwise write its own clip
            // over this one.
            BackwardWalkPlayer.StopOn(mount, "jump");
            // An existing player is reused, so a second jump restarts the clip on the same
            // component instead of adding another.
            var player = mount.GetComponent<JumpClipPlayer>() ?? mount.AddComponent<JumpClipPlayer>();
            player.Begin(animator, clip);
            // Reported as playing only if Begin left a valid graph that is playing.
            var playing = player._graph.IsValid() && player._graph.IsPlaying();
            ModLog.Verbose($"JumpClipPlayer.StartOn: {mount.name} clip {clip.name} {clip.length:0.00} s -> playing {playing}");
            return playing;
        }

        private void Begin(UnityEngine.Animator animator, AnimationClip clip)
        {
            // A jump already under way is dropped by destroying its graph, with no End report
            // written for it.
            if (_graph.IsValid())
            {
                _graph.Destroy();
            }

            _animator = animator;
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _graph = PlayableGraph.Create("WelbeTec jump " + name);
            // In Manual mode the graph never advances by itself: Update sets the time and
            // LateUpdate evaluates.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            var output = AnimationPlayableOutput.Create(_graph, "WelbeTec jump", animator);
            _clip = AnimationClipPlayable.Create(_graph, clip);
            _clip.SetApplyFootIK(false);
            output.SetSourcePlayable(_clip);
            // Per-jump state is reset here, so a reused component starts the clip at 0 with the
            // ground latch cleared.
            _time = 0.0f;
            _elapsed = 0.0f;
            _held = 0.0f;
            _leftGround = false;
            _graph.Play();
            ModLog.State("jump look of " + name, "none", clip.name, "jump pressed");
        }

        // Read at the end of the frame: a pose that is not ours any more by then was replaced after us.
        private System.Collections.IEnumerator CheckPoseAtEndOfFrame()
        {
            // Resumes after LateUpdate and rendering, so anything that writes bones in between
            // changes the sum.
            yield return new WaitForEndOfFrame();
            if (!_graph.IsValid() || _animator == null)
            {
                yield break;
            }

            var later = PoseSum();
            // A difference under 0.0001 counts as the same pose. Example: 3.2145 after the graph
            // and 3.2145 at the end of the frame gives "our clip is drawn".
            var verdict = Mathf.Abs(later - _poseAfterEvaluate) < 0.0001f
                ? "our clip is drawn"
                : "something changed the pose after us";
            var controller = _animator.runtimeAnimatorController != null ? _animator.runtimeAnimatorController.name : "none";
            ModLog.Info($"JumpClipPlayer.Pose: {name} at {_time:0.00} s pose after our graph {_poseAfterEvaluate:0.0000}, " +
                        $"end of frame {later:0.0000} -> {verdict} (controller {controller}, enabled {_animator.enabled})");
        }

        // Sum of every bone's rotation, enough to tell "same pose" from "another one".
        private float PoseSum()
        {
            // Adds the x, y and z of each local rotation quaternion and leaves w out, so the sum
            // shows that the pose changed but does not identify a pose.
            var sum = 0.0f;
            var bones = 0;
            foreach (var bone in _animator.GetComponentsInChildren<Transform>())
            {
                var r = bone.localRotation;
                sum += r.x + r.y + r.z;
                bones++;
            }
            ModLog.Every("JumpClipPlayer.PoseSum", 2.0,
                $"JumpClipPlayer.PoseSum: {name} {bones} bone(s), rotation sum {sum:0.0000} (compared before and after " +
                "the end of the frame to see whether something replaced our pose; 0 bones means that check can tell nothing)");
            return sum;
        }

        private bool OnGround()
        {
            // The owner reads the live character. Other clients read the ZDO, where a missing
            // view, a missing ZDO or a missing key (default 1) counts as on the ground.
            var isOwner = _view != null && _view.IsValid() && _view.IsOwner();
            var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            var onGround = isOwner && _character != null
                ? _character.IsOnGround()
                : zdo == null || zdo.GetInt(OnGroundZdoKey, 1) == 1;
            if (ModLog.IsDue("JumpClipPlayer.OnGround", 1.0))
            {
                ModLog.Verbose($"JumpClipPlayer.OnGround: {name} owner {isOwner} -> {onGround}");
            }
            return onGround;
        }

        private void End(string why)
        {
            // The clip's name is read before the graph is destroyed, because the clip playable
            // belongs to that graph.
            LastReport = (_clip.IsValid() ? _clip.GetAnimationClip().name : "?") + $": left the ground {_leftGround}, " +
                         $"held {_held:0.00} s, {_elapsed:0.00} s, ended ({why})";
            if (_graph.IsValid())
            {
                _graph.Destroy();
            }
            ModLog.State("jump look of " + name, "jump clip", "none", LastReport);
        }
    }
}
