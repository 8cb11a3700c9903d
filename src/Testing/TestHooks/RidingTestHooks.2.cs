using BepInEx.Configuration;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;
using WelbeTec.Features.Riding.Infrastructure;
using WelbeTec.Presentation.Hub.Registration;

namespace WelbeTec.Testing.TestHooks
{
    /// <summary>
    /// Test hooks for the "WASD steering" rider. Distinctive mod-prefixed names so they
    /// never collide with the KyDL Core tools or with another mod's hooks.
    ///
    /// Every movement probe measures relative to where the mount stood when "WelbeTec.mark"
    /// ran (logged as "RidingTestHooks.Mark"), so always drive the steps in this order:
    ///   WelbeTec.mountSpawn prefab=Lox dz=18
    ///   WelbeTec.mountRide                 (get on)
    ///   WelbeTec.mark                      (zero point, on the mount)
    ///   WelbeTec.rideInput x= z= seconds=  (stand in for the MELLATEC keys)
    ///   WelbeTec.moved dir=forward min=0.5 (the mount went this way)
    ///   WelbeTec.facingKept maxDeg=10      (it kept its facing)
    /// </summary>
    internal static class RidingTestHooks
    {
        /// <summary>The mount spawned by WelbeTec.mountSpawn, until WelbeTec.rideReset clears it.</summary>
        internal static GameObject TestMount => _mount;

        /// <summary>
        /// Unity's overloaded null check makes this null also once the spawned object has been
        /// destroyed.
        /// </summary>
        private static Character Mount => _mount != null ? _mount.GetComponent<Character>() : null;

        /// <summary>
        /// true includes inactive children, so a saddle object that is switched off is still found.
        /// </summary>
        private static Sadle Saddle => _mount != null ? _mount.GetComponentInChildren<Sadle>(true) : null;

        #region Setup

        [TestHook("WelbeTec.mountSpawn")]
        private static string MountSpawn(string prefab = "Lox", double dz = 18)
        {
            GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefabObject == null)
            {
                ModLog.Warn("RidingTestHooks.MountSpawn: no prefab '" + prefab + "'");
                return "no prefab " + prefab;
            }

            Vector3 position = TestArena.InFront(0f, (float)dz);
            // Lifted 0.1 m above the ground so the mount does not start inside the terrain;
            // without a ground hit it keeps the arena height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out var ground))
                position.y = ground + 0.1f;

            // Faces world forward, so a mark taken straight after spawning has its forward along
            // +z.
            _mount = UnityEngine.Object.Instantiate(prefabObject, position, Quaternion.LookRotation(Vector3.forward));

            Character mount = Mount;
            mount?.SetTamed(true);

            // A spawned mount has no saddle: set the HaveSaddle flag on its ZDO and tell
            // every client through SetSaddle.
            ZNetView nview = _mount.GetComponent<ZNetView>();
            // The ZDO flag and the RPC need a valid view; without one the mount stays unsaddled
            // and the result says so.
            if (nview != null && nview.IsValid())
            {
                nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
                nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
            }

            // Read back from the ZDO, so the result reports what other clients will see rather
            // than what was requested.
            bool saddled = nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
            string result = string.Format(
                "spawned {0} tamed {1} saddled {2} at {3:0.0},{4:0.0}", prefab, mount != null && mount.IsTamed(), saddled, position.x, position.z);
            ModLog.Info("RidingTestHooks: " + result);
            return result;
        }

        /// <summary>
        /// Get on the test mount exactly as the Use key does (Sadle.Interact).
        /// Puts the player beside the mount first.
        /// </summary>
        [TestHook("WelbeTec.mountRide")]
        private static string MountRide()
        {
            Player player = Player.m_localPlayer;
            Sadle saddle = Saddle;
            if (player == null || saddle == null)
            {
                ModLog.Warn("RidingTestHooks.MountRide: player " + (player != null) + ", saddle " + (saddle != null));
                return "no player or no saddle";
            }

            // Two metres to the mount's right.
            Vector3 beside = _mount.transform.position + _mount.transform.right * 2f;
            player.transform.position = beside;
            // The rigidbody is moved too and its velocity cleared, since a moved transform alone
            // can be overwritten by the body on the next physics step.
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = beside;
                body.linearVelocity = Vector3.zero;
            }

            // Goes through the same Interact path as the Use key, so the riding patches see an
            // ordinary mount-up.
            saddle.Interact(player, false, false);
            string result = "riding " + player.IsRiding();
            ModLog.Info("RidingTestHooks.MountRide: " + result);
            return result;
        }

        /// <summary>WASD as owner input for seconds=.</summary>
        /// <remarks>run=1 also holds the run input.</remarks>
        [TestHook("WelbeTec.rideInput")]
        private static string RideInput(double x, double z, double seconds, bool run = false)
        {
            // The reply reads Armed back, so a rejected arm shows as "not armed".
            RideTestInput.Arm((float)x, (float)z, (float)seconds, run);
            return RideTestInput.Armed ? "armed" : "not armed";
        }

        /// <summary>The hub stick, stood in for seconds=.</summary>
        [TestHook("WelbeTec.stick")]
        private static string Stick(double x, double y, double seconds)
        {
            RideTestStick.Arm((float)x, (float)y, (float)seconds);
            return RideTestStick.Armed ? "armed" : "not armed";
        }

        /// <summary>Frame the test mount with a second camera.</summary>
        [TestHook("WelbeTec.sideCam")]
        private static string SideCam(double metres = 9)
        {
            if (_mount == null) { ModLog.Warn("RidingTestHooks.SideCam: no test mount"); return "no mount"; }
            SideCamera.Show(_mount.transform, (float)metres);
            return "side camera on";
        }

        [TestHook("WelbeTec.sideCamOff")]
        private static string SideCamOff()
        {
            SideCamera.Hide("sideCamOff");
            return "side camera off";
        }

        #endregion

        #region Movement assertions

        /// <summary>
        /// Must run after mountRide: moved, facingKept and backSpeedRatio all measure from the
        /// values stored here.
        /// </summary>
        [TestHook("WelbeTec.mark")]
        private static string Mark()
        {
            Character mount = Mount;
            Player player = Player.m_localPlayer;
            if (mount == null || player == null) { ModLog.Warn("RidingTestHooks.Mark: no mount or no player"); return "no mount"; }
            _markPos = mount.transform.position;
            _markForward = Flat(mount.transform.forward);
            // The rider's flattened look, not the mount's forward, is the frame for moved and
            // backSpeedRatio.
            _markLook = Flat(player.GetLookDir());
            _markTime = Time.time;
            ModLog.Info("RidingTestHooks.Mark: at " + _markPos + " forward " + _markForward + " look " + _markLook);
            return "marked";
        }

        /// <summary>
        /// The mount moved relative to the mark, in the rider's frame: dir=forward|back|left|right
        /// is along the rider's look at the mark, min= metres; dir=still checks it stayed within min= metres.
        /// </summary>
        [TestHook("WelbeTec.moved")]
        private static string Moved(string dir, double min)
        {
            Character mount = Mount;
            if (mount == null) return "bad: no mount";
            Vector3 offset = mount.transform.position - _markPos;
            offset.y = 0f;
            // Right-hand perpendicular of the look in the ground plane: look (0,0,1) gives right
            // (1,0,0).
            Vector3 right = new Vector3(_markLook.z, 0f, -_markLook.x);
            float along = Vector3.Dot(offset, _markLook);
            float side = Vector3.Dot(offset, right);
            float seconds = Time.time - _markTime;
            // A direction passes only when travel reaches min and also beats the sideways drift, a
            // 45 degree cone: along 2, side 1.5 passes; side 2.5 fails. An unknown dir always
            // fails.
            bool ok = dir switch
            {
                "forward" => along >= min && Mathf.Abs(side) < along,
                "back" => -along >= min && Mathf.Abs(side) < -along,
                "right" => side >= min && Mathf.Abs(along) < side,
                "left" => -side >= min && Mathf.Abs(along) < -side,
                "still" => offset.magnitude <= min,
                _ => false,
            };
            string result = string.Format("along {0:0.00} m, side {1:0.00} m, total {2:0.00} m in {3:0.0} s", along, side, offset.magnitude, seconds);
            // Kept for backSpeedRatio even when the check fails; skipped under 0.1 s so a tiny
            // interval cannot inflate the speed.
            if (dir == "forward" && seconds > 0.1f) _forwardSpeed = along / seconds;
            string outcome = ok ? "ok" : string.Format("bad: {0} >= {1:0.##} m expected - {2}", dir, min, result);
            ModLog.Info(string.Format("RidingTestHooks.Moved({0}, {1:0.##}): {2} - {3}", dir, min, ok ? "ok" : "bad", result));
            return outcome;
        }

        /// <summary>The mount kept its facing from the mark (maxDeg= degrees, 0 = did not turn).</summary>
        [TestHook("WelbeTec.facingKept")]
        private static string FacingKept(double maxDeg)
        {
            Character mount = Mount;
            // With no mount the angle is 999, which fails any maxDeg below that.
            float turned = mount != null ? Vector3.Angle(_markForward, Flat(mount.transform.forward)) : 999f;
            string result = turned <= maxDeg ? "ok" : string.Format("bad: turned {0:0.0} deg (max {1:0})", turned, maxDeg);
            ModLog.Info(string.Format("RidingTestHooks.FacingKept: turned {0:0.0} deg, max {1:0} -> {2}", turned, maxDeg, result));
            return result;
        }

        /// <summary>
        /// Backwards speed over forwards speed: the forwards speed is the one the last
        /// WelbeTec.moved dir=forward measured, the backwards speed is the travel since the mark.
        /// </summary>
        [TestHook("WelbeTec.backSpeedRatio")]
        private static string BackSpeedRatio(double lo, double hi)
        {
            Character mount = Mount;
            // Back travel is measured from the current mark, so take a fresh mark after the
            // forward run.
            float seconds = Time.time - _markTime;
            // Positive when the mount moved against the marked look; under 0.1 s it counts as 0.
            float back = mount != null && seconds > 0.1f ? -Vector3.Dot(mount.transform.position - _markPos, _markLook) / seconds : 0f;
            // Until a forward run has been measured the ratio is 0, failing any positive lo;
            // rideReset sets the forward speed back to -1.
            float ratio = _forwardSpeed > 0.01f ? back / _forwardSpeed : 0f;
            string result = ratio >= lo && ratio <= hi
                ? "ok"
                : string.Format("bad: ratio {0:0.00} (back {1:0.00} m/s, forward {2:0.00} m/s), expected {3:0.##}-{4:0.##}", ratio, back, _forwardSpeed, lo, hi);
            ModLog.Info(string.Format("RidingTestHooks.BackSpeedRatio: back {0:0.00} m/s, forward {1:0.00} m/s, ratio {2:0.00} (factor {3:0.##}) -> {4}",
                back, _forwardSpeed, ratio, ModSettings.BackStepSpeedFactor.Value, result));
            return result;
        }

        /// <summary>The back-step state on the test mount's saddle (Back and Style) and the ZDO back flag.</summary>
        [TestHook("WelbeTec.backState")]
        private static string BackState()
        {
            Sadle saddle = Saddle;
            MountSteerState state = saddle != null ? MountSteering.Find(saddle) : null;
            ZNetView nview = _mount != null ? _mount.GetComponent<ZNetView>() : null;
            // Local state and the shared ZDO flag are reported side by side so a mismatch between
            // them shows.
            bool zdoBack = nview != null && nview.IsValid() && nview.GetZDO().GetBool("WelbeTec_back", false);
            string result = state == null
                ? string.Format("no state zdoBack {0}", zdoBack)
                : string.Format("back {0} style {1} zdoBack {2}", state.Back, state.Style, zdoBack);
            ModLog.Info("RidingTestHooks.BackState: " + result);
            return result;
        }

        /// <summary>
        /// The shared ZDO view of the test mount, the way a second client reads it: the back-step
        /// flag, the Style, the forward_speed clip input, and who owns the ZDO. Run it on either
        /// client and diff the two lines.
        /// </summary>
        [TestHook("WelbeTec.zdoView")]
        private static string ZdoView()
        {
            ZNetView nview = _mount != null ? _mount.GetComponent<ZNetView>() : null;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) { ModLog.Warn("RidingTestHooks.ZdoView: no mount ZDO"); return "no zdo"; }
            bool back = zdo.GetBool("WelbeTec_back", false);
            int style = zdo.GetInt("WelbeTec_style", -1);
            float forwardSpeed = zdo.GetFloat(438569 + ZSyncAnimation.GetHash("forward_speed"), -99f);
            string owner = zdo.GetOwner() == ZDOMan.GetSessionID() ? "me" : zdo.GetOwner().ToString();
            // Only the sign of forward_speed goes in the result, so two clients' lines compare
            // equal despite small float differences; -99 stands for a missing value and reads as
            // not positive.
            string result = string.Format("back {0} style {1} forwardSpeed {2} owner {3}", back, style, forwardSpeed > 0.1f ? "positive" : "not positive", owner);
            ModLog.Info(string.Format("RidingTestHooks.ZdoView: {0} (forward_speed {1:0.00})", result, forwardSpeed));
            return result;
        }

        /// <summary>The back-step clip player on the test mount, live: playing, its look, the clip.</summary>
        [TestHook("WelbeTec.backStepLook")]
        private static string BackStepLookNow()
        {
            BackwardWalkPlayer player = _mount != null ? _mount.GetComponent<BackwardWalkPlayer>() : null;
            string result = player != null && player.Playing
                ? string.Format("playing True look {0} clip {1}", player.Look, player.ClipName)
                : "playing False";
            ModLog.Info("RidingTestHooks.BackStepLook: " + result + (player != null ? string.Format(" at {0:0.000} s", player.Phase) : string.Empty));
            return result;
        }

        /// <summary>Remember where the back-step clip is in playback (WelbeTec.clipMark, then step backwards, then WelbeTec.clipRuns).</summary>
        [TestHook("WelbeTec.clipMark")]
        private static string ClipMark()
        {
            BackwardWalkPlayer player = _mount != null ? _mount.GetComponent<BackwardWalkPlayer>() : null;
            // -1 stands for no clip player, and clipRuns then always fails.
            _phaseMark = player != null ? player.Phase : -1f;
            ModLog.Info(string.Format("RidingTestHooks.ClipMark: {0:0.000} s", _phaseMark));
            return string.Format("marked {0:0.000}", _phaseMark);
        }

        /// <summary>Check the clip playback time moved the way the mount steps (dir=backwards|forwards).</summary>
        [TestHook("WelbeTec.clipRuns")]
        private static string ClipRuns(string dir = "backwards")
        {
            BackwardWalkPlayer player = _mount != null ? _mount.GetComponent<BackwardWalkPlayer>() : null;
            float now = player != null ? player.Phase : -1f;
            float half = player != null ? player.Length * 0.5f : 0f;
            float delta = now - _phaseMark;
            // Phase wraps at the clip end, so a jump larger than half the clip counts the other
            // way: length 1.0 s, mark 0.9 s, now 0.1 s gives delta -0.8, which is forwards.
            bool forwards = delta > 0.001f && delta < half || delta < -half;
            bool backwards = delta < -0.001f && delta > -half || delta > half;
            bool ok = player != null && _phaseMark >= 0f && (dir == "forwards" ? forwards : backwards);
            string result = ok ? "ok" : string.Format("bad: clip time {0:0.000} -> {1:0.000} s, wanted {2} (player {3})", _phaseMark, now, dir, player != null);
            ModLog.Info(string.Format("RidingTestHooks.ClipRuns({0}): {1:0.000} -> {2:0.000} s -> {3}", dir, _phaseMark, now, result));
            return result;
        }

        /// <summary>The mount's Animator forward_speed, the input to its walk cycle.</summary>
        [TestHook("WelbeTec.walkAnimating")]
        private static string WalkAnimating()
        {
            Animator animator = _mount != null ? _mount.GetComponentInChildren<Animator>() : null;
            // -99 when no Animator is found, which fails the check.
            float forwardSpeed = animator != null ? animator.GetFloat("forward_speed") : -99f;
            string result = forwardSpeed > 0.1f ? "ok" : string.Format("bad: forward_speed {0:0.00}", forwardSpeed);
            ModLog.Info(string.Format("RidingTestHooks.WalkAnimating: forward_speed {0:0.00} -> {1}", forwardSpeed, result));
            return result;
        }

        /// <summary>Get off and remove the test mount.</summary>
        [TestHook("WelbeTec.rideReset")]
        private static string RideReset()
        {
            // Injected input, stick and camera are cleared before dismounting so nothing keeps
            // driving a mount that is going away.
            RideTestInput.Disarm("rideReset");
            RideTestStick.Disarm("rideReset");
            SideCamera.Hide("rideReset");
            MountActions.ForgetLast("rideReset");
            JumpClipPlayer.LastReport = "none";
            BoulderTestHooks.Remove("rideReset");
            Player player = Player.m_localPlayer;
            if (player != null && player.IsRiding()) { player.StopDoodadControl(); player.AttachStop(); }
            if (_mount != null)
            {
                ZNetView nview = _mount.GetComponent<ZNetView>();
                // Destroying through the view removes the networked object; a plain Unity destroy
                // is used only without a valid view.
                if (nview != null && nview.IsValid()) nview.Destroy();
                else UnityEngine.Object.Destroy(_mount);
            }
            _mount = null;
            // Forgets the forward speed so a later backSpeedRatio cannot reuse a run from the
            // removed mount.
            _forwardSpeed = -1f;
            ModLog.Info("RidingTestHooks.RideReset: done (riding " + (player != null && player.IsRiding()) + ")");
            return "reset";
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A near-vertical vector has no ground direction; world forward is used instead of
            // normalising a near-zero vector.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        #endregion

        private static GameObject _mount;
        private static Vector3 _markPos, _markForward, _markLook;
        private static float _markTime;
        private static float _forwardSpeed = -1f;
        private static float _phaseMark = -1f;
    }

    /// <summary>
    /// A second camera that frames the test mount from its right side, drawn over the main camera.
    /// Named with the mod prefix so nothing mistakes it for Valheim's own camera.
    /// </summary>
    internal sealed class SideCamera : MonoBehaviour
    {
        internal const string ObjectName = "WelbeTec_sideCam";

        private Transform _target;
        private float _metres;

        internal static SideCamera Show(Transform target, float metres)
        {
            Camera main = Camera.main;
            // Reuses an existing object found by name, so repeated Show calls move one camera
            // instead of stacking them.
            GameObject go = GameObject.Find(ObjectName) ?? new GameObject(ObjectName);
            Camera camera = go.GetComponent<Camera>() ?? go.AddComponent<Camera>();
            if (main != null)
            {
                camera.CopyFrom(main);
                // One depth above the main camera so it renders over it.
                camera.depth = main.depth + 1;
            }
            SideCamera follow = go.GetComponent<SideCamera>() ?? go.AddComponent<SideCamera>();
            follow._target = target;
            follow._metres = metres;
            // Placed at once so the first frame already frames the mount.
            follow.LateUpdate();
            ModLog.Info(string.Format("SideCamera: on, {0:0.#} m to the right of {1} (main camera {2})", metres, target != null ? target.name : "<none>", main != null));
            return follow;
        }

        internal static bool Hide(string why)
        {
            GameObject go = GameObject.Find(ObjectName);
            if (go != null) Destroy(go);
            ModLog.Info(string.Format("SideCamera: off ({0}, was there {1})", why, go != null));
            return go != null;
        }

        private void LateUpdate()
        {
            // Stays where it was once the target is gone.
            if (_target == null) return;
            // Aims 1.2 m above the mount's pivot from metres to its right and 0.8 m higher: metres
            // 9 puts the camera 9 m out and 2.0 m up.
            Vector3 lookAt = _target.position + Vector3.up * 1.2f;
            transform.position = lookAt + _target.right * _metres + Vector3.up * 0.8f;
            transform.LookAt(lookAt);
            ModLog.Every("SideCamera.LateUpdate", 2.0, string.Format("SideCamera: at {0} looking at {1}", transform.position, _target.name));
        }
    }
}
