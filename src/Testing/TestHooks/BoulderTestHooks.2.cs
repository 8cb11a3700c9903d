/*
 * Spawns rock prefabs as boulders in front of the riding test mount, reports when the mount should
 * jump, and checks whether it landed on top. BoulderSpawn chooses a prefab whose visible size
 * agrees with its colliders, scales it to the requested footprint and height, and sets it on the
 * terrain. It records each boulder in Placed and its collider box in PlacedBounds;
 * BoulderJumpPoint, Remove and the mount's BoulderWatch all read this shared state. _forward keeps
 * the heading from the first boulder of a row so that "behind" placements line up, and a fresh
 * spawn first calls Remove to clear all of it.
 */
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace WelbeTec.Testing.TestHooks
{
    internal static class BoulderTestHooks
    {
        // Ordered fallback: the first prefab whose visible size matches its colliders is used.
        private static readonly string[] Rocks = {
            "rock1_mountain", "rock2_mountain", "rock3_mountain", "rock4_coast", "rock2_heath",
            "rock3_ice", "rock4_forest", "Rock_3", "Rock_4"
        };

        /// <summary>
        /// Placed and PlacedBounds are added to and cleared together, so index i in one matches
        /// index i in the other; hook arguments name boulders 1-based, as an index plus one.
        /// </summary>
        private static readonly List<GameObject> Placed = new List<GameObject>();
        private static readonly List<Bounds> PlacedBounds = new List<Bounds>();
        /// <summary>
        /// The instance PickRock is trying or has chosen; null after a failed pick or a Remove.
        /// </summary>
        private static GameObject _rock;
        private static Vector3 _forward = Vector3.forward;

        /// <summary>Puts a boulder in front of the test mount. `height` is the top above the ground;
        /// `size` sets both horizontal sides; `side` shifts it to the right. `behind` places another one
        /// directly behind the last, along the heading captured when the first was placed.</summary>
        [TestHook("WelbeTec.boulderSpawn")]
        private static string BoulderSpawn(double ahead = 12.0, double side = 0.0, double height = 1.3,
            double size = 6.0, bool behind = false)
        {
            Character mount = RidingTestHooks.TestMount != null ? RidingTestHooks.TestMount.GetComponent<Character>() : null;
            if (mount == null) { ModLog.Warn("BoulderTestHooks.BoulderSpawn: no test mount"); return "no mount"; }
            // A plain spawn, or a "behind" spawn with nothing placed yet, starts a new row:
            // earlier boulders go and the mount's flattened facing becomes the row heading.
            if (!behind || PlacedBounds.Count == 0) { Remove("new boulder"); _forward = Flat(mount.transform.forward); }
            Vector3 fwd = _forward;
            // Right-hand perpendicular in the ground plane: fwd (0,0,1) gives right (1,0,0).
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
            float r = (float)size / 2f;
            // `ahead` runs from the mount's edge to the boulder's near edge, so the mount radius
            // and the half size r are added. With radius 0.5, ahead 12 and size 6, the centre
            // lands 15.5 m ahead.
            Vector3 pos = behind && PlacedBounds.Count > 0
                ? Behind(PlacedBounds[PlacedBounds.Count - 1], fwd, r)
                : mount.transform.position + fwd * (mount.GetRadius() + (float)ahead + r) + right * (float)side;
            // Without a zone system or a ground hit, the spawn point's own height serves as
            // ground.
            float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h) ? h : pos.y;
            // PickRock leaves its chosen instance in _rock; the returned name only goes into the
            // report.
            string picked = PickRock(pos, fwd);
            if (_rock == null)
            {
                ModLog.Warn($"BoulderTestHooks.BoulderSpawn: no rock whose colliders match its mesh among {Rocks.Length}");
                return "no fitting rock";
            }
            Bounds raw = Visible(_rock);
            Vector3 ls = _rock.transform.localScale;
            // Each axis is scaled by target over current visible size: a raw x of 3 m with size 6
            // doubles the x scale. The 0.1 floor keeps a flat mesh from dividing by zero.
            ls.x *= (float)size / Mathf.Max(0.1f, raw.size.x);
            ls.y *= (float)height / Mathf.Max(0.1f, raw.size.y);
            ls.z *= (float)size / Mathf.Max(0.1f, raw.size.z);
            _rock.transform.localScale = ls;
            // Syncs the physics transforms so collider bounds read after the rescale reflect the
            // new size.
            Physics.SyncTransforms();
            Bounds scaled = Visible(_rock);
            // Lifts the boulder so its visible bottom sits 5 cm above the ground.
            _rock.transform.position += new Vector3(0f, ground - scaled.min.y + 0.05f, 0f);
            Physics.SyncTransforms();
            // The collider box is what gets stored, because that is what the mount stands on and
            // what the jump and landing checks use.
            Bounds now = BoundsOf(_rock);
            Placed.Add(_rock);
            PlacedBounds.Add(now);
            // Compares the collider top above ground with the requested height, within a 0.3 m
            // tolerance.
            ModLog.Check("BoulderTestHooks: boulder collider top above the ground", now.max.y - ground, (float)height, 0.3f, "m");
            // Reuses the mount's watch when it already has one; each placement calls Begin again
            // with the whole list.
            BoulderWatch watch = mount.GetComponent<BoulderWatch>() ?? mount.gameObject.AddComponent<BoulderWatch>();
            watch.Begin(PlacedBounds);
            // Near edge is the centre's distance along the row heading minus half the box depth
            // along z.
            string facts = $"boulder {PlacedBounds.Count} {picked} top {now.max.y - ground:0.00} m, {now.size.x:0.0} x {now.size.z:0.0} m, " +
                           $"near edge {Vector3.Dot(now.center - mount.transform.position, fwd) - now.size.z / 2f:0.0} m ahead of the mount, " +
                           $"side {side:0.0} m, behind the last {behind}";
            ModLog.Info($"BoulderTestHooks.BoulderSpawn: {facts} (raw size {raw.size}, ground {ground:0.00})");
            return facts;
        }

        /// <summary>"jump" once the grounded mount is within `air` seconds of its horizontal travel of
        /// boulder `rock`'s middle, else "wait".</summary>
        [TestHook("WelbeTec.boulderJumpPoint")]
        private static string BoulderJumpPoint(double air = 0.8, int rock = 1)
        {
            Character mount = RidingTestHooks.TestMount != null ? RidingTestHooks.TestMount.GetComponent<Character>() : null;
            if (mount == null || rock < 1 || rock > PlacedBounds.Count)
            {
                ModLog.Warn($"BoulderTestHooks.BoulderJumpPoint: mount {mount != null}, boulder {rock} of {PlacedBounds.Count}");
                return "no mount or no boulder";
            }
            // The distance uses the mount's current facing, not the row heading, and is measured
            // to the boulder's centre.
            Vector3 path = Flat(mount.transform.forward);
            float metres = Vector3.Dot(PlacedBounds[rock - 1].center - mount.transform.position, path);
            Vector3 vel = mount.GetVelocity();
            float speed = new Vector2(vel.x, vel.z).magnitude;
            bool grounded = mount.IsOnGround();
            // At 10 m/s with air 0.8, "jump" comes once the grounded mount is within 8 m of the
            // centre.
            bool ready = grounded && metres <= speed * (float)air;
            // A "jump" answer is always logged; "wait" answers are logged only when the 0.5
            // throttle says one is due.
            if (ready || ModLog.IsDue("BoulderTestHooks.JumpPoint", 0.5))
                ModLog.Info($"BoulderTestHooks.BoulderJumpPoint: boulder {rock} middle {metres:0.0} m ahead, speed {speed:0.0} m/s x {air:0.0} s = {speed * air:0.0} m, on ground {grounded} -> {(ready ? "jump" : "wait")}");
            return ready ? "jump" : "wait";
        }

        /// <summary>"ok" once the test mount has been on the ground on top of boulder `rock` — the
        /// jump-across-a-boulder assertion.</summary>
        [TestHook("WelbeTec.boulderLanded")]
        private static string BoulderLanded(int rock = 1)
        {
            BoulderWatch watch = RidingTestHooks.TestMount != null ? RidingTestHooks.TestMount.GetComponent<BoulderWatch>() : null;
            string facts = watch != null ? watch.Facts() : "no watch";
            // LandedOn takes a 0-based index, so the 1-based hook argument is shifted down.
            bool ok = watch != null && watch.LandedOn(rock - 1);
            ModLog.Info($"BoulderTestHooks.BoulderLanded: {facts} -> {(ok ? "ok" : "bad")}");
            return ok ? "ok" : "bad: not on top - " + facts;
        }

        /// <summary>Stops the scripted ride input.</summary>
        [TestHook("WelbeTec.rideInputStop")]
        private static string RideInputStop()
        {
            RideTestInput.Disarm("rideInputStop hook");
            return "input stopped";
        }

        /// <summary>Removes the boulder(s) put down for the feature under test.</summary>
        [TestHook("WelbeTec.boulderRemove")]
        private static string BoulderRemove()
        {
            Remove("boulderRemove hook");
            return "boulder removed";
        }

        internal static void Remove(string why)
        {
            int removed = 0;
            foreach (GameObject go in Placed)
            {
                // Entries already destroyed are skipped and not counted.
                if (go == null) continue;
                removed++;
                ZNetView view = go.GetComponent<ZNetView>();
                // Networked rocks are destroyed through their valid ZNetView; anything else goes
                // through Object.Destroy.
                if (view != null && view.IsValid()) view.Destroy(); else Object.Destroy(go);
            }
            Placed.Clear();
            PlacedBounds.Clear();
            _rock = null;
            ModLog.Verbose($"BoulderTestHooks.Remove: {why}, removed {removed} boulder(s)");
        }

        private static Vector3 Behind(Bounds last, Vector3 forward, float half)
        {
            // Half depth of the last box along the heading: the extents dotted with the heading's
            // absolute parts. Extents (3, y, 2) with heading (0,0,1) give 2.
            float depth = Mathf.Abs(Vector3.Dot(last.extents, new Vector3(Mathf.Abs(forward.x), 0f, Mathf.Abs(forward.z))));
            // The new centre is placed at depth plus half the new size beyond the last centre, so
            // the two boxes touch; height starts at the last one's bottom before the ground is
            // sampled.
            Vector3 at = new Vector3(last.center.x, last.min.y, last.center.z) + forward * (depth + half);
            ModLog.Verbose($"BoulderTestHooks.Behind: last boulder half depth {depth:0.0} m -> centre {at}");
            return at;
        }

        private static string PickRock(Vector3 at, Vector3 forward)
        {
            foreach (string name in Rocks)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null) continue;
                _rock = Object.Instantiate(prefab, at, Quaternion.LookRotation(forward));
                Physics.SyncTransforms();
                Vector3 visible = Visible(_rock).size;
                Vector3 collider = BoundsOf(_rock).size;
                // A visible height of at most 0.1 m means no usable renderer was found, since
                // Visible then returns a zero-size box.
                bool usable = visible.y > 0.1f && Close(visible.x, collider.x) && Close(visible.y, collider.y) && Close(visible.z, collider.z);
                ModLog.Info($"BoulderTestHooks.PickRock: {name} visible {visible}, colliders {collider} -> {(usable ? "used" : "skipped")}");
                if (usable) return name;
                Object.Destroy(_rock);
                _rock = null;
            }
            ModLog.Warn("BoulderTestHooks.PickRock: none fits");
            return "<none>";
        }

        /// <summary>
        /// Sizes count as close when they differ by at most 30% of the larger one: 5 and 4 differ
        /// by 1, within 1.5.
        /// </summary>
        private static bool Close(float a, float b) => Mathf.Abs(a - b) <= 0.3f * Mathf.Max(a, b);

        private static Bounds Visible(GameObject go)
        {
            // The zero-size box at the pivot is only a fallback; `any` marks the first renderer,
            // whose bounds replace it so the pivot is not swept in.
            Bounds result = new Bounds(go.transform.position, Vector3.zero);
            bool any = true;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Particle renderers are left out so effects do not inflate the rock's size.
                if (r is ParticleSystemRenderer) continue;
                if (any) { result = r.bounds; any = false; }
                else result.Encapsulate(r.bounds);
            }
            ModLog.Verbose($"BoulderTestHooks.Visible: {go.name} -> {result.size} at {result.center}");
            return result;
        }

        private static Bounds BoundsOf(GameObject go)
        {
            Collider[] all = go.GetComponentsInChildren<Collider>();
            Bounds result = new Bounds(go.transform.position, Vector3.zero);
            bool any = true;
            foreach (Collider c in all)
            {
                // Disabled and trigger colliders are left out because they do not hold the mount
                // up.
                if (!c.enabled || c.isTrigger) continue;
                if (any) { result = c.bounds; any = false; }
                else result.Encapsulate(c.bounds);
            }
            ModLog.Verbose($"BoulderTestHooks.BoundsOf: {go.name} {all.Length} collider(s) -> {result.size} at {result.center}");
            return result;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A vertical or zero vector has no horizontal direction left, so world forward is used
            // instead.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }
    }
}
