/*
 * Classifies how an NPC can replace a basic axe or pickaxe by crafting one. The adapter fills a
 * ToolReplacementCandidate with recipe, station and material counts; StateOf sorts each candidate
 * into a state, and Decide picks a ready one, a fetchable one, or the most telling blocker.
 * PlanFetch turns a candidate's shortages into chest legs, while MayStart and RepairImpossible
 * gate attempts. The marker helpers pack a prefab code and an "added" flag into an int word above
 * its two permission bits, and PlayerSetPermissionAfterChain compares positions in an event log.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// One positive ingredient demand for a recipe: the amount needed, the amount held, and the amount
    /// that may be fetched.
    /// </summary>
    public readonly struct ToolReplacementMaterial
    {
        public string Item { get; }
        public int Need { get; }
        public int Have { get; }
        public int Fetch { get; }

        public ToolReplacementMaterial(string item, int need, int have, int fetch = 0)
        {
            // A null item becomes empty, so the chest lookups in PlanFetch never get a null key.
            Item = item ?? "";
            Need = need;
            Have = have;
            // A negative fetch amount is clamped to zero, so Unreachable and Total never count
            // less than what is held.
            Fetch = fetch < 0 ? 0 : fetch;
        }

        /// <summary>
        /// Short means fetching is needed. Unreachable means even Have plus Fetch falls short. For
        /// example, Have 3 and Fetch 2 are unreachable against Need 6, but only short against Need
        /// 5. The sums are taken in long so they cannot overflow, and Total saturates at
        /// int.MaxValue.
        /// </summary>
        public bool Short => Have < Need;
        public bool Unreachable => (long)Have + Fetch < Need;
        public int Total => (int)Math.Min(int.MaxValue, (long)Have + Fetch);
    }

    /// <summary>World/state summary for one basic tool recipe.</summary>
    public readonly struct ToolReplacementCandidate
    {
        public string Prefab { get; }
        public string Skill { get; }
        public int Tier { get; }
        public string Station { get; }
        public bool HasRecipe { get; }
        public bool StationReady { get; }
        public IReadOnlyList<ToolReplacementMaterial> Materials { get; }

        public ToolReplacementCandidate(string prefab, string skill, int tier, string station, bool hasRecipe, bool stationReady,
            IReadOnlyList<ToolReplacementMaterial> materials)
        {
            Prefab = prefab ?? "";
            Skill = skill ?? "";
            Tier = tier;
            Station = station ?? "";
            HasRecipe = hasRecipe;
            StationReady = stationReady;
            // Null materials become an empty list, which StateOf treats as NoRecipe.
            Materials = materials ?? Array.Empty<ToolReplacementMaterial>();
        }
    }

    /// <summary>Selected tool, fetchable choice, and diagnostic summary for a ready/blocked refusal.</summary>
    public readonly struct ToolReplacementDecision
    {
        public ToolReplacementVerdict Verdict { get; }
        /// <summary>
        /// Chosen is the index to act on, or -1 when nothing is chosen. Focus is the index the
        /// explanation refers to, and FocusState is that candidate's state.
        /// </summary>
        public int Chosen { get; }
        public int Focus { get; }
        public ToolReplacementState FocusState { get; }

        public ToolReplacementDecision(ToolReplacementVerdict verdict, int chosen, int focus, ToolReplacementState focusState)
        {
            Verdict = verdict;
            Chosen = chosen;
            Focus = focus;
            FocusState = focusState;
        }
    }

    /// <summary>
    /// Pure rules for replacing a basic tool: the admitted Stone then Flint/Antler ladders, recipe
    /// readiness, bounded ingredient fetch planning, and the ledger marker bits.
    /// </summary>
    public static class ToolReplacementRules
    {
        /// <summary>
        /// Bits 0-1 of the ledger word hold permission: IsStanding reads 1 and IsForbidden reads 2.
        /// </summary>
        public const int PermissionMask = 3;
        /// <summary>
        /// The prefab code sits in bits 4-7. The mask 15 covers every CodeTable index.
        /// </summary>
        public const int MarkerShift = 4;
        public const int MarkerCodeMask = 15;
        /// <summary>
        /// Bit 8 carries the "added" flag of the marker.
        /// </summary>
        public const int MarkerAddedBit = 256;
        public const int MaximumAttemptsPerTask = 2;
        public const float RetryCooldownSeconds = 60f;
        public const float BackoffSeconds = 5f;
        public const float MaximumActiveSeconds = 240f;
        /// <summary>
        /// PlanFetch gives up once a plan exceeds this many legs.
        /// </summary>
        public const int MaximumFetchLegs = 6;

        private static readonly string[] AxeLadder = { "AxeStone", "AxeFlint" };
        private static readonly string[] PickaxeLadder = { "PickaxeStone", "PickaxeAntler" };
        /// <summary>
        /// The index in this table is the code stored in a marker. Index 0 is reserved, so code 0
        /// means no marker.
        /// </summary>
        private static readonly string[] CodeTable = { "", "AxeStone", "AxeFlint", "PickaxeStone", "PickaxeAntler" };

        /// <summary>Exact tier ladder admitted for a skill.</summary>
        public static IReadOnlyList<string> Ladder(string skill)
        {
            // Skill names must match exactly and case-sensitively; any other skill gets an empty
            // ladder, so IsBasic is false.
            return skill == "Axes" ? AxeLadder : skill == "Pickaxes" ? PickaxeLadder : Array.Empty<string>();
        }

        public static bool IsBasic(string skill, string prefab)
        {
            return Ladder(skill).Contains(prefab);
        }

        /// <summary>Classifies admitted ladder state after the adapter has read real Recipe and level state.</summary>
        public static ToolReplacementState StateOf(string skill, int tier, ToolReplacementCandidate candidate)
        {
            // A candidate must be on the ladder of the same skill and at least the requested tier.
            // Anything else is OtherTool, which Decide never reports as a blocker.
            if (!IsBasic(skill, candidate.Prefab) || candidate.Skill != skill || candidate.Tier < tier)
            {
                return ToolReplacementState.OtherTool;
            }
            // A recipe that lists no materials counts the same as no recipe.
            if (!candidate.HasRecipe || candidate.Materials.Count == 0)
            {
                return ToolReplacementState.NoRecipe;
            }
            // An empty station name means the recipe needs no station, so StationReady is not
            // consulted.
            if (candidate.Station.Length > 0 && !candidate.StationReady)
            {
                return ToolReplacementState.StationNotReady;
            }

            // Any unreachable material ends the check with MissingMaterials. Otherwise a single
            // short material yields NeedsFetch. For example, {Have 2, Need 2} and {Have 1, Need 3,
            // Fetch 2} give NeedsFetch.
            bool short_ = false;
            foreach (ToolReplacementMaterial material in candidate.Materials)
            {
                if (material.Unreachable)
                {
                    return ToolReplacementState.MissingMaterials;
                }

                short_ |= material.Short;
            }

            return short_ ? ToolReplacementState.NeedsFetch : ToolReplacementState.Ready;
        }

        /// <summary>Explanation rank of a blocker: a missing recipe ranks below every other blocker.</summary>
        private static int ExplainRank(ToolReplacementState state)
        {
            // NoRecipe ranks 1, while StationNotReady, MissingMaterials and NeedsFetch all rank 2.
            return state == ToolReplacementState.NoRecipe ? 1 : 2;
        }

        /// <summary>
        /// Any Ready tier wins immediately; otherwise the first NeedsFetch tier; otherwise the highest
        /// ranked blocker.
        /// </summary>
        public static ToolReplacementDecision Decide(string skill, int tier, IReadOnlyList<ToolReplacementCandidate> candidates)
        {
            int readyIndex = -1;
            int fetchIndex = -1;
            int blockedIndex = -1;
            ToolReplacementState blockedState = ToolReplacementState.OtherTool;
            if (candidates != null)
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    ToolReplacementState state = StateOf(skill, tier, candidates[i]);
                    // A Ready candidate returns at once, so candidates after it are never
                    // classified.
                    if (state == ToolReplacementState.Ready)
                    {
                        return new ToolReplacementDecision(ToolReplacementVerdict.Craft, i, i, state);
                    }

                    // Only the first NeedsFetch index is kept, so ladder order decides among
                    // fetchable tiers.
                    if (state == ToolReplacementState.NeedsFetch && fetchIndex < 0)
                    {
                        fetchIndex = i;
                    }

                    // The comparison is strict, so a later blocker only replaces an earlier one of
                    // lower rank. For example, states [NoRecipe, StationNotReady,
                    // MissingMaterials] keep index 1. NeedsFetch also passes here, but the fetch
                    // branch below returns first.
                    if (state != ToolReplacementState.OtherTool && (blockedIndex < 0 || ExplainRank(state) > ExplainRank(blockedState)))
                    {
                        blockedIndex = i;
                        blockedState = state;
                    }
                }
            }

            if (fetchIndex >= 0)
            {
                return new ToolReplacementDecision(ToolReplacementVerdict.Fetch, fetchIndex, fetchIndex, ToolReplacementState.NeedsFetch);
            }
            // A null or empty list, or one where every candidate is OtherTool, gives NoBasicTool.
            // Blocked reports the focus but chooses nothing.
            return blockedIndex < 0
                ? new ToolReplacementDecision(ToolReplacementVerdict.NoBasicTool, -1, -1, ToolReplacementState.OtherTool)
                : new ToolReplacementDecision(ToolReplacementVerdict.Blocked, -1, blockedIndex, blockedState);
        }

        /// <summary>
        /// Greedy plan taking each missing ingredient from the chests in order; empty when any shortage
        /// remains or the plan grows beyond six legs.
        /// </summary>
        public static List<(int Chest, string Item, int Amount)> PlanFetch(
            IReadOnlyList<ToolReplacementMaterial> materials, IReadOnlyList<IReadOnlyDictionary<string, int>> chestStock)
        {
            List<(int, string, int)> plan = new List<(int, string, int)>();
            if (materials == null || chestStock == null)
            {
                return plan;
            }
            foreach (ToolReplacementMaterial material in materials)
            {
                // When Have already meets Need, missing is zero or negative and this material adds
                // no legs.
                int missing = material.Need - material.Have;
                // Chests are drained in index order, taking as much as each holds. For example,
                // Need 5 and Have 1 with chests {A:3} and {A:4} give legs (0, A, 3) and (1, A, 1).
                // Chest stock is not reduced between materials.
                for (int chest = 0; chest < chestStock.Count && missing > 0; chest++)
                {
                    if (chestStock[chest] != null && chestStock[chest].TryGetValue(material.Item, out int stock) && stock > 0)
                    {
                        int amount = Math.Min(missing, stock);
                        plan.Add((chest, material.Item, amount));
                        missing -= amount;
                    }
                }
                // The checks run after each material, so one unmet shortage or a seventh leg
                // discards the whole plan.
                if (missing > 0 || plan.Count > MaximumFetchLegs)
                {
                    return new List<(int, string, int)>();
                }
            }
            return plan;
        }

        /// <summary>Two automatic starts per task, only at finite time and once the block has passed.</summary>
        public static bool MayStart(int attemptsForTask, float now, float blockedUntil)
        {
            // Attempts must lie in 0..1, and now must pass RepairRules.Finite. A NaN blockedUntil
            // makes the last comparison false, so no start is allowed.
            return attemptsForTask >= 0 && attemptsForTask < MaximumAttemptsPerTask && RepairRules.Finite(now) && now >= blockedUntil;
        }

        /// <summary>Repair reasons that a retry will not resolve; transient ones stay retryable.</summary>
        public static bool RepairImpossible(RepairReason reason)
        {
            // Each reason listed here is permanent; any other reason returns false and stays
            // retryable.
            return reason == RepairReason.NotRepairable || reason == RepairReason.NoRecipe ||
                reason == RepairReason.NoStationFound ||
                reason == RepairReason.StationTooFar ||
                reason == RepairReason.StationWrongKind ||
                reason == RepairReason.StationLevelTooLow ||
                reason == RepairReason.StationCannotRepair ||
                reason == RepairReason.StationUnusable ||
                reason == RepairReason.StationForbidden ||
                reason == RepairReason.ItemCooldown;
        }

        /// <summary>Bounded typed-ledger code; unknown (including AxeWood) is 0.</summary>
        public static int Code(string prefab)
        {
            // The search starts at 1, so the reserved entry never matches. A null or unknown
            // prefab gives 0.
            for (int i = 1; i < CodeTable.Length; i++)
            {
                if (CodeTable[i] == prefab)
                {
                    return i;
                }
            }
            return 0;
        }

        public static string FromCode(int code)
        {
            // Zero, negative and out-of-range codes all give an empty prefab.
            return code > 0 && code < CodeTable.Length ? CodeTable[code] : "";
        }

        /// <summary>Adds the temporary marker while keeping the permission bits 0-1.</summary>
        public static int WithMarker(int word, string prefab, bool added)
        {
            int code = Code(prefab);
            int permission = word & PermissionMask;
            // An unknown prefab strips any existing marker and keeps only the permission bits. For
            // example, word 1 with AxeFlint (code 2) and added gives 1 | 32 | 256 = 289.
            return code == 0 ? permission : permission | (code << MarkerShift) | (added ? MarkerAddedBit : 0);
        }

        public static int WithoutMarker(int word)
        {
            return word & PermissionMask;
        }

        public static bool TryReadMarker(int word, out string prefab, out bool added)
        {
            // Reading 289: (289 >> 4) & 15 = 2, which is AxeFlint, and bit 8 is set, so added is
            // true. A word with no code reads as no marker.
            prefab = FromCode((word >> MarkerShift) & MarkerCodeMask);
            added = (word & MarkerAddedBit) != 0;
            return prefab.Length > 0;
        }

        public static bool HasMarkerBits(int word)
        {
            // Any set bit above bits 0-1 counts, including bits 2-3, which no marker field uses.
            return (word & ~PermissionMask) != 0;
        }

        public static bool IsStanding(int word)
        {
            // A permission value of 0 or 3 is neither standing nor forbidden.
            return (word & PermissionMask) == 1;
        }

        public static bool IsForbidden(int word)
        {
            return (word & PermissionMask) == 2;
        }

        /// <summary>True only if the last permission event for the exact item came after its last chain-craft event.</summary>
        public static bool PlayerSetPermissionAfterChain(IReadOnlyList<string> events, string item)
        {
            if (events == null)
            {
                return false;
            }
            int chain = -1;
            int setA = -1;
            // The trailing space in each prefix keeps an item from matching a longer item name
            // that begins with it.
            string chainPrefix = "chain-craft " + item + " ";
            string setPrefix = "craft-permission " + item + " ";
            for (int i = 0; i < events.Count; i++)
            {
                // Later rows overwrite earlier indices, so only the last event of each kind
                // matters. Null rows are skipped as empty.
                string row = events[i] ?? "";
                if (row.StartsWith(chainPrefix, StringComparison.Ordinal))
                {
                    chain = i;
                }
                else if (row.StartsWith(setPrefix, StringComparison.Ordinal))
                {
                    setA = i;
                }
            }
            // With neither event both stay -1, giving false. A permission event with no chain
            // event gives true.
            return setA > chain;
        }
    }
}
