/*
 * Pins a ridden mount in place when its saddle is stopped or gets no direction. Hold reads the
 * saddle's private speed and control direction through Harmony field access, lets
 * RideTuningRules.HoldStill decide from these and the ground contact, and when it holds, zeroes
 * the mount's current velocity, the rigidbody's horizontal velocity, the AI's movement and the
 * move direction. It returns that decision.
 */
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    // Keeps a ridden mount still when it is stopped or when nobody presses a direction.
    // The mount's outgoing velocity is set to zero.
    internal static partial class MountStop
    {
        private const int StopSpeed=0; // The value m_speed holds when the saddle is stopped.
        /// <summary>
        /// Harmony field references read and write these private fields by reference, without
        /// boxing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character,Vector3> CurrentVel=
            AccessTools.FieldRefAccess<Character,Vector3>("m_currentVel");
        private static readonly AccessTools.FieldRef<Sadle,Vector3> ControlDir=
            AccessTools.FieldRefAccess<Sadle,Vector3>("m_controlDir");

        internal static bool Hold(Sadle saddle,Character mount,MonsterAI ai)
        {
            // With speed -1 the speed test never matches, so only the control direction can call
            // for a stop.
            var speed=SpeedField != null ? (int)SpeedField.GetValue(saddle) : -1;
            // A squared length below 1e-6 means a control direction shorter than 0.001.
            var stop=speed==StopSpeed || ControlDir.Invoke(saddle).sqrMagnitude<1e-6f;
            // mount is used without a null check from here on, while ai may be null.
            var hold=RideTuningRules.HoldStill(true,stop,mount.IsOnGround());
            if(!hold)
            {
                if(ModLog.IsDue(nameof(MountStop)+".moving",5d))
                    ModLog.Verbose($"{nameof(MountStop)}: {mount.m_name} not held (saddle speed {speed}, stop {stop}, on "
                        +$"ground {mount.IsOnGround()})");
                return hold;
            }
            var before=mount.GetVelocity();
            // CurrentVel returns a reference, so this assignment writes the mount's private field
            // directly.
            CurrentVel(mount)=Vector3.zero;
            // The rigidbody's horizontal velocity is cleared too. Its fall is kept.
            var rigidbody=mount.GetComponent<Rigidbody>();
            if(rigidbody!=null)
                rigidbody.linearVelocity=new Vector3(0f,rigidbody.linearVelocity.y,0f);
            ai?.StopMoving();
            mount.SetMoveDir(Vector3.zero);
            ModLog.Every("MountStop.hold",2d,
                $"{nameof(MountStop)}: {mount.m_name} held still (was "+new Vector2(before.x,before.z).magnitude.ToString("0.00")+" m/s on the "
                +"ground)");
            return hold;
        }
    }
}
