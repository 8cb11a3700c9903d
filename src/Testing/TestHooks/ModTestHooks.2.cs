using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Bootstrap;
using WelbeTec.Features.Riding.Infrastructure;

namespace WelbeTec.Testing.TestHooks;

/// <summary>
/// Test hooks registered through TestBridge.  Hook names carry the WelbeTec. prefix.
/// </summary>
static internal class ModTestHooks
{
  //  Moves the local player into the test arena; see KydlCore.Common.TestArena.
  [TestHook ("WelbeTec.arena")]
  static string Arena ()
  {
    return TestArena.MovePlayer ();
  }

  //  Runs the mod's own in-game self-tests (InGameTests) remotely; see KydlCore.Common.TestLabSupport.RunInGameTests.
  [TestHook ("WelbeTec.selftest")]
  static string SelfTest ()
  {
    return TestLabSupport.RunInGameTests (typeof (InGameTests), true);
  }

  /// <summary>
  /// Reports whether a feature is installed and running (WelbeTec.featureRunning).
  /// </summary>
  [TestHook ("WelbeTec.featureRunning")]
  static bool FeatureRunning (string id)
  {
    // False when no installer is present.
    var running = ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning (id);
    ModLog.Verbose ($"ModTestHooks.FeatureRunning: '{id}' running {running} (installer {(ModInstaller.Current != null ? "present" : "missing")})");
    return running;
  }
}


/// <summary>
/// Test hooks for the spawned test mount's riding, actions and tuning.
/// </summary>
static internal class MountActionTestHooks
{
  /// <summary>
  /// Unity's bool conversion treats a destroyed test mount as missing.
  /// </summary>
  static Character Mount => RidingTestHooks.TestMount
    ? RidingTestHooks.TestMount.GetComponent<Character> ()
    : null;


  [TestHook ("WelbeTec.riding")]
  static string Riding ()
  {
    var rider = Player.m_localPlayer;
    var riding = rider != null && rider.IsRiding ();
    ModLog.Info ($"MountActionTestHooks.Riding: player {rider != null}, riding {riding}, attached {rider != null && rider.IsAttached ()}");
    return $"riding {riding}";
  }

  /// <summary>
  /// Marks the current height of the spawned test mount and starts sampling its highest point.
  /// </summary>
  [TestHook ("WelbeTec.airMark")]
  static string AirMark ()
  {
    var mount = Mount;
    if (mount == null) {
      ModLog.Warn ("MountActionTestHooks.AirMark: no test mount");
      return "no mount";
    }

    // Reuses an existing sampler, so repeated airMark calls do not stack components.
    var sampler = mount.GetComponent<AirSampler> () ?? mount.gameObject.AddComponent<AirSampler> ();
    sampler.Begin ();
    var report = $"air marked at {sampler.StartY:0.00} m";
    ModLog.Info ($"MountActionTestHooks.AirMark: {mount.m_name} {report}");
    return report;
  }

  /// <summary>
  /// Reports whether the mount rose at least a minimum above the height marked by WelbeTec.airMark.
  /// </summary>
  [TestHook ("WelbeTec.airPeak")]
  static string AirPeak (double min)
  {
    var sampler = (Mount != null) ? Mount.GetComponent<AirSampler> () : null;
    // -1 when there is no mount or sampler, so any non-negative min reports bad. Start 12.0, peak
    // 13.5 gives rose 1.5, which passes min 1.2.
    var rose = (sampler != null) ? sampler.PeakY - sampler.StartY : -1f;
    var ok = rose >= min;
    var report = ok ? "ok" : $"bad: rose {rose:0.00} m, {min:0.##} m expected (sampler {sampler != null})";
    ModLog.Info ($"MountActionTestHooks.AirPeak({min:0.##}): rose {rose:0.00} m -> {report}");
    return report;
  }

  [TestHook ("WelbeTec.lastMountAction")]
  static string LastMountAction ()
  {
    var desc = MountActions.LastAction;
    // Read first, then ForgetLast, so this returns the action as it stood before it is forgotten.
    MountActions.ForgetLast ("lastMountAction hook");
    ModLog.Info ($"MountActionTestHooks.LastMountAction: {desc}");
    return desc;
  }

  /// <summary>
  /// Reports whether the spawned test mount is idle (not attacking).
  /// </summary>
  [TestHook ("WelbeTec.mountIdle")]
  static string MountIdle ()
  {
    var mount = Mount;
    var state = (mount == null) ? "no mount" : (mount.InAttack () ? "in attack" : "idle");
    // Logs at most as often as ModLog.IsDue allows with 1.0, so frequent polling does not flood
    // the log.
    if (ModLog.IsDue ("MountActionTestHooks.MountIdle", 1.0))
      ModLog.Verbose ($"MountActionTestHooks.MountIdle: {state}");
    return state;
  }

  /// <summary>
  /// Reports whether the spawned test mount has a jump clip player, and the last jump clip report
  /// (WelbeTec.jumpClip).
  /// </summary>
  [TestHook ("WelbeTec.jumpClip")]
  static string JumpClip ()
  {
    // Uses TestMount directly, so it does not need a Character component.
    var playing = RidingTestHooks.TestMount != null && RidingTestHooks.TestMount.GetComponent<JumpClipPlayer> () != null;
    var report = $"playing {playing}, last {JumpClipPlayer.LastReport}";
    ModLog.Info ($"MountActionTestHooks.JumpClip: {report}");
    return report;
  }

  /// <summary>
  /// Reports the spawned test mount's riding tuning (WelbeTec.rideTuning).
  /// </summary>
  [TestHook ("WelbeTec.rideTuning")]
  static string RideTuning ()
  {
    var mount = Mount;
    // Includes inactive children. A missing saddle shows drain as -1.
    var saddle = mount != null ? mount.GetComponentInChildren<Sadle> (true) : null;
    if (mount == null) {
      ModLog.Warn ("MountActionTestHooks.RideTuning: no test mount");
      return "no mount";
    }
    var report = $"tuned {MountTuning.IsTuned (mount)} acceleration={mount.m_acceleration:0.##} " +
      $"turn={mount.m_turnSpeed:0.#} deg/s runTurn={mount.m_runTurnSpeed:0.#} deg/s " +
      $"run={mount.m_runSpeed:0.##} m/s drain={(saddle != null ? saddle.m_runStaminaDrain : -1f):0.##}/s " +
      $"jump={mount.m_jumpForce:0.##} m/s";
    ModLog.Info ($"MountActionTestHooks.RideTuning: {mount.m_name} {report}");
    return report;
  }

  /// <summary>
  /// Reports whether the spawned test mount's horizontal speed is within a range, and whether it is running
  /// (WelbeTec.speed).
  /// </summary>
  [TestHook ("WelbeTec.speed")]
  static string Speed (double min, double max)
  {
    var mount = Mount;
    var vel = (mount != null) ? mount.GetVelocity () : Vector3.zero;
    // Horizontal only; vertical speed from jumps or falls is ignored. Velocity (3, -2, 4) gives 5
    // m/s.
    var speed = new Vector2 (vel.x, vel.z).magnitude;
    // With no mount the result is bad even when the range includes 0.
    var ok = mount != null && speed >= min && speed <= max;
    var report = ok ? "ok" : $"bad: {speed:0.00} m/s, {min:0.##}..{max:0.##} m/s expected (mount {mount != null}, run {mount != null && mount.IsRunning ()})";
    ModLog.Info ($"MountActionTestHooks.Speed({min:0.##}..{max:0.##}): {speed:0.00} m/s, running {mount != null && mount.IsRunning ()} -> {(ok ? "ok" : "bad")}");
    return report;
  }
}


/// <summary>
/// Test hooks that spawn a target just ahead of the spawned test mount and report its health, and
/// check that the local player's own health is unchanged.
/// </summary>
static internal class MountTargetTestHooks
{
  static Character _target;
  static float _targetStart;
  static float _riderStart;

  /// <summary>
  /// Spawns a prefab just ahead of the test mount at the mount's own radius plus a gap, and disables
  /// its AI (WelbeTec.targetSpawn), recording its starting health.
  /// </summary>
  [TestHook ("WelbeTec.targetSpawn")]
  static string TargetSpawn (string prefab = "Boar", double gap = 1.2)
  {
    var mount = RidingTestHooks.TestMount ? RidingTestHooks.TestMount.GetComponent<Character> () : null;
    var asset = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab (prefab) : null;
    if (mount == null || asset == null) {
      ModLog.Warn ($"MountTargetTestHooks.TargetSpawn: mount {mount != null}, prefab '{prefab}' {asset != null}");
      return "no mount or no prefab";
    }

    var forward = mount.transform.forward;
    // Flattening keeps the target level with the mount on a slope. A forward pointing straight up
    // normalizes to zero, which would spawn the target on the mount.
    forward.y = 0f;
    forward.Normalize ();
    // Measured from the mount's centre: radius 1.5 plus gap 1.2 puts the target 2.7 m ahead.
    var distance = mount.GetRadius () + (float) gap;
    var point = mount.transform.position + forward * distance;
    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight (point, out var ground))
      point.y = ground + 0.1f;
    // Faces back toward the mount.
    var spawned = Object.Instantiate (asset, point, Quaternion.LookRotation (-forward));
    _target = spawned.GetComponent<Character> ();
    var ai = spawned.GetComponent<BaseAI> ();
    // With AI off the target stays where it spawned and does not fight back.
    if (ai != null) ai.enabled = false;
    _targetStart = (_target != null) ? _target.GetHealth () : -1f;
    var report = $"target {prefab} health {_targetStart:0} at {distance:0.0} m (mount radius {mount.GetRadius ():0.0} m), AI off {ai != null}";
    ModLog.Info ($"MountTargetTestHooks.TargetSpawn: {report}");
    return report;
  }

  /// <summary>
  /// Reports whether the spawned test target is hit or removed - dead, or below its recorded
  /// starting health (WelbeTec.targetHit).
  /// </summary>
  [TestHook ("WelbeTec.targetHit")]
  static string TargetHit ()
  {
    // A destroyed Character compares equal to null in Unity, so a removed target counts as hit.
    var gone = _target == null || _target.IsDead ();
    var now = gone ? 0f : _target.GetHealth ();
    // The 0.01 margin ignores float noise: start 100 with now 99.995 is not a hit.
    var landed = gone || now < _targetStart - 0.01f;
    var report = landed ? "ok" : $"bad: target health {now:0.#} of {_targetStart:0.#}, not hit";
    ModLog.Info ($"MountTargetTestHooks.TargetHit: health {_targetStart:0.#} -> {now:0.#} (dead or removed {gone}) -> {(landed ? "ok" : "bad")}");
    return report;
  }

  /// <summary>
  /// Records the local player's starting health (WelbeTec.riderMark).
  /// </summary>
  [TestHook ("WelbeTec.riderMark")]
  static string RiderMark ()
  {
    var player = Player.m_localPlayer;
    // -1 when there is no player, so a later riderUnhurt compares against -1.
    _riderStart = (player != null) ? player.GetHealth () : -1f;
    ModLog.Info ($"MountTargetTestHooks.RiderMark: rider health {_riderStart:0.#}");
    return $"rider at {_riderStart:0}";
  }

  /// <summary>
  /// Reports whether the local player still has its recorded starting health
  /// (WelbeTec.riderUnhurt).
  /// </summary>
  [TestHook ("WelbeTec.riderUnhurt")]
  static string RiderUnhurt ()
  {
    var player = Player.m_localPlayer;
    var now = (player != null) ? player.GetHealth () : -1f;
    // Any health at or above the mark passes, so healing counts as unhurt. With no player this is
    // always bad.
    var safe = player != null && now >= _riderStart - 0.01f;
    var report = safe ? "ok" : $"bad: rider health {now:0.#} of {_riderStart:0.#}";
    ModLog.Info ($"MountTargetTestHooks.RiderUnhurt: {_riderStart:0.#} -> {now:0.#} -> {(safe ? "ok" : "bad")}");
    return report;
  }
}


/// <summary>
/// Test hooks that put another player's character on the spawned test mount as its rider.
/// </summary>
static internal class PeerRiderTestHooks
{
  /// <summary>
  /// Sets another player's character as the test mount's user, seats it with a PeerSeat and tracks
  /// the mount with the flight recorder (WelbeTec.peerRider).
  /// </summary>
  [TestHook ("WelbeTec.peerRider")]
  static string PeerRider ()
  {
    var mount = RidingTestHooks.TestMount;
    var view = mount != null ? mount.GetComponent<ZNetView> () : null;
    var local = Player.m_localPlayer;
    if (view == null || !view.IsValid () || local == null || ZNet.instance == null) {
      ModLog.Warn ($"PeerRiderTestHooks.PeerRider: mount {view != null && view.IsValid ()}, player {local != null}, ZNet {ZNet.instance != null}");
      return "no mount or no player";
    }

    //  The first character ZDO that is not owned by the local player.
    var mine = local.GetZDOID ().UserID;
    ZDO peer = null;
    var all = 0;
    foreach (var zdo in ZNet.instance.GetAllCharacterZDOS ()) {
      all++;
      // Compares the owning user id only, so the first character of any other user is taken.
      if (zdo.m_uid.UserID != mine) {
        peer = zdo;
        break;
      }
    }
    if (peer == null) {
      ModLog.Warn ($"PeerRiderTestHooks.PeerRider: no other player's character among {all} (mine {mine})");
      return "no other player";
    }

    // The game reads the mount's user from this ZDO value.
    view.GetZDO ().Set (ZDOVars.s_user, peer.m_uid.UserID);
    var seat = mount.GetComponent<PeerSeat> () ?? mount.AddComponent<PeerSeat> ();
    var seated = seat.Begin (peer);
    var tracked = TrackMount (mount);
    var report = $"user set {peer.m_uid.UserID}, seated {seated}, rider {Vector3.Distance (peer.GetPosition (), mount.transform.position):0.0} m from the mount (saddle range 10 m), owner me {view.IsOwner ()}, tracked {tracked}";
    ModLog.Info ($"PeerRiderTestHooks.PeerRider: {report}");
    return report;
  }

  //  Registers the peer-ridden mount with KydlCore's flight recorder, which reports the mount's state
  //  through MountFacts.
  static bool TrackMount (GameObject mount)
  {
    var saddle = mount.GetComponentInChildren<Sadle> ();
    var ai = mount.GetComponent<MonsterAI> ();
    var character = mount.GetComponent<Character> ();
    if (saddle == null || ai == null || character == null) {
      ModLog.Warn ($"PeerRiderTestHooks.TrackMount: saddle {saddle != null}, MonsterAI {ai != null}, character {character != null} - not tracked");
      // Always false here, since one of the three is null.
      return saddle != null && ai != null && character != null;
    }

    var tracked = KydlCore.Features.Diagnostics.Contracts.FlightRecorder.Track (character, "WelbeTec peer-ridden test mount",
      () => MountFacts (saddle, ai, character));
    ModLog.Verbose ($"PeerRiderTestHooks.TrackMount: {mount.name} tracked {tracked} - {MountFacts (saddle, ai, character)}");
    return tracked;
  }

  //  The saddle's user, speed and control direction, the mount's move, run and follow state, and the
  //  monster AI's target, alert and random-move state.
  static string MountFacts (Sadle saddle, MonsterAI ai, Character character)
  {
    // Private fields are matched by string at runtime, so a renamed game field is not caught at
    // compile time.
    var sadle = Traverse.Create (saddle);
    var aiTraverse = Traverse.Create (ai);
    var control = sadle.Field ("m_controlDir").GetValue<Vector3> ();
    var move = character.GetMoveDir ();
    var follow = ai.GetFollowTarget ();
    var target = aiTraverse.Field ("m_targetCreature").GetValue<Character> ();
    return $"validUser={saddle.HaveValidUser ()} speed={sadle.Field ("m_speed").GetValue ()} " +
      $"control=({control.x:0.##},{control.z:0.##}) " +
      $"move=({move.x:0.##},{move.z:0.##}) run={character.IsRunning ()} follow={(follow != null ? follow.name : "none")} " +
      $"target={(target != null ? target.m_name : "none")} alerted={ai.IsAlerted ()} randomTarget={aiTraverse.Field ("m_randomMoveTarget").GetValue<Vector3> ()} " +
      $"reachedRandom={aiTraverse.Field ("m_reachedRandomMoveTarget").GetValue<bool> ()}";
  }
}


/// <summary>
/// Keeps another player's character ZDO on the saddle's attach point every frame and sets its riding
/// animation while it is seated (WelbeTec.peerRider).  Stops after MaxSeconds, or when the saddle or
/// the rider is gone.
/// </summary>
sealed class PeerSeat : MonoBehaviour
{
  const float MaxSeconds = 120f;
  //  ZSyncAnimation's bool key offset, mirrored here to set and clear the key on the ZDO.
  const int ZsyncBoolKey = 438569;

  Sadle _saddle;
  ZDO _rider;
  /// <summary>
  /// Kept apart from _rider so LiveRider can still look the id up after _rider has been replaced.
  /// </summary>
  ZDOID _riderId;
  GameObject _riderObject;
  int _animKey;
  float _until;

  /// <summary>The rider's ZDO, or null once it is gone.</summary>
  internal ZDO Rider => _rider;

  /// <summary>Puts the rider on the saddle's attach point and starts following the ZDO; false when
  ///   there is no saddle attach point or no rider (WelbeTec.peerRider).</summary>
  internal bool Begin (ZDO rider)
  {
    _saddle = GetComponentInChildren<Sadle> (true);
    _rider = rider;
    _riderId = rider != null ? rider.m_uid : ZDOID.None;
    // Null when the rider's character is not instantiated here; then only the ZDO is moved.
    _riderObject = ZNetScene.instance != null && rider != null ? ZNetScene.instance.FindInstance (rider.m_uid) : null;
    // 0 means no key was set. OnDestroy relies on that to skip clearing when there was no saddle.
    _animKey = _saddle != null ? ZsyncBoolKey + ZSyncAnimation.GetHash (_saddle.m_attachAnimation) : 0;
    // Hard stop. Begin at 30 s means the seat ends after 150 s even if the rider stays.
    _until = Time.time + MaxSeconds;
    var seated = _saddle != null && _saddle.m_attachPoint != null && _rider != null;
    //  Sets the riding animation on the rider's ZDO right away.
    if (seated)
      _rider.Set (_animKey, 1);
    ModLog.Info ($"PeerSeat.Begin: saddle {_saddle != null}, attach point {_saddle != null && _saddle.m_attachPoint != null}, rider {_rider?.m_uid.ToString () ?? "<none>"}, rider object {_riderObject != null}, animation '{(_saddle != null ? _saddle.m_attachAnimation : "<none>")}' -> {seated}");
    return seated;
  }

  ZDO LiveRider ()
  {
    //  Same object only: the id alone may name a different ZDO.
    var zdo = ZNet.instance != null && ZDOMan.instance != null && _riderId != ZDOID.None ? ZDOMan.instance.GetZDO (_riderId) : null;
    // Null whenever ZNet or ZDOMan is missing, so LateUpdate also stops when the network shuts
    // down.
    var live = zdo != null && zdo == _rider && zdo.m_uid == _riderId ? zdo : null;
    if (live == null && ModLog.IsDue ("PeerSeat.LiveRider", 2.0))
      ModLog.Verbose ($"PeerSeat.LiveRider: rider {_riderId} gone (ZNet {ZNet.instance != null}, ZDOMan {ZDOMan.instance != null}, found {zdo != null}, same object {zdo == _rider})");
    return live;
  }

  /// <summary>
  /// Runs in LateUpdate, after every Update in the frame, so the seat position overrides whatever
  /// moved the rider earlier in the frame.
  /// </summary>
  void LateUpdate ()
  {
    var rider = LiveRider ();
    if (_saddle == null || _saddle.m_attachPoint == null || rider == null || Time.time > _until) {
      ModLog.Info ($"PeerSeat: stops (saddle {_saddle != null}, rider {_riderId} live {rider != null}, expired {Time.time > _until})");
      // Stores the live result before Destroy, because OnDestroy only clears the riding animation
      // when _rider is non-null. A rider that is already gone gets no clear.
      _rider = rider;
      Destroy (this);
      return;
    }

    var attach = _saddle.m_attachPoint;
    // Sets both the ZDO and the loaded instance. The ZDO is what syncs, and the instance would
    // otherwise show the old pose until the next sync.
    rider.SetPosition (attach.position);
    rider.SetRotation (attach.rotation);
    if (_riderObject != null)
      _riderObject.transform.SetPositionAndRotation (attach.position, attach.rotation);
    ModLog.Every ("PeerSeat.LateUpdate", 2.0, $"PeerSeat: rider {rider.m_uid} on the saddle of {name} at {attach.position}, object {_riderObject != null}");
  }

  void OnDestroy ()
  {
    //  Clears the riding animation that Begin set on the rider's ZDO.
    var rider = _rider != null ? LiveRider () : null;
    // The key is cleared only on a live rider. Clearing it on a reused id could touch another
    // character's animation.
    if (rider != null && _animKey != 0)
      rider.Set (_animKey, 0);
    ModLog.Info ($"PeerSeat.OnDestroy: rider {_riderId} off the saddle of {name} (riding animation cleared {rider != null && _animKey != 0})");
  }
}


/// <summary>
/// Test-only move input: while armed, Apply replaces the move direction and run flag.
/// </summary>
static internal class RideTestInput
{
  /// <summary>
  /// _until starts at -1 and Time.time is never negative, so this is never armed before Arm. Arm
  /// with seconds of zero or less leaves it unarmed. Arm at 10 s for 3 s is armed until 13 s.
  /// </summary>
  internal static bool Armed => Time.time < _until;
  static Vector3 _move;
  static bool _run;
  static float _until = -1f;

  internal static void Arm (float x, float z, float seconds, bool run)
  {
    _move = new Vector3 (x, 0f, z);
    _run = run;
    _until = Time.time + seconds;
    ModLog.Info ($"RideTestInput: armed move=({x:0.##},{z:0.##}) run={run} for {seconds:0.#} s");
  }

  //  Ends the test input before its time runs out.
  internal static void Disarm (string why)
  {
    var was = Armed;
    // -1 disarms at any Time.time, including the very first frame.
    _until = -1f;
    ModLog.Info ($"RideTestInput: disarmed ({why}, was armed {was})");
  }

  /// <summary>Returns true while armed; then sets the move vector and run flag to the armed ones.</summary>
  internal static bool Apply (ref Vector3 moveDir, ref bool run)
  {
    // Armed is read once so the return value matches whether the values were replaced, even if
    // time runs out mid-call.
    var armed = Armed;
    if (armed) {
      moveDir = _move;
      run = _run;
      ModLog.Every ("RideTestInput.Apply", 1.0, $"RideTestInput: test input move=({_move.x:0.##},{_move.z:0.##}) run={_run}, {_until - Time.time:0.0} s left");
    }
    return armed;
  }
}


/// <summary>
/// Test-only left stick input: while armed, Apply replaces the stick value.
/// </summary>
static internal class RideTestStick
{
  internal static bool Armed => Time.time < _until;
  static Vector2 _stick;
  static float _until = -1f;

  internal static void Arm (float x, float y, float seconds)
  {
    _stick = new Vector2 (x, y);
    _until = Time.time + seconds;
    ModLog.Info ($"RideTestStick: fake left stick ({x:0.##},{y:0.##}) for {seconds:0.#} s");
  }

  //  Ends the fake stick before its time runs out.
  internal static void Disarm (string why)
  {
    var was = Armed;
    _until = -1f;
    ModLog.Info ($"RideTestStick: disarmed ({why}, was armed {was})");
  }

  /// <summary>Returns true while armed; then substitutes the injected stick for the physical one.</summary>
  internal static bool Apply (ref Vector2 stick)
  {
    // Armed is read once so the result and the substitution agree.
    var armed = Armed;
    if (armed) {
      stick = _stick;
      ModLog.Every ("RideTestStick.Apply", 1.0, $"RideTestStick: left stick faked ({_stick.x:0.##},{_stick.y:0.##}), {_until - Time.time:0.0} s left");
    }
    return armed;
  }
}
