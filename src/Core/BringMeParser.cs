namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;

/// <summary>An item the phrase may name, as the catalogue sees it.</summary>
public sealed class BringMeCandidate
{
    // ---- Construction ------------------------------------------------------
    public BringMeCandidate(
        string prefab,
        string name,
        bool exact,
        int maxStack,
        float unitWeight,
        int slotRoom)
    {
        // A null prefab or name becomes "", never null.
        Prefab = prefab ?? "";
        Name = name ?? "";
        Exact = exact;
        // A stack size of 0 or a negative one becomes 1.
        MaxStack = Math.Max(
            1,
            maxStack);
        // NaN or a negative weight counts as weightless.
        UnitWeight = float.IsNaN(
                         unitWeight)
                     || unitWeight < 0f
            ? 0f
            : unitWeight;
        // Negative slot room becomes 0.
        SlotRoom = Math.Max(
            0,
            slotRoom);
    }

    // ---- Properties --------------------------------------------------------
    public string Prefab { get; }
    public string Name { get; }
    public bool Exact { get; }
    public int MaxStack { get; }
    public float UnitWeight { get; }
    public int SlotRoom { get; }
}

/// <summary>
/// A chest in reach with what it holds; a reserve is kept back in it.
/// </summary>
public sealed class BringMeChest
{
    // ---- Construction ------------------------------------------------------
    public BringMeChest(
        string key,
        float distance,
        int reserve,
        bool verified,
        IReadOnlyDictionary<string, int>? held)
    {
        Key = key ?? "";
        Distance = distance;
        // A negative reserve becomes 0. The same reserve is subtracted from every prefab held in
        // the chest.
        Reserve = Math.Max(
            0,
            reserve);
        Verified = verified;
        // With no contents given, Available returns 0 for every prefab.
        Held = held ?? new Dictionary<string, int>();
    }

    // ---- Properties --------------------------------------------------------
    public string Key { get; }
    public float Distance { get; }
    public int Reserve { get; }
    public bool Verified { get; }
    public IReadOnlyDictionary<string, int> Held { get; }

    /// <summary>Units of the prefab that may be taken after the reserve.</summary>
    public int Available(
        string prefab)
    {
        // Holding 50 with a reserve of 10 gives 40; holding 5 with a reserve of 10 gives 0; an
        // absent prefab gives 0.
        return Held.TryGetValue(
            prefab,
            out var amount)
            ? Math.Max(
                0,
                amount - Reserve)
            : 0;
    }
}

/// <summary>One pickup: so many units of a prefab from one chest.</summary>
public sealed class BringMeLeg
{
    internal BringMeLeg(
        string chest,
        string prefab,
        int units)
    {
        Chest = chest;
        Prefab = prefab;
        Units = units;
    }

    public string Chest { get; }
    public string Prefab { get; }
    public int Units { get; }
}

/// <summary>
/// Bounds of one bring-me errand.
/// </summary>
public static class BringMeLimits
{
    public const float DefaultCommanderRange = 60f;
    public const float MinimumCommanderRange = 10f;
    public const float MaximumCommanderRange = 200f;
    public const float ChestReach = 40f;
    /// <summary>
    /// This matches the parser's MaximumAmount of 999, but it is a separate constant.
    /// </summary>
    public const int MaximumUnits = 999;
    public const int MaximumLegs = 6;
    public const float FetchSeconds = 240f;
    public const float ReturnSeconds = 120f;
    public const float HandoverSeconds = 20f;
    public const float TotalSeconds = 420f;
    public const float TaskSeconds = 120f;
    public const int HandoverTries = 4;
    public const float PackFraction = 0.85f;

    /// <summary>Distance at which the companion stops by the player.</summary>
    public const float StopDistance = 2f;

    /// <summary>How far the hand-over may reach.</summary>
    public const float HandRange = 2.6f;

    /// <summary>Health share below which the errand counts as in danger.</summary>
    public const float PerilHealthShare = 0.3f;

    public static float ClampRange(
        float value)
    {
        // NaN gives 60; other values are clamped to 10..200, so 5 becomes 10, 500 becomes 200, and
        // positive infinity becomes 200.
        return float.IsNaN(
            value)
            ? DefaultCommanderRange
            : Math.Max(
                MinimumCommanderRange,
                Math.Min(
                    MaximumCommanderRange,
                    value));
    }
}

/// <summary>
/// What the gate checks before a bring-me errand may start.
/// </summary>
public readonly struct BringMeGateFacts
{
    public readonly bool Enabled;
    public readonly bool CommanderLocal;
    public readonly bool Danger;
    public readonly bool Busy;
    public readonly bool EconomyReady;
    public readonly float CommanderDistance;
    public readonly float CommanderRange;

    public BringMeGateFacts(
        bool enabled,
        bool commanderLocal,
        bool danger,
        bool busy,
        bool economyReady,
        float commanderDistance,
        float commanderRange)
    {
        Enabled = enabled;
        CommanderLocal = commanderLocal;
        Danger = danger;
        Busy = busy;
        EconomyReady = economyReady;
        CommanderDistance = commanderDistance;
        CommanderRange = commanderRange;
    }
}
