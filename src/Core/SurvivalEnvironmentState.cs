/*
 * Holds one fixed set of yes/no facts about the NPC's surroundings and posture, all set once at
 * construction. Because it is a readonly struct with get-only properties, no holder of a value can
 * change it. A default instance has every flag false.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>A snapshot of the NPC's local survival environment.</summary>
public readonly struct SurvivalEnvironmentState
{
    public bool Known { get; }
    public bool UnderRoof { get; }
    public bool Shelter { get; }
    public bool NearFire { get; }
    public bool Wet { get; }
    public bool Cold { get; }
    public bool Freezing { get; }
    public bool CanRest { get; }
    public bool Hazard { get; }
    public bool Sitting { get; }
    public bool CanSit { get; }
    /// <summary>
    /// Nine-argument form for callers without posture data; it forwards with Sitting and CanSit
    /// both false.
    /// </summary>
    public SurvivalEnvironmentState(bool known, bool underRoof, bool shelter, bool nearFire,
        bool wet, bool cold, bool freezing, bool canRest, bool hazard)
        : this(known, underRoof, shelter, nearFire, wet, cold, freezing, canRest, hazard, false, false) { }
    public SurvivalEnvironmentState(bool known, bool underRoof, bool shelter, bool nearFire,
        bool wet, bool cold, bool freezing, bool canRest, bool hazard, bool sitting, bool canSit)
    {
        Known = known; UnderRoof = underRoof; Shelter = shelter; NearFire = nearFire;
        Wet = wet; Cold = cold; Freezing = freezing; CanRest = canRest; Hazard = hazard;
        Sitting = sitting; CanSit = canSit;
    }
}
