/*
 * Answers the hunt core's questions from the live game by reading the companion's body and AI and
 * the scene's characters, and handing back plain records such as HuntSelf, HuntSighting,
 * HuntDropRow, HuntDeath and ground facts. Observe is the hub. It rebuilds the `known` map that
 * DropTable and Permit look up by sighting id, so those two answer only for creatures returned by
 * the latest Observe call. Creatures that yield the wanted item, or that receive an attack permit,
 * enter the `sweep` ledger, which TakeDeaths drains through HuntDeathWatch. Kill credit passes
 * from Killed to KilledBySelf through the `credit` map, in that order. Static caches hold biome
 * tiers and spawn intervals, and all instances share them.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // The game-facing side of the hunter: answers the hunt core's questions (its own
    // state, sightings, drop tables, permits, deaths, ground and spawn timing) from the
    // running game.
    internal sealed class HuntWorld : HuntBossBody, IHuntWorld, IHuntLootWorld, IHuntTracking, IHuntKillCredit, IHuntDeathSweep, IHuntSearchWorld, IHuntSenseWorld, IHuntStealth
    {
        /// <summary>
        /// Caps the sightings one Observe call appends. The candidates are sorted by distance
        /// first, so the nearest 16 are the ones kept.
        /// </summary>
        private const int MaximumObserved = 16;
        /// <summary>
        /// Raycast budget for Observe. Creatures within 2.5 m count as visible without spending
        /// from it.
        /// </summary>
        private const int MaximumSightChecks = 12;
        /// <summary>
        /// Raycast budget for Spot. Every candidate costs one check whether or not it is seen, so
        /// Spot examines at most 6 creatures.
        /// </summary>
        private const int MaximumSpotChecks = 6;
        /// <summary>
        /// Caps Spot's results. Because the check budget is also 6, this cap is reached only when
        /// every creature examined is in sight.
        /// </summary>
        private const int MaximumSpotted = 6;

        /// <summary>
        /// Maps instance id to creature for the latest Observe only. It is cleared at the start of
        /// each Observe, so an id from an earlier call finds nothing in DropTable or Permit.
        /// </summary>
        private readonly Dictionary<int, Character> known = new Dictionary<int, Character>();
        /// <summary>
        /// Kill attribution written by Killed and read once by KilledBySelf, keyed by sighting id.
        /// </summary>
        private readonly Dictionary<int, bool> credit = new Dictionary<int, bool>();
        /// <summary>
        /// Never null after construction. It supplies SenseRadius and TrackRadius.
        /// </summary>
        private readonly HuntPolicy policy;
        /// <summary>
        /// Static, so every HuntWorld instance shares one biome-to-tier map. TierOf fills it
        /// lazily.
        /// </summary>
        private static Dictionary<string, int> tiers;
        /// <summary>
        /// 0 means no creature is tracked, because Observe only follows a non-zero id.
        /// </summary>
        private int trackedId;

        // Scratch lists reused across calls instead of allocating per tick; each is
        // filled and read within a single call.
        private readonly List<KeyValuePair<float, Character>> far = new List<KeyValuePair<float, Character>>(16);
        private readonly List<KeyValuePair<float, Character>> nearby = new List<KeyValuePair<float, Character>>(32);
        private readonly List<KeyValuePair<float, Character>> sensed = new List<KeyValuePair<float, Character>>(16);
        /// <summary>
        /// PathCost clears this on every exit, so no waypoints outlive a call.
        /// </summary>
        private readonly List<Vector3> pathBuffer = new List<Vector3>(64);

        // How long one crouch request holds, how many line-of-sight checks Sense may
        // spend, and the height difference past which a sensed creature is skipped.
        internal const float CrouchLeaseSeconds = 2f;
        private const int MaximumSenseChecks = 6;
        private const float MaximumSenseHeight = 1000f;

        // The death sweep's ledger: every creature the hunter has watched, so a death
        // is found without rescanning the world.
        private readonly HashSet<int> sweep = new HashSet<int>();
        /// <summary>
        /// Holds the records HuntDeathWatch.TakeAmong hands back during one TakeDeaths call. It is
        /// cleared before and after use.
        /// </summary>
        private readonly List<HuntDeathWatch.Record> swept = new List<HuntDeathWatch.Record>(4);

        /// <summary>
        /// A null policy is replaced with a default HuntPolicy, so later reads of policy need no
        /// null check.
        /// </summary>
        internal HuntWorld(CompanionHumanoid body, CompanionAI ai, HuntPolicy policy = null)
            : base(body, ai)
        {
            this.policy = policy ?? new HuntPolicy();
        }

        /// <summary>
        /// Takes effect on the next Observe, which reaches this creature out to the track radius.
        /// Passing 0 stops tracking.
        /// </summary>
        public void Track(int sightingId)
        {
            trackedId = sightingId;
        }

        /// <summary>
        /// Builds a snapshot of the hunter. Only usable weapons count: non-weapons, attacks
        /// CompanionGear does not support, and durable items at zero durability are all skipped.
        /// Any remaining bow sets HasBow, and any other usable weapon sets HasMelee.
        /// </summary>
        public HuntSelf Self()
        {
            float max = body.GetMaxHealth();
            Inventory inventory = body.GetInventory();
            bool melee = false;
            bool bow = false;
            int ammo = 0;
            ItemDrop.ItemData weapon = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_shared == null || !item.IsWeapon())
                {
                    continue;
                }
                if (!CompanionGear.SupportedAttack(item))
                {
                    continue;
                }
                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                {
                    continue;
                }
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                {
                    bow = true;
                    // Only the first usable bow is kept. Later bows still set the flag but do not
                    // replace it for the ammo count.
                    if (weapon == null)
                    {
                        weapon = item;
                    }
                    continue;
                }
                melee = true;
            }

            // Ammo is counted only for that first bow and stays 0 when there is no bow.
            if (bow)
            {
                ammo = HuntBossReads.AmmoFor(inventory, weapon);
            }

            Vector3 position = body.transform.position;
            // HealthRatio is 0 when max health is not positive. Stamina divides by at least 1, so
            // 50 of 100 gives 0.5, and a max of 0 cannot divide by zero. ShotKnown is always true
            // here.
            return new HuntSelf
            {
                X = position.x,
                Y = position.y,
                Z = position.z,
                HealthRatio = max > 0f ? Mathf.Clamp01(body.GetHealth() / max) : 0f,
                StaminaRatio = Mathf.Clamp01(body.Stamina / Mathf.Max(1f, body.GetMaxStamina())),
                MaxHealth = max,
                Armor = Mathf.Max(0f, body.GetBodyArmor()),
                Dead = body.IsDead(),
                InWater = body.InWater(),
                Encumbered = body.IsEncumbered(),
                Defending = ai.HuntBossDefending,
                HasMelee = melee,
                HasBow = bow,
                Ammo = ammo,
                FreeSlots = inventory.GetEmptySlots(),
                ShotKnown = true,
                AttacksReleased = body.AttacksReleased,
                ShotNote = body.ShotNote,
                PreyUnselected = ai.HuntedUnselected,
                LastShotDistance = body.LastShotDistance,
                LastShotPreySpeed = body.LastShotPreySpeed,
                LastShotDraw = body.LastShotDraw
            };
        }

        /// <summary>
        /// Appends sightings to output without clearing it and returns how many it appended. Each
        /// call also renews the hunting permit with a 3-second lease, so a hunter that stops
        /// observing lets the permit lapse.
        /// </summary>
        public int Observe(List<HuntSighting> output, string wantedItem)
        {
            // Clearing both here keeps `known` in step with exactly this call's sightings.
            known.Clear();
            nearby.Clear();
            HuntPermits.SetHunting(body, 3d);
            var characters = Character.GetAllCharacters();
            if (characters == null)
            {
                return 0;
            }

            Vector3 self = body.transform.position;
            float radius = policy.SenseRadius;
            // The tracked reach is never below the sense radius. For example, sense 30 and track
            // 20 give 30, and sense 30 and track 60 give 60.
            float tracked = Mathf.Max(radius, policy.TrackRadius);

            // Everything within the sense radius, plus the tracked creature out to the
            // track radius.
            for (int i = 0; i < characters.Count; i++)
            {
                Character creature = characters[i];
                if (creature == null || creature == body || creature.IsPlayer() || creature.IsDead())
                {
                    continue;
                }
                Vector3 delta = creature.transform.position - self;
                // Height is dropped so the distance is horizontal. A creature 40 m straight above
                // counts as 0 m away.
                delta.y = 0f;
                float distance = delta.magnitude;
                // A creature is followed past the sense radius only when a non-zero tracked id
                // matches its instance id and it lies within the track radius.
                bool followed = trackedId != 0 && distance <= tracked && creature.GetInstanceID() == trackedId;
                if (distance > radius && !followed)
                {
                    continue;
                }
                nearby.Add(new KeyValuePair<float, Character>(distance, creature));
            }

            // Ascending distance, so both the sighting cap and the raycast budget go to the
            // nearest creatures.
            nearby.Sort((KeyValuePair<float, Character> a, KeyValuePair<float, Character> b) =>
                a.Key.CompareTo(b.Key));
            int count = 0;
            int checks = 0;
            // Resolved once per call. When the commander is not among the players it stays null
            // and TargetsCommander is false for every sighting.
            Player commander = Player.GetAllPlayers()
                .Find((Player p) => p != null && p.GetPlayerID() == body.Commander);
            // count rises with i whether or not a creature is seen, so every candidate up to the
            // cap yields a sighting, many of them marked not visible.
            for (int i = 0; i < nearby.Count && count < MaximumObserved; i++, count++)
            {
                Character creature = nearby[i].Value;
                float distance = nearby[i].Key;

                // Line of sight is a raycast: only the nearest MaximumSightChecks are
                // asked, the rest come back unsighted.
                bool visible = false;
                // Within 2.5 m a creature is visible without a raycast and uses none of the
                // budget.
                if (distance <= 2.5f)
                {
                    visible = true;
                }
                else if (checks++ < MaximumSightChecks)
                {
                    visible = HasLineOfSight(creature.GetCenterPoint(), creature.transform);
                }

                BaseAI creatureAi = creature.GetBaseAI();
                Character prey = creatureAi != null ? creatureAi.GetTargetCreature() : null;
                Humanoid humanoid = creature as Humanoid;
                float hit = humanoid != null ? HuntBossReads.StrongestHit(humanoid) : 0f;
                // Any MonsterAI counts as aggressive. HasAttack is true for that case, or when a
                // humanoid has a strongest hit above 0.
                bool aggressive = creatureAi is MonsterAI;
                Vector3 position = creature.transform.position;
                int id = creature.GetInstanceID();
                // Registers the id so that DropTable and Permit can find this creature until the
                // next Observe.
                known[id] = creature;
                output.Add(new HuntSighting
                {
                    Id = id,
                    Prefab = Utils.GetPrefabName(creature.gameObject),
                    Level = Math.Max(1, creature.GetLevel()),
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Distance = distance,
                    HealthRatio = Mathf.Clamp01(creature.GetHealthPercentage()),
                    MaxHealth = creature.GetMaxHealth(),
                    Visible = visible,
                    Dead = false,
                    Tamed = creature.IsTamed() || BeingTamed(creature),
                    IsPlayer = false,
                    IsBoss = creature.IsBoss(),
                    InWater = creature.InWater(),
                    Alerted = creatureAi != null && creatureAi.IsAlerted(),
                    TargetsNpc = prey != null && prey == body,
                    TargetsCommander = prey != null && commander != null && prey == commander,
                    HasAttack = hit > 0f || aggressive,
                    MaxHit = hit,
                    Aggressive = aggressive,
                    WantedPerKill = HuntBossReads.ExpectedPerKill(creature, wantedItem),
                    Unsimulated = OutsideSimulated(position),
                    ViewRange = creatureAi != null ? creatureAi.m_viewRange : 0f,
                    ViewAngle = creatureAi != null ? creatureAi.m_viewAngle : 0f,
                    FacingX = Facing(creature).x,
                    FacingZ = Facing(creature).z
                });

                // Untamed prey that yields the wanted item is watched for the death sweep.
                HuntSighting added = output[output.Count - 1];
                if (added.WantedPerKill > 0f && !added.Tamed)
                {
                    Watched(creature);
                }
            }
            return count;
        }

        /// <summary>
        /// Builds the same sighting record that Observe fills in inline, with Dead and IsPlayer
        /// fixed to false. Sense uses it.
        /// </summary>
        private HuntSighting Sighting(Character creature, float distance, bool visible, Player commander,
            string wantedItem)
        {
            BaseAI a = creature.GetBaseAI();
            Character prey = a != null ? a.GetTargetCreature() : null;
            Humanoid humanoid = creature as Humanoid;
            float hit = humanoid != null ? HuntBossReads.StrongestHit(humanoid) : 0f;
            bool aggressive = a is MonsterAI;
            Vector3 position = creature.transform.position;
            return new HuntSighting
            {
                Id = creature.GetInstanceID(),
                Prefab = Utils.GetPrefabName(creature.gameObject),
                Level = Math.Max(1, creature.GetLevel()),
                X = position.x,
                Y = position.y,
                Z = position.z,
                Distance = distance,
                HealthRatio = Mathf.Clamp01(creature.GetHealthPercentage()),
                MaxHealth = creature.GetMaxHealth(),
                Visible = visible,
                Dead = false,
                Tamed = creature.IsTamed() || BeingTamed(creature),
                IsPlayer = false,
                IsBoss = creature.IsBoss(),
                InWater = creature.InWater(),
                Alerted = a != null && a.IsAlerted(),
                TargetsNpc = prey != null && prey == body,
                TargetsCommander = prey != null && commander != null && prey == commander,
                HasAttack = hit > 0f || aggressive,
                MaxHit = hit,
                Aggressive = aggressive,
                WantedPerKill = HuntBossReads.ExpectedPerKill(creature, wantedItem),
                Unsimulated = OutsideSimulated(position),
                ViewRange = a != null ? a.m_viewRange : 0f,
                ViewAngle = a != null ? a.m_viewAngle : 0f,
                FacingX = Facing(creature).x,
                FacingZ = Facing(creature).z
            };
        }

        // The horizontal direction a creature faces; zero when its forward points
        // straight up or down.
        private static Vector3 Facing(Character creature)
        {
            // Flattens forward onto the ground plane. For example, (0.6, 0.8, 0) becomes (0.6, 0,
            // 0) and then normalizes to (1, 0, 0). The 0.0001 threshold catches a forward that is
            // almost vertical.
            Vector3 forward = Vector3.Scale(creature.transform.forward, new Vector3(1f, 0f, 1f));
            if (forward.sqrMagnitude >= 0.0001f)
            {
                return forward.normalized;
            }
            return Vector3.zero;
        }

        // Crouch through a lease that lapses unless renewed; false releases a leased
        // crouch at once.
        public void Sneak(bool crouch)
        {
            if (crouch)
            {
                if (body.IsDead())
                {
                    return;
                }
                // A lease is taken to renew an existing one, or to start crouching. A crouch begun
                // without a lease is left alone, so a later Sneak(false) will not stand the body
                // up.
                if (body.CrouchLeased || !body.IsCrouching())
                {
                    body.CrouchLeasedFor(CrouchLeaseSeconds);
                }
                return;
            }

            // Only a leased crouch is released. A crouch held for any other reason stays.
            if (body.CrouchLeased)
            {
                body.SetCrouchFor(false);
            }
        }

        /// <summary>
        /// Reads a global setting, so every hunter sees the same value.
        /// </summary>
        public bool SenseEnabled
        {
            get
            {
                return HuntSettings.SenseAllPrey;
            }
        }

        // Every living, untamed, non-player creature of the named prefab, nearest first,
        // at any horizontal distance.
        public int Sense(List<HuntSighting> output, string subject, string wantedItem, int max)
        {
            // Returns 0 for a missing character list, an empty subject or a max below 1. Otherwise
            // it appends up to max sightings and returns the number appended. Unlike Observe, it
            // does not register creatures in `known`.
            sensed.Clear();
            var characters = Character.GetAllCharacters();
            if (characters == null || string.IsNullOrEmpty(subject) || max < 1)
            {
                return 0;
            }

            Vector3 self = body.transform.position;
            for (int i = 0; i < characters.Count; i++)
            {
                Character creature = characters[i];
                if (creature == null || creature == body || creature.IsPlayer() || creature.IsDead() ||
                    creature.IsTamed())
                {
                    continue;
                }
                // The prefab match ignores case.
                if (!string.Equals(Utils.GetPrefabName(creature.gameObject), subject, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Vector3 delta = creature.transform.position - self;

                // Only the vertical distance limits the search.
                if (Mathf.Abs(delta.y) > MaximumSenseHeight)
                {
                    // A creature more than 1000 m above or below is skipped. Otherwise distance is
                    // horizontal and unbounded.
                    continue;
                }
                delta.y = 0f;
                sensed.Add(new KeyValuePair<float, Character>(delta.magnitude, creature));
            }

            sensed.Sort((KeyValuePair<float, Character> a, KeyValuePair<float, Character> b) =>
                a.Key.CompareTo(b.Key));
            int count = 0;
            int checks = 0;
            Player commander = Player.GetAllPlayers()
                .Find((Player p) => p != null && p.GetPlayerID() == body.Commander);
            // The caller's max caps the results. Visibility uses the smaller budget of
            // MaximumSenseChecks raycasts.
            for (int i = 0; i < sensed.Count && count < max; i++, count++)
            {
                Character creature = sensed[i].Value;
                float distance = sensed[i].Key;

                bool visible = false;
                if (distance <= 2.5f)
                {
                    visible = true;
                }
                else if (checks++ < MaximumSenseChecks)
                {
                    visible = HasLineOfSight(creature.GetCenterPoint(), creature.transform);
                }

                output.Add(Sighting(creature, distance, visible, commander, wantedItem));
            }
            sensed.Clear();
            return count;
        }

        // The walked length in metres of the engine's path to a point. NaN means no
        // answer, -1 means no path.
        public float PathCost(CampaignPoint to)
        {
            // An engine exception maps to NaN, while a failed search or a path of fewer than 2
            // points maps to -1. Waypoints (0,0,0), (3,4,0) and (3,4,5) give 5 + 5 = 10.
            Pathfinding pathing = Pathfinding.instance;
            if (pathing == null || !to.Known)
            {
                return float.NaN;
            }
            pathBuffer.Clear();

            bool found;
            try
            {
                // The search runs for the HumanoidNoSwim agent type from the body's current
                // position.
                found = pathing.GetPath(body.transform.position, new Vector3(to.X, to.Y, to.Z), pathBuffer,
                    Pathfinding.AgentType.HumanoidNoSwim, true, false, false) && pathBuffer.Count >= 2;
            }
            catch (Exception)
            {
                pathBuffer.Clear();
                return float.NaN;
            }
            if (!found)
            {
                pathBuffer.Clear();
                return -1f;
            }
            float length = 0f;
            for (int i = 1; i < pathBuffer.Count; i++)
            {
                length += Vector3.Distance(pathBuffer[i - 1], pathBuffer[i]);
            }
            pathBuffer.Clear();
            return length;
        }

        // A creature being fed before its first tame is not yet IsTamed(), but its
        // Tameable state shows the taming in progress.
        private static bool BeingTamed(Character creature)
        {
            // An already tamed Tameable counts. Otherwise HuntTaming.InProgress decides from the
            // stored time left, which defaults to the full taming time when unset, and the last
            // feeding tick, which defaults to 0.
            Tameable tameable = creature.GetComponent<Tameable>();
            if (tameable == null)
            {
                return false;
            }
            if (tameable.IsTamed())
            {
                return true;
            }
            ZNetView view = creature.GetComponent<ZNetView>();
            // Without a valid network view or ZDO there is no taming state to read, so the
            // creature counts as not being tamed.
            if (view == null || !view.IsValid())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return false;
            }
            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime);
            long lastFeeding = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            return HuntTaming.InProgress(left, tameable.m_tamingTime, lastFeeding);
        }

        /// <summary>
        /// Returns 0 for an id missing from the latest Observe or for a destroyed creature.
        /// Otherwise it appends that creature's drop rows and returns their count.
        /// </summary>
        public int DropTable(int sightingId, List<HuntDropRow> output)
        {
            Character creature;
            if (!known.TryGetValue(sightingId, out creature) || creature == null)
            {
                return 0;
            }
            HuntDropRow[] rows = HuntBossReads.DropRows(creature.gameObject);
            output.AddRange(rows);
            return rows.Length;
        }

        /// <summary>
        /// Refuses unknown, destroyed or dead creatures without touching permits. A granted request
        /// also adds the creature to the death ledger.
        /// </summary>
        public bool Permit(int sightingId, double leaseSeconds)
        {
            Character creature;
            if (!known.TryGetValue(sightingId, out creature) || creature == null || creature.IsDead())
            {
                return false;
            }

            // Watched so the death sweep can attribute the kill.
            Watched(creature);
            return HuntPermits.GrantAttack(body, creature, leaseSeconds);
        }

        /// <summary>
        /// Registers the creature with HuntDeathWatch and the local ledger. At 256 entries the
        /// ledger is emptied before the add, so it never holds more than 256, and ids dropped this
        /// way no longer reach TakeDeaths' lookup.
        /// </summary>
        private void Watched(Character creature)
        {
            HuntDeathWatch.Watch(creature);
            if (sweep.Count >= 256)
            {
                sweep.Clear();
            }
            sweep.Add(creature.GetInstanceID());
        }

        // Watched creatures that have died, as the core's records. Own is true when
        // this hunter was the last attacker.
        public int TakeDeaths(List<HuntDeath> output, int exceptId)
        {
            // Skips HuntDeathWatch entirely when nothing is being watched.
            if (sweep.Count == 0)
            {
                return 0;
            }
            swept.Clear();
            // Takes the deaths among ledger ids, passing exceptId through, and appends them to
            // swept.
            HuntDeathWatch.TakeAmong(sweep, exceptId, swept);
            ZDOID me = body.GetZDOID();
            for (int i = 0; i < swept.Count; i++)
            {
                HuntDeathWatch.Record record = swept[i];
                // Each reported death leaves the ledger, so this hunter reports it once.
                sweep.Remove(record.Id);
                // Own needs a recorded last attacker equal to this body's ZDOID. A ZDOID.None
                // attacker never counts, even if the body's own id is None.
                output.Add(new HuntDeath
                {
                    Id = record.Id,
                    Prefab = record.Prefab,
                    Where = new CampaignPoint(record.Point.x, record.Point.y, record.Point.z),
                    Own = record.LastAttacker != ZDOID.None && record.LastAttacker == me
                });
            }
            int taken = swept.Count;
            swept.Clear();
            return taken;
        }

        public void RevokePermit()
        {
            HuntPermits.RevokeAttack(body);
        }

        /// <summary>
        /// where is Unknown unless a death record is taken. The record is taken, so a second call
        /// for the same id returns false.
        /// </summary>
        public bool Killed(int sightingId, out CampaignPoint where)
        {
            where = CampaignPoint.Unknown;
            HuntDeathWatch.Record record;
            if (!HuntDeathWatch.TryTake(sightingId, out record))
            {
                return false;
            }

            where = new CampaignPoint(record.Point.x, record.Point.y, record.Point.z);

            // "By this hunter" is the recorded last attacker. Bounded so unclaimed
            // entries do not accumulate.
            if (credit.Count > 32)
            {
                credit.Clear();
            }
            credit[sightingId] = record.LastAttacker != ZDOID.None &&
                                 record.LastAttacker == body.GetZDOID();
            return true;
        }

        /// <summary>
        /// Answers once per id. A second call, or a call for an id Killed never recorded, returns
        /// false.
        /// </summary>
        public bool KilledBySelf(int sightingId)
        {
            bool byMe;
            if (!credit.TryGetValue(sightingId, out byMe))
            {
                return false;
            }
            credit.Remove(sightingId);
            return byMe;
        }

        /// <summary>
        /// Returns false with default facts when world generation or the zone system is absent, or
        /// when the height is NaN or infinite.
        /// </summary>
        public bool Ground(float x, float z, out HuntGroundFacts facts)
        {
            facts = default(HuntGroundFacts);
            WorldGenerator world = WorldGenerator.instance;
            if (world == null || ZoneSystem.instance == null)
            {
                return false;
            }
            float height = world.GetHeight(x, z);
            if (float.IsNaN(height) || float.IsInfinity(height))
            {
                return false;
            }
            // The enum name is the biome key and is passed to TierOf as is.
            Heightmap.Biome biome = world.GetBiome(x, z, 0.02f, false);
            string name = biome.ToString();
            // WaterDepth is the water level minus ground height, floored at 0. Water at 30 over
            // ground at 27 gives 3, and ground at 35 gives 0.
            facts = new HuntGroundFacts
            {
                Known = true,
                Biome = name,
                Tier = TierOf(name),
                Y = height,
                WaterDepth = Mathf.Max(0f, ZoneSystem.instance.m_waterLevel - height)
            };
            return true;
        }

        // Creatures of the named prefab beyond the sense radius but within the given
        // radius, nearest first, reported only when in line of sight.
        public int Spot(List<HuntSighting> output, string subject, float radius)
        {
            // Unlike Observe, this neither clears nor fills `known`, so spotted ids cannot be used
            // with DropTable or Permit.
            far.Clear();
            var characters = Character.GetAllCharacters();
            if (characters == null || string.IsNullOrEmpty(subject))
            {
                return 0;
            }

            Vector3 self = body.transform.position;
            for (int i = 0; i < characters.Count; i++)
            {
                Character creature = characters[i];
                if (creature == null || creature == body || creature.IsPlayer() || creature.IsDead() ||
                    creature.IsTamed())
                {
                    continue;
                }
                Vector3 delta = creature.transform.position - self;
                delta.y = 0f;
                float distance = delta.magnitude;
                // A creature exactly at the sense radius is excluded, and one exactly at the given
                // radius is included. A radius at or below the sense radius finds nothing.
                if (distance <= policy.SenseRadius || distance > radius)
                {
                    continue;
                }
                if (!string.Equals(Utils.GetPrefabName(creature.gameObject), subject, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                far.Add(new KeyValuePair<float, Character>(distance, creature));
            }
            far.Sort((KeyValuePair<float, Character> a, KeyValuePair<float, Character> b) =>
                a.Key.CompareTo(b.Key));

            int count = 0;
            int checks = 0;
            // Stops after MaximumSpotChecks raycasts whatever they return, so a hidden near
            // creature still uses up budget.
            for (int i = 0; i < far.Count && count < MaximumSpotted && checks < MaximumSpotChecks; i++)
            {
                Character creature = far[i].Value;
                checks++;
                if (!HasLineOfSight(creature.GetCenterPoint(), creature.transform))
                {
                    continue;
                }
                Vector3 position = creature.transform.position;
                // Fields not set here keep their defaults, for example Tamed, Alerted, Aggressive
                // and WantedPerKill.
                output.Add(new HuntSighting
                {
                    Id = creature.GetInstanceID(),
                    Prefab = Utils.GetPrefabName(creature.gameObject),
                    Level = Math.Max(1, creature.GetLevel()),
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Distance = far[i].Key,
                    HealthRatio = Mathf.Clamp01(creature.GetHealthPercentage()),
                    MaxHealth = creature.GetMaxHealth(),
                    Visible = true,
                    IsBoss = creature.IsBoss(),
                    InWater = creature.InWater(),
                    Unsimulated = OutsideSimulated(position)
                });
                count++;
            }
            far.Clear();
            return count;
        }

        // True when the point is inside the area the game simulates and the campaign
        // leash allows it.
        public bool Simulated(float x, float z)
        {
            // False when the network scene or net instance is missing. Height is ignored, and the
            // point is tested against the current reference position before the campaign leash.
            if (ZNetScene.instance == null || ZNet.instance == null)
            {
                return false;
            }
            return ZNetScene.InActiveArea(new Vector3(x, 0f, z), ZNet.instance.GetReferencePosition()) &&
                CampaignAreaLeash.Reachable(x, z);
        }

        // True when the point lies outside the area the game simulates.
        private static bool OutsideSimulated(Vector3 point)
        {
            // Returns false when the scene is missing, so an unknown state reads as simulated.
            // This is the reverse of Simulated's answer in the same case.
            if (ZNetScene.instance == null || ZNet.instance == null)
            {
                return false;
            }
            return !ZNetScene.InActiveArea(new Vector3(point.x, 0f, point.z), ZNet.instance.GetReferencePosition());
        }

        // Spawn intervals cached per creature name; 0 where no answer exists.
        private static readonly Dictionary<string, float> intervals = new Dictionary<string, float>(
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Empty names answer 0 without caching. Computed values, including 0, are cached until the
        /// map holds 64 names, and names after that are recomputed on every call.
        /// </summary>
        public float SpawnIntervalSeconds(string creature)
        {
            if (string.IsNullOrEmpty(creature))
            {
                return 0f;
            }
            float cached;
            if (intervals.TryGetValue(creature, out cached))
            {
                return cached;
            }

            // The shortest interval among the creature's firing spawn entries in the
            // live knowledge base; 0 if there is none or it cannot be read.
            float interval = 0f;
            try
            {
                Core.Knowledge.IGameKnowledge knowledge = Knowledge.GameKnowledgeProvider.Current;
                Core.Knowledge.KnowledgeBase truth = knowledge != null && knowledge.Mode == Core.Knowledge.KnowledgeMode.Live
                    ? knowledge.Base
                    : null;
                if (truth != null)
                {
                    foreach (Core.Knowledge.KbSpawn row in truth.SpawnsOf(creature))
                    {
                        // Keeps the smallest positive interval among firing rows. Intervals 300,
                        // 120 and 0 give 120.
                        if (row != null && row.Fires && row.Interval > 0f &&
                            (interval <= 0f || row.Interval < interval))
                        {
                            interval = row.Interval;
                        }
                    }
                }
            }
            catch (Exception)
            {
                interval = 0f;
            }
            // Once the cache is full, new names are still answered but not stored.
            if (intervals.Count < 64)
            {
                intervals[creature] = interval;
            }
            return interval;
        }

        /// <summary>
        /// Returns -1 for an empty name, an unknown biome, or a catalog that cannot be read. A
        /// failed or empty read is not cached and is retried on the next call. After a successful
        /// read the map is never refreshed.
        /// </summary>
        public int TierOf(string biome)
        {
            if (string.IsNullOrEmpty(biome))
            {
                return -1;
            }
            if (tiers == null)
            {
                Dictionary<string, int> read = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                // Read from the live knowledge base; cached only once it yields tiers.
                try
                {
                    Core.Knowledge.IGameKnowledge knowledge = Knowledge.GameKnowledgeProvider.Current;
                    Core.Knowledge.KnowledgeBase truth = knowledge != null && knowledge.Mode == Core.Knowledge.KnowledgeMode.Live
                        ? knowledge.Base
                        : null;
                    if (truth != null)
                    {
                        foreach (KeyValuePair<Core.Knowledge.KbBiome, int> entry in Core.Knowledge.KnowledgeTiers.Of(truth))
                        {
                            // Keys are KbBiome names compared without regard to case, and they are
                            // looked up with the Heightmap biome name that Ground produces.
                            read[entry.Key.ToString()] = entry.Value;
                        }
                    }
                }
                catch (Exception)
                {
                    // A catalog that could not be read answers nothing.
                    read.Clear();
                }
                if (read.Count == 0)
                {
                    return -1;
                }
                tiers = read;
            }
            int tier;
            if (!tiers.TryGetValue(biome, out tier))
            {
                return -1;
            }
            return tier;
        }

        // Renews the hunting permit for the given lease.
        internal void KeepHunting(double leaseSeconds)
        {
            // Same renewal as Observe's 3-second one, but with a lease the caller chooses.
            HuntPermits.SetHunting(body, leaseSeconds);
        }

        // Clears the hunter's permits and releases a leased crouch.
        internal void Release()
        {
            // Permits are cleared first, then a leased crouch is released. A crouch not held by a
            // lease stays.
            HuntPermits.Clear(body);
            Sneak(false);
        }
    }
}
