/*
 * Turns a rider's action into a jump or an attack on the client that owns the mount. Request runs
 * Perform directly on the owner. Otherwise it sends the kind as an int over the per-mount RPC set
 * up by Register, and OnRpc checks ownership again before Perform. A jump is granted only on or
 * near the ground and when no push is pending; it broadcasts the clip, then a coroutine pushes the
 * mount after a configured delay. An attack picks one of the mount's carried default items, equips
 * it and starts its attack, and remembers the heavy-attack index per mount.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Configuration;
using WelbeTec.Core;
using WelbeTec.Features.Riding.Domain;

namespace WelbeTec.Features.Riding.Infrastructure
{
    // What the rider's keys run on the mount: a jump or one of the mount's own attacks. The work is
    // done on the client that owns the mount; any other client sends the request there.
    internal static class MountActions
    {
        internal const string Rpc = "WelbeTec_MountAction_v1";

        /// <summary>
        /// Summary of the last Perform on this client; ForgetLast resets it to "none".
        /// </summary>
        internal static string LastAction { get; private set; } = "none";

        // Set at the head of every Perform and written into its summary: one line carries the item even when
        // the action itself (a jump) involves none.
        private static string _lastItem = "-";

        // Time since the mount last touched the ground, so a jump right after leaving it still counts.
        private static readonly AccessTools.FieldRef<Character, float> LastGroundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");

        // Last index per mount, so a heavy attack can rotate through the set.
        private static readonly Dictionary<Character, int> LastHeavy = new Dictionary<Character, int>();
        /// <summary>
        /// Size of LastHeavy at which Prune starts scanning for destroyed mounts. Only entries for
        /// destroyed mounts are removed, so live mounts can take it past this size.
        /// </summary>
        private const int MaxTracked = 16;
        /// <summary>
        /// Seconds after leaving the ground during which a jump is still granted and still pushed.
        /// Example: 0.2 s after stepping off an edge passes, 0.3 s does not.
        /// </summary>
        private const float GroundGrace = 0.25f;
        /// <summary>
        /// Upward speed above which the push is logged as "lifted"; it only affects the log.
        /// </summary>
        private const float LiftedMetres = 0.5f;

        // Mounts whose jump push is still pending: one push per jump.
        private static readonly HashSet<Character> Pushing = new HashSet<Character>();

        internal static void ForgetLast(string why)
        {
            ModLog.Verbose("MountActions.ForgetLast: '" + LastAction + "' forgotten (" + why + ")");
            LastAction = "none";
        }

        internal static bool Register(ZNetView view, Character mount)
        {
            var ready = view != null && view.IsValid() && mount != null;
            if (ready)
            {
                // The closure binds this mount, so OnRpc needs no lookup when an int arrives on
                // this view.
                view.Register<int>(Rpc, (sender, kind) => OnRpc(mount, sender, kind));
            }
            if (ModLog.IsDue("MountActions.Register", 10.0))
            {
                ModLog.Verbose("MountActions.Register: " + (mount != null ? mount.m_name : "<none>") + " view " +
                               $"valid {view != null && view.IsValid()} -> {ready}");
            }
            return ready;
        }

        internal static bool Request(Character mount, ZNetView view, MountActionKind kind)
        {
            if (kind == MountActionKind.None || mount == null || view == null || !view.IsValid())
            {
                ModLog.Verbose($"MountActions.Request: nothing to do (kind {kind}, mount {mount != null}, view " +
                               $"valid {view != null && view.IsValid()})");
                // Returns true for None, since nothing was asked. It returns false when a real
                // action has no mount or no valid view to go through.
                return kind == MountActionKind.None;
            }
            if (view.IsOwner())
            {
                ModLog.Verbose($"MountActions.Request: {mount.m_name} {kind} runs here (this client owns the mount)");
                return Perform(mount, kind, "rider owns the mount");
            }
            // A non-owner forwards the kind and reports success as the view still being valid, not
            // as the action having started.
            view.InvokeRPC(Rpc, (int)kind);
            ModLog.Decision("mount action of " + mount.m_name, $"sent {kind} to the owner",
                           $"owner {view.GetZDO().GetOwner()}, me {ZDOMan.GetSessionID()}");
            return view.IsValid();
        }

        private static void OnRpc(Character mount, long sender, int kind)
        {
            var view = mount != null ? mount.GetComponent<ZNetView>() : null;
            var owned = view != null && view.IsValid() && view.IsOwner();
            // The int comes from the network, so undefined values are rejected before the cast. So
            // are requests reaching a client that is not the owner.
            var known = System.Enum.IsDefined(typeof(MountActionKind), kind);
            if (owned && known)
            {
                Perform(mount, (MountActionKind)kind, $"RPC from {sender}");
                return;
            }
            ModLog.Warn($"MountActions.OnRpc: ignored kind {kind} from {sender} (known {known}, owner here {owned}, " +
                        "mount " + (mount != null ? mount.m_name : "<none>") + ")");
        }

        private static bool Perform(Character mount, MountActionKind kind, string why)
        {
            _lastItem = "-";
            // Every kind other than Jump goes to DoAttack, and PickIndex decides what each one
            // swings.
            var started = kind == MountActionKind.Jump ? DoJump(mount) : DoAttack(mount, kind);
            // Example: a granted jump leaves "Jump started -", while a started heavy attack leaves
            // "HeavyAttack started" followed by the item's name.
            LastAction = $"{kind} {(started ? "started" : "not started")} {_lastItem}";
            ModLog.Decision("mount action of " + mount.m_name, $"{kind} {(started ? "started" : "not started")}", why);
            return started;
        }

        private static bool DoJump(Character mount)
        {
            // Either the live ground test or a ground touch less than GroundGrace seconds ago
            // counts.
            var onGround = mount.IsOnGround() || LastGroundTouch(mount) < GroundGrace;
            // A second press while a push is pending is refused, so one jump gives one push.
            var fresh = !Pushing.Contains(mount);
            var granted = onGround && fresh;
            if (granted)
            {
                // Only the owner submits input, so the clip is sent here instead of decided by every observer.
                JumpSync.Broadcast(mount);
                Pushing.Add(mount);
                // The push waits RideJumpPushDelay seconds in a coroutine run on the mount itself.
                mount.StartCoroutine(PushAfter(mount, ModSettings.RideJumpPushDelay.Value));
            }
            ModLog.Verbose($"MountActions.DoJump: {mount.m_name} on ground {onGround}, no jump under way {fresh} -> push " +
                           $"in {ModSettings.RideJumpPushDelay.Value:0.##} s {granted}");
            return granted;
        }

        // The push comes after the lift, not with the first frame of it.
        private static IEnumerator PushAfter(Character mount, float delay)
        {
            ModLog.Verbose($"MountActions.PushAfter: {mount.m_name} front legs lift, hind-leg push in {delay:0.##} s");
            // A delay of zero or less pushes in the same frame as the press.
            if (delay > 0.0f)
            {
                yield return new WaitForSeconds(delay);
            }
            Pushed(mount);
        }

        private static void Pushed(Character mount)
        {
            // Cleared first, so the next jump is allowed even when this push is refused below.
            Pushing.Remove(mount);
            var body = mount != null ? mount.GetComponent<Rigidbody>() : null;
            var sinceGround = mount != null ? LastGroundTouch(mount) : 99.0f;
            // IsOnGround is the ground test as of the last physics step, so the time since the ground
            // is read as well.
            var grounded = mount != null && mount.IsOnGround();
            // && binds tighter than ||. There is no push without a rigidbody, and none when the
            // mount is in the air and has been off the ground for GroundGrace seconds or more.
            if (body == null || !grounded && sinceGround >= GroundGrace)
            {
                ModLog.Verbose($"MountActions.Pushed: {(mount != null ? mount.m_name : "<none>")} no push (body {body != null}, on " +
                               $"ground {grounded}, {sinceGround:0.00} s since the ground)");
                return;
            }
            var before = GivePush(mount, body, grounded);
            // Read right after the push, so the log shows the vertical speed the jump left.
            var after = mount.GetVelocity().y;
            ModLog.Decision("jump push of " + mount.m_name, after > LiftedMetres ? "lifted" : "did not lift",
                           $"on ground {grounded} ({sinceGround:0.00} s since), upward speed before {before:0.##} m/s (reset to 0), " +
                           $"after {after:0.##} m/s, jump force {mount.m_jumpForce:0.#} m/s");
        }

        // On the ground the game's own jump gives the force, with any upward speed zeroed first so the
        // mount springs from the ground instead of adding to its climb. In the air the jump force is set
        // as the vertical speed; the horizontal speed stays.
        private static float GivePush(Character mount, Rigidbody body, bool grounded)
        {
            var velocity = body.linearVelocity;
            var before = velocity.y;
            if (grounded)
            {
                // Only upward speed is cleared; a falling mount keeps its downward speed.
                if (velocity.y > 0.0f)
                {
                    velocity.y = 0.0f;
                    body.linearVelocity = velocity;
                }
                mount.Jump(false);
            }
            else
            {
                // Off the ground but inside the grace window, the vertical speed is replaced by
                // m_jumpForce and x and z are kept. Example: velocity (3, -1, 2) with jump force 8
                // passes (3, 8, 2).
                mount.ForceJump(new Vector3(velocity.x, mount.m_jumpForce, velocity.z), true);
            }
            ModLog.Verbose($"MountActions.GivePush: {mount.m_name} grounded {grounded}, upward speed before {before:0.##} m/s");
            return before;
        }

        private static bool DoAttack(Character mount, MountActionKind kind)
        {
            // A mount that is not a Humanoid gets an empty attack list and is refused below.
            var humanoid = mount as Humanoid;
            var attacks = AttacksOf(humanoid);
            var heavy = kind == MountActionKind.HeavyAttack;
            // A negative index means there is nothing to swing for this kind.
            var index = PickIndex(mount, kind, attacks.Count);
            if (humanoid == null || index < 0)
            {
                // Nothing usable to swing: the action is skipped, and the log says so.
                ModLog.Warn($"MountActions.DoAttack: {mount.m_name} has no attack (humanoid {humanoid != null}, " +
                            $"attacks {attacks.Count})");
                // Always false here, since this branch is taken only when one of the two checks
                // fails.
                return index >= 0 && humanoid != null;
            }
            var item = attacks[index];
            _lastItem = Name(item);
            // The item is equipped first, without equip effects, then the attack is started.
            var equipped = humanoid.IsItemEquiped(item) || humanoid.EquipItem(item, false);
            var started = equipped && humanoid.StartAttack(null, false);
            // Only a heavy attack that actually started updates LastHeavy, so a refused one leaves
            // the same record for the next press.
            if (started && heavy)
            {
                // Prune runs before the write, so once the dictionary reaches MaxTracked it is
                // cleaned before it grows.
                Prune();
                LastHeavy[mount] = index;
            }
            var animation = item.m_shared.m_attack?.m_attackAnimation ?? "<none>";
            ModLog.Verbose($"MountActions.DoAttack: {mount.m_name} {kind} attack {index + 1} of {attacks.Count} " +
                           $"'{Name(item)}' (animation {animation}), equipped {equipped}, in attack {humanoid.InAttack()} -> started {started}");
            return started;
        }

        private static int PickIndex(Character mount, MountActionKind kind, int count)
        {
            int index;
            if (kind == MountActionKind.HeavyAttack)
            {
                // A mount with no record passes 0 as its last index.
                LastHeavy.TryGetValue(mount, out var last);
                index = MountActionRules.NextHeavy(count, last);
            }
            else if (kind == MountActionKind.SecondaryAttack || kind == MountActionKind.TertiaryAttack)
            {
                index = MountActionRules.OwnKeyIndex(kind, count);
            }
            else
            {
                // Every other kind uses the first attack, or -1 when the mount carries none.
                index = count > 0 ? 0 : -1;
            }
            ModLog.Verbose($"MountActions.PickIndex: {kind} of {count} attack(s) -> index {index}");
            return index;
        }

        // One carried attack per default item of the mount.
        private static List<ItemDrop.ItemData> AttacksOf(Humanoid humanoid)
        {
            // The order follows m_defaultItems, so index 0 is the first default item that was
            // found in the inventory.
            var attacks = new List<ItemDrop.ItemData>();
            if (humanoid == null || humanoid.m_defaultItems == null)
            {
                ModLog.Verbose($"MountActions.AttacksOf: no attacks (humanoid {humanoid != null}, default " +
                               $"items {humanoid?.m_defaultItems != null})");
                return attacks;
            }
            var carried = humanoid.GetInventory().GetAllItems();
            foreach (var prefab in humanoid.m_defaultItems)
            {
                // Passing the list built so far keeps one carried item from matching two default
                // items.
                var item = FindAttack(carried, prefab, attacks);
                if (item != null)
                {
                    attacks.Add(item);
                }
            }
            ModLog.Verbose($"MountActions.AttacksOf: {humanoid.m_name} {attacks.Count} attack(s) of {humanoid.m_defaultItems.Length} " +
                           $"default item(s), {carried.Count} carried: {string.Join(", ", attacks.ConvertAll(Name).ToArray())}");
            return attacks;
        }

        // Same prefab first, then a carried item of the same name that remembers no prefab; either one
        // only while it is not taken yet and has a primary attack.
        private static ItemDrop.ItemData FindAttack(List<ItemDrop.ItemData> carried, GameObject prefab, List<ItemDrop.ItemData> taken)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var name = drop != null ? drop.m_itemData.m_shared.m_name : null;

            // An item is free when it is not picked yet and has a primary attack.
            bool Free(ItemDrop.ItemData candidate) => !taken.Contains(candidate) && candidate.HavePrimaryAttack();

            // An exact prefab match is tried first. The name fallback only accepts items without a
            // prefab, and a null name (a prefab with no ItemDrop) turns it off.
            var item = carried.Find(candidate => candidate.m_dropPrefab == prefab && Free(candidate))
                       ?? carried.Find(candidate => name != null && candidate.m_shared.m_name == name &&
                                                    candidate.m_dropPrefab == null && Free(candidate));
            ModLog.Verbose($"MountActions.FindAttack: prefab {prefab} -> {item}");
            return item;
        }

        // The prefab's name when the item remembers it, otherwise the item's own name.
        private static string Name(ItemDrop.ItemData item)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("MountActions.Name", 2.0, $"MountActions.Name(item={item})");
            }

            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        // Forget records of mounts that no longer exist, once the list reaches its bound.
        private static void Prune()
        {
            // Below MaxTracked nothing is scanned. Example: with 15 entries it returns at once,
            // while 16 starts a scan.
            if (LastHeavy.Count < MaxTracked)
            {
                ModLog.Verbose($"MountActions.Prune: {LastHeavy.Count} mount(s) known, nothing to forget yet");
                return;
            }
            var gone = new List<Character>();
            foreach (var mount in LastHeavy.Keys)
            {
                // Unity's == overload makes a destroyed object equal null, which is how unloaded
                // mounts are found while they are still held as keys.
                if (mount == null)
                {
                    gone.Add(mount);
                }
            }
            // Removal happens after the loop because a dictionary cannot change while its keys are
            // enumerated.
            gone.ForEach(mount => LastHeavy.Remove(mount));
            ModLog.Verbose($"MountActions.Prune: {gone.Count} unloaded mount(s) forgotten, {LastHeavy.Count} left");
        }
    }
}
