/*
 * Drives riding tests through named hooks that share static state. MountSpawn creates and stores
 * TestMount, every later hook reads it through the Mount and Saddle properties, and RideReset
 * clears it. Mark records the mount's position and flat forward, the player's flat look and the
 * time, and Moved, FacingKept and BackSpeedRatio measure against that mark, so Mark has to run
 * before the movement being checked. Moved with "forward" stores a speed that BackSpeedRatio
 * divides by, and ClipMark stores a clip time that ClipRuns compares with. Inputs are faked by
 * arming RideTestInput or RideTestStick for some seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using WelbeTec.Features.Riding.Infrastructure;
using WelbeTec.Configuration;
using KydlCore.Common;

namespace WelbeTec.Testing.TestHooks
{
    /// <summary>
    /// Test-build levers for the riding tests: they spawn a mount, tame and saddle it,
    /// get on it, and ask questions about how it moves and how it is animated.
    /// Each check answers "ok" or "bad: why" so a test script can assert on it.
    /// </summary>
    internal static class RidingTestHooks
    {
        /// <summary>Lift above the ground used when spawning, so a mount does not start buried.</summary>
        private const float SpawnLift = 0.1f;

        /// <summary>How far to the mount's right the player is put before getting on.</summary>
        private const float BesideDistance = 2f;

        /// <summary>How long a walk has to go on for the facing and the ratio checks to mean anything.</summary>
        private const float MinWalkSeconds = 0.1f;

        /// <summary>Below this a direction has no direction in it.</summary>
        private const float MinFlatLength = 1e-06f;

        /// <summary>Forward speed above which the mount counts as walking.</summary>
        private const float MinWalkingSpeed = 0.1f;

        [TestHook("WelbeTec.mountSpawn")]
        private static string MountSpawn(string prefab = "Lox", double dz = 18)
        {
            // With no ZNetScene, or no prefab of that name, the hook returns before anything is
            // spawned.
            GameObject source = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (source == null)
            {
                ModLog.Warn("RidingTestHooks.MountSpawn: no prefab '" + prefab + "'");
                return "no prefab " + prefab;
            }
            // The spawn point comes from TestArena.InFront with dz. Its height is replaced below
            // only when the zone system reports ground there.
            Vector3 at = TestArena.InFront(0f, (float)dz);
            float height;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out height))
            {
                at.y = height + SpawnLift;
            }
            // The new object faces world forward, and its reference replaces any earlier
            // TestMount.
            TestMount = Object.Instantiate(source, at, Quaternion.LookRotation(Vector3.forward));
            Character mount = Mount;
            // A prefab without a Character gives a null mount, so taming is skipped and the reply
            // says tamed false.
            mount?.SetTamed(true);
            bool saddled = SaddleUp(TestMount);
            string why = $"spawned {prefab} tamed {mount != null && mount.IsTamed()} "
                       + $"saddled {saddled} at {at.x:0.0},{at.z:0.0}";
            ModLog.Info("RidingTestHooks: " + why);
            return why;
        }

        /// <summary>
        /// Puts a saddle on the mount: writes the saddle flag to its ZDO and sends the
        /// SetSaddle RPC to everybody, then reports whether the ZDO says it is saddled.
        /// </summary>
        private static bool SaddleUp(GameObject mount)
        {
            // The saddle flag is written only through a valid network view. The result is then
            // read back from the ZDO, so a mount without a valid view reports false.
            ZNetView view = mount.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
                view.InvokeRPC(ZNetView.Everybody, "SetSaddle", (object)true);
            }
            bool saddled = view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);
            ModLog.Verbose($"RidingTestHooks.SaddleUp({mount.name}) -> saddled {saddled}");
            return saddled;
        }

        [TestHook("WelbeTec.mountRide")]
        private static string MountRide()
        {
            Player player = Player.m_localPlayer;
            Sadle saddle = Saddle;
            if (player == null || saddle == null)
            {
                ModLog.Warn($"RidingTestHooks.MountRide: player {player != null}, saddle {saddle != null}");
                return "no player or no saddle";
            }
            // Saddle is null whenever TestMount is, so reaching this line means a mount exists.
            // The player is placed 2 m to the mount's right.
            Vector3 beside = TestMount.transform.position + (TestMount.transform.right * BesideDistance);
            player.transform.position = beside;
            // The Rigidbody gets the same position and zero velocity, so the physics body starts
            // at rest at the same spot as the transform.
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = beside;
                body.linearVelocity = Vector3.zero;
            }
            // IsRiding is read right after Interact, so the reply shows whether getting on took
            // effect at once.
            saddle.Interact(player, false, false);
            string why = $"riding {player.IsRiding()}";
            ModLog.Info("RidingTestHooks.MountRide: " + why);
            return why;
        }

        [TestHook("WelbeTec.rideInput")]
        private static string RideInput(double x, double z, double seconds, bool run = false)
        {
            RideTestInput.Arm((float)x, (float)z, (float)seconds, run);
            // The reply comes from RideTestInput.Armed after arming, not from the arguments.
            return RideTestInput.Armed ? "armed" : "not armed";
        }

        [TestHook("WelbeTec.stick")]
        private static string Stick(double x, double y, double seconds)
        {
            RideTestStick.Arm((float)x, (float)y, (float)seconds);
            // With zero or negative seconds the expiry is not after the current time, so this
            // answers "not armed".
            return RideTestStick.Armed ? "armed" : "not armed";
        }

        [TestHook("WelbeTec.sideCam")]
        private static string SideCam(double metres = 9)
        {
            if (TestMount == null)
            {
                ModLog.Warn("RidingTestHooks.SideCam: no test mount");
                return "no mount";
            }
            // metres is the camera's distance to the mount's right.
            SideCamera.Show(TestMount.transform, (float)metres);
            return "side camera on";
        }

        [TestHook("WelbeTec.sideCamOff")]
        private static string SideCamOff()
        {
            SideCamera.Hide("sideCamOff");
            return "side camera off";
        }

        [TestHook("WelbeTec.mark")]
        private static string Mark()
        {
            Character mount = Mount;
            Player player = Player.m_localPlayer;
            if (mount == null || player == null)
            {
                ModLog.Warn("RidingTestHooks.Mark: no mount or no player");
                return "no mount";
            }
            // Position, directions and time are stored together. The directions are flattened, so
            // slopes and camera pitch do not count.
            _markPos = mount.transform.position;
            _markForward = Flat(mount.transform.forward);
            _markLook = Flat(player.GetLookDir());
            _markTime = Time.time;
            ModLog.Info($"RidingTestHooks.Mark: at {_markPos} forward {_markForward} look {_markLook}");
            return "marked";
        }

        [TestHook("WelbeTec.moved")]
        private static string Moved(string dir, double min)
        {
            Character mount = Mount;
            if (mount == null)
            {
                return "bad: no mount";
            }
            // Vertical change is dropped, so climbing or sinking counts for no direction.
            Vector3 delta = mount.transform.position - _markPos;
            delta.y = 0f;
            // Cross(up, look) points to the right of the marked look: a look of (0,0,1) gives
            // (1,0,0). A delta of (0.5,0,3) then gives along 3 and side 0.5.
            Vector3 right = Vector3.Cross(Vector3.up, _markLook);
            float along = Vector3.Dot(delta, _markLook);
            float side = Vector3.Dot(delta, right);
            float time = Time.time - _markTime;
            bool moved = MovedThat(dir, along, side, delta.magnitude, min);
            string why = $"along {along:0.00} m, side {side:0.00} m, total {delta.magnitude:0.00} m in {time:0.0} s";
            // Only a forward check longer than 0.1 s records a speed. For example, 6 m in 2 s
            // stores 3 m/s for BackSpeedRatio.
            if (dir == "forward" && time > MinWalkSeconds)
            {
                _forwardSpeed = along / time;
            }
            // The bad answer carries the measured distances, so a failing script shows how far the
            // mount went.
            string result = moved ? "ok" : $"bad: {dir} >= {min:0.##} m expected - {why}";
            ModLog.Info($"RidingTestHooks.Moved({dir}, {min:0.##}): {(moved ? "ok" : "bad")} - {why}");
            return result;
        }

        /// <summary>
        /// forward, back, right and left need the named axis to reach min and to beat the other
        /// axis. still passes when the whole flat distance is at most min, and any other word
        /// fails.
        /// </summary>
        private static bool MovedThat(string dir, float along, float side, float total, double min)
        {
            bool moved;
            switch (dir)
            {
                case "forward": moved = Dominant(along, side, min); break;
                case "back": moved = Dominant(-along, side, min); break;
                case "right": moved = Dominant(side, along, min); break;
                case "left": moved = Dominant(-side, along, min); break;
                case "still": moved = total <= min; break;
                default: moved = false; break;
            }
            ModLog.Verbose($"RidingTestHooks.MovedThat({dir}): along {along:0.00}, side {side:0.00}, "
                + $"total {total:0.00} -> {moved}");
            return moved;
        }

        private static bool Dominant(float main, float other, double min)
        {
            // With min 2: main 3 and other 0.5 passes; main 3 and other -3.2 fails because the
            // other axis is larger; main 1.5 fails on min.
            bool moved = main >= min && Mathf.Abs(other) < main;
            ModLog.Verbose($"RidingTestHooks.Dominant(main={main:0.00}, other={other:0.00}, "
                + $"min={min:0.##}) -> {moved}");
            return moved;
        }

        [TestHook("WelbeTec.facingKept")]
        private static string FacingKept(double maxDeg)
        {
            Character mount = Mount;
            // Without a mount the angle is set to 999, which fails any smaller limit.
            // Vector3.Angle gives 0 to 180 degrees, so a left turn and a right turn count the
            // same.
            float turned = (mount != null) ? Vector3.Angle(_markForward, Flat(mount.transform.forward)) : 999f;
            string result = turned <= maxDeg ? "ok" : $"bad: turned {turned:0.0} deg (max {maxDeg:0})";
            ModLog.Info($"RidingTestHooks.FacingKept: turned {turned:0.0} deg, max {maxDeg:0} -> {result}");
            return result;
        }

        [TestHook("WelbeTec.backSpeedRatio")]
        private static string BackSpeedRatio(double lo, double hi)
        {
            Character mount = Mount;
            float time = Time.time - _markTime;
            // Back speed is the distance moved against the marked look, divided by the time since
            // the last Mark, so it covers everything since that Mark. Under 0.1 s it is 0.
            float backSpeed = (mount != null && time > MinWalkSeconds)
                ? -Vector3.Dot(mount.transform.position - _markPos, _markLook) / time : 0f;
            // A forward speed of 0.01 or less gives ratio 0. This includes the -1 left by
            // RideReset or when no speed was measured. Back 1.5 m/s over forward 3 m/s gives 0.5,
            // which passes for lo 0.4 and hi 0.6.
            float ratio = _forwardSpeed > 0.01f ? backSpeed / _forwardSpeed : 0f;
            string result = ratio >= lo && ratio <= hi
                ? "ok"
                : $"bad: ratio {ratio:0.00} (back {backSpeed:0.00} m/s, forward {_forwardSpeed:0.00} m/s), "
                  + $"expected {lo:0.##}-{hi:0.##}";
            // The configured factor is only logged next to the ratio; the check itself uses lo and
            // hi.
            ModLog.Info($"RidingTestHooks.BackSpeedRatio: back {backSpeed:0.00} m/s, forward {_forwardSpeed:0.00} m/s, "
                + $"ratio {ratio:0.00} (factor {ModSettings.BackStepSpeedFactor.Value:0.##}) -> {result}");
            return result;
        }

        [TestHook("WelbeTec.backState")]
        private static string BackState()
        {
            Sadle saddle = Saddle;
            // The local MountSteering state and the shared ZDO flag are reported side by side, so
            // a test can see whether they agree.
            MountSteerState state = saddle != null ? MountSteering.Find(saddle) : null;
            ZNetView view = TestMount != null ? TestMount.GetComponent<ZNetView>() : null;
            bool zdoBack = view != null && view.IsValid() && view.GetZDO().GetBool("WelbeTec_back", false);
            string why = state != null
                ? $"back {state.Back} style {state.Style} zdoBack {zdoBack}"
                : $"no state zdoBack {zdoBack}";
            ModLog.Info("RidingTestHooks.BackState: " + why);
            return why;
        }

        /// <summary>
        /// Reads what the mount's ZDO shares about the back-step: the direction, the style,
        /// whether the synced forward speed is positive, and who owns the ZDO.
        /// </summary>
        [TestHook("WelbeTec.zdoView")]
        private static string ZdoView()
        {
            ZNetView view = TestMount != null ? TestMount.GetComponent<ZNetView>() : null;
            ZDO zdo = (view != null && view.IsValid()) ? view.GetZDO() : null;
            if (zdo == null)
            {
                ModLog.Warn("RidingTestHooks.ZdoView: no mount ZDO");
                return "no zdo";
            }
            bool back = zdo.GetBool("WelbeTec_back", false);
            // Missing keys read as false, -1 and -99, so a ZDO never written with these keys shows
            // back False style -1.
            int style = zdo.GetInt("WelbeTec_style", -1);
            // An unset value of -99 falls under the walking threshold and reads as "not positive".
            // Only that class is returned; the number itself is logged.
            float speed = zdo.GetFloat(438569 + ZSyncAnimation.GetHash("forward_speed"), -99f);
            // "me" when this session owns the ZDO, otherwise the owner's id.
            string owner = zdo.GetOwner() == ZDOMan.GetSessionID() ? "me" : zdo.GetOwner().ToString();
            string why = $"back {back} style {style} forwardSpeed "
                       + (speed > MinWalkingSpeed ? "positive" : "not positive") + $" owner {owner}";
            ModLog.Info($"RidingTestHooks.ZdoView: {why} (forward_speed {speed:0.00})");
            return why;
        }

        /// <summary>
        /// Whether the mount's back-step clip is playing, and if so its look and clip name.
        /// </summary>
        [TestHook("WelbeTec.backStepLook")]
        private static string BackStepLookNow()
        {
            BackwardWalkPlayer player = TestMount != null ? TestMount.GetComponent<BackwardWalkPlayer>() : null;
            // Look and clip name are given only while the clip plays, but the phase is logged
            // whenever a back-step player exists.
            string why = (player != null && player.Playing)
                ? $"playing {player.Playing} look {player.Look} clip {player.ClipName}"
                : $"playing {player != null && player.Playing}";
            ModLog.Info("RidingTestHooks.BackStepLook: " + why
                + (player != null ? $" at {player.Phase:0.000} s" : string.Empty));
            return why;
        }

        /// <summary>
        /// Marks the back-step clip's current time, so <see cref="ClipRuns"/> can tell
        /// later whether it has moved on.
        /// </summary>
        [TestHook("WelbeTec.clipMark")]
        private static string ClipMark()
        {
            BackwardWalkPlayer player = TestMount != null ? TestMount.GetComponent<BackwardWalkPlayer>() : null;
            // -1 records that there was no back-step player, and ClipRuns then rejects it.
            _phaseMark = (player != null) ? player.Phase : -1f;
            ModLog.Info($"RidingTestHooks.ClipMark: {_phaseMark:0.000} s");
            return $"marked {_phaseMark:0.000}";
        }

        /// <summary>
        /// Whether the clip's time has moved since <see cref="ClipMark"/>, going the way the
        /// direction wants: "forwards" one way round the loop, "backwards" the other. A fixed
        /// frame would move neither way by itself.
        /// </summary>
        [TestHook("WelbeTec.clipRuns")]
        private static string ClipRuns(string dir = "backwards")
        {
            BackwardWalkPlayer player = TestMount != null ? TestMount.GetComponent<BackwardWalkPlayer>() : null;
            float now = (player != null) ? player.Phase : -1f;
            // Half the clip length is the wrap limit for ClipGoes. With no player it is 0, and the
            // check fails anyway.
            float half = (player != null) ? player.Length * 0.5f : 0f;
            float delta = now - _phaseMark;
            // A missing player or a negative mark fails before the direction is looked at.
            bool runs = player != null && _phaseMark >= 0f && ClipGoes(delta, half, dir);
            string why = runs ? "ok"
                : $"bad: clip time {_phaseMark:0.000} -> {now:0.000} s, wanted {dir} (player {player != null})";
            ModLog.Info($"RidingTestHooks.ClipRuns({dir}): {_phaseMark:0.000} -> {now:0.000} s -> {why}");
            return why;
        }

        /// <summary>
        /// Whether the clip's time change points the way the direction wants. A change of
        /// more than half the clip's length is taken as a wrap round the loop, so it counts
        /// for the opposite direction.
        /// </summary>
        private static bool ClipGoes(float delta, float half, string dir)
        {
            // With a 1 s clip (half 0.5): mark 0.9 and now 0.1 give delta -0.8, a wrap, so
            // forwards. Mark 0.3 and now 0.2 give -0.1, so backwards. A change within 0.001 counts
            // as neither.
            bool forward = (delta > Epsilon && delta < half) || delta < -half;
            bool backward = (delta < -Epsilon && delta > -half) || delta > half;
            bool goes = dir == "forwards" ? forward : backward;
            ModLog.Verbose($"RidingTestHooks.ClipGoes(delta={delta:0.000}, half={half:0.000}, {dir}) -> {goes}");
            return goes;
        }

        /// <summary>
        /// Whether the mount's animator shows a positive forward speed. A bad says the walk
        /// is not being animated.
        /// </summary>
        [TestHook("WelbeTec.walkAnimating")]
        private static string WalkAnimating()
        {
            // Only the first Animator among the mount's children is read. Without one the speed is
            // -99 and the check fails.
            Animator animator = TestMount != null ? TestMount.GetComponentInChildren<Animator>() : null;
            float speed = animator != null ? animator.GetFloat("forward_speed") : -99f;
            string why = speed > MinWalkingSpeed
                ? "ok" : $"bad: forward_speed {speed:0.00}";
            ModLog.Info($"RidingTestHooks.WalkAnimating: forward_speed {speed:0.00} -> {why}");
            return why;
        }

        [TestHook("WelbeTec.rideReset")]
        private static string RideReset()
        {
            // Fake inputs and the side camera are cleared first, so nothing keeps steering or
            // showing the old mount into the next test.
            RideTestInput.Disarm("rideReset");
            RideTestStick.Disarm("rideReset");
            SideCamera.Hide("rideReset");
            MountActions.ForgetLast("rideReset");
            JumpClipPlayer.LastReport = "none";
            BoulderTestHooks.Remove("rideReset");
            Player player = Player.m_localPlayer;
            // The player gets off before the mount is destroyed.
            if (player != null && player.IsRiding())
            {
                player.StopDoodadControl();
                player.AttachStop();
            }
            if (TestMount != null)
            {
                // A mount with a valid ZNetView is removed through it; otherwise Object.Destroy
                // removes the GameObject.
                ZNetView view = TestMount.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) view.Destroy();
                else Object.Destroy(TestMount);
            }
            TestMount = null;
            // -1 means no forward speed, so BackSpeedRatio answers ratio 0 until a new forward
            // Moved runs.
            _forwardSpeed = -1f;
            ModLog.Info($"RidingTestHooks.RideReset: done (riding {player != null && player.IsRiding()})");
            return "reset";
        }

        /// <summary>
        /// Set by MountSpawn and cleared by RideReset. The other hooks treat null as no mount.
        /// </summary>
        internal static GameObject TestMount { get; private set; }

        private static Character Mount => TestMount != null ? TestMount.GetComponent<Character>() : null;

        /// <summary>
        /// Passing true includes inactive children, so a disabled saddle object is still found.
        /// </summary>
        private static Sadle Saddle => TestMount != null ? TestMount.GetComponentInChildren<Sadle>(true) : null;

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A vector with almost no flat part, such as straight up, falls back to world forward
            // rather than being normalised from near zero.
            return v.sqrMagnitude > MinFlatLength ? v.normalized : Vector3.forward;
        }

        private static Vector3 _markPos;
        private static Vector3 _markForward;
        private static Vector3 _markLook;
        private static float _markTime;
        /// <summary>
        /// -1 until a forward Moved records a speed, and again after RideReset.
        /// </summary>
        private static float _forwardSpeed = -1f;
        /// <summary>
        /// The back-step clip's time when <see cref="ClipMark"/> last ran; -1 until it has.
        /// </summary>
        private static float _phaseMark = -1f;
        /// <summary>Smallest change in clip time that counts as the clip moving.</summary>
        private const float Epsilon = 0.001f;
    }
}
