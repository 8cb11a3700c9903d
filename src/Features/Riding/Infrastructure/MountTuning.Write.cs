using System.Collections.Generic;
using KydlCore.Common;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    /// <summary>
    /// The mount's own riding feel is swapped for the ridden values while it is ridden and swapped back
    /// when it is free. Tuning writes only when the target changes.
    /// </summary>
    internal static partial class MountTuning
    {
        private static void Write(Sadle saddle, Character mount, RideTuning values)
        {
            mount.m_acceleration = values.Acceleration;
            mount.m_turnSpeed = values.TurnSpeed;
            mount.m_runTurnSpeed = values.RunTurnSpeed;
            mount.m_runSpeed = values.RunSpeed;
            mount.m_jumpForce = values.JumpForce;
            // Without a saddle the stamina drain is neither written nor read; Read reports 0 for
            // it.
            if (saddle != null) saddle.m_runStaminaDrain = values.RunStaminaDrain;
            ModLog.Verbose("MountTuning.Write: " + mount.m_name + " now " + Read(saddle, mount));
        }
    }
}
