/*
 * Holds the atlas reference data (creature, spawn, armour set and biome rows) in objects whose
 * fields are readonly and set only by their constructors, which store every argument as given.
 * AtlasCatalog keeps the row arrays it is handed and also indexes items and creatures by Prefab in
 * ordinal, case-sensitive dictionaries built once in its constructor. Item and Creature return
 * null for a null or unknown prefab rather than throwing. ArmorSet has no index and scans the
 * array instead. No state changes after construction, so lookups need no call order.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One creature row. Every field is filled once by the constructor and never changes
    /// afterwards, but the Items array is kept by reference, so later changes to that array by the
    /// caller still show through.
    /// </summary>
    public sealed class AtlasCreature
    {
        public readonly string Prefab;
        public readonly string Token;
        public readonly string Name;
        public readonly AtlasFaction Faction;
        public readonly string Group;
        public readonly bool Boss;
        public readonly string BossEvent;
        public readonly string DefeatKey;
        public readonly float Health;
        public readonly float WalkSpeed;
        public readonly float RunSpeed;
        public readonly bool Flying;
        public readonly bool CanSwim;
        public readonly bool Tameable;
        public readonly bool Commandable;
        public readonly AtlasResist Resist;
        public readonly float ViewRange;
        public readonly float HearRange;
        public readonly float AlertRange;
        public readonly bool AvoidFire;
        public readonly bool AfraidOfFire;
        public readonly bool AvoidWater;
        public readonly float FleeIfLowHealth;
        public readonly bool AttackPlayerObjects;
        public readonly bool Sleeping;
        public readonly bool NightOnly;
        public readonly bool DayOnly;
        public readonly AtlasCreatureItem[] Items;
        public readonly string Trophy;
        public readonly AtlasBiomeSet Biomes;
        public readonly AtlasBiomeSet KeyedBiomes;
        public readonly AtlasBiomeSet LocationBiomes;
        public readonly int Tier;
        public readonly string TierBasis;
        public readonly int SpawnMinLevel;
        public readonly int SpawnMaxLevel;

        /// <summary>
        /// Stores every argument without checking it. The last two parameters are optional, so a
        /// caller that omits them gets spawn levels of 0.
        /// </summary>
        public AtlasCreature(string prefab, string token, string name, AtlasFaction faction, string group,
            bool boss, string bossEvent, string defeatKey, float health, float walkSpeed, float runSpeed,
            bool flying, bool canSwim, bool tameable, bool commandable, AtlasResist resist,
            float viewRange, float hearRange, float alertRange, bool avoidFire, bool afraidOfFire,
            bool avoidWater, float fleeIfLowHealth, bool attackPlayerObjects, bool sleeping,
            bool nightOnly, bool dayOnly, AtlasCreatureItem[] items, string trophy,
            AtlasBiomeSet biomes, AtlasBiomeSet keyedBiomes, AtlasBiomeSet locationBiomes,
            int tier, string tierBasis, int spawnMinLevel = 0, int spawnMaxLevel = 0)
        {
            Prefab = prefab;
            Token = token;
            Name = name;
            Faction = faction;
            Group = group;
            Boss = boss;
            BossEvent = bossEvent;
            DefeatKey = defeatKey;
            Health = health;
            WalkSpeed = walkSpeed;
            RunSpeed = runSpeed;
            Flying = flying;
            CanSwim = canSwim;
            Tameable = tameable;
            Commandable = commandable;
            Resist = resist;
            ViewRange = viewRange;
            HearRange = hearRange;
            AlertRange = alertRange;
            AvoidFire = avoidFire;
            AfraidOfFire = afraidOfFire;
            AvoidWater = avoidWater;
            FleeIfLowHealth = fleeIfLowHealth;
            AttackPlayerObjects = attackPlayerObjects;
            Sleeping = sleeping;
            NightOnly = nightOnly;
            DayOnly = dayOnly;
            Items = items;
            Trophy = trophy;
            Biomes = biomes;
            KeyedBiomes = keyedBiomes;
            LocationBiomes = locationBiomes;
            Tier = tier;
            TierBasis = tierBasis;
            SpawnMinLevel = spawnMinLevel;
            SpawnMaxLevel = spawnMaxLevel;
        }
    }

    /// <summary>
    /// One spawn rule, stored exactly as given. The constructor does not order or check any of the
    /// ranges (levels, group size), so keeping them consistent is up to the caller.
    /// </summary>
    public sealed class AtlasSpawn
    {
        public readonly string Id;
        public readonly string Creature;
        public readonly AtlasBiomeSet Biomes;
        public readonly int MinLevel;
        public readonly int MaxLevel;
        public readonly int GroupMin;
        public readonly int GroupMax;
        public readonly bool AtNight;
        public readonly bool AtDay;
        public readonly bool Enabled;
        public readonly string RequiredKey;
        public readonly string RequiredEvent;

        public AtlasSpawn(string id, string creature, AtlasBiomeSet biomes, int minLevel, int maxLevel,
            int groupMin, int groupMax, bool atNight, bool atDay, bool enabled, string requiredKey, string requiredEvent)
        {
            Id = id;
            Creature = creature;
            Biomes = biomes;
            MinLevel = minLevel;
            MaxLevel = maxLevel;
            GroupMin = groupMin;
            GroupMax = groupMax;
            AtNight = atNight;
            AtDay = atDay;
            Enabled = enabled;
            RequiredKey = requiredKey;
            RequiredEvent = requiredEvent;
        }
    }

    /// <summary>
    /// One named armour set. Catalog lookups match it by Name with an ordinal, case-sensitive
    /// comparison.
    /// </summary>
    public sealed class AtlasArmorSet
    {
        public readonly string Name;
        public readonly string Helmet;
        public readonly string Chest;
        public readonly string Legs;
        public readonly string Cape;
        public readonly int Tier;

        public AtlasArmorSet(string name, string helmet, string chest, string legs, string cape, int tier)
        {
            Name = name;
            Helmet = helmet;
            Chest = chest;
            Legs = legs;
            Cape = cape;
            Tier = tier;
        }
    }

    public sealed class AtlasBiomeInfo
    {
        public readonly AtlasBiome Biome;
        public readonly string Name;
        public readonly bool Freezing;
        public readonly bool Cold;
        public readonly bool Wet;

        public AtlasBiomeInfo(AtlasBiome biome, string name, bool freezing, bool cold, bool wet)
        {
            Biome = biome;
            Name = name;
            Freezing = freezing;
            Cold = cold;
            Wet = wet;
        }
    }

    /// <summary>
    /// All catalog rows, with items and creatures looked up by prefab.
    /// </summary>
    public sealed class AtlasCatalog
    {
        public readonly AtlasItem[] Weapons;
        public readonly AtlasItem[] Gear;
        public readonly AtlasItem[] MobItems;
        public readonly AtlasItem[] Consumables;
        public readonly AtlasCreature[] Creatures;
        public readonly AtlasSpawn[] Spawns;
        public readonly AtlasArmorSet[] ArmorSets;
        public readonly AtlasBiomeInfo[] Biomes;

        /// <summary>
        /// Both maps use ordinal comparison, so "Sword" and "sword" are separate keys.
        /// </summary>
        private readonly Dictionary<string, AtlasItem> items = new Dictionary<string, AtlasItem>(StringComparer.Ordinal);
        private readonly Dictionary<string, AtlasCreature> creatures = new Dictionary<string, AtlasCreature>(StringComparer.Ordinal);

        public AtlasCatalog(AtlasItem[] weapons, AtlasItem[] gear, AtlasItem[] mobItems, AtlasItem[] consumables,
            AtlasCreature[] creatureRows, AtlasSpawn[] spawns, AtlasArmorSet[] armorSets, AtlasBiomeInfo[] biomes)
        {
            Weapons = weapons;
            Gear = gear;
            MobItems = mobItems;
            Consumables = consumables;
            Creatures = creatureRows;
            Spawns = spawns;
            ArmorSets = armorSets;
            Biomes = biomes;

            // Merges the four item groups into a single map, in the order weapons, gear, mobItems,
            // consumables. Assigning through the indexer means a prefab that appears twice is
            // overwritten, so the later group wins. For example, a prefab listed in both weapons
            // and consumables resolves to its consumables row, while both arrays still hold their
            // own rows. Every array and row must be non-null, and every Prefab must be non-null,
            // or construction throws.
            foreach (AtlasItem[] group in new[] { weapons, gear, mobItems, consumables })
            {
                foreach (AtlasItem item in group)
                {
                    items[item.Prefab] = item;
                }
            }

            // Same rule as for items: the last row with a given Prefab is the one that Creature
            // returns.
            foreach (AtlasCreature creature in creatureRows)
            {
                creatures[creature.Prefab] = creature;
            }
        }

        public AtlasItem Item(string prefab)
        {
            AtlasItem item;
            // The null check comes first because Dictionary.TryGetValue throws on a null key. With
            // it, a null prefab simply returns null.
            return prefab != null && items.TryGetValue(prefab, out item) ? item : null;
        }

        public AtlasCreature Creature(string prefab)
        {
            AtlasCreature creature;
            return prefab != null && creatures.TryGetValue(prefab, out creature) ? creature : null;
        }

        /// <summary>
        /// A linear scan, so among sets with the same Name the first one wins, unlike the
        /// dictionaries where the last row wins. A null name matches a set whose Name is also null.
        /// </summary>
        public AtlasArmorSet ArmorSet(string name)
        {
            foreach (AtlasArmorSet set in ArmorSets)
            {
                if (string.Equals(set.Name, name, StringComparison.Ordinal))
                {
                    return set;
                }
            }

            return null;
        }
    }
}
