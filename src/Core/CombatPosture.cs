namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Immutable result of one defence evaluation. Dangerous is false unless the caller passes it.
/// </summary>
public readonly struct DefenseEvaluation {
    public DefenseChoice Choice { get; }
    public bool BlockSafe { get; }
    /// <summary>False when the ability or the stamina cannot be counted on.</summary>
    public bool DodgeUsable { get; }
    public float BlockCost { get; }
    public float DodgeCost { get; }
    public bool Dangerous { get; }
    public DefenseEvaluation(DefenseChoice choice, bool blockSafe, bool dodgeUsable, float blockCost, float dodgeCost, bool dangerous = false) {
        Choice = choice;
        BlockSafe = blockSafe;
        DodgeUsable = dodgeUsable;
        BlockCost = blockCost;
        DodgeCost = dodgeCost;
        Dangerous = dangerous;
    }
}

/// <summary>
/// Snapshot read by CombatPostureRules.Decide. Any non-finite health, stamina or fraction,
/// non-positive MaxHealth or MaxStamina, or a negative enemy count makes Decide retreat with cause
/// Invalid.
/// </summary>
public readonly struct CombatPostureInput {
    public readonly float Health;
    public readonly float MaxHealth;
    public readonly float Stamina;
    public readonly float MaxStamina;
    public readonly float RetreatHealthFraction;
    public readonly float StaminaReserveFraction;
    public readonly float StrikeEta;
    /// <summary>
    /// Compared through SwingFits, which needs StrikeEta to be at least OwnSwingSeconds + 0.15.
    /// </summary>
    public readonly float OwnSwingSeconds;
    /// <summary>
    /// Seconds already spent waiting to counter. At CounterPatienceSeconds (4) or more the counter
    /// stops being chosen, unless the opponent has attacked and the risk is Costly.
    /// </summary>
    public readonly float CounterWaited;

    public readonly int ObservedEnemies;
    public readonly ThreatEstimate Hit;

    public readonly bool UnsafeEnvironment;
    public readonly bool InAttackZone;
    public readonly bool ThreatRanged;
    public readonly bool ThreatTargetsNpc;
    /// <summary>The bot's own weapon needs no approach. Left false for every
    /// melee configuration, so this never loosens a melee bot's guard.</summary>
    public readonly bool OwnWeaponRanged;
    // Defaulted so the production caller that predates aggregation is unchanged.
    public readonly bool OpponentHasAttacked;

    // Summed once by the caller rather than rebuilt here on every update - the
    // same reason StrikeEta arrives precomputed.
    public readonly float AggregateHigh;
    /// <summary>
    /// Above 1, Decide also judges the summed AggregateHigh, and it judges the single hit as coming
    /// from one source.
    /// </summary>
    public readonly int AggregateContributors;

    public readonly float AggregateStationaryHigh;
    public readonly bool StationaryFree;
    public readonly bool WaitForOpening;
    // Whether the run's opponent is a plain profile opponent.
    public readonly bool OrdinaryOpponent;

    /// <summary>Weapon-family answer: -1 when unset; 1 or more counts the
    /// companion's swing as fitting the enemy's window.</summary>
    public readonly int PunishSwings;

    /// <summary>
    /// PunishSwings defaults to -1, which keeps the StrikeEta/OwnSwingSeconds comparison. The other
    /// optional values default to "no aggregate, no stationary case".
    /// </summary>
    public CombatPostureInput(
        float health, float maxHealth, float stamina, float maxStamina,
        float retreatFraction, float reserveFraction, int observedEnemies,
        ThreatEstimate hit, bool unsafeEnvironment, bool inAttackZone,
        bool threatRanged, bool threatTargetsNpc, bool ownWeaponRanged,
        float strikeEta, float ownSwingSeconds, float counterWaited,
        bool opponentHasAttacked = false, float aggregateHigh = 0f, int aggregateContributors = 0,
        int punishSwings = -1,
        float aggregateStationaryHigh = 0f, bool stationaryFree = false, bool waitForOpening = false, bool ordinaryOpponent = false) {
        PunishSwings = punishSwings;
        AggregateStationaryHigh = aggregateStationaryHigh;
        StationaryFree = stationaryFree;
        WaitForOpening = waitForOpening;
        OrdinaryOpponent = ordinaryOpponent;
        OpponentHasAttacked = opponentHasAttacked;
        AggregateHigh = aggregateHigh;
        AggregateContributors = aggregateContributors;
        Health = health; MaxHealth = maxHealth; Stamina = stamina; MaxStamina = maxStamina;
        RetreatHealthFraction = retreatFraction; StaminaReserveFraction = reserveFraction;
        ObservedEnemies = observedEnemies; Hit = hit;
        UnsafeEnvironment = unsafeEnvironment; InAttackZone = inAttackZone;
        ThreatRanged = threatRanged; ThreatTargetsNpc = threatTargetsNpc; OwnWeaponRanged = ownWeaponRanged;
        StrikeEta = strikeEta; OwnSwingSeconds = ownSwingSeconds; CounterWaited = counterWaited;
    }
}

/// <summary>What the companion does in a fight right now, as decided by CombatPostureRules.</summary>
public enum CombatPosture : byte {
    None,
    Engage,
    Counter,
    HoldGround,
    Retreat
}
