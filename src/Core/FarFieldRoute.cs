namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// A default phase is Idle. Done and GaveUp are separate endings.
/// </summary>
public enum FarRoutePhase : byte { Idle, Planning, Walking, Done, GaveUp }

public enum FarRouteSearchStatus : byte { Idle, Running, Found, NoRoute }

public enum FarRouteFailure : byte
{
    None,
    Enclosed,
    TooLarge,
    TooFar,
    SwimTooLong,
    Invalid,
    TooManyLegs,
}

/// <summary>
/// What the ground under the route is here. A coordinate with nothing
/// beneath it is unknown, never open country.
/// </summary>
public struct FarRouteSample
{
    /// <summary>
    /// A zeroed sample has Known false, so it already reads as unknown.
    /// </summary>
    public bool Known;
    public float Ground;
    public bool Road;
    public bool Trodden;
    public bool Hazard;
    public bool Guess;
    public bool Deck;
}
