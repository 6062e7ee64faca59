namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Every number the cave corridor search needs, held in one place so the
/// cost of the search can be read without leaving the file.
/// </summary>
public static class DungeonTuning
{
    // ------------------------------------------------------------- the map

    /// <summary>
    /// 3 m cells.
    /// </summary>
    public const float CellMeters = 3f;

    /// <summary>
    /// Levels above/below a cell it must not connect to.
    /// </summary>
    public const float LevelMeters = 3.5f;

    /// <summary>
    /// How close a body has to come to a cell centre for that cell to count as
    /// walked.
    /// </summary>
    public const float VisitRadius = 2.1f;

    /// <summary>
    /// 4096 cells of 3 × 3 m come to 36,864 m² of floor in all.
    /// </summary>
    public const int MaximumCells = 4096;

    // ----------------------------------------------------------- doors and walls

    public const float DoorReach = 1.6f;

    /// <summary>
    /// At 2.5 m this stays below LevelMeters, which is 3.5 m.
    /// </summary>
    public const float DoorHeightTolerance = 2.5f;

    /// <summary>
    /// How long an NPC holds still at a door it is not prepared to pass.
    /// </summary>
    public const float DoorStand = 1.0f;

    /// <summary>
    /// How far beyond a door centre a body is carried before the passage counts as passed.
    /// </summary>
    public const float BeyondDoorMeters = 2.2f;

    /// <summary>
    /// How close a walk order halts to its exact target.
    /// </summary>
    public const float WalkStop = 1.1f;

    /// <summary>How close an expedition body has to stand to loot before it opens anything.</summary>
    public const float LootReach = 1.9f;

    /// <summary>
    /// WalkStop is 1.1 m, short of both this 2.2 m and LootReach at 1.9 m.
    /// </summary>
    public const float ContainerReach = 2.2f;

    public const float ExitReach = 2f;

    /// <summary>
    /// HomeReach is 7 m, more than two cells, while ExitReach is 2 m, less than one.
    /// </summary>
    public const float HomeReach = 7f;

    // ---------------------------------------------------------------- mining

    /// <summary>
    /// A source must come to within this before swings count.
    /// </summary>
    public const float MineReach = 2.8f;

    /// <summary>
    /// How long a source is allowed to stand intact once swings have been landed on it.
    /// </summary>
    public const float MineWaitSeconds = 8f;
    public const int MineSwingsPerSource = 40;

    // ----------------------------------------------------------------- watchdogs

    /// <summary>
    /// No change of cell for this long and a moving expedition is presumed stuck.
    /// </summary>
    public const float ArrivalSeconds = 95f;
    public const float WaitForDoorSeconds = 12f;

    // ----------------------------------------------------- stick watchdog (stuck escape)

    public const float DecisionSeconds = 1.0f;
    /// <summary>
    /// At one decision per second, six decisions fall inside one 6 s stick window.
    /// </summary>
    public const float StickSeconds = 6f;
    /// <summary>
    /// Moving under 0.6 m in 6 s averages less than 0.1 m/s.
    /// </summary>
    public const float StickMeters = 0.6f;
    public const int MaximumStuckEvents = 4;

    // ------------------------------------------------------------- damage abort

    public const float DamageEvent = 0.03f;

    /// <summary>
    /// Four events at the 0.03 minimum add up to only 0.12, well short of the 0.35 total.
    /// </summary>
    public const float DamageWindowSeconds = 30f;
    public const float DamageTotalFraction = 0.35f;
    public const float DamageGapSeconds = 1f;
    public const int DamageEventsInWindow = 4;
    public const int MaximumDamageEvents = 14;

    /// <summary>
    /// 120 s is longer than the 95 s of ArrivalSeconds.
    /// </summary>
    public const float NoDiscoverySeconds = 120f;

    public const int MaximumTargetSwitches = 600;

    /// <summary>
    /// After this many failed walks to a frontier it is set
    /// aside until something else has been done.
    /// </summary>
    public const int FrontierFailuresToExclude = 2;

    // ----------------------------------------------------------------- attempts

    public const int LootAttempts = 3;
    public const int DoorAttempts = 3;

    // -------------------------------------------------------------------- danger

    public const float AvoidHits = 3f;
    /// <summary>
    /// 1.6 sits below AvoidHits at 3. Both are floats, so fractional hit counts compare.
    /// </summary>
    public const float FleeHits = 1.6f;

    /// <summary>
    /// 10 m is just over three 3 m cells.
    /// </summary>
    public const float DangerRadius = 10f;
    public const float DangerSeconds = 90f;

    /// <summary>
    /// Dividing by 0.5 doubles a value, so 3 becomes 6.
    /// </summary>
    public const float StrongGroupDivisor = 0.5f;

    // -------------------------------------------------------------------- return

    public const float ReturnClearMeters = 9f;

    /// <summary>
    /// Three minutes.
    /// </summary>
    public const float MaximumHoldSeconds = 180f;

    /// <summary>
    /// Ten minutes.
    /// </summary>
    public const float ReturnReserveSeconds = 600f;

    public const float DangerHoldSeconds = 25f;

    public const float NavWarmupSeconds = 10f;

    public const int SurveyVisited = 3;

    public const float SurveySeconds = 8f;
    public const int SurveyQuietScans = 2;
    public const int SurveyStands = 2;

    public const float SurveySettleSeconds = 4f;

    public const float SurveyWaitSeconds = 6f;

    public const float SurveyFreshMeters = 1.5f;

    /// <summary>
    /// 2.5 m is a metre more than SurveyFreshMeters.
    /// </summary>
    public const float SurveyStandMeters = 2.5f;

    /// <summary>
    /// Five 3 m cells.
    /// </summary>
    public const float ReturnLegMeters = 15f;

    public const float ReturnRouteMinimum = 4f;

    /// <summary>
    /// Four minutes.
    /// </summary>
    public const float RecoverSeconds = 240f;

    /// <summary>
    /// Six 3 m cells.
    /// </summary>
    public const float ChokeSearchMeters = 18f;

    public const float ChokeHoldSeconds = 20f;

    public const int ChokeGroup = 2;

    /// <summary>
    /// Six holds of ChokeHoldSeconds (20 s) come to 120 s.
    /// </summary>
    public const int MaximumChokeHolds = 6;

    public const int MaxExitSearches = 3;

    public const float ExitSpotRiseMeters = 1.2f;

    public const float ExitSpotFlatMeters = 1.5f;

    /// <summary>
    /// This is 8 %, so on 300 it is 24.
    /// </summary>
    public const float ExtraWeightMargin = 0.08f;

    public const int SweepContainers = 60;
}
