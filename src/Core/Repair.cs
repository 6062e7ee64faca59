/*
 * Decides whether a companion may repair a worn item, which item comes first and whether a station
 * fits it, working from plain snapshots of items and stations. RepairRules turns RepairItemFacts
 * and RepairStationFacts into a RepairReason. SelectItem walks an IRepairWorld's items, applies
 * ItemVerdict and then the RepairLedger's per-item cooldown, and keeps the best candidate.
 * RepairLedger also rations errands per task by count and by a gap after each ended errand.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;

public readonly struct RepairItemFacts
{
    public string Key { get; }
    public string Name { get; }
    public RepairKind Kind { get; }
    public bool UsesDurability { get; }
    public bool CanBeRepaired { get; }
    public bool QuestItem { get; }
    public float Durability { get; }
    public float MaxDurability { get; }
    public bool HasRecipe { get; }
    public string RepairStation { get; }
    public string CraftStation { get; }
    public int MinStationLevel { get; }
    public bool LowerWorldLevel { get; }
    public bool RequiredByTask { get; }

    public RepairItemFacts(
        string key,
        string name,
        RepairKind kind,
        bool usesDurability,
        bool canBeRepaired,
        bool questItem,
        float durability,
        float maxDurability,
        bool hasRecipe,
        string repairStation,
        string craftStation,
        int minStationLevel,
        bool lowerWorldLevel,
        bool requiredByTask)
    {
        Key = key ?? "";
        Name = name ?? "";
        Kind = kind;
        UsesDurability = usesDurability;
        CanBeRepaired = canBeRepaired;
        QuestItem = questItem;
        Durability = durability;
        MaxDurability = maxDurability;
        HasRecipe = hasRecipe;
        RepairStation = repairStation ?? "";
        CraftStation = craftStation ?? "";
        MinStationLevel = minStationLevel;
        LowerWorldLevel = lowerWorldLevel;
        RequiredByTask = requiredByTask;
    }

    /// <summary>
    /// Requires finite values, a positive maximum and durability below it. UsesDurability false,
    /// NaN or a zero maximum all count as not worn.
    /// </summary>
    public bool Worn => UsesDurability
                        && RepairRules.Finite(Durability)
                        && RepairRules.Finite(MaxDurability)
                        && MaxDurability > 0f
                        && Durability < MaxDurability;

    /// <summary>
    /// Looks only at durability at or below zero, not at the maximum; IsLow tests Worn before this.
    /// </summary>
    public bool Broken => UsesDurability && RepairRules.Finite(Durability) && Durability <= 0f;

    public float Fraction
    {
        get
        {
            // Invalid data reports 1 so it never looks worn. Otherwise the result is clamped to
            // 0..1: 30 of 150 gives 0.2, and a negative durability gives 0.
            if (!UsesDurability || !RepairRules.Finite(Durability) || !RepairRules.Finite(MaxDurability) || MaxDurability <= 0f)
                return 1f;
            return Math.Max(0f, Math.Min(1f, Durability / MaxDurability));
        }
    }
}

public readonly struct RepairStationFacts
{
    public int Id { get; }
    public string Name { get; }
    public int Level { get; }
    public float Distance { get; }
    public float UseDistance { get; }
    public bool CanRepair { get; }
    public bool Usable { get; }
    public bool Allowed { get; }

    public RepairStationFacts(int id, string name, int level, float distance, float useDistance, bool canRepair, bool usable, bool allowed)
    {
        Id = id;
        Name = name ?? "";
        Level = level;
        Distance = distance;
        UseDistance = useDistance;
        CanRepair = canRepair;
        Usable = usable;
        Allowed = allowed;
    }

    /// <summary>
    /// In use only when strictly closer than the use distance. A NaN, infinite or non-positive use
    /// distance means not in use.
    /// </summary>
    public bool InUse => RepairRules.Finite(Distance) && RepairRules.Finite(UseDistance) && UseDistance > 0f && Distance < UseDistance;
}

public static class RepairRules
{
    public const float LowFraction = 0.2f;

    public const float StationSearchRadius = 40f;

    public const float StandingSearchRadius = 25f;

    public const float HoldSeconds = 1f;

    public const float ErrandSeconds = 120f;

    public const int ErrandsPerTask = 3;

    public const int MaximumItemsPerErrand = 8;

    public const float ErrandGapSeconds = 25f;

    public const float ItemIntervalSeconds = 60f;

    public const float ItemWindowSeconds = 900f;

    public const int ItemRepairsPerWindow = 3;

    public const float ApproachProgressMeters = 0.4f;

    public const float ApproachStallSeconds = 8f;

    public const int NativeStationLevelCap = 4;

    public static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    public static bool ErrandSurvivesReset(
        RepairPermission permission,
        bool running,
        long errandCommand,
        long currentCommand,
        long errandOwner,
        long currentOwner,
        bool ownedHere)
    {
        // An errand outlives a reset only if it is running, owned here and came from an explicit
        // order, and if its nonzero command id and its owner still match the current ones. A zero
        // command id never survives.
        return running && ownedHere
                       && permission == RepairPermission.Order
                       && errandCommand != 0
                       && errandCommand == currentCommand
                       && errandOwner == currentOwner;
    }

    public static bool IsLow(in RepairItemFacts item)
    {
        if (!item.Worn)
            return false;
        // Low means worn and either broken or at most 20% of maximum: 20 of 100 is low, 21 of 100
        // is not.
        return item.Broken || item.Fraction <= LowFraction;
    }

    public static bool Matches(RepairScope scope, RepairKind kind)
    {
        // Gear matches anything but tools. Any other scope than All and Gear, unknown values
        // included, matches tools only.
        return scope switch
        {
            RepairScope.All => true,
            RepairScope.Gear => kind != RepairKind.Tool,
            _ => kind == RepairKind.Tool,
        };
    }

    public static RepairReason ItemVerdict(in RepairItemFacts item, RepairPermission permission, RepairScope scope)
    {
        // The checks run in this order, so an item that cannot be repaired reports NotRepairable
        // even under Forbidden.
        if (!item.UsesDurability || !item.CanBeRepaired || item.QuestItem)
            return RepairReason.NotRepairable;
        if (!item.Worn)
            return RepairReason.NothingToRepair;

        // Order accepts any wear within scope. CurrentTask ignores scope but needs the item to be
        // required by the task and low. Standing needs a scope match and a low item. An unknown
        // permission yields NoPermission.
        switch (permission)
        {
            case RepairPermission.Order:
                if (!Matches(scope, item.Kind))
                    return RepairReason.NothingToRepair;
                return RepairReason.Ok;
            case RepairPermission.CurrentTask:
                if (!item.RequiredByTask)
                    return RepairReason.NoPermission;
                return IsLow(item) ? RepairReason.Ok : RepairReason.NotWornEnough;
            case RepairPermission.Standing:
                if (!Matches(scope, item.Kind))
                    return RepairReason.NothingToRepair;
                return IsLow(item) ? RepairReason.Ok : RepairReason.NotWornEnough;
            case RepairPermission.Forbidden:
                return RepairReason.Forbidden;
            default:
                return RepairReason.NoPermission;
        }
    }

    public static RepairReason StationVerdict(in RepairItemFacts item, in RepairStationFacts station)
    {
        // The first failing check wins, in this order: recipe, station kind, level, repair
        // ability, usability, permission. An item marked LowerWorldLevel skips the name match and
        // accepts any station.
        if (!item.HasRecipe || (item.RepairStation.Length == 0 && item.CraftStation.Length == 0))
            return RepairReason.NoRecipe;
        var named = (item.RepairStation.Length > 0 && item.RepairStation == station.Name)
                    || (item.CraftStation.Length > 0 && item.CraftStation == station.Name);
        if (!named && !item.LowerWorldLevel)
            return RepairReason.StationWrongKind;
        // The station level is capped before comparing, so a level 7 station counts as 4 and fails
        // an item needing 5.
        if (Math.Min(station.Level, NativeStationLevelCap) < item.MinStationLevel)
            return RepairReason.StationLevelTooLow;
        if (!station.CanRepair)
            return RepairReason.StationCannotRepair;
        if (!station.Usable)
            return RepairReason.StationUnusable;
        return station.Allowed ? RepairReason.Ok : RepairReason.StationForbidden;
    }

    public static int SelectItem(
        IRepairWorld world,
        RepairPermission permission,
        RepairScope scope,
        RepairLedger ledger,
        float now,
        out RepairReason reason)
    {
        // Returns the chosen index or -1. On failure, reason is the most informative rejection
        // among all items, e.g. ItemCooldown beats NotWornEnough; with no items it stays
        // NothingToRepair.
        reason = RepairReason.NothingToRepair;
        var best = -1;
        var bestItem = default(RepairItemFacts);
        for (var i = 0; i < world.ItemCount; i++)
        {
            var item = world.GetItem(i);
            var verdict = ItemVerdict(item, permission, scope);
            // The ledger is asked only about items that already pass, so an item that is fine
            // except for its cooldown reports ItemCooldown.
            if (verdict == RepairReason.Ok && !ledger.CanRepair(item.Key, now, out var cooling))
                verdict = cooling;
            if (verdict != RepairReason.Ok)
            {
                reason = MoreInformative(reason, verdict);
                continue;
            }

            if (best < 0 || Better(item, bestItem))
            {
                best = i;
                bestItem = item;
            }
        }

        if (best >= 0)
            reason = RepairReason.Ok;
        return best;
    }

    static bool Better(in RepairItemFacts a, in RepairItemFacts b)
    {
        // Preference runs task-required items first, then the lower durability fraction, then the
        // ordinal key, so ties resolve the same way on each call.
        if (a.RequiredByTask != b.RequiredByTask)
            return a.RequiredByTask;
        var byFraction = a.Fraction.CompareTo(b.Fraction);
        if (byFraction != 0)
            return byFraction < 0;
        return string.CompareOrdinal(a.Key, b.Key) < 0;
    }

    static RepairReason MoreInformative(RepairReason current, RepairReason candidate)
    {
        int Rank(RepairReason r) => r switch
        {
            RepairReason.NoPermission => 4,
            RepairReason.NotWornEnough => 5,
            RepairReason.ItemCooldown => 6,
            RepairReason.Forbidden => 7,
            RepairReason.NotRepairable => 2,
            _ => 1,
        };
        // The higher rank wins and an equal rank keeps the earlier reason. Unlisted reasons such
        // as NothingToRepair rank 1 and never replace a listed one.
        return Rank(candidate) > Rank(current) ? candidate : current;
    }
}

/// <summary>
/// Mutable memory kept across SelectItem calls: repair times per item key, errand counts per task
/// id, and when each task's last errand ended.
/// </summary>
public sealed class RepairLedger
{
    readonly Dictionary<string, List<float>> repairs = new Dictionary<string, List<float>>(StringComparer.Ordinal);

    readonly Dictionary<long, int> errands = new Dictionary<long, int>();

    readonly Dictionary<long, float> lastEnd = new Dictionary<long, float>();

    public void Clear()
    {
        repairs.Clear();
        errands.Clear();
        lastEnd.Clear();
    }

    public int ErrandsOf(long task)
    {
        return errands.TryGetValue(task, out var count) ? count : 0;
    }

    public void RecordRepair(string key, float now)
    {
        if (!repairs.TryGetValue(key, out var times))
            repairs[key] = times = new List<float>();
        times.Add(now);
        Prune(times, now);

        // Past 64 keys, removes the key whose newest repair is the oldest, skipping keys whose
        // lists have pruned to empty.
        if (repairs.Count <= 64)
            return;
        var oldestKey = "";
        var oldest = float.MaxValue;
        foreach (var kv in repairs)
        {
            if (kv.Value.Count == 0)
                continue;
            var last = kv.Value[kv.Value.Count - 1];
            if (last < oldest)
            {
                oldest = last;
                oldestKey = kv.Key;
            }
        }

        repairs.Remove(oldestKey);
    }

    public bool CanRepair(string key, float now, out RepairReason reason)
    {
        reason = RepairReason.Ok;
        if (!repairs.TryGetValue(key, out var times))
            return true;
        Prune(times, now);
        if (times.Count == 0)
            return true;
        // Blocked if the last repair is under 60 s old or three repairs lie in the 900 s window.
        // With repairs at 0, 100 and 200, a fourth waits until more than 900 s have passed since
        // 0.
        if (now - times[times.Count - 1] < RepairRules.ItemIntervalSeconds || times.Count >= RepairRules.ItemRepairsPerWindow)
        {
            reason = RepairReason.ItemCooldown;
            return false;
        }

        return true;
    }

    static void Prune(List<float> times, float now)
    {
        // Also drops times later than now, so a clock that went backwards leaves no item blocked.
        times.RemoveAll(t => now - t > RepairRules.ItemWindowSeconds || t > now);
    }

    public bool TryBeginErrand(long task, float now, out RepairReason reason)
    {
        reason = RepairReason.Ok;
        // Refuses once the task has used its errand budget, or within the gap after its last
        // EndErrand. A time before that recorded end does not block.
        if (errands.TryGetValue(task, out var count) && count >= RepairRules.ErrandsPerTask)
        {
            reason = RepairReason.ErrandBudget;
            return false;
        }

        if (lastEnd.TryGetValue(task, out var ended) && now >= ended && now - ended < RepairRules.ErrandGapSeconds)
        {
            reason = RepairReason.ErrandCooldown;
            return false;
        }

        // For an unseen task TryGetValue leaves count at 0, so the first errand stores 1. The
        // errand counts as soon as it begins.
        errands[task] = count + 1;
        // Above 32 tasks, forgets the count and end time of whichever other task the dictionary
        // enumerates first, so that task's budget starts over.
        if (errands.Count > 32)
        {
            var stale = new List<long>(errands.Keys);
            foreach (var other in stale)
            {
                if (other == task)
                    continue;
                errands.Remove(other);
                lastEnd.Remove(other);
                break;
            }
        }

        return true;
    }

    public void EndErrand(long task, float now)
    {
        lastEnd[task] = now;
    }
}

public readonly struct RepairStep
{
    public RepairStepKind Kind { get; }
    public RepairReason Reason { get; }
    public int ItemIndex { get; }
    public RepairStationFacts Station { get; }

    /// <summary>
    /// An ItemIndex of -1 and a default station mean that none was chosen.
    /// </summary>
    public RepairStep(RepairStepKind kind, RepairReason reason, int itemIndex = -1, RepairStationFacts station = default)
    {
        Kind = kind;
        Reason = reason;
        ItemIndex = itemIndex;
        Station = station;
    }
}
