/*
 * Measures one mount's jump over boulders frame by frame and keeps a small record of it. A caller
 * adds BoulderWatch to the mount and calls Begin at once with the boulders' bounds. Update then
 * samples height and ground contact each frame and passes them to NoteTouchdown and NoteLandings,
 * which fill the per-boulder flags and the touch-down text. LandedOn and Facts read that record,
 * and Facts also supplies the closing log line before the component removes itself.
 */
using System.Collections.Generic;
using System.Linq;
using KydlCore.Common;
using UnityEngine;

namespace WelbeTec.Testing.TestHooks
{
    // Reports what one test mount does while it steps across lying
    // boulders: how high it got above where it stood, and whether it
    // actually came to rest on a boulder's top. Watches for thirty seconds
    // or until the mount is gone, then logs the facts once.
    internal sealed class BoulderWatch : MonoBehaviour
    {
        private const float JumpHeight = 0.5f;   // "the mount jumped", not "it walked about"
        private const float TopMargin = 0.35f;   // within this of a top counts as landed on it
        /// <summary>
        /// After Begin, Update keeps sampling for this many seconds of game time.
        /// </summary>
        private const float MaxSeconds = 30f;

        /// <summary>
        /// One flag per entry of _rocks, at the same index; only Begin fills the two lists, and it
        /// fills them together, so their lengths always match.
        /// </summary>
        private readonly List<bool> _landed = new List<bool>();
        private readonly List<Bounds> _rocks = new List<Bounds>();
        private Character _mount;
        private float _peak;
        private float _start;
        /// <summary>
        /// Empty means no touch-down has been recorded yet; NoteTouchdown fills it at most once.
        /// </summary>
        private string _touchdown = string.Empty;
        private float _until;
        /// <summary>
        /// Starts true so a mount that begins on the ground does not count as touching down on its
        /// first sampled frame.
        /// </summary>
        private bool _wasGrounded = true;

        /// <summary>
        /// Begin must run before the first Update: until then _until is zero, so Update would treat
        /// the watch as expired and remove itself at once.
        /// </summary>
        private void Update()
        {
            // Unity's == treats a destroyed Character as null, so a despawned mount also ends the
            // watch; Destroy(this) removes only this component.
            if (Time.time > _until || _mount == null)
            {
                ModLog.Verbose("BoulderWatch: " + name + " done - " + Facts());
                Destroy(this);
                return;
            }

            Vector3 p = transform.position;
            // _peak is never lowered, so it holds the highest point since Begin.
            _peak = Mathf.Max(_peak, p.y);
            bool grounded = _mount.IsOnGround();
            // Example: start y 10.0 and peak 10.8 give 0.8 > 0.5, so the first grounded frame
            // after being airborne counts; a peak of 10.3 would not. The peak stays high, so later
            // landings also qualify, which is why NoteTouchdown keeps only the first.
            bool touchedDown = grounded && !_wasGrounded && _peak - _start > JumpHeight;
            NoteTouchdown(p, touchedDown);
            // Updated only after the touch-down test, which needs last frame's value.
            _wasGrounded = grounded;
            NoteLandings(p, grounded);
            ModLog.Every("BoulderWatch.Update", 1.0, "BoulderWatch: " + name + " y " + (p.y - _start).ToString("0.00") +
                         " m, on ground " + grounded);
        }

        // The first touch-down after a jump, told once: how far before the
        // first boulder's middle it came down (negative = past it) and how
        // far to its side.
        private void NoteTouchdown(Vector3 p, bool touchedDown)
        {
            // Needs at least one boulder, because the offsets are measured against the first one
            // only.
            if (_touchdown.Length == 0 && touchedDown && _rocks.Count > 0)
            {
                Bounds middle = _rocks[0];
                // Offsets project mount-to-middle onto the mount's own forward and right axes at
                // that frame, so they depend on its heading as it lands.
                Vector3 rel = middle.center - p;
                _touchdown = "first touch-down after the jump " +
                             Vector3.Dot(rel, transform.forward).ToString("0.0") +
                             " m before boulder 1's middle (negative = past it), " +
                             Vector3.Dot(rel, transform.right).ToString("0.0") +
                             " m to its side, y " + (p.y - _start).ToString("0.00") + " m";
                ModLog.Info("BoulderWatch: " + name + " " + _touchdown);
            }

            ModLog.Every("BoulderWatch.NoteTouchdown", 1.0,
                "BoulderWatch.NoteTouchdown: " + name + " touched down " + touchedDown);
        }

        /// <summary>
        /// Marks each boulder the grounded mount stands on top of, once per boulder.
        /// </summary>
        private void NoteLandings(Vector3 p, bool grounded)
        {
            for (int i = 0; i < _rocks.Count; i++)
            {
                Bounds rock = _rocks[i];
                // Strictly inside the x/z footprint, so a position exactly on the edge does not
                // count.
                bool overRock = p.x > rock.min.x && p.x < rock.max.x &&
                                p.z > rock.min.z && p.z < rock.max.z;
                // Example: a top at y 2.00 accepts a grounded position at 1.65 or higher; a flag
                // never goes back to false.
                if (!_landed[i] && overRock && grounded && p.y >= rock.max.y - TopMargin)
                {
                    _landed[i] = true;
                    ModLog.Info("BoulderWatch: " + name + " landed on boulder " + (i + 1) +
                                " at y " + (p.y - _start).ToString("0.00") + " m above the start");
                }
            }

            ModLog.Every("BoulderWatch.NoteLandings", 1.0,
                "BoulderWatch.NoteLandings: " + name + " on ground " + grounded);
        }

        /// <summary>
        /// Out-of-range indexes, including any call before Begin, answer false instead of throwing.
        /// </summary>
        internal bool LandedOn(int index)
        {
            return index >= 0 && index < _landed.Count && _landed[index];
        }

        internal void Begin(List<Bounds> rocks)
        {
            _rocks.Clear();
            // Copies the bounds, so later changes to the caller's list do not affect the watch.
            _rocks.AddRange(rocks);
            _landed.Clear();
            rocks.ForEach(_ => _landed.Add(false));
            _mount = GetComponent<Character>();
            // Calling Begin again restarts the whole measurement, clock included, from the current
            // position.
            _until = Time.time + MaxSeconds;
            _start = transform.position.y;
            _peak = _start;
            _touchdown = string.Empty;
            _wasGrounded = true;
            ModLog.Verbose("BoulderWatch.Begin: " + name + " at y " + _start.ToString("0.00") + " m, " +
                           rocks.Count + " boulder(s), tops " +
                           string.Join(", ", rocks.ConvertAll(r => (r.max.y - _start).ToString("0.00") + " m").ToArray()));
        }

        /// <summary>
        /// Built from the current record, so it can be read mid-watch as well as at the end; all
        /// heights are relative to the start y.
        /// </summary>
        internal string Facts()
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < _rocks.Count; i++)
            {
                parts.Add("boulder " + (i + 1) + " (top " + (_rocks[i].max.y - _start).ToString("0.00") +
                          " m) landed " + _landed[i]);
            }

            string summary = string.Join(", ", parts.ToArray()) + "; peak " +
                             (_peak - _start).ToString("0.00") + " m above the start, now " +
                             "y " + (transform.position.y - _start).ToString("0.00") + " m; " +
                             (_touchdown.Length > 0 ? _touchdown : "no touch-down seen");
            ModLog.Verbose("BoulderWatch.Facts: " + summary);
            return summary;
        }
    }
}
