namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// How heavily one blow weighs, relative to one ordinary player hit.
/// </summary>
public enum EnemyHitClass : byte
{
    /// <summary>
    /// Unknown is zero, so an unset field of this type reads as Unknown.
    /// </summary>
    Unknown,
    /// <summary>Rats and the like — trivial, whatever the player wears.</summary>
    Light,
    /// <summary>On a player's scale: matters in proportion to what is worn.</summary>
    Trade,
    Heavy,
    OneShot,
}

/// <summary>
/// What judging a fight decided.
/// </summary>
public enum FightVerdict : byte
{
    /// <summary>
    /// Values are explicit, and a byte cast to this type names a member only for 0, 1 and 2.
    /// </summary>
    Fight = 0,
    Avoid = 1,
    Flee = 2,
}

/// <summary>What a foe is doing when it is noticed.</summary>
public enum FoeState : byte
{
    Engaged,
    Idle,
    Sleeping,
    Busy,
    Aggro = Engaged,
}
