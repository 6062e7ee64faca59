/*
 * Turns a TargetGatherProgress into one Russian or English status sentence. It uses Name for the
 * prefab, a scope phrase and the progress counts, and appends the progress status text unchanged.
 * A null progress yields a fixed "filter unavailable" sentence.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Shared bounded body for native IPC, terminal notification presentation, and runtime display.</summary>
public static class TargetGatherPresentation
{
    public static string Describe(TargetGatherProgress? actual, bool english = false)
    {
        if (actual == null)
            return english
                ? "A confirmed target filter is unavailable."
                : "Подтверждённый фильтр целевого сбора недоступен.";
        var name = Name(actual.CanonicalPrefab, english);
        // Any scope other than FollowingCommander is described as the saved gathering area.
        var scopeText = actual.Scope == TargetGatherScope.FollowingCommander
            ? (english ? "near you" : "рядом с тобой")
            : (english ? "near the saved gathering area" : "в сохранённой области сбора");
        return english
            ? $"Target: {name}, {actual.ConfirmedUnits}/{actual.MaximumUnits} confirmed new units, {actual.RemainingUnits} remaining; {scopeText}. {actual.Status}"
            : $"Собираю только {name}: подтверждено {actual.ConfirmedUnits}/{actual.MaximumUnits} новых единиц, осталось {actual.RemainingUnits}; {scopeText}. {actual.Status}";
    }

    /// <summary>
    /// Maps exactly the seven prefabs that TargetGatherRequest.IsSupportedPrefab accepts, and
    /// throws for anything else. Because the progress constructor enforces that same set, Describe
    /// can rely on this never throwing for a constructed progress.
    /// </summary>
    public static string Name(string prefab, bool english = false) => prefab switch
    {
        "Raspberry" => english ? "raspberries" : "малину",
        "Stone" => english ? "stone" : "камень",
        "Flint" => english ? "flint" : "кремень",
        "Wood" => english ? "wood" : "древесину",
        "Ooze" => english ? "ooze" : "слизь",
        "Dandelion" => english ? "dandelions" : "одуванчики",
        "Blueberries" => english ? "blueberries" : "чернику",
        _ => throw new ArgumentException("Unsupported native target")
    };
}
