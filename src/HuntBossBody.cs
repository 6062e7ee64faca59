/*
 * Wraps a companion body and its AI so the hunt logic can move the companion, look for ground
 * items, predict upcoming loot and pick items up. ObserveDrops and ObserveWanted query the item
 * physics layer and append sightings to a caller list. They also record each accepted drop in
 * seenDrops, so Pickup can only act on a drop id returned by an earlier observation. ForecastLoot
 * scans ragdolls that still hold drops and caches its answer for a short time. Pickup runs a fixed
 * chain of checks before calling the stock pickup and saving the body state.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal abstract class HuntBossBody : IHuntLootWorld, IHuntLootForecast, IHuntLootSearch
{
    protected readonly CompanionHumanoid body;
    protected readonly CompanionAI ai;
    /// <summary>
    /// Only colliders on these layers can block sight, so items and any layer not listed never hide
    /// a point from the eye.
    /// </summary>
    protected static int SightMask =>
        LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    public string LastSearchNote { get; private set; } = "";
    /// <summary>
    /// Size of the reusable collider buffer for wanted-item searches; when a query fills it,
    /// ObserveWanted falls back to an allocating query.
    /// </summary>
    const int WantedColliderLimit = 512;
    const float ForecastCacheSeconds = 0.25f;
    /// <summary>
    /// Negative infinity makes the first ForecastLoot call always compute, because the elapsed time
    /// is then infinite.
    /// </summary>
    float forecastAt = float.NegativeInfinity;
    Vector3 forecastCenter;
    HuntLootForecast forecastResult;
    /// <summary>
    /// These buffers are static, so every instance shares them; each query clears them in a finally
    /// block so no collider reference outlives the call.
    /// </summary>
    static readonly Collider[] dropBuffer = new Collider[96];
    static readonly Collider[] wantedBuffer = new Collider[WantedColliderLimit];
    /// <summary>
    /// One comparer instance is reused for every sort of sightings by horizontal distance, nearest
    /// first.
    /// </summary>
    static readonly NearestFirst nearestFirst = new();

    sealed class NearestFirst : IComparer<HuntDropSighting>
    {
        public int Compare(HuntDropSighting a, HuntDropSighting b) => a.Distance.CompareTo(b.Distance);
    }

    /// <summary>
    /// Counters for one ObserveWanted call; Consider takes it by ref, so its updates land in the
    /// caller's copy and feed LastSearchNote.
    /// </summary>
    struct SearchTally
    {
        public int Colliders, Drops, Wanted, WantedRejected, Loaded;
        public string RejectedWhy;
        public float NearestAnywhere;
        public string NearestAnywhereItem;
    }

    protected HuntBossBody(CompanionHumanoid body, CompanionAI ai)
    {
        this.body = body ?? throw new ArgumentNullException(nameof(body));
        this.ai = ai ?? throw new ArgumentNullException(nameof(ai));
    }

    /// <summary>
    /// Falls back to the body's center point when the eye transform is not set.
    /// </summary>
    protected Vector3 Eye => body.m_eye != null ? body.m_eye.position : body.GetCenterPoint();

    /// <summary>
    /// Ignores height, so a drop 3 m away and 2 m below reads as 3 m.
    /// </summary>
    protected float HorizontalDistance(Vector3 point)
    {
        Vector3 delta = point - body.transform.position;
        delta.y = 0f;
        return delta.magnitude;
    }

    protected bool HasLineOfSight(Vector3 point, Transform target)
    {
        // Triggers are ignored, so only solid colliders on the sight layers count as blockers.
        if (!Physics.Linecast(
                Eye,
                point,
                out RaycastHit hit,
                SightMask,
                QueryTriggerInteraction.Ignore))
        {
            return true;
        }

        // A hit still counts as visible when the hit collider belongs to the target's own
        // hierarchy, either as its child or as its parent.
        return target != null
               && hit.collider != null
               && (hit.collider.transform.IsChildOf(target) || target.IsChildOf(hit.collider.transform));
    }

    public void MoveTo(CampaignPoint target, float stopDistance, bool run)
    {
        if (!target.Known)
        {
            StopMoving();
            return;
        }

        // Keeps the step handed to the AI between 0.005 and 0.25 seconds, so a very short or very
        // long frame cannot give a zero or huge step.
        float dt = Mathf.Clamp(Time.deltaTime, 0.005f, 0.25f);
        // Stop distance is at least 0.3 m; a request for 0 becomes 0.3.
        ai.HuntBossGo(dt,
            new Vector3(target.X, target.Y, target.Z),
            Mathf.Max(0.3f, stopDistance),
            run);
    }

    public void StopMoving() => ai.HuntBossStop();

    /// <summary>
    /// seenDrops lists the drops Pickup may act on; dropDedupe stops one drop with several
    /// colliders from being counted twice within a single query.
    /// </summary>
    readonly List<ItemDrop> seenDrops = new List<ItemDrop>(24);
    readonly HashSet<ItemDrop> dropDedupe = new HashSet<ItemDrop>();

    public int ObserveDrops(CampaignPoint around, float radius,
        List<HuntDropSighting> output)
    {
        // ObserveDrops starts seenDrops afresh, so ids from earlier observations stop being
        // pickable.
        seenDrops.Clear();
        dropDedupe.Clear();
        // An unknown point centers the search on the body itself.
        Vector3 center = around.Known
            ? new Vector3(around.X, around.Y, around.Z)
            : body.transform.position;
        // The radius is clamped to 1..30 m; at most 96 colliders are returned, and any beyond that
        // are not seen.
        int found = Physics.OverlapSphereNonAlloc(
            center,
            Mathf.Clamp(radius, 1f, 30f),
            dropBuffer,
            LayerMask.GetMask("item"));
        int count = 0;
        try
        {
            // Stops after 24 accepted drops; the return value counts only what this call appended.
            for (int i = 0; i < found && count < 24; i++)
            {
                ItemDrop drop = dropBuffer[i] == null ? null : dropBuffer[i].GetComponentInParent<ItemDrop>();
                // Clears each slot as it is read, so no collider stays referenced in the shared
                // buffer.
                dropBuffer[i] = null;
                if (drop == null || !dropDedupe.Add(drop))
                {
                    continue;
                }

                ItemDrop.ItemData item = drop.m_itemData;
                ZNetView network = drop.GetComponent<ZNetView>();
                // Drops without item data, without a valid network view or rejected by
                // NativePickupCapacity are skipped, so they never reach seenDrops.
                if (item == null || item.m_shared == null
                    || network == null || !network.IsValid()
                    || !NativePickupCapacity.ValidItem(item))
                {
                    continue;
                }

                // The drop prefab name is the item key; if it is missing, the game object's prefab
                // name is used.
                string name = item.m_dropPrefab != null
                    ? item.m_dropPrefab.name
                    : Utils.GetPrefabName(drop.gameObject);
                Vector3 position = drop.transform.position;
                seenDrops.Add(drop);
                output.Add(new HuntDropSighting
                {
                    Id = drop.GetInstanceID(),
                    Item = name,
                    Stack = item.m_stack,
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Distance = HorizontalDistance(position),
                    Visible = HasLineOfSight(position + Vector3.up * 0.2f, drop.transform)
                });
                count++;
            }
        }
        finally
        {
            Array.Clear(dropBuffer, 0, dropBuffer.Length);
        }

        return count;
    }

    public int ObserveWanted(CampaignPoint around, float radius,
        IReadOnlyCollection<string> wanted, bool thorough,
        List<HuntDropSighting> output)
    {
        // Destroyed drops compare equal to null in Unity and are removed here. When more than 96
        // remain, the oldest are cut down to the newest 64; for 100 entries, 36 are removed.
        seenDrops.RemoveAll(candidate => candidate == null);
        if (seenDrops.Count > 96)
        {
            seenDrops.RemoveRange(0, seenDrops.Count - 64);
        }
        // Unlike ObserveDrops, this keeps seenDrops, so drops found by either call stay pickable.
        dropDedupe.Clear();
        Vector3 center = around.Known
            ? new Vector3(around.X, around.Y, around.Z)
            : body.transform.position;
        float search = Mathf.Clamp(radius, 1f, 30f);
        int layer = LayerMask.GetMask("item");
        // Remembers where this call's entries start in output, so the count and the sort cover
        // only what was appended here.
        int added = output.Count;
        SearchTally tally = new SearchTally
        {
            NearestAnywhere = float.PositiveInfinity,
            NearestAnywhereItem = "",
            RejectedWhy = ""
        };
        int found = Physics.OverlapSphereNonAlloc(center, search, wantedBuffer, layer);
        tally.Colliders = found;
        try
        {
            for (int i = 0; i < found; i++)
            {
                ItemDrop item = wantedBuffer[i] == null
                    ? null
                    : wantedBuffer[i].GetComponentInParent<ItemDrop>();
                wantedBuffer[i] = null;
                Consider(item, wanted, output, ref tally);
            }

            // A full buffer means colliders may have been cut off, so the search is repeated with
            // an allocating query that returns all of them; dropDedupe skips drops already
            // considered.
            if (found >= wantedBuffer.Length)
            {
                Collider[] all = Physics.OverlapSphere(center, search, layer);
                // The collider tally is replaced by the full query's count.
                tally.Colliders = all.Length;
                foreach (Collider collider in all)
                {
                    Consider(collider == null ? null : collider.GetComponentInParent<ItemDrop>(),
                        wanted, output, ref tally);
                }
            }
        }
        finally
        {
            Array.Clear(wantedBuffer, 0, wantedBuffer.Length);
        }

        // The thorough pass walks every loaded ItemDrop in the scene, whatever its layer or
        // collider, and counts each in Loaded.
        if (thorough)
        {
            foreach (ItemDrop item in UnityEngine.Object.FindObjectsByType<ItemDrop>(
                         FindObjectsSortMode.None))
            {
                tally.Loaded++;
                if (item == null || item.IsPiece())
                {
                    continue;
                }

                // The distance is measured from the search center, not the body, and ignores
                // height, like the sphere-based results.
                Vector3 itemDelta = item.transform.position - center;
                itemDelta.y = 0f;
                float itemDistance = itemDelta.magnitude;
                string itemName = ItemName(item);
                // Tracks the nearest wanted item at any distance, before the radius filter; only
                // its name is checked, not whether it could be picked up.
                if (itemName.Length > 0 && Contains(wanted, itemName)
                    && itemDistance < tally.NearestAnywhere)
                {
                    tally.NearestAnywhere = itemDistance;
                    tally.NearestAnywhereItem = itemName;
                }

                // Items outside the radius only feed the nearest-anywhere report.
                if (itemDistance > search)
                {
                    continue;
                }

                Consider(item, wanted, output, ref tally);
            }
        }

        int count = output.Count - added;
        if (count > 1)
        {
            // Sorts only the slice this call appended, so entries already in output keep their
            // order.
            output.Sort(added, count, nearestFirst);
        }
        // Example note: "search 20 m: 5 item collider(s), 3 item drop(s), 1 wanted"; the thorough
        // variant adds the loaded count and the nearest wanted item.
        LastSearchNote = (thorough ? "thorough " : "") + "search " +
                         Mathf.RoundToInt(search) + " m: " + tally.Colliders +
                         " item collider(s), " + tally.Drops + " item drop(s), " +
                         tally.Wanted + " wanted" +
                         (tally.WantedRejected > 0
                             ? ", " + tally.WantedRejected + " wanted rejected (" + tally.RejectedWhy + ")"
                             : "") +
                         (thorough ? ", " + tally.Loaded + " loaded" +
                                     (float.IsPositiveInfinity(tally.NearestAnywhere)
                                         ? ", no wanted one anywhere"
                                         : ", nearest wanted " + tally.NearestAnywhereItem + " " +
                                           Mathf.RoundToInt(tally.NearestAnywhere) + " m away")
                             : "");
        return count;
    }

    static bool Contains(IReadOnlyCollection<string> wanted, string name)
    {
        // A HashSet uses its own comparer; any other collection is scanned with ordinal,
        // case-sensitive comparison.
        if (wanted is HashSet<string> set)
        {
            return set.Contains(name);
        }

        foreach (string candidate in wanted)
        {
            if (string.Equals(candidate, name, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same naming rule as the sightings: drop prefab name first, otherwise the game object's
    /// prefab name.
    /// </summary>
    static string ItemName(ItemDrop item)
    {
        ItemDrop.ItemData data = item.m_itemData;
        return data != null && data.m_dropPrefab != null
            ? data.m_dropPrefab.name
            : Utils.GetPrefabName(item.gameObject);
    }

    void Consider(ItemDrop item, IReadOnlyCollection<string> wanted,
        List<HuntDropSighting> output, ref SearchTally tally)
    {
        // Null items and items already considered in this call return at once, so each drop is
        // tallied at most once.
        if (item == null || !dropDedupe.Add(item))
        {
            return;
        }

        // Every distinct drop counts in Drops, wanted or not.
        tally.Drops++;
        string selected = ItemName(item);
        if (!Contains(wanted, selected))
        {
            return;
        }

        ItemDrop.ItemData data = item.m_itemData;
        ZNetView network = item.GetComponent<ZNetView>();
        if (data == null || data.m_shared == null || network == null
            || !network.IsValid() || !NativePickupCapacity.ValidItem(data))
        {
            tally.WantedRejected++;
            // Only the first rejection reason is kept, so the note stays short while the count
            // still covers every rejection.
            if (tally.RejectedWhy.Length == 0)
            {
                // A network fault is reported first, then missing item data; otherwise stack,
                // quality and variant are shown against their limits.
                tally.RejectedWhy = selected + (network == null || !network.IsValid()
                    ? " no valid network view"
                    : data == null || data.m_shared == null
                        ? " no item data"
                        : " stack " + data.m_stack + "/" + data.m_shared.m_maxStackSize +
                          ", quality " + data.m_quality + "/" + data.m_shared.m_maxQuality +
                          ", variant " + data.m_variant);
            }
            return;
        }

        tally.Wanted++;
        Vector3 position = item.transform.position;
        // Adds the drop only if it is not already in seenDrops, because that list persists across
        // calls.
        if (!seenDrops.Contains(item))
        {
            seenDrops.Add(item);
        }
        output.Add(new HuntDropSighting
        {
            Id = item.GetInstanceID(),
            Item = selected,
            Stack = data.m_stack,
            X = position.x,
            Y = position.y,
            Z = position.z,
            Distance = HorizontalDistance(position),
            Visible = HasLineOfSight(position + Vector3.up * 0.2f, item.transform)
        });
    }

    public HuntLootForecast ForecastLoot(CampaignPoint around, float radius)
    {
        Vector3 center = around.Known
            ? new Vector3(around.X, around.Y, around.Z)
            : body.transform.position;
        float now = Time.realtimeSinceStartup;
        // The cached forecast is reused when it is under 0.25 s old in real time and the center
        // moved by less than 1 m, since sqrMagnitude under 1 means a distance under 1.
        if (now - forecastAt < ForecastCacheSeconds
            && (forecastCenter - center).sqrMagnitude < 1f)
        {
            return forecastResult;
        }

        forecastAt = now;
        forecastCenter = center;
        // Same 1..30 m clamp as the item searches, measured horizontally from the center.
        float limit = Mathf.Clamp(radius, 1f, 30f);
        int pending = 0;
        float delay = 0f;
        float nearest = float.PositiveInfinity;
        Vector3 point = center;
        foreach (Ragdoll ragdoll in UnityEngine.Object.FindObjectsByType<Ragdoll>(
                     FindObjectsSortMode.None))
        {
            if (ragdoll == null || !ragdoll.m_dropItems)
            {
                continue;
            }

            ZNetView network = ragdoll.GetComponent<ZNetView>();
            // Only ragdolls whose network record still holds a positive drop count are treated as
            // pending loot.
            if (network == null || !network.IsValid()
                || network.GetZDO().GetInt(ZDOVars.s_drops, 0) <= 0)
            {
                continue;
            }

            Vector3 bodyPoint;
            try
            {
                // If reading the average body position throws, the ragdoll's own position is used.
                bodyPoint = ragdoll.GetAverageBodyPosition();
            }
            catch (Exception)
            {
                bodyPoint = ragdoll.transform.position;
            }

            Vector3 delta = bodyPoint - center;
            delta.y = 0f;
            float distance = delta.magnitude;
            if (distance > limit)
            {
                continue;
            }

            pending++;
            // DelaySeconds becomes the largest remaining time-to-live among ragdolls in range,
            // which is the longest wait before all their loot appears.
            if (ragdoll.m_ttl > delay)
            {
                delay = ragdoll.m_ttl;
            }

            Vector3 leave = bodyPoint;
            try
            {
                // The loot spawn joint is the expected drop point when present; otherwise the body
                // point is used.
                if (ragdoll.m_lootSpawnJoint != null)
                {
                    leave = ragdoll.m_lootSpawnJoint.transform.position;
                }
            }
            catch (Exception)
            {
                leave = bodyPoint;
            }

            // Point comes from the nearest ragdoll in range, while Pending counts all of them.
            if (distance < nearest)
            {
                nearest = distance;
                point = leave;
            }
        }

        // Known is always true once computed; Point is Unknown when no ragdoll qualified.
        forecastResult = new HuntLootForecast
        {
            Known = true,
            Pending = pending,
            DelaySeconds = delay,
            Point = pending > 0
                ? new CampaignPoint(point.x, point.y, point.z)
                : CampaignPoint.Unknown
        };
        return forecastResult;
    }

    public HuntPickupResult Pickup(int dropId)
    {
        ItemDrop drop = null;
        // Only drops recorded by an observation can be found, and destroyed ones are skipped.
        foreach (ItemDrop candidate in seenDrops)
        {
            if (candidate != null && candidate.GetInstanceID() == dropId)
            {
                drop = candidate;
                break;
            }
        }

        if (drop == null)
        {
            return new HuntPickupResult
            {
                Attempted = false,
                Reason = "the item is no longer where it was seen"
            };
        }

        ItemDrop.ItemData item = drop.m_itemData;
        ZNetView network = drop.GetComponent<ZNetView>();
        if (item == null || network == null || !network.IsValid()
            || !NativePickupCapacity.ValidItem(item))
        {
            return new HuntPickupResult
            {
                Attempted = false,
                Reason = "the item has no valid native identity"
            };
        }

        string name = item.m_dropPrefab != null
            ? item.m_dropPrefab.name
            : Utils.GetPrefabName(drop.gameObject);
        int GroundStack = item.m_stack;
        // The body must be ready, not locked for inventory changes, not attacking, not dead, and
        // not swimming unless it is also on the ground.
        if (!body.StateReady || body.InventoryMutationLocked
            || body.InAttack() || body.IsDead()
            || (body.IsSwimming() && !body.IsOnGround()))
        {
            return new HuntPickupResult
            {
                Attempted = false,
                Item = name,
                StackOnGround = GroundStack,
                Reason = "the body cannot pick up now"
            };
        }
        // Reach is a full 3D distance of 2.2 m, unlike the horizontal distances in the sightings.
        if (Vector3.Distance(body.transform.position, drop.transform.position) > 2.2f)
        {
            return new HuntPickupResult
            {
                Attempted = false,
                Item = name,
                StackOnGround = GroundStack,
                Reason = "not within pickup reach"
            };
        }
        // Without ownership nothing is picked up: ownership is requested and the call returns, so
        // the caller must try again on a later call.
        if (!network.IsOwner())
        {
            drop.RequestOwn();
            return new HuntPickupResult
            {
                Attempted = false,
                Item = name,
                StackOnGround = GroundStack,
                Reason = "ownership of the item was requested"
            };
        }

        // Load runs before weight and capacity are read, so the checks see the drop's loaded item
        // data.
        drop.Load();
        Inventory inventory = body.GetInventory();
        // The entire ground stack must fit by weight and by inventory capacity; a partial pickup
        // is never attempted.
        float weight = inventory.GetTotalWeight() + item.GetWeight(item.m_stack);
        if (float.IsNaN(weight) || float.IsInfinity(weight)
            || weight > body.MaxCarryWeight()
            || !NativePickupCapacity.CanAccept(inventory, item, item.m_stack))
        {
            return new HuntPickupResult
            {
                Attempted = true,
                Accepted = false,
                NoRoom = true,
                Item = name,
                StackOnGround = GroundStack,
                Before = CountFamily(item),
                After = CountFamily(item),
                Reason = "no room or weight for the whole stack"
            };
        }
        // Checked after the capacity test, so a full inventory reports NoRoom even while the
        // pickup delay is still running.
        if (!drop.CanPickup(true))
        {
            return new HuntPickupResult
            {
                Attempted = false,
                Item = name,
                StackOnGround = GroundStack,
                Reason = "the native pickup delay is not over"
            };
        }
        // The family counts before and after let the caller see how much actually entered the
        // inventory.
        int before = CountFamily(item);
        bool accepted = body.Pickup(drop.gameObject, false, true);
        int after = CountFamily(item);
        // The body state is saved after every stock pickup call, whether or not it was accepted.
        body.SaveState();
        return new HuntPickupResult
        {
            Attempted = true,
            Accepted = accepted,
            Item = name,
            StackOnGround = GroundStack,
            Before = before,
            After = after,
            Reason = accepted ? "stock pickup accepted" : "stock pickup refused"
        };
    }

    /// <summary>
    /// Counts inventory items sharing the source's drop prefab name that NativePickupCapacity also
    /// treats as the same native stack.
    /// </summary>
    int CountFamily(ItemDrop.ItemData source)
    {
        long count = 0L;
        foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
        {
            if (NativePickupCapacity.ValidItem(item)
                && item.m_dropPrefab != null && source.m_dropPrefab != null
                && item.m_dropPrefab.name == source.m_dropPrefab.name
                && NativePickupCapacity.NativeStackMatches(item, source))
            {
                count += item.m_stack;
            }
        }
        // The sum is kept in a long and capped at int.MaxValue, so many large stacks cannot wrap
        // to a negative number.
        return count > int.MaxValue ? int.MaxValue : (int)count;
    }

    public int Count(string item)
    {
        // A null or empty name counts as 0 without scanning the inventory.
        if (string.IsNullOrEmpty(item))
        {
            return 0;
        }
        long count = 0L;
        foreach (ItemDrop.ItemData stack in body.GetInventory().GetAllItems())
        {
            // Matches by drop prefab name alone, without the stack-match test CountFamily applies.
            if (stack != null && stack.m_dropPrefab != null
                && stack.m_dropPrefab.name == item)
            {
                count += stack.m_stack;
            }
        }
        return count > int.MaxValue ? int.MaxValue : (int)count;
    }
}
