using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The food reserve per item: what may never be fed away.</summary>
public static class FeedReserve
{
    /// <summary>Items that are always reserved; catalogued items are added by
    /// the caller.</summary>
    public static readonly string[] SowingItems =
    {
        "CarrotSeeds", "TurnipSeeds", "OnionSeeds",
        "Carrot", "Turnip", "Onion", "Barley", "Flax",
    };

    /// <summary>Default reserve units per item.</summary>
    public const int Default = 10;

    /// <summary>Interface Maximum.</summary>
    public const int Maximum = 100;

    /// <summary>Interface Clamp.</summary>
    public static int Clamp(int units) => units < 0 ? 0 : (units > Maximum ? Maximum : units);

    /// <summary>Per item, the fixed items plus every catalogued item, each at
    /// the clamped count (0 = nothing reserved).</summary>
    public static Dictionary<string, int> Build(IEnumerable<string>? catalogSeeds, int perItem)
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        var units = Clamp(perItem);
        // A clamped zero reserves nothing at all, not even the sowing items.
        if (units == 0) return map;
        foreach (var item in SowingItems) map[item] = units;
        if (catalogSeeds != null)
            foreach (var item in catalogSeeds)
                if (!string.IsNullOrEmpty(item)) map[item] = units;
        return map;
    }

    /// <summary>Reserve units of a food from a per-item map (0 without the
    /// map).</summary>
    public static int Of(IReadOnlyDictionary<string, int>? reserve, string food)
        => reserve != null && reserve.TryGetValue(food, out var v) && v > 0 ? v : 0;

    /// <summary>Feed spendable without touching the reserve: pack and chest
    /// together, less the reserve (0 at least).</summary>
    public static int Spendable(int pack, int chest, int reserve)
    {
        // Negative inputs count as zero, and the long sum cannot overflow. Example: pack 12 and
        // chest 5 with reserve 10 leave 7.
        var left = (long)System.Math.Max(0, pack) + System.Math.Max(0, chest) - System.Math.Max(0, reserve);
        return left <= 0 ? 0 : (int)System.Math.Min(int.MaxValue, left);
    }
}
