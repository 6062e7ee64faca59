/*
 * Gathers a companion's body, commander, pack, nearby stations and remembered places into one
 * CampaignContext. Refresh sets the live facts, body and commander on every call, and runs the
 * heavier reads on their own timers: the pack every second, stations every two seconds and places
 * every three, or all at once when forced. Between pack rebuilds, an integer inventory stamp
 * detects changes, so only the inventory is reread. Each read catches its own exceptions and
 * records a diagnostic, so one failure leaves the other context values from this pass or an
 * earlier one. Invalidate resets the timers; Forget also clears the remembered biomes and the
 * biome cache.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Knowledge;

namespace Altarex.Valheim.LivingCompanion
{
    //  The live world assembled into the values the campaign core reads -- the one place the body,
    //  the commander, the inventory and the durable state meet before the next semantic tick.
    internal sealed class CampaignContextReader
    {
        /// <summary>
        /// Intervals are in Time.time seconds. The timers start at negative infinity, so the first
        /// Refresh runs the pack, station and place reads.
        /// </summary>
        private const float PackSeconds = 1.0f;
        private const float StationSeconds = 2.0f;
        private const float PlaceSeconds = 3.0f;
        /// <summary>
        /// Caps the distinct place names, the biome set handed to CollectExplored, and the distinct
        /// stacked item names that ReadInventory collects.
        /// </summary>
        private const int MaximumPlaces = 256;
        private const int MaximumKeys = 64;

        private readonly CompanionHumanoid body;
        private readonly ZNetView view;
        private readonly ReadinessFactsReader facts;
        /// <summary>
        /// Called on each use in WornSet and ReadPlaces. A null result leaves the armour set empty
        /// and skips deposit filling.
        /// </summary>
        private readonly Func<ICampaignKnowledge> knowledge;
        /// <summary>
        /// Null when the body has no smelt chain component; the machine custody map is then left
        /// empty.
        /// </summary>
        private readonly CompanionSmeltChain chain;
        /// <summary>
        /// The last InventoryStamp value. hasStamp false means there is nothing to compare against,
        /// so the next off-interval pass rereads the inventory.
        /// </summary>
        private int inventoryStamp;
        private bool hasStamp;
        /// <summary>
        /// Used by BasePoint only when the ZDO holds no known home.
        /// </summary>
        private Vector3 fallbackBase;
        private bool hasFallbackBase;

        private const int MaximumBiomeCache = 1024;
        /// <summary>
        /// Caches by the exact float bits of x and z. A zero answer is not cached, so it is asked
        /// again next time. At 1024 entries the whole cache is dropped rather than trimmed.
        /// ReadPlaces hands this method to CollectExplored as its biome lookup.
        /// </summary>
        private uint BiomeSense(float x, float z)
        {
            // z is cast to uint before widening, so its sign bit does not spread into the high
            // half, and the key is x's bits above z's bits.
            long key = ((long)BitConverter.SingleToInt32Bits(x) << 32) ^ (uint)BitConverter.SingleToInt32Bits(z);
            if (biomeCache.TryGetValue(key, out uint found)) return found;
            uint value = GameBiomeSource.Instance.BiomeAt(x, z);
            if (value != 0u)
            {
                if (biomeCache.Count >= MaximumBiomeCache) biomeCache.Clear();
                biomeCache[key] = value;
            }
            return value;
        }
        private readonly StationMemory stations = new StationMemory();
        private readonly List<StationSighting> sightings = new List<StationSighting>(16);
        /// <summary>
        /// A reused buffer that the smelt chain fills on each inventory read before it is copied
        /// into ctx.InMachines.
        /// </summary>
        private readonly Dictionary<string, int> custody = new Dictionary<string, int>(StringComparer.Ordinal);
        private float packAt = float.NegativeInfinity;
        private float stationAt = float.NegativeInfinity;
        private float placeAt = float.NegativeInfinity;

        /// <summary>
        /// Case-insensitive and kept across refreshes; only Forget clears it.
        /// </summary>
        private readonly HashSet<string> visitedBiomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<long, uint> biomeCache = new Dictionary<long, uint>();

        internal CampaignContextReader(CompanionHumanoid body, Func<ICampaignKnowledge> knowledge)
        {
            // The body is required, while the view and smelt chain components may be null.
            this.body = body ?? throw new ArgumentNullException(nameof(body));
            view = body.GetComponent<ZNetView>();
            chain = body.GetComponent<CompanionSmeltChain>();
            facts = new ReadinessFactsReader(body);
            this.knowledge = knowledge;
        }

        internal void SetFallbackBase(Vector3 point, bool known) { fallbackBase = point; hasFallbackBase = known; }

        internal void Invalidate()
        {
            // With negative infinity, now minus the stamp is infinite, so the next Refresh runs
            // all three throttled reads.
            packAt = stationAt = placeAt = float.NegativeInfinity;
            hasStamp = false;
        }

        //  Forgets the exploration memory as well as the timers: a new world is new ground.
        internal void Forget()
        {
            Invalidate();
            visitedBiomes.Clear();
            biomeCache.Clear();
        }

        internal void Remember(CampaignContext ctx)
        {
            try
            {
                // Passes no place book and no biome lookup, only the board and the remembered set.
                // It then adds every remembered biome to ctx.ExploredBiomes without clearing it
                // first.
                ExploreRules.CollectExplored(null, null, "", ctx.Board, visitedBiomes, MaximumPlaces);
                foreach (string biome in visitedBiomes) ctx.ExploredBiomes.Add(biome);
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "remember " + error.GetType().Name); }
        }

        private static CampaignPoint Point(Vector3 v) => new CampaignPoint(v.x, v.y, v.z);

        internal void Refresh(CampaignContext ctx, in CampaignLiveFacts live, bool force = false)
        {
            // The float time drives the throttles; the context gets the double-precision clock.
            float now = Time.time;
            ctx.NowSeconds = Time.timeAsDouble;
            ctx.Rights = live.Rights;
            ctx.ExecutorLeaseHeld = live.LeaseHeld;
            ctx.LeaseEpoch = live.LeaseEpoch;
            ctx.UnsafeFlags(live);
            ReadBody(ctx);
            ReadCommander(ctx);
            // Example: packAt 10.0 and now 10.6 give 0.6, below 1, so the stamp branch runs; at
            // 11.0 the full pack read runs.
            if (force || now - packAt >= PackSeconds)
            {
                packAt = now;
                ReadPack(ctx);
                // The stamp is taken after ReadPack, which already read the inventory, so the next
                // comparison starts from what was just read.
                inventoryStamp = InventoryStamp();
                hasStamp = true;
            }
            else
            {
                //  Riding the interval, the world can change in the meantime -- a chest pulled in a
                //  moment later, the fuel the crafting behaviour just added. The inventory is the one
                //  thing checked between rebuilds, and only when it has plainly moved, so the common
                //  tick still pays one comparison rather than a scan.
                int stamp = InventoryStamp();
                // Only ReadInventory runs here; the gear, food and world facts keep their last
                // pack values.
                if (!hasStamp || stamp != inventoryStamp)
                {
                    inventoryStamp = stamp;
                    hasStamp = true;
                    ReadInventory(ctx);
                }
            }
            // Stations and places each keep their own timer, independent of the pack timer.
            if (force || now - stationAt >= StationSeconds) { stationAt = now; ReadStations(ctx); }
            if (force || now - placeAt >= PlaceSeconds) { placeAt = now; ReadPlaces(ctx); }
        }

        private void ReadBody(CampaignContext ctx)
        {
            try
            {
                Vector3 position = body.transform.position;
                ctx.Position = Point(position);
                ctx.Dead = body.IsDead();
                float maximumHealth = body.GetMaxHealth();
                float maximumStamina = body.GetMaxStamina();
                ctx.MaxHealth = maximumHealth;
                // A zero maximum gives 0 rather than a division. Example: 45 of 60 health gives
                // 0.75, clamped to 0..1.
                ctx.HealthRatio = maximumHealth > 0.0f ? Mathf.Clamp01(body.GetHealth() / maximumHealth) : 0.0f;
                ctx.StaminaRatio = maximumStamina > 0.0f ? Mathf.Clamp01(body.Stamina / maximumStamina) : 0.0f;
                ctx.InDungeon = Character.InInterior(position);
                // The base is read on every call, not throttled.
                ctx.Base = BasePoint();
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "body " + error.GetType().Name); }
        }

        private CampaignPoint BasePoint()
        {
            // Reads the same keys as CampaignBaseAccess's home. Only a Known home is returned;
            // otherwise the SetFallbackBase point is used, else Unknown.
            if (view != null && view.IsValid() && view.GetZDO().GetBool("lc_has_home", false))
            {
                var home = Point(view.GetZDO().GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN)));
                if (home.Known) return home;
            }
            return hasFallbackBase ? Point(fallbackBase) : CampaignPoint.Unknown;
        }

        private void ReadCommander(CampaignContext ctx)
        {
            try
            {
                Player player = Player.m_localPlayer;
                // Present only when the local player is alive and has the body's commander id.
                // Otherwise the position becomes Unknown and the distance NaN.
                bool present = player != null && !player.IsDead() && player.GetPlayerID() == body.Commander;
                ctx.CommanderPresent = present;
                if (present)
                {
                    ctx.CommanderPosition = Point(player.transform.position);
                    Vector3 bodyPosition = body.transform.position;
                    Vector3 commanderPosition = player.transform.position;
                    ctx.CommanderDistance = ActiveWorldGeometry.LevelAwareDistance(
                        bodyPosition.x, bodyPosition.y, bodyPosition.z,
                        commanderPosition.x, commanderPosition.y, commanderPosition.z);
                }
                else { ctx.CommanderPosition = CampaignPoint.Unknown; ctx.CommanderDistance = float.NaN; }
                //  The same leash the active-world gate uses.
                ctx.CommanderOutOfRange = !present || ctx.CommanderDistance > ActiveWorldGate.LeashMeters(body);
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "commander " + error.GetType().Name); }
        }

        private void ReadPack(CampaignContext ctx)
        {
            try
            {
                ReadinessFacts p = facts.Read(null);
                ctx.IsNight = p.IsNight;
                // A NaN day fraction keeps the previous value.
                ctx.DayFraction = float.IsNaN(p.DayFraction) ? ctx.DayFraction : p.DayFraction;
                ctx.Weather = p.Weather;
                ctx.Wet = p.Wet; ctx.Cold = p.Cold; ctx.Freezing = p.Freezing;
                ctx.Fed = p.ActiveFoods > 0;
                // A non-negative override replaces the sum. Example: override 10 gives 10;
                // override -1 with foods of 20 and 15 units gives 35.
                int healingUnits = p.FoodUnitsOverride >= 0 ? p.FoodUnitsOverride : 0;
                if (p.FoodUnitsOverride < 0) foreach (ReadinessFood food in p.Foods) healingUnits += food.Units;
                ctx.HealingFoodUnits = healingUnits;
                ctx.WeightRatio = p.WeightRatio;
                ctx.FreeSlots = p.FreeSlots;
                ctx.ArmorValue = p.ArmorValue;
                ctx.ArmorPieces = p.ArmorPieces;
                ctx.WeaponTier = p.WeaponTier;
                ctx.BowTier = p.BowTier;
                ctx.AmmoUnits = p.Arrows;
                ctx.HasShield = p.HasShield;
                ctx.WorstDurability = p.WorstDurability;
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "gear " + error.GetType().Name); }
            // Outside the gear try, so a gear failure still refreshes the inventory.
            ReadInventory(ctx);
            try
            {
                // The world facts have their own try, so they fail independently of the pack.
                ctx.CurrentBiome = CurrentBiome();
                ReadGlobalKeys(ctx);
                ctx.Knowledge = GameKnowledgeProvider.Current;
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "world " + error.GetType().Name); }
        }

        //  Whether the held things changed at all since the last rebuild: every stack, the item,
        //  the equipped flag and the worn condition. String-free, so it is cheap enough to run on
        //  every pass -- it is the detector, not the mechanism.
        private int InventoryStamp()
        {
            try
            {
                int stamp = 17;
                List<ItemDrop.ItemData> items = body.GetInventory().GetAllItems();
                foreach (ItemDrop.ItemData item in items)
                {
                    if (item == null) continue;
                    // Order-sensitive. Example: a lone equipped, unbroken stack of 5 with prefab
                    // id P gives 17*31 + 35 + P + 1 = 563 + P.
                    stamp = stamp * 31 + item.m_stack * 7
                        + (item.m_dropPrefab ? item.m_dropPrefab.GetInstanceID() : 0)
                        + (item.m_equipped ? 1 : 0) + (item.m_durability <= 0f ? 3 : 0);
                }
                return stamp;
            }
            catch (Exception) { return 0; }
        }

        private void ReadInventory(CampaignContext ctx)
        {
            try
            {
                //  One pass: the pack, the worn pieces and the armour set all come out of the same walk.
                var inventory = new Dictionary<string, int>(StringComparer.Ordinal);
                var equipped = new HashSet<string>(StringComparer.Ordinal);
                var armor = new List<string>();
                foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
                {
                    // Skips null items, items without shared data or a prefab, and empty stacks.
                    if (item?.m_shared == null || !item.m_dropPrefab || item.m_stack <= 0) continue;
                    if (item.m_shared.m_questItem) continue;
                    //  A broken piece is on the body but holds no set.
                    if (item.m_shared.m_useDurability && item.m_durability <= 0f) continue;
                    string name = item.m_dropPrefab.name;
                    // Equipped non-stackable items go to Equipped and, for the four armour slots,
                    // to the set check. Every other item is counted in the pack.
                    if (item.m_equipped && item.m_shared.m_maxStackSize <= 1)
                    {
                        equipped.Add(name);
                        switch (item.m_shared.m_itemType)
                        {
                            case ItemDrop.ItemData.ItemType.Helmet:
                            case ItemDrop.ItemData.ItemType.Chest:
                            case ItemDrop.ItemData.ItemType.Legs:
                            case ItemDrop.ItemData.ItemType.Shoulder:
                                armor.Add(name);
                                break;
                        }
                    }
                    else
                    {
                        // Stacks add up under the prefab name: two stacks of 30 and 20 give 50.
                        inventory[name] = inventory.TryGetValue(name, out int old) ? old + item.m_stack : item.m_stack;
                        // The walk stops at 256 names, so items after that point, equipped ones
                        // included, are not seen.
                        if (inventory.Count >= MaximumPlaces) break;
                    }
                }
                // Copies into the context's existing collections instead of swapping them.
                Replace(ctx.Inventory, inventory);
                ctx.Equipped.Clear();
                foreach (string name in equipped) ctx.Equipped.Add(name);
                ctx.EquippedArmorSet = WornSet(armor);
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "pack " + error.GetType().Name); }

            try
            {
                custody.Clear();
                // The chain reports what it holds, keyed by item name.
                if (chain != null) chain.Custody(custody);
                Replace(ctx.InMachines, custody);
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "machines " + error.GetType().Name); }

            //  Coal is the one thing counted in chests, asked of the charcoal behaviour directly.
            try
            {
                ctx.InChests.Clear();
                // A missing component gives 0. InChests was just cleared, so no coal entry is left
                // over from before.
                int chestCoal = body.GetComponent<CompanionCharcoal>()?.FuelInChests("Coal") ?? 0;
                if (chestCoal > 0) ctx.InChests["Coal"] = chestCoal;
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "chests " + error.GetType().Name); }
        }

        private static void Replace(Dictionary<string, int> into, Dictionary<string, int> from)
        {
            into.Clear();
            foreach (KeyValuePair<string, int> pair in from) into[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Returns a set name only when every worn armour piece belongs to one known set and the
        /// count reaches that set's size. Example: three pieces of a size-3 set give the name; a
        /// size-4 set gives "". Any piece without a set gives "".
        /// </summary>
        private string WornSet(IReadOnlyList<string> armor)
        {
            ICampaignKnowledge kb = knowledge();
            if (kb == null || armor.Count == 0) return "";
            string set = "";
            int size = 0;
            foreach (string name in armor)
            {
                CkItem item = kb.Item(name);
                if (item == null || item.SetName.Length == 0) return "";
                if (set.Length == 0) { set = item.SetName; size = item.SetSize; }
                else if (set != item.SetName) return "";
            }
            // The size comes from the first piece; all pieces share one set name by this point.
            return size > 0 && armor.Count >= size ? set : "";
        }

        private string CurrentBiome()
        {
            try
            {
                Vector3 position = body.transform.position;
                // The biome enum's name, or "" when there is no world generator or the lookup
                // throws.
                return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(position.x, position.z).ToString() : "";
            }
            catch (Exception) { return ""; }
        }

        private static void ReadGlobalKeys(CampaignContext ctx)
        {
            ctx.GlobalKeys.Clear();
            if (ZoneSystem.instance == null) return;
            // Cleared first, so a missing zone system leaves no keys.
            CampaignGlobalKeys.Fill(ctx.GlobalKeys, ZoneSystem.instance.GetGlobalKeys(), MaximumKeys);
        }

        //  Whether the area holding the stored point is even live: an unloaded zone is absent, and a
        //  sighting there names what was last seen rather than what stands there now.

        private static bool AreaLoaded(CampaignPoint point)
        {
            // An unknown point never counts as loaded.
            return point.Known && ZoneSystem.instance != null
                && ZoneSystem.instance.IsZoneLoaded(new Vector3(point.X, point.Y, point.Z));
        }

        private void ReadStations(CampaignContext ctx)
        {
            try
            {
                Vector3 position = body.transform.position;
                //  The body's own district is scanned with the body standing at its centre ...
                StationCampaign.Scan(sightings, position, 60f);
                // Observe gets AreaLoaded so it can judge sightings whose area is not live.
                stations.Observe(sightings, Point(position), 60f, AreaLoaded);
                //  ... and so is the base, but only whilst the body is far enough away for the two
                //  circles to be different places and the base's own area still be live.
                CampaignPoint home = ctx.Base;
                // Example: a base 45 away lies inside the body's 60 circle and is skipped; one 80
                // away in a loaded zone is scanned too.
                if (home.Known && ctx.Position.DistanceTo(home) > 60f && AreaLoaded(home))
                {
                    StationCampaign.Scan(sightings, new Vector3(home.X, home.Y, home.Z), 60f);
                    stations.Observe(sightings, home, 60f, AreaLoaded);
                }
                // The station memory, not just this scan, fills ctx.Stations.
                stations.Fill(ctx.Stations);
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "stations " + error.GetType().Name); }
        }

        private void ReadPlaces(CampaignContext ctx)
        {
            try
            {
                CompanionMap map = body.GetComponent<CompanionMap>();
                ObservedPlaceBook book = map != null ? map.Places : null;
                var visited = new HashSet<string>(StringComparer.Ordinal);
                //  Deposits the durable book learned are passed on with the place they were recorded at.
                var deposits = new List<(ObservedPlaceKind kind, string detail, float x, float y, float z)>();
                if (book != null)
                {
                    foreach (ObservedPlace place in book.Places)
                    {
                        // Gone places are skipped. Every other place adds its kind's name and,
                        // when it has one, its detail.
                        if (place.Condition == ObservedPlaceCondition.Gone) continue;
                        if (place.Detail.Length > 0) visited.Add(place.Detail);
                        visited.Add(place.Kind.ToString());
                        if (CampaignDepositKnowledge.IsDepositKind(place.Kind))
                            deposits.Add((place.Kind, place.Detail, place.X, place.Y, place.Z));
                        if (visited.Count >= MaximumPlaces) break;
                    }
                }
                foreach (CampaignBlackboard.Entry entry in ctx.Board.Entries)
                    if (entry.Key.StartsWith("loc.", StringComparison.Ordinal)) visited.Add(entry.Key.Substring(4));
                ctx.KnownPlaces.Clear();
                ctx.KnownPlacePoints.Clear();
                foreach (string name in visited) ctx.KnownPlaces.Add(name);
                // Unlike Remember, this call has the place book, the cached biome lookup and the
                // current biome. The context's list is then rebuilt from the accumulated set.
                ExploreRules.CollectExplored(book, BiomeSense, ctx.CurrentBiome, ctx.Board, visitedBiomes, MaximumPlaces);
                ctx.ExploredBiomes.Clear();
                foreach (string biome in visitedBiomes) ctx.ExploredBiomes.Add(biome);
                ICampaignKnowledge kb = knowledge();
                // Deposits are filled only when knowledge is available and the book held at least
                // one deposit place.
                if (kb != null && deposits.Count > 0)
                    CampaignDepositKnowledge.Fill(ctx, kb, deposits, ctx.Position);
            }
            catch (Exception error) { CompanionDiagnostics.Record(body, "campaign-context", "places " + error.GetType().Name); }
        }
    }
}
