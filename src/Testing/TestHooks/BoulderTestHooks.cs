/*
 * Test hooks that build a row of real rocks in front of the test mount, then judge a jump at them
 * and a landing on them. BoulderSpawn reads the ground height and lets PickRock instantiate the
 * first prefab whose collider and renderer sizes agree. FitRock then scales and lifts that prefab,
 * and BoulderSpawn records the object and its collider bounds in two parallel lists, handing the
 * bounds list to the mount's BoulderWatch. BoulderJumpPoint and BoulderLanded address boulders by
 * a 1-based number. Remove destroys the placed objects and empties both lists; it runs on every
 * new row and from its own hook.
 */
using System.Collections.Generic;
using UnityEngine;
using KydlCore.Common;

namespace WelbeTec.Testing.TestHooks {
    // Puts boulders on the ground ahead of a mount that is being ridden, so the jump and
    // the landing are tested on a stone rather than on flat ground. A boulder is a real rock
    // from the game's own prefabs, scaled to a size the test can measure, and it is removed
    // again by the next spawn or by the remove hook.
    internal static class BoulderTestHooks {
        private const float MinExtent = 0.1f;      // Smallest size per axis a rock is measured with.
        private const float BaseLift = 0.05f;      // Stands the boulder on the terrain.
        private const float TopTolerance = 0.3f;   // How far the measured top may be off the asked height.
        private const float CloseFraction = 0.3f;  // Two sizes within this fraction are the same.
        private const float MinFlatLength = 1e-06f; // Below this a direction has no length to it.

        // Candidate rocks, tried in order; the first whose colliders match its mesh is used.
        private static readonly string[] Rocks = {
            "rock1_mountain", "rock2_mountain", "rock3_mountain", "rock4_coast",
            "rock2_heath", "rock3_ice", "rock4_forest", "Rock_3", "Rock_4",
        };

        /// <summary>
        /// Parallel lists: index i in both is the same boulder, both are added to and cleared
        /// together, and a hook's rock number n reads index n-1.
        /// </summary>
        private static readonly List<GameObject> Placed = new List<GameObject>();
        private static readonly List<Bounds> PlacedBounds = new List<Bounds>();
        /// <summary>
        /// The row's track direction, set on a row's first boulder and reused by behind placements,
        /// so the row stays straight even if the mount has turned since.
        /// </summary>
        private static Vector3 _forward = Vector3.forward;
        /// <summary>
        /// The rock being placed: PickRock sets it, FitRock scales and moves it, and Remove clears
        /// it.
        /// </summary>
        private static GameObject _rock;

        /// <summary>
        /// A boulder on the ground, on the mount's own track, its near face <paramref name="ahead"/>
        /// metres beyond the mount's edge and <paramref name="side"/> metres to the right. It is
        /// <paramref name="size"/> metres across on its ground and its colliders reach
        /// <paramref name="height"/> metres above the ground. <paramref name="behind"/> puts the
        /// rock right after the last one in the row instead.
        /// </summary>
        [TestHook("WelbeTec.boulderSpawn")]
        private static string BoulderSpawn(double ahead = 12, double side = 0, double height = 1.3, double size = 6, bool behind = false) {
            var character = RidingTestHooks.TestMount != null ? RidingTestHooks.TestMount.GetComponent<Character>() : null;
            if (character == null) {
                ModLog.Warn("BoulderTestHooks.BoulderSpawn: no test mount");
                return "no mount";
            }
            // A new row clears earlier boulders; asking for behind when no boulder is placed falls
            // back to a new row.
            if (!behind || PlacedBounds.Count == 0) {
                Remove("new boulder");
                _forward = Flat(character.transform.forward);
            }
            Vector3 forward = _forward;
            Vector3 left = Vector3.Cross(Vector3.up, forward);
            float half = (float)size / 2f;
            // Example for a new row: mount radius 1, ahead 12 and size 6 put the centre 1 + 12 + 3
            // = 16 m ahead, so the near face is 12 m past the mount's edge.
            Vector3 at = behind && PlacedBounds.Count > 0
                ? Behind(PlacedBounds[PlacedBounds.Count - 1], forward, half)
                : character.transform.position + forward * (character.GetRadius() + (float)ahead + half) + left * (float)side;
            float ground = GroundAt(at);
            string picked = PickRock(at, forward);
            // PickRock leaves _rock null when no candidate fits, and then nothing is recorded.
            if (_rock == null) {
                ModLog.Warn("BoulderTestHooks.BoulderSpawn: no rock whose colliders match its mesh among " + Rocks.Length);
                return "no fitting rock";
            }
            // raw receives the renderer size before scaling and is used only in the log.
            Bounds after = FitRock(size, height, ground, out Vector3 raw);
            Placed.Add(_rock);
            PlacedBounds.Add(after);
            // Compares the collider top above the ground with the asked height, allowing
            // TopTolerance metres either way.
            ModLog.Check("BoulderTestHooks: boulder collider top above the ground", after.max.y - ground, (float)height, TopTolerance, "m");
            // One watch per mount is reused across spawns and restarted with the whole bounds
            // list.
            var watch = character.GetComponent<BoulderWatch>() ?? character.gameObject.AddComponent<BoulderWatch>();
            watch.Begin(PlacedBounds);
            float nearEdge = Vector3.Dot(after.center - character.transform.position, forward) - after.size.z / 2f;
            string facts = "boulder " + PlacedBounds.Count + " " + picked + " top " + (after.max.y - ground).ToString("0.00") + " m, "
                    + after.size.x.ToString("0.0") + " x " + after.size.z.ToString("0.0") + " m, near edge "
                    + nearEdge.ToString("0.0") + " m ahead of the mount, side " + side.ToString("0.0") + " m, behind the last " + behind;
            ModLog.Info("BoulderTestHooks.BoulderSpawn: " + facts + " (raw size " + raw + ", ground " + ground.ToString("0.00") + ")");
            return facts;
        }

        private static float GroundAt(Vector3 centre) {
            float ground = centre.y;
            // Falls back to the centre's own height when there is no ZoneSystem or it reports no
            // ground height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(centre, out float y)) {
                ground = y;
            }
            ModLog.Verbose("BoulderTestHooks.GroundAt(" + centre + ") -> " + ground.ToString("0.00") + " m");
            return ground;
        }

        // One scale per axis, from the renderers' size, then the rock is lifted to stand on the
        // ground. Returns the colliders' bounds after the fit.
        private static Bounds FitRock(double size, double height, float ground, out Vector3 rawSize) {
            // Measured unturned, so the world-aligned renderer box lies along the rock's own axes.
            Quaternion facing = _rock.transform.rotation;
            _rock.transform.rotation = Quaternion.identity;
            Bounds visible = Visible(_rock);
            rawSize = visible.size;
            Vector3 scale = _rock.transform.localScale;
            // Each axis is multiplied by the target over the current renderer size, and MinExtent
            // keeps the divisor at least 0.1. Example: a renderer size of 3 x 2 x 4 with size 6
            // and height 1.3 gives factors 2, 0.65 and 1.5.
            scale.x *= (float)size / Mathf.Max(MinExtent, visible.size.x);
            scale.y *= (float)height / Mathf.Max(MinExtent, visible.size.y);
            scale.z *= (float)size / Mathf.Max(MinExtent, visible.size.z);
            _rock.transform.localScale = scale;
            _rock.transform.rotation = facing;
            // Pushes the new transform into the physics scene, so the collider bounds read
            // afterwards match the new scale.
            Physics.SyncTransforms();
            Bounds after = Visible(_rock);
            // Moves the rock so its lowest visible point sits BaseLift above the ground. Example:
            // a min y of 10.2 over ground at 10 moves it down 0.15 m.
            _rock.transform.position += new Vector3(0f, ground - after.min.y + BaseLift, 0f);
            Physics.SyncTransforms();
            // Returns the collider bounds, the ones stored for the jump and landing checks, not
            // the renderer bounds used for scaling.
            Bounds measured = BoundsOf(_rock);
            ModLog.Verbose("BoulderTestHooks.FitRock: raw size " + rawSize + " -> collider bounds " + measured);
            return measured;
        }

        /// <summary>
        /// Jump decision for a mount walking at a boulder: jump when the boulder's middle is within
        /// <paramref name="air"/> seconds of travel of the mount and the mount is on the ground.
        /// </summary>
        [TestHook("WelbeTec.boulderJumpPoint")]
        private static string BoulderJumpPoint(double air = 0.8, int rock = 1) {
            var character = RidingTestHooks.TestMount != null ? RidingTestHooks.TestMount.GetComponent<Character>() : null;
            // rock is 1-based, so valid values run from 1 to the number of placed boulders.
            if (character == null || rock < 1 || rock > PlacedBounds.Count) {
                ModLog.Warn("BoulderTestHooks.BoulderJumpPoint: mount " + (character != null) + ", boulder " + rock + " of " + PlacedBounds.Count);
                return "no mount or no boulder";
            }
            // Uses the mount's current heading, not the row direction stored at spawn.
            Vector3 forward = Flat(character.transform.forward);
            float reach = Vector3.Dot(PlacedBounds[rock - 1].center - character.transform.position, forward);
            Vector3 velocity = character.GetVelocity();
            float flat = new Vector2(velocity.x, velocity.z).magnitude;
            bool onGround = character.IsOnGround();
            // Example: 5 m/s ground speed and air 0.8 give 4 m, so the answer is jump once the
            // boulder's centre is within 4 m ahead and the mount is on the ground.
            bool jump = onGround && reach <= flat * (float)air;
            // A jump is always logged; a wait is logged only when ModLog.IsDue allows it for this
            // key.
            if (jump || ModLog.IsDue("BoulderTestHooks.JumpPoint", 0.5)) {
                ModLog.Info("BoulderTestHooks.BoulderJumpPoint: boulder " + rock + " middle " + reach.ToString("0.0") + " m ahead, speed "
                        + flat.ToString("0.0") + " m/s x " + air.ToString("0.0") + " s = " + (flat * air).ToString("0.0") + " m, on ground "
                        + onGround + " -> " + (jump ? "jump" : "wait"));
            }
            return jump ? "jump" : "wait";
        }

        /// <summary>Whether the mount landed on top of rock <paramref name="rock"/>, with the watch's facts when not.</summary>
        [TestHook("WelbeTec.boulderLanded")]
        private static string BoulderLanded(int rock = 1) {
            var watch = RidingTestHooks.TestMount != null ? RidingTestHooks.TestMount.GetComponent<BoulderWatch>() : null;
            string facts = watch != null ? watch.Facts() : "no watch";
            // rock becomes the watch's 0-based index; with no watch the result is "bad".
            bool landed = watch != null && watch.LandedOn(rock - 1);
            ModLog.Info("BoulderTestHooks.BoulderLanded: " + facts + " -> " + (landed ? "ok" : "bad"));
            return landed ? "ok" : "bad: not on top - " + facts;
        }

        /// <summary>Stops the player moves the input hooks hold, so a hook drives nothing by accident.</summary>
        [TestHook("WelbeTec.rideInputStop")]
        private static string RideInputStop() {
            RideTestInput.Disarm("rideInputStop hook");
            return "input stopped";
        }

        /// <summary>Removes the boulders the test hooks have put down.</summary>
        [TestHook("WelbeTec.boulderRemove")]
        private static string BoulderRemove() {
            Remove("boulderRemove hook");
            return "boulder removed";
        }

        internal static void Remove(string why) {
            int removed = 0;
            // Entries already destroyed compare equal to null in Unity, and they are skipped
            // without being counted.
            foreach (var go in Placed) {
                if (go == null) {
                    continue;
                }
                removed++;
                var view = go.GetComponent<ZNetView>();
                // Objects with a valid ZNetView are destroyed through that view; others are
                // destroyed locally.
                if (view != null && view.IsValid()) {
                    view.Destroy();
                } else {
                    Object.Destroy(go);
                }
            }
            Placed.Clear();
            PlacedBounds.Clear();
            _rock = null;
            ModLog.Verbose("BoulderTestHooks.Remove: " + why + ", removed " + removed + " boulder(s)");
        }

        // Where a centre must be so the rock standing on the ground beside the last one touches
        // it, one after the other along the track.
        private static Vector3 Behind(Bounds last, Vector3 forward, float half) {
            // Half the last bound's depth along the row: its extents dotted with the direction's
            // absolute x and z. Example: forward (0, 0, 1) and extents (3, 1, 2) give 2, so with
            // half 3 the new centre is 5 m past the last one, at its base height.
            float halfDepth = Mathf.Abs(Vector3.Dot(last.extents, new Vector3(Mathf.Abs(forward.x), 0f, Mathf.Abs(forward.z))));
            var at = new Vector3(last.center.x, last.min.y, last.center.z) + forward * (halfDepth + half);
            ModLog.Verbose("BoulderTestHooks.Behind: last boulder half depth " + halfDepth.ToString("0.0") + " m -> centre " + at);
            return at;
        }

        // A rock is used only when its colliders and its mesh cover the same ground.
        private static string PickRock(Vector3 at, Vector3 forward) {
            foreach (var name in Rocks) {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null) {
                    continue;
                }
                // Each candidate is instantiated at the target point, facing along the row, before
                // it is measured; a rejected one is destroyed before the next is tried.
                _rock = Object.Instantiate(prefab, at, Quaternion.LookRotation(forward));
                Physics.SyncTransforms();
                Vector3 visible = Visible(_rock).size;
                Vector3 collider = BoundsOf(_rock).size;
                // A rock needs some visible height and renderer and collider sizes that match on
                // all three axes.
                bool fits = visible.y > MinExtent && Close(visible.x, collider.x) && Close(visible.y, collider.y) && Close(visible.z, collider.z);
                ModLog.Info("BoulderTestHooks.PickRock: " + name + " visible " + visible + ", colliders " + collider + " -> " + (fits ? "used" : "skipped"));
                if (fits) {
                    return name;
                }
                Object.Destroy(_rock);
                _rock = null;
            }
            ModLog.Warn("BoulderTestHooks.PickRock: none fits");
            return "<none>";
        }

        private static bool Close(float a, float b) {
            // Relative test: the gap may be up to 0.3 of the larger size. Example: 4 and 3 differ
            // by 1, which is at most 1.2, so they match; 4 and 2.5 differ by 1.5, so they do not.
            return Mathf.Abs(a - b) <= CloseFraction * Mathf.Max(a, b);
        }

        // The bound of what the eye sees: the enabled, active renderers, particles left out.
        private static Bounds Visible(GameObject go) {
            // With no usable renderer the result is a zero-size box at the object's position; the
            // first renderer replaces that start box, so the pivot is not included.
            var bounds = new Bounds(go.transform.position, Vector3.zero);
            bool first = true;
            foreach (var r in go.GetComponentsInChildren<Renderer>()) {
                if (!r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer) {
                    continue;
                }
                if (first) {
                    bounds = r.bounds;
                    first = false;
                } else {
                    bounds.Encapsulate(r.bounds);
                }
            }
            ModLog.Verbose("BoulderTestHooks.Visible: " + go.name + " -> " + bounds.size + " at " + bounds.center);
            return bounds;
        }

        // The bound of the enabled, non-trigger colliders.
        private static Bounds BoundsOf(GameObject go) {
            // Same pattern as Visible, over enabled colliders that are not triggers.
            var cols = go.GetComponentsInChildren<Collider>();
            var bounds = new Bounds(go.transform.position, Vector3.zero);
            bool first = true;
            foreach (var c in cols) {
                if (!c.enabled || c.isTrigger) {
                    continue;
                }
                if (first) {
                    bounds = c.bounds;
                    first = false;
                } else {
                    bounds.Encapsulate(c.bounds);
                }
            }
            ModLog.Verbose("BoulderTestHooks.BoundsOf: " + go.name + " " + cols.Length + " collider(s) -> " + bounds.size + " at " + bounds.center);
            return bounds;
        }

        private static Vector3 Flat(Vector3 v) {
            v.y = 0f;
            // Drops the vertical part and normalizes; a direction with no horizontal length
            // becomes world forward.
            return v.sqrMagnitude > MinFlatLength ? v.normalized : Vector3.forward;
        }
    }
}
