/*
 * Stand-in for UnityEngine's object model (not the real engine): Object with Unity's "destroyed
 * equals null" rule, GameObject, Component, Behaviour, MonoBehaviour with coroutines, Transform,
 * and the Frames loop that a host steps by hand: each frame advances Time and calls the active
 * behaviours' Start, FixedUpdate, Update and LateUpdate, then their coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = string.Empty;

        public int GetInstanceID() => _id;

        internal bool Alive => !_destroyed;

        /// <summary>
        /// Destroys at once in this stub, unlike Unity, which defers Destroy to the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }

        public static void Destroy(Object obj, float delay)
        {
            if (delay <= 0f) { DestroyImmediate(obj); return; }
            float at = Time.time + delay;
            Frames.Later(() => Time.time >= at, () => DestroyImmediate(obj));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            // A Transform falls through and is only marked destroyed, unlike Unity, which refuses
            // to destroy a Transform and logs an error.
            if (obj is Component c && !(obj is Transform)) { c.gameObject.RemoveComponent(c); return; }
            if (obj is GameObject go) { go.DestroyTree(); return; }
            obj._destroyed = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = CopyOf(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Awaken();
            // For a component, gives the copy's first component of that type. Unity gives the copy
            // of that very component, and the two differ when the object holds several of the
            // type.
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            return Instantiate(original, source.transform.position, source.transform.rotation);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        private static GameObject CopyOf(Object original)
        {
            GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
            return source.Clone(null);
        }

        internal void MarkDestroyed() { _destroyed = true; }
        internal void ResetIdentity() { _id = _nextId++; _destroyed = false; }

        private static int _nextId = 1;
        private int _id = _nextId++;
        private bool _destroyed;
    }

    public class GameObject : Object
    {
        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            // The Transform is kept out of the component list, so GetComponent<Transform>() finds
            // nothing here, unlike Unity, where Transform is a component.
            transform = new Transform { Owner = this };
            Scene.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>A prefab: kept out of the scene and not awake until instantiated.</summary>
        internal static GameObject Prefab(string name, Transform parent = null)
        {
            var g = new GameObject(name) { _awake = false };
            Scene.Remove(g);
            if (parent != null) g.transform.SetParent(parent, false);
            return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Owner = this;
            c.name = name;
            _components.Add(c);
            // Awake is sent even on an inactive object, and OnEnable never is. Unity delays Awake
            // until the object is active and then calls OnEnable.
            if (_awake) Behaviour.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return _components.OfType<T>().Concat(transform.Children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Matches whole names only, unlike Unity, which treats a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Scene.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>Every live object; the frame loop walks it.</summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        internal IEnumerable<Component> Components => _components;

        internal void Awaken()
        {
            _awake = true;
            foreach (Component c in _components.ToList()) Behaviour.Send(c, "Awake");
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Awaken();
        }

        internal GameObject Clone(Transform parent)
        {
            // A root name that already ends in (Clone) gets no second suffix here, unlike Unity,
            // which appends it again.
            var copy = new GameObject(name.EndsWith("(Clone)") || parent != null ? name : name + "(Clone)") { layer = layer, tag = tag, activeSelf = activeSelf };
            copy._awake = false;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in _components)
            {
                Component clone = c.CloneComponent();
                clone.Owner = copy;
                copy._components.Add(clone);
            }
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal void RemoveComponent(Component c)
        {
            if (!_components.Remove(c)) return;
            Behaviour.Send(c, "OnDestroy");
            c.MarkDestroyed();
        }

        internal void DestroyTree()
        {
            if (!Alive) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyTree();
            foreach (Component c in _components.ToList()) RemoveComponent(c);
            transform.SetParent(null);
            Scene.Remove(this);
            transform.MarkDestroyed();
            MarkDestroyed();
        }

        private readonly List<Component> _components = new List<Component>();
        private bool _awake = true;
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public string tag => Owner.tag;

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public Component GetComponent(Type type) => Owner.GetComponent(type);
        public T GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => Owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();

        /// <summary>A prefab's component is copied field by field onto its instance, as Unity serializes it.</summary>
        internal virtual Component CloneComponent()
        {
            var copy = (Component)MemberwiseClone();
            copy.ResetIdentity();
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;

        /// <summary>Calls a Unity message (Awake, Start, Update ...) by name if the type has it.</summary>
        internal static void Send(Component c, string message)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // As in Unity, an exception in one message is logged and the frame goes on.
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { Debug.LogError(c.GetType().Name + "." + message + ": " + e.InnerException); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            Frames.Coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
        public void StopAllCoroutines() { foreach (Coroutine co in Frames.Coroutines.Where(c => c.Host == this)) co.Done = true; }

        public void Invoke(string methodName, float time)
        {
            float at = Time.time + time;
            Frames.Later(() => Time.time >= at, () => Send(this, methodName));
        }

        internal bool Started;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) { Seconds = seconds; }
        internal float Seconds;
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal Coroutine(MonoBehaviour host, IEnumerator routine) { Host = host; _stack.Push(routine); }

        internal readonly MonoBehaviour Host;
        internal bool Done;

        /// <summary>Runs the routine to its next yield, unless what it waits on is not over yet.</summary>
        internal void Step()
        {
            while (!Done)
            {
                // Only a destroyed host ends the coroutine, so one on a deactivated object keeps
                // running here; Unity stops it.
                if (Host == null) { Done = true; return; }
                if (_waitUntil > Time.time || (_waitFor != null && !_waitFor.Done)) return;
                _waitFor = null;
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    if (_stack.Count == 0) Done = true;
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested) { _stack.Push(nested); continue; }
                // WaitForFixedUpdate, WaitForEndOfFrame and null all resume in the next frame's
                // coroutine pass here. Unity resumes the first two after the physics step or at
                // the end of the current frame.
                if (yielded is WaitForSeconds wait) _waitUntil = Time.time + wait.Seconds;
                else if (yielded is Coroutine other) _waitFor = other;
                return;
            }
        }

        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _waitUntil;
        private Coroutine _waitFor;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        /// <summary>
        /// Scales by this transform's own localScale only, leaving out any ancestor's scale, unlike
        /// Unity, which uses the full local-to-world matrix.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) { Vector3 l = Quaternion.Inverse(rotation) * (p - position); return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            // Keeps only position and rotation and leaves localScale as is, unlike Unity, which
            // also adjusts it to keep the world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }
        public void LookAt(Vector3 worldPosition) { rotation = Quaternion.LookRotation(worldPosition - position); }
        public void LookAt(Transform target) { LookAt(target.position); }
        /// <summary>
        /// Turns about a world-space axis, unlike Unity, whose Rotate(axis, angle) defaults to the
        /// object's local space.
        /// </summary>
        public void Rotate(Vector3 axis, float angle) { rotation = Quaternion.AngleAxis(angle, axis) * rotation; }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        private Transform _parent;
    }

    /// <summary>
    /// The host's frame loop. Unity runs it by itself; a host of this stand-in calls Step or Run.
    /// </summary>
    public static class Frames
    {
        public const float FrameTime = 0.02f;

        /// <summary>Runs one frame: Start for new behaviours, FixedUpdate, Update, LateUpdate, coroutines.</summary>
        public static void Step()
        {
            Time.Advance(FrameTime);
            Input.NextFrame();
            List<Behaviour> live = GameObject.Scene.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<Behaviour>().ToList();
            foreach (MonoBehaviour b in live.OfType<MonoBehaviour>().Where(b => !b.Started && b.enabled && b.Alive)) { b.Started = true; Behaviour.Send(b, "Start"); }
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (Behaviour b in live) if (b.enabled && b.Alive) Behaviour.Send(b, message);
            }
            foreach (Coroutine co in Coroutines.ToList()) co.Step();
            Coroutines.RemoveAll(c => c.Done);
            foreach (var pending in Pending.ToList())
            {
                if (!pending.Key()) continue;
                Pending.Remove(pending);
                pending.Value();
            }
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }

        public static void RunSeconds(float seconds) { Run(Mathf.CeilToInt(seconds / FrameTime)); }

        /// <summary>Destroys every object and resets the clock, as between two game sessions.</summary>
        public static void Reset()
        {
            foreach (GameObject g in GameObject.Scene.ToList()) Object.DestroyImmediate(g);
            Coroutines.Clear();
            Pending.Clear();
            Time.Reset();
            Input.Reset();
        }

        internal static void Later(Func<bool> due, Action action) { Pending.Add(new KeyValuePair<Func<bool>, Action>(due, action)); }

        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Func<bool>, Action>> Pending = new List<KeyValuePair<Func<bool>, Action>>();
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; } = Frames.FrameTime;
        public static float fixedDeltaTime { get; set; } = Frames.FrameTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            frameCount++;
        }

        internal static void Reset() { time = 0f; unscaledTime = 0f; frameCount = 0; }
    }
}
