/*
 * Validates location, part and creature rows and indexes risk profiles for the locations flagged
 * as dungeons. The constructor caps each input with Bounded. It checks every key, name list and
 * number through Key, Names and Number, and rejects duplicate ids. It then passes each dungeon
 * location, its parts and the shared prefab-to-enemy lookup to a DungeonRiskProfile. Location ids
 * are collected first because part rows must reference one of them. The built profiles are exposed
 * as an id-sorted read-only list and through ordinal id lookup in TryGet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LivingCompanion.Core
{
    public sealed class DungeonRiskCatalog
    {
        public DungeonRiskCatalog(IEnumerable<DungeonRiskLocation> locations,
            IEnumerable<DungeonRiskPart> parts, IEnumerable<DungeonRiskEnemy> enemies)
        {
            DungeonRiskLocation[] locationRows = Bounded(locations, MaximumLocations);
            DungeonRiskPart[] partRows = Bounded(parts, MaximumParts);
            DungeonRiskEnemy[] enemyRows = Bounded(enemies, MaximumEnemies);
            // Ordinal set of location ids; parts are later checked against it, so a part may point
            // at any listed location, whether it is a dungeon or not.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (DungeonRiskLocation row in locationRows)
            {
                Key(row.Id); if (!names.Add(row.Id)) throw new ArgumentException("Duplicate location id.");
                Names(row.Biomes, 16); Names(row.RoomPool, MaximumRooms); Names(row.RequiredRooms, MaximumRooms);
                // MinimumRooms and MaximumRooms are nullable, and a missing value skips its check;
                // the ordering check runs only when both are present, so min 5 with max 3 throws
                // but max 3 alone passes.
                if ((row.MinimumRooms.HasValue && row.MinimumRooms < 0) ||
                    (row.MaximumRooms.HasValue && row.MinimumRooms.HasValue &&
                    row.MaximumRooms < row.MinimumRooms) || row.MinimumRequiredRooms < 0)
                    throw new ArgumentException("Invalid room bounds.");
            }
            var partNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (DungeonRiskPart row in partRows)
            {
                Key(row.Id); Key(row.Location); Key(row.Scope); Key(row.Kind);
                if (!partNames.Add(row.Id)) throw new ArgumentException("Duplicate part id.");
                if (!names.Contains(row.Location)) throw new ArgumentException("Unknown part location.");
                // Count may be 0 up to 1,000,000; an amount range may collapse to one value
                // (minimum equal to maximum) but may not be reversed.
                if (row.Count < 0 || row.Count > 1000000 || row.AmountMinimum < 0 ||
                    row.AmountMaximum < row.AmountMinimum) throw new ArgumentException("Invalid part amount bounds.");
                Number(row.Chance);
                // A null loot array is rejected here; an empty one passes and its loop does
                // nothing.
                if (row.LootEntries == null || row.LootEntries.Length > MaximumLootEntries)
                    throw new ArgumentException("Loot entry limit.");
                foreach (DungeonRiskDrop drop in row.LootEntries)
                {
                    if (drop == null) throw new ArgumentException("Null drop.");
                    Key(drop.Item); Number(drop.Weight);
                    if (drop.Minimum < 0 || drop.Maximum < drop.Minimum)
                        throw new ArgumentException("Invalid drop bounds.");
                }
            }
            var enemyCatalog = new Dictionary<string, DungeonRiskEnemy>(StringComparer.Ordinal);
            foreach (DungeonRiskEnemy enemy in enemyRows)
            {
                Key(enemy.Prefab); Number(enemy.Health); Number(enemy.MaximumBaseAttack);
                Names(enemy.AttackDamageTypes, 16);
                if (enemyCatalog.ContainsKey(enemy.Prefab)) throw new ArgumentException("Duplicate creature prefab.");
                enemyCatalog.Add(enemy.Prefab, enemy);
            }
            profiles = new Dictionary<string, DungeonRiskProfile>(StringComparer.Ordinal);
            // Only IsDungeon locations get profiles, added in ordinal id order; each receives just
            // the parts whose Location equals its id, and all share the same prefab-keyed
            // enemyCatalog.
            foreach (DungeonRiskLocation location in locationRows.Where(x => x.IsDungeon).OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                // The part filter lambda captures this local and reads value.Id whenever that
                // filter is enumerated.
                DungeonRiskLocation value = location;
                profiles.Add(value.Id, new DungeonRiskProfile(value,
                    partRows.Where(x => x.Location == value.Id), enemyCatalog));
            }
            Profiles = Array.AsReadOnly(profiles.Values.OrderBy(x => x.Id, StringComparer.Ordinal).ToArray());
        }

        public const int MaximumLocations = 512, MaximumParts = 8192, MaximumEnemies = 1024,
            MaximumRooms = 512, MaximumLootEntries = 1024;
        public IReadOnlyList<DungeonRiskProfile> Profiles { get; }
        private readonly Dictionary<string, DungeonRiskProfile> profiles;

        /// <summary>
        /// Returns false with a null profile for a null or unknown id; the null check keeps a null
        /// key away from Dictionary.TryGetValue, which would throw on it.
        /// </summary>
        public bool TryGet(string id, out DungeonRiskProfile profile)
        {
            profile = null;
            return id != null && profiles.TryGetValue(id, out profile);
        }

        /// <summary>
        /// Removes ordinal duplicates and sorts ordinally, so "b", "a", "b" becomes a read-only
        /// list of "a", "b".
        /// </summary>
        internal static IReadOnlyList<string> Snapshot(IEnumerable<string> values)
        {
            return Array.AsReadOnly(values.Distinct(StringComparer.Ordinal)
                .OrderBy(x => x, StringComparer.Ordinal).ToArray());
        }

        private static T[] Bounded<T>(IEnumerable<T> values, int maximum) where T : class
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            // Taking one more than the limit detects an oversized input without enumerating the
            // rest: with maximum 512, a sequence of 600 stops after 513 items and throws.
            T[] result = values.Take(maximum + 1).ToArray();
            if (result.Length > maximum || result.Any(x => x == null))
                throw new ArgumentException("Input limit/null row.");
            return result;
        }

        private static void Names(string[] names, int maximum)
        {
            if (names == null || names.Length > maximum) throw new ArgumentException("Name collection limit.");
            foreach (string name in names) Key(name);
        }

        private static void Key(string value)
        {
            // Rejects null, empty and whitespace-only keys, and any key longer than 2048
            // characters.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 2048) throw new ArgumentException("Invalid key.");
        }

        private static void Number(double value)
        {
            // Zero passes; only NaN, infinities and negatives throw.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                throw new ArgumentException("Invalid numeric value.");
        }
    }
}
