/*
 * Renders one model at a time off-screen into a RenderTexture, using a private camera, two
 * directional lights and a layer of its own. Calls go Resize to create the texture, Show to build
 * and frame a model, then Render each time with yaw, pitch, zoom and pan; Render returns false
 * until a texture exists. Show lays the longest bounds axis across the view, centres the model on
 * the pivot and stores the half width, half height and radius that Render uses for distance and
 * near plane. Each render swaps global ambient and fog and puts them back. After Dispose every
 * call is ignored.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace WelbeTec.Ui
{
    /// <summary>
    /// An <see cref="IModelScene"/> over a single viewer camera and the one model it holds,
    /// rendered into its own texture, with its own lights, away from the game scene.
    /// </summary>
    internal sealed class ModelViewerRig : IModelScene, IDisposable
    {
        /// <summary>
        /// Highest Unity layer index. The layer is used as 1 &lt;&lt; layer in the camera and light
        /// culling masks, so it must stay within 0..31.
        /// </summary>
        const int MaxLayer = 31;
        const float NearPlane = 0.02f;
        const float FarPlane = 200f;
        const float QuarterTurn = 90f;
        const int Samples = 4;
        const float MinZoom = 0.01f;
        const float NearMargin = 1.2f;   // the face towards the camera may stand this many radii closer than the middle
        const float MinNear = 0.01f, MaxNear = 0.5f;
        const float WarmGreen = 0.95f, WarmBlue = 0.9f;
        const float LightLogSeconds = 2f;

        internal const float FieldOfView = 30f;
        /// <summary>
        /// Minimum seconds between Render's pose log lines, which would otherwise be written on
        /// every Render call.
        /// </summary>
        const float LogEverySeconds = 0.5f;

        readonly int _layer;
        readonly Action<string> _log;
        readonly Func<string, GameObject> _makeModel;
        readonly GameObject _pivot;
        readonly string _rigName;
        readonly ViewerSettings _settings;
        Camera _camera;
        /// <summary>
        /// Set by a Show that reaches its measuring step and read by every Render. They keep their
        /// last values until another Show measures a model.
        /// </summary>
        float _halfWidth, _halfHeight, _radius;
        GameObject _model;
        string _modelId;
        int _renders;
        GameObject _root;                 // the whole rig
        RenderTexture _texture;
        /// <summary>
        /// Filled by AddLight in creation order: index 0 is the key light and index 1 the fill
        /// light, and SwitchLightsOn relies on this.
        /// </summary>
        readonly List<Light> _lights = new List<Light>();
        /// <summary>
        /// Starting at -100 lets the first pose log and the first light log come out at once
        /// instead of waiting out their intervals.
        /// </summary>
        float _lastLog = -100f, _lastLightLog = -100f;   // Time.realtimeSinceStartup of the last log line
        internal static readonly Vector3 Park = new Vector3(0f, -1500f, 0f);  // out of range of any game scene geometry

        static readonly Vector3 FillLightAngles = new Vector3(-10f, -45f, 0f);

        /// <summary>
        /// <para><paramref name="makeModel"/> takes a model id and gives the model in the world or <c>null</c>; <paramref name="background"/> is the colour of the empty parts of the image.</para>
        /// <para><paramref name="rigName"/> - the name of the game object this rig creates.</para>
        /// </summary>
        internal ModelViewerRig(Func<string, GameObject> makeModel, int layer, ViewerSettings settings, Color background,
            Action<string> log, string rigName = "Kydl_ViewerRig")
        {
            _makeModel = makeModel;
            _settings = settings ?? new ViewerSettings();
            _log = log;

            // Clamped before it is used in the shifts below; e.g. 40 becomes 31 and -3 becomes 0,
            // and the mismatch is logged.
            _layer = Mathf.Clamp(layer, 0, MaxLayer);
            _rigName = string.IsNullOrEmpty(rigName) ? "Kydl_ViewerRig" : rigName;

            if (_layer != layer)
                Log("ModelViewerRig: layer " + layer + " is outside 0..31, using " + _layer);

            _root = new GameObject(_rigName);
            _root.transform.position = Park;
            _pivot = new GameObject("Pivot");
            _pivot.transform.SetParent(_root.transform, false);

            var numbers = new GameObject("Camera"); numbers.transform.SetParent(_root.transform, false);
            _camera = numbers.AddComponent<Camera>();
            // Disabled so it never renders on its own. It draws only when RenderLit calls Render,
            // with the rig's lights and ambient in place.
            _camera.enabled = false;
            // Sees only the rig's layer, so game objects on other layers do not appear in the
            // preview.
            _camera.cullingMask = 1 << _layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = background;
            _camera.fieldOfView = FieldOfView;
            _camera.nearClipPlane = NearPlane;
            _camera.farClipPlane = FarPlane;
            _camera.allowHDR = false;
            _camera.useOcclusionCulling = false;
            _camera.renderingPath = RenderingPath.Forward;

            AddLight(numbers.transform, "KeyLight", new Vector3(25f, FieldOfView, 0f), _settings.KeyLight);
            AddLight(numbers.transform, "FillLight", FillLightAngles, _settings.FillLight);

            Log("ModelViewerRig: made at " + V(Park) + ", layer " + _layer + ", fov " + FieldOfView +
                " deg, background " + background + ", " + _settings);
        }

        /// <summary>The render texture, made by <see cref="Resize"/> and drawn into by <see cref="Render"/>.</summary>
        public Texture Texture => _texture;

        public bool Show(string modelId)
        {
            // After Dispose the root is null, and every public method checks it before doing
            // anything.
            if (_root == null) { Log("ModelViewerRig: Show(" + modelId + ") after Dispose - ignored"); return false; }

            // The previous model is dropped first, so a Show that fails below leaves no earlier
            // model in view. The id is recorded even when empty, for Render's log.
            DropModel();
            _modelId = modelId;
            if (String.IsNullOrEmpty(modelId)) { Log("ModelViewerRig: no model to show"); return false; }

            var model = MakeModel(modelId);
            if (model == null) { Log("ModelViewerRig: no model for '" + modelId + "' (model maker gave null)"); return false; }

            _model = model;
            _pivot.transform.localRotation = Quaternion.identity;   // the pivot is reused
            // Parented without keeping its world pose and then zeroed, so it starts at the pivot
            // with no rotation before it is measured.
            _model.transform.SetParent(_pivot.transform, false);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;

            int renderers = Prepare(_model);   // layers, shadows, colliders

            if (renderers == 0) { Log("ModelViewerRig: model '" + modelId + "' has no renderers - nothing to see"); return false; }

            // Lay the longest axis of the unrotated bounds across the view.
            var fresh = WorldBounds(_model);
            // E.g. a size of (1, 3, 2) has Y longest, so the model turns -90 degrees about Z and
            // its 3 m side lies along X.
            _model.transform.localRotation = LayRotation(fresh.size, out string longest);

            // Centre the model on the pivot.
            var rotated = WorldBounds(_model);
            // Moves the model by the gap between its rotated bounds centre and the pivot, so the
            // bounds centre lands on the pivot and the logged centre offset should be near zero.
            _model.transform.position -= rotated.center - _pivot.transform.position;

            var final = WorldBounds(_model);
            _halfWidth = final.extents.x;
            // Half height takes the larger of the Y and Z extents. E.g. extents (2, 0.5, 0.8) give
            // half width 2, half height 0.8 and radius about 2.21, the half diagonal.
            _halfHeight = Mathf.Max(final.extents.y, final.extents.z);
            _radius = final.extents.magnitude;

            Log("ModelViewerRig: showing '" + modelId + "': " + renderers + " renderer(s), size " + V(fresh.size) +
                " m, longest axis " + longest + " laid across, centre offset " + V(final.center - _pivot.transform.position) +
                " m, half width " + F(_halfWidth) + " / height " + F(_halfHeight) + " / radius " + F(_radius) + " m");
            return true;
        }

        public bool Resize(int widthPx, int heightPx)
        {
            if (_root == null) { Log("ModelViewerRig: Resize after Dispose - ignored"); return false; }

            // Sizes are clamped to 16..4096 px, e.g. 10x5000 becomes 16x4096. An existing texture
            // of that exact size is kept and nothing is recreated.
            int w = Mathf.Clamp(widthPx, 16, 4096), h = Mathf.Clamp(heightPx, 16, 4096);
            if (_texture != null && _texture.width == w && _texture.height == h) return true;

            if (_texture != null)
            {
                // The camera lets go of the old texture before it is released and destroyed, and
                // is pointed at the new one only once that has been created.
                _camera.targetTexture = null;
                _texture.Release(); UnityEngine.Object.Destroy(_texture);
            }
            _texture = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            {
                name = _rigName + "_Texture",
                antiAliasing = Samples,
            };
            _texture.Create();
            _camera.targetTexture = _texture;
            Log("ModelViewerRig: texture " + w + "x" + h + " px (asked " + widthPx + "x" + heightPx + ")");
            return true;
        }

        /// <summary>
        /// <para>The pose, in degrees and multiples of the fitting distance, about the pivot shifted by
        /// (<paramref name="panX"/>, <paramref name="panY"/>, <paramref name="panZ"/>) along the world axes,
        /// in view heights at the fitting distance.</para>
        /// </summary>
        public bool Render(float yawDeg, float pitchDeg, float zoom, float panX, float panY, float panZ)
        {
            if (_root == null || _texture == null) { Log("ModelViewerRig: Render skipped (" + (_root == null ? "disposed" : "no texture yet") + ")"); return false; }

            float aspect = (float)_texture.width / _texture.height;
            float fit = ViewerMath.FitDistance(_halfWidth, _halfHeight, _radius, FieldOfView, aspect, _settings.Margin);
            // Zoom divides the fitting distance: zoom 2 halves it, and a zero or negative zoom is
            // floored to 0.01, which gives 100 times the fitting distance.
            float distance = fit / Mathf.Max(MinZoom, zoom);

            // The pan, in view heights of the fitting distance: so 1 moves by one whole view.
            float viewHeight = 2f * fit * Mathf.Tan(Mathf.Deg2Rad * FieldOfView * 0.5f);
            // E.g. a fit of 4 m gives a view height of 2 x 4 x tan 15 deg, about 2.14 m, so panX
            // 0.5 moves the target about 1.07 m along world X.
            var pan = new Vector3(panX, panY, panZ) * viewHeight;

            float x, y, z;
            ViewerMath.Orbit(yawDeg, pitchDeg, distance, out x, out y, out z);

            // The camera orbits the panned target rather than the pivot, and LookAt keeps world up
            // as up.
            var target = _pivot.transform.position + pan;
            _camera.transform.position = target + new Vector3(x, y, z);
            _camera.transform.LookAt(target, Vector3.up);
            // No part of the model can be closer than the distance minus the pan length minus the
            // radius, and the extra 0.2 radii add margin. E.g. distance 4, no pan and radius 1
            // give 2.8, which is clamped to 0.5; distance 1.5 gives 0.3; anything under 0.01 is
            // held at 0.01.
            _camera.nearClipPlane = Mathf.Clamp(distance - pan.magnitude - _radius * NearMargin, MinNear, MaxNear);

            RenderLit();
            _renders++;

            float now = Time.realtimeSinceStartup;
            if (now - _lastLog >= LogEverySeconds)
            {
                _lastLog = now;
                Log("ModelViewerRig: render #" + _renders + " of " + (_modelId ?? "nothing") +
                    ": yaw " + F(yawDeg) + " / pitch " + F(pitchDeg) + " deg, zoom x" + F(zoom) +
                    ", fit " + F(fit) + " m, distance " + F(distance) + " m, aspect " + F(aspect) +
                    ", pan " + V(pan) + " m (" + V(new Vector3(panX, panY, panZ)) + " view heights of " + F(viewHeight) + " m)" +
                    ", near " + F(_camera.nearClipPlane) + " m, model " + (_model != null ? "shown" : "none"));
            }
            return true;
        }

        public void Dispose()
        {
            // A second call returns at once, since the root is already null.
            if (_root == null) return;

            // As in Resize, the texture is detached from the camera before it is released and
            // destroyed.
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null) { _texture.Release(); UnityEngine.Object.Destroy(_texture); _texture = null; }
            UnityEngine.Object.Destroy(_root); _root = null;    // and with it models, lights and all
            _model = null; _camera = null;

            Log("ModelViewerRig: disposed after " + _renders + " render(s)");
        }

        void DropModel()
        {
            if (_model == null) return;

            _model.SetActive(false);                // Destroy happens at the end of the frame: hide it now
            UnityEngine.Object.Destroy(_model);
            _model = null;
        }

        /// <summary>
        /// The maker of a model, with its throws kept away from Show: its contract is <c>false</c> on an empty answer, not an exception.
        /// </summary>
        GameObject MakeModel(string modelId)
        {
            GameObject model = null;
            Log("ModelViewerRig: making the model '" + modelId + "'");
            // A null maker gives null just as a throwing one does, and Show turns both into a
            // false result.
            try { model = _makeModel != null ? _makeModel(modelId) : null; }
            catch (Exception e) { Log("ModelViewerRig: making the model '" + modelId + "' failed: " + e.GetType().Name + ": " + e.Message); }
            return model;
        }

        /// <summary>
        /// Rotation which lays the longest axis of the given size across the view, along X.
        /// </summary>
        static Quaternion LayRotation(Vector3 local, out string axis)
        {
            var rotation = Quaternion.identity;
            axis = "X";
            // Ties go to Y first, then Z. A cube (1, 1, 1) counts as Y and (2, 1, 2) as Z, so X is
            // chosen only when it is strictly longest.
            bool y = local.y >= local.x && local.y >= local.z;
            // -90 degrees about Z turns local +Y onto +X; on the next line, 90 degrees about Y
            // turns +Z onto +X.
            if (y) { rotation = Quaternion.Euler(0f, 0f, -QuarterTurn); axis = "Y"; }
            if (!y && local.z >= local.x && local.z >= local.y) { rotation = Quaternion.Euler(0f, QuarterTurn, 0f); axis = "Z"; }
            return rotation;
        }

        void AddLight(Transform parent, string name, Vector3 euler, float intensity)
        {
            var light = new GameObject(name); light.transform.SetParent(parent, false);
            light.transform.localRotation = Quaternion.Euler(euler);      // local means: it travels with the camera
            var beam = light.AddComponent<Light>();
            beam.type = LightType.Directional;
            beam.intensity = intensity;
            // The colour is set once here; only the intensity is rewritten before each render.
            beam.color = new Color(1f, 0.96f, WarmBlue, 1f);              // a warm white
            beam.shadows = LightShadows.None;
            beam.cullingMask = 1 << _layer;
            beam.renderMode = LightRenderMode.ForcePixel;
            beam.enabled = false;                                         // by hand, for one render only: see RenderLit
            _lights.Add(beam);
        }

        /// <summary>
        /// Puts every part of the model on the rig's layer, turns shadows off on every renderer
        /// and disables every collider. Returns the number of renderers.
        /// </summary>
        int Prepare(GameObject model)
        {
            int renderers = 0, colliders = 0;

            // Includes inactive children, so parts switched on later are already on the rig's
            // layer.
            foreach (var moving in model.GetComponentsInChildren<Transform>(true))
                moving.gameObject.layer = _layer;

            foreach (var paint in model.GetComponentsInChildren<Renderer>(true))
            {
                paint.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                paint.receiveShadows = false;
                // Skinned meshes keep updating while off screen, which also keeps their bounds
                // current for WorldBounds.
                if (paint is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
                renderers++;
            }

            // Colliders are disabled, not removed, so the parked model has no active colliders in
            // the scene.
            foreach (var hulls in model.GetComponentsInChildren<Collider>(true)) { hulls.enabled = false; colliders++; }
            
            Log("ModelViewerRig: prepared model '" + model.name + "': " + renderers + " renderer(s) on layer " + _layer + ", " + colliders + " collider(s) off");
            return renderers;
        }

        static Bounds WorldBounds(GameObject go)
        {
            // Active renderers only: an inactive one reports an empty box at the world origin.
            var paint = go.GetComponentsInChildren<Renderer>();
            // With no active renderers the bounds are an empty box at the object's position, so the
            // extents Show stores come out as zero.
            if (paint.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            var box = paint[0].bounds;
            for (int i = 1; i < paint.Length; i++) box.Encapsulate(paint[i].bounds);
            return box;
        }

        /// <summary>
        /// The rig's lights on and the game's ambient and fog replaced by a flat ambient of the rig's own for that one render;
        /// the game's settings are put back afterwards.
        /// </summary>
        void RenderLit()
        {
            // The four global settings are saved first and restored in finally, so the game's
            // lighting returns even if the render throws.
            var mode = RenderSettings.ambientMode;
            var ambient = RenderSettings.ambientLight;
            float intensity = RenderSettings.ambientIntensity;
            bool fog = RenderSettings.fog;
            try
            {
                SwitchLightsOn();
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                // E.g. Ambient 0.4 gives (0.4, 0.38, 0.36), a slightly warm grey.
                RenderSettings.ambientLight = new Color(_settings.Ambient, _settings.Ambient * WarmGreen, _settings.Ambient * WarmBlue);
                RenderSettings.ambientIntensity = 1f;
                RenderSettings.fog = false;
                _camera.Render();
            }
            finally
            {
                // The lights go off before the settings are restored; still counts any that remain
                // enabled afterwards.
                int still = SwitchLightsOff();
                float now = Time.realtimeSinceStartup;
                if (now - _lastLightLog >= LightLogSeconds)
                {
                    _lastLightLog = now;
                    Log("ModelViewerRig: lights " + _lights.Count + " switched on for this render only, " +
                        still + " still on after it (expect 0); ambient put back to " + mode + " / " + ambient +
                        " x" + intensity + ", fog " + fog);
                }

                RenderSettings.ambientMode = mode;
                RenderSettings.ambientLight = ambient;
                RenderSettings.ambientIntensity = intensity;
                RenderSettings.fog = fog;
            }
        }

        // On for this render only, intensity written at that moment - the settings move while a slider is dragged.

        void SwitchLightsOn()
        {
            // Indices 0 and 1 rely on AddLight having added the key light and then the fill light.
            // Missing or destroyed lights are skipped.
            if (_lights.Count > 0 && _lights[0] != null) _lights[0].intensity = _settings.KeyLight;
            if (_lights.Count > 1 && _lights[1] != null) _lights[1].intensity = _settings.FillLight;
            foreach (var light in _lights) if (light != null) light.enabled = true;
        }

        int SwitchLightsOff()
        {
            int still = 0;
            foreach (var light in _lights) { if (light != null) { light.enabled = false; still += light.enabled ? 1 : 0; } }
            return still;
        }

        // Fixed-format numbers for the diagnostic lines: one culture and one way of writing them.
        static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// E.g. F(1.23456) gives "1.235" and F(2) gives "2"; V puts three such numbers in brackets.
        /// </summary>
        static string V(Vector3 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")"; }

        /// <summary>
        /// With no log callback every diagnostic line is dropped.
        /// </summary>
        void Log(string s) { if (_log != null) _log(s); }
    }
}
