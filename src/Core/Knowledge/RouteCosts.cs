/*
 * Holds the numeric weights for route estimates, plus three helpers that turn a tier, a
 * DangerLevel and an item amount into cost terms.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

// The constants behind every route estimate, in one place.
public static class RouteCosts
{
    public const double Pickable = 2;
    public const double PickupInPlace = 8;
    public const double PickupInDungeon = 14;
    public const double HarvestBase = 4;
    public const double HarvestPerTier = 1.5;
    public const double ToolShare = 0.35;
    public const double CreatureBase = 5;
    public const double NoKnownPlace = 5000;
    public const double BossBase = 40;
    public const double CraftBase = 2;
    public const double StationShare = 0.25;
    public const double ConvertBase = 3;
    public const double FuelShare = 0.3;
    public const double LootBase = 20;
    public const double LootDungeon = 8;
    public const double TradeBase = 12;
    public const double BuildBase = 3;
    public const double Unreachable = 1000;
    public const double MaximumInefficiency = 30;

    // Grows with the cube of the tier.
    public static double TierCost(int tier)
    {
        // Tier 2 gives 800 and tier 3 gives 2700; tier 0 gives 0, and a negative tier gives a
        // negative cost because nothing clamps it.
        return 100d * tier * tier * tier;
    }

    public static double Danger(DangerLevel level)
    {
        // High reuses the dungeon pickup cost of 14 and Deadly reuses the cap of 30; Unknown and
        // any other value fall to 4, between Low and Moderate.
        return level switch
        {
            DangerLevel.Harmless => 0,
            DangerLevel.Low => 2,
            DangerLevel.Moderate => 6,
            DangerLevel.High => PickupInDungeon,
            DangerLevel.Deadly => MaximumInefficiency,
            _ => 4,
        };
    }

    // Each extra unit adds 15 percent, counting at most twenty units.
    public static double Quantity(int amount)
    {
        // The amount is clamped to 1..20, so 5 gives 1.6, zero or negative gives 1, and 20 or more
        // gives 3.85.
        return 1 + 0.15 * (Math.Min(Math.Max(amount, 1), 20) - 1);
    }
}
