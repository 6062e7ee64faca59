namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What was decided about the camp ahead.</summary>
public enum FulingRaidVerdict : byte
{
    /// <summary>Start the raid here and now.</summary>
    Engage,
    /// <summary>Hold outside the camp and say why.</summary>
    Wait,
    /// <summary>There is nothing here and no reason to come back.</summary>
    Refuse,
}

/// <summary>What the autonomy is doing at the camp right now.</summary>
public enum FulingRaidStage : byte
{
    Idle,
    Approach,
    Scout,
    Fight,
    Retreat,
    Rest,
    Loot,
    Haul,
    Finished,
}

/// <summary>Why a hold is not cleared, in the order the answers are given.</summary>
public enum FulingRaidReason : byte
{
    /// <summary>
    /// None is zero, and Deaths ends the implicit run at 9.
    /// </summary>
    None,
    NotFulingSite,
    Night,
    NotFed,
    LowHealth,
    /// <summary>Nothing that will cut.</summary>
    NoWeapon,
    /// <summary>One hit is a meaningful fraction of what this NPC has.</summary>
    HeavyHit,
    PullTooStrong,
    BerserkerTooStrong,
    Deaths,

    /// <summary>
    /// These are pinned at 20 to 22. Members added after Deaths take 10 onward, so the eleventh
    /// would reach 20 and repeat RaisedArchersNoBow's value.
    /// </summary>
    RaisedArchersNoBow = 20,
    Respawning = 21,
    StarredDefenders = 22,
    RaisesUnscouted = 23,
    Respawns = 24,
    StarredVillage = 25,
}

/// <summary>What part a camp defender plays.</summary>
public enum FulingRole : byte
{
    /// <summary>
    /// None is zero, so a default role is None.
    /// </summary>
    None,
    Fighter,
    Archer,
    Berserker,
    Shaman,
}
