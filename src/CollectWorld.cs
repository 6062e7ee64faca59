/*
 * Surveys the ground around a companion for a collecting job and then acts on what it found. Read
 * gathers tamed hens, beehives and sap taps, and loose item drops within a radius into a
 * CollectScan. The scan's Facts feed the planning rules, and the scan also maps instance ids back
 * to live components. Later calls use those ids and positions: Extract empties a source, PickUp
 * takes chosen drops near a spot, Lying, ReadLying and LeftLying count what still lies around, and
 * BeginDeposit hands the harvest to the logistics errand. Every physics query writes into one
 * static collider buffer, and several also share one dedup set, so these calls must not overlap or
 * nest.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class CollectWorld
    {
        /// <summary>
        /// Radius around a loose drop's spot used by Lying, PickUp and LeftLying, slightly wider
        /// than the 2.4 m hand reach that PickUp checks from the body.
        /// </summary>
        internal const float PickSpan = 2.5f;
        /// <summary>
        /// A stored home only counts while the body is within 60 m of it; farther away the post
        /// follows the body.
        /// </summary>
        internal const float HomeLimit = 60f;

        /// <summary>
        /// Shared by every overlap query here, so at most 256 colliders are returned per query;
        /// each loop nulls the slots it reads.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[256];
        /// <summary>
        /// One ItemDrop can own several colliders that resolve to it through GetComponentInParent,
        /// so this set makes each drop count once per query.
        /// </summary>
        private static readonly HashSet<ItemDrop> Seen = new HashSet<ItemDrop>();
        /// <summary>
        /// Reused between calls; Read clears it before PieceScanShare fills it.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>(64);

        private static int itemMask;

        private static int ItemMask
        {
            get
            {
                // Zero means not resolved yet, so the layer lookup runs on first use and is cached
                // after that.
                if (itemMask == 0) itemMask = LayerMask.GetMask("item");
                return itemMask;
            }
        }

        /// <summary>
        /// The instance id widened to long is the key that facts and targets carry, and that
        /// Sources and Drops in the scan map back to components.
        /// </summary>
        private static long Id(Component c) => c.GetInstanceID();

        /// <summary>The post is centred on its home while one is set and reachable, else on the body.</summary>
        internal static Vector3 CenterOf(CompanionHumanoid body)
        {
            var pos = body.transform.position;
            try
            {
                // The home lives in the networked ZDO, so a missing or invalid view falls through
                // to the body position.
                var view = body.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().GetBool("lc_has_home", false))
                {
                    // The NaN default makes a missing vector fail the finiteness test below. For
                    // example, a home 80 m away is rejected by HomeLimit, and the body position is
                    // used instead.
                    var home = view.GetZDO().GetVec3("lc_home",
                        new Vector3(float.NaN, float.NaN, float.NaN));
                    if (BuildingPlan.FinitePosition(home.x, home.y, home.z) && Vector3.Distance(pos, home) <= HomeLimit)
                        return home;
                }
            }
            catch (Exception)
            {
            }
            return pos;
        }

        /// <summary>The prefab of a loose item, because the drop's own object name carries no guarantee.</summary>
        internal static string NameOf(ItemDrop drop)
        {
            // Falls back to the object name with the clone suffix stripped, e.g. "Honey(Clone)"
            // becomes "Honey", when no prefab name is resolved.
            var prefab = drop.m_itemData != null ? EconomyInventory.Prefab(drop.m_itemData) : "";
            return prefab.Length > 0 ? prefab : drop.gameObject.name.Replace("(Clone)", "").Trim();
        }

        private static float UnitWeight(string prefab)
        {
            // Weight of one unit, taken from the ObjectDB prefab and clamped to at least zero; 0.2
            // is used when the prefab or its shared data is not found.
            var drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData?.m_shared != null
                ? Mathf.Max(0f, drop.m_itemData.m_shared.m_weight)
                : 0.2f;
        }

        internal static CollectScan Read(CompanionHumanoid body, bool force)
        {
            // Facts hold plain numbers for the rules, while the scan keeps the components behind
            // them so later calls can act on the ids the plan picks.
            var scan = new CollectScan();
            var facts = scan.Facts;
            var center = scan.Center = CenterOf(body);
            var bodyAt = body.transform.position;
            facts.HomeX = center.x;
            facts.HomeZ = center.z;
            facts.BodyX = bodyAt.x;
            facts.BodyZ = bodyAt.z;
            facts.Radius = HusbandryConfig.CollectRadius;
            facts.Force = force;
            facts.MinUnits = HusbandryConfig.CollectMinUnits;
            facts.FlockCap = HusbandryConfig.FlockHens;
            // Clamped so an overloaded body reads as 0 rather than negative; a carry limit of 300
            // with 320 carried gives 0.
            facts.FreeWeight = Mathf.Max(0f, body.MaxCarryWeight() - body.GetInventory().GetTotalWeight());

            var weights = new Dictionary<string, float>(StringComparer.Ordinal); facts.Weights = weights;
            // Points near which eggs and feathers are not listed as loose: hen and chick
            // positions, plus the spouts of own reachable sources.
            var hens = new List<(float, float)>();
            // Per item, the spouts of own reachable sources; a drop of the same item near one of
            // them is left out of Loose.
            var spoilByItem = new Dictionary<string, List<(float, float)>>(StringComparer.Ordinal);

            // The flock, because an egg close to a hen is left where it lies.
            foreach (var animal in HusbandryWorld.Around(center, facts.Radius))
            {
                // Dead or untamed animals are ignored, and only species whose prefab is "Hen"
                // count; chicks are tallied apart but still shade nearby eggs.
                if (animal.Dead || !animal.Tamed) continue;
                var species = HusbandryCatalog.OfAnimal(animal.Prefab, out var chick);
                if (species == null || species.Prefab != "Hen") continue;
                if (chick) facts.Chicks++; else facts.Hens++;
                hens.Add((animal.X, animal.Z));
            }

            Pieces.Clear();
            PieceScanShare.InRadius(center, facts.Radius, Pieces);
            foreach (var piece in Pieces)
            {
                if (piece == null) continue;
                var hive = piece.GetComponent<Beehive>();
                // A tap is looked up only when the piece has no hive, so a piece carrying both is
                // read as a hive.
                var tap = hive == null ? piece.GetComponent<SapCollector>() : null;
                if (hive == null && tap == null) continue;
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;

                Component source = hive != null ? (Component)hive : tap;
                var have = LevelOf(source);
                // The fill level comes from the ZDO, and room is the source's capacity.
                var room = hive != null ? hive.m_maxHoney : tap.m_maxLevel;
                var item = hive != null ? hive.m_honeyItem != null ? hive.m_honeyItem.name : ""
                                        : tap.m_spawnItem != null ? tap.m_spawnItem.name : "";
                // A source with no product prefab cannot be named or weighed, so it is dropped
                // from the facts.
                if (item.Length == 0) continue;
                var ours = CollectOwnership.Ours(piece.GetCreator(), body.Commander);
                var zoned = PrivateArea.CheckAccess(piece.transform.position, 0f, false, false);
                var pos = piece.transform.position;
                // An empty source needs no room; otherwise the whole current level must fit in
                // bags and weight at once.
                var roomFor = have < 1 || RoomFor(body, source, have);
                // Every named source is listed, including foreign or warded ones, so the rules can
                // read the ours and zoned flags themselves.
                scan.Sources[Id(source)] = source;
                facts.Sources.Add(new CollectSource(
                    Id(source), hive != null ? CollectKind.Hive : CollectKind.Tap, item,
                    pos.x, pos.z, have, room, ours, zoned, roomFor));
                if (!weights.ContainsKey(item)) weights[item] = UnitWeight(item);
                // Only sources that are both ours and accessible shade nearby drops.
                if (!ours || !zoned) continue;
                var spout = SpoutOf(source);
                hens.Add((spout.x, spout.z));
                if (!spoilByItem.TryGetValue(item, out var taken))
                    spoilByItem[item] = taken = new List<(float, float)>();
                taken.Add((spout.x, spout.z));
            }

            // Loose drops.
            var hits = Physics.OverlapSphereNonAlloc(center, facts.Radius, Buffer, ItemMask, QueryTriggerInteraction.Collide);
            Seen.Clear();
            for (var i = 0; i < hits; i++)
            {
                var drop = Buffer[i] != null ? Buffer[i].GetComponentInParent<ItemDrop>() : null;
                Buffer[i] = null;
                if (drop == null || !Seen.Add(drop) || drop.m_itemData == null) continue;
                var name = NameOf(drop);
                var at = drop.transform.position;
                // Eggs and feathers are skipped near any hen or own spout; any other item is
                // skipped only near an own spout of that same item, so a honey drop beside our
                // hive's spout is not listed as loose.
                if (name != "ChickenEgg" && name != "Feathers"
                    ? spoilByItem.TryGetValue(name, out var taken) && CollectDropSpots.Near(at.x, at.z, taken)
                    : CollectDropSpots.Near(at.x, at.z, hens)) continue;
                var view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                var stack = drop.m_itemData.m_stack;
                // The warm flag goes into the facts so the rules can treat a growing egg
                // differently from a cold one.
                var warm = WarmEgg(drop, view);
                scan.Drops[Id(drop)] = drop;
                facts.Loose.Add(new LooseDrop(Id(drop), name, stack, at.x, at.z, warm));
                if (!weights.ContainsKey(name)) weights[name] = UnitWeight(name);
            }
            Seen.Clear();
            return scan;
        }

        /// <summary>Whether the egg on the ground is a single egg that has started to grow.</summary>
        internal static bool WarmEgg(ItemDrop drop, ZNetView view)
        {
            // Stacked eggs never count, because a stack must be exactly one, carry the grow
            // component and have a positive grow start time.
            return NameOf(drop) == "ChickenEgg"
                && drop.GetComponent<EggGrow>() != null
                && drop.m_itemData.m_stack == 1
                && view.GetZDO().GetFloat(ZDOVars.s_growStart, 0f) > 0f;
        }

        /// <summary>
        /// Builds a one-unit copy of the source's product with its drop prefab set, preferring the
        /// ObjectDB prefab; RoomFor uses it only to test capacity.
        /// </summary>
        private static ItemDrop.ItemData SampleOf(Component source)
        {
            var prefab = source is Beehive h ? h.m_honeyItem : (source as SapCollector)?.m_spawnItem;
            if (prefab == null || prefab.m_itemData?.m_shared == null) return null;
            var home = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab.name) : null;
            var clone = prefab.m_itemData.Clone();
            clone.m_stack = 1;
            clone.m_dropPrefab = home != null ? home : prefab.gameObject;
            return clone;
        }

        /// <summary>Whether <paramref name="units"/> of the source's honey or sap fits, bags and weight both.</summary>
        internal static bool RoomFor(CompanionHumanoid body, Component source, int units)
        {
            // Zero or negative units always fit. A missing sample or any exception reads as no
            // room.
            if (units < 1) return true;
            try
            {
                var sample = SampleOf(source);
                if (sample == null) return false;
                var inventory = body.GetInventory();
                if (!NativePickupCapacity.CanAccept(inventory, sample, units)) return false;
                // For example, 280 carried under a 300 limit with a 0.5 unit weight and 4 units
                // totals 282, so it fits.
                return inventory.GetTotalWeight()
                    + Mathf.Max(0f, sample.m_shared.m_weight) * units <= body.MaxCarryWeight();
            }
            catch (Exception) { return false; }
        }

        internal static int LevelOf(Component source)
        {
            var view = source != null ? source.GetComponent<ZNetView>() : null;
            // Zero when the source is gone or its view is invalid.
            return view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
        }

        internal static Vector3 SpoutOf(Component source)
        {
            // Falls back to the piece's own position when no spawn point is set.
            if (source is Beehive hive && hive.m_spawnPoint != null) return hive.m_spawnPoint.position;
            if (source is SapCollector tap && tap.m_spawnPoint != null) return tap.m_spawnPoint.position;
            return source.transform.position;
        }

        /// <summary>How many units of the item lie around the spot.</summary>
        internal static int Lying(Vector3 spot, string item)
        {
            // Each stack adds at least one, so a drop whose stack reads 0 still counts as one
            // unit.
            var count = 0;
            var hits = Physics.OverlapSphereNonAlloc(spot, PickSpan, Buffer, ItemMask, QueryTriggerInteraction.Collide);
            Seen.Clear();
            for (var i = 0; i < hits; i++)
            {
                var drop = Buffer[i] != null ? Buffer[i].GetComponentInParent<ItemDrop>() : null;
                Buffer[i] = null;
                if (drop == null || !Seen.Add(drop) || drop.m_itemData == null || NameOf(drop) != item) continue;
                var view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                count += Math.Max(1, drop.m_itemData.m_stack);
            }
            Seen.Clear();
            return count;
        }

        private static readonly List<Core.LyingItem> LyingBuffer = new List<Core.LyingItem>(16);
        private static readonly Dictionary<long, Vector3> LyingAt = new Dictionary<long, Vector3>();

        /// <summary>
        /// Everything of the item lying within six metres of the spout, and where the nearest of it lies.
        /// </summary>
        internal static LyingRead ReadLying(Vector3 spout, string item, Vector3 from, out Vector3 nearest)
        {
            // Stays at the spout unless the rules report a nearest drop whose position was
            // recorded.
            nearest = spout;
            LyingBuffer.Clear();
            LyingAt.Clear();
            var hits = Physics.OverlapSphereNonAlloc(spout, 6f, Buffer, ItemMask, QueryTriggerInteraction.Collide);
            Seen.Clear();
            for (var i = 0; i < hits; i++)
            {
                var drop = Buffer[i] != null ? Buffer[i].GetComponentInParent<ItemDrop>() : null;
                Buffer[i] = null;
                if (drop == null || !Seen.Add(drop) || drop.m_itemData == null || NameOf(drop) != item) continue;
                var view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                var at = drop.transform.position;
                LyingBuffer.Add(new LyingItem(Id(drop), Math.Max(1, drop.m_itemData.m_stack), at.x, at.z));
                // Kept so the id chosen by CollectLyingRules.Read can be turned back into a world
                // position.
                LyingAt[Id(drop)] = at;
            }
            Seen.Clear();
            var read = CollectLyingRules.Read(LyingBuffer, spout.x, spout.z, from.x, from.z);
            if (read.Any && LyingAt.TryGetValue(read.NearestId, out var at2)) nearest = at2;
            return read;
        }

        /// <summary>
        /// What is still lying where the plan's targets were, per item: six metres around a spout,
        /// the pick span around a loose drop. Eggs are not counted.
        /// </summary>
        internal static Dictionary<string, int> LeftLying(CollectScan scan, CollectPlan plan)
        {
            // One set for all targets, so a drop inside two overlapping spheres is counted once.
            var left = new Dictionary<string, int>(StringComparer.Ordinal);
            var counted = new HashSet<ItemDrop>();
            foreach (var target in plan.Targets)
            {
                // Egg targets are skipped, and so is any target whose source or drop is no longer
                // in the scan.
                if (target.Kind == CollectKind.Eggs) continue;
                Vector3 spot;
                float reach;
                if (target.NeedsExtract)
                {
                    if (!scan.Sources.TryGetValue(target.Id, out var source) || source == null) continue;
                    spot = SpoutOf(source);
                    reach = 6f;
                }
                else
                {
                    if (!scan.Drops.TryGetValue(target.Id, out var drop) || drop == null) continue;
                    spot = drop.transform.position;
                    reach = PickSpan;
                }
                var hits = Physics.OverlapSphereNonAlloc(spot, reach, Buffer, ItemMask, QueryTriggerInteraction.Collide);
                for (var i = 0; i < hits; i++)
                {
                    var drop = Buffer[i] != null ? Buffer[i].GetComponentInParent<ItemDrop>() : null;
                    Buffer[i] = null;
                    if (drop == null || drop.m_itemData == null || NameOf(drop) != target.Item) continue;
                    // The drop is marked before its view is checked, so a drop with an invalid
                    // view stays uncounted even if a later sphere finds it again.
                    if (!counted.Add(drop)) continue;
                    var view = drop.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    left[target.Item] = left.TryGetValue(target.Item, out var sum) ? sum + Math.Max(1, drop.m_itemData.m_stack) : Math.Max(1, drop.m_itemData.m_stack);
                }
            }
            return left;
        }

        internal static bool Extract(CompanionHumanoid body, Component source, out string why)
        {
            why = "";
            // Checks run cheapest first, and the first failure sets why. RoomFor then asks room
            // for the full level, because one interaction takes the whole store.
            if (body.InventoryMutationLocked) { why = "inventory locked"; return false; }
            if (source == null) { why = "the source is gone"; return false; }
            if (!PrivateArea.CheckAccess(source.transform.position, 0f, false, false)) { why = "a ward"; return false; }
            var have = LevelOf(source);
            if (have < 1) { why = "nothing to extract"; return false; }
            if (!RoomFor(body, source, have)) { why = "no room in the pack for " + have + " unit(s)"; return false; }
            var ok = source is Beehive hive
                ? hive.Interact(body, false, false)
                : source is SapCollector tap && tap.Interact(body, false, false);
            if (!ok) why = "the source refused the interaction";
            return ok;
        }

        /// <summary>Scans the drops around the spot and picks up, or asks ownership of, the chosen ones.</summary>
        internal static int PickUp(CompanionHumanoid body, Vector3 spot, CollectTarget target, out bool carryFull)
        {
            // The static notes are reset first so they always describe this call, including the
            // early busy return.
            carryFull = false;
            LastPickNote = "";
            LastPickWaiting = false;
            if (body.InventoryMutationLocked || body.InAttack())
            {
                LastPickNote = "busy (inventory locked or attacking)";
                return 0;
            }
            var name = target.Item;
            var inventory = body.GetInventory();
            // The result is the rise in the inventory count of this item, not the number of pickup
            // calls.
            var before = EconomyInventory.Count(inventory, name);
            var counted = 0;
            var hits = Physics.OverlapSphereNonAlloc(spot, PickSpan, Buffer, ItemMask, QueryTriggerInteraction.Collide);
            var drops = new List<ItemDrop>(8);
            Seen.Clear();
            for (var i = 0; i < hits; i++)
            {
                var drop = Buffer[i] != null ? Buffer[i].GetComponentInParent<ItemDrop>() : null;
                Buffer[i] = null;
                if (drop == null || !Seen.Add(drop) || drop.m_itemData == null) continue;
                if (NameOf(drop) != name) continue;
                drops.Add(drop);
            }
            Seen.Clear();

            // Which of them to take is decided by CollectPickRules.
            var candidates = new List<PickCandidate>(drops.Count);
            foreach (var drop in drops)
            {
                var view = drop.GetComponent<ZNetView>();
                candidates.Add(new PickCandidate(Id(drop), drop.m_itemData.m_stack,
                    view != null && view.IsValid() && WarmEgg(drop, view)));
            }
            // CollectPickRules picks ids from the candidates using the target's kind, id, expected
            // amount and warmth.
            var allowed = new HashSet<long>(CollectPickRules.Choose(target.Kind, target.Id, target.Expect, target.Warm, candidates));
            var chosen = drops.FindAll(d => allowed.Contains(Id(d)));

            var take = 0;
            var wait = 0;
            var full = 0;
            var out2 = 0;
            var nearest = float.MaxValue;
            foreach (var drop in chosen)
            {
                var view = drop.GetComponent<ZNetView>();
                var item = drop.m_itemData;
                if (view == null || !view.IsValid() || item == null) continue;

                // Reach is measured from the body, not from the spot, so a drop within the 2.5 m
                // span can still be out of reach at 2.4 m.
                if (Vector3.Distance(body.transform.position, drop.transform.position) > 2.4f)
                    { out2++; nearest = Math.Min(nearest, Vector3.Distance(body.transform.position, drop.transform.position)); continue; }
                // A whole stack must fit in both slots and weight; a failure marks carryFull but
                // lets the remaining drops be tried.
                if (!NativePickupCapacity.CanAccept(inventory, item, item.m_stack)
                    || inventory.GetTotalWeight() + item.GetWeight(item.m_stack) > body.MaxCarryWeight())
                    { carryFull = true; full++; continue; }

                // Without ownership the drop cannot be taken yet, so ownership is requested and a
                // later call picks it up.
                if (!view.IsOwner()) { drop.RequestOwn(); take++; continue; }
                drop.Load();
                if (!drop.CanPickup(true)) { wait++; continue; }
                body.Pickup(drop.gameObject, false, true);
            }

            // Clamped at zero, so items leaving the bag during the call never give a negative
            // count; 3 before and 7 after gives 4.
            counted = Math.Max(0, EconomyInventory.Count(inventory, name) - before);
            // State is saved only when something actually arrived.
            if (counted > 0) body.SaveState();
            // Nothing arrived yet, but an ownership request or a pickup delay is still pending.
            LastPickWaiting = counted == 0 && (take > 0 || wait > 0);
            // Invariant culture keeps the decimal point, e.g. "5 near the spot, 2 out of reach
            // (closest 3.1 m)".
            LastPickNote = drops.Count + " near the spot"
                + (out2 > 0 ? ", " + out2 + " out of reach (closest " + nearest.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m)" : "")
                + (take > 0 ? ", owner asked for " + take : "")
                + (wait > 0 ? ", " + wait + " not pickable yet" : "")
                + (full > 0 ? ", " + full + " do not fit" : "");
            return counted;
        }

        // A summary of the most recent PickUp call, kept here so the count stays the return value.
        internal static string LastPickNote = "";

        /// <summary>
        /// True only when PickUp returned 0 while an ownership request or a pickup delay is still
        /// pending.
        /// </summary>
        internal static bool LastPickWaiting;

        /// <summary>Puts the harvest away through the base logistics errand.</summary>
        internal static bool BeginDeposit(CompanionHumanoid body, IReadOnlyDictionary<string, int> only, out string reason)
        {
            // Each refusal leaves a readable reason. An exception yields only its type name, and
            // the result is false.
            reason = "";
            try
            {
                var logistics = body.GetComponent<CompanionLogistics>();
                if (logistics == null || logistics.Active) { reason = "another errand is running"; return false; }
                if (!GatherLimitSettings.LogisticsEnabled) { reason = "base logistics is off"; return false; }
                // The optional item filter also goes to the errand. anyChest separates finding no
                // chest at all from finding chests that would not take the items.
                var plan = BaseLogisticsAdapter.PlanSort(body, out var anyChest, out _, false, only);
                if (plan == null || !plan.Any) { reason = anyChest ? "no permitted chest takes it" : "no permitted chest"; return false; }
                return logistics.Begin(plan, out reason, only);
            }
            catch (Exception e) { reason = e.GetType().Name; return false; }
        }

        internal static bool Depositing(CompanionHumanoid body)
        {
            // False when the logistics component is missing as well as when it is idle.
            return body.GetComponent<CompanionLogistics>()?.Active == true;
        }
    }
}
