/*
 * Carries out single item-acquisition steps for a companion in a dungeon: picking up a ground
 * drop, picking a wild pickable, swinging a pickaxe at a rock, and taking a stack from a
 * container. Each step returns a DungeonTakeResult. An empty default result means "not now, call
 * again", for reasons such as being out of reach, busy, or waiting for ownership. Gone, Refused
 * and the mining results mark an attempt as settled. Pickups and container takes count the item
 * before and after, save state, and check that the saved inventory bytes match the live inventory
 * before reporting Verified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// Atomic item acquisition actions. A take function owns only its physical
    /// world mutation; planners and waypoint memory remain the caller's facts.
    internal static class DungeonLootActions
    {
        /// <summary>
        /// Horizontal reach for ground drops and pickables, measured by Flat so height differences
        /// are ignored.
        /// </summary>
        internal const float PickupReach = 2.4f;
        internal const float ContainerReach = 3f;
        // M59: mining requires alignment with the resolved rock and a grounded
        // pickaxe window; close-but-invalid aim is consumed bounded, not fought.
        internal const float MineFaceDegrees = 12f;
        /// <summary>
        /// How long a facing error above MineFaceDegrees is tolerated before the swing is attempted
        /// anyway.
        /// </summary>
        internal const float MineFaceSeconds = 3f;
        /// <summary>
        /// Subtracted from the pickaxe range; with a range of 2.2 the companion keeps walking until
        /// it is within 1.85.
        /// </summary>
        internal const float MineReachSlack = 0.35f;
        /// <summary>
        /// Resolved by reflection and may be null, which is why it is invoked with a
        /// null-conditional call.
        /// </summary>
        private static readonly MethodInfo ContainerLoad = AccessTools.Method(typeof(Container), "Load");

        /// <summary>
        /// Falls back to 300 when the reported capacity is NaN, infinite or below 1; for example,
        /// 0.5 becomes 300.
        /// </summary>
        internal static float WeightLimit(CompanionHumanoid body)
        {
            float v = body.MaxCarryWeight();
            return float.IsNaN(v) || float.IsInfinity(v) || v < 1f ? 300f : v;
        }

        internal static int Count(CompanionHumanoid body, string item) => EconomyInventory.Count(body.GetInventory(), item);
        /// <summary>
        /// A settled attempt with counts unchanged and the source treated as exhausted.
        /// </summary>
        private static DungeonTakeResult Gone(int held) => new DungeonTakeResult { Attempted = true, Before = held, After = held, Verified = true, Depleted = true };
        /// <summary>
        /// A settled attempt with counts unchanged; the caller decides whether the source still
        /// counts as available.
        /// </summary>
        private static DungeonTakeResult Refused(int held, bool depleted) => new DungeonTakeResult { Attempted = true, Before = held, After = held, Verified = true, Depleted = depleted };
        /// <summary>
        /// Horizontal distance only; (0,5,0) and (3,0,4) are 5 apart.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }

        /// <summary>
        /// False when the network view is missing or invalid, so an unsaved or detached body never
        /// verifies.
        /// </summary>
        internal static bool InventorySaved(CompanionHumanoid body)
        {
            ZNetView view = body.GetComponent<ZNetView>();
            return view != null && view.IsValid() && EconomyRules.Same(view.GetZDO().GetByteArray("lc_inventory_v1"), body.CaptureInventoryBytes());
        }

        internal static DungeonTakeResult PickupGround(CompanionHumanoid body, ItemDrop drop, string item)
        {
            int before = Count(body, item);
            if (drop == null || drop.gameObject == null) return Gone(before);
            ZNetView view = drop.GetComponent<ZNetView>();
            ItemDrop.ItemData data = drop.m_itemData;
            if (view == null || !view.IsValid()) return Gone(before);
            if (!NativePickupCapacity.ValidItem(data) || data.m_dropPrefab.name != item) return Refused(before, false);
            // Transient blockers return the empty result so the caller retries, rather than
            // refusing the drop.
            if (Flat(body.transform.position, drop.transform.position) > PickupReach || body.InAttack() || body.InventoryMutationLocked || !body.StateReady || body.PersistenceError)
                return new DungeonTakeResult();
            // Ownership is only requested here; the pickup proceeds on a later call once this peer
            // owns the drop.
            if (!view.IsOwner()) { drop.RequestOwn(); return new DungeonTakeResult(); }
            drop.Load();
            // The whole stack must fit under the weight limit; no partial pickup is attempted.
            float added = body.GetInventory().GetTotalWeight() + data.GetWeight(data.m_stack);
            if (float.IsNaN(added) || added > WeightLimit(body) || !NativePickupCapacity.CanAccept(body.GetInventory(), data, data.m_stack))
                return Refused(before, false);
            if (!drop.CanPickup(true)) return new DungeonTakeResult();
            int expected = data.m_stack;
            bool native = body.Pickup(drop.gameObject, false, true);
            int after = Count(body, item);
            body.SaveState();
            // Depleted only when the native pickup succeeded and the gain equals the full stack.
            // Verified also accepts a partial gain, provided the saved bytes match.
            bool exact = native && after - before == expected;
            return new DungeonTakeResult { Attempted = true, Before = before, After = after, Verified = after >= before && after - before <= expected && InventorySaved(body), Depleted = drop == null || exact };
        }

        internal static DungeonTakeResult PickPickable(CompanionHumanoid body, Pickable pickable, string item)
        {
            int before = Count(body, item);
            if (pickable == null || pickable.gameObject == null) return Gone(before);
            ZNetView view = pickable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return Gone(before);
            // An already picked or unpickable source is reported as gone, not as a retry.
            if (pickable.GetPicked() || !pickable.CanBePicked()) return Gone(before);
            if (Flat(body.transform.position, pickable.transform.position) > PickupReach) return new DungeonTakeResult();
            // Claims ownership and returns; the pick RPC is sent only on a later call made as
            // owner.
            if (!view.IsOwner()) { view.ClaimOwnership(); return new DungeonTakeResult(); }
            /* The resource must remain clear of suppression after owner
               propagation and before the native, non-animating take. */
            if (!NativeWildForageSource.Allows(pickable, true)) return Refused(before, true);
            // The held count is not re-read here, so the result always shows Before equal to
            // After, and any yield is left for the caller to observe.
            view.InvokeRPC("RPC_Pick", 0);
            return Refused(before, true);
        }

        // --- M59 mining: the companion builds its own bounded native swing.
        private static DungeonTakeResult Swung(int held) => new DungeonTakeResult { Attempted = true, Before = held, After = held, Verified = true };
        /// <summary>
        /// Settled but unverified, so the caller can tell a failed mine from a swing.
        /// </summary>
        private static DungeonTakeResult MineRefused(int held) => new DungeonTakeResult { Attempted = true, Before = held, After = held, Verified = false };

        /// One swing of a grounded pickaxe at the resolved rock. Drops are
        /// observed by the caller against the start count.
        internal static DungeonTakeResult MineSwing(CompanionHumanoid body, CompanionAI ai, Component source, string item, float dt, ref float faceSince)
        {
            int held = Count(body, item);
            // Unlike the other takes, a missing source yields a retry rather than Gone.
            if (source == null || source.gameObject == null) return new DungeonTakeResult();
            if (body.InAttack() || body.InventoryMutationLocked || !body.StateReady || body.PersistenceError)
                return new DungeonTakeResult();
            Vector3 chest = body.transform.position + Vector3.up * 0.8f;
            NativeHarvestTarget target = null;
            float best = float.MaxValue;
            foreach (Collider c in source.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger || !NativeHarvestTargets.TryForObstacle(body, source, c, out NativeHarvestTarget t, out _))
                    continue;
                float d = Vector3.Distance(t.HitPoint, chest);
                if (d < best) { best = d; target = t; }
            }
            if (target == null) return MineRefused(held);
            // Zero when no eligible pickaxe is held; the walk branch is then skipped and
            // TryObstacleBreakSwing decides the outcome.
            float window = PickaxeRange(body, target.ToolTier);
            Vector3 flatOffset = body.transform.position;
            Vector3 toRock = target.HitPoint - flatOffset;
            toRock.y = 0f;
            float distance = toRock.magnitude;
            // With a window of 2.5 and a distance of 2.3, which exceeds 2.15, the companion walks
            // with a stop distance of max(0.6, 1.5) = 1.5.
            if (window > 0f && distance > window - MineReachSlack)
            {
                // Reset while walking so that the facing wait starts fresh on arrival.
                faceSince = -1f;
                ai.DungeonWalk(dt, target.HitPoint, Mathf.Max(0.6f, window * 0.6f), false, false);
                return new DungeonTakeResult();
            }
            ai.DungeonHold();
            body.SetLookDir(target.HitPoint - body.m_eye.position, 0f);
            float facing = body.SitFacingError(toRock);
            // A NaN facing error skips the wait entirely.
            if (!float.IsNaN(facing) && facing > MineFaceDegrees)
            {
                if (faceSince < 0f) faceSince = Time.time;
                // Within the time limit the companion keeps turning; after it, control falls
                // through and the swing is tried despite the misalignment.
                if (Time.time - faceSince < MineFaceSeconds) { body.SitLookToward(toRock); return new DungeonTakeResult(); }
                /* A bounded no-contact timeout; leave for the witness below
                   rather than fighting an unstable target. */
            }
            if (body.TryObstacleBreakSwing(target, out string reason))
            {
                faceSince = -1f;
                return Swung(held);
            }
            // Stamina or a blocking character is treated as temporary, so the call returns a retry
            // without setting a status.
            if (body.StaminaHeldTheSwing || body.HarvestSwingBlockedByCharacter) return new DungeonTakeResult();
            if (!string.IsNullOrEmpty(reason)) body.Status = reason;
            return MineRefused(held);
        }

        /// <summary>
        /// Returns the longest attack range among pickaxes at or above the required tier that are
        /// not broken, capped at 5; ranges of 2.2 and 7 give 5. Returns 0 when none qualify.
        /// </summary>
        private static float PickaxeRange(CompanionHumanoid body, int tier)
        {
            float best = 0f;
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item?.m_shared == null || item.m_shared.m_skillType != Skills.SkillType.Pickaxes || item.m_shared.m_toolTier < tier || item.m_shared.m_attack == null) continue;
                // Durability is checked only for items that use it.
                if (item.m_shared.m_useDurability && item.m_durability <= 0f) continue;
                float r = item.m_shared.m_attack.m_attackRange;
                if (!float.IsNaN(r) && !float.IsInfinity(r) && r > best) best = r;
            }
            return Mathf.Min(best, 5f);
        }

        /// <summary>
        /// Uses the root override's network view when one is set, so ownership and data follow the
        /// root object.
        /// </summary>
        private static ZNetView ContainerView(Container container) =>
            container.m_rootObjectOverride ? container.m_rootObjectOverride.GetComponent<ZNetView>() : container.GetComponent<ZNetView>();

        /// <summary>
        /// Busy if open locally, if the shared in-use flag is nonzero, or if an attached wagon is
        /// in use.
        /// </summary>
        internal static bool Busy(Container container, ZNetView view) =>
            container.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse) != 0 ||
            (container.m_wagon && container.m_wagon.InUse());

        internal static DungeonTakeResult TakeFromContainer(CompanionHumanoid body, Container container, string item,
            IReadOnlyList<string> extras = null, Func<CompanionHumanoid, bool> permission = null)
        {
            int before = Count(body, item);
            if (container == null || container.gameObject == null) return Gone(before);
            // A supplied permission delegate replaces the default chest check; the status text is
            // set only when the default check refuses.
            if (permission != null ? !permission(body) : !DungeonSafetyRuntime.ChestPermission(body))
            {
                if (permission == null) body.Status = CompanionLocalization.Text("dungeon_safety_container", "Нужно разрешение на сундуки подземелья", "Dungeon chest permission required");
                return Refused(before, false);
            }
            ZNetView view = ContainerView(container);
            if (view == null || !view.IsValid()) return Gone(before);
            if (Flat(body.transform.position, container.transform.position) > ContainerReach || body.InAttack() || body.InventoryMutationLocked || !body.StateReady || body.PersistenceError)
                return new DungeonTakeResult();
            if (!view.IsOwner()) { view.ClaimOwnership(); return new DungeonTakeResult(); }
            if (Busy(container, view)) return new DungeonTakeResult();
            // Containers with a creator, containers inside a tombstone, and containers whose guard
            // stone denies access are refused as depleted.
            if (view.GetZDO().GetLong(ZDOVars.s_creator) != 0L || container.GetComponentInParent<TombStone>() != null ||
                (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false)))
                return Refused(before, true);
            // Populate the container's inventory in memory before exact selection.
            try { ContainerLoad?.Invoke(container, Array.Empty<object>()); } catch (Exception) { return new DungeonTakeResult(); }
            Inventory actor = body.GetInventory();
            Inventory other = container.GetInventory();
            string taken = item;
            string firstWanted = item;
            // The first eligible stack of the wanted item is used; extras are searched in order
            // only if none is found, and the first match wins.
            ItemDrop.ItemData source = other.GetAllItems().FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == item);
            for (int e = 0; source == null && extras != null && e < extras.Count; e++)
            {
                string extra = extras[e];
                if (string.IsNullOrEmpty(extra)) continue;
                source = other.GetAllItems().FirstOrDefault(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == extra);
                if (source != null) taken = extra;
            }
            if (source == null) return Refused(before, true);
            // Recounts for the substitute item so that After minus Before measures that prefab.
            if (taken != item) { item = taken; before = Count(body, item); }
            // With a stack of 20, 2 weight each, a limit of 300 and a carried total of 270, the
            // amount is floor(30 / 2) = 15.
            int amount = Math.Min(source.m_stack, EconomyInventory.Capacity(actor, source));
            float weight = source.GetWeight(1), total = actor.GetTotalWeight();
            if (weight > 0f && !float.IsNaN(total)) amount = Math.Min(amount, (int)Math.Floor((WeightLimit(body) - total) / weight));
            if (amount < 1) return Refused(before, false);
            // A dry run on copies produces the exact bytes both inventories must hold afterwards;
            // if it fails, nothing real is touched.
            Inventory targetInventory = EconomyInventory.Copy(actor), sourceInventory = EconomyInventory.Copy(other);
            if (!EconomyInventory.Transfer(sourceInventory, targetInventory, item, amount, 0)) return Refused(before, false);
            byte[] actorAfter = EconomyInventory.Capture(targetInventory);
            byte[] otherAfter = EconomyInventory.Capture(sourceInventory);
            var actorSnapshot = new EconomyInventory.MemorySnapshot(actor);
            var otherSnapshot = new EconomyInventory.MemorySnapshot(other);
            // Change callbacks stay silent until the transfer is verified or rolled back.
            Action actorChanged = actor.m_onChanged, otherChanged = other.m_onChanged;
            actor.m_onChanged = null; other.m_onChanged = null;
            bool transferred;
            try
            {
                bool accepted = false;
                // The three lambdas transfer for real, check that both inventories equal the
                // dry-run bytes, and restore both snapshots.
                transferred = EconomyTransaction.Execute(
                    () => accepted = EconomyInventory.Transfer(other, actor, item, amount, 0),
                    () => accepted && EconomyRules.Same(EconomyInventory.Capture(actor), actorAfter) && EconomyRules.Same(EconomyInventory.Capture(other), otherAfter),
                    () => { actorSnapshot.Restore(); otherSnapshot.Restore(); });
            }
            catch (Exception) { transferred = false; }
            finally { actor.m_onChanged = actorChanged; other.m_onChanged = otherChanged; }
            // The saved callbacks fire once after the outcome is settled, whether or not the
            // transfer succeeded.
            actorChanged?.Invoke(); otherChanged?.Invoke();
            body.SaveState();
            int after = Count(body, item);
            bool actorSaved = transferred && InventorySaved(body);
            // Verified needs the companion save to match and the container's stored item bytes to
            // match the dry-run result.
            bool containerSaved = actorSaved && EconomyInventory.SavedMatchesSnapshot(other, view.GetZDO().GetByteArray(ZDOVars.s_items), otherAfter);
            // Depleted only when no eligible stack of the taken item, the first wanted item or any
            // extra remains.
            bool depleted = !other.GetAllItems().Any(i => EconomyInventory.Eligible(i) && (EconomyInventory.Prefab(i) == item || EconomyInventory.Prefab(i) == firstWanted || (extras != null && extras.Contains(EconomyInventory.Prefab(i)))));
            return new DungeonTakeResult { Attempted = true, Before = before, After = after, Verified = containerSaved, Depleted = depleted, Taken = item };
        }
    }
}
