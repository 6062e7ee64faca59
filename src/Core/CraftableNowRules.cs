/*
 * Decides which knowledge-base recipes the player can make from a snapshot of carried items and
 * nearby stations. Evaluate walks recipes in id order and expands each into ingredient variants.
 * For each variant it records per-material shortfalls, then sets a status from materials first and
 * stations second. It returns a ranked, capped result, using Held and Gatherable as its per-item
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class CraftableNowFacts
{
    /// <summary>
    /// Item counts keyed by item id with ordinal comparison; Held adds the inventory and backpack
    /// counts together.
    /// </summary>
    public IReadOnlyDictionary<string, int> Inventory = new Dictionary<string, int>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, int> Backpack = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Nearby stations keyed by station id; an absent or null entry makes any recipe needing that
    /// station MissingStation.
    /// </summary>
    public IReadOnlyDictionary<string, CraftableNowStation> Stations =
        new Dictionary<string, CraftableNowStation>(StringComparer.Ordinal);
}
public sealed class CraftableNowStation
{ public int Level; public bool Usable; public bool HasRoof; public bool HasFire; }

public sealed class CraftableNowOptions
{
    /// <summary>
    /// These are defaults before Evaluate clamps them: results to 1–256, missing units to 0–100,
    /// missing kinds to 0–16 and recipes visited to 1–10000.
    /// </summary>
    public int MaximumResults = 32;
    public int MaximumMissingUnits = 5;
    public int MaximumMissingKinds = 2;
    /// <summary>
    /// An empty Output evaluates every recipe and keeps only Ready and AfterSmallGather entries. A
    /// non-empty item id restricts the search to that output and keeps entries of every status.
    /// </summary>
    public string Output = "";
    public int MaximumRecipes = 4096;
}

public sealed class CraftableNowMaterial
{
    public string Item = "";
    /// <summary>
    /// Required is the sum of repeated rows for the same item; Missing is Required minus Held,
    /// never below zero.
    /// </summary>
    public long Required;
    public long Held;
    public long Missing;
    public bool HasGatherSource;
}

public sealed class CraftableNowEntry
{
    public string Recipe = "", Output = "";
    public int OutputAmount;
    public string Station = "";
    public int StationLevel;
    public IReadOnlyList<CraftableNowMaterial> Materials = Array.Empty<CraftableNowMaterial>();
    public CraftableNowStatus Status;
    /// <summary>
    /// The sum of Missing over all materials, used as the second ranking key.
    /// </summary>
    public long MissingUnits;
}

public sealed class CraftableNowResult
{
    public IReadOnlyList<CraftableNowEntry> Entries = Array.Empty<CraftableNowEntry>();
    /// <summary>
    /// Counts every recipe examined, including those skipped by filters; the MaximumRecipes cap is
    /// checked against this count.
    /// </summary>
    public int RecipesVisited;
    /// <summary>
    /// The number of kept entries before the result cap is applied.
    /// </summary>
    public int TotalMatches;
    /// <summary>
    /// Set when the recipe cap stops the walk or when more entries matched than the result cap
    /// allows.
    /// </summary>
    public bool Truncated;
}

/// <summary>Deterministic read-only recipe evaluation; it never changes game state.</summary>
public static class CraftableNowRules
{
    private static long Held(CraftableNowFacts facts, string item)
    {
        int inventory = 0, backpack = 0;
        // An absent item leaves zero and a null dictionary is skipped, so missing data counts as
        // nothing held.
        facts.Inventory?.TryGetValue(item, out inventory);
        facts.Backpack?.TryGetValue(item, out backpack);
        // Negative counts are clamped to zero before the long sum.
        return Math.Max(0L, inventory) + Math.Max(0L, backpack);
    }

    private static bool Gatherable(KnowledgeBase kb, string item)
    {
        // An item is gatherable if any pickable yields it with a positive maximum and a positive
        // chance; each call scans every pickable.
        return kb.Pickables.Any(p => p.Yields.Any(y => y.Item == item && y.Max > 0 && y.Chance > 0f));
    }

    public static CraftableNowResult Evaluate(KnowledgeBase kb, CraftableNowFacts facts,
        CraftableNowOptions options = null)
    {
        if (kb == null) throw new ArgumentNullException(nameof(kb));
        if (facts == null) throw new ArgumentNullException(nameof(facts));
        options ??= new CraftableNowOptions();
        // Clamping keeps out-of-range options usable: MaximumResults 0 becomes 1, and 1000 becomes
        // 256.
        int recipeCap = Math.Max(1, Math.Min(10000, options.MaximumRecipes));
        int resultCap = Math.Max(1, Math.Min(256, options.MaximumResults));
        int maximumMissing = Math.Max(0, Math.Min(100, options.MaximumMissingUnits));
        int maximumKinds = Math.Max(0, Math.Min(16, options.MaximumMissingKinds));
        var result = new CraftableNowResult();
        var entries = new List<CraftableNowEntry>();
        // Ordinal id order keeps visits, the recipe cap and tie-breaking deterministic whatever
        // order the knowledge base holds.
        foreach (var recipe in kb.Recipes.OrderBy(r => r.Id, StringComparer.Ordinal))
        {
            // Truncated set here means recipes beyond the cap were never visited.
            if (result.RecipesVisited >= recipeCap) { result.Truncated = true; break; }
            result.RecipesVisited++;
            // Skips upgrade-only recipes, recipes that make nothing, recipes without ingredients,
            // and outputs that are unknown or carry a DLC tag.
            if (recipe.UpgradeOnly || recipe.Amount < 1 || recipe.Ingredients.Count == 0) continue;
            if (!kb.TryGetItem(recipe.Output, out var output) || output.Dlc.Length > 0) continue;
            if (!string.IsNullOrEmpty(options.Output) && recipe.Output != options.Output) continue;
            IEnumerable<KbIngredient[]> variants;
            // With OnlyOneIngredient, each positive ingredient is a separate way to craft:
            // ingredients A and B give variants [A] and [B]. Otherwise all positive ingredients
            // form one variant.
            if (recipe.OnlyOneIngredient)
                variants = recipe.Ingredients.Where(i => i.Amount > 0).Select(i => new[] { i });
            else
                variants = new List<KbIngredient[]>{ recipe.Ingredients.Where(i => i.Amount > 0).ToArray() };
            foreach (var variant in variants)
            {
                if (variant.Length == 0) continue;
                // Grouping merges repeated rows of an item, and sorting by item id keeps the
                // material order stable.
                var materials = variant.GroupBy(i => i.Item, StringComparer.Ordinal)
                    .OrderBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g =>
                    {
                        // Amounts are summed as long, so large totals cannot overflow int.
                        long required = g.Sum(i => (long)i.Amount); long held = Held(facts, g.Key);
                        return new CraftableNowMaterial { Item = g.Key, Required = required, Held = held,
                            Missing = Math.Max(0, required - held), HasGatherSource = Gatherable(kb, g.Key) };
                    }).ToList();
                // For a single-ingredient variant, that ingredient's ExtraAmountOnlyOne, clamped
                // to zero, is added to the recipe amount.
                var entry = new CraftableNowEntry { Recipe = recipe.Id, Output = recipe.Output,
                    OutputAmount = recipe.Amount + (recipe.OnlyOneIngredient
                        ? Math.Max(0, variant[0].ExtraAmountOnlyOne) : 0),
                    Station = recipe.Station, StationLevel = recipe.MinStationLevel,
                    Materials = materials.AsReadOnly(), MissingUnits = materials.Sum(m => m.Missing) };
                var missing = materials.Where(m => m.Missing > 0).ToList();
                // With the defaults of 5 units and 2 kinds, missing 3 wood and 2 stone that are
                // both gatherable gives AfterSmallGather. Missing 6 units, a third kind or an
                // ungatherable item gives MissingMaterials.
                entry.Status = missing.Count == 0 ? CraftableNowStatus.Ready
                    : entry.MissingUnits <= maximumMissing && missing.Count <= maximumKinds
                        && missing.All(m => m.HasGatherSource)
                        ? CraftableNowStatus.AfterSmallGather : CraftableNowStatus.MissingMaterials;
                // Station problems override the material status, even Ready. A required level of 0
                // still needs station level 1. Roof and fire needs come from the knowledge base's
                // station record, and a station unknown there counts as unavailable.
                if (recipe.Station.Length > 0)
                {
                    if (facts.Stations == null || !facts.Stations.TryGetValue(recipe.Station, out var station)
                        || station == null) entry.Status = CraftableNowStatus.MissingStation;
                    else if (station.Level < Math.Max(1, recipe.MinStationLevel))
                        entry.Status = CraftableNowStatus.StationLevel;
                    else if (!station.Usable || !kb.TryGetStation(recipe.Station, out var knownStation)
                        || (knownStation.RequireRoof && !station.HasRoof)
                        || (knownStation.RequireFire && !station.HasFire))
                        entry.Status = CraftableNowStatus.StationUnavailable;
                }
                // Unfiltered queries drop everything not craftable now or soon; a filtered query
                // keeps failures so the caller can explain them.
                if (options.Output.Length == 0 && entry.Status != CraftableNowStatus.Ready
                    && entry.Status != CraftableNowStatus.AfterSmallGather) continue;
                entries.Add(entry);
            }
        }
        // Ranks by status enum value, then fewest missing units, then output and recipe id; the
        // joined material ids separate variants of the same recipe.
        var ranked = entries.OrderBy(e => e.Status).ThenBy(e => e.MissingUnits)
            .ThenBy(e => e.Output, StringComparer.Ordinal).ThenBy(e => e.Recipe, StringComparer.Ordinal)
            .ThenBy(e => string.Join("|", e.Materials.Select(m => m.Item)), StringComparer.Ordinal).ToList();
        result.TotalMatches = ranked.Count;
        // The |= keeps a truncation already set by the recipe cap.
        result.Truncated |= ranked.Count > resultCap;
        result.Entries = ranked.Take(resultCap).ToArray();
        return result;
    }
}
