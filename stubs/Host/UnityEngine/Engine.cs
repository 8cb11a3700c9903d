/*
 * Stand-in for the rest of UnityEngine that the mod touches (not the real engine): Input with
 * key states a host presses and releases, KeyCode, Physics, Rigidbody, Collider, Renderer,
 * Animator, Camera, AnimationClip, AssetBundle, Debug and Application. No physics or rendering:
 * these hold plain state.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4,
    }

    /// <summary>Key states: a host presses and releases keys; down/up last one frame.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition { get; set; }

        /// <summary>The host presses or releases a key; the next frame sees it go down or up.</summary>
        public static void Press(KeyCode key) { if (Held.Add(key)) _pressed.Add(key); }
        public static void Release(KeyCode key) { if (Held.Remove(key)) _released.Add(key); }

        internal static void NextFrame()
        {
            Down = _pressed;
            Up = _released;
            _pressed = new HashSet<KeyCode>();
            _released = new HashSet<KeyCode>();
        }

        internal static void Reset() { Held.Clear(); Down.Clear(); Up.Clear(); _pressed.Clear(); _released.Clear(); }

        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> Up = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _released = new HashSet<KeyCode>();
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -20f, 0f);
        /// <summary>
        /// Does nothing in this stub, unlike Unity, whose SyncTransforms pushes pending Transform
        /// changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }

    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112 }

    public class Rigidbody : Component
    {
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get { return linearVelocity; } set { linearVelocity = value; } }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public RigidbodyConstraints constraints { get; set; }

        public void MovePosition(Vector3 p) { position = p; }
        public void MoveRotation(Quaternion r) { rotation = r; }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // Changes linearVelocity at once. Unity applies Force and Acceleration in the next
            // physics step, and its Acceleration ignores mass; this stub divides it by mass as for
            // Force.
            linearVelocity += mode == ForceMode.VelocityChange ? force : force / mass * (mode == ForceMode.Impulse ? 1f : Time.fixedDeltaTime);
        }
    }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>The collider's box in its object's local space; bounds is it placed in the world.</summary>
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class BoxCollider : Collider { }
    public class CapsuleCollider : Collider { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new Bounds(transform.position, Vector3.Scale(size, transform.lossyScale));
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Gives the first Camera on an active object, with no check of tag or enabled, unlike
        /// Unity, which gives the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public void CopyFrom(Camera other) { depth = other.depth; fieldOfView = other.fieldOfView; }
    }

    public class Motion : Object { }

    /// <summary>A clip: its name and length only. The hand-made clips would come from an asset bundle.</summary>
    public class AnimationClip : Motion
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 30f;
        public bool isLooping { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    /// <summary>Holds the parameters the game sets; plays nothing.</summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }

        /// <summary>
        /// Uses string.GetHashCode, so ids differ from Unity's and, on .NET Core, change between
        /// processes; Unity's id for a name is fixed.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();

        public void SetFloat(int id, float value) { _values[id] = value; }
        public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }
        public float GetFloat(int id) => _values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetBool(int id, bool value) { _values[id] = value; }
        public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
        public bool GetBool(int id) => _values.TryGetValue(id, out object v) && v is bool b && b;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetTrigger(int id) { _values[id] = true; }
        public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
        public void SetInteger(int id, int value) { _values[id] = value; }
        public int GetInteger(int id) => _values.TryGetValue(id, out object v) && v is int i ? i : 0;

        internal override Component CloneComponent()
        {
            var copy = (Animator)base.CloneComponent();
            copy._values = new Dictionary<int, object>(_values);
            return copy;
        }

        private Dictionary<int, object> _values = new Dictionary<int, object>();
    }

    /// <summary>No bundle format is read here: a file that is there opens as a bundle with no assets.</summary>
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        /// <summary>
        /// Always null in this stub, unlike Unity, which returns the named asset of type T if the
        /// bundle holds one.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => null;
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public static class Application
    {
        public static bool isPlaying => true;
        /// <summary>
        /// The current working directory in this stub, unlike Unity, which gives a per-application
        /// data folder.
        /// </summary>
        public static string persistentDataPath => Directory.GetCurrentDirectory();
    }
}
