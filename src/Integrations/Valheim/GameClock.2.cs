using KydlCore.Core;
using UnityEngine;

namespace WelbeTec.Integrations.Valheim
{
    /// <summary>
    /// The game's render clock, the same as Unity's <c>Time.time</c>.
    /// </summary>
    internal sealed class GameClock : IClock
    {
        /// <summary>
        /// Scaled game time; it stands still while Time.timeScale is zero.
        /// </summary>
        public float Now { get { return Time.time; } }
    }
}
