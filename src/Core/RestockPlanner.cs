/*
 * Converts a readiness profile into a list of restock needs, using the role item lists to decide
 * which prefabs can fill each need. ActivityOf maps a trip kind to a readiness activity, and any
 * kind not listed is treated as local work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class LogisticsRoleItems
{
    /// <summary>
    /// These lists are empty by default, and FromProfile adds no need for a role whose list is
    /// empty.
    /// </summary>
    public IReadOnlyList<string> Food = Array.Empty<string>();
    public IReadOnlyList<string> Arrows = Array.Empty<string>();
    public IReadOnlyList<string> HealthPotions = Array.Empty<string>();
    public IReadOnlyList<string> Tools = Array.Empty<string>();
    public float FoodWeight = .5f;
    public float ArrowWeight = .1f;
    public float PotionWeight = 1f;
    public float ToolWeight = 2f;
}

public static class BaseLogisticsNeeds
{
    public static ReadinessActivity ActivityOf(TripKind kind) => kind switch
    {
        TripKind.Hunt => ReadinessActivity.Hunt,
        TripKind.Boss => ReadinessActivity.BossFight,
        TripKind.Dungeon => ReadinessActivity.Dungeon,
        TripKind.Mining => ReadinessActivity.MiningTrip,
        TripKind.Travel => ReadinessActivity.LongTravel,
        _ => ReadinessActivity.LocalWork
    };

    public static List<LogisticsNeed> FromProfile(ReadinessProfile profile, LogisticsRoleItems roles, bool hasBow, ToolKind toolKind)
    {
        var needs = new List<LogisticsNeed>();
        // A null profile or a null roles object returns an empty list instead of throwing.
        if (profile is null || roles is null) return needs;

        // The maximum is used when it is positive, otherwise the minimum. For example, Max 0 and
        // Min 3 give 3 food units, and the amount is capped at 100.
        int food = profile.MaxFoodUnits > 0 ? profile.MaxFoodUnits : profile.MinFoodUnits;
        if (food > 0 && roles.Food.Count > 0) needs.Add(new LogisticsNeed("logistics.need.food", roles.Food, Math.Min(food, 100), roles.FoodWeight));

        int ammo = profile.MaxArrows > 0 ? profile.MaxArrows : profile.MinArrows;
        // Arrows are requested only when a bow is held, and the amount is capped at 200.
        if (hasBow && ammo > 0 && roles.Arrows.Count > 0) needs.Add(new LogisticsNeed("logistics.need.arrows", roles.Arrows, Math.Min(ammo, 200), roles.ArrowWeight));

        // Only the minimum potion count is used, capped at 20.
        if (profile.MinHealthPotions > 0 && roles.HealthPotions.Count > 0)
            needs.Add(new LogisticsNeed("logistics.need.potions", roles.HealthPotions, Math.Min(profile.MinHealthPotions, 20), roles.PotionWeight));

        // A tool need is always exactly one unit, added only when a tool kind is set and tool
        // severity is Useful or higher.
        if (toolKind != ToolKind.None && profile.ToolSeverity >= ReadinessSeverity.Useful && roles.Tools.Count > 0)
            needs.Add(new LogisticsNeed("logistics.need.tool", roles.Tools, 1, roles.ToolWeight));

        return needs;
    }
}
