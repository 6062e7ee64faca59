/*
 * Picks one shore site from a survey measured by the host. Choose first refuses a missing,
 * disabled, malformed, unauthorized, unowned, threatened, night-time or oversized survey. It then
 * tests each site receipt against the survey's scope, inventory token, freshness and geometry, and
 * against FishingRules readiness. Sites with a repeated id are dropped entirely. The survivors are
 * ranked by walk, then cast distance, then ordinal id, so the winner does not depend on array
 * order. The result is a FishingSiteDecision holding copies of the chosen site's facts, a reason,
 * and counts of sites examined and rejected.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>A verified local identity shared by a fresh shore survey.</summary>
public readonly struct FishingSiteScope : IEquatable<FishingSiteScope>
{
    public readonly string World;
    public readonly string Actor;
    public readonly string Commander;
    public readonly string Command;

    public FishingSiteScope(string world, string actor, string commander,
                            string command)
    { World = world; Actor = actor; Commander = commander; Command = command; }

    /// <summary>
    /// Ordinal string equality on all four parts; a site is considered only when its scope equals
    /// the survey's.
    /// </summary>
    public bool Equals(FishingSiteScope other) =>
        World == other.World && Actor == other.Actor &&
        Commander == other.Commander && Command == other.Command;

    public override bool Equals(object value) =>
        value is FishingSiteScope x && Equals(x);

    public override int GetHashCode() =>
        (World?.GetHashCode() ?? 0) * 397 ^ (Actor?.GetHashCode() ?? 0) ^
        (Commander?.GetHashCode() ?? 0) ^ (Command?.GetHashCode() ?? 0);

    /// <summary>
    /// Every part must pass FishingRules.Key, or Choose reports Invalid.
    /// </summary>
    internal bool Valid => FishingRules.Key(World) && FishingRules.Key(Actor) &&
        FishingRules.Key(Commander) && FishingRules.Key(Command);
}

/// <summary>Facts measured by the game host for one shore survey.</summary>
public sealed class FishingSiteSurvey
{
    public bool Enabled;
    public bool Authorized;
    public bool OwnerVerified;
    public bool Threat;
    public bool Night;
    public FishingSiteScope Scope;
    public double NowSeconds;
    public double ActorX, ActorY, ActorZ;
    public string InventoryToken = "";
    /// <summary>
    /// Choose bounds these limits: age must be positive and at most 5 s, walk positive and at most
    /// 300 m, perception positive and at most 32 m, slope from 0 to 60 degrees. Any value outside
    /// these makes the survey Invalid.
    /// </summary>
    public double MaximumAgeSeconds = 2d;
    public double MaximumWalkMeters = 100d;
    /// <summary>Maximum distance from the actor to the fish; at most 32 m.</summary>
    public double PerceptionMeters = 32d;
    /// <summary>Maximum slope of an accepted shore; at most 60 degrees.</summary>
    public double MaximumSlopeDegrees = 35d;
    /// <summary>
    /// At most MaximumSites entries are allowed; a longer array is refused as a whole, not
    /// truncated.
    /// </summary>
    public FishingSiteReceipt[] Sites = Array.Empty<FishingSiteReceipt>();
}

/// <summary>One immutable receipt for a shore that was actually surveyed.</summary>
public sealed class FishingSiteReceipt
{
    public string Id = "";
    public FishingSiteScope Scope;
    public string InventoryToken = "";
    public double ObservedSeconds;
    public double ShoreX, ShoreY, ShoreZ;
    public double FishX, FishY, FishZ;
    public double WalkMeters;
    public double ShoreSlopeDegrees;
    public bool Loaded;
    public bool VisibleFish;
    public bool GroundKnown;
    public bool WaterAtShore;
    public bool SafeShore;
    public bool CorridorVerified;
    public string ObservationSource = "";
    /// <summary>
    /// Per-site readiness facts; CastDistance must agree with the shore-to-fish distance, and the
    /// whole observation must evaluate as Ready.
    /// </summary>
    public FishingObservation Conditions = new FishingObservation();
}

/// <summary>The fail-closed result of comparing fresh shore receipts.</summary>
public sealed class FishingSiteDecision
{
    internal FishingSiteDecision(FishingSiteReason reason,
                                 FishingSiteSurvey survey,
                                 FishingSiteReceipt site,
                                 int examined,
                                 int rejected)
    {
        // Scope and token come from the survey even when no site was chosen; with a null site the
        // id is empty, coordinates and times are zero, and Conditions is null.
        Reason = reason; Scope = survey.Scope;
        SiteId = site?.Id ?? ""; InventoryToken = survey.InventoryToken;
        ObservedSeconds = site?.ObservedSeconds ?? 0d;
        ShoreX = site?.ShoreX ?? 0d; ShoreY = site?.ShoreY ?? 0d;
        ShoreZ = site?.ShoreZ ?? 0d; FishX = site?.FishX ?? 0d;
        FishY = site?.FishY ?? 0d; FishZ = site?.FishZ ?? 0d;
        WalkMeters = site?.WalkMeters ?? 0d;
        SitesExamined = examined; SitesRejected = rejected;
        conditions = site == null ? null : FishingSitePlanner.Copy(site.Conditions);
    }

    public FishingSiteReason Reason { get; }
    public FishingSiteScope Scope { get; }
    public string SiteId { get; }
    public string InventoryToken { get; }
    public double ObservedSeconds { get; }
    public double ShoreX { get; }
    public double ShoreY { get; }
    public double ShoreZ { get; }
    public double FishX { get; }
    public double FishY { get; }
    public double FishZ { get; }
    public double WalkMeters { get; }
    public int SitesExamined { get; }
    public int SitesRejected { get; }
    /// <summary>
    /// Each read returns a new copy, so callers cannot alter the stored observation.
    /// </summary>
    public FishingObservation Conditions =>
        conditions == null ? null : FishingSitePlanner.Copy(conditions);
    private readonly FishingObservation conditions;
}

/// <summary>
/// Pure site comparison.  It never changes the fishing request or catch policy.
/// </summary>
public static class FishingSitePlanner
{
    public const int MaximumSites = 64;

    /// <summary>
    /// Each axis must be finite and within one million units of the origin.
    /// </summary>
    private static bool Position(double x, double y, double z) =>
        FishingRules.Finite(x) && FishingRules.Finite(y) && FishingRules.Finite(z) &&
        Math.Abs(x) <= 1000000d && Math.Abs(y) <= 1000000d && Math.Abs(z) <= 1000000d;

    private static double Distance(double ax, double ay, double az,
                                   double bx, double by, double bz)
    {
        double dx = ax - bx, dy = ay - by, dz = az - bz;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public static FishingSiteDecision Choose(FishingCatalog catalog,
                                             FishingRequest request,
                                             FishingPolicy policy,
                                             FishingSiteSurvey survey)
    {
        // A null survey still yields a decision, built on a default survey so that Scope and
        // InventoryToken have values.
        if (survey == null)
            return new FishingSiteDecision(FishingSiteReason.Invalid,
                new FishingSiteSurvey(), null, 0, 0);
        // Disabled is reported before validation, and a null policy does not count as disabled; it
        // fails the next check as Invalid.
        if (!survey.Enabled || (policy != null && !policy.Enabled))
            return new FishingSiteDecision(FishingSiteReason.Disabled,
                survey, null, 0, 0);
        if (catalog == null || request == null || policy == null ||
            !policy.Valid || !survey.Scope.Valid || !FishingRules.Key(survey.InventoryToken) ||
            survey.Sites == null || !Position(survey.ActorX, survey.ActorY, survey.ActorZ) ||
            !FishingRules.Nonnegative(survey.NowSeconds) ||
            !FishingRules.Positive(survey.MaximumAgeSeconds) ||
            survey.MaximumAgeSeconds > 5d ||
            !FishingRules.Positive(survey.MaximumWalkMeters) ||
            survey.MaximumWalkMeters > 300d ||
            !FishingRules.Positive(survey.PerceptionMeters) ||
            survey.PerceptionMeters > 32d ||
            !FishingRules.Nonnegative(survey.MaximumSlopeDegrees) ||
            survey.MaximumSlopeDegrees > 60d)
            return new FishingSiteDecision(FishingSiteReason.Invalid,
                survey, null, 0, 0);
        // Authorization, ownership, threat, night and site count are checked in this order; the
        // first failure becomes the reason, with zero sites examined.
        if (!survey.Authorized)
            return new FishingSiteDecision(FishingSiteReason.NotAuthorized,
                survey, null, 0, 0);
        if (!survey.OwnerVerified)
            return new FishingSiteDecision(FishingSiteReason.NotOwner,
                survey, null, 0, 0);
        if (survey.Threat)
            return new FishingSiteDecision(FishingSiteReason.Threat,
                survey, null, 0, 0);
        if (survey.Night)
            return new FishingSiteDecision(FishingSiteReason.Night,
                survey, null, 0, 0);
        if (survey.Sites.Length > MaximumSites)
            return new FishingSiteDecision(FishingSiteReason.TooManySites,
                survey, null, 0, 0);

        FishingSiteReceipt best = null; int rejected = 0;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var duplicates = new HashSet<string>(StringComparer.Ordinal);
        // First pass: any valid id seen twice is marked, and every site with that id is rejected
        // below, not just the later copies.
        foreach (var value in survey.Sites)
            if (value != null && FishingRules.Key(value.Id) && !ids.Add(value.Id))
                duplicates.Add(value.Id);
        foreach (var site in survey.Sites)
        {
            // A site counts as rejected at its first failed test. The walk limit is the smaller of
            // the survey limit and the policy travel limit. The walk may not be shorter than the
            // straight line from actor to shore less 0.25 m, so a shore 10 m away allows 9.8 m but
            // not 9.7 m. The fish must also lie within PerceptionMeters of the actor.
            if (site == null || !FishingRules.Key(site.Id) ||
                duplicates.Contains(site.Id) || !site.Scope.Equals(survey.Scope) ||
                site.InventoryToken != survey.InventoryToken ||
                !FishingRules.Source(site.ObservationSource) || !site.Loaded ||
                !site.VisibleFish || !site.GroundKnown || site.WaterAtShore ||
                !site.SafeShore || !site.CorridorVerified ||
                !FishingRules.Nonnegative(site.ObservedSeconds) ||
                site.ObservedSeconds > survey.NowSeconds ||
                survey.NowSeconds - site.ObservedSeconds > survey.MaximumAgeSeconds ||
                !Position(site.ShoreX, site.ShoreY, site.ShoreZ) ||
                !Position(site.FishX, site.FishY, site.FishZ) ||
                !FishingRules.Nonnegative(site.WalkMeters) ||
                site.WalkMeters > Math.Min(survey.MaximumWalkMeters,
                    policy.MaximumTravelDistance) ||
                !FishingRules.Nonnegative(site.ShoreSlopeDegrees) ||
                site.ShoreSlopeDegrees > survey.MaximumSlopeDegrees ||
                Distance(survey.ActorX, survey.ActorY, survey.ActorZ,
                    site.FishX, site.FishY, site.FishZ) > survey.PerceptionMeters ||
                site.WalkMeters + 0.25d < Distance(survey.ActorX, survey.ActorY,
                    survey.ActorZ, site.ShoreX, site.ShoreY, site.ShoreZ) ||
                site.Conditions == null ||
                !FishingRules.Finite(site.Conditions.CastDistance) ||
                Math.Abs(site.Conditions.CastDistance -
                    Distance(site.ShoreX, site.ShoreY, site.ShoreZ,
                        site.FishX, site.FishY, site.FishZ)) > 0.15d ||
                FishingRules.Evaluate(catalog, request, policy,
                    site.Conditions, true) != FishingReadiness.Ready)
            { rejected += 1; continue; }
            // A shorter walk wins, then a shorter cast, then the ordinally smaller id; e.g. two 12
            // m walks with casts of 6 and 5 m pick the 5 m cast.
            if (best == null || site.WalkMeters < best.WalkMeters ||
                (site.WalkMeters == best.WalkMeters &&
                 site.Conditions.CastDistance < best.Conditions.CastDistance) ||
                (site.WalkMeters == best.WalkMeters &&
                 site.Conditions.CastDistance == best.Conditions.CastDistance &&
                 StringComparer.Ordinal.Compare(site.Id, best.Id) < 0))
                best = site;
        }
        // SitesExamined counts every array entry, nulls included; NoSite means every entry was
        // rejected.
        return new FishingSiteDecision(best == null ? FishingSiteReason.NoSite :
            FishingSiteReason.Ready, survey, best, survey.Sites.Length, rejected);
    }

    /// <summary>
    /// Field-by-field copy, so each decision holds its own observation rather than the receipt's
    /// instance.
    /// </summary>
    internal static FishingObservation Copy(FishingObservation value) =>
        new FishingObservation { Biome = value.Biome, Fish = value.Fish,
            Rod = value.Rod, Bait = value.Bait, RodCount = value.RodCount,
            BaitCount = value.BaitCount, Threat = value.Threat,
            Stamina = value.Stamina, CurrentWeight = value.CurrentWeight,
            MaximumWeight = value.MaximumWeight,
            CastDistance = value.CastDistance,
            BaitCompatible = value.BaitCompatible,
            DepthEligible = value.DepthEligible,
            MaximumCastReach = value.MaximumCastReach,
            CompatibilitySource = value.CompatibilitySource,
            DepthSource = value.DepthSource,
            ReachSource = value.ReachSource };
}
