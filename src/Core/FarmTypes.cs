/*
 * Plain value carriers passed between farm steps: observed farmer facts, placement and picking
 * outcomes, crop views, order settings and movement commands. The result and command structs pair
 * each state with its companion fields through factory methods, so each state comes with a
 * consistent reason, unit count or stop distance.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Raakahavainnot viljelijän tilasta.</summary>
public readonly struct FarmNpcFacts
{
    public readonly FarmPoint Position;
    public readonly bool Dead;
    public readonly bool Danger;
    public readonly bool Locked;
    public readonly bool OwnerOk;
    public FarmNpcFacts(FarmPoint position, bool dead, bool danger, bool locked, bool ownerOk)
    { Position = position; Dead = dead; Danger = danger; Locked = locked; OwnerOk = ownerOk; }
}

public readonly struct FarmPlaceResult
{
    public readonly FarmPlaceState State;
    public readonly FarmRefusal Reason;
    public FarmPlaceResult(FarmPlaceState state, FarmRefusal reason) { State = state; Reason = reason; }
    /// <summary>
    /// Placed always carries FarmRefusal.None; Refused and Fault both keep the given reason and
    /// differ only in state.
    /// </summary>
    public static FarmPlaceResult Placed() => new(FarmPlaceState.Placed, FarmRefusal.None);
    public static FarmPlaceResult Refused(FarmRefusal reason) => new(FarmPlaceState.Refused, reason);
    public static FarmPlaceResult Fault(FarmRefusal reason) => new(FarmPlaceState.Fault, reason);
}

public readonly struct FarmPickProgress
{
    public readonly FarmPickState State;
    public readonly int Units;
    public readonly FarmRefusal Reason;
    public FarmPickProgress(FarmPickState state, int units, FarmRefusal reason) { State = state; Units = units; Reason = reason; }
    /// <summary>
    /// Only Done carries a unit count; Pending, Refused and Fault report zero units.
    /// </summary>
    public static FarmPickProgress Pending() => new(FarmPickState.Pending, 0, FarmRefusal.None);
    public static FarmPickProgress Done(int units) => new(FarmPickState.Done, units, FarmRefusal.None);
    public static FarmPickProgress Refused(FarmRefusal reason) => new(FarmPickState.Refused, 0, reason);
    public static FarmPickProgress Fault(FarmRefusal reason) => new(FarmPickState.Fault, 0, reason);
}

/// <summary>Yksittäisen kasvin näkymä: tunniste, sijainti, taimi ja kypsyys.</summary>
public sealed class FarmCropView
{
    /// <summary>
    /// Id and Sapling start as empty strings rather than null.
    /// </summary>
    public string Id = "";
    public FarmPoint Point;
    public string Sapling = "";
    public bool Ripe;
    public bool Registered;
}

/// <summary>Viljelykäskyn asetukset.</summary>
public sealed class FarmOrder
{
    public string Family = "";
    public FarmOrderKind Kind;
    public int Amount;
    public bool NeedsReturn;
    public FarmPoint Origin;
    public int GroupSize;
    /// <summary>
    /// Soil preparation is on by default, unlike every other flag in the order, which starts false.
    /// </summary>
    public bool PrepareSoil = true;
    public bool KeepClear;
    public FarmPoint ClearOf;
    public bool Replant;
    public bool Aisles;
    public bool Rotation;
    public bool SeedSupply;
    public bool Scheduled;
    public int RotationCycle;
    public bool SoilAsked;
}

public readonly struct FarmCommand
{
    public readonly FarmCommandKind Kind;
    public readonly FarmPoint Point;
    public readonly float Stop;
    public FarmCommand(FarmCommandKind kind, FarmPoint point, float stop) { Kind = kind; Point = point; Stop = stop; }
    /// <summary>
    /// Only Move sets a point and stop distance; Hold and Finish use the default point and a zero
    /// stop.
    /// </summary>
    public static FarmCommand Hold() => new(FarmCommandKind.Hold, default, 0);
    public static FarmCommand Move(FarmPoint point, float stop) => new(FarmCommandKind.Move, point, stop);
    public static FarmCommand Finish() => new(FarmCommandKind.Finish, default, 0);
}
