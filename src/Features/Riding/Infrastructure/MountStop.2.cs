using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    // ReSharper disable once UnusedType.Global
    /// <summary>
    /// Holds the ridden mount still while the saddle commands no movement.
    /// The hold lifts the moment the rider steers again.
    /// </summary>
    internal static class MountStop
    {
        private static readonly AccessTools.FieldRef<Character, Vector3> CurrentVel =
            AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        private static readonly AccessTools.FieldRef<Sadle, Vector3> ControlDir =
            AccessTools.FieldRefAccess<Sadle, Vector3>("m_controlDir");
        /// <summary>
        /// Read by reflection. A missing field gives -1, which never equals StopSpeed, so only the
        /// control direction decides.
        /// </summary>
        private static readonly FieldInfo SpeedField = AccessTools.Field(typeof(Sadle), "m_speed");
        private const int StopSpeed = 0;

        /// <summary>
        /// Stops a ridden mount that has no reason to be moving. Returns true
        /// while the hold is active.
        /// </summary>
        internal static bool Hold(Sadle saddle, Character mount, MonsterAI ai)
        {
            int speed = SpeedField != null ? (int)SpeedField.GetValue(saddle) : -1;
            // A squared length under 1e-6 is a length under 0.001.
            bool nothingToDo = speed == StopSpeed || ControlDir.Invoke(saddle).sqrMagnitude < 1e-6f;
            bool hold = RideTuningRules.HoldStill(true, nothingToDo, mount.IsOnGround());

            if (!hold)
            {
                if (ModLog.IsDue("MountStop.moving", 5.0))
                {
                    ModLog.Verbose(
                        "MountStop: " + mount.m_name + " not held (saddle speed " + speed
                        + ", stop " + nothingToDo + ", on ground " + mount.IsOnGround() + ")");
                }
                return hold;
            }

            Vector3 wasMoving = mount.GetVelocity();
            // The game velocity and the horizontal body velocity are zeroed. Vertical speed stays,
            // so a fall or jump goes on.
            CurrentVel.Invoke(mount) = Vector3.zero;
            Rigidbody body = mount.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
            }
            ai?.StopMoving();
            mount.SetMoveDir(Vector3.zero);
            ModLog.Every(
                "MountStop.hold", 2.0,
                "MountStop: " + mount.m_name + " held still (was "
                + new Vector2(wasMoving.x, wasMoving.z).magnitude.ToString("0.00") + " m/s on the ground)");
            return hold;
        }
    }
}
