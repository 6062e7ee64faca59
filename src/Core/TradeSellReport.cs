/*
 * Keeps a fixed coin value for each valuable and a permission that decides how many units of each
 * held valuable may be sold. Sellable walks a map of held counts and asks Units for each entry.
 * Units checks Allows against the valuables table and subtracts the count kept back, and only
 * positive results are returned.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The valuables a trader buys and what each one is worth in coins.</summary>
public static class TradeValuables
{
    public const string Coin = "Coins";

    static KeyValuePair<string, int> V(string item, int value) => new KeyValuePair<string, int>(item, value);

    /// <summary>
    /// A case-sensitive linear search of All; an item not in the table is worth 0, which makes
    /// IsValuable false.
    /// </summary>
    public static int ValueOf(string item)
    {
        foreach (var v in All) if (string.Equals(v.Key, item, System.StringComparison.Ordinal)) return v.Value;
        return 0;
    }
    public static bool IsValuable(string item) => ValueOf(item) > 0;

    public static readonly KeyValuePair<string, int>[] All =
    {
        V("Amber", 5),
        V("AmberPearl", 10),
        V("AncientCoin", 10),
        V("AncientGemstoneBlack", 175),
        V("AncientGemstoneGreen", 55),
        V("AncientGemstoneOrange", 95),
        V("AncientGemstonePurple", 135),
        V("Ruby", 20),
        V("SilverNecklace", 30),
    };
}

/// <summary>Which valuables may be sold, and how many of each are kept back.</summary>
public sealed class SellPermission
{
    public bool AllValuables;
    public readonly HashSet<string> Items = new HashSet<string>(StringComparer.Ordinal);
    public readonly Dictionary<string, int> Keep = new Dictionary<string, int>(StringComparer.Ordinal);

    public bool Granted => AllValuables || Items.Count > 0;

    /// <summary>
    /// Even with AllValuables set, only items in the valuables table are allowed.
    /// </summary>
    public bool Allows(string item) => TradeValuables.IsValuable(item) && (AllValuables || Items.Contains(item));

    /// <summary>
    /// A negative keep counts as 0. Holding 7 with a keep of 3 gives 4; a keep of 10 gives 0, never
    /// a negative number.
    /// </summary>
    public int Units(string item, int held)
    {
        if (!Allows(item)) return 0;
        int keep = Keep.TryGetValue(item, out var k) ? Math.Max(0, k) : 0;
        return Math.Max(0, held - keep);
    }

    public Dictionary<string, int> Sellable(IDictionary<string, int> held)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // A null map yields an empty result rather than an exception.
        if (held == null) return result;
        foreach (var h in held)
        {
            int units = Units(h.Key, h.Value);
            if (units > 0) result[h.Key] = units;
        }
        return result;
    }

    public void Clear()
    {
        AllValuables = false;
        Items.Clear();
        Keep.Clear();
    }
}
