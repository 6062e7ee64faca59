/*
 * Supplies the fuling raid executor with its view of the game and carries out its requests. Self
 * and the Observe methods turn the companion, nearby characters and containers into plain raid
 * records. KnownSites lists fuling locations that the companion's map or the minimap pins cover,
 * cached for a few seconds. ObserveFoes and ObserveChests refill the known and containers lookups,
 * which Permit and TakeFromChest read by ID, so those calls act only on foes and chests from the
 * latest observation. Attacks, retreats and kill reports go through HuntPermits and
 * HuntDeathWatch, and looting goes through DungeonLootActions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using UnityEngine;
using Math = System.Math;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Game side of the fuling raid: reads the companion, lists known fuling sites, observes foes and chests around a point,
    /// and routes attack permits, retreats and looting through the hunt primitives.
    /// </summary>
    internal sealed class FulingRaidWorld : HuntBossBody, IFulingRaidWorld, IHuntLootWorld
    {
        /// <summary>
        /// Cap on foes reported per ObserveFoes call; the nearest are kept.
        /// </summary>
        private const int MaximumFoes = 40;
        /// <summary>
        /// Line-of-sight checks allowed per call for foes beyond 8 m. Foes left over once the
        /// budget is spent count as not visible.
        /// </summary>
        private const int MaximumSightChecks = 12;
        /// <summary>
        /// Caps both the chests reported per ObserveChests call and the sites kept by KnownSites.
        /// </summary>
        private const int MaximumChests = 16;
        private const int ViewBudget = 512;
        private const float SelfThreatMeters = 30f;
        /// <summary>
        /// Height above the ground beyond which a foe counts as raised.
        /// </summary>
        private const float RaisedMeters = 2.5f;
        /// <summary>
        /// A location within this flat distance of any map pin counts as known.
        /// </summary>
        private const float PinRadius = 40f;
        private const float SiteRefreshSeconds = 5f;
        /// <summary>
        /// Minimap keeps its pins in a non-public field that is read by reflection. Pins is null if
        /// the field is not found, and KnownSites then relies on the companion map alone.
        /// </summary>
        private static readonly FieldInfo Pins = typeof(Minimap).GetField("m_pins", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

        private readonly Func<KnowledgeBase> knowledge;
        private readonly Dictionary<int, Character> known = new Dictionary<int, Character>();
        private readonly Dictionary<int, Container> containers = new Dictionary<int, Container>();
        private readonly List<KeyValuePair<float, Character>> nearby = new List<KeyValuePair<float, Character>>(64);
        private readonly HashSet<int> seenViews = new HashSet<int>();
        private readonly List<RaidSite> siteCache = new List<RaidSite>(16);
        /// <summary>
        /// Starts far in the past so the first KnownSites call always rescans.
        /// </summary>
        private float siteAt = -1000f;

        /// <summary>
        /// A null knowledge source is replaced by one that returns null, so KnownSites can always
        /// call it.
        /// </summary>
        internal FulingRaidWorld(CompanionHumanoid body, CompanionAI ai, Func<KnowledgeBase> knowledge) : base(body, ai) => this.knowledge = knowledge ?? (() => null);
        public double Now => Time.time;

        public RaidSelf Self()
        {
            float max = body.GetMaxHealth();
            var inventory = body.GetInventory();
            bool bow = false;
            ItemDrop.ItemData equippedBow = null;
            // Only usable bows count: weapons with a supported attack and, where durability
            // applies, some durability left. The first such bow found is the one whose ammo is
            // counted.
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
            {
                if (held == null || held.m_shared == null || !held.IsWeapon() || !CompanionGear.SupportedAttack(held)) continue;
                if (held.m_shared.m_useDurability && held.m_durability <= 0f) continue;
                if (held.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Bow) continue;
                bow = true;
                if (equippedBow == null) equippedBow = held;
            }

            var at = body.transform.position;
            float weight = body.MaxCarryWeight();
            // Health ratio is 0 when max health is zero, and the stamina maximum is floored at 1.
            // Weight ratio is carried weight over capacity, capped at 2, so 450 of 300 gives 1.5;
            // it is 1 when capacity is zero.
            return new RaidSelf
            {
                X = at.x, Y = at.y, Z = at.z,
                HealthRatio = max > 0f ? Mathf.Clamp01(body.GetHealth() / max) : 0f,
                StaminaRatio = Mathf.Clamp01(body.Stamina / Mathf.Max(1f, body.GetMaxStamina())),
                MaxHealth = max,
                Armor = Mathf.Max(0f, body.GetBodyArmor()),
                WeightRatio = weight > 0f ? Mathf.Clamp(inventory.GetTotalWeight() / weight, 0f, 2f) : 1f,
                Dead = body.IsDead(),
                Defending = ai.HuntBossDefending,
                HasBow = bow,
                Ammo = bow ? HuntBossReads.AmmoFor(inventory, equippedBow) : 0,
                FreeSlots = inventory.GetEmptySlots()
            };
        }

        public int KnownSites(List<RaidSite> into)
        {
            // Within 5 s of the last scan the cached sites are appended as they are. The return
            // value is the cache's count, not the total size of the list.
            if ((Time.time - siteAt) < SiteRefreshSeconds)
            {
                into.AddRange(siteCache);
                return siteCache.Count;
            }
            // The scan time is stamped before the knowledge check. A missing knowledge base or
            // zone system therefore leaves an empty cache that is served for the next 5 s.
            siteAt = Time.time;
            siteCache.Clear();
            KnowledgeBase book = knowledge();
            if (book == null || ZoneSystem.instance == null) return 0;
            var influence = body.GetComponent<CompanionMap>();
            var pins = Minimap.instance != null ? Pins?.GetValue(Minimap.instance) as List<Minimap.PinData> : null;
            // Each prefab is checked against the knowledge base once per scan, since many
            // locations share a prefab.
            var evaluated = new Dictionary<string, bool>(StringComparer.Ordinal);
            int scanned = 0;
            foreach (var location in ZoneSystem.instance.GetLocationList())
            {
                // The scan stops after 50000 locations or once the cache holds MaximumChests
                // sites.
                if (++scanned > 50000) break;
                if (siteCache.Count >= MaximumChests) break;
                string prefab = location.m_location?.m_prefabName ?? "";
                if (prefab.Length == 0) continue;
                if (!evaluated.TryGetValue(prefab, out bool fulings))
                {
                    fulings = FulingVillageModel.FromKnowledge(book, prefab).IsFulingSite;
                    evaluated[prefab] = fulings;
                }
                if (!fulings) continue;
                var point = location.m_position;
                // A site is kept only if the companion's map knows its point or a pin lies within
                // PinRadius. At most 1024 pins are checked, comparing squared distances: a pin 30
                // m away gives 900, which is within 1600.
                bool influenced = influence != null && influence.IsKnownAt(point.x, point.z);
                if (!influenced && pins != null)
                {
                    for (int i = 0; i < pins.Count && i < 1024; i++)
                    {
                        var pin = pins[i];
                        if (pin == null) continue;
                        float dx = pin.m_pos.x - point.x;
                        float dz = pin.m_pos.z - point.z;
                        if (dx * dx + dz * dz > PinRadius * PinRadius) continue;
                        influenced = true;
                        break;
                    }
                }
                if (!influenced) continue;
                float radius = location.m_location != null ? location.m_location.m_exteriorRadius : 0f;
                siteCache.Add(new RaidSite { Location = prefab, Point = new CampaignPoint(point.x, point.y, point.z), Radius = radius });
            }
            into.AddRange(siteCache);
            return siteCache.Count;
        }

        public int ObserveFoes(CampaignPoint center, float radius, List<RaidFoe> into)
        {
            // Both lookups are rebuilt on each call, so IDs from an older observation no longer
            // resolve in Permit.
            known.Clear();
            nearby.Clear();
            var all = Character.GetAllCharacters();
            if (all == null) return 0;
            var at = body.transform.position;
            // An unknown center falls back to the companion's own position.
            var pivot = center.Known ? new Vector3(center.X, center.Y, center.Z) : at;
            var owner = Player.GetAllPlayers().Find(player => player != null && player.GetPlayerID() == body.Commander);
            for (int i = 0; i < all.Count; i++)
            {
                var candidate = all[i];
                // Players, the companion itself, and dead or tamed characters are never foes.
                if (candidate == null || candidate == body || candidate.IsPlayer() || candidate.IsDead() || candidate.IsTamed()) continue;
                var hit = candidate.transform.position;
                float distToPivot = Flat(hit, pivot);
                float distToSelf = Flat(hit, at);
                bool bearsOnMe = candidate.GetBaseAI() != null && candidate.GetBaseAI().GetTargetCreature() == body;
                // A character is kept if it is within radius of the pivot, or if it targets the
                // companion and stands within 30 m of it. An attacker outside the raid area is
                // therefore still seen.
                if (distToPivot > radius && !(bearsOnMe && distToSelf <= SelfThreatMeters)) continue;
                nearby.Add(new KeyValuePair<float, Character>(distToSelf, candidate));
            }
            // Sorting by distance to the companion makes the MaximumFoes cap keep the nearest
            // characters.
            nearby.Sort((a, b) => a.Key.CompareTo(b.Key));
            int taken = 0;
            int sightsSpent = 0;
            for (int i = 0; i < nearby.Count && taken < MaximumFoes; taken++, i++)
            {
                var candidate = nearby[i].Value;
                float distance = nearby[i].Key;
                var ai = candidate.GetBaseAI();
                var victim = ai != null ? ai.GetTargetCreature() : null;
                bool harmful = ai is MonsterAI && BaseAI.IsEnemy(body, candidate);
                string prefab = Utils.GetPrefabName(candidate.gameObject);
                FoeState state;
                // Engaged means the foe targets the companion or its commander. Otherwise the foe
                // is sleeping, busy with another target, or idle.
                if (victim != body && !(owner != null && victim == (Character)owner))
                {
                    state = ai != null && ai.IsSleeping() ? FoeState.Sleeping : victim != null ? FoeState.Busy : FoeState.Idle;
                }
                else state = FoeState.Engaged;

                var hitPoint = candidate.transform.position;
                bool raised = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(hitPoint, out float ground) && (hitPoint.y - ground) > RaisedMeters;
                // Foes within 8 m count as visible without a check. Farther foes spend the sight
                // budget, and once 12 checks are used they count as not visible.
                bool visible = distance <= 8f || (sightsSpent++ < MaximumSightChecks && HasLineOfSight(candidate.GetCenterPoint(), candidate.transform));
                // Only hostile monsters are registered for death watching here; Permit also
                // registers its victim.
                if (harmful) HuntDeathWatch.Watch(candidate);
                known[candidate.GetInstanceID()] = candidate;
                into.Add(new RaidFoe
                {
                    Id = candidate.GetInstanceID(),
                    Prefab = prefab,
                    Level = Math.Max(1, candidate.GetLevel()),
                    X = hitPoint.x, Y = hitPoint.y, Z = hitPoint.z,
                    Distance = distance,
                    HealthRatio = Mathf.Clamp01(candidate.GetHealthPercentage()),
                    State = state,
                    Melee = !Ranged(candidate, prefab),
                    Harmful = harmful,
                    Visible = visible,
                    Raised = raised,
                    ViewRange = ai != null ? ai.m_viewRange : 30f,
                    HearRange = ai != null ? ai.m_hearRange : 30f,
                    RunSpeed = candidate.m_runSpeed
                });
            }
            // taken equals the number of foes appended to the list.
            return taken;
        }

        private static bool Ranged(Character creature, string prefab)
        {
            var held = (creature as Humanoid)?.GetCurrentWeapon();
            // A bow or a projectile attack on the current weapon marks the creature as ranged.
            // Otherwise the Plains creature table decides, and a prefab not listed there is melee.
            if (held?.m_shared is var shared && shared != null && (shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || (shared.m_attack != null && shared.m_attack.m_attackType == Attack.AttackType.Projectile))) return true;
            return PlainsCreatureTable.TryGet(prefab, out var row) && row.Ranged;
        }

        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Shared scratch buffer for the overlap query; hits beyond its 512 slots are not seen.
        /// </summary>
        private static readonly Collider[] colliders = new Collider[512];

        /// <summary>
        /// Containers of the wanted prefabs around the center, bounded. A chest with a creator or under a tombstone, or one
        /// behind a ward the companion may not pass, is reported but not takeable.
        /// </summary>
        public int ObserveChests(CampaignPoint center, float radius, IReadOnlyCollection<string> prefabs, List<RaidChest> into)
        {
            containers.Clear();
            seenViews.Clear();
            if (prefabs == null || prefabs.Count == 0 || !center.Known) return 0;
            // The search radius is clamped to 5–100 m, so 250 becomes 100 and 2 becomes 5.
            int hit = Physics.OverlapSphereNonAlloc(new Vector3(center.X, center.Y, center.Z), Mathf.Clamp(radius, 5f, 100f), colliders, LayerMask.GetMask("piece", "Default", "Default_small", "static_solid"), QueryTriggerInteraction.Ignore);
            int taken = 0;
            // The finally block clears the buffer even on failure, so it holds no collider
            // references between calls.
            try
            {
                for (int i = 0; i < hit && taken < MaximumChests; i++)
                {
                    var container = colliders[i] != null ? colliders[i].GetComponentInParent<ZNetView>() : null;
                    if (container == null || !container.IsValid()) continue;
                    // A chest can have several colliders, so each network view is handled once per
                    // call.
                    if (!seenViews.Add(container.GetInstanceID())) continue;
                    var stand = container.GetComponentInChildren<Container>();
                    if (stand == null) continue;
                    string prefab = Utils.GetPrefabName(container.gameObject);
                    bool wanted = false;
                    foreach (string entry in prefabs) if (string.Equals(entry, prefab, StringComparison.Ordinal)) { wanted = true; break; }
                    if (!wanted) continue;
                    // A chest with a creator, or one under a tombstone, is reported but marked as
                    // not takeable.
                    bool claimed = container.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0L || stand.GetComponentInParent<TombStone>() != null;
                    var position = stand.transform.position;
                    var inventory = stand.GetInventory();
                    int id = stand.GetInstanceID();
                    containers[id] = stand;
                    // Takeable also requires ward access when the container checks guard stones.
                    into.Add(new RaidChest
                    {
                        Id = id,
                        Prefab = prefab,
                        X = position.x, Y = position.y, Z = position.z,
                        Distance = HorizontalDistance(position),
                        Empty = inventory != null && inventory.NrOfItems() == 0,
                        Takeable = !claimed && (!stand.m_checkGuardStone || PrivateArea.CheckAccess(position, 0f, false, false))
                    });
                    taken++;
                }
            }
            finally { Array.Clear(colliders, 0, colliders.Length); }
            return taken;
        }

        public bool Permit(int foeId, double leaseSeconds)
        {
            // An attack can be granted only for a living foe from the latest ObserveFoes call.
            if (!known.TryGetValue(foeId, out var victim) || victim == null || victim.IsDead()) return false;
            HuntDeathWatch.Watch(victim);
            return HuntPermits.GrantAttack(body, victim, leaseSeconds);
        }

        public void RevokePermit() => HuntPermits.RevokeAttack(body);

        public bool Killed(int foeId, out CampaignPoint where)
        {
            where = CampaignPoint.Unknown;
            // A kill position is reported only when HuntDeathWatch yields a record for the foe.
            if (!HuntDeathWatch.TryTake(foeId, out var record)) return false;
            where = new CampaignPoint(record.Point.x, record.Point.y, record.Point.z);
            return true;
        }

        public void RequestRetreat(double leaseSeconds) => HuntPermits.RequestRetreat(body, leaseSeconds);
        public void ClearRetreat() => HuntPermits.ClearRetreat(body);

        public DungeonTakeResult TakeFromChest(int chestId, string item, IReadOnlyList<string> extras)
        {
            // A chest missing from the latest ObserveChests reports a verified, depleted attempt
            // with the item count unchanged.
            if (!containers.TryGetValue(chestId, out Container stand) || stand == null) return new DungeonTakeResult { Attempted = true, Before = Count(item), After = Count(item), Verified = true, Depleted = true };
            return DungeonLootActions.TakeFromContainer(body, stand, item, extras, VillageChestRight);
        }

        /// <summary>
        /// The right to use village chests only requires that the companion exists and is alive.
        /// </summary>
        private static bool VillageChestRight(CompanionHumanoid companion) => companion != null && !companion.IsDead();

        public void Status(string text)
        {
            // Empty text keeps the previous status.
            if (!string.IsNullOrEmpty(text)) body.Status = text;
        }
    }
}
