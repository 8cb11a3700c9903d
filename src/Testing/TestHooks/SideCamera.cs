/*
 * Shows a target from a second camera at its side. Show finds or creates one named holder, gives
 * it a Camera copied from the main camera and drawn after it, and a SideCamera that stores the
 * target and distance. Each LateUpdate then places the camera to the target's right and aims it at
 * a point above the target. Hide destroys the holder by name.
 */
using UnityEngine;
using KydlCore.Common;

namespace WelbeTec.Testing.TestHooks
{
    /// <summary>
    /// A free-standing camera beside whatever the test is showing, so a mount can be
    /// seen from the side while the game's own camera stays with the player. Test-only.
    /// Its position is logged so the geometry can be checked.
    /// </summary>
    internal sealed class SideCamera : MonoBehaviour
    {
        private const float LookHeight = 1.2f;
        private const float CameraRise = 0.8f;

        internal const string ObjectName = "WelbeTec_sideCam";

        private float _metres;
        private Transform _target;

        private void LateUpdate()
        {
            if (_target != null)
            {
                Vector3 look = _target.position + (Vector3.up * LookHeight);
                // A target at the origin facing +z, with metres 9, gives a look point of (0,1.2,0)
                // and a camera at (9,2.0,0).
                transform.position = look + (_target.right * _metres) + (Vector3.up * CameraRise);
                transform.LookAt(look);
                ModLog.Every("SideCamera.LateUpdate", 2.0,
                    $"SideCamera: at {transform.position} looking at {_target.name}");
            }
        }

        /// <summary>
        /// Puts a second camera beside <paramref name="target"/>, copying the settings of the
        /// game's main camera and drawing above it.
        /// </summary>
        internal static SideCamera Show(Transform target, float metres)
        {
            Camera main = Camera.main;
            // Looking the name up first means repeated Show calls reuse one holder and one camera.
            GameObject holder = GameObject.Find(ObjectName) ?? new GameObject(ObjectName);
            Camera cam = holder.GetComponent<Camera>() ?? holder.AddComponent<Camera>();
            if (main != null)
            {
                cam.CopyFrom(main);
                // A depth one above the main camera's makes this camera render after it.
                cam.depth = main.depth + 1f;
            }
            SideCamera side = holder.GetComponent<SideCamera>() ?? holder.AddComponent<SideCamera>();
            side._target = target;
            side._metres = metres;
            // Placing the camera at once means the first frame already shows the side view.
            side.LateUpdate();
            ModLog.Info($"SideCamera: on, {metres:0.#} m to the right of "
                + $"{(target != null ? target.name : "<none>")} (main "
                + $"camera {(main != null)})");
            return side;
        }

        /// <summary>
        /// Whether a side camera had been shown; harmless to call when there is none.
        /// </summary>
        internal static bool Hide(string why)
        {
            GameObject holder = GameObject.Find(ObjectName);
            if (holder != null)
            {
                Object.Destroy(holder);
            }
            ModLog.Info($"SideCamera: off ({why}, was there {holder != null})");
            // True only when a holder existed to destroy.
            return holder != null;
        }
    }
}
