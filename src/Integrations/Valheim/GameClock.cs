/*
 * Supplies the IClock interface from Unity's Time.time, the seconds since the game started.
 */
using KydlCore.Core;
using UnityEngine;

namespace WelbeTec.Integrations.Valheim
{
    /// <summary>
    /// The game's clock behind <see cref="IClock"/>, so the riding code can be tested
    /// without Unity's time.
    /// </summary>
    internal sealed class GameClock : IClock
    {
        public float Now => Time.time;
    }
}
