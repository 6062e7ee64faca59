/*
 * Builds a per-item index of where each item can be obtained, then answers planning and
 * tool-gating queries from it. Build takes scanned source facts, an optional item catalog and an
 * optional knowledge provider. It filters and deduplicates the facts, expands each one into rows
 * through RowsOf, which follows log chains with CollectLogs, and merges knowledge rows with
 * MergeKnowledge. It then sorts each item's rows with CompareRows. The queries build on each
 * other: ExecutableSourcesFor filters the stored rows, Plan picks a route from them, and Gate and
 * Requirements check that route and its alternatives against the held tools.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class NativeResourceIndex
    {
        /// <summary>
        /// Cap on distinct (kind, prefab) facts kept by Build; once it is reached, no further facts
        /// are read and the index is marked truncated.
        /// </summary>
        public const int MaximumSources = 16384;
        /// <summary>
        /// Cap on the total number of rows across all buckets; Build and MergeKnowledge share one
        /// running count through a ref parameter.
        /// </summary>
        public const int MaximumRows = 65536;
        /// <summary>
        /// Limits the entries read from one drop table and the knowledge rows read for one item;
        /// TableValid also treats a table with more entries than this as unconfirmed.
        /// </summary>
        public const int MaximumDropEntries = 128;
        /// <summary>
        /// Depth bound for CollectLogs, so a chain of sub-logs adds at most four log tables, even
        /// if logs point back at each other.
        /// </summary>
        public const int MaximumLogDepth = 4;
        /// <summary>
        /// Longest name ValidName accepts, applied to prefabs, item names and knowledge sources
        /// alike.
        /// </summary>
        public const int MaximumNameLength = 64;

        /// <summary>
        /// An index with no rows, zero sources and the truncated flag cleared.
        /// </summary>
        public static readonly NativeResourceIndex Empty = new NativeResourceIndex(
            new Dictionary<string, List<NativeResourceSource>>(StringComparer.Ordinal),
            0,
            false);

        /// <summary>
        /// RowsOf sets this text as a row's reason when a shell-gated source drops an item that has
        /// no legacy route.
        /// </summary>
        public static string ShellGatedWhy => CoreText.Text(NativeResourceTexts.ShellGated);

        /// <summary>
        /// MergeKnowledge compares a row's Why with this text by string equality to decide which
        /// pickable rows to lift, so the text stored on the row must equal the text read here.
        /// </summary>
        public static string NeverPlacedWhy => CoreText.Text(NativeResourceTexts.NeverPlaced);

        /// <summary>
        /// Keyed by item name with ordinal comparison; Build sorts each list with CompareRows
        /// before the index is constructed, and SourcesFor hands out these lists directly.
        /// </summary>
        private readonly Dictionary<string, List<NativeResourceSource>> byItem;

        private NativeResourceIndex(
            Dictionary<string, List<NativeResourceSource>> rows,
            int sources,
            bool truncated)
        {
            byItem = rows;
            SourceCount = sources;
            Truncated = truncated;
        }

        /// <summary>
        /// Number of distinct (kind, prefab) facts kept, not the number of rows.
        /// </summary>
        public int SourceCount { get; }

        /// <summary>
        /// True when the source cap was hit, or when the row cap was hit during the live-row pass
        /// in Build.
        /// </summary>
        public bool Truncated { get; }

        /// <summary>
        /// Ordinal-sorted item names. Deterministic regardless of the
        /// dictionary's internal bucket order, so every consumer sees one
        /// stable order.
        /// </summary>
        public IEnumerable<string> Items => byItem.Keys.OrderBy(k => k, StringComparer.Ordinal);

        public int ItemCount => byItem.Count;

        /// <summary>
        /// A null sources or items sequence counts as no input, but the two behave differently:
        /// null items turns the catalog filter off, while an empty items sequence leaves an empty
        /// catalog that rejects every row. Knowledge is merged after the live rows, so it can only
        /// fill gaps around them or annotate them.
        /// </summary>
        public static NativeResourceIndex Build(
            IEnumerable<NativeSourceFact> sources,
            IEnumerable<NativeItemFact> items,
            INativeResourceKnowledge knowledge = null)
        {
            var rows = new Dictionary<string, List<NativeResourceSource>>(StringComparer.Ordinal);
            // A null catalog means no filtering by catalog at all.
            Dictionary<string, NativeItemFact> catalog = items == null
                ? null
                : new Dictionary<string, NativeItemFact>(StringComparer.Ordinal);
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item != null && ValidName(item.Prefab))
                    {
                        // When a prefab is repeated, the later item fact replaces the earlier one.
                        catalog[item.Prefab] = item;
                    }
                }
            }

            var kept = new Dictionary<string, NativeSourceFact>(StringComparer.Ordinal);
            bool truncated = false;
            if (sources != null)
            {
                foreach (var fact in sources)
                {
                    // Null facts, invalid prefab names and undefined kind values are dropped
                    // before they can count toward the source cap.
                    if (fact == null || !ValidName(fact.Prefab) ||
                        !Enum.IsDefined(typeof(NativeSourceKind), fact.Kind))
                    {
                        continue;
                    }

                    // The key joins kind and prefab, so one prefab can be kept once per kind; for
                    // example "Tree|A" and "TreeLog|A" are both kept.
                    string key = fact.Kind + "|" + fact.Prefab;
                    // The cap is checked before the duplicate test, so hitting it ends the loop
                    // even when the current fact would have been a duplicate.
                    if (kept.Count >= MaximumSources)
                    {
                        truncated = true;
                        break;
                    }

                    // The first fact for a key wins; later duplicates are ignored, which is the
                    // opposite of how the catalog handles repeats.
                    if (!kept.ContainsKey(key))
                    {
                        kept[key] = fact;
                    }
                }
            }

            // Log prefabs by name, so a tree or a log can walk to the logs
            // it spawns.
            var logs = new Dictionary<string, NativeSourceFact>(StringComparer.Ordinal);
            // The kind is part of the key in kept, so each TreeLog prefab appears here once.
            foreach (var fact in kept.Values)
            {
                if (fact.Kind == NativeSourceKind.TreeLog)
                {
                    logs[fact.Prefab] = fact;
                }
            }

            int rowCount = 0;
            // Facts are visited in ordinal prefab order and then by kind, so which rows survive
            // deduplication and the row cap does not depend on dictionary order.
            foreach (var fact in kept.Values
                         .OrderBy(f => f.Prefab, StringComparer.Ordinal)
                         .ThenBy(f => f.Kind))
            {
                foreach (var row in RowsOf(fact, logs))
                {
                    if (!ValidName(row.Item))
                    {
                        continue;
                    }

                    // With a catalog present, rows for items it does not list, or lists as quest
                    // items, are dropped.
                    if (catalog != null &&
                        (!catalog.TryGetValue(row.Item, out NativeItemFact catalogItem) ||
                         catalogItem.Quest))
                    {
                        continue;
                    }

                    // Hitting the cap leaves only this fact's remaining rows; the outer loop
                    // continues, and every later row hits the same check.
                    if (rowCount >= MaximumRows)
                    {
                        truncated = true;
                        break;
                    }

                    if (!rows.TryGetValue(row.Item, out List<NativeResourceSource> bucket))
                    {
                        rows[row.Item] = bucket = new List<NativeResourceSource>();
                    }

                    // A row counts as a duplicate when Source, Kind and Chain all match an
                    // existing row; the first one in the sorted visiting order is kept.
                    if (bucket.Any(r => r.Source == row.Source &&
                                        r.Kind == row.Kind &&
                                        r.Chain == row.Chain))
                    {
                        continue;
                    }

                    bucket.Add(row);
                    rowCount++;
                }
            }

            if (knowledge != null)
            {
                MergeKnowledge(rows, knowledge, catalog, ref rowCount);
            }

            // Sorting runs after the knowledge merge, so knowledge rows are placed in the same
            // order as live rows.
            foreach (var bucket in rows.Values)
            {
                bucket.Sort(CompareRows);
            }

            return new NativeResourceIndex(rows, kept.Count, truncated);
        }

        private static bool ValidName(string name)
        {
            // Rejects null and empty names, names longer than 64 characters, and any name
            // containing '(' or a space.
            return name != null &&
                   name.Length > 0 &&
                   name.Length <= MaximumNameLength &&
                   name.IndexOf('(') < 0 &&
                   name.IndexOf(' ') < 0;
        }

        /// <summary>
        /// One row per (item, source). An unsure row travels too, with its
        /// reason, so a missing source can be told apart from one that
        /// cannot be worked.
        /// </summary>
        private static IEnumerable<NativeResourceSource> RowsOf(
            NativeSourceFact fact,
            Dictionary<string, NativeSourceFact> logs)
        {
            // A pickable yields at most one row and stops here. The four tree and destructible
            // kinds go on to the drop-table handling below, and any other kind yields nothing.
            switch (fact.Kind)
            {
                case NativeSourceKind.Pickable:
                {
                    // A pickable with no valid picked item yields no row.
                    if (!ValidName(fact.PickItem))
                    {
                        yield break;
                    }

                    if (fact.Amount <= 0)
                    {
                        // Empty right now; the scan re-reads the live count
                        // each run.
                        yield break;
                    }

                    // Only the first reason applies, checked in this order: extra drops, then
                    // aggravation, then never placed. Any reason makes the row non-executable.
                    string pickWhy = fact.HasExtraDrops
                        ? CoreText.Text(NativeResourceTexts.ExtraDrops)
                        : fact.AggravateRange > 0f
                            ? CoreText.Text(NativeResourceTexts.Aggravates)
                            : fact.NeverPlaced
                                ? NeverPlacedWhy
                                : "";

                    // MinAmountScaled is used when it is positive and is clamped into 1..Amount.
                    // For example, with Amount 3 and MinAmountScaled 5 the result is 3; with
                    // MinAmountScaled 1 it is 1, and the expected yield becomes (1 + 3) / 2 = 2.
                    int pickMin = Math.Max(1, Math.Min(fact.MinAmountScaled > 0
                        ? fact.MinAmountScaled
                        : fact.Amount, fact.Amount));
                    yield return new NativeResourceSource
                    {
                        Item = fact.PickItem,
                        Source = fact.Prefab,
                        Kind = NativeSourceKind.Pickable,
                        Mode = NativeHarvestMode.Pick,
                        Skill = NativeToolSkill.None,
                        MinTier = 0,
                        YieldMin = pickMin,
                        YieldMax = fact.Amount,
                        ExpectedYield = (pickMin + (float)fact.Amount) / 2f,
                        Danger = fact.AggravateRange > 0f
                            ? NativeDanger.Aggravates
                            : NativeDanger.None,
                        Executable = pickWhy.Length == 0,
                        Why = pickWhy
                    };
                    yield break;
                }

                case NativeSourceKind.Tree:
                case NativeSourceKind.TreeLog:
                case NativeSourceKind.TreeStump:
                case NativeSourceKind.Destructible:
                    break;

                default:
                    yield break;
            }

            // SkillFor decides the tool skill for the whole source; hanging-sack drops can later
            // override it to axes for each row.
            var skill = NativeToolGate.SkillFor(
                fact.Kind,
                fact.DestructibleType,
                fact.Chop,
                fact.Pickaxe);

            // A destructible whose DestructibleType is exactly "Tree" (ordinal comparison) is
            // treated as a tree, whatever its tool skill.
            bool isTree = fact.Kind == NativeSourceKind.Destructible &&
                          string.Equals(fact.DestructibleType, "Tree", StringComparison.Ordinal);
            // A mineral deposit must be a non-tree destructible that needs a pickaxe and passes
            // the deposit rule.
            bool mineral = fact.Kind == NativeSourceKind.Destructible &&
                           !isTree &&
                           skill == NativeToolSkill.Pickaxes &&
                           NativeDepositRules.IsMineralDeposit(fact.Pickaxe, fact.Chop, fact.WeaponDamageHurts);
            // Non-destructible kinds are always supported; a destructible is supported only as a
            // tree or a mineral deposit.
            bool sourceKindSupported = fact.Kind != NativeSourceKind.Destructible ||
                                       isTree ||
                                       mineral;
            // A non-tree, non-mineral destructible that chopping hurts is a candidate hanging
            // sack; HangingSackRules then admits or rejects each drop individually.
            bool sackShape = fact.Kind == NativeSourceKind.Destructible &&
                             !isTree &&
                             !mineral &&
                             NativeToolGate.Hurts(fact.Chop) &&
                             !NativeDepositRules.IsMineralDeposit(fact.Pickaxe, fact.Chop, fact.WeaponDamageHurts);
            // Any skill other than axes maps to ToolHit, including None; the row builder below
            // replaces the mode with None when no skill is known.
            var mode = skill == NativeToolSkill.Axes
                ? NativeHarvestMode.Fell
                : NativeHarvestMode.ToolHit;

            // The drop tables this node can roll: its own table, plus for a
            // tree or log every log prefab it leads to.
            var tables = new List<(NativeDropTableFact Table, string Chain)>();
            // The node's own table is recorded with a chain equal to its prefab; the row builder
            // turns that into an empty Chain.
            if (fact.Drops != null)
            {
                tables.Add((fact.Drops, fact.Prefab));
            }

            // A tree follows its log prefab, and a log follows its sub-log. Stumps and
            // destructibles roll only their own table.
            if (fact.Kind == NativeSourceKind.Tree)
            {
                CollectLogs(fact.LogPrefab, fact.Prefab, logs, tables, 0);
            }
            else if (fact.Kind == NativeSourceKind.TreeLog)
            {
                CollectLogs(fact.SubLogPrefab, fact.Prefab, logs, tables, 0);
            }

            foreach (var entry in tables)
            {
                var table = entry.Table;
                // An unconfirmed table still yields rows, but each one carries a reason and an
                // expected yield of zero.
                bool tableConfirmed = TableValid(table);
                // A confirmed table with one entry, flagged ConfirmedSingletonZero and accepted by
                // the ore rule, makes that entry certain: its probability is 1, even if its weight
                // is zero.
                bool singletonZeroChance = tableConfirmed &&
                                           table.ConfirmedSingletonZero &&
                                           table.Entries.Count == 1 &&
                                           table.Entries[0] != null &&
                                           ResourceOreDropRules.AllowsSingletonZero(
                                               1,
                                               table.Entries[0].Weight,
                                               table.Entries[0].StackMin,
                                               table.Entries[0].StackMax,
                                               table.DropMin,
                                               table.DropMax,
                                               table.DropChance);
                // Only positive weights with a stack count toward the total;
                // a confirmed singleton zero-weight entry is the one exception.
                float sum = 0f;
                // Stays at zero for an unconfirmed table, so no drop from that table can pass the
                // weight test below.
                if (tableConfirmed)
                {
                    foreach (var e in table.Entries)
                    {
                        if (e != null && e.Weight > 0f && e.StackMax > 0)
                        {
                            sum += e.Weight;
                        }
                    }
                }

                // A null Entries list already makes tableConfirmed false; skipping here also keeps
                // Take from running on null.
                if (table.Entries == null)
                {
                    continue;
                }

                // A table with more than 128 entries is unconfirmed, so the rows taken from its
                // first 128 entries all carry a reason.
                foreach (var drop in table.Entries.Take(MaximumDropEntries))
                {
                    if (drop == null || !ValidName(drop.Item))
                    {
                        continue;
                    }

                    // A drop is confirmed when its table is confirmed and either it has positive
                    // weight and stack with a positive total, or the singleton-zero case applies.
                    bool confirmed = tableConfirmed &&
                                     ((drop.Weight > 0f &&
                                       drop.StackMax > 0 &&
                                       sum > 0f) ||
                                      singletonZeroChance);
                    // A hanging-sack ore is worked with an axe by tool hits instead of the
                    // source's own skill or mode.
                    bool hangingOre = sackShape &&
                                      HangingSackRules.Admits(
                                          drop.Item,
                                          fact.Chop,
                                          fact.Pickaxe,
                                          fact.WeaponDamageHurts);
                    var rowSkill = hangingOre
                        ? NativeToolSkill.Axes
                        : skill;
                    // The reasons are checked in order: no damaging tool, then unsupported kind,
                    // then unconfirmed table, then a shell gate that the item's legacy route does
                    // not open. The first that applies wins, and an empty string means none
                    // applied.
                    bool skillKnown = rowSkill != NativeToolSkill.None;
                    // Only a tree, a mineral deposit with an admitted output,
                    // or an admitted hanging sack ore is a supported source.
                    string why = !skillKnown
                        ? CoreText.Text(NativeResourceTexts.NoToolDamages)
                        : ((!sourceKindSupported ||
                            (mineral &&
                             !NativeDepositRules.AdmitsOutput(drop.Item))) &&
                            !hangingOre
                            ? CoreText.Text(NativeResourceTexts.UnsupportedKind)
                            : !confirmed
                                ? CoreText.Text(NativeResourceTexts.TableUnconfirmed)
                                : fact.ShellGated &&
                                  !NativeLegacyRoutes.TryRoute(
                                      drop.Item,
                                      out _,
                                      out _)
                                    ? ShellGatedWhy
                                    : "");

                    // For weights 2, 1 and 1, the total is 4, so the first line's probability is 2
                    // / 4 = 0.5.
                    float probability = singletonZeroChance
                        ? 1f
                        : confirmed
                            ? drop.Weight / sum
                            : 0f;
                    // Drop counts below one are lifted to one, so DropMin 1 and DropMax 3 give
                    // expectedRolls = (1 + 3) / 2 = 2.
                    int maxDropCount = Math.Max(1, table.DropMax);
                    int dropMin = Math.Max(1, table.DropMin);
                    float expectedRolls = (dropMin + Math.Max(dropMin, maxDropCount)) / 2f;
                    // The stack is averaged with both ends at least StackMin and at least one;
                    // StackMin 2 and StackMax 4 give 3.
                    float averageStack = (Math.Max(1, drop.StackMin) + Math.Max(Math.Max(1, drop.StackMin), drop.StackMax)) / 2f;
                    // DropChance is clamped to 0..1. With chance 0.5, two rolls, probability 0.5
                    // and an average stack of 3, the yield is 0.5 * min(1, 1) * 3 = 1.5.
                    float expected = confirmed
                        ? Math.Max(0f, Math.Min(1f, table.DropChance)) *
                          // OneOfEach gives each line once; otherwise the
                          // expected rolls times the line's chance, capped at one.
                          (table.OneOfEach
                              ? 1f
                              : Math.Min(1f, expectedRolls * probability)) *
                          averageStack
                        : 0f;
                    // YieldMax multiplies the largest stack by DropMax, so StackMax 4 with DropMax
                    // 3 gives 12. A minimum tool tier outside 0..16 turns an otherwise clean row
                    // into a non-executable row with the bad-tier reason.
                    yield return new NativeResourceSource
                    {
                        Item = drop.Item,
                        Source = fact.Prefab,
                        Chain = entry.Chain == fact.Prefab ? "" : entry.Chain,
                        Kind = fact.Kind,
                        Mode = skillKnown
                            ? (hangingOre ? NativeHarvestMode.ToolHit : mode)
                            : NativeHarvestMode.None,
                        Skill = rowSkill,
                        MinTier = fact.MinToolTier,
                        YieldMin = Math.Max(0, drop.StackMin),
                        YieldMax = Math.Max(0, drop.StackMax) * Math.Max(1, table.DropMax),
                        ExpectedYield = expected,
                        Danger = NativeDanger.None,
                        Executable = why.Length == 0 && fact.MinToolTier >= 0 &&
                                     fact.MinToolTier <= 16,
                        Why = why.Length == 0 &&
                              (fact.MinToolTier < 0 ||
                               fact.MinToolTier > 16)
                                  ? CoreText.Text(NativeResourceTexts.BadTier)
                                  : why
                    };
                }
            }
        }

        /// <summary>
        /// Walks sub-log links and adds each log's table under a chain path such as
        /// "T&gt;L1&gt;L2", where T is the starting prefab.
        /// </summary>
        private static void CollectLogs(
            string next,
            string chain,
            Dictionary<string, NativeSourceFact> logs,
            List<(NativeDropTableFact Table, string Chain)> tables,
            int depth)
        {
            // Stops at a missing link or at depth four, which also ends a loop between logs.
            if (string.IsNullOrEmpty(next) || depth >= MaximumLogDepth)
            {
                return;
            }

            // Only kept TreeLog facts can be followed; an unknown name ends the walk silently.
            if (!logs.TryGetValue(next, out NativeSourceFact fact))
            {
                return;
            }

            string here = chain + ">" + fact.Prefab;
            if (fact.Drops != null)
            {
                tables.Add((fact.Drops, here));
            }

            // Recursion continues even when this log has no drops, so a log without a table can
            // still pass the chain on to its sub-logs.
            CollectLogs(fact.SubLogPrefab, here, logs, tables, depth + 1);
        }

        /// <summary>
        /// A table whose drops can actually fire: it has entries within the
        /// limit, a positive chance and a positive drop count.
        /// </summary>
        public static bool TableValid(NativeDropTableFact table)
        {
            // A null table counts as invalid, as does a zero chance or a DropMax of zero, even
            // when the table has entries.
            return table != null &&
                   table.Entries != null &&
                   table.Entries.Count <= MaximumDropEntries &&
                   table.DropChance > 0f &&
                   table.DropMax > 0;
        }

        /// <summary>
        /// Orders rows: executable first, then picks, then lowest tier, then highest expected
        /// yield, with source and chain as ordinal tie-breakers.
        /// </summary>
        private static int CompareRows(NativeResourceSource a, NativeResourceSource b)
        {
            // The arguments are reversed, so true sorts before false.
            int value = b.Executable.CompareTo(a.Executable);
            if (value != 0)
            {
                return value;
            }

            value = (a.Mode == NativeHarvestMode.Pick ? 0 : 1)
                .CompareTo(b.Mode == NativeHarvestMode.Pick ? 0 : 1);
            if (value != 0)
            {
                return value;
            }

            // Ease ascending: the lowest-tier way to get it leads.
            value = a.MinTier.CompareTo(b.MinTier);
            if (value != 0)
            {
                return value;
            }

            // Again reversed, so the larger expected yield comes first.
            value = b.ExpectedYield.CompareTo(a.ExpectedYield);
            if (value != 0)
            {
                return value;
            }

            value = string.CompareOrdinal(a.Source, b.Source);
            if (value != 0)
            {
                return value;
            }

            return string.CompareOrdinal(a.Chain, b.Chain);
        }

        /// <summary>
        /// Adds declared knowledge rows. They can add a row the index missed,
        /// or note biomes on one it has; a new row from knowledge is never
        /// executable.
        /// </summary>
        private static void MergeKnowledge(
            Dictionary<string, List<NativeResourceSource>> rows,
            INativeResourceKnowledge knowledge,
            Dictionary<string, NativeItemFact> items,
            ref int rowCount)
        {
            // Candidates are the items that already have rows plus every valid item the provider
            // declares.
            var candidates = new HashSet<string>(rows.Keys, StringComparer.Ordinal);
            // A null result from KnownItems is treated as an empty list.
            foreach (string item in knowledge.KnownItems() ?? Enumerable.Empty<string>())
            {
                if (ValidName(item))
                {
                    candidates.Add(item);
                }
            }

            // Items are visited in ordinal order, so the row cap cuts off the same items on every
            // build.
            foreach (string item in candidates.OrderBy(i => i, StringComparer.Ordinal))
            {
                // Uses the same catalog filter as the live rows in Build.
                if (items != null &&
                    (!items.TryGetValue(item, out NativeItemFact catalogItem) ||
                     catalogItem.Quest))
                {
                    continue;
                }

                IEnumerable<NativeKnowledgeRow> facts;
                try
                {
                    facts = knowledge.RowsFor(item) ?? Enumerable.Empty<NativeKnowledgeRow>();
                }
                catch (Exception)
                {
                    // A failing knowledge provider must not break the index.
                    continue;
                }

                // At most 128 knowledge rows are read for each item.
                foreach (var row in facts.Take(MaximumDropEntries))
                {
                    if (row == null || !ValidName(row.Source))
                    {
                        continue;
                    }

                    // A knowledge row matches existing rows by Source alone, whatever their kind
                    // or chain.
                    rows.TryGetValue(item, out List<NativeResourceSource> bucket);
                    var existing = bucket == null
                        ? null
                        : bucket.Where(r => r.Source == row.Source).ToList();
                    if (existing != null && existing.Count > 0)
                    {
                        // Known biomes fill in rows that have none.
                        foreach (var current in existing)
                        {
                            if (current.Biomes.Length == 0 && row.Biomes.Length != 0)
                            {
                                // Biome lists are cut to their first nine entries.
                                current.Biomes = row.Biomes.Take(9).ToArray();
                            }
                        }

                        // A pickable the knowledge confirms lifts exactly the
                        // "never placed" explanation.
                        if (row.Kind == NativeSourceKind.Pickable)
                        {
                            // Only a row whose reason is exactly the never-placed text is lifted;
                            // a pickable blocked for extra drops or aggravation keeps its reason.
                            foreach (var current in existing)
                            {
                                if (current.Kind == NativeSourceKind.Pickable &&
                                    current.Why == NeverPlacedWhy)
                                {
                                    current.Executable = true;
                                    current.Why = "";
                                }
                            }
                        }

                        // A source the index already has never gains a second row from knowledge.
                        continue;
                    }

                    // This ends the whole merge, not just the current item, so later items get no
                    // new rows.
                    if (rowCount >= MaximumRows)
                    {
                        return;
                    }

                    if (bucket == null)
                    {
                        rows[item] = bucket = new List<NativeResourceSource>();
                    }

                    // New rows are neither executable nor live-backed, so ExecutableSourcesFor
                    // never returns them. The tier is clamped to at least 0, and YieldMax is never
                    // below AmountMin: AmountMin 2 with AmountMax 1 gives YieldMax 2.
                    bucket.Add(new NativeResourceSource
                    {
                        Item = item,
                        Source = row.Source,
                        Kind = row.Kind,
                        Mode = row.Kind == NativeSourceKind.Pickable
                            ? NativeHarvestMode.Pick
                            : row.Skill == NativeToolSkill.Axes
                                ? NativeHarvestMode.Fell
                                : NativeHarvestMode.ToolHit,
                        Skill = row.Skill,
                        MinTier = Math.Max(0, row.MinTier),
                        YieldMin = Math.Max(0, row.AmountMin),
                        YieldMax = Math.Max(row.AmountMin, row.AmountMax),
                        ExpectedYield = 0f,
                        Executable = false,
                        LiveBacked = false,
                        Biomes = row.Biomes.Take(9).ToArray(),
                        Why = CoreText.Text(NativeResourceTexts.KnowledgeOnly)
                    });
                    rowCount++;
                }
            }
        }

        // -- queries ------------------------------------------------------

        public bool Has(string item)
        {
            // True for any item with rows, including one whose rows are all non-executable.
            return item != null && byItem.ContainsKey(item);
        }

        public IReadOnlyList<NativeResourceSource> SourcesFor(string item)
        {
            // Returns the stored sorted list for the item; a null or unknown item gets an empty
            // array.
            return item == null || !byItem.TryGetValue(item, out var rows)
                ? Array.Empty<NativeResourceSource>()
                : rows;
        }

        public IEnumerable<NativeResourceSource> ExecutableSourcesFor(string item)
        {
            // Both flags are required, which filters out every row added from knowledge.
            return SourcesFor(item).Where(s => s.Executable && s.LiveBacked);
        }

        /// <summary>
        /// Executable sources only, ranked: those the held tools can work
        /// first, then picks, then the lowest tier and the highest yield.
        /// </summary>
        public IReadOnlyList<NativeResourceSource> Rank(
            string item,
            IEnumerable<NativeToolFact> held)
        {
            // The held tools are materialized once, because Check runs for every row during the
            // ordering.
            var tools = held == null ? new List<NativeToolFact>() : held.ToList();
            // The first key puts rows that need no tool, or whose tool the kit passes, ahead of
            // the rest; the remaining keys follow CompareRows.
            return ExecutableSourcesFor(item)
                .OrderBy(s => !s.NeedsTool || NativeToolGate.Check(s.Skill, s.MinTier, tools).Allowed ? 0 : 1)
                .ThenBy(s => s.Mode == NativeHarvestMode.Pick ? 0 : 1)
                .ThenBy(s => s.MinTier)
                .ThenByDescending(s => s.ExpectedYield)
                .ThenBy(s => s.Source, StringComparer.Ordinal)
                .ThenBy(s => s.Chain, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The smallest plan: best source, and what it needs.</summary>
        public NativeResourcePlan Plan(string item)
        {
            // A null or empty item yields a plan with no route and the no-item reason.
            if (item == null || item.Length == 0)
            {
                return new NativeResourcePlan("", NativeResourceRoute.None,
                    NativeHarvestMode.None, NativeToolSkill.None, 0, 0,
                    CoreText.Text(NativeResourceTexts.NoItem));
            }

            var rows = ExecutableSourcesFor(item).ToList();

            // A fixed route for the item wins over the generic ranking.
            if (NativeLegacyRoutes.TryRoute(item, out var legacyRoute, out var routeSkill))
            {
                // The route tier is the lowest tier among executable tool rows, or 0 when there
                // are none; a fixed route is returned even when the item has no executable rows.
                var toolRows = rows.Where(r => r.NeedsTool).ToList();
                int routeTier = toolRows.Count == 0
                    ? 0
                    : toolRows.Min(r => r.MinTier);
                // A Harvest route fells with axes and tool-hits otherwise; every other route is
                // treated as a pick.
                var routeMode = legacyRoute == NativeResourceRoute.Harvest
                    ? (routeSkill == NativeToolSkill.Axes
                        ? NativeHarvestMode.Fell
                        : NativeHarvestMode.ToolHit)
                    : NativeHarvestMode.Pick;
                return new NativeResourcePlan(
                    item,
                    legacyRoute,
                    routeMode,
                    routeSkill,
                    routeTier,
                    rows.Count,
                    "");
            }

            // Any executable pick makes the plan a gather, ahead of every tool source.
            var picks = rows.Where(r => r.Mode == NativeHarvestMode.Pick).ToList();
            if (picks.Count > 0)
            {
                return new NativeResourcePlan(item, NativeResourceRoute.Gather,
                    NativeHarvestMode.Pick, NativeToolSkill.None, 0, picks.Count, "");
            }

            // Tool sources are ordered by tier, then skill enum order, then ordinal source; the
            // first one sets the plan.
            var legacy = rows.Where(r => r.NeedsTool)
                .OrderBy(s => s.MinTier)
                .ThenBy(s => s.Skill)
                .ThenBy(s => s.Source, StringComparer.Ordinal)
                .ToList();
            if (legacy.Count > 0)
            {
                return new NativeResourcePlan(item, NativeResourceRoute.Harvest,
                    legacy[0].Mode, legacy[0].Skill, legacy[0].MinTier, legacy.Count, "");
            }

            // No way exists. Name the dead end with its real reason if one
            // source has any; otherwise it genuinely has none.
            var any = SourcesFor(item);
            // With no rows the reason is NoSource. If any row is live-backed, the first
            // live-backed row's reason is wrapped; otherwise the reason comes from the first row
            // in CompareRows order.
            string why = any.Count == 0
                ? CoreText.Text(NativeResourceTexts.NoSource)
                : any.Any(s => s.LiveBacked)
                    ? CoreText.Format(NativeResourceTexts.SourcesButNone,
                        any.First(s => s.LiveBacked).Why)
                    : any[0].Why;
            return new NativeResourcePlan(item, NativeResourceRoute.None,
                NativeHarvestMode.None, NativeToolSkill.None, 0, 0, why);
        }

        /// <summary>
        /// Items with a known plan, in ordinal order.
        /// </summary>
        public IEnumerable<string> AdmittedItems()
        {
            // Runs a full Plan for each key, so its cost grows with the number of items.
            return byItem.Keys.Where(i => Plan(i).Known).OrderBy(i => i, StringComparer.Ordinal);
        }

        /// <summary>
        /// Does the held kit reach this item's source? Only a harvest needs a
        /// tool. When the planned source is out of reach, any other source
        /// requirement the kit meets is accepted; otherwise the failure lists
        /// the sources.
        /// </summary>
        public NativeToolGateResult Gate(string item, IEnumerable<NativeToolFact> held)
        {
            // An unknown plan fails with its own reason; a non-harvest plan passes with no tool
            // required.
            var plan = Plan(item);
            if (!plan.Known)
            {
                return new NativeToolGateResult(false, NativeToolSkill.None, 0, -1,
                    plan.Reason);
            }
            if (!plan.IsHarvest)
            {
                return new NativeToolGateResult(true, NativeToolSkill.None, 0, -1, "");
            }

            var tools = held == null ? new List<NativeToolFact>() : held.ToList();
            // The planned source is checked first; only if it fails are the other requirements
            // tried, easiest first.
            var best = NativeToolGate.Check(plan.Skill, plan.MinTier, tools);
            if (best.Allowed)
            {
                return best;
            }
            var others = Requirements(item);
            foreach (var other in others)
            {
                var check = NativeToolGate.Check(other.Skill, other.MinTier, tools);
                if (check.Allowed)
                {
                    return check;
                }
            }
            // With fewer than two requirements there are no alternatives worth listing, so the
            // planned check is returned unchanged.
            if (others.Count < 2)
            {
                return best;
            }
            // The failure keeps the planned check's skill and tiers, and appends up to four
            // requirements twice, once with ToolName(..., false) and once with ToolName(...,
            // true).
            return new NativeToolGateResult(
                false,
                best.Skill,
                best.RequiredTier,
                best.BestHeldTier,
                best.Message + "; все источники: " + string.Join(
                    ", ",
                    others.Take(4).Select(
                        r => NativeToolGate.ToolName(r.Skill, false) + " " +
                             r.MinTier)) +
                " (all sources: " + string.Join(
                    ", ",
                    others.Take(4).Select(
                        r => NativeToolGate.ToolName(r.Skill, true) + " " +
                             r.MinTier)) +
                ")");
        }

        /// <summary>
        /// Every distinct tool requirement among the item's executable
        /// sources, easiest first.
        /// </summary>
        public IReadOnlyList<NativeToolRequirement> Requirements(string item)
        {
            // Duplicates are removed using NativeToolRequirement's own equality, and the result is
            // sorted by tier, then by skill.
            return ExecutableSourcesFor(item)
                .Where(s => s.NeedsTool && s.Skill != NativeToolSkill.None)
                .Select(s => new NativeToolRequirement(s.Skill, s.MinTier))
                .Distinct()
                .OrderBy(r => r.MinTier)
                .ThenBy(r => r.Skill)
                .ToList();
        }
    }
}
