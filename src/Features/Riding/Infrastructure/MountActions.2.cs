using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    /// <summary>
    /// Jump and attack of a ridden mount, run on the client that owns the
    /// mount. A rider that does not own it sends the request over the
    /// mount's ZNetView, and the owner plays the action on its own mount.
    /// </summary>
    internal static class MountActions
    {
        /// <summary>
        /// The handler is registered and invoked under this one name, so the owner only answers
        /// requests sent with the same string.
        /// </summary>
        internal const string Rpc = "WelbeTec_MountAction_v1";

        /// <summary>What the mounts did last.</summary>
        internal static string LastAction { get; private set; } = "none";

        // The index of each mount's last heavy attack. Per mount, and forgotten with it.
        private static readonly Dictionary<Character, int> LastHeavy = new Dictionary<Character, int>();
        /// <summary>
        /// Name of the item the current action used. Perform resets it, so a jump or a failed
        /// attack never reports an earlier attack's item.
        /// </summary>
        private static string _lastItem = "-";

        // Quarter seconds: a keyboard jump is raw clicks that legitimately
        // land a frame in the air.
        private const float GroundGrace = 0.25f;
        /// <summary>
        /// Reads the game's private m_lastGroundTouch. The code treats it as seconds since the
        /// mount last touched the ground and compares it with GroundGrace.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> LastGroundTouch =
            AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");

        // Mounts whose jump push is still pending.
        private static readonly HashSet<Character> Pushing = new HashSet<Character>();

        /// <summary>Forgets the last action, with the reason in the log.</summary>
        internal static void ForgetLast(string why)
        {
            ModLog.Verbose("MountActions.ForgetLast: '" + LastAction + "' forgotten (" + why + ")");
            LastAction = "none";
        }

        /// <summary>
        /// Registers the action channel on the mount's view. Returns whether
        /// it was registered.
        /// </summary>
        internal static bool Register(ZNetView view, Character mount)
        {
            bool valid = view != null && view.IsValid() && mount != null;
            if (valid)
            {
                // The handler captures this mount, so each view answers for its own mount.
                view.Register<int>(Rpc, (sender, kind) => OnRpc(mount, sender, kind));
            }
            if (ModLog.IsDue("MountActions.Register", 10.0))
            {
                ModLog.Verbose(
                    "MountActions.Register: " + (mount != null ? mount.m_name : "<none>")
                    + " view valid " + (view != null && view.IsValid())
                    + " -> " + valid);
            }
            return valid;
        }

        /// <summary>
        /// Runs a mount action: here when this client owns the mount, over
        /// the RPC to the owner otherwise.
        /// </summary>
        internal static bool Request(Character mount, ZNetView view, MountActionKind kind)
        {
            if (kind == MountActionKind.None || mount == null || view == null || !view.IsValid())
            {
                ModLog.Verbose(
                    "MountActions.Request: nothing to do"
                    + " (kind " + kind + ", mount " + (mount != null)
                    + ", view valid " + (view != null && view.IsValid()) + ")");
                // None counts as done and returns true. A missing mount or an invalid view returns
                // false.
                return kind == MountActionKind.None;
            }
            if (view.IsOwner())
            {
                ModLog.Verbose(
                    "MountActions.Request: " + mount.m_name + " " + kind
                    + " runs here (this client owns the mount)");
                return Perform(mount, kind, "rider owns the mount");
            }

            // The kind travels as an int because the registered handler takes an int.
            view.InvokeRPC(Rpc, new object[] { (int)kind });
            ModLog.Decision(
                "mount action of " + mount.m_name,
                "sent " + kind + " to the owner",
                "owner " + view.GetZDO().GetOwner() + ", me " + ZDOMan.GetSessionID());
            // This only says the request went out. Whether the owner started the action never
            // comes back here.
            return view.IsValid();
        }

        private static void OnRpc(Character mount, long sender, int kind)
        {
            ZNetView view = mount != null ? mount.GetComponent<ZNetView>() : null;
            // The request is acted on only if this client still owns the mount when it arrives and
            // the int is a defined MountActionKind. Anything else is logged and dropped.
            bool owner = view != null && view.IsValid() && view.IsOwner();
            bool known = System.Enum.IsDefined(typeof(MountActionKind), kind);
            if (owner && known)
            {
                Perform(mount, (MountActionKind)kind, "RPC from " + sender);
            }
            else
            {
                ModLog.Warn(
                    "MountActions.OnRpc: ignored kind " + kind
                    + " from " + sender + " (known " + known
                    + ", owner here " + owner + ", mount "
                    + (mount != null ? mount.m_name : "<none>") + ")");
            }
        }

        private static bool Perform(Character mount, MountActionKind kind, string why)
        {
            _lastItem = "-";
            // Every kind but Jump is an attack, and only HeavyAttack takes the heavy rotation.
            bool started = kind == MountActionKind.Jump
                ? DoJump(mount)
                : DoAttack(mount, kind == MountActionKind.HeavyAttack);
            LastAction = kind + " " + (started ? "started" : "not started") + " " + _lastItem;
            ModLog.Decision(
                "mount action of " + mount.m_name,
                kind + " " + (started ? "started" : "not started"),
                why);
            return started;
        }

        /// <summary>
        /// The jump in two beats: the jump is broadcast at once, and after the
        /// configured delay the push itself follows.
        /// </summary>
        private static bool DoJump(Character mount)
        {
            // With the grace, 0.1 s since the last ground touch still counts as on the ground, but
            // 0.3 s does not.
            bool onGround = mount.IsOnGround()
                || LastGroundTouch.Invoke(mount) < GroundGrace;
            // A mount waiting for its push cannot start a second jump. Pushed removes it from the
            // set.
            bool pushing = Pushing.Contains(mount);
            bool start = onGround && !pushing;
            if (start)
            {
                // The broadcast goes out before the delay, so other clients see the lift before
                // the push.
                JumpSync.Broadcast(mount);
                Pushing.Add(mount);
                // The coroutine runs on the mount and stops with it.
                mount.StartCoroutine(PushAfter(mount, ModSettings.RideJumpPushDelay.Value));
            }
            ModLog.Verbose(
                "MountActions.DoJump: " + mount.m_name + " on ground " + onGround
                + ", no jump under way " + !pushing
                + " -> push in " + ModSettings.RideJumpPushDelay.Value.ToString("0.##") + " s " + start);
            return start;
        }

        private static IEnumerator PushAfter(Character mount, float delay)
        {
            ModLog.Verbose(
                "MountActions.PushAfter: " + mount.m_name
                + " front legs lift, hind-leg push in " + delay.ToString("0.##") + " s");
            // With no delay the coroutine never yields, so Pushed runs inside StartCoroutine,
            // before DoJump returns.
            if (delay > 0f)
            {
                yield return new WaitForSeconds(delay);
            }
            Pushed(mount);
        }

        private static void Pushed(Character mount)
        {
            // Cleared first, so a skipped push still lets the mount jump again.
            Pushing.Remove(mount);

            Rigidbody body = mount != null ? mount.GetComponent<Rigidbody>() : null;
            // A destroyed mount gets 99 s, far past the grace, so it is never pushed.
            float airTime = mount ? LastGroundTouch.Invoke(mount) : 99f;
            bool onGround = mount && mount.IsOnGround();
            // The ground is checked again because the delay may have carried the mount off it.
            // Past the grace, the push is dropped.
            if (body == null || (!onGround && airTime >= GroundGrace))
            {
                ModLog.Verbose(
                    "MountActions.Pushed: " + (mount != null ? mount.m_name : "<none>")
                    + " no push (body " + (body != null)
                    + ", on ground " + onGround + ", " + airTime.ToString("0.00")
                    + " s since the ground)");
                return;
            }
            Vector3 horizontal = body.linearVelocity;
            float before = horizontal.y;

            // Nothing upward at the moment of the push.
            if (onGround)
            {
                // Only upward speed is cleared. Downward speed stays.
                if (horizontal.y > 0f)
                {
                    horizontal.y = 0f;
                    body.linearVelocity = horizontal;
                }
                mount.Jump(false);
            }
            else
            {
                // Just off the ground within the grace: the jump is forced.
                mount.ForceJump(new Vector3(horizontal.x, mount.m_jumpForce, horizontal.z), true);
            }
            // Read only for the log. Above 0.5 m/s counts as lifted.
            float lifted = mount.GetVelocity().y;

            ModLog.Decision(
                "jump push of " + mount.m_name,
                lifted > 0.5f ? "lifted" : "did not lift",
                "on ground " + onGround
                + " (" + airTime.ToString("0.00") + " s since), upward speed before "
                + before.ToString("0.##")
                + " m/s (reset to 0), after " + lifted.ToString("0.##")
                + " m/s, jump force " + mount.m_jumpForce.ToString("0.#") + " m/s");
        }

        private static bool DoAttack(Character mount, bool heavy)
        {
            Humanoid humanoid = mount as Humanoid;
            var attacks = AttacksOf(humanoid);

            // A heavy attack takes the next index from the rules, a light one
            // the first attack.
            int index;
            if (heavy)
            {
                // A mount with no heavy attack yet gives previous 0.
                LastHeavy.TryGetValue(mount, out int previous);
                // A negative index means there is no attack to use.
                index = MountActionRules.NextHeavy(attacks.Count, previous);
            }
            else
            {
                index = attacks.Count > 0 ? 0 : -1;
            }

            if (humanoid == null || index < 0)
            {
                ModLog.Warn(
                    "MountActions.DoAttack: " + mount.m_name + " has no attack"
                    + " (humanoid " + (humanoid != null)
                    + ", attacks " + attacks.Count + ")");
                // Always false in this branch.
                return index >= 0 && humanoid != null;
            }

            var item = attacks[index];
            _lastItem = Name(item);

            // The attack item is equipped on the mount itself before the attack starts.
            bool equipped = humanoid.IsItemEquiped(item) || humanoid.EquipItem(item, false);

            bool started = equipped && ((Character)humanoid).StartAttack(null, false);
            // Only a started heavy attack advances the rotation, so a failed one retries the same
            // index.
            if (started && heavy)
            {
                Prune();
                LastHeavy[mount] = index;
            }
            string animation = item.m_shared.m_attack?.m_attackAnimation ?? "<none>";
            ModLog.Verbose(
                "MountActions.DoAttack: " + mount.m_name + " "
                + (heavy ? "heavy" : "light") + " attack " + (index + 1) + " of " + attacks.Count
                + " '" + Name(item) + "' (animation " + animation + "), equipped " + equipped
                + ", in attack " + ((Character)humanoid).InAttack() + " -> started " + started);
            return started;
        }

        /// <summary>
        /// The mount's attacks: for each default item, the carried instance
        /// with a primary attack, matched by its prefab or, for an instance
        /// without a prefab, by name.
        /// </summary>
        private static List<ItemDrop.ItemData> AttacksOf(Humanoid humanoid)
        {
            var result = new List<ItemDrop.ItemData>();
            if (humanoid == null || humanoid.m_defaultItems == null)
            {
                ModLog.Verbose(
                    "MountActions.AttacksOf: no attacks (humanoid " + (humanoid != null)
                    + ", default items " + (humanoid?.m_defaultItems != null) + ")");
                return result;
            }
            System.Collections.Generic.List<ItemDrop.ItemData> carried = humanoid.GetInventory().GetAllItems();
            foreach (GameObject prefab in humanoid.m_defaultItems)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Null when the prefab is missing or has no ItemDrop. The name match then finds
                // nothing.
                string wanted = drop != null ? drop.m_itemData.m_shared.m_name : null;
                // A prefab match wins, and the name match applies only to instances without a
                // prefab. Skipping items already taken lets two identical default items map to two
                // separate carried instances.
                ItemDrop.ItemData item = carried.Find(i =>
                        i.m_dropPrefab == prefab && !result.Contains(i) && i.HavePrimaryAttack())
                    ?? carried.Find(i =>
                        wanted != null && i.m_shared.m_name == wanted
                            && i.m_dropPrefab == null && !result.Contains(i) && i.HavePrimaryAttack());
                // Default items with no carried match are skipped, so a result index need not
                // equal an m_defaultItems index.
                if (item != null)
                {
                    result.Add(item);
                }
            }
            ModLog.Verbose(
                "MountActions.AttacksOf: " + humanoid.m_name + " " + result.Count
                + " attack(s) of " + humanoid.m_defaultItems.Length + " default item(s), "
                + carried.Count + " carried: " + string.Join(", ", result.ConvertAll(Name).ToArray()));
            return result;
        }

        private static string Name(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        /// <summary>
        /// Bounds the heavy-attack cache after the mounts are gone. This runs
        /// only once enough mounts are known and prunes whatever no longer
        /// exists - unity's null covers a destroyed object.
        /// </summary>
        private static void Prune()
        {
            // Below 16 known mounts nothing is scanned. Pruning runs only after a started heavy
            // attack.
            if (LastHeavy.Count < 16)
            {
                ModLog.Verbose("MountActions.Prune: " + LastHeavy.Count + " mount(s) known, nothing to forget yet");
                return;
            }
            var gone = new List<Character>();
            foreach (Character known in LastHeavy.Keys)
            {
                // Unity's == null is true for a destroyed mount even though the key is still held.
                if (known == null)
                {
                    gone.Add(known);
                }
            }
            // Removed after the loop, since changing a Dictionary while enumerating its keys
            // throws.
            gone.ForEach(g => LastHeavy.Remove(g));
            ModLog.Verbose(
                "MountActions.Prune: " + gone.Count + " unloaded mount(s) forgotten, "
                + LastHeavy.Count + " left");
        }
    }
}
