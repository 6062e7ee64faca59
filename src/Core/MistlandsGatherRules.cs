/*
 * Holds the Mistlands ways to obtain items and the rules that pick one for the companion. Each way
 * names an item, a method, its source prefabs and a tool kind and tier. Decide reads an item's
 * ways from WaysOf in rank order and checks biome readiness from the gear once. It then asks
 * Blocks about each way and commits to the first open one. If every way is blocked, it waits only
 * when the best-ranked block is dvergr watching, and otherwise refuses. Separate helpers list
 * dvergr places from a KnowledgeBase, build a dungeon spec for the infested mine entrances, and
 * recognise field devices and dvergr props by prefab name.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The Mistlands ways to obtain an item, and the companion's answer to each one.</summary>
    /// <remarks>
    /// An item can have several ways; the chooser commits to the first one that is not blocked.
    /// </remarks>
    public static class MistlandsGatherRules
    {
        /// <summary>The ancient root a sap collector must stand on.</summary>
        public const string AncientRoot = "YggdrasilRoot";
        /// <summary>
        /// Prefab that IsFieldDevice tests for; the texts also quote it as the device to place on a
        /// root.
        /// </summary>
        public const string SapCollector = "piece_sapcollector";
        /// <summary>
        /// The tool ToolFor names when a giant-remains way is refused for pickaxe tier.
        /// </summary>
        public const string BlackMetalPickaxe = "PickaxeBlackMetal";
        /// <summary>KB giant_*_mining.Drops.Requirement: tier 3, pickaxe only.</summary>
        public const int GiantRemainsTier = 3;
        /// <summary>The axe tier that fells Yggdrasil shoots.</summary>
        public const int YggdrasilAxeTier = 4;
        /// <summary>
        /// Exact ordinal match with SapCollector only, so null, other pieces or other casing give
        /// false.
        /// </summary>
        public static bool IsFieldDevice(string piece)
        {
            return string.Equals(piece, SapCollector, StringComparison.Ordinal);
        }

        /// <summary>The marked root a field device must stand on; nothing else counts.</summary>
        public static string RootOf(string piece)
        {
            // Non-devices get an empty string rather than null, so a caller can test Length to
            // know no root is required.
            return IsFieldDevice(piece) ? AncientRoot : "";
        }

        /// <summary>Dvergr props and town pieces, named dvergrprops_* and dvergrtown_*.</summary>
        /// <remarks>Names ending in _ashlands are their Ashlands variants and are not a Mistlands source.</remarks>
        public static bool IsDvergrProp(string prefab)
        {
            // Null or empty is rejected first; the StartsWith calls below would throw on null.
            if (string.IsNullOrEmpty(prefab))
            {
                return false;
            }
            if (!prefab.StartsWith("dvergrprops_", StringComparison.Ordinal)
                && !prefab.StartsWith("dvergrtown_", StringComparison.Ordinal))
            {
                return false;
            }
            // Traced: "dvergrprops_barrel" passes both checks and returns true;
            // "dvergrprops_barrel_ashlands" has the right prefix but is turned away here.
            return !prefab.EndsWith("_ashlands", StringComparison.Ordinal);
        }

        /// <summary>Every Mistlands way, for diagnostics.</summary>
        public static IReadOnlyList<MistlandsWay> All { get { return Ways; } }

        /// <summary>Every way that yields the item, best first (rank ascending, the order the chooser tries ways in).</summary>
        public static List<MistlandsWay> WaysOf(string item)
        {
            // A new list on every call, so callers can sort or trim it without touching the shared
            // Ways table.
            List<MistlandsWay> list = new List<MistlandsWay>();
            if (string.IsNullOrEmpty(item))
            {
                return list;
            }
            foreach (MistlandsWay way in Ways)
            {
                if (string.Equals(way.Item, item, StringComparison.Ordinal))
                {
                    list.Add(way);
                }
            }
            // Rank decides which way Decide tries first. In the table each item's ways carry
            // distinct ranks: CopperScrap's dvergr props way (rank 0) comes before its giant
            // remains way (rank 1).
            list.Sort(delegate (MistlandsWay a, MistlandsWay b) { return a.Rank.CompareTo(b.Rank); });
            return list;
        }

        /// <summary>True only for items this table knows a Mistlands way to.</summary>
        public static bool IsMistlandsItem(string item)
        {
            // Builds and sorts a full list just to count it; null, empty or unlisted items give
            // false.
            return WaysOf(item).Count > 0;
        }

        /// <summary>Mistlands places with dvergr, open sites before dungeons, capped at maximum.</summary>
        public static List<string> DvergrPlaces(KnowledgeBase kb, int maximum = 16)
        {
            // Open sites collect here and dungeons separately, so dungeons can be appended after
            // all open sites. A null knowledge base yields an empty list.
            List<string> caves = new List<string>();
            List<string> dungeons = new List<string>();
            if (kb == null)
            {
                return caves;
            }
            foreach (KbLocation loc in kb.Locations)
            {
                // Keeps Mistlands locations and also the infested mine entrances, even if their
                // biome flags lack Mistlands.
                if ((loc.Biomes & KbBiome.Mistlands) == 0 && !IsInfestedMine(loc.Id))
                {
                    continue;
                }
                bool dvergrInside = false;
                bool dvergrRoom = false;
                foreach (KbLocationPart part in kb.PartsOf(loc.Id))
                {
                    // A dvergr spawner or spawn area counts only when its Ref starts with
                    // "Dverger" and does not end with "Ashlands".
                    if ((part.Kind == KbPartKind.CreatureSpawner || part.Kind == KbPartKind.SpawnArea)
                        && part.Ref.StartsWith("Dverger", StringComparison.Ordinal)
                        && !part.Ref.EndsWith("Ashlands", StringComparison.Ordinal))
                    {
                        dvergrInside = true;
                    }
                    // A part scoped to a room whose name starts "dvergr_" marks a dvergr room
                    // inside a dungeon.
                    if (part.Scope.StartsWith("room:dvergr_", StringComparison.Ordinal))
                    {
                        dvergrRoom = true;
                    }
                }
                // Dungeons qualify by a dvergr room or by being an infested mine, and their dvergr
                // spawners alone do not count. Open sites qualify only by a dvergr spawner, and
                // room scopes are ignored for them.
                if (loc.IsDungeon)
                {
                    if (dvergrRoom || IsInfestedMine(loc.Id))
                    {
                        dungeons.Add(loc.Id);
                    }
                }
                else if (dvergrInside)
                {
                    caves.Add(loc.Id);
                }
            }
            // Ordinal sorting makes the result independent of knowledge-base order. Dungeons go
            // after open sites, so the cap trims dungeons first: 14 open sites and 5 dungeons with
            // maximum 16 give the 14 sites plus the first 2 dungeons.
            caves.Sort(StringComparer.Ordinal);
            dungeons.Sort(StringComparer.Ordinal);
            caves.AddRange(dungeons);
            if (caves.Count > maximum)
            {
                caves.RemoveRange(maximum, caves.Count - maximum);
            }
            return caves;
        }

        /// <summary>The vanilla infested mine's entrance halls.</summary>
        public static readonly string[] InfestedMines =
        {
            "Mistlands_DvergrTownEntrance1",
            "Mistlands_DvergrTownEntrance2",
        };

        /// <summary>True for the vanilla dungeon under Mistlands_DvergrTownEntrance1/2.</summary>
        public static bool IsInfestedMine(string location)
        {
            // Ordinal exact match against the two entrance ids; null or any other location returns
            // false.
            foreach (string mine in InfestedMines)
            {
                if (string.Equals(mine, location, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries each infested mine entrance in array order and takes the adapter's loot sources
        /// for the item. It adds the mine's pickable parts that yield the item and returns the
        /// first entrance left with any source. Both out values are assigned on every path.
        /// </summary>
        public static bool TryInfestedMineSpec(KnowledgeBase kb, string item, int needed, out DungeonSpec spec, out string reason)
        {
            // The spec is never left null, even when false is returned.
            spec = new DungeonSpec();
            reason = "";
            // Zero or negative amounts are refused like a missing item.
            if (kb == null || string.IsNullOrEmpty(item) || needed < 1)
            {
                reason = "no item";
                return false;
            }
            foreach (string mine in InfestedMines)
            {
                DungeonLootSources sources;
                string display;
                if (!DungeonKnowledgeAdapter.TryLootSources(kb, mine, item, out sources, out display))
                {
                    // An entrance the adapter has no loot data for is skipped, and the next one is
                    // tried.
                    continue;
                }
                foreach (KbLocationPart part in kb.PartsOf(mine))
                {
                    // Only pickable parts can add sources here; spawners and other parts are
                    // ignored.
                    if (part.Kind != KbPartKind.Pickable && part.Kind != KbPartKind.PickableItem)
                    {
                        continue;
                    }
                    KbPickable pickable;
                    // A part matches when its Ref is the item itself, or when its Name is a known
                    // pickable whose yields include the item.
                    if (!string.Equals(part.Ref, item, StringComparison.Ordinal)
                        && (!kb.TryGetPickable(part.Name, out pickable) || !PickableYields(pickable, item)))
                    {
                        continue;
                    }
                    // Both the part name and its ref are recorded; AddSource drops empty values
                    // and repeats, so a part whose name equals its ref adds one entry.
                    AddSource(sources.Pickables, part.Name);
                    AddSource(sources.Pickables, part.Ref);
                }
                // Containers and creatures come only from the adapter; an entrance with no source
                // of any kind is passed over.
                if (sources.Pickables.Count == 0 && sources.Containers.Count == 0 && sources.Creatures.Count == 0)
                {
                    continue;
                }
                // AnyContainer is forced off whatever the adapter set, before the spec is filled.
                sources.AnyContainer = false;
                spec.Location = mine;
                spec.Display = display;
                spec.Item = item;
                spec.Needed = needed;
                spec.Sources = sources;
                // Every name the adapter knows for the entrance is added as an alias of the spec.
                foreach (string name in DungeonKnowledgeAdapter.NamesOf(kb, mine))
                {
                    spec.Aliases.Add(name);
                }
                return true;
            }
            // Reached only after every entrance was skipped or had no source.
            reason = "no infested mine part yields " + item;
            return false;
        }

        /// <summary>
        /// Linear ordinal scan of the pickable's yields; an empty yield list gives false.
        /// </summary>
        private static bool PickableYields(KbPickable pickable, string item)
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

        private static void AddSource(List<string> list, string value)
        {
            // Caps each source list at 24 entries and each value at 96 characters; empty values,
            // repeats and anything past the caps are dropped silently.
            if (!string.IsNullOrEmpty(value) && value.Length <= 96 && list.Count < 24 && !list.Contains(value))
            {
                list.Add(value);
            }
        }

        /// <summary>Chooses the first open way for the item, or says why the companion waits or refuses.</summary>
        public static MistlandsChoice Decide(string item, in MistlandsFacts f)
        {
            // Starts from the default: Way null, and Verdict and Refusal at their zero values
            // until a branch sets them.
            MistlandsChoice choice = default(MistlandsChoice);
            List<MistlandsWay> ways = WaysOf(item);
            // Unknown items are refused before any gear is checked, and Way stays null.
            if (ways.Count == 0)
            {
                choice.Verdict = MistlandsVerdict.Refuse;
                choice.Refusal = MistlandsRefusal.NotMistlandsItem;
                return choice;
            }
            // Readiness depends only on the gear, not on the way, so it is evaluated once for all
            // ways.
            BiomeReadiness readiness = BiomeReadinessRules.Evaluate(SurvivalBiome.Mistlands, in f.Gear);
            if (readiness.Verdict == BiomeVerdict.Refuse)
            {
                choice.Verdict = MistlandsVerdict.Refuse;
                choice.Way = ways[0];
                // An Unknown lack means the gear could not be read; any other refusal is reported
                // as missing wisp light.
                choice.Refusal = (readiness.Lack & BiomeLack.Unknown) != 0 ? MistlandsRefusal.UnknownGear : MistlandsRefusal.NoWispLight;
                return choice;
            }
            // A readiness wait is reported as night or wounds, with the best-ranked way attached
            // as the target.
            if (readiness.Verdict == BiomeVerdict.Wait)
            {
                choice.Verdict = MistlandsVerdict.Wait;
                choice.Refusal = MistlandsRefusal.NightOrWounded;
                choice.Way = ways[0];
                return choice;
            }
            // Any nonzero Prep turns an open way from Go into PrepareSelf.
            choice.Prep = readiness.Prep;
            MistlandsRefusal firstBlock = MistlandsRefusal.None;
            MistlandsWay watchedWay = null;
            // Ways come in rank order, and the first with no block wins at once.
            foreach (MistlandsWay way in ways)
            {
                MistlandsRefusal block = Blocks(way, in f);
                if (block == MistlandsRefusal.None)
                {
                    choice.Way = way;
                    choice.Verdict = choice.Prep != 0 ? MistlandsVerdict.PrepareSelf : MistlandsVerdict.Go;
                    return choice;
                }
                // Remembers the first way blocked only by watching dvergr.
                if (block == MistlandsRefusal.DvergrWatching && watchedWay == null)
                {
                    watchedWay = way;
                }
                // The first blocked way and its reason become the fallback answer.
                if (firstBlock == MistlandsRefusal.None)
                {
                    firstBlock = block;
                    choice.Way = way;
                }
            }
            // Waiting happens only when the best-ranked block is the dvergr one. CopperScrap with
            // dvergr awake and a low pickaxe tier waits on its props way. IronScrap in the same
            // state is refused for pickaxe tier, because its rank-0 giant remains way fails first.
            if (watchedWay != null && firstBlock == MistlandsRefusal.DvergrWatching)
            {
                choice.Verdict = MistlandsVerdict.Wait;
                choice.Refusal = MistlandsRefusal.DvergrWatching;
                choice.Way = watchedWay;
                return choice;
            }
            // Every way was blocked here, so firstBlock holds a real reason and Way already points
            // at the first blocked way.
            choice.Verdict = MistlandsVerdict.Refuse;
            choice.Refusal = firstBlock;
            return choice;
        }

        /// <summary>What keeps the companion from this way right now; None when it is open.</summary>
        public static MistlandsRefusal Blocks(MistlandsWay way, in MistlandsFacts f)
        {
            switch (way.Method)
            {
                case MistlandsMethod.TapSap:
                    // A collector that already stands opens the way, even without build right or
                    // kit.
                    if (f.CollectorStanding)
                    {
                        return MistlandsRefusal.None;
                    }
                    if (!f.BuildRight)
                    {
                        return MistlandsRefusal.NoBuildRight;
                    }
                    if (!f.CollectorKit)
                    {
                        return MistlandsRefusal.NoCollectorKit;
                    }
                    // Placing a new collector needs both the right to build and the kit.
                    return MistlandsRefusal.None;
                case MistlandsMethod.MineGiantRemains:
                    // With a way tier of 3, pickaxe tier 2 is blocked and tier 3 passes.
                    return f.PickaxeTier < way.ToolTier ? MistlandsRefusal.PickaxeTier : MistlandsRefusal.None;
                case MistlandsMethod.ChopYggdrasil:
                    return f.AxeTier < way.ToolTier ? MistlandsRefusal.AxeTier : MistlandsRefusal.None;
                case MistlandsMethod.InfestedMine:
                    return f.DungeonRight ? MistlandsRefusal.None : MistlandsRefusal.NoDungeonRight;
                case MistlandsMethod.BreakDvergrProps:
                    // Blocked only when inside a dvergr ward with the dvergr awake; this is the
                    // one block Decide turns into a wait.
                    return f.InDvergrWard && f.DvergrAwake ? MistlandsRefusal.DvergrWatching : MistlandsRefusal.None;
                // Methods without a case, such as PickMushroom and HuntSeeker, are never blocked
                // here.
                default:
                    return MistlandsRefusal.None;
            }
        }

        /// <summary>The tool that lifts a tier refusal, or empty.</summary>
        public static string ToolFor(MistlandsRefusal refusal)
        {
            // Only the two tier refusals map to a tool; the axe comes from TreeKindRules at
            // YggdrasilAxeTier.
            switch (refusal)
            {
                case MistlandsRefusal.AxeTier:
                    return TreeKindRules.AxePrefab(YggdrasilAxeTier);
                case MistlandsRefusal.PickaxeTier:
                    return BlackMetalPickaxe;
                default:
                    return "";
            }
        }

        /// <summary>Dvergr props that break into copper scrap.</summary>
        public static readonly string[] DvergrMetalProps =
        {
            "dvergrprops_barrel",
            "dvergrprops_bed",
            "dvergrprops_chair",
            "dvergrprops_hooknchain",
            "dvergrprops_lantern",
            "dvergrprops_lantern_standing",
            "dvergrprops_shelf",
            "dvergrprops_stool",
            "dvergrprops_table",
            "dvergrprops_wood_pole",
            "dvergrprops_wood_wall",
            "dvergrtown_stair_corner_wood_left",
            "dvergrtown_wood_crane",
            "dvergrtown_wood_pole",
            "dvergrtown_wood_wall01",
        };

        /// <summary>Mistlands' giant remains that yield metal scrap.</summary>
        public static readonly string[] GiantMetalRemains = { "giant_helmet1", "giant_helmet2", "giant_sword1", "giant_sword2" };

        /// <summary>
        /// Sources for the BlackMarble way.
        /// </summary>
        public static readonly string[] GiantMarbleRemains = { "giant_skull", "giant_ribs" };

        /// <summary>
        /// Sources for the YggdrasilWood way, cut only at YggdrasilAxeTier.
        /// </summary>
        public static readonly string[] YggdrasilShoots = { "YggaShoot1", "YggaShoot2", "YggaShoot3", "YggaShoot_small1" };

        /// <summary>
        /// The only way data that WaysOf, All and Decide read. CopperScrap, IronScrap and
        /// Softtissue have two ways each, and the other items have one. The Sap way's source is the
        /// root, not the collector.
        /// </summary>
        private static readonly MistlandsWay[] Ways =
        {
            new MistlandsWay("Sap", MistlandsMethod.TapSap, new[] { AncientRoot }, "", 0, 0),
            new MistlandsWay("BlackMarble", MistlandsMethod.MineGiantRemains, GiantMarbleRemains, "pickaxe", GiantRemainsTier, 0),
            new MistlandsWay("CopperScrap", MistlandsMethod.BreakDvergrProps, DvergrMetalProps, "", 0, 0),
            new MistlandsWay("CopperScrap", MistlandsMethod.MineGiantRemains, GiantMetalRemains, "pickaxe", GiantRemainsTier, 1),
            new MistlandsWay("IronScrap", MistlandsMethod.MineGiantRemains, GiantMetalRemains, "pickaxe", GiantRemainsTier, 0),
            new MistlandsWay("IronScrap", MistlandsMethod.BreakDvergrProps, new[] { "dvergrprops_pickaxe" }, "", 0, 1),
            new MistlandsWay("DvergrNeedle", MistlandsMethod.BreakDvergrProps, new[] { "dvergrprops_crate_long" }, "", 0, 0),
            new MistlandsWay("Softtissue", MistlandsMethod.BreakDvergrProps, new[] { "dvergrprops_crate" }, "", 0, 0),
            new MistlandsWay("Softtissue", MistlandsMethod.MineGiantRemains, new[] { "giant_brain" }, "pickaxe", GiantRemainsTier, 1),
            new MistlandsWay("BlackCore", MistlandsMethod.InfestedMine, new[] { "Pickable_BlackCoreStand" }, "", 0, 0),
            new MistlandsWay("MushroomJotunPuffs", MistlandsMethod.PickMushroom, new[] { "Pickable_Mushroom_JotunPuffs" }, "", 0, 0),
            new MistlandsWay("MushroomMagecap", MistlandsMethod.PickMushroom, new[] { "Pickable_Mushroom_Magecap" }, "", 0, 0),
            new MistlandsWay("YggdrasilWood", MistlandsMethod.ChopYggdrasil, YggdrasilShoots, "chop", YggdrasilAxeTier, 0),
            new MistlandsWay("BugMeat", MistlandsMethod.HuntSeeker, new[] { "Seeker", "SeekerBrute" }, "", 0, 0),
        };
    }
}
