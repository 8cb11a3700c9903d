using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace WelbeTec.Testing.TestHooks
{
    /// <summary>Watches the test mount to the end of the run: how high it got, whether it stood on
    /// top of each boulder, and where the first touch-down was.</summary>
    internal sealed class BoulderWatch : MonoBehaviour
    {
        private Character _mount;
        private float _until;
        private float _peak;
        private float _start;
        private string _touchdown = string.Empty;
        /// <summary>
        /// Starts true so that a touch-down is only recorded after the mount has been seen off the
        /// ground.
        /// </summary>
        private bool _wasGrounded = true;
        private readonly List<Bounds> _rocks = new List<Bounds>();
        private readonly List<bool> _landed = new List<bool>();
        private const float MaxSeconds = 30f;

        internal bool LandedOn(int index) => index >= 0 && index < _landed.Count && _landed[index];

        internal void Begin(List<Bounds> rocks)
        {
            _rocks.Clear(); _rocks.AddRange(rocks);
            // _landed runs parallel to _rocks. Each Begin clears landings, start height, peak and
            // touch-down, and restarts the 30 s window.
            _landed.Clear(); rocks.ForEach(b => _landed.Add(false));
            _mount = GetComponent<Character>();
            _until = Time.time + MaxSeconds;
            _start = transform.position.y; _peak = _start; _touchdown = string.Empty; _wasGrounded = true;
            ModLog.Verbose($"BoulderWatch.Begin: {name} at y {_start:0.00} m, {rocks.Count} boulder(s), tops {string.Join(", ", rocks.ConvertAll(r => $"{r.max.y - _start:0.00} m").ToArray())}");
        }

        internal string Facts()
        {
            var parts = new List<string>();
            for (int i = 0; i < _rocks.Count; i++)
                parts.Add($"boulder {i + 1} (top {_rocks[i].max.y - _start:0.00} m) landed {_landed[i]}");
            string facts = $"{string.Join(", ", parts.ToArray())}; peak {_peak - _start:0.00} m above the start, now y {transform.position.y - _start:0.00} m; {(_touchdown.Length > 0 ? _touchdown : "no touch-down seen")}";
            ModLog.Verbose("BoulderWatch.Facts: " + facts);
            return facts;
        }

        private void Update()
        {
            // After this the component is gone, so LandedOn can no longer be asked.
            if (Time.time > _until || _mount == null)
            {
                ModLog.Verbose($"BoulderWatch: {name} done - {Facts()}");
                Destroy(this); return;
            }
            Vector3 pos = transform.position;
            _peak = Mathf.Max(_peak, pos.y);
            bool grounded = _mount.IsOnGround();
            // Only the first landing after rising more than 0.5 m counts, and it is measured
            // against boulder 1 alone.
            if (_touchdown.Length == 0 && grounded && !_wasGrounded && _peak - _start > 0.5f && _rocks.Count > 0)
            {
                Vector3 d = _rocks[0].center - pos;
                _touchdown = $"first touch-down after the jump {Vector3.Dot(d, transform.forward):0.0} m before boulder 1's middle (negative = past it), {Vector3.Dot(d, transform.right):0.0} m to its side, y {pos.y - _start:0.00} m";
                ModLog.Info("BoulderWatch: " + name + " " + _touchdown);
            }
            _wasGrounded = grounded;
            for (int i = 0; i < _rocks.Count; i++)
            {
                Bounds b = _rocks[i];
                bool over = pos.x > b.min.x && pos.x < b.max.x && pos.z > b.min.z && pos.z < b.max.z;
                // Requires the mount to be inside the collider box horizontally, grounded, and no
                // more than 0.35 m below its top. Once set, a landing stays set.
                if (!_landed[i] && over && grounded && pos.y >= b.max.y - 0.35f)
                {
                    _landed[i] = true;
                    ModLog.Info($"BoulderWatch: {name} landed on boulder {i + 1} at y {pos.y - _start:0.00} m above the start");
                }
            }
            ModLog.Every("BoulderWatch.Update", 1.0, $"BoulderWatch: {name} y {pos.y - _start:0.00} m, on ground {grounded}");
        }
    }
}
