using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The decision for one portal event, with the reason and the blocking item if any.</summary>
public readonly struct PortalFollowVerdict
{
    public PortalFollowOutcome Outcome { get; }
    public PortalFollowReason Reason { get; }
    public string Item { get; }
    /// <summary>
    /// Deferred, WaitExit, Walk and Transit are not terminal.
    /// </summary>
    public bool Terminal => Outcome == PortalFollowOutcome.Refused || Outcome == PortalFollowOutcome.Cancelled;
    public PortalFollowVerdict(PortalFollowOutcome outcome, PortalFollowReason reason = PortalFollowReason.None, string item = null)
    {
        Outcome = outcome;
        Reason = reason;
        Item = item ?? "";
    }
}

/// <summary>One carried item for the admission rule: a name plus the game's teleport preconditions
/// (teleportable, tool tier). The rule never touches Unity.</summary>
public readonly struct PortalCargoItem
{
    public string Name { get; }
    public int ToolTier { get; }
    public bool Teleportable { get; }

    public PortalCargoItem(string name, int toolTier, bool teleportable)
    {
        Name = name ?? "";
        ToolTier = toolTier;
        Teleportable = teleportable;
    }
}

public static class PortalFollowRules
{
    /// <summary>
    /// Same value as the schema version written by PortalTransitRecord.Encode.
    /// </summary>
    public const int Schema = 2;
    public const float JumpMeters = 40f;
    public const float JumpMaximumInterval = 1f;
    public const float PortalSearchMeters = 6f;
    public const float NearCommanderMeters = 12f;
    public const float MaxPortalDistance = 40f;
    public const float EnterRadius = 1.6f;
    public const float TrustedWalkMeters = 4f;
    public const float WindowSeconds = 1.9f;
    public const float SessionSeconds = 30f;
    public const float MaxExitWaitSeconds = 10f;
    public const float MinIntervalSeconds = 30f;
    /// <summary>
    /// Attempts &gt;= 1 refuses, so any earlier attempt ends the follow.
    /// </summary>
    public const int MaxAttempts = 1;
    /// <summary>
    /// 30 + 40 = 70 m. This applies only when the window is closed.
    /// </summary>
    public const float MaxCommanderToExit = SessionSeconds + 40f;
    /// <summary>
    /// Travel must fit in 90% of the remaining window. For example, 1.9 s leaves 1.71 s.
    /// </summary>
    public const float WindowSpeedMargin = 0.9f;
    /// <summary>
    /// Strictly greater: y = 3000 is outside.
    /// </summary>
    public const float InteriorMinimumY = 3000f;
    /// <summary>The minimum interval between transits through a dungeon door, shorter than for a world portal.</summary>
    public const float DungeonMinIntervalSeconds = 6f;
    /// <summary>Within this many seconds two crossings are treated as the same teleport.</summary>
    public const float SameTeleportSeconds = 5f;
    /// <summary>How long after a completed crossing the companion stays quiet.</summary>
    public const float PostCrossingQuietSeconds = 3f;
    /// <summary>How long an arrived companion is held still after a crossing.</summary>
    public const float PostCrossingHoldSeconds = 4f;
    /// <summary>The radius around the crossing point within which the post-crossing hold applies.</summary>
    public const float PostCrossingHoldRadius = 12f;
    /// <summary>Past this age a stored answer is no longer fresh.</summary>
    public const float RecordFreshSeconds = 900f;
    /// <summary>
    /// Blocks even when all items are allowed.
    /// </summary>
    public const int InToolTierAlwaysBlocks = 1000;
    public const float ExitLateralMeters = 1f;
    public const float ExitForwardExtraMeters = 0.6f;
    public const float LandingLateralMeters = 1f;
    public const float LandingForwardExtraMeters = 0.6f;
    public const float LandingLiftMeters = 0.2f;

    /// <summary>Minimum seconds between two transits for this kind of portal.</summary>
    public static float MinInterval(PortalKind kind) =>
        kind == PortalKind.DungeonDoor ? DungeonMinIntervalSeconds : MinIntervalSeconds;

    /// <summary>Interiors lie above InteriorMinimumY; a non-finite height is never inside.</summary>
    public static bool InInterior(float y) => Finite(y) && y > InteriorMinimumY;

    /// <summary>
    /// Interior to interior, world to world, or any non-finite height gives Level.
    /// </summary>
    public static PortalDirection DirectionOf(float fromY, float toY)
    {
        if (!Finite(fromY) || !Finite(toY)) return PortalDirection.Level;
        if (InInterior(toY) && !InInterior(fromY)) return PortalDirection.Enter;
        if (InInterior(fromY) && !InInterior(toY)) return PortalDirection.Exit;
        return PortalDirection.Level;
    }

    /// <summary>Whether a follow may do extra work beyond carrying the commander; never inside an interior.</summary>
    public static bool FollowOptionalWorkAllowed(float npcY) => !InInterior(npcY);

    /// <summary>Whether a refusal reason is worth telling the commander.</summary>
    public static bool TellsCommander(PortalFollowReason reason)
    {
        // InvalidFacts, NewCommand, NotExecutor, NotFollowMode, TransitBusy, CommanderGone,
        // NotViaPortal and Interval stay silent.
        switch (reason)
        {
            case PortalFollowReason.ExitUnknown:
            case PortalFollowReason.WorldBlocked:
            case PortalFollowReason.BossBlocked:
            case PortalFollowReason.WasFar:
            case PortalFollowReason.TooFarToReach:
            case PortalFollowReason.TooFarForWindow:
            case PortalFollowReason.NoPath:
            case PortalFollowReason.Cargo:
            case PortalFollowReason.Attempts:
            case PortalFollowReason.Danger:
            case PortalFollowReason.EventExpired:
            case PortalFollowReason.ExitNotLoaded:
            case PortalFollowReason.CrossingFailed:
            case PortalFollowReason.Persistence:
            case PortalFollowReason.DoorBlocked:
            case PortalFollowReason.InteriorNotLoaded:
                return true;
            default: return false;
        }
    }

    private static bool Finite(float value) => !(float.IsNaN(value) || float.IsInfinity(value));
    private static bool FiniteNonNegative(float value) => Finite(value) && value >= 0f;

    /// <summary>A commander jump covers at least JumpMeters within JumpMaximumInterval seconds.</summary>
    public static bool IsCommanderJump(float distance, float interval) =>
        FiniteNonNegative(distance) && FiniteNonNegative(interval) &&
        interval <= JumpMaximumInterval && distance >= JumpMeters;

    /// <summary>An item at or above InToolTierAlwaysBlocks always blocks; otherwise a non-teleportable item
    /// blocks unless all items are allowed.</summary>
    public static bool BlocksTeleport(in PortalCargoItem item, bool allowAllItems, bool teleportAllKey) =>
        item.ToolTier >= InToolTierAlwaysBlocks || (!(allowAllItems || teleportAllKey) && !item.Teleportable);

    /// <summary>
    /// Two passes, so an always-blocking item is named even if a non-teleportable one comes
    /// earlier. A null list never blocks.
    /// </summary>
    public static bool FindBlockingItem(IReadOnlyList<PortalCargoItem> items, bool allowAllItems, bool teleportAllKey, out string name)
    {
        name = "";
        if (items == null) return false;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].ToolTier >= InToolTierAlwaysBlocks) { name = items[i].Name; return true; }
        }
        if (allowAllItems || teleportAllKey) return false;
        for (int i = 0; i < items.Count; i++)
        {
            if (!items[i].Teleportable) { name = items[i].Name; return true; }
        }
        return false;
    }

    /// <summary>The companion's stop just outside an exit, from the exit position, its yaw and the exit distance.</summary>
    public static void NpcExitPoint(float exitX, float exitY, float exitZ, float yawDegrees, float exitDistance,
        out float x, out float y, out float z)
    {
        double r = yawDegrees * System.Math.PI / 180d;
        // Forward is (sin, cos) in x/z and lateral is (cos, -sin), perpendicular to it. At yaw 0
        // the result is x+1, z+distance+0.6; at yaw 90 it is x+distance+0.6, z-1.
        double sx = System.Math.Sin(r), cx = System.Math.Cos(r), rx = System.Math.Cos(r), rz = -System.Math.Sin(r);
        float forward = exitDistance + ExitForwardExtraMeters;
        x = exitX + (float)(sx * forward + rx * ExitLateralMeters);
        z = exitZ + (float)(cx * forward + rz * ExitLateralMeters);
        y = exitY + 1f;
    }

    /// <summary>Where a companion is put down beside the landing portal when no stop is known.</summary>
    public static void NpcBesideLanding(float landingX, float landingY, float landingZ, float yawDegrees,
        out float x, out float y, out float z)
    {
        double r = yawDegrees * System.Math.PI / 180d;
        // Same basis with fixed offsets. Yaw 0 gives x+1, z+0.6, lifted 0.2.
        x = landingX + (float)(System.Math.Sin(r) * LandingForwardExtraMeters + System.Math.Cos(r) * LandingLateralMeters);
        z = landingZ + (float)(System.Math.Cos(r) * LandingForwardExtraMeters - System.Math.Sin(r) * LandingLateralMeters);
        y = landingY + LandingLiftMeters;
    }

    public static float TravelSeconds(float distance, float speed)
    {
        // Zero, negative or non-finite speed gives infinity, so the window check always refuses
        // it. For example, 10 m at 5 m/s takes 2 s.
        if (!FiniteNonNegative(distance) || !Finite(speed) || speed <= 0f) return float.PositiveInfinity;
        return distance / speed;
    }

    /// <summary>
    /// Rules run in order and the first match wins. SecondsSinceLastTransit may be +infinity,
    /// meaning no earlier transit, so only NaN is refused there.
    /// </summary>
    public static PortalFollowVerdict Evaluate(in PortalFollowFacts f)
    {
        if (!FiniteNonNegative(f.NpcToCommanderAtEvent) || !FiniteNonNegative(f.EventAge) ||
            !FiniteNonNegative(f.NpcToEntry) || !FiniteNonNegative(f.CommanderToExit) ||
            !FiniteNonNegative(f.ExitWaitSeconds) || f.WindowRemaining < 0f || !Finite(f.WindowRemaining) ||
            !Finite(f.ApproachSpeed) || f.ApproachSpeed < 0f || float.IsNaN(f.SecondsSinceLastTransit) || f.Attempts < 0)
            return Refuse(PortalFollowReason.InvalidFacts);
        // A new command or a non-executor cancels rather than refuses.
        if (f.CommandChanged) return new PortalFollowVerdict(PortalFollowOutcome.Cancelled, PortalFollowReason.NewCommand);
        if (!f.Executor) return new PortalFollowVerdict(PortalFollowOutcome.Cancelled, PortalFollowReason.NotExecutor);
        if (!f.FollowMode) return Refuse(PortalFollowReason.NotFollowMode);
        if (f.TransitInProgress) return Refuse(PortalFollowReason.TransitBusy);
        if (!f.CommanderAlive) return Refuse(PortalFollowReason.CommanderGone);
        // A jump with no portal behind it is no crossing to refuse: it cancels too.
        if (!f.PortalKnown) return new PortalFollowVerdict(PortalFollowOutcome.Cancelled, PortalFollowReason.NotViaPortal);
        if (!f.ExitKnown) return Refuse(PortalFollowReason.ExitUnknown);
        // WorldBlocksPortals applies only to world portals. The boss block applies to both kinds,
        // with a kind-specific reason.
        if (f.Kind == PortalKind.World && f.WorldBlocksPortals) return Refuse(PortalFollowReason.WorldBlocked);
        if (f.BossBlocksPortals) return Refuse(f.Kind == PortalKind.DungeonDoor ? PortalFollowReason.DoorBlocked : PortalFollowReason.BossBlocked);
        if (f.NpcToCommanderAtEvent > NearCommanderMeters) return Refuse(PortalFollowReason.WasFar);
        if (f.Attempts >= MaxAttempts) return Refuse(PortalFollowReason.Attempts);
        // The limit is 30 s for a world portal and 6 s for a dungeon door. Infinity always passes.
        if (f.SecondsSinceLastTransit < MinInterval(f.Kind)) return Refuse(PortalFollowReason.Interval);
        // Cargo is checked only for world portals, never for dungeon doors.
        if (f.Kind == PortalKind.World && !f.CargoTeleportable) return Refuse(PortalFollowReason.Cargo, f.BlockingItem);
        if (!f.WindowOpen && f.CommanderToExit > MaxCommanderToExit) return Refuse(PortalFollowReason.CommanderGone);
        // Past 30 s an expired event in danger is reported as Danger.
        if (f.EventAge > SessionSeconds) return Refuse(f.Danger ? PortalFollowReason.Danger : PortalFollowReason.EventExpired);
        if (f.NpcToEntry > MaxPortalDistance) return Refuse(PortalFollowReason.TooFarToReach);
        // For example, 10 m to the entry leaves 8.4 m; at 6 m/s that is 1.4 s, which fits a 1.9 s
        // window (1.71 s) but not a 1.5 s window (1.35 s). A companion that survives the jump
        // skips this check.
        if (f.WindowOpen && !f.NpcSurvivesJump && f.NpcToEntry > EnterRadius &&
            TravelSeconds(f.NpcToEntry - EnterRadius, f.ApproachSpeed) > f.WindowRemaining * WindowSpeedMargin)
            return Refuse(PortalFollowReason.TooFarForWindow);
        // A missing path matters only outside the enter radius.
        if (!f.PathExists && f.NpcToEntry > EnterRadius) return Refuse(PortalFollowReason.NoPath);
        // Danger defers only after every refusal check has passed, and the deferral is not
        // terminal.
        if (f.Danger) return new PortalFollowVerdict(PortalFollowOutcome.Deferred, PortalFollowReason.Danger);
        if (f.NpcToEntry <= EnterRadius)
        {
            // Crosses if the exit is loaded, or if the window is open and a loaded exit is not
            // required. Otherwise it waits up to 10 s, then refuses.
            if (f.ExitLoaded || (f.WindowOpen && !f.ExitMustBeLoaded))
                return new PortalFollowVerdict(PortalFollowOutcome.Transit);
            if (f.ExitWaitSeconds <= MaxExitWaitSeconds)
                return new PortalFollowVerdict(PortalFollowOutcome.WaitExit);
            return Refuse(f.Kind == PortalKind.DungeonDoor ? PortalFollowReason.InteriorNotLoaded : PortalFollowReason.ExitNotLoaded);
        }
        return new PortalFollowVerdict(PortalFollowOutcome.Walk);
    }

    internal static PortalFollowVerdict Refuse(PortalFollowReason reason, string item = null) =>
        new PortalFollowVerdict(PortalFollowOutcome.Refused, reason, item);
}
