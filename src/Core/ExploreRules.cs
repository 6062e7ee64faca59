using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The pure rules behind asking the companion to go and explore, and the
    /// definition of "has it explored this" behind the question and its answer.
    /// </summary>
    /// <remarks>
    /// Two things are decided here rather than in the plugin, because a confident
    /// "explored" answer and an expedition that ends have to agree: the biome masks
    /// an exploration order may name, and the set of biomes that count as explored.
    /// If those two disagreed, the companion would answer from one set and then go
    /// out with another.
    /// </remarks>
    public static class ExploreRules
    {
        // Every single biome flag a name may stand for.
        const uint NamedBiomes = 895u;

        // The biomes that count towards exploration.
        const uint ExplorableBiomes = 639u;

        /// <summary>
        /// The single biome flag a name stands for.
        /// </summary>
        /// <remarks>
        /// Only a name that parses to exactly one biome is accepted: a combined mask
        /// has no single name to write, and a value spelled with digits is refused.
        /// </remarks>
        public static bool TryBiomeMask(string id, out uint mask)
        {
            mask = 0;
            string current = id ?? "";
            // A leading letter is required because Enum.TryParse also accepts numerals such as
            // «4».
            if (current.Length == 0 || !char.IsLetter(current[0]))
            {
                return false;
            }
            // Case is ignored here. A comma list such as «A, B» parses to a combined value, which
            // the bit test below refuses.
            if (!Enum.TryParse<KbBiome>(current, ignoreCase: true, out KbBiome value))
            {
                return false;
            }
            uint single = (uint)value;
            // Exactly one bit must be set, because x & (x - 1) clears the lowest set bit: 4 & 3 =
            // 0 passes, while 6 & 5 = 4 fails. That bit must also lie inside NamedBiomes.
            if (single == 0 || (single & (single - 1)) != 0
                || (single & NamedBiomes) != single)
            {
                return false;
            }
            mask = single;
            return true;
        }

        /// <summary>The single biome a value names, in English, or nothing for a combined or invalid value.</summary>
        public static string BiomeName(uint flag)
        {
            // This is the same test as TryBiomeMask, so any name returned here parses back through
            // it.
            if (flag == 0 || (flag & (flag - 1)) != 0
                || (flag & NamedBiomes) != flag)
            {
                return "";
            }
            return ((KbBiome)flag).ToString();
        }

        /// <summary>
        /// The biomes that remain to be explored: all explorable ones, minus what is known.
        /// </summary>
        /// <remarks>
        /// Unknown ids are left out of the subtraction rather than widening the
        /// remainder, so a stale spelling cannot gain new biomes to look for.
        /// </remarks>
        public static uint UnexploredMask(ICollection<string> explored)
        {
            // The count starts from all of ExplorableBiomes, so a null or empty collection leaves
            // every one of them.
            uint remaining = ExplorableBiomes;
            if (explored == null)
            {
                return remaining;
            }
            foreach (string id in explored)
            {
                if (TryBiomeMask(id, out uint mask))
                {
                    // Clearing a bit that is already clear changes nothing, so duplicates and
                    // biomes outside ExplorableBiomes are harmless.
                    remaining &= ~mask;
                }
            }
            return remaining;
        }

        /// <summary>
        /// The biomes the companion has actually been in, without inventing any.
        /// </summary>
        /// <param name="book">Observed places; only NPC knowledge is counted.</param>
        /// <param name="biomeAt">World position to biome mask, the game's terrain query; null skips stamps.</param>
        /// <param name="currentBiome">Where the companion stands this minute, counted directly.</param>
        /// <param name="board">The campaign board; only its location entries count.</param>
        /// <param name="into">The set to extend in place.</param>
        /// <param name="maximumPlaces">A ceiling on the stamps read from the book.</param>
        public static void CollectExplored(ObservedPlaceBook book, Func<float, float, uint> biomeAt,
            string currentBiome, CampaignBlackboard board, ISet<string> into, int maximumPlaces = 256)
        {
            if (into == null)
            {
                throw new ArgumentNullException(nameof(into));
            }
            // The name is added as spelled, since the parse ignores case.
            if (TryBiomeMask(currentBiome, out uint _))
            {
                into.Add(currentBiome);
            }
            if (book != null && biomeAt != null)
            {
                int seen = 0;
                foreach (ObservedPlace place in book.Places)
                {
                    // The ceiling counts every place read, including those skipped below, and 0
                    // reads none.
                    if (seen++ >= maximumPlaces)
                    {
                        break;
                    }
                    // Only places the companion observed itself, and none it knows are gone.
                    if (place.Source != ObservedPlaceSource.ObservedByNpc
                        || place.Condition == ObservedPlaceCondition.Gone)
                    {
                        continue;
                    }
                    // A position whose terrain query gives no single named biome adds nothing.
                    string name = BiomeName(biomeAt(place.X, place.Z));
                    if (name.Length > 0)
                    {
                        into.Add(name);
                    }
                }
            }
            if (board == null)
            {
                return;
            }
            foreach (CampaignBlackboard.Entry entry in board.Entries)
            {
                // Only a discovered location on the board counts.
                if (entry.Key.StartsWith("loc.", StringComparison.Ordinal))
                {
                    // Walk the biome names and compare what each one would write, rather than
                    // reversing the written form.
                    foreach (string name in Enum.GetNames(typeof(KbBiome)))
                    {
                        // Only names that stand for one named biome are tried, so zero or combined
                        // members never yield a location key.
                        if (!TryBiomeMask(name, out _))
                        {
                            continue;
                        }
                        // A board key counts only if it equals exactly what
                        // CampaignBoardKeys.Location writes for that name.
                        if (!string.Equals(CampaignBoardKeys.Location(name), entry.Key,
                            StringComparison.Ordinal))
                        {
                            continue;
                        }
                        into.Add(name);
                    }
                }
            }
        }
    }
}
