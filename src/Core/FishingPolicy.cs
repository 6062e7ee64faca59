using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Operator-set, bounded fishing limits.</summary>
public sealed class FishingPolicy
{
    public bool Enabled;

    /// <summary>A fairness and stop-loss ceiling, not a delivery promise.</summary>
    public int MaximumAttempts = 8;
    public int GoalUnits = 1;

    /// <summary>Protected, explicit positive elapsed intervals. Non-positive or non-finite values are
    /// invalid rather than silently repaired.</summary>
    public double TotalSeconds = 300.0;
    public double StageSeconds = 45.0;
    public double MaximumTravelDistance = 100.0;
    public double StaminaReserve = 10.0;

    /// <summary>
    /// Bounds: attempts 1..32, goal units 1..100000, total seconds up to 86400, and stage seconds
    /// no longer than total. Travel goes up to 10000 and the stamina reserve from 0 to 10000.
    /// Anything outside these makes the policy invalid; nothing here clamps it.
    /// </summary>
    internal bool Valid =>
        MaximumAttempts is >= 1 and <= 32 && GoalUnits is >= 1 and <= 100_000 &&
        FishingRules.Positive(TotalSeconds) && TotalSeconds <= 86_400.0 &&
        FishingRules.Positive(StageSeconds) && StageSeconds <= TotalSeconds &&
        FishingRules.Positive(MaximumTravelDistance) && MaximumTravelDistance <= 10_000.0 &&
        FishingRules.Nonnegative(StaminaReserve) && StaminaReserve <= 10_000.0;

    /// <summary>
    /// Every field is a value type, so the memberwise copy shares nothing with its source.
    /// </summary>
    internal FishingPolicy Copy() => (FishingPolicy)MemberwiseClone();
}

/// <summary>The player's exact fishing sentence, copied into a run.</summary>
public sealed class FishingRequest
{
    public string Fish = "";
    public string Rod = "";
    public string Bait = "";
    /// <summary>
    /// Strings are immutable, so a memberwise copy is independent of the request it came from.
    /// </summary>
    internal FishingRequest Copy() => (FishingRequest)MemberwiseClone();
}

/// <summary>Protected game facts. Prefab is the saved stable key; name is display text.</summary>
public sealed class FishingItemFact
{
    public string Prefab = "";
    public string Kind = "";
    public string Name = "";
    public double Weight;
    public int MaximumStack;
    public string Animation = "";
    public string AmmoFamily = "";
    public string Source = "";
}

/// <summary>Original habitat data with its source.</summary>
public sealed class FishingHabitatFact
{
    public string Fish = "";
    public string SpawnId = "";
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public IReadOnlyCollection<string> Biomes = [];
    /// <summary>Per-spawn habitat window in shipped game data.</summary>
    public double AltitudeMinimum;
    public double AltitudeMaximum;
    public double OceanDepthMinimum;
    public double OceanDepthMaximum;
    public bool Enabled;
    public bool DeveloperDisabled;
    public string Source = "";
}

/// <summary>Validation observations from game-grounded facts.</summary>
public sealed class FishingObservation
{
    public int RodCount;
    public int BaitCount;
    public bool Threat;
    public double Stamina;
    public double CurrentWeight;
    public double MaximumWeight;
    public double CastDistance;
    public string Biome = "";
    public string Fish = "";
    public string Rod = "";
    public string Bait = "";
    public bool? BaitCompatible;
    public string CompatibilitySource = "";
    public bool? DepthEligible;
    public string DepthSource = "";
    public double? MaximumCastReach;
    public string ReachSource = "";
}

/// <summary>Actual pickup result for a specific accepted attempt.</summary>
public sealed class FishingInventoryReceipt
{
    public string ReceiptId = "";
    public string RunId = "";
    public string World = "";
    public string Actor = "";
    public string AttemptToken = "";
    public string Item = "";
    public int Units;
    public long InventoryBefore;
    public long InventoryAfter;
    public bool ActualInventoryConfirmed;
    public bool DurablyRecorded;
}

/// <summary>A receipt accepted for its attempt.</summary>
public sealed class FishingReceiptRecord
{
    public string ReceiptId = "";
    public string AttemptToken = "";
    public int Units;
    internal FishingReceiptRecord Copy() => (FishingReceiptRecord)MemberwiseClone();
}

/// <summary>Schema-1 snapshot of a fishing run.</summary>
public sealed class FishingSnapshot
{
    public const int CurrentSchema = 1;
    /// <summary>
    /// New snapshots carry the current schema number.
    /// </summary>
    public int Schema = CurrentSchema;
    public string RunId = "";
    public string World = "";
    public string Actor = "";
    public string Fish = "";
    public string Rod = "";
    public string Bait = "";
    /// <summary>
    /// A fresh snapshot starts with a default policy, never a null one.
    /// </summary>
    public FishingPolicy Policy = new();
    public FishingStage Stage;
    public FishingStop Stop;
    public bool PendingReceipt;
    public string AttemptToken = "";
    public int Attempts;
    public int CatchUnits;
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public IReadOnlyList<FishingReceiptRecord> Receipts = [];
    public double ElapsedSeconds;
    public double StageElapsedSeconds;
    public double TravelDistance;
}
