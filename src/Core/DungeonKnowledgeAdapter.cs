/*
 * Turns knowledge base rows about a named place or destructible into FindLocationSpec search
 * requests and DungeonLootSources lists. LocationsOf is the shared entry point: TryFindSpec,
 * NamesOf and TryLootSources all start from the location rows it gathers, and DisplayOf and
 * AddAlias shape the display name and alias list. TryDepositSpec takes a separate path through a
 * destructible, its spawn-on-destroy chain and its vegetation rows. The Try methods report failure
 * by returning false, and the two spec builders also set a reason string. Row, alias and name
 * lists are capped by count and length, so a request stays bounded.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;

    using Altarex.Valheim.LivingCompanion.Core.Knowledge;

    // Translates knowledge base rows into location search requests and loot source lists.
    public static class DungeonKnowledgeAdapter
    {
        /// <summary>
        /// Upper bound on the rows LocationsOf returns; the exact match, when present, counts
        /// toward it.
        /// </summary>
        public const int MaximumRows = 16;

        /// <summary>
        /// Puts the exact row for the subject first, then scans every location for one whose group,
        /// prefab name or id matches. Returns an empty list, never null, for a null knowledge base
        /// or an empty subject.
        /// </summary>
        public static List<KbLocation> LocationsOf(KnowledgeBase kb, string subject)
        {
            List<KbLocation> result = new List<KbLocation>();
            if (kb == null || string.IsNullOrEmpty(subject))
            {
                return result;
            }

            if (kb.TryGetLocation(subject, out KbLocation exact))
            {
                result.Add(exact);
            }
            foreach (KbLocation row in kb.Locations)
            {
                // With a group of 20 matching rows, only the first 16 collected are kept, the
                // exact row included.
                if (result.Count >= MaximumRows)
                {
                    break;
                }
                // Skips a row already in the list, such as the exact match added above.
                if (result.Contains(row))
                {
                    continue;
                }
                // Group and prefab name compare ordinally; the id test is left to
                // DungeonRules.NameMatches.
                if (string.Equals(row.Group, subject, StringComparison.Ordinal) ||
                    string.Equals(row.PrefabName, subject, StringComparison.Ordinal) ||
                    DungeonRules.NameMatches(subject, row.Id))
                {
                    result.Add(row);
                }
            }
            return result;
        }

        /// <summary>
        /// Fails with a reason when no row matches, or when the matched rows are neither dungeons
        /// nor carry an offering bowl part. Otherwise it merges all matched rows into one spec:
        /// biomes are ORed, the distance band runs from the lowest minimum to the highest maximum,
        /// and ids, prefab names and groups become aliases.
        /// </summary>
        public static bool TryFindSpec(
            KnowledgeBase kb, string subject, float baseX, float baseZ,
            out FindLocationSpec spec, out string reason)
        {
            spec = new FindLocationSpec();
            reason = "";
            List<KbLocation> rows = LocationsOf(kb, subject);
            if (rows.Count == 0)
            {
                reason = "no knowledge of " + subject;
                return false;
            }

            spec.Location = subject;
            spec.BaseX = baseX;
            spec.BaseZ = baseZ;
            spec.Display = DisplayOf(rows, subject);
            uint mask = 0;
            // lo starts high and hi at zero, so the first row with a positive maximum sets both;
            // rows with DistanceMax of zero or less leave the band alone.
            float lo = float.MaxValue;
            float hi = 0f;
            bool dungeon = false;
            bool bowl = false;
            foreach (KbLocation r in rows)
            {
                mask |= (uint)r.Biomes;
                if (r.DistanceMax > 0f)
                {
                    lo = Math.Min(lo, r.DistanceMin);
                    hi = Math.Max(hi, r.DistanceMax);
                }
                dungeon |= r.IsDungeon;
                foreach (KbLocationPart part in kb.PartsOf(r.Id))
                {
                    if (part.Kind == KbPartKind.OfferingBowl)
                    {
                        bowl = true;
                    }
                }
                // AddAlias drops empty, over-long and duplicate names and anything past eight, so
                // later rows may add nothing.
                AddAlias(spec, r.Id);
                AddAlias(spec, r.PrefabName);
                if (r.Group.Length > 0)
                {
                    AddAlias(spec, r.Group);
                }
            }
            // The subject itself is the search location, not one of its aliases.
            spec.Aliases.RemoveAll(a => string.Equals(a, subject, StringComparison.Ordinal));

            // The merged biome bits are masked to a fixed set before use.
            spec.BiomeMask = mask & 895u;
            // Without any positive maximum the band is 0..0. Otherwise the minimum is floored and
            // clamped at zero, and the maximum is ceiled: rows 250.5–900 and 100.2–1200.3 give 100
            // and 1201.
            spec.MinCenterDistance = hi > 0f ? (int)Math.Max(0, Math.Floor(lo)) : 0;
            spec.MaxCenterDistance = hi > 0f ? (int)Math.Ceiling(hi) : 0;
            // A dungeon row wins over a bowl. Bowl-only places are searched as Danger under the
            // single alias BossAltar, which replaces the names collected above.
            if (dungeon)
            {
                spec.PlaceKind = Places.ObservedPlaceKind.DungeonEntrance;
            }
            else if (bowl)
            {
                spec.PlaceKind = Places.ObservedPlaceKind.Danger;
                spec.Aliases.Clear();
                spec.Aliases.Add("BossAltar");
            }
            else
            {
                // Rows that are neither dungeons nor bowl sites give no place kind the search can
                // use.
                reason = "the observation layer cannot recognise " + subject;
                return false;
            }
            return true;
        }

        // A deposit is classified by the drop table of the destructible and of up to two
        // objects it spawns when destroyed.
        public static bool TryDepositSpec(
            KnowledgeBase kb, string subject, float baseX, float baseZ,
            out FindLocationSpec spec, out string reason)
        {
            spec = new FindLocationSpec();
            reason = "";
            // Fails for a null knowledge base, an empty subject, or a subject not known as a
            // destructible.
            if (kb == null || string.IsNullOrEmpty(subject) ||
                !kb.TryGetDestructible(subject, out KbDestructible destructible) || destructible == null)
            {
                reason = "no knowledge of " + subject;
                return false;
            }

            List<string> drops = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            KbDestructible cursor = destructible;
            // seen.Add returns false for an id already visited, so a chain that loops back ends
            // even before the depth cap.
            for (int depth = 0; depth < 3 && cursor != null && seen.Add(cursor.Id); depth++)
            {
                foreach (KbDropEntry entry in cursor.Drops.Entries)
                {
                    // Item names are merged in first-seen order, without duplicates.
                    if (!string.IsNullOrEmpty(entry.Item) && !drops.Contains(entry.Item))
                    {
                        drops.Add(entry.Item);
                    }
                }
                // TryGetDestructible overwrites cursor with the next link, and the loop ends when
                // that lookup fails.
                if (string.IsNullOrEmpty(cursor.SpawnWhenDestroyed) ||
                    !kb.TryGetDestructible(cursor.SpawnWhenDestroyed, out cursor))
                {
                    break;
                }
            }
            // ObservedPlaceRules picks the place kind and a representative item from the merged
            // drops; a kind it rejects as invalid also fails the request.
            if (!Places.ObservedPlaceRules.TryClassifyDropTable(drops, out Places.ObservedPlaceKind kind, out string itemId) ||
                !Places.ObservedPlaceRules.ValidKind(kind))
            {
                reason = "the observation layer cannot recognise " + subject;
                return false;
            }

            spec.Location = subject;
            spec.BaseX = baseX;
            spec.BaseZ = baseZ;
            spec.PlaceKind = kind;
            // Uses the item's English name when the knowledge base has a nonempty one, else the
            // raw item id.
            spec.Display = kb.TryGetItem(itemId, out KbItem item) && item != null && item.English.Length > 0
                ? item.English
                : itemId;
            AddAlias(spec, itemId);
            uint mask = 0;
            float lo = float.MaxValue;
            float hi = 0f;
            // Biomes and distance band come from the vegetation rows for this subject and are
            // merged as in TryFindSpec; with no such rows the mask and band stay 0.
            foreach (KbVegetation vegetation in kb.VegetationOf(subject))
            {
                mask |= (uint)vegetation.Biomes;
                if (vegetation.DistanceMax > 0f)
                {
                    lo = Math.Min(lo, vegetation.DistanceMin);
                    hi = Math.Max(hi, vegetation.DistanceMax);
                }
            }
            spec.BiomeMask = mask & 895u;
            spec.MinCenterDistance = hi > 0f ? (int)Math.Max(0, Math.Floor(lo)) : 0;
            spec.MaxCenterDistance = hi > 0f ? (int)Math.Ceiling(hi) : 0;
            return true;
        }

        /// <summary>
        /// Prefers the row whose id equals the subject, using its name or else its id. Otherwise it
        /// takes the first row's name, or the subject if that is blank, and with several rows
        /// strips trailing spaces and digits, so "Crypt 3" becomes "Crypt". Callers check that rows
        /// is not empty before calling, since rows[0] needs at least one entry.
        /// </summary>
        private static string DisplayOf(List<KbLocation> rows, string subject)
        {
            foreach (KbLocation r in rows)
            {
                if (string.Equals(r.Id, subject, StringComparison.Ordinal))
                {
                    return r.Name.Length > 0 ? r.Name : r.Id;
                }
            }
            string first = rows[0].Name.Length > 0 ? rows[0].Name : subject;
            // A numbered run displays as its group's name rather than an instance number.
            if (rows.Count <= 1)
            {
                return first;
            }
            return first.TrimEnd(' ', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        }

        /// <summary>
        /// Appends a nonempty alias of at most 96 characters, unless eight are already held or an
        /// ordinal-equal one exists.
        /// </summary>
        private static void AddAlias(FindLocationSpec spec, string alias)
        {
            if (string.IsNullOrEmpty(alias) || alias.Length > 96 ||
                spec.Aliases.Count >= 8)
            {
                return;
            }
            foreach (string existing in spec.Aliases)
            {
                if (string.Equals(existing, alias, StringComparison.Ordinal))
                {
                    return;
                }
            }
            spec.Aliases.Add(alias);
        }

        // Every other name this adapter would have matched for the subject.
        public static List<string> NamesOf(KnowledgeBase kb, string subject)
        {
            // Gathers the ids and prefab names of the matched rows, leaving out the subject itself
            // and group names. Each name is at most 96 characters and appears once, with at most
            // 24 in total.
            List<string> names = new List<string>();
            foreach (KbLocation row in LocationsOf(kb, subject))
            {
                foreach (string n in new[] { row.Id, row.PrefabName })
                {
                    if (n.Length > 0 && n.Length <= 96 &&
                        !string.Equals(n, subject, StringComparison.Ordinal) &&
                        !names.Contains(n) && names.Count < 24)
                    {
                        names.Add(n);
                    }
                }
            }
            return names;
        }

        // Containers and loot spawners, pickables, and creature spawners that can yield the item.
        public static bool TryLootSources(
            KnowledgeBase kb, string subject, string item, out DungeonLootSources sources, out string display)
        {
            // Returns false only for a null knowledge base, an empty item, or no matching rows,
            // and display keeps the subject in those cases. Otherwise it walks every part of every
            // matched location and sorts matches by part kind into three lists.
            sources = new DungeonLootSources();
            display = subject;
            if (kb == null || string.IsNullOrEmpty(item))
            {
                return false;
            }
            List<KbLocation> rows = LocationsOf(kb, subject);
            if (rows.Count == 0)
            {
                return false;
            }
            display = DisplayOf(rows, subject);
            foreach (KbLocation row in rows)
            {
                foreach (KbLocationPart part in kb.PartsOf(row.Id))
                {
                    // A part is listed under its Ref when present, otherwise under its Name.
                    string instance = part.Ref.Length > 0 ? part.Ref : part.Name;
                    switch (part.Kind)
                    {
                        case KbPartKind.Container:
                        case KbPartKind.LootSpawner:
                            // A container counts if the item is in its own loot, in any loot table
                            // registered for its prefab, or in its item list.
                            if (part.Loot.Contains(item) || HoldsViaLootTable(kb, part.Ref, item) || ListHas(part.Items, item))
                            {
                                Add(sources.Containers, instance);
                            }
                            break;
                        case KbPartKind.Pickable:
                        case KbPartKind.PickableItem:
                        {
                            // The primary test checks the part's item list and the pickable found
                            // by Ref.
                            if (ListHas(part.Items, item) || (kb.TryGetPickable(part.Ref, out KbPickable pickable) && Yields(pickable, item)))
                            {
                                Add(sources.Pickables, instance);
                            }
                            else if (string.Equals(part.Ref, item, StringComparison.Ordinal) ||
                                     (part.Name.Length > 0 && kb.TryGetPickable(part.Name, out KbPickable legacy) && Yields(legacy, item)))
                            {
                                Add(sources.Pickables, instance);
                                if (part.Name.Length > 0)
                                {
                                    Add(sources.Pickables, part.Name);
                                }
                            }
                            break;
                        }
                        case KbPartKind.CreatureSpawner:
                        case KbPartKind.SpawnArea:
                            // Spawners list each creature whose drops include the item, taken from
                            // the Ref and from each generated entry.
                            AddDroppers(kb, part.Ref, item, sources.Creatures);
                            foreach (string generated in part.Items)
                            {
                                AddDroppers(kb, generated, item, sources.Creatures);
                            }
                            break;
                    }
                }
            }
            // When no list received an entry, AnyContainer is set and the method still returns
            // true.
            sources.AnyContainer = sources.Containers.Count == 0 && sources.Pickables.Count == 0 && sources.Creatures.Count == 0;
            return true;
        }

        /// <summary>
        /// True if any loot table registered under the prefab holds the item; an empty prefab name
        /// matches nothing.
        /// </summary>
        private static bool HoldsViaLootTable(KnowledgeBase kb, string prefab, string item)
        {
            if (prefab.Length == 0)
            {
                return false;
            }
            foreach (KbLoot loot in kb.LootOfPrefab(prefab))
            {
                if (loot.Table.Contains(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ordinal match against each drop the pickable yields.
        /// </summary>
        private static bool Yields(KbPickable pickable, string item)
        {
            foreach (KbDrop drop in pickable.Yields)
            {
                if (string.Equals(drop.Item, item, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ListHas(IReadOnlyList<string> list, string item)
        {
            foreach (string value in list)
            {
                if (string.Equals(value, item, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the creature's id once if any of its drops is the item; an empty or unknown
        /// creature name adds nothing.
        /// </summary>
        private static void AddDroppers(KnowledgeBase kb, string creature, string item, List<string> output)
        {
            if (creature.Length == 0 || !kb.TryGetCreature(creature, out KbCreature spec))
            {
                return;
            }
            foreach (KbDrop drop in spec.Drops)
            {
                if (string.Equals(drop.Item, item, StringComparison.Ordinal))
                {
                    Add(output, spec.Id);
                    return;
                }
            }
        }

        /// <summary>
        /// Shared bounded append with ordinal de-duplication: empty values, values over 96
        /// characters, and anything past 24 entries are dropped.
        /// </summary>
        private static void Add(List<string> list, string value)
        {
            if (value.Length == 0 || value.Length > 96 || list.Count >= 24)
            {
                return;
            }
            foreach (string existing in list)
            {
                if (string.Equals(existing, value, StringComparison.Ordinal))
                {
                    return;
                }
            }
            list.Add(value);
        }
    }
}
