using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>An item a trip is short of: what it is to have against what the pack holds.</summary>
public sealed class CampGatherItem
{
    public string Item = "";
    public int Target;
    public int Held;
    /// <summary>
    /// Never negative: holding more than the target gives 0.
    /// </summary>
    public int Lack { get { return Math.Max(0, Target - Held); } }
}

/// <summary>The split of a campfire's missing materials into what can be gathered and what cannot.</summary>
public sealed class CampShopping
{
    public readonly List<CampGatherItem> Items = new List<CampGatherItem>();
    public readonly List<ArchMissing> Unobtainable = new List<ArchMissing>();
    public bool Empty { get { return Items.Count == 0 && Unobtainable.Count == 0; } }
}

public static class CampGather
{
    /// <summary>The most lines one shopping list holds.</summary>
    public const int MaximumItems = 8;
    /// <summary>The largest target a line may have and still be gathered.</summary>
    public const int MaximumTarget = 1000;

    /// <summary>The order in which items are shopped for.</summary>
    static readonly string[] Order = new[] { "Wood", "Stone", "RoundLog", "FineWood", "Resin", "Flint" };

    /// <summary>The missing materials, shopped: at most <see cref="MaximumItems"/> lines and no target past <see cref="MaximumTarget"/>.</summary>
    public static CampShopping Split(IEnumerable<ArchMissing> missing, Func<string, bool> canGather)
    {
        var shopping = new CampShopping();
        if (missing == null) return shopping;
        // Null lines, unnamed lines and lines with no lack are dropped. The rest sort by Order,
        // then by ordinal name.
        foreach (var m in missing.Where(x => x != null && x.Item.Length > 0 && x.Lack > 0)
            .OrderBy(x => Rank(x.Item)).ThenBy(x => x.Item, StringComparer.Ordinal))
        {
            // The cap counts both lists; once 8 lines are placed, later ones are not looked at.
            if (shopping.Items.Count + shopping.Unobtainable.Count >= MaximumItems) break;
            // A need of 0 or above 1000 goes to Unobtainable even when the item can be gathered.
            if (canGather != null && canGather(m.Item) && m.Need > 0 && m.Need <= MaximumTarget)
            {
                shopping.Items.Add(new CampGatherItem { Item = m.Item, Target = m.Need, Held = Math.Max(0, m.Have) });
            }
            else
            {
                shopping.Unobtainable.Add(m);
            }
        }
        return shopping;
    }

    static int Rank(string item)
    {
        var at = Array.IndexOf(Order, item);
        // Items not in Order rank after all listed ones (rank 6), then sort by name.
        return at >= 0 ? at : Order.Length;
    }

    public static CampGatherDecision Decide(CampShopping shopping)
    {
        if (shopping == null || shopping.Empty) return CampGatherDecision.Nothing;
        // Any ungatherable line asks first, even when other lines could be gathered.
        if (shopping.Unobtainable.Count > 0) return CampGatherDecision.Ask;
        return shopping.Items.Count > 0 ? CampGatherDecision.Gather : CampGatherDecision.Nothing;
    }

    /// <summary>The first line still short, in list order, with its held count refreshed; null when the list is met.</summary>
    public static CampGatherItem Next(CampShopping shopping, Func<string, int> held)
    {
        if (shopping == null) return null;
        foreach (var item in shopping.Items)
        {
            // Held is refreshed on every line up to the first short one. held must not be null.
            item.Held = Math.Max(0, held(item.Item));
            if (item.Held < item.Target) return item;
        }
        return null;
    }

    /// <summary>A line's target clamped to <see cref="MaximumTarget"/>, but never below what is already held.</summary>
    public static int Target(CampGatherItem item)
    {
        // Target 1500 with 10 held gives 1000; with 1200 held it gives 1200.
        return Math.Max(Math.Min(item.Target, MaximumTarget), item.Held);
    }

    /// <summary>True when the seconds spent are not a number or have reached the gathering budget.</summary>
    public static bool OverBudget(double secondsSpent)
    {
        // A NaN time counts as over budget, so a broken timer still ends gathering.
        return double.IsNaN(secondsSpent) || secondsSpent >= CampKeeping.MaximumGatherSeconds;
    }
}
