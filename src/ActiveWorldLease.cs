using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// One companion's hold on the far world: its machine and last decision, the zones kept loaded
/// around it, its long-travel session, the trip it serves and the observations its heartbeat
/// feeds. Keep-loaded follows the last decision, so a forced release empties work at once.
/// </summary>
internal sealed class ActiveWorldLease
{
    internal CompanionHumanoid? Body;
    internal ZDO? Zdo;
    internal readonly ActiveWorldMachine Machine = new();
    internal ActiveWorldDecision Decision = ActiveWorldDecision.Denied(ActiveWorldPhase.Off, ActiveWorldReason.None);
    internal ActiveWorldFacts Facts;
    internal readonly ActiveWorldSectorRing Sectors = new();
    internal readonly LongTravelSession Travel = new();
    internal ActiveWorldTrip? Trip;
    /// <summary>Whether the travel session was begun for the walk back.</summary>
    internal bool ReturnSession;
    internal int InjectedLast;
    internal int LoadedZones;
    internal string Status = "";
    internal double LastHeartbeat;
    /// <summary>Minus infinity, so the first heartbeat evaluates at once.</summary>
    internal double LastEvaluate = double.NegativeInfinity;
    /// <summary>NaN: this lease never created a zone.</summary>
    internal double LastZoneCreation = double.NaN;
    internal Vector3 Position;
    internal int Enemies;
    internal float Health = 1f;

    internal bool KeepLoaded => Decision.KeepLoaded;
}
