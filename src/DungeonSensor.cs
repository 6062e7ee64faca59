/*
 * Builds a snapshot of a dungeon companion's surroundings on each Scan call: walkable and blocked
 * floor cells from radial rays and a grid of downward probes, then doors, loot sources, ground
 * items and visible enemies. Each Scan first empties the passed DungeonSense and the Objects
 * lookup, so results describe only the latest call. Work is bounded by a stopwatch budget and
 * fixed buffer sizes, and the Incomplete flag records when one of these cut a pass short. Every
 * recorded door, loot source and enemy must also pass a line-of-sight test from the companion's
 * eye.
 */
namespace Altarex.Valheim.LivingCompanion
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using Altarex.Valheim.LivingCompanion.Core;
    using UnityEngine;

    /// <summary>
    /// Holds per-companion scan state in seen, watch and Objects, while the two collider buffers
    /// are static and so are shared by every instance.
    /// </summary>
    internal sealed class DungeonSensor
    {
        /// <summary>
        /// Length of each horizontal ray in Rays, so floor samples reach at most 12 m out along
        /// each direction.
        /// </summary>
        internal const float CellRadiusMeters = 12f;
        /// <summary>
        /// Radius of both overlap spheres in Things.
        /// </summary>
        internal const float ObjectRadiusMeters = 14f;
        /// <summary>
        /// Used only by Cells. Starting 2.2 m above the origin, its 10 m ray reaches 7.8 m below
        /// the companion, the same depth the 8.7 m probes in Rays reach from 0.9 m up.
        /// </summary>
        internal const float FloorRayMeters = 10f;
        /// <summary>
        /// 32 directions are 11.25 degrees apart.
        /// </summary>
        internal const int RayDirections = 32;
        internal const float RayHeight = 0.9f;
        internal const float RayStepMeters = 1.5f;
        /// <summary>
        /// Applied twice per Scan, once to Rays plus Cells and once to Things plus Creatures,
        /// because the stopwatch is restarted between them.
        /// </summary>
        internal const double TimeBudgetMilliseconds = 8.0;
        /// <summary>
        /// Size of the shared collider buffer. OverlapSphereNonAlloc reports at most this many
        /// hits, so any colliders beyond it are not examined.
        /// </summary>
        private const int ColliderBudget = 384;
        /// <summary>
        /// Cap on colliders whose parent ZNetView is looked up in one Things pass.
        /// </summary>
        private const int ViewBudget = 300;
        private static readonly Collider[] colliders = new Collider[ColliderBudget];
        private static readonly Collider[] items = new Collider[96];
        private readonly CompanionHumanoid body;
        private readonly CompanionAI ai;
        /// <summary>
        /// Instance IDs already handled this scan: ZNetView IDs in the first Things pass and
        /// ItemDrop IDs in the second, so an object with several colliders is recorded once.
        /// </summary>
        private readonly HashSet<int> seen = new HashSet<int>();
        private readonly Stopwatch watch = new Stopwatch();

        internal DungeonSensor(CompanionHumanoid body, CompanionAI ai)
        {
            this.body = body;
            this.ai = ai;
        }

        /// <summary>
        /// True when a time budget or the collider cap stopped a pass early. It is reset at the
        /// start of each Scan and copied into the sense at the end.
        /// </summary>
        internal bool Incomplete { get; private set; }

        /// <summary>
        /// Counts Scan calls; Rays uses it to rotate its starting direction.
        /// </summary>
        internal int Scans { get; private set; }

        /// <summary>
        /// Maps each Id placed in the sensed doors and loot to its live Unity object, until the
        /// next Scan clears it.
        /// </summary>
        internal readonly Dictionary<int, UnityEngine.Object> Objects =
            new Dictionary<int, UnityEngine.Object>();

        /// <summary>
        /// Layer mask for all sight, wall and floor tests, rebuilt from layer names on every
        /// access.
        /// </summary>
        private static int SightMask
        {
            get
            {
                return LayerMask.GetMask(
                    "Default",
                    "static_solid",
                    "Default_small",
                    "piece",
                    "terrain");
            }
        }

        /// <summary>
        /// Falls back to the body's center point when it has no eye transform.
        /// </summary>
        private Vector3 Eye
        {
            get { return this.body.m_eye != null ? this.body.m_eye.position : this.body.GetCenterPoint(); }
        }

        /// <summary>
        /// Fills sense in a fixed order, geometry first and then objects and enemies.
        /// handledContainers is only read, to mark matching containers as Handled.
        /// </summary>
        internal void Scan(
            DungeonSense sense,
            DungeonSpec spec,
            HashSet<ZDOID> handledContainers)
        {
            sense.Clear();
            this.Objects.Clear();
            this.seen.Clear();
            sense.Scanned = true;
            this.Incomplete = false;
            // Incremented before Rays, so the first scan starts at offset 7 rather than 0.
            this.Scans++;
            this.watch.Restart();
            Vector3 origin = this.body.transform.position;
            Vector3 eye = this.Eye;
            this.Rays(sense, origin, eye);
            this.Cells(sense, origin, eye);
            // Restarting here gives Things and Creatures their own 8 ms, however long the geometry
            // passes took.
            this.watch.Restart();
            this.Things(sense, spec, handledContainers, origin, eye);
            this.Creatures(sense, origin, eye);
            // Creatures has no budget check of its own, so an overrun there is caught only by this
            // final test.
            if (this.watch.Elapsed.TotalMilliseconds > TimeBudgetMilliseconds)
            {
                this.Incomplete = true;
            }
            sense.Incomplete = this.Incomplete;
        }

        /// <summary>
        /// Classifies one floor hit as a blocked or walkable cell. If a wall lies between the eye
        /// and a point 0.7 m above the floor, the wall is recorded instead. Otherwise the floor is
        /// blocked when it is too steep or has no headroom.
        /// </summary>
        private void Judge(
            DungeonSense sense,
            Vector3 eye,
            RaycastHit floor,
            int mask)
        {
            Vector3 just = floor.point + Vector3.up * 0.7f;
            RaycastHit wall;
            if (Physics.Linecast(eye, just, out wall, mask, QueryTriggerInteraction.Ignore))
            {
                // Stepping 0.2 m against the surface normal places the cell just inside the wall
                // rather than on its face.
                Vector3 edge = wall.point - wall.normal * 0.2f;
                sense.Cells.Add(new SensedCell
                {
                    X = edge.x,
                    Y = wall.point.y,
                    Z = edge.z,
                    Kind = DungeonCellKind.Blocked
                });
                return;
            }

            // A normal.y below 0.55 means a slope steeper than about 57 degrees. The upward probe,
            // from 0.2 m to 1.8 m above the floor, blocks cells under low ceilings or overhangs.
            if (floor.normal.y < 0.55f ||
                Physics.Raycast(
                    floor.point + Vector3.up * 0.2f,
                    Vector3.up,
                    1.6f,
                    mask,
                    QueryTriggerInteraction.Ignore))
            {
                sense.Cells.Add(new SensedCell
                {
                    X = floor.point.x,
                    Y = floor.point.y,
                    Z = floor.point.z,
                    Kind = DungeonCellKind.Blocked
                });
                return;
            }
            sense.Cells.Add(new SensedCell
            {
                X = floor.point.x,
                Y = floor.point.y,
                Z = floor.point.z,
                Kind = DungeonCellKind.Walkable
            });
        }

        /// <summary>
        /// Casts 32 horizontal rays from 0.9 m above the feet and samples the floor every 1.5 m
        /// along each one, stopping just short of a wall or at the 12 m limit.
        /// </summary>
        private void Rays(DungeonSense sense, Vector3 origin, Vector3 eye)
        {
            int mask = SightMask;
            Vector3 start = origin + Vector3.up * RayHeight;
            // Rotates the first direction by 7 per scan: scan 1 starts at 7, scan 2 at 14, and
            // scan 5 at 35 % 32 = 3. A pass cut short by the budget therefore covers different
            // directions on different scans.
            int offset = this.Scans * 7 % RayDirections;
            for (int step = 0; step < RayDirections; step++)
            {
                if (this.watch.Elapsed.TotalMilliseconds > TimeBudgetMilliseconds)
                {
                    this.Incomplete = true;
                    return;
                }
                float angle = ((offset + step) % RayDirections) *
                              (2f * Mathf.PI / RayDirections);
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                RaycastHit wall;
                float reach = CellRadiusMeters;
                if (Physics.Raycast(
                    start,
                    direction,
                    out wall,
                    CellRadiusMeters,
                    mask,
                    QueryTriggerInteraction.Ignore))
                {
                    reach = wall.distance;
                    // Only steep hits, with normal.y below 0.3, are recorded as wall cells.
                    // Flatter hits such as ramps just shorten the reach.
                    if (wall.normal.y < 0.3f)
                    {
                        Vector3 edge = wall.point - wall.normal * 0.2f;
                        sense.Cells.Add(new SensedCell
                        {
                            X = edge.x,
                            Y = wall.point.y,
                            Z = edge.z,
                            Kind = DungeonCellKind.Blocked
                        });
                    }
                }

                // Samples stop 0.3 m before the hit. With a wall at 5 m they fall at 1.5, 3.0 and
                // 4.5 m; with no hit they run from 1.5 to 10.5 m, which is seven samples.
                for (float step2 = RayStepMeters; step2 <= reach - 0.3f; step2 += RayStepMeters)
                {
                    if (this.watch.Elapsed.TotalMilliseconds > TimeBudgetMilliseconds)
                    {
                        this.Incomplete = true;
                        return;
                    }
                    RaycastHit floor;
                    if (Physics.Raycast(
                        start + direction * step2,
                        Vector3.down,
                        out floor,
                        8.7f,
                        mask,
                        QueryTriggerInteraction.Ignore))
                    {
                        this.Judge(sense, eye, floor, mask);
                    }
                }
            }
        }

        /// <summary>
        /// Probes a 3 m grid around the origin, keeping points within 4 grid steps: 49 probes
        /// covering about a 12 m radius. Points with no floor below are skipped.
        /// </summary>
        private void Cells(DungeonSense sense, Vector3 origin, Vector3 eye)
        {
            const int span = 4;
            int mask = SightMask;
            const float step = 3f;
            for (int x = -span; x <= span; x++)
            {
                for (int z = -span; z <= span; z++)
                {
                    // Cuts the square down to a disc; for example, x = 3 allows only z from -2 to
                    // 2.
                    if (x * x + z * z > span * span)
                    {
                        continue;
                    }
                    if (this.watch.Elapsed.TotalMilliseconds > TimeBudgetMilliseconds)
                    {
                        this.Incomplete = true;
                        return;
                    }
                    RaycastHit floor;
                    if (!Physics.Raycast(
                        new Vector3(origin.x + x * step, origin.y, origin.z + z * step) +
                        Vector3.up * 2.2f,
                        Vector3.down,
                        out floor,
                        FloorRayMeters,
                        mask,
                        QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    this.Judge(sense, eye, floor, mask);
                }
            }
        }

        /// <summary>
        /// Treats anything within 2.5 m of the eye as visible. Otherwise the line to a point 0.4 m
        /// above it must be clear, or its first hit must be a child or a parent of the owner.
        /// </summary>
        private bool InView(Vector3 point, Transform owner)
        {
            Vector3 eye = this.Eye;
            Vector3 target = point + Vector3.up * 0.4f;
            if ((target - eye).sqrMagnitude <= 6.25f)
            {
                return true;
            }
            RaycastHit hit;
            if (!Physics.Linecast(
                eye,
                target,
                out hit,
                SightMask,
                QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            return hit.collider != null &&
                   (hit.collider.transform.IsChildOf(owner) || owner.IsChildOf(hit.collider.transform));
        }

        /// <summary>
        /// Works in two passes. First, every non-trigger collider within 14 m of a point 1 m above
        /// the origin is sorted into door, pickable, container or mine, and the first match wins.
        /// Second, colliders on the item layer give ground drops.
        /// </summary>
        private void Things(
            DungeonSense sense,
            DungeonSpec spec,
            HashSet<ZDOID> handledContainers,
            Vector3 origin,
            Vector3 eye)
        {
            int found = Physics.OverlapSphereNonAlloc(
                origin + Vector3.up,
                ObjectRadiusMeters,
                colliders,
                ~0,
                QueryTriggerInteraction.Ignore);
            int measured = 0;
            for (int index = 0; index < found; index++)
            {
                Collider collider = colliders[index];
                // Each slot is cleared once read, so the static buffer keeps no references to
                // scene colliders between scans.
                colliders[index] = null;
                if (collider == null)
                {
                    continue;
                }
                if (this.watch.Elapsed.TotalMilliseconds > TimeBudgetMilliseconds ||
                    measured >= ViewBudget)
                {
                    this.Incomplete = true;
                    // On an early stop the unread slots are cleared too, for the same reason.
                    for (int late = index + 1; late < found; late++)
                    {
                        colliders[late] = null;
                    }
                    break;
                }
                ZNetView net = collider.GetComponentInParent<ZNetView>();
                // Counted before the validity and duplicate checks, so colliders of objects
                // already seen still use up the 300 allowance.
                measured++;
                if (net == null || !net.IsValid() ||
                    !this.seen.Add(net.GetInstanceID()))
                {
                    continue;
                }
                GameObject go = net.gameObject;
                // The checks run in this order, so an object with both a Door and a Container is
                // treated only as a door.
                Door door = go.GetComponent<Door>();
                if (door != null)
                {
                    this.AddDoor(sense, door, net);
                    continue;
                }
                Pickable pickable = go.GetComponent<Pickable>();
                if (pickable != null)
                {
                    this.AddPickable(sense, pickable, net, spec);
                    continue;
                }
                // Unlike the other kinds, containers are searched in children, and AddContainer
                // then resolves the networked root.
                Container container = go.GetComponentInChildren<Container>();
                if (container != null)
                {
                    this.AddContainer(sense, container, net, spec, handledContainers);
                    continue;
                }
                Component mine = MineSource(go);
                if (mine != null)
                {
                    this.AddMine(sense, mine, net, spec);
                }
            }
            // This pass has no time or count check; its 96-slot buffer is the only limit.
            int dropLimit = UnityEngine.Physics.OverlapSphereNonAlloc(
                origin,
                ObjectRadiusMeters,
                items,
                LayerMask.GetMask("item"));
            for (int index = 0; index < dropLimit; index++)
            {
                Collider collider = items[index];
                items[index] = null;
                if (collider == null)
                {
                    continue;
                }
                ItemDrop drop = collider.GetComponentInParent<ItemDrop>();
                // Keeps one entry per ItemDrop even when it has several colliders on the item
                // layer.
                if (drop != null && this.seen.Add(drop.GetInstanceID()))
                {
                    this.AddGround(sense, drop, spec);
                }
            }
        }

        /// <summary>
        /// Records a visible door with its ZDO state, its key requirement and its flattened facing.
        /// </summary>
        private void AddDoor(
            DungeonSense sense,
            Door door,
            ZNetView view)
        {
            Vector3 center = this.ai.DungeonDoorCenter(door);
            bool local = this.InView(center, door.transform);
            if (!local)
            {
                return;
            }
            // Any non-zero state counts as open.
            int state = view.GetZDO().GetInt(ZDOVars.s_state, 0);
            ItemDrop.ItemData.SharedData key = door.m_keyItem != null &&
                door.m_keyItem.m_itemData != null
                ? door.m_keyItem.m_itemData.m_shared
                : null;
            // A keyed door counts as locked only while DoorHasKey returns false for the body. The
            // state below reports Locked only when the door is also shut.
            bool locked = key != null && !DungeonSafetyRuntime.DoorHasKey(door, this.body);
            Vector3 normal = door.transform.forward;
            normal.y = 0f;
            // A forward vector that is nearly vertical, with a horizontal length below 0.1, gives
            // a zero normal instead of a normalized one.
            if (normal.sqrMagnitude > 0.01f)
            {
                normal.Normalize();
            }
            else
            {
                normal = Vector3.zero;
            }
            int id = door.GetInstanceID();
            this.Objects[id] = door;
            sense.Doors.Add(new SensedDoor
            {
                Id = id,
                X = center.x,
                Y = center.y,
                Z = center.z,
                NormalX = normal.x,
                NormalZ = normal.z,
                State = locked && state == 0
                    ? DungeonDoorState.Locked
                    : state != 0
                        ? DungeonDoorState.Open
                        : DungeonDoorState.Closed,
                Key = key != null ? key.m_name : ""
            });
        }

        /// <summary>
        /// Records a visible, wanted item drop. It is listed even when it cannot be carried, and
        /// Takeable says whether it fits.
        /// </summary>
        private void AddGround(DungeonSense sense, ItemDrop drop, DungeonSpec spec)
        {
            ItemDrop.ItemData data = drop.m_itemData;
            if (!NativePickupCapacity.ValidItem(data) ||
                !DungeonProfiles.Wanted(spec, data.m_dropPrefab.name))
            {
                return;
            }
            ZNetView view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() ||
                !this.InView(drop.transform.position, drop.transform))
            {
                return;
            }
            Inventory inventory = this.body.GetInventory();
            // Example: 180 already carried plus a stack weighing 30 gives 210. The drop is
            // takeable only if the limit is at least 210 and CanAccept agrees.
            float weight = inventory.GetTotalWeight() + data.GetWeight(data.m_stack);
            bool capacity = !float.IsNaN(weight) &&
                            weight <= DungeonLootActions.WeightLimit(this.body) &&
                            NativePickupCapacity.CanAccept(inventory, data, data.m_stack);
            int id = drop.GetInstanceID();
            this.Objects[id] = drop;
            Vector3 point = drop.transform.position;
            sense.Loot.Add(new SensedLoot
            {
                Id = id,
                Kind = DungeonLootKind.Ground,
                X = point.x,
                Y = point.y,
                Z = point.z,
                Prefab = data.m_dropPrefab.name,
                Yield = data.m_dropPrefab.name,
                Units = data.m_stack,
                Takeable = capacity
            });
        }

        /// <summary>
        /// Records a visible, unpicked pickable when either its yield item is wanted or its prefab
        /// is listed among the pickable sources.
        /// </summary>
        private void AddPickable(
            DungeonSense sense,
            Pickable pickable,
            ZNetView view,
            DungeonSpec spec)
        {
            string item = pickable.m_itemPrefab != null
                ? pickable.m_itemPrefab.name
                : "";
            string nativeName = Utils.GetPrefabName(pickable.gameObject);
            bool bay =
                !DungeonProfiles.Wanted(spec, item) &&
                !DungeonLootSources.Has(spec.Sources.Pickables, nativeName);
            if (bay)
            {
                return;
            }
            if (pickable.GetPicked() ||
                !this.InView(pickable.transform.position, pickable.transform))
            {
                return;
            }
            int id = pickable.GetInstanceID();
            this.Objects[id] = pickable;
            Vector3 p = pickable.transform.position;
            // Units is at least 1 even when m_amount is zero or less. Takeable also needs
            // NativeWildForageSource to allow the pick.
            sense.Loot.Add(new SensedLoot
            {
                Id = id,
                Kind = DungeonLootKind.Pickable,
                X = p.x,
                Y = p.y,
                Z = p.z,
                Prefab = nativeName,
                Yield = item,
                Units = System.Math.Max(1, pickable.m_amount),
                Takeable = pickable.CanBePicked() &&
                           NativeWildForageSource.Allows(pickable, false)
            });
        }

        /// <summary>
        /// Records a visible container whose root prefab is listed as a source, or any container
        /// when AnyContainer is set.
        /// </summary>
        private void AddContainer(
            DungeonSense sense,
            Container container,
            ZNetView view,
            DungeonSpec spec,
            HashSet<ZDOID> handled)
        {
            // Uses the override object's ZNetView when one is set, and that root's ZDO id is what
            // Handled is checked against.
            ZNetView root = container.m_rootObjectOverride
                ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                : container.GetComponent<ZNetView>();
            if (root == null || !root.IsValid())
            {
                return;
            }
            string name = Utils.GetPrefabName(root.gameObject);
            bool allowed =
                DungeonLootSources.Has(spec.Sources.Containers, name) ||
                spec.Sources.AnyContainer;
            if (!allowed)
            {
                return;
            }
            if (!this.InView(container.transform.position, container.transform))
            {
                return;
            }
            // A non-zero creator value or an enclosing TombStone keeps the container listed but
            // marks it not takeable.
            bool bay =
                root.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0L ||
                container.GetComponentInParent<TombStone>() != null;
            int id = container.GetInstanceID();
            this.Objects[id] = container;
            Vector3 p = container.transform.position;
            // Guarded containers are takeable only with PrivateArea access at their position.
            sense.Loot.Add(new SensedLoot
            {
                Id = id,
                Kind = DungeonLootKind.Container,
                X = p.x,
                Y = p.y,
                Z = p.z,
                Prefab = name,
                Yield = "",
                Units = 0,
                Handled = handled.Contains(root.GetZDO().m_uid),
                Takeable =
                    !bay &&
                    (!container.m_checkGuardStone ||
                     PrivateArea.CheckAccess(p, 0f, false, false))
            });
        }

        /// <summary>
        /// Returns the first of MineRock5, MineRock or a non-tree Destructible found on the object,
        /// or null.
        /// </summary>
        private static Component MineSource(GameObject go)
        {
            MineRock5 rock = go.GetComponent<MineRock5>();
            if (rock != null)
            {
                return rock;
            }
            MineRock cave = go.GetComponent<MineRock>();
            if (cave != null)
            {
                return cave;
            }
            Destructible node = go.GetComponent<Destructible>();
            return node != null && node.m_destructibleType != DestructibleType.Tree
                ? node
                : null;
        }

        /// <summary>
        /// Reads the minimum tool tier of whichever type MineSource returned, and gives
        /// int.MaxValue for any other component.
        /// </summary>
        private static int MineTier(Component source)
        {
            MineRock5 rock = source as MineRock5;
            if (rock != null)
            {
                return rock.m_minToolTier;
            }
            MineRock cave = source as MineRock;
            if (cave != null)
            {
                return cave.m_minToolTier;
            }
            Destructible node = source as Destructible;
            return node != null ? node.m_minToolTier : int.MaxValue;
        }

        /// <summary>
        /// Records a visible, unbuilt mining source that can yield the target item or one of the
        /// extras.
        /// </summary>
        private void AddMine(
            DungeonSense sense,
            Component source,
            ZNetView view,
            DungeonSpec spec)
        {
            string yield = "";
            // Candidate -1 tests spec.Item first, then each extra in order, and stops at the first
            // match. If Item fails and Extras[0] matches, Yield is Extras[0] and Extras[1] is
            // never tested.
            for (int candidate = -1;
                 yield.Length == 0 && candidate < spec.Extras.Count;
                 candidate++)
            {
                string wanted = candidate < 0 ? spec.Item : spec.Extras[candidate];
                if (NativeHarvestTargets.MayYield(source, wanted))
                {
                    yield = wanted;
                }
            }
            if (yield.Length == 0)
            {
                return;
            }
            // Sources that belong to a Piece or carry a non-zero creator value are skipped.
            if (source.GetComponentInParent<Piece>() != null ||
                view.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0L)
            {
                return;
            }
            if (!this.InView(source.transform.position, source.transform))
            {
                return;
            }
            int id = source.GetInstanceID();
            this.Objects[id] = source;
            Vector3 point = source.transform.position;
            // Takeable depends on carrying a pickaxe of at least the source's tier.
            sense.Loot.Add(new SensedLoot
            {
                Id = id,
                Kind = DungeonLootKind.Mine,
                X = point.x,
                Y = point.y,
                Z = point.z,
                Prefab = Utils.GetPrefabName(source.gameObject),
                Yield = yield,
                Units = 1,
                Takeable = this.HasPickaxe(MineTier(source))
            });
        }

        /// <summary>
        /// True when any inventory item uses the Pickaxes skill, reaches the tier, and either
        /// ignores durability or has some left.
        /// </summary>
        private bool HasPickaxe(int tier)
        {
            List<ItemDrop.ItemData> items = this.body.GetInventory().GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null &&
                    item.m_shared != null &&
                    item.m_shared.m_skillType == Skills.SkillType.Pickaxes &&
                    item.m_shared.m_toolTier >= tier &&
                    (!item.m_shared.m_useDurability || item.m_durability > 0f))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists up to 12 visible enemies within 14 m of the origin, whether awake or asleep.
        /// </summary>
        private void Creatures(
            DungeonSense sense,
            Vector3 origin,
            Vector3 eye)
        {
            List<Character> all = Character.GetAllCharacters();
            if (all == null)
            {
                return;
            }
            const int scanEnemyLimit = 12;
            const float scanEnemyRange = 14f;
            for (int index = 0;
                 index < all.Count && sense.Enemies.Count < scanEnemyLimit;
                 index++)
            {
                Character creature = all[index];
                // Skips the body itself, dead characters, players and tamed creatures before any
                // distance or sight test.
                if (creature == null || creature == this.body ||
                    creature.IsDead() || creature.IsPlayer() ||
                    creature.IsTamed())
                {
                    continue;
                }
                Vector3 position = creature.transform.position;
                // Compares squared distances, so the 14 m range becomes 196.
                if ((position - origin).sqrMagnitude >
                    scanEnemyRange * scanEnemyRange)
                {
                    continue;
                }
                RaycastHit hit;
                // An enemy counts as visible when the line from the eye to its center is clear, or
                // when the line's first hit is a child of the creature.
                if (BaseAI.IsEnemy(this.body, creature) &&
                    (!Physics.Linecast(
                        eye,
                        creature.GetCenterPoint(),
                        out hit,
                        SightMask,
                        QueryTriggerInteraction.Ignore) ||
                     (hit.collider != null &&
                      hit.collider.transform.IsChildOf(creature.transform))))
                {
                    BaseAI ai = creature.GetBaseAI();
                    // Engaged means this creature's AI targets the body.
                    bool engaged =
                        ai != null && ai.GetTargetCreature() == this.body;
                    // Awake is true when the creature is engaged, alerted or not sleeping. A
                    // creature with no BaseAI is reported as neither awake nor engaged.
                    bool awake =
                        engaged ||
                        (ai != null && (ai.IsAlerted() || !ai.IsSleeping()));
                    int id = creature.GetInstanceID();
                    sense.Enemies.Add(new SensedEnemy
                    {
                        Id = id,
                        X = position.x,
                        Y = position.y,
                        Z = position.z,
                        HitsToKill = this.ai.DungeonHitsToKill(creature),
                        Awake = awake,
                        Engaged = engaged,
                        Prefab = Utils.GetPrefabName(creature.gameObject)
                    });
                }
            }
        }
    }
}
