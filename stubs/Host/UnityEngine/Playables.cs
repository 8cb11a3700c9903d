/*
 * Stand-in for UnityEngine.Playables and UnityEngine.Animations (not the real engine): a graph
 * that knows whether it is valid and playing, a clip playable that keeps its time, and an output
 * bound to an animator. Nothing is rendered or blended.
 */
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Graphs keep only a name, playing flag, update mode and evaluation count in a static table by
    /// id.
    /// </summary>
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public struct PlayableGraph
    {
        public static PlayableGraph Create(string name)
        {
            var graph = new PlayableGraph { _id = ++_next };
            Live[graph._id] = new State { Name = name };
            return graph;
        }

        public bool IsValid() => _id != 0 && Live.ContainsKey(_id);
        public bool IsPlaying() => IsValid() && Live[_id].Playing;
        public void Play() { if (IsValid()) Live[_id].Playing = true; }
        public void Stop() { if (IsValid()) Live[_id].Playing = false; }
        public void Destroy() { Live.Remove(_id); }
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { if (IsValid()) Live[_id].Mode = mode; }
        public void Evaluate() { if (IsValid()) Live[_id].Evaluations++; }
        /// <summary>
        /// The stub ignores deltaTime, unlike Unity, which advances the graph's time by it.
        /// </summary>
        public void Evaluate(float deltaTime) { Evaluate(); }
        public string GetEditorName() => IsValid() ? Live[_id].Name : null;

        private sealed class State
        {
            public string Name;
            public bool Playing;
            public DirectorUpdateMode Mode = DirectorUpdateMode.GameTime;
            public int Evaluations;
        }

        private static readonly Dictionary<int, State> Live = new Dictionary<int, State>();
        private static int _next;
        private int _id;
    }

    public interface IPlayable { }

    public struct PlayableOutput { }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            return new AnimationClipPlayable { _clip = clip, _time = new double[1] };
        }

        public AnimationClip GetAnimationClip() => _clip;
        public void SetTime(double time) { if (_time != null) _time[0] = time; }
        public double GetTime() => _time != null ? _time[0] : 0d;
        public void SetApplyFootIK(bool value) { }
        public void SetSpeed(double value) { }
        public void SetDuration(double value) { }
        /// <summary>
        /// The playable stays valid after its graph is destroyed, unlike Unity.
        /// </summary>
        public bool IsValid() => _time != null;

        private AnimationClip _clip;
        private double[] _time;
    }

    public struct AnimationPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            return new AnimationPlayableOutput { _target = target };
        }

        public Animator GetTarget() => _target;
        /// <summary>
        /// The stub connects nothing, unlike Unity.
        /// </summary>
        public void SetSourcePlayable<T>(T playable) where T : struct, IPlayable { }
        public void SetWeight(float weight) { }

        private Animator _target;
    }
}
