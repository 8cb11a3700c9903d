/*
 * Begin is the entry point: it resolves the saddle, the rider's ZDO and any local object, builds
 * the animation key and sets the flag. LateUpdate then repeats the placement each frame, and
 * LiveRider decides on each frame whether the rider can still be moved. On any stop condition
 * LateUpdate stores the live-or-null rider and destroys the component. OnDestroy then clears the
 * flag only if that rider is still live.
 */
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;

namespace WelbeTec.Testing.TestHooks
{
    // Keeps another player's character seated on a mount, driven from the
    // outside: every late frame it moves the rider's ZDO (and the rider's
    // object, where this client has one) onto the saddle's attach point,
    // and while seated the saddle's riding-animation flag stands set on
    // the rider's ZDO.
    //
    // Ends automatically after MaxSeconds, when the saddle is gone or the
    // rider's ZDO is no longer live, or when the test removes the
    // component.
    internal sealed class PeerSeat : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Begin sets the end time this many seconds ahead, and a later Begin pushes it out again.
        /// </summary>
        private const float MaxSeconds = 120f;

        // The base the riding-animation boolean's ZDO key is built on:
        // base key + ZSyncAnimation.GetHash(the saddle's attach animation).
        private const int ZsyncBoolKey = 438569;

        /// <summary>
        /// Zero means no saddle was found, and OnDestroy then leaves the rider's ZDO untouched.
        /// </summary>
        private int _animKey;
        /// <summary>
        /// Kept apart from Rider so that logs and lookups still have the id after Rider becomes
        /// null.
        /// </summary>
        private ZDOID _riderId;
        private UnityEngine.GameObject _riderObject;
        private Sadle _saddle;
        private float _until;

        internal ZDO Rider
        {
            get;
            private set;
        }

        // Late in the frame, so it lands after whatever the mount's own
        // movement did to the attach point.
        private void LateUpdate()
        {
            ZDO rider = LiveRider();
            // Checked before any placement, so nothing is written for a gone saddle or rider.
            if (_saddle == null || _saddle.m_attachPoint == null || rider == null || UnityEngine.Time.time > _until)
            {
                ModLog.Info("PeerSeat: stops (saddle " + (_saddle != null) + ", rider " + _riderId +
                            " live " + (rider != null) + ", expired " + (UnityEngine.Time.time > _until) + ")");
                // Stores the live rider or null, so OnDestroy skips clearing the flag on a ZDO
                // that is already gone or replaced.
                Rider = rider;
                Destroy(this);
                return;
            }

            UnityEngine.Transform point = _saddle.m_attachPoint;
            // The ZDO is written even when this client has no object for the rider.
            rider.SetPosition(point.position);
            rider.SetRotation(point.rotation);
            if (_riderObject != null)
            {
                // Unity's == treats a destroyed rider object as null, so a despawned local object
                // is skipped.
                _riderObject.transform.SetPositionAndRotation(point.position, point.rotation);
            }

            ModLog.Every("PeerSeat.LateUpdate", 2.0, "PeerSeat: rider " + rider.m_uid +
                         " on the saddle of " + name + " at " + point.position + ", object " +
                         (_riderObject != null));
        }

        private void OnDestroy()
        {
            // Liveness is checked again, because the test can also remove the component between
            // frames.
            ZDO rider = Rider != null ? LiveRider() : null;
            if (rider != null && _animKey != 0)
            {
                rider.Set(_animKey, 0, false);
            }

            ModLog.Info("PeerSeat.OnDestroy: rider " + _riderId + " off the saddle of " + name +
                        " (riding animation cleared " + (rider != null && _animKey != 0) + ")");
        }

        internal bool Begin(ZDO rider)
        {
            _saddle = GetComponentInChildren<Sadle>(true);
            Rider = rider;
            // ZDOID.None stands for no rider, and LiveRider then answers null without any lookup.
            _riderId = rider != null ? rider.m_uid : ZDOID.None;
            _riderObject = FindObject(rider);
            // The key adds the hash of the saddle's attach animation name to the base, so a saddle
            // with another animation gives another key.
            _animKey = _saddle != null ? ZsyncBoolKey + ZSyncAnimation.GetHash(_saddle.m_attachAnimation) : 0;
            // Set even when seating fails; LateUpdate then stops on its first frame, because the
            // saddle, attach point or rider check fails.
            _until = UnityEngine.Time.time + MaxSeconds;
            // Sets the riding-animation flag on the rider's ZDO.
            bool settled = _saddle != null && _saddle.m_attachPoint != null && Rider != null;
            if (settled)
            {
                Rider.Set(_animKey, 1, false);
            }

            ModLog.Info("PeerSeat.Begin: saddle " + (_saddle != null) +
                        ", attach point " + (_saddle != null && _saddle.m_attachPoint != null) +
                        ", rider " + (Rider != null ? Rider.m_uid.ToString() : "<none>") +
                        ", rider object " + (_riderObject != null) +
                        ", animation '" + (_saddle != null ? _saddle.m_attachAnimation : "<none>") +
                        "' -> " + settled);
            return settled;
        }

        // The rider's living object, where this client has one; the
        // bookkeeping must work with no object at all.
        private static UnityEngine.GameObject FindObject(ZDO rider)
        {
            UnityEngine.GameObject found = ZNetScene.instance != null && rider != null
                                           ? ZNetScene.instance.FindInstance(rider.m_uid)
                                           : null;

            ModLog.Verbose("PeerSeat.FindObject: rider " + (rider != null ? rider.m_uid.ToString() : "<none>") +
                           " -> " + found);
            return found;
        }

        // The rider's ZDO while this client still holds the very one this
        // seat was given under the rider's id; null once it is gone or
        // replaced.
        private ZDO LiveRider()
        {
            // The lookup needs both managers and a real id; otherwise the rider counts as gone.
            bool lookup = ZNet.instance != null && ZDOMan.instance != null && _riderId != ZDOID.None;
            ZDO current = lookup ? ZDOMan.instance.GetZDO(_riderId) : null;
            // Reference equality with the stored ZDO rejects a different ZDO object found under
            // the same id.
            ZDO live = current != null && current == Rider && current.m_uid == _riderId ? current : null;
            // Throttled to once every two seconds, since this can fail on every frame.
            if (live == null && ModLog.IsDue("PeerSeat.LiveRider", 2.0))
            {
                ModLog.Verbose("PeerSeat.LiveRider: rider " + _riderId + " gone (ZNet " + (ZNet.instance != null) +
                               ", ZDOMan " + (ZDOMan.instance != null) + ", found " + (current != null) +
                               ", same object " + (current == Rider) + ")");
            }

            return live;
        }
    }
}
