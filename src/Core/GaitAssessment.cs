namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// What an NPC is moving for, as far as its pace is concerned.
/// </summary>
public enum GaitGoal
{
    /// <summary>
    /// Follow is zero, so a default goal is Follow.
    /// </summary>
    Follow,
    Task,
    Return,
    Flee,
    Precise,
    Combat,
}

/// <summary>Everything the pace judgement reads for one moment.</summary>
public struct GaitInput
{
    /// <summary>
    /// Time here is a float, unlike the double Now of the farm and forestry facts.
    /// </summary>
    public float Now;
    public GaitGoal Goal;
    public GaitUrgency Urgency;
    public float GoalDistance;
    public float CommanderDistance;
    public float CommanderSpeed;
    public bool CommanderKnown;
    public float JogSpeed;
    public float RunSpeed;
    /// <summary>
    /// Stamina divided by RunDrainPerSecond gives the running time left: 60 at 12 per second is 5
    /// s.
    /// </summary>
    public float Stamina;
    public float MaxStamina;
    public float RunDrainPerSecond;
    public float LoadFraction;
    public float SlopeDegrees;
    public bool InWater;
    public bool Encumbered;
    public bool NativeRunBlocked;
    public bool Dark;
    public bool Indoors;
    public bool CombatAlert;
    public bool WorkAtGoal;
    public bool SneakRequested;
}

/// <summary>How pressed the situation is.</summary>
public enum GaitUrgency
{
    /// <summary>
    /// Relaxed is zero and is the default urgency.
    /// </summary>
    Relaxed,
    Normal,
    Shelter,
    Urgent,
}

/// <summary>Which condition decided the answer. Public rather than inferred so
/// nothing outside needs to replay the arithmetic to know which part settled it.</summary>
public enum GaitReason
{
    /// <summary>No other condition had anything to say about it.</summary>
    Default,
    /// <summary>Nothing left to walk.</summary>
    Close,
    /// <summary>Too far from the commander to be left walking.</summary>
    FarCatchUp,
    /// <summary>Within match distance: walk alongside, at the commander's own speed.</summary>
    MatchCommander,
    Urgent,
    Shelter,
    StaminaLow,
    StaminaRegen,
    Water,
    Slope,
    Dark,
    NativeRefusal,
    HeavyLoad,
    ReserveForCombat,
    ReserveForWork,
    Indoors,
    Sneaking,
    Arrival,
    /// <summary>A corrupt read of a normal input; the gait falls back to walking.</summary>
    Invalid,
    Dwell,
    Hysteresis,
    Stairs,
    Narrow,
    Fatigue,
    Platform,
    Edge,
    CloseEnough,
    NearEnough,
    TiredRunStop,
    TiredNoRun,
    GoalFar,
    InsufficientStamina,
}
