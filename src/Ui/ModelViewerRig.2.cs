using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using KydlCore.Ui;

namespace WelbeTec.Ui
{
    /// <summary>
    /// The calculator's turntable stage: its own disabled Camera parked at <see cref="Park"/> in its own GameObject, its own
    /// directional lights on the viewer layer, and <c>Camera.Render()</c> into its own RenderTexture. Lights are switched on and
    /// the ambient/fog are changed only around the render, then put back.
    /// <para>
    /// <see cref="Show"/> asks the model maker for the model by id, parents it under the rig's pivot, preps it and takes its
    /// bounds for the camera fit; the rig destroys the previous model when a new one is shown.
    /// </para>
    /// </summary>
    internal sealed class ModelViewerRig : IModelScene, IDisposable
    {
        private const float LogEverySeconds = 0.5f;

        internal const float FieldOfView = 30f;

        private readonly Func<string, GameObject> _makeModel;
        private readonly ViewerSettings _settings;
        private readonly Action<string> _log;
        private readonly int _layer;
        private readonly string _rigName;

        private GameObject _root;            // the whole rig: pivot + camera + lights
        private GameObject _pivot;           // the model sits here; the camera orbits its origin + the view pan
        private GameObject _model;
        private Camera _camera;
        private RenderTexture _texture;
        private readonly List<Light> _lights = new List<Light>();

        private string _modelId;             // the model last shown (null until Show) - what Render names in its summary
        private float _halfWidth;            // world units, of the model as it is on the pivot - FitDistance's input
        private float _halfHeight;
        private float _radius;
        private int _renders;
        private float _lastLog = -100f;
        private float _lastLightLog = -100f;

        /// <summary>The RenderTexture the rig renders into - allocated in <see cref="Resize"/>, released in <see cref="Dispose"/>; null until the first Resize.</summary>
        public Texture Texture { get { return _texture; } }

        internal ModelViewerRig(Func<string, GameObject> makeModel, int layer, ViewerSettings settings, Color background, Action<string> log, string rigName = "Kydl_ViewerRig")
        {
            _makeModel = makeModel;
            _settings = settings ?? new ViewerSettings();
            _log = log;
            // cullingMask is a 32-bit mask built as 1 << layer, so only layers 0..31 are valid.
            _layer = Mathf.Clamp(layer, 0, 31);
            _rigName = string.IsNullOrEmpty(rigName) ? "Kydl_ViewerRig" : rigName;
            if (_layer != layer) Log("ModelViewerRig: layer " + layer + " is outside 0..31, using " + _layer);

            _root = new GameObject(_rigName);
            _root.transform.position = Park;
            _pivot = new GameObject("Pivot");
            _pivot.transform.SetParent(_root.transform, false);

            GameObject cameraGo = new GameObject("Camera");
            cameraGo.transform.SetParent(_root.transform, false);
            _camera = cameraGo.AddComponent<Camera>();
            _camera.enabled = false;                                       // zero per-frame camera work until the render we issue
            // The camera sees only the viewer layer, and the lights below light only that layer,
            // so the scene and the model stay apart.
            _camera.cullingMask = 1 << _layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = background;
            _camera.fieldOfView = FieldOfView;
            _camera.nearClipPlane = 0.02f;
            _camera.farClipPlane = 200f;
            _camera.allowHDR = false;
            _camera.useOcclusionCulling = false;
            _camera.renderingPath = RenderingPath.Forward;

            // The lights are children of the camera, so they turn with the orbit and light the
            // model from the same side of the view at any yaw.
            AddLight(cameraGo.transform, "KeyLight", new Vector3(25f, FieldOfView, 0f), _settings.KeyLight);
            AddLight(cameraGo.transform, "FillLight", new Vector3(-10f, -45f, 0f), _settings.FillLight);

            Log("ModelViewerRig: made at " + V(Park) + ", layer " + _layer + ", fov " + FieldOfView + " deg, background " + background + ", " + _settings);
        }

        private void AddLight(Transform parent, string name, Vector3 euler, float intensity)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localRotation = Quaternion.Euler(euler);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = new Color(1f, 0.96f, 0.9f);
            light.shadows = LightShadows.None;
            light.cullingMask = 1 << _layer;
            light.renderMode = LightRenderMode.ForcePixel;
            light.enabled = false;                           // switched on by RenderLit for the one render we issue
            _lights.Add(light);
        }

        /// <summary>
        /// Destroys the previous model, makes the one for <paramref name="modelId"/>, parents it under our pivot, preps it on the viewer layer
        /// (shadows off, updateWhenOffscreen on, colliders off), lays its longest world axis across the view, recentres it on the pivot
        /// and takes the world bounds for the fit. An empty id, a failed or null make, or a renderer-less model returns false.
        /// </summary>
        public bool Show(string modelId)
        {
            if (_root == null)
            {
                Log("ModelViewerRig: Show(" + modelId + ") after Dispose - ignored");
                return false;
            }

            // The old model goes before the id check, so an empty or failing id still clears the
            // stage.
            RemoveModel();
            // Stored even when the show fails, so the render summary names the id that was asked
            // for.
            _modelId = modelId;
            if (string.IsNullOrEmpty(modelId))
            {
                Log("ModelViewerRig: no model to show");
                return false;
            }

            GameObject model = null;
            Log("ModelViewerRig: making the model '" + modelId + "'");
            try
            {
                model = _makeModel != null ? _makeModel(modelId) : null;
            }
            catch (Exception e)
            {
                // A throwing model maker is logged and then treated like a null result below.
                Log("ModelViewerRig: making the model '" + modelId + "' failed: " + e.GetType().Name + ": " + e.Message);
            }
            if (model == null)
            {
                Log("ModelViewerRig: no model for '" + modelId + "' (model maker gave null)");
                return false;
            }

            _model = model;
            // The pivot's rotation is reset so the lay rotation and the recentre below work
            // against an unrotated pivot.
            _pivot.transform.localRotation = Quaternion.identity;
            _model.transform.SetParent(_pivot.transform, false);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;

            // On zero renderers the model stays parented as _model; the next Show or Dispose
            // removes it.
            int renderers = Prepare(model);
            if (renderers == 0)
            {
                Log("ModelViewerRig: model '" + modelId + "' has no renderers - nothing to see");
                return false;
            }

            // lay the longest axis across the screen, then centre on the pivot
            Bounds before = WorldBounds(model);
            Vector3 s = before.size;
            Quaternion lay = Quaternion.identity;
            string axis = "X";
            // On a tie Y wins, then Z; X is kept only when it is strictly the longest. Both
            // rotations turn the chosen axis onto X.
            if (s.y >= s.x && s.y >= s.z) { lay = Quaternion.Euler(0f, 0f, -90f); axis = "Y"; }
            else if (s.z >= s.x && s.z >= s.y) { lay = Quaternion.Euler(0f, 90f, 0f); axis = "Z"; }
            _model.transform.localRotation = lay;
            Bounds laid = WorldBounds(model);
            // Renderer bounds follow the current transform, so they are read again after the
            // rotation. The model is then shifted so the box centre lands on the pivot.
            _model.transform.position -= laid.center - _pivot.transform.position;
            Bounds box = WorldBounds(model);

            _halfWidth = box.extents.x;
            // The height is the larger of height and depth, so the fit holds whatever side the
            // orbit shows. Example: a 4×1×2 m box gives half width 2, half height 1, radius about
            // 2.29.
            _halfHeight = Mathf.Max(box.extents.y, box.extents.z);
            _radius = box.extents.magnitude;
            Log("ModelViewerRig: showing '" + modelId + "': " + renderers + " renderer(s), size "
                + V(before.size) + " m, longest axis " + axis + " laid across, centre offset " + V(box.center - _pivot.transform.position)
                + " m, half width " + F(_halfWidth) + " / height " + F(_halfHeight) + " / radius " + F(_radius) + " m");
            return true;
        }

        /// <summary>Hides and destroys the model currently shown, if any.</summary>
        private void RemoveModel()
        {
            if (_model == null) return;
            // Destroy only takes effect at the end of the frame, so the model is hidden now to
            // keep it out of any render before then.
            _model.SetActive(false);
            UnityEngine.Object.Destroy(_model);
            _model = null;
        }

        /// <summary>Rewrites the rig's own copy to the recipe - layer, no shadows, always animate, no colliders - and returns the renderer count.</summary>
        private int Prepare(GameObject model)
        {
            int renderers = 0;
            int colliders = 0;
            // Inactive children are included, so the culling mask still catches parts that are
            // switched on later.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = _layer;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                // Keeps skinned bounds and animation updating, since the rig's camera is never
                // enabled.
                if (smr != null) smr.updateWhenOffscreen = true;
                renderers++;
            }
            foreach (Collider c in model.GetComponentsInChildren<Collider>(true)) { c.enabled = false; colliders++; }
            Log("ModelViewerRig: prepared model '" + model.name + "': " + renderers + " renderer(s) on layer " + _layer + ", " + colliders + " collider(s) off");
            return renderers;
        }

        private static Bounds WorldBounds(GameObject go)
        {
            // Active renderers only: an inactive one reports an empty box at the world origin.
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>();
            // An object with no active renderer gives a zero-size box at its own position.
            if (renderers.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            // The box starts from the first renderer, not from a default Bounds, so the world
            // origin is not pulled into it.
            Bounds b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
            return b;
        }

        /// <summary>(Re)allocates the render texture at the given size, clamped to 16..4096 px per side; a same-size call keeps the current one.</summary>
        public bool Resize(int widthPx, int heightPx)
        {
            if (_root == null)
            {
                Log("ModelViewerRig: Resize after Dispose - ignored");
                return false;
            }
            int w = Mathf.Clamp(widthPx, 16, 4096);
            int h = Mathf.Clamp(heightPx, 16, 4096);
            // A same-size call keeps the texture, so calling this every layout pass costs nothing.
            if (_texture != null && _texture.width == w && _texture.height == h) return true;

            if (_texture != null)
            {
                // The camera is detached before the texture it targets is released.
                _camera.targetTexture = null;
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }
            _texture = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
            _texture.name = _rigName + "_Texture";
            // Set before Create; the anti-aliasing level is fixed once the texture is created.
            _texture.antiAliasing = 4;
            _texture.Create();
            _camera.targetTexture = _texture;
            Log("ModelViewerRig: texture " + w + "x" + h + " px (asked " + widthPx + "x" + heightPx + ")");
            return true;
        }

        /// <summary>
        /// One frame: yaw/pitch orbit about the pivot at <see cref="ViewerMath.FitDistance"/> divided by the zoom. The pan is in view heights
        /// and is added to both camera and look point; the near plane follows the nearest extent of the model. Returns false when the rig
        /// is disposed or has no texture yet.
        /// </summary>
        public bool Render(float yawDeg, float pitchDeg, float zoom, float panX, float panY, float panZ)
        {
            if (_root == null || _texture == null)
            {
                Log("ModelViewerRig: Render skipped (" + (_root == null ? "disposed" : "no texture yet") + ")");
                return false;
            }

            float aspect = (float)_texture.width / _texture.height;
            float fit = ViewerMath.FitDistance(_halfWidth, _halfHeight, _radius, FieldOfView, aspect, _settings.Margin);
            // Zoom is floored at 0.01, so zero or negative zoom cannot divide by zero; the camera
            // comes no farther than 100× the fit. Example: fit 5 m at zoom 2 gives 2.5 m.
            float distance = fit / Mathf.Max(0.01f, zoom);

            // world size of one view height at the fit distance
            float viewHeight = 2f * fit * Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 pan = new Vector3(panX, panY, panZ) * viewHeight;

            float x, y, z;
            ViewerMath.Orbit(yawDeg, pitchDeg, distance, out x, out y, out z);
            Vector3 look = _pivot.transform.position + pan;
            _camera.transform.position = look + new Vector3(x, y, z);
            _camera.transform.LookAt(look, Vector3.up);
            // Estimates the gap to the model's nearest point with 20% slack on the radius, clamped
            // to 0.01..0.5 m. Example: distance 3, no pan, radius 1 gives 1.8, which clamps to
            // 0.5.
            _camera.nearClipPlane = Mathf.Clamp(distance - pan.magnitude - _radius * 1.2f, 0.01f, 0.5f);

            RenderLit();
            _renders++;

            float now = Time.realtimeSinceStartup;
            // Throttled to one summary every LogEverySeconds, since Render can run every frame.
            if (now - _lastLog >= LogEverySeconds)
            {
                _lastLog = now;
                Log("ModelViewerRig: render #" + _renders + " of " + (_modelId ?? "nothing") + ": yaw " + F(yawDeg) + " / pitch " + F(pitchDeg)
                    + " deg, zoom x" + F(zoom) + ", fit " + F(fit) + " m, distance " + F(distance) + " m, aspect " + F(aspect)
                    + ", pan " + V(pan) + " m (" + V(new Vector3(panX, panY, panZ)) + " view heights of " + F(viewHeight) + " m)"
                    + ", near " + F(_camera.nearClipPlane) + " m"
                    + ", model " + (_model != null ? "shown" : "none"));
            }
            return true;
        }

        /// <summary>
        /// Renders with the rig's lights switched on, a flat ambient from the settings and fog off; lights, ambient and fog are put back after.
        /// </summary>
        private void RenderLit()
        {
            // Captured before the try so the finally can restore the scene's settings even if the
            // render throws.
            AmbientMode ambientMode = RenderSettings.ambientMode;
            Color ambientLight = RenderSettings.ambientLight;
            float ambientIntensity = RenderSettings.ambientIntensity;
            bool fog = RenderSettings.fog;
            try
            {
                // re-read the dials every render
                if (_lights.Count > 0 && _lights[0] != null) _lights[0].intensity = _settings.KeyLight;
                if (_lights.Count > 1 && _lights[1] != null) _lights[1].intensity = _settings.FillLight;
                for (int i = 0; i < _lights.Count; i++) if (_lights[i] != null) _lights[i].enabled = true;
                RenderSettings.ambientMode = AmbientMode.Flat;
                // A warm grey from one dial. Example: Ambient 0.4 gives (0.4, 0.38, 0.36).
                RenderSettings.ambientLight = new Color(_settings.Ambient, _settings.Ambient * 0.95f, _settings.Ambient * 0.9f);
                RenderSettings.ambientIntensity = 1f;
                RenderSettings.fog = false;
                _camera.Render();
            }
            finally
            {
                int lightsLeftOn = 0;
                for (int i = 0; i < _lights.Count; i++)
                {
                    if (_lights[i] != null)
                    {
                        _lights[i].enabled = false;
                        // The light is read back after switching it off; the log expects this
                        // count to stay 0.
                        if (_lights[i].enabled) lightsLeftOn++;
                    }
                }
                float now = Time.realtimeSinceStartup;
                if (now - _lastLightLog >= 2f)
                {
                    _lastLightLog = now;
                    Log("ModelViewerRig: lights " + _lights.Count + " switched on for this render only, " + lightsLeftOn
                        + " still on after it (expect 0); ambient put back to " + ambientMode + " / " + ambientLight + " x" + ambientIntensity + ", fog " + fog);
                }
                RenderSettings.ambientMode = ambientMode;
                RenderSettings.ambientLight = ambientLight;
                RenderSettings.ambientIntensity = ambientIntensity;
                RenderSettings.fog = fog;
            }
        }

        /// <summary>Destroys the rig - model, camera, lights, texture; idempotent.</summary>
        public void Dispose()
        {
            if (_root == null) return;
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }
            // Destroying the root takes the pivot, the camera, the lights and the shown model with
            // it.
            UnityEngine.Object.Destroy(_root);   // children go with it, the shown model included
            _root = null;
            _model = null;
            _camera = null;
            Log("ModelViewerRig: disposed after " + _renders + " render(s)");
        }

        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        private static string V(Vector3 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")"; }

        private void Log(string s) { if (_log != null) _log(s); }

        internal static readonly Vector3 Park = new Vector3(0f, -1500f, 0f);
    }
}
