/*
 * Models the craft and order pickers. Rank filters and orders choice items for a search string,
 * and Step, StepText and Preset move an order quantity within 1..20. OrderPhrase joins a verb, the
 * clamped quantity and the item name into the order text. Query folding and scoring come from
 * UiSuggestionRules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One visual row in the craft pick grid.
/// Caption marks a heading; continued marks a row that does not begin a group.</summary>
public sealed class UiCraftPickLine
{
    public UiCraftPickGroup Group;
    public readonly List<UiCraftPick> Items = new();
    public bool Caption;
    public bool Continued;
}

/// <summary>One item in the craft pick grid with its group.</summary>
public readonly struct UiCraftPick
{
    public readonly string Prefab;
    public readonly UiCraftPickGroup Group;

    public UiCraftPick(string prefab, UiCraftPickGroup group)
    {
        Prefab = prefab;
        Group = group;
    }
}

public sealed class UiChoiceItem
{
    public string Id = "";
    public string Display = "";
    public bool Pinned;
    /// <summary>Nonzero when the item has a route; without one only a pinned item is shown.</summary>
    public byte Route;
    public bool NeedsTool;
    public int Tier;
    /// <summary>
    /// Breaks ties between equally scored unpinned items in Rank, with more sources first.
    /// </summary>
    public int Sources;
}

public static class UiChoiceModel
{
    public const int MaximumVisible = 24;
    public const int MinimumQuantity = 1;
    public const int MaximumQuantity = 20;
    public static readonly int[] QuantityPresets = { 1, 5, 10, 20 };

    public static List<UiChoiceItem> Rank(
        IEnumerable<UiChoiceItem> items, string filter, int maximum = MaximumVisible)
    {
        var result = new List<UiChoiceItem>();
        if (items == null) return result;
        // The visible count is clamped to 1..200, so a zero or negative maximum still shows one
        // item.
        maximum = Math.Max(1, Math.Min(maximum, 200));
        string query = UiSuggestionRules.Fold(filter);
        var pinned = new List<UiChoiceItem>();
        var ranked = new List<(UiChoiceItem Item, int Score)>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (UiChoiceItem? item in items)
        {
            // Items with a null or blank id are dropped, and a repeated id keeps only its first
            // occurrence.
            if (item == null || string.IsNullOrWhiteSpace(item.Id) || !ids.Add(item.Id)) continue;
            // Items without a route are shown only when pinned.
            if (item.Route == 0 && !item.Pinned) continue;
            // With an empty query every item scores 1 and none is filtered out. Otherwise the
            // better of the display and id scores counts, and a score of 0 or less drops the item.
            int score = query.Length == 0 ? 1 : Math.Max(
                UiSuggestionRules.Score(query, item.Display ?? ""), UiSuggestionRules.Score(query, item.Id));
            if (query.Length != 0 && score <= 0) continue;
            if (item.Pinned) pinned.Add(item);
            else ranked.Add((item, score));
        }

        // Pinned items are reordered by score only when there is a query.
        if (query.Length != 0)
            pinned.Sort((a, b) => Math.Max(
                    UiSuggestionRules.Score(query, b.Display ?? ""), UiSuggestionRules.Score(query, b.Id))
                .CompareTo(Math.Max(
                    UiSuggestionRules.Score(query, a.Display ?? ""), UiSuggestionRules.Score(query, a.Id))));

        // Unpinned items are ordered by higher score, then more sources, then display name
        // ignoring case, then id ordinally.
        ranked.Sort((a, b) =>
        {
            int score = b.Score.CompareTo(a.Score);
            if (score != 0) return score;
            int sources = b.Item.Sources.CompareTo(a.Item.Sources);
            if (sources != 0) return sources;
            int values = string.Compare(a.Item.Display, b.Item.Display, StringComparison.OrdinalIgnoreCase);
            return values == 0 ? string.CompareOrdinal(a.Item.Id, b.Item.Id) : values;
        });
        // Pinned items come first.
        foreach (UiChoiceItem item in pinned)
        {
            if (result.Count >= maximum) break;
            result.Add(item);
        }
        foreach ((UiChoiceItem Item, int Score) row in ranked)
        {
            if (result.Count >= maximum) break;
            result.Add(row.Item);
        }

        return result;
    }

    public static int Step(int value, int delta, int min = MinimumQuantity, int max = MaximumQuantity)
    {
        if (max < min) max = min;
        // Adding in long avoids overflow, so Step(int.MaxValue, 1) clamps to 20 instead of
        // wrapping. A max below min is raised to min.
        long next = (long)value + delta;
        return (int)Math.Max(min, Math.Min(max, next));
    }

    public static string StepText(
        string text, int delta, int fallback = 20, int min = MinimumQuantity, int max = MaximumQuantity)
    {
        // NumberStyles.None rejects signs and surrounding spaces, so -3 or " 7" falls back to 20,
        // while 7 with delta 1 gives 8.
        int value = int.TryParse(
            text, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ? parsed : fallback;
        return Step(value, delta, min, max).ToString(CultureInfo.InvariantCulture);
    }

    public static int Preset(int value, int direction)
    {
        // Going up returns the first preset above the value, and going down the last preset below
        // it, stopping at the ends. So 7 goes up to 10 and down to 5, 20 going up stays 20, and 1
        // going down stays 1.
        if (direction >= 0)
        {
            foreach (int preset in QuantityPresets)
                if (preset > value) return preset;
            return QuantityPresets[^1];
        }

        for (int index = QuantityPresets.Length - 1; index >= 0; index--)
            if (QuantityPresets[index] < value) return QuantityPresets[index];
        return QuantityPresets[0];
    }

    public static string OrderPhrase(string verb, int quantity, string display)
    {
        quantity = Math.Max(MinimumQuantity, Math.Min(MaximumQuantity, quantity));
        // A blank verb is replaced by the first starter verb. For example, make with quantity 25
        // and display " Arrow " gives make 20 Arrow.
        string safeVerb = string.IsNullOrWhiteSpace(verb) ? UiSuggestionRules.StarterVerbs[0] : verb.Trim();
        return safeVerb + " " + quantity.ToString(CultureInfo.InvariantCulture) + " " + (display ?? "").Trim();
    }
}
