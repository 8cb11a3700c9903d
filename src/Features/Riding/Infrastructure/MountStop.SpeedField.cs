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
    internal static partial class MountStop
    {
        /// <summary>
        /// Read by reflection. A missing field gives -1, which never equals StopSpeed, so only the
        /// control direction decides.
        /// </summary>
        private static readonly FieldInfo SpeedField = AccessTools.Field(typeof(Sadle), "m_speed");
    }
}
