using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// The funnel every far trip goes through: it admits or refuses a trip, hands out the lease that
/// keeps the far area loaded, says when the companion may leave, steers the walk out and back, and
/// widens the leash while the companion works far on its own.
/// </summary>
internal static class ActiveWorldGate
{
    /// <summary>The ordinary leash: past this gap the commander counts as absent.</summary>
    internal const float BaseLeashMeters = FarFollowRules.LeashMeters;
    /// <summary>A destination or companion within this of the player needs no kept area.</summary>
    internal const float NearMeters = 55f;
    /// <summary>How near the walk back must come to the commander.</summary>
    internal const float ReturnStop = 4f;

    /// <summary>One move the gate asks for: hold in place, or walk to Destination within Stop.</summary>
    internal struct Drive
    {
        internal bool Hold;
        internal bool IsReturn;
        internal Vector3 Destination;
        internal float Stop;
        internal string Status;
    }

    /// <summary>
    /// Admits a far trip. A trip near the player, or one the commander walks along
    /// (<paramref name="withCommander"/>), is allowed without the keep-alive. A far one needs the
    /// feature on and supported, a single-player host, the right, a destination within the
    /// ceiling, and a free lease slot; <paramref name="replace"/> lets it take over a running trip
    /// of another task on the same companion.
    /// </summary>
    internal static ActiveWorldTripResult BeginTrip(CompanionHumanoid body, ActiveWorldTaskKind kind, string taskId,
        Vector3 destination, bool withCommander, float stop, bool replace)
    {
        if (body == null || !body) return Deny(ActiveWorldReason.NpcDead, "");
        ActiveWorldSettings settings = ActiveWorldConfig.Settings;
        Player? player = Player.m_localPlayer;
        if (player == null) return Deny(ActiveWorldReason.PlayerAbsent, "");
        Vector3 at = player.transform.position;
        float toDestination = Distance(destination, at);
        float toBody = Distance(body.transform.position, at);
        if (withCommander || (toDestination <= NearMeters && toBody <= NearMeters))
        {
            return new ActiveWorldTripResult(true, false, ActiveWorldReason.Ok, "");
        }
        if (ActiveWorldKeepAlive.Faulted) return Deny(ActiveWorldReason.Faulted, ActiveWorldKeepAlive.FaultText);
        if (ActiveWorldKeepAlive.Killed) return Deny(ActiveWorldReason.KillSwitch, "");
        if (!settings.Enabled) return Deny(ActiveWorldReason.ConfigDisabled, "");
        if (!ActiveWorldKeepAlive.Supported) return Deny(ActiveWorldReason.Unsupported, ActiveWorldKeepAlive.SupportText);
        ZNet? net = ZNet.instance;
        if (net == null || !net.IsServer()) return Deny(ActiveWorldReason.NotHost, "");
        if (net.GetPeerConnections() != 0) return Deny(ActiveWorldReason.NetworkGame, "");
        if (player.GetPlayerID() != body.Commander) return Deny(ActiveWorldReason.NotCommander, "");
        if (kind == ActiveWorldTaskKind.DebugWalk && !settings.AllowDebugTrips) return Deny(ActiveWorldReason.DebugTripsDisabled, "");
        if (!ActiveWorldAdmission.EligibleKind(kind, settings)) return Deny(ActiveWorldReason.TaskNotAllowed, "");
        if (!ActiveWorldRights.Granted(body)) return Deny(ActiveWorldReason.NoPermission, "");
        // An unknown distance is refused like one past the ceiling.
        if (!(toDestination <= settings.DistanceCeiling))
        {
            return Deny(ActiveWorldReason.TooFar, float.IsNaN(toDestination) ? ""
                : toDestination.ToString("0") + " m > " + settings.DistanceCeiling.ToString("0") + " m");
        }
        ActiveWorldLease? lease = ActiveWorldKeepAlive.GetOrCreate(body);
        if (lease == null) return Deny(ActiveWorldReason.NoSlot, "");
        ActiveWorldTrip? current = lease.Trip;
        if (current != null && current.Running && current.TaskId != taskId && !replace)
        {
            return Deny(ActiveWorldReason.NoSlot, current.Kind + "/" + current.TaskId);
        }
        if (current != null) current.Running = false;
        lease.Trip = new ActiveWorldTrip
        {
            Kind = kind,
            TaskId = taskId ?? "",
            Owner = body.Commander,
            Destination = destination,
            Stop = stop,
            Running = true
        };
        return new ActiveWorldTripResult(true, true, ActiveWorldReason.Ok, "");
    }

    /// <summary>
    /// True once the companion may set off: it holds no running far trip (nothing to wait for),
    /// or its lease's machine lets it travel out.
    /// </summary>
    internal static bool ReadyToLeave(CompanionHumanoid body)
    {
        ActiveWorldLease? lease = ActiveWorldKeepAlive.AllLeases.Count > 0 ? ActiveWorldKeepAlive.Find(body) : null;
        if (lease == null || lease.Trip == null || !lease.Trip.Running) return true;
        return lease.Decision.MayTravelOut;
    }

    /// <summary>Ends the trip of this task; the machine then brings the companion back and releases.</summary>
    internal static void EndTrip(CompanionHumanoid body, string taskId)
    {
        ActiveWorldLease? lease = ActiveWorldKeepAlive.AllLeases.Count > 0 ? ActiveWorldKeepAlive.Find(body) : null;
        if (lease?.Trip == null || lease.Trip.TaskId != (taskId ?? "")) return;
        lease.Trip.Running = false;
    }

    /// <summary>The right was withdrawn: the trip ends at once and the lease re-evaluates now.</summary>
    internal static void OnRightWithdrawn(CompanionHumanoid body)
    {
        try
        {
            ActiveWorldLease? lease = ActiveWorldKeepAlive.AllLeases.Count > 0 ? ActiveWorldKeepAlive.Find(body) : null;
            if (lease == null) return;
            if (lease.Trip != null) lease.Trip.Running = false;
            ActiveWorldKeepAlive.Evaluate(lease, Time.realtimeSinceStartupAsDouble);
        }
        catch (Exception exception)
        {
            ActiveWorldKeepAlive.Fault("OnRightWithdrawn", exception);
        }
    }

    /// <summary>While its area is kept loaded the companion works on its own, not around the commander.</summary>
    internal static bool Detached(CompanionHumanoid body)
    {
        if (ActiveWorldKeepAlive.AllLeases.Count == 0) return false;
        ActiveWorldLease? lease = ActiveWorldKeepAlive.Find(body);
        return lease != null && lease.KeepLoaded;
    }

    /// <summary>The ordinary leash, widened to the far-work ceiling while the area is kept loaded.</summary>
    internal static float LeashMeters(CompanionHumanoid body)
    {
        return Detached(body) ? Math.Max(BaseLeashMeters, ActiveWorldConfig.Settings.DistanceCeiling) : BaseLeashMeters;
    }

    /// <summary>
    /// Steers a companion whose area is kept loaded: back to the commander while returning, out to
    /// the trip's destination while it may travel, and a hold in place when it may do neither.
    /// False when there is nothing to steer or it already stands at its destination.
    /// </summary>
    internal static bool TryDrive(CompanionHumanoid body, Vector3 npc, Vector3 commander, out Drive drive)
    {
        drive = default;
        ActiveWorldLease? lease = ActiveWorldKeepAlive.Find(body);
        if (lease == null || !lease.KeepLoaded) return false;
        ActiveWorldDecision decision = lease.Decision;
        drive.Status = lease.Status;
        if (decision.ReturnToCommander)
        {
            drive.IsReturn = true;
            drive.Destination = commander;
            drive.Stop = ReturnStop;
            return true;
        }
        ActiveWorldTrip? trip = lease.Trip;
        if (trip == null || !trip.Running) return false;
        if (!decision.MayTravelOut)
        {
            drive.Hold = true;
            drive.Destination = npc;
            return true;
        }
        if (Distance(npc, trip.Destination) <= Math.Max(trip.Stop, 1f)) return false;
        drive.Destination = trip.Destination;
        drive.Stop = trip.Stop;
        return true;
    }

    private static ActiveWorldTripResult Deny(ActiveWorldReason reason, string text)
        => new ActiveWorldTripResult(false, false, reason, text);

    private static float Distance(Vector3 a, Vector3 b)
        => ActiveWorldGeometry.LevelAwareDistance(a.x, a.y, a.z, b.x, b.y, b.z);
}
