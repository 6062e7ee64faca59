namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Pure decisions for taking and carrying a tool: which stored tool is best for the job, whether the
    /// NPC goes for it at all, and what it does when the tool in hand breaks mid-work.
    /// </summary>
    public static class ToolFetchRules
    {
        /// <summary>Default home trip range.</summary>
        public const float DefaultHomeTripRange = 60f;

        /// <summary>Stored tools below this durability are not taken.</summary>
        public const float MinimumDurability = 0.15f;

        /// <summary>The work a gathered item calls for: stone and ore are mined, trees are logged.</summary>
        public static ToolKind KindFor(string gatheredPrefab)
        {
            // Only stone, ore and wood map to a tool; anything else gives None, which Suits never
            // accepts.
            return GatherLimitItems.CategoryOf(gatheredPrefab) switch
            {
                GatherLimitCategory.Stone => ToolKind.Pickaxe,
                GatherLimitCategory.Ore => ToolKind.Pickaxe,
                GatherLimitCategory.Wood => ToolKind.Axe,
                _ => ToolKind.None
            };
        }

        /// <summary>
        /// The work a tool prefab is for, from its name alone; None when it is not a tool or its name is
        /// unknown. Pickaxe* and Axe*/Battleaxe* prefabs, and FW_/SP_ prefixed axes.
        /// </summary>
        public static ToolKind KindOfTool(string toolPrefab)
        {
            // Null or empty names are not tools.
            if (string.IsNullOrEmpty(toolPrefab))
            {
                return ToolKind.None;
            }

            // Matching is ordinal and case-sensitive, so "pickaxeIron" gives None.
            if (toolPrefab.StartsWith("Pickaxe", StringComparison.Ordinal))
            {
                return ToolKind.Pickaxe;
            }

            if (IsAxeName(toolPrefab))
            {
                return ToolKind.Axe;
            }

            // The three-character FW_ or SP_ prefix is cut off and the rest is checked as an axe
            // name, so "FW_AxeIron" is an axe; a prefixed pickaxe name is not matched here.
            if ((toolPrefab.StartsWith("FW_", StringComparison.Ordinal) ||
                 toolPrefab.StartsWith("SP_", StringComparison.Ordinal)) &&
                IsAxeName(toolPrefab.Substring(3)))
            {
                return ToolKind.Axe;
            }

            return ToolKind.None;
        }

        private static bool IsAxeName(string name)
        {
            return name.StartsWith("Axe", StringComparison.Ordinal) ||
                   name.StartsWith("Battleaxe", StringComparison.Ordinal);
        }

        /// <summary>True when the prefab is a recognized tool.</summary>
        public static bool IsTool(string toolPrefab)
        {
            return KindOfTool(toolPrefab) != ToolKind.None;
        }

        /// <summary>
        /// Tools from the first list and then the rest, skipping the excluded ones, deduplicated by prefab.
        /// </summary>
        private static string[] Ladder(
            IReadOnlyList<string> first,
            IReadOnlyList<string> rest,
            HashSet<string> skip)
        {
            // One seen set spans both lists, so a prefab in both keeps its place from the first
            // list.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> result = new List<string>();
            foreach (string prefab in first)
            {
                if (seen.Add(prefab))
                {
                    result.Add(prefab);
                }
            }

            // Only the rest list is filtered by skip; a skipped prefab placed in the first list
            // still appears.
            foreach (string prefab in rest)
            {
                if (!skip.Contains(prefab) && seen.Add(prefab))
                {
                    result.Add(prefab);
                }
            }

            return result.ToArray();
        }

        /// <summary>Plain axe ladder, weakest first.</summary>
        private static readonly string[] ClassicAxes =
            { "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal" };

        /// <summary>
        /// These are left out of the axe ladder only when they come from the rest list.
        /// </summary>
        private static readonly HashSet<string> UselessAxes = new HashSet<string>(StringComparer.Ordinal)
        {
            "AxeWood", "BattleaxeWood"
        };

        /// <summary>Axe ladder, weakest first: ClassicAxes front to back, then the other axe prefabs.</summary>
        public static readonly string[] AxeLadder =
            Ladder(ClassicAxes, ResourceWoodToolRules.AxePrefabs, UselessAxes);

        /// <summary>Pickaxe ladder, weakest first, following the stock pickaxe order.</summary>
        public static readonly string[] PickaxeLadder =
            Ladder(NativeToolGate.StockPickaxes, System.Array.Empty<string>(), new HashSet<string>(StringComparer.Ordinal));

        /// <summary>
        /// The pickaxe ladder, with PickaxeStone appended when it is admitted and not already listed.
        /// </summary>
        public static string[] PickaxeLadderFor(bool stonePickaxeAdmitted)
        {
            // When PickaxeStone is not admitted, the shared static PickaxeLadder array itself is
            // returned, so writing into the result would change it for every caller.
            if (!ResourceOreDropRules.AdditionalPickaxe("PickaxeStone", stonePickaxeAdmitted))
            {
                return PickaxeLadder;
            }
            // The copy leaves the shared array untouched.
            List<string> result = new List<string>(PickaxeLadder);
            if (!result.Contains("PickaxeStone"))
            {
                result.Add("PickaxeStone");
            }
            return result.ToArray();
        }

        /// <summary>
        /// A stored tool suits the need when it is of the needed kind, at least the minimum tier, may be
        /// taken, is fresh, and its known durability is not below the minimum.
        /// </summary>
        public static bool Suits(in ToolCandidate tool, in ToolNeed need)
        {
            // NaN durability is refused outright, and durability of exactly 0.15 still passes. A
            // need of kind None suits nothing, even a tool whose kind is also None.
            return need.Kind != ToolKind.None && tool.Kind == need.Kind && tool.Tier >= need.MinTier &&
                   tool.TakeAllowed && tool.Fresh && !float.IsNaN(tool.Durability) &&
                   tool.Durability >= MinimumDurability;
        }

        /// <summary>
        /// The best suitable tool whose chest lies within HomeTripRange of the base: lower tier first, then
        /// more durability, then nearer to the NPC, then prefab name, then chest key. Returns the index of
        /// the winner, or -1 for none.
        /// </summary>
        public static int Choose(IReadOnlyList<ToolCandidate> candidates, in ToolNeed need, float homeTripRange)
        {
            if (candidates == null)
            {
                return -1;
            }

            // Uses the same clamp as Decide and OnBroken, so all three judge range the same way.
            float range = GatherLimitCount.ClampRange(homeTripRange);
            int best = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                ToolCandidate c = candidates[i];
                // NaN or negative chest distances are skipped; a chest exactly at the range limit
                // still counts.
                if (!Suits(c, need) ||
                    float.IsNaN(c.ChestToBase) || c.ChestToBase < 0f || c.ChestToBase > range)
                {
                    continue;
                }

                // Better is strict, so when two candidates tie on every key the earlier index
                // wins.
                if (best < 0 || Better(c, candidates[best]))
                {
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Compares two usable candidates: a is better when its tier is lower, or tied there and less worn,
        /// or tied again and its chest is closer to the NPC, or tied again and first by prefab, then by
        /// chest key.
        /// </summary>
        private static bool Better(in ToolCandidate a, in ToolCandidate b)
        {
            if (a.Tier != b.Tier)
            {
                return a.Tier < b.Tier;
            }

            // Durabilities within 0.0001 count as equal, e.g. 0.5 and 0.50005. Suits has already
            // removed NaN here.
            if (Math.Abs(a.Durability - b.Durability) > 0.0001f)
            {
                return a.Durability > b.Durability;
            }

            // An unknown NPC distance sorts as farthest, and two unknown distances tie and fall
            // through to the prefab name.
            float aNpc = float.IsNaN(a.ChestToNpc) ? float.MaxValue : a.ChestToNpc;
            float bNpc = float.IsNaN(b.ChestToNpc) ? float.MaxValue : b.ChestToNpc;
            if (Math.Abs(aNpc - bNpc) > 0.001f)
            {
                return aNpc < bNpc;
            }

            // Ordinal comparison keeps the order the same under every culture.
            int byPrefab = string.CompareOrdinal(a.Prefab, b.Prefab);
            return byPrefab != 0 ? byPrefab < 0 : string.CompareOrdinal(a.ChestKey, b.ChestKey) < 0;
        }

        /// <summary>What the errand order needs to know before it fetches; the first fact that fails names the refusal.</summary>
        public static ToolFetchVerdict Decide(bool haveTool, bool hasBase, float npcToBase, float homeTripRange, bool candidateFound)
        {
            // A tool in hand ends the check before any base or range fact is looked at.
            if (haveTool)
            {
                return ToolFetchVerdict.HaveTool;
            }

            // An infinite distance is treated like a missing base, not as too far.
            if (!hasBase || float.IsNaN(npcToBase) || float.IsInfinity(npcToBase))
            {
                return ToolFetchVerdict.NoBase;
            }

            // A distance exactly equal to the clamped range is still near enough.
            if (npcToBase > GatherLimitCount.ClampRange(homeTripRange))
            {
                return ToolFetchVerdict.FarFromHome;
            }

            return candidateFound ? ToolFetchVerdict.Fetch : ToolFetchVerdict.NoToolInChests;
        }

        /// <summary>
        /// What the NPC does when its tool breaks: pause when there is no base or it is out of range,
        /// repair when allowed and a station is in range, otherwise take a stored replacement if one exists.
        /// </summary>
        public static BrokenToolStep OnBroken(bool hasBase, float npcToBase, float homeTripRange, bool repairAllowed,
            bool stationInRange, bool replacementInChest)
        {
            // NaN distance counts as out of range, so a broken tool with no known position pauses.
            if (!hasBase || float.IsNaN(npcToBase) || npcToBase > GatherLimitCount.ClampRange(homeTripRange))
            {
                return BrokenToolStep.FarPause;
            }

            // Repair comes before a replacement from storage when both are possible.
            if (repairAllowed && stationInRange)
            {
                return BrokenToolStep.Repair;
            }

            return replacementInChest ? BrokenToolStep.TakeReplacement : BrokenToolStep.NothingNearHome;
        }

        /// <summary>Localization key for a refused fetch; empty when there is nothing to say.</summary>
        public static string RefusalKey(ToolFetchVerdict verdict)
        {
            // HaveTool and Fetch are not refusals, so they fall to the empty key.
            switch (verdict)
            {
                case ToolFetchVerdict.NoToolInChests:
                    return "toolfetch.nochesttool";
                case ToolFetchVerdict.NoBase:
                    return "toolfetch.nohome";
                case ToolFetchVerdict.FarFromHome:
                    return "toolfetch.far";
                default:
                    return "";
            }
        }

        /// <summary>Localization key for the step taken after a tool broke; empty when there is none.</summary>
        public static string BrokenKey(BrokenToolStep step)
        {
            switch (step)
            {
                // Shares the refusal key with ToolFetchVerdict.NoToolInChests.
                case BrokenToolStep.NothingNearHome:
                    return "toolfetch.nochesttool";
                case BrokenToolStep.FarPause:
                    return "toolfetch.broke.far";
                case BrokenToolStep.TakeReplacement:
                    return "toolfetch.broke.chest";
                case BrokenToolStep.Repair:
                    return "toolfetch.broke.repair";
                default:
                    return "";
            }
        }
    }
}
