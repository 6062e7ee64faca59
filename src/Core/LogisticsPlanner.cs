/*
 * Defines the data that goes into and comes out of logistics planning: inventory items, a tuning
 * policy, and the deposit and restock plans. Each plan copies its move and unplaced lists into
 * read-only arrays when it is built, so later edits to those lists do not reach it. The Kept
 * dictionary is stored as passed, not copied. The constructors for moves, unplaced entries,
 * shortfalls and plans are internal, so only this assembly can build them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class LogisticsItem
{
    public string Prefab { get; }
    public int Units { get; }
    public StorageCategory Category { get; }
    public bool Equipped { get; }
    public bool Quest { get; }
    public bool Potion { get; }
    public float UnitWeight { get; }
    public LogisticsItem(string prefab, int units, StorageCategory category,
        bool equipped = false, bool quest = false, bool potion = false, float unitWeight = 1f)
    {
        // A null prefab becomes an empty string so later code never sees null. Units and weight
        // are stored without range checks.
        Prefab = prefab ?? ""; Units = units; Category = category;
        Equipped = equipped; Quest = quest; Potion = potion; UnitWeight = unitWeight;
    }
}

/// <summary>
/// Holds default reserves, fractions and a leg limit. The fields are public and mutable, so a
/// caller can tune a policy instance before using it.
/// </summary>
public sealed class LogisticsPolicy
{
    public int FoodReserve = 4;
    public int AmmoReserve = 30;
    public int PotionReserve = 2;
    public int GearKeep = 1;
    public float TripFraction = 0.9f;
    public float ResumeFraction = 0.6f;
    public float RestockFraction = 0.9f;
    public bool AllowMixedChests = true;
    public int MaximumLegs = 6;
}

public sealed class LogisticsMove
{
    public string Source { get; }
    public string Chest { get; }
    public string Prefab { get; }
    public int Units { get; }
    public LogisticsReason Reason { get; }
    internal LogisticsMove(string source, string chest, string prefab, int units, LogisticsReason reason)
    { Source = source; Chest = chest; Prefab = prefab; Units = units; Reason = reason; }
}

public sealed class LogisticsUnplaced
{
    public string Prefab { get; }
    public int Units { get; }
    public LogisticsUnplacedReason Reason { get; }
    internal LogisticsUnplaced(string prefab, int units, LogisticsUnplacedReason reason)
    { Prefab = prefab; Units = units; Reason = reason; }
}

public sealed class LogisticsDepositPlan
{
    public IReadOnlyList<LogisticsMove> Moves { get; }
    public IReadOnlyList<LogisticsUnplaced> Unplaced { get; }
    public IReadOnlyDictionary<string, int> Kept { get; }
    /// <summary>
    /// TotalUnits sums every move again on each read. Any is true only when at least one move
    /// exists.
    /// </summary>
    public int TotalUnits => Moves.Sum(m => m.Units); public bool Any => Moves.Count > 0;
    /// <summary>
    /// Gives the distinct chest names, compared ordinally, so names that differ only in case count
    /// as different chests. A new array is built on each read.
    /// </summary>
    public IReadOnlyList<string> Chests => Moves.Select(m => m.Chest).Distinct(StringComparer.Ordinal).ToArray();
    internal LogisticsDepositPlan(List<LogisticsMove> moves, List<LogisticsUnplaced> unplaced,
        SortedDictionary<string, int> kept)
    { Moves = Array.AsReadOnly(moves.ToArray()); Unplaced = Array.AsReadOnly(unplaced.ToArray()); Kept = kept; }
}

public sealed class LogisticsNeed
{
    public string Label { get; }
    public IReadOnlyList<string> Prefabs { get; }
    public int Units { get; }
    public float UnitWeight { get; }
    /// <summary>
    /// A null label becomes an empty string and a null prefab list becomes an empty array. Units
    /// and weight are stored without checks.
    /// </summary>
    public LogisticsNeed(string label, IReadOnlyList<string> prefabs, int units, float unitWeight = 1f)
    { Label = label ?? ""; Prefabs = prefabs ?? Array.Empty<string>(); Units = units; UnitWeight = unitWeight; }
}

public sealed class LogisticsShort
{
    public string Label { get; } public int Units { get; } public bool ByWeight { get; }
    internal LogisticsShort(string label, int units, bool byWeight) { Label = label; Units = units; ByWeight = byWeight; }
}

public sealed class LogisticsRestockPlan
{
    public IReadOnlyList<LogisticsMove> Moves { get; }
    public IReadOnlyList<LogisticsShort> Short { get; }
    public bool Any => Moves.Count > 0;
    /// <summary>
    /// The missing list is copied and exposed through the Short property.
    /// </summary>
    internal LogisticsRestockPlan(List<LogisticsMove> moves, List<LogisticsShort> missing)
    { Moves = Array.AsReadOnly(moves.ToArray()); Short = Array.AsReadOnly(missing.ToArray()); }
}
