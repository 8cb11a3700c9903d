/*
 * Spawns a single target for the mounted weapon test and later checks whether it took damage. It
 * also marks and rechecks the local player's health around the same test. The hooks pair up
 * through static fields: TargetSpawn sets the target and its start health for TargetHit, and
 * RiderMark sets the baseline that RiderUnhurt compares with, so each check must follow its mark.
 */
using KydlCore.Common;

namespace WelbeTec.Testing.TestHooks
{
    // A stationary target for the mounted weapon test: a prefab spawned in
    // front of the test mount, AI shut down so it cannot attack or move and
    // invalidate the measurement; plus marks of the rider's own health.
    internal static class MountTargetTestHooks
    {
        /// <summary>
        /// Added to the ground height found under the spawn spot.
        /// </summary>
        private const float SpawnLift = 0.1f;

        /// <summary>
        /// Each TargetSpawn replaces these, so only the latest target is checked.
        /// </summary>
        private static global::Character _target;
        private static float _targetStart;
        /// <summary>
        /// -1 marks that no local player existed at RiderMark.
        /// </summary>
        private static float _riderStart;

        // Spawns one stationary `prefab` `gap` metres beyond the test
        // mount's radius in front of it, remembers its health, and only
        // reports back.
        [TestHook("WelbeTec.targetSpawn")]
        private static string TargetSpawn(string prefab = "Boar", double gap = 1.2)
        {
            global::Character mount = RidingTestHooks.TestMount != null
                ? RidingTestHooks.TestMount.GetComponent<global::Character>()
                : null;
            UnityEngine.GameObject source = ZNetScene.instance != null
                                              ? ZNetScene.instance.GetPrefab(prefab)
                                              : null;
            if (mount == null || source == null)
            {
                ModLog.Warn("MountTargetTestHooks.TargetSpawn: mount " + (mount != null) +
                            ", prefab '" + prefab + "' " + (source != null));
                return "no mount or no prefab";
            }

            UnityEngine.Vector3 facing = mount.transform.forward;
            // Flattened so a mount pitched up or down still places the target level ahead of it.
            facing.y = 0f;
            facing.Normalize();
            // Example: mount radius 0.8 and the default gap 1.2 put the target 2.0 m from the
            // mount's position.
            float reach = mount.GetRadius() + (float)gap;
            UnityEngine.Vector3 spot = mount.transform.position + facing * reach;
            // When no ground height is found, the spot keeps the mount's own y.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out float ground))
            {
                spot.y = ground + SpawnLift;
            }

            // Facing the mount, so melee lands on the target's body rather
            // than its back.
            UnityEngine.GameObject instance = UnityEngine.Object.Instantiate(
                source, spot, UnityEngine.Quaternion.LookRotation(-facing));
            _target = instance.GetComponent<global::Character>();
            BaseAI ai = instance.GetComponent<BaseAI>();
            if (ai != null)
            {
                // Only the BaseAI component is disabled; a prefab without one still spawns, and
                // the report then says AI off False.
                ai.enabled = false;
            }

            // -1 when the prefab carries no Character.
            _targetStart = _target != null ? _target.GetHealth() : -1f;
            string report = "target " + prefab + " health " + _targetStart.ToString("0") +
                            " at " + reach.ToString("0.0") + " m (mount radius " +
                            mount.GetRadius().ToString("0.0") + " m), AI off " + (ai != null);
            ModLog.Info("MountTargetTestHooks.TargetSpawn: " + report);
            return report;
        }

        // Whether the target is dead, gone or lower than its start health.
        [TestHook("WelbeTec.targetHit")]
        private static string TargetHit()
        {
            // Unity's == counts a destroyed target as null, so a target killed and removed still
            // reads as hit.
            bool removed = _target == null || _target.IsDead();
            float health = removed ? 0f : _target.GetHealth();
            // The 0.01 tolerance absorbs float noise: from a start of 100, health 99.995 is not a
            // hit, while 99.98 is.
            bool hit = removed || health < _targetStart - 0.01f;
            string verdict = hit
                ? "ok"
                : "bad: target health " + health.ToString("0.#") + " of " + _targetStart.ToString("0.#") + ", not hit";
            ModLog.Info("MountTargetTestHooks.TargetHit: health " + _targetStart.ToString("0.#") + " -> " +
                        health.ToString("0.#") + " (dead or removed " + removed + ") -> " +
                        (hit ? "ok" : "bad"));
            return verdict;
        }

        // Remembers the rider's health before its weapon is drawn.
        [TestHook("WelbeTec.riderMark")]
        private static string RiderMark()
        {
            Player player = Player.m_localPlayer;
            _riderStart = player != null ? player.GetHealth() : -1f;
            ModLog.Info("MountTargetTestHooks.RiderMark: rider health " + _riderStart.ToString("0.#"));
            return "rider at " + _riderStart.ToString("0");
        }

        // Whether the rider is still at its marked health: any drop means a
        // weapon blow was attributed to the mounted player.
        [TestHook("WelbeTec.riderUnhurt")]
        private static string RiderUnhurt()
        {
            Player player = Player.m_localPlayer;
            float health = player != null ? player.GetHealth() : -1f;
            // Health that rose since the mark still passes; without a local player the check
            // fails.
            bool unhurt = player != null && health >= _riderStart - 0.01f;
            string verdict = unhurt
                ? "ok"
                : "bad: rider health " + health.ToString("0.#") + " of " + _riderStart.ToString("0.#");
            ModLog.Info("MountTargetTestHooks.RiderUnhurt: " + _riderStart.ToString("0.#") + " -> " +
                        health.ToString("0.#") + " -> " + (unhurt ? "ok" : "bad"));
            return verdict;
        }
    }
}
