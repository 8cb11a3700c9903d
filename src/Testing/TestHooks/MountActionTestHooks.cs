/*
 * Runner-facing probes of the test mount and the local rider. They resolve the mount fresh on
 * every call from RidingTestHooks.TestMount, so none holds a stale reference. The jump check is
 * split across AirMark and AirPeak, which share state only through the AirSampler component left
 * on the mount. LastMountAction both reads and clears the last label in MountActions. The checks
 * return "ok" or a "bad: ..." line carrying the measured numbers.
 */
using System;
using KydlCore.Common;
using WelbeTec.Features.Riding.Infrastructure;

namespace WelbeTec.Testing.TestHooks
{
    // Action handshakes of the Riding feature. Every one logs its verdict
    // as a fact.
    internal static class MountActionTestHooks
    {
        /// <summary>
        /// Looked up again on every access; null when there is no test mount or it carries no
        /// Character.
        /// </summary>
        private static global::Character Mount
        {
            get { return RidingTestHooks.TestMount != null ? RidingTestHooks.TestMount.GetComponent<global::Character>() : null; }
        }

        [TestHook("WelbeTec.riding")]
        private static string Riding()
        {
            Player player = Player.m_localPlayer;
            // Short-circuits, so a missing local player answers "riding False" without calling
            // into it.
            bool riding = player != null && player.IsRiding();
            ModLog.Info("MountActionTestHooks.Riding: player " + (player != null) +
                        ", riding " + riding + ", attached " + (player != null && player.IsAttached()));
            return "riding " + riding;
        }

        // Drops the jump sampler's marker in the test mount so AirPeak can
        // take its measurement later, across separate handshake calls.
        [TestHook("WelbeTec.airMark")]
        private static string AirMark()
        {
            if (Mount == null)
            {
                ModLog.Warn("MountActionTestHooks.AirMark: no test mount");
                return "no mount";
            }

            // Reuses a sampler left by an earlier AirMark and calls Begin on it either way.
            AirSampler sampler = Mount.GetComponent<AirSampler>() ??
                                 Mount.gameObject.AddComponent<AirSampler>();
            sampler.Begin();
            string report = "air marked at " + sampler.StartY.ToString("0.00") + " m";
            ModLog.Info("MountActionTestHooks.AirMark: " + Mount.m_name + " " + report);
            return report;
        }

        // Answers whether, since the AirMark marker, the mount rose at least
        // `min` metres. Fails while no marker exists so a stale pass cannot
        // mask a missing jump.
        [TestHook("WelbeTec.airPeak")]
        private static string AirPeak(double min)
        {
            AirSampler sampler = Mount != null ? Mount.GetComponent<AirSampler>() : null;
            // -1 stands for "no sampler" and fails any min of zero or above. Example: StartY 3.20
            // and PeakY 4.05 give 0.85, so min 0.5 answers "ok" and min 1 answers "bad: rose 0.85
            // m, 1 m expected (sampler True)".
            float height = sampler != null ? sampler.PeakY - sampler.StartY : -1f;
            string verdict = height >= min
                ? "ok"
                : "bad: rose " + height.ToString("0.00") + " m, " + min.ToString("0.##") +
                  " m expected (sampler " + (sampler != null) + ")";
            ModLog.Info("MountActionTestHooks.AirPeak(" + min.ToString("0.##") + "): rose " +
                        height.ToString("0.00") + " m -> " + verdict);
            return verdict;
        }

        // The most recent mount action label, and forgets it so the next
        // answer starts clean.
        [TestHook("WelbeTec.lastMountAction")]
        private static string LastMountAction()
        {
            // Read before ForgetLast runs; swapping the two lines would lose the label this call
            // must return.
            string last = MountActions.LastAction;
            MountActions.ForgetLast("lastMountAction hook");
            ModLog.Info("MountActionTestHooks.LastMountAction: " + last);
            return last;
        }

        // Remembers a test press of the tertiary key; "not active" when the
        // key does not take one right now.
        [TestHook("WelbeTec.tertiaryPress")]
        private static string TertiaryPress()
        {
            // The bool from RememberTestPress alone picks the verdict; this hook does nothing else
            // with the key.
            string verdict = TertiaryKey.RememberTestPress() ? "pressed" : "not active";
            ModLog.Info("MountActionTestHooks.TertiaryPress: " + verdict);
            return verdict;
        }

        // Answers whether the test mount is standing by (no attack
        // running).
        [TestHook("WelbeTec.mountIdle")]
        private static string MountIdle()
        {
            global::Character mount = Mount;
            // The runner polls this, so the log line below is throttled to once a second, while
            // the answer is computed on every call.
            string idle = mount == null ? "no mount" : (mount.InAttack() ? "in attack" : "idle");
            if (ModLog.IsDue("MountActionTestHooks.MountIdle", 1.0))
            {
                ModLog.Verbose("MountActionTestHooks.MountIdle: " + idle);
            }

            return idle;
        }

        // Whether the mount is playing the jump clip, and the clip's last
        // report.
        [TestHook("WelbeTec.jumpClip")]
        private static string JumpClip()
        {
            // "Playing" only means a JumpClipPlayer component is on the mount right now.
            bool playing = RidingTestHooks.TestMount != null &&
                           RidingTestHooks.TestMount.GetComponent<JumpClipPlayer>() != null;
            string status = "playing " + playing + ", last " + JumpClipPlayer.LastReport;
            ModLog.Info("MountActionTestHooks.JumpClip: " + status);
            return status;
        }

        // Reports the test mount's riding handling: tuning state,
        // acceleration, turn rates, run speed, the saddle's run stamina
        // drain and jump force.
        [TestHook("WelbeTec.rideTuning")]
        private static string RideTuning()
        {
            global::Character mount = Mount;
            // The true argument also searches inactive children, so a disabled saddle is still
            // found.
            Sadle saddle = mount != null ? mount.GetComponentInChildren<Sadle>(true) : null;
            if (mount == null)
            {
                ModLog.Warn("MountActionTestHooks.RideTuning: no test mount");
                return "no mount";
            }

            // Drain shows -1 when no saddle was found; every number is the mount's field value as
            // it stands at the call.
            string tuning = "tuned " + MountTuning.IsTuned(mount) +
                            " acceleration=" + mount.m_acceleration.ToString("0.##") +
                            " turn=" + mount.m_turnSpeed.ToString("0.#") + " deg/s " +
                            "runTurn=" + mount.m_runTurnSpeed.ToString("0.#") + " deg/s " +
                            "run=" + mount.m_runSpeed.ToString("0.##") + " m/s drain=" +
                            (saddle != null ? saddle.m_runStaminaDrain : -1f).ToString("0.##") + "/s " +
                            "jump=" + mount.m_jumpForce.ToString("0.##") + " m/s";
            ModLog.Info("MountActionTestHooks.RideTuning: " + mount.m_name + " " + tuning);
            return tuning;
        }

        // Confirms the test mount's horizontal velocity lies between `min`
        // and `max`, so "the action moved me" is something the runner
        // checks rather than watches.
        [TestHook("WelbeTec.speed")]
        private static string Speed(double min, double max)
        {
            global::Character mount = Mount;
            UnityEngine.Vector3 v = mount != null ? mount.GetVelocity() : UnityEngine.Vector3.zero;
            // Only x and z count, so falling or climbing does not change the answer. Example:
            // velocity (3, -2, 4) gives 5 m/s, which passes 4..6.
            float horizontal = new UnityEngine.Vector2(v.x, v.z).magnitude;
            // Bounds are inclusive, and with no mount the answer is "bad" even when min is 0.
            bool ok = mount != null && horizontal >= min && horizontal <= max;
            string verdict = ok
                ? "ok"
                : "bad: " + horizontal.ToString("0.00") + " m/s, " + min.ToString("0.##") + ".." +
                  max.ToString("0.##") + " m/s expected (mount " + (mount != null) +
                  ", run " + (mount != null && mount.IsRunning()) + ")";
            ModLog.Info("MountActionTestHooks.Speed(" + min.ToString("0.##") + ".." + max.ToString("0.##") +
                        "): " + horizontal.ToString("0.00") + " m/s, running " +
                        (mount != null && mount.IsRunning()) + " -> " + (ok ? "ok" : "bad"));
            return verdict;
        }
    }
}
