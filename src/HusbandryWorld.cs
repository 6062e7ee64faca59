using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The game half of the animal work: reads the animals' taming time, last feeding, hunger,
    /// saddle, rider, follow and pregnancy state from the game, probes pens with rays, finds a pen
    /// by its door and starts the food restock errand.
    /// </summary>
    internal static class HusbandryWorld
    {
        internal const float CensusRadius = 30f;   // one census shows the nearby animals
        internal const float TameSearchRadius = 40f;// a tame hunt looks for untamed animals around the commander
        internal const float RayHeight = 0.6f; // the pen rays look about this high above the ground
        /// <summary>
        /// Shared buffer of BoostNear. It is cleared before each use, so a call never sees the
        /// players of an earlier call.
        /// </summary>
        private static readonly List<Player> Players = new List<Player>();
        // Layer mask of the pen rays, assigned on first use.
        private static int fenceMask;
        /// <summary>
        /// Bounds two things: the door search sphere around the body, and how far the commander may
        /// stand from the body for the doorless fallback.
        /// </summary>
        internal const float PenSearchRadius = 40f;
        /// <summary>
        /// OverlapSphereNonAlloc fills at most 256 colliders; any further ones in range are not
        /// seen by a search.
        /// </summary>
        private static readonly UnityEngine.Collider[] PenBuffer = new UnityEngine.Collider[256];
        /// <summary>
        /// A door with several colliders is met several times; this set makes each search probe it
        /// once.
        /// </summary>
        private static readonly HashSet<Door> PenDoors = new HashSet<Door>();
        /// <summary>
        /// Metres from the door along its flattened forward axis, tried nearest first on each side.
        /// </summary>
        private static readonly float[] ProbeDepths = { 2f, 3.5f };

        /// <summary>
        /// 0 stands for no character. The value is Unity's instance id, so it names the character
        /// only within the running session.
        /// </summary>
        internal static long Id(Character c)
        {
            return c == null ? 0 : c.GetInstanceID();
        }

        /// <summary>A catalogued animal the work may read, with its taming and product state.</summary>
        internal static bool TryRead(Character c, out AnimalReading reading)
        {
            // Set first so the out value is defined on every false return.
            reading = default;
            // Players and companions never become readings, even if their prefab were catalogued.
            if (c == null || c.IsPlayer() || c is CompanionHumanoid) return false;
            string prefab = Utils.GetPrefabName(c.gameObject);
            bool calf;
            if (HusbandryCatalog.OfAnimal(prefab, out calf) == null) return false;
            ZNetView nview = c.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            Tameable tame = c.GetComponent<Tameable>();
            MonsterAI ai = c.GetComponent<MonsterAI>();
            // Without a Tameable the taming time reads as 1800. Without a ZDO the time left equals
            // the full taming time, so an unread animal shows no progress.
            float tamingTime = tame != null ? tame.m_tamingTime : 1800f;
            float tameLeft = zdo != null ? zdo.GetFloat(ZDOVars.s_tameTimeLeft, tamingTime) : tamingTime;
            // 0 means no feeding was ever recorded.
            long lastFeeding = zdo != null
                ? zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) : 0L;
            Vector3 p = c.transform.position;
            // Without a ZDO, saddle, follow and pregnancy read false. Follow counts as set
            // whenever its stored string is non-empty.
            reading = new AnimalReading(Id(c), prefab, p.x, p.z,
                c.IsTamed(), tame != null && tame.IsHungry(), ai != null && ai.IsAlerted(), c.IsDead(),
                tameLeft, tamingTime, lastFeeding, c.GetLevel(),
                zdo != null && zdo.GetBool(ZDOVars.s_haveSaddleHash), tame != null && tame.HaveRider(),
                zdo != null && zdo.GetString(ZDOVars.s_follow, "").Length > 0,
                zdo != null && zdo.GetLong(ZDOVars.s_pregnant, 0L) != 0L);
            return true;
        }

        /// <summary>
        /// The catalogued animals around a point, at most 128. map, when given, receives the live
        /// character of each reading's id.
        /// </summary>
        internal static List<AnimalReading> Around(Vector3 center, float radius, Dictionary<long, Character> map = null)
        {
            var list = new List<AnimalReading>();
            foreach (Character c in Character.GetAllCharacters())
            {
                // Once 128 readings are held, the remaining characters are skipped.
                if (c == null || list.Count >= 128) continue;
                // A 3D distance, so height difference counts against the radius.
                if (Vector3.Distance(center, c.transform.position) > radius) continue;
                AnimalReading r;
                if (!TryRead(c, out r)) continue;
                list.Add(r);
                if (map != null) map[r.Id] = c;
            }
            return list;
        }

        /// <summary>
        /// An untamed animal whose taming is in progress, judged from its taming time left and its
        /// last feeding.
        /// </summary>
        internal static bool BeingTamed(Character c)
        {
            if (c == null || c.IsTamed()) return false; // a tamed one is the census's business
            Tameable tame = c.GetComponent<Tameable>();
            if (tame == null) return false;
            ZNetView nview = c.GetComponent<ZNetView>();
            // Taming progress lives in the ZDO; without a valid one the animal counts as not being
            // tamed.
            if (nview == null || !nview.IsValid()) return false;
            ZDO zdo = nview.GetZDO();
            // Defaults match TryRead: the full taming time left and a last feeding of 0.
            return HuntTaming.InProgress(
                zdo.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime), tame.m_tamingTime,
                zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L));
        }

        /// <summary>
        /// The animal's own food search range; 5 m when it has none above half a metre.
        /// </summary>
        internal static float ConsumeSearchRange(Character c)
        {
            MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null;
            // A range of 0.5 m or less, including 0 or a negative value, falls back to 5 m.
            return ai != null && ai.m_consumeSearchRange > 0.5f ? ai.m_consumeSearchRange : 5f;
        }

        /// <summary>
        /// The animal's own stocking ceiling, when it has one (it carries Procreation). 0 = none.
        /// </summary>
        internal static int StockMaxCreatures(Character c)
        {
            Procreation pr = c != null ? c.GetComponent<Procreation>() : null;
            return pr != null ? pr.m_maxCreatures : 0;
        }

        /// <summary>
        /// Whether a player within 60 m of the point carries a taming boost status effect.
        /// </summary>
        internal static bool BoostNear(Vector3 point)
        {
            Players.Clear();
            Player.GetPlayersInRange(point, 60f, Players);
            foreach (Player player in Players)
            {
                if (player == null || player.GetSEMan() == null
                    || !player.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// An animal is in a pen when its twelve rays, cast RayHeight above it up to 14 m against
        /// pieces, static solids and terrain, are judged enclosed by PenRules.Enclosed.
        /// </summary>
        internal static bool Penned(Character c, out int gaps)
        {
            // With no character every one of the twelve directions counts as a gap.
            gaps = 12;
            if (c == null) return false;
            // Resolved once and reused by PenRays as well.
            if (fenceMask == 0) fenceMask = LayerMask.GetMask("piece", "static_solid", "terrain");
            float[] distances = new float[12]; // 30 degree steps
            Vector3 from = c.transform.position + Vector3.up * RayHeight;
            for (int i = 0; i < distances.Length; i++)
            {
                // Steps of 30 degrees counted from +x toward +z. For example, i = 3 gives pi/2,
                // the direction (0, 0, 1).
                float a = i * Mathf.PI * 2f / distances.Length;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                RaycastHit hit;
                // NaN marks a ray that hit nothing within 14 m.
                distances[i] = Physics.Raycast(from, dir, out hit, 14f, fenceMask) ? hit.distance : float.NaN;
            }
            return PenRules.Enclosed(distances, out gaps);
        }

        /// <summary>
        /// The twelve ray distances a point, RayHeight above the ground, casts (the pen mask), in the
        /// directions of PenProbe.Direction.
        /// </summary>
        internal static float[] PenRays(Vector3 point)
        {
            if (fenceMask == 0) fenceMask = LayerMask.GetMask("piece", "static_solid", "terrain");
            var distances = new float[12];
            Vector3 from = point + Vector3.up * RayHeight;
            for (int i = 0; i < distances.Length; i++)
            {
                float dx, dz;
                // Directions come from PenProbe, so the ray indices agree with PenProbe.RayIndex,
                // DoorPen and Shape.
                PenProbe.Direction(i, out dx, out dz);
                RaycastHit hit;
                distances[i] = Physics.Raycast(from, new Vector3(dx, 0f, dz), out hit, 14f, fenceMask)
                    ? hit.distance : float.NaN;
            }
            return distances;
        }

        internal static long DoorId(Door door)
        {
            return door == null ? 0 : door.GetInstanceID();
        }

        internal static bool DoorOpen(Door door)
        {
            ZNetView nview = door != null ? door.GetComponent<ZNetView>() : null;
            // A nonzero state is open. A missing or invalid view reads as closed.
            return nview != null && nview.IsValid() && nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
        }

        /// <summary>
        /// The pen to take these animals to: a player-built door without a key near the body, probed
        /// on both of its sides at two depths; among the doors the one nearest the animal wins, a pen
        /// whose plane puts the animal on the wrong side scores 1000 worse. Without a door the
        /// commander's own position within PenSearchRadius of the body is probed for an open side.
        /// </summary>
        internal static bool TryFindPen(CompanionHumanoid body, Character animal, Player commander,
            out PenShape pen, out Door door)
        {
            pen = default;
            door = null;
            if (body == null || animal == null) return false;
            float best = float.MaxValue;
            Vector3 animalPos = animal.transform.position;
            PenDoors.Clear();
            // The sphere is centred 1 m above the body. Trigger colliders are ignored.
            int found = UnityEngine.Physics.OverlapSphereNonAlloc(
                body.transform.position + Vector3.up, PenSearchRadius, PenBuffer,
                UnityEngine.LayerMask.GetMask("piece", "piece_nonsolid", "Default"),
                UnityEngine.QueryTriggerInteraction.Ignore);
            // Min keeps the index inside the buffer whatever count is returned.
            for (int i = 0; i < Math.Min(found, PenBuffer.Length); i++)
            {
                Collider hit = PenBuffer[i];
                // Unity's null test, so destroyed colliders are skipped too.
                if (!hit) continue;
                Door d = hit.GetComponentInParent<Door>();
                // Add returns false for a door already examined through another of its colliders.
                if (!d || !PenDoors.Add(d)) continue;
                // Doors that need a key or can never be closed are not taken as pen gates.
                if (d.m_keyItem != null || d.m_canNotBeClosed) continue;
                Piece self = d.GetComponentInParent<Piece>();
                // Creator 0 means no player built the piece.
                if (self == null || self.GetCreator() == 0L) continue;
                Vector3 pos = d.transform.position;
                Vector3 fwd = d.transform.forward;
                fwd.y = 0f;
                // A forward axis with a horizontal length under 0.1 m (nearly vertical) gives no
                // usable side, so the door is skipped.
                if (fwd.sqrMagnitude < 0.01f) continue;
                fwd.Normalize();
                for (int side = 0; side < 2; side++)
                    for (int p = 0; p < ProbeDepths.Length; p++)
                    {
                        // Side 0 is in front of the door and side 1 behind it. For example, a door
                        // at x = 10 facing +x is probed at x = 12, 13.5, 8 and 6.5.
                        Vector3 o = pos + fwd * (side == 0 ? 1f : -1f) * ProbeDepths[p];
                        float[] rays = PenRays(o);
                        int idle;
                        if (!PenProbe.DoorPen(rays,
                            PenProbe.RayIndex(pos.x - o.x, pos.z - o.z), out idle)) continue;
                        PenShape shape = PenProbe.Shape(o.x, o.z, rays, pos.x, pos.z, true, DoorId(d));
                        if (!shape.Valid) continue;
                        // Distance to the door, plus 1000 when the animal is on the wrong side of
                        // the pen plane. An 8 m door on the wrong side scores 1008 and loses to
                        // any right-side door within 1008 m.
                        float score = Vector3.Distance(animalPos, pos)
                            + (shape.Plane(animalPos.x, animalPos.z) < 0f ? 1000f : 0f);
                        // The first valid probe of a side decides that side. If it does not beat
                        // the best score, the deeper probe is not tried, but the other side still
                        // is. Ties keep the earlier door.
                        if (!(score < best)) break;
                        best = score;
                        pen = shape;
                        door = d;
                        break;
                    }
            }
            // A door pen always wins over the doorless fallback.
            if (door != null) return true;
            if (commander == null || commander.IsDead()) return false;
            Vector3 center = commander.transform.position;
            if (Vector3.Distance(center, body.transform.position) > PenSearchRadius) return false;
            float[] cross = PenRays(center);
            float extension, gap, reach;
            int idleSide;
            if (!PenProbe.OpenSide(cross, out extension, out gap, out reach, out idleSide)) return false;
            // The gate point lies reach along (extension, gap) from the commander. Door id 0 marks
            // a pen without a door.
            pen = PenProbe.Shape(center.x, center.z, cross, center.x + extension * reach,
                center.z + gap * reach, false, 0L);
            return pen.Valid;
        }

        /// <summary>
        /// What the body carries: the eligible items of its own inventory by prefab name, stacks
        /// added up; items without a prefab name are left out.
        /// </summary>
        internal static Dictionary<string, int> Pack(CompanionHumanoid body)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item?.m_shared == null || !EconomyInventory.Eligible(item)) continue;
                string prefab = EconomyInventory.Prefab(item);
                // Items whose prefab name is empty are left out.
                if (prefab.Length == 0) continue;
                int have;
                // A new key leaves have at 0.
                result.TryGetValue(prefab, out have);
                result[prefab] = have + item.m_stack;
            }
            return result;
        }

        /// <summary>
        /// The given items in the chests the body knows: only fresh snapshots whose grant permits
        /// taking the item, the grant's reserve taken off. Equal item names add up.
        /// </summary>
        internal static Dictionary<string, int> ChestStock(CompanionHumanoid body, IEnumerable<string> items)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                // With logistics off the stock is always empty.
                if (!GatherLimitSettings.LogisticsEnabled) return result;
                double now;
                StorageBook book = BaseLogisticsAdapter.Observe(body, out now);
                foreach (StorageSnapshot snap in book.Snapshots)
                {
                    // Stale or unknown snapshots never count.
                    if (snap.Confidence(now) != StorageConfidence.Fresh) continue;
                    if ((snap.Grant.Rights & EconomyContainerRights.Take) == 0) continue;
                    foreach (string item in items)
                    {
                        if (!snap.Grant.AllowsTake(item)) continue;
                        // A negative reserve counts as 0. For example, 12 in the chest with
                        // reserve 5 gives 7 spare; with reserve -3 it gives 12.
                        int spare = snap.Count(item) - Math.Max(0, snap.Grant.Reserve);
                        if (spare <= 0) continue;
                        int have;
                        result.TryGetValue(item, out have);
                        result[item] = have + spare;
                    }
                }
            }
            catch (Exception)
            {
                // A failed snapshot read is an empty stock.
            }
            return result;
        }

        /// <summary>
        /// The restock errand for animal food: plans a restock over the known chests for the carried
        /// amount plus units and hands the plan to the body's logistics. false gives the reason.
        /// </summary>
        internal static bool BeginFoodTake(CompanionHumanoid body, IReadOnlyList<string> foods, int units,
            out string reason)
        {
            reason = "";
            try
            {
                CompanionLogistics brain = body.GetComponent<CompanionLogistics>();
                if (brain == null || brain.Active) { reason = "another errand is running"; return false; }
                // Asking for fewer than one unit is refused along with the other blocking states.
                if (units < 1 || !GatherLimitSettings.LogisticsEnabled
                    || body.IsDead() || body.InventoryMutationLocked)
                { reason = "logistics unavailable"; return false; }
                double now;
                StorageBook book = BaseLogisticsAdapter.Observe(body, out now);
                if (book.Count == 0) { reason = "no chest known"; return false; }
                int have = 0;
                // The target below is what is carried now plus units. For example, 4 carried and
                // units 10 asks the plan for 14.
                foreach (string item in foods) have += EconomyInventory.Count(body.GetInventory(), item);
                // The weight of one unit is the first food's, 0.1 when it is unknown.
                float unitWeight = 0.1f;
                ItemDrop drop = foods.Count > 0 && ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(foods[0])?.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData?.m_shared != null)
                    unitWeight = Mathf.Max(0f, drop.m_itemData.m_shared.m_weight);
                Vector3 p = body.transform.position;
                var need = new LogisticsNeed("husbandry", foods, have + units, unitWeight);
                LogisticsRestockPlan plan = BaseLogisticsRules.PlanRestock(book, new[] { need },
                    BaseLogisticsAdapter.PackItems(body), body.GetInventory().GetTotalWeight(),
                    body.MaxCarryWeight(), GatherLimitSettings.LogisticsPolicy, now, p.x, p.z);
                // A null plan and an empty plan are both refused.
                if (plan == null || !plan.Any) { reason = "no permitted chest gives it"; return false; }
                return brain.BeginRestock(plan, out reason);
            }
            catch (Exception e)
            {
                // Any exception is reported by its type name only.
                reason = e.GetType().Name;
                return false;
            }
        }

        /// <summary>The body is off to a chest on a restock errand.</summary>
        internal static bool Restocking(CompanionHumanoid body)
        {
            // A body without CompanionLogistics is not restocking.
            return body.GetComponent<CompanionLogistics>()?.Restocking == true;
        }
    }
}
