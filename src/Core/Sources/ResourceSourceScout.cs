/*
 * Decides what a companion does when it has no usable source of a resource: nothing, ask the
 * player, recheck a remembered source, or survey around an anchor. Plan uses a SourceQueryResult
 * for the same resource, and PlanArea plans a survey for no particular resource. Both count recent
 * probes in memory to apply an attempt limit per window and a cooldown. ChooseSector then picks
 * one of nine anchors around the companion that stays near the owner, is not covered by a recent
 * probe and is not dangerous. FillSurvey sizes the radius, waypoint count, path budget and time
 * budget. SourceScoutLimits holds the tunables, and ScoutRequest carries the outcome.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Tunables for scouting. If Valid is false, both planners return InvalidInput, and a null
    /// Limits on the context is replaced by these defaults.
    /// </summary>
    public sealed class SourceScoutLimits
    {
        public int AttemptsPerWindow = 3;
        public long WindowSeconds = 7200L;
        public long CooldownSeconds = 120L;
        public long AskCooldownSeconds = 600L;
        public float SurveyRadius = 32.0f;
        public float MinimumRadius = 16.0f;
        public float MaximumRadius = 48.0f;
        public float ReverifyRadius = 16.0f;
        public float ShiftMeters = 28.0f;
        public float OwnerMarginMeters = 4.0f;
        public int CoverageToSkip = 40;
        public int MaxRisk = 2;
        public float PathCapMeters = 480.0f;
        public float SecondsCap = 480.0f;

        /// <summary>
        /// These ranges match the bounds that ScoutRequest.WithinSurveyBounds checks (radius
        /// 16..128, path 60..2000, seconds 60..2400, risk 1..3). Limits that pass here therefore
        /// yield requests inside those bounds.
        /// </summary>
        public bool Valid => AttemptsPerWindow >= 1 && AttemptsPerWindow <= 10 && WindowSeconds >= 60L && CooldownSeconds >= 0L
            && AskCooldownSeconds >= 0L && SurveyRadius >= MinimumRadius && SurveyRadius <= MaximumRadius
            && MinimumRadius >= 16.0f && MaximumRadius <= 128.0f && ReverifyRadius >= 16.0f && ReverifyRadius <= MaximumRadius
            && ShiftMeters >= 0.0f && ShiftMeters <= MaximumRadius && OwnerMarginMeters >= 0.0f && CoverageToSkip >= 1
            && CoverageToSkip <= 100 && MaxRisk >= 1 && MaxRisk <= 3 && PathCapMeters >= 60.0f && PathCapMeters <= 2000.0f
            && SecondsCap >= 60.0f && SecondsCap <= 2400.0f;
    }

    /// <summary>
    /// Input to the planners: the companion's position and wanted resource, the owner's position if
    /// known, the map used to score sectors, the dangers used to reject them, and the current time
    /// in ticks.
    /// </summary>
    public sealed class SourceScoutContext
    {
        public SourceResource Resource;
        public float X;
        public float Y;
        public float Z;
        public bool OwnerKnown;
        public float OwnerX;
        public float OwnerZ;
        public bool SurveyBiomeAllowed;
        public IKnownMapView Map;
        public IReadOnlyList<SourceDanger> Dangers;
        public long NowTicks;
        public SourceScoutLimits Limits = new SourceScoutLimits();
    }

    /// <summary>
    /// Planner output. Setters are internal, so only code in this assembly fills it. Sector stays
    /// −1 unless a survey was anchored on a chosen sector.
    /// </summary>
    public sealed class ScoutRequest
    {
        public ScoutRequestKind Kind { get; internal set; }
        public ScoutReason Reason { get; internal set; }
        public ScoutAsk Ask { get; internal set; }
        public SourceResource Resource { get; internal set; }
        public float AnchorX { get; internal set; }
        public float AnchorZ { get; internal set; }
        public float Radius { get; internal set; }
        public int MaxWaypoints { get; internal set; }
        public float MaxPathMeters { get; internal set; }
        public float MaxSeconds { get; internal set; }
        public int MaxRisk { get; internal set; }
        public int TargetSourceId { get; internal set; }
        public float TargetDistance { get; internal set; }
        public int TargetDirection { get; internal set; }
        public long TargetAgeSeconds { get; internal set; }
        public int Sector { get; internal set; } = -1;
        public long CreatedTicks { get; internal set; }
        public int AttemptsInWindow { get; internal set; }

        /// <summary>
        /// Describes an area survey that has already run, so it carries only kind, reason, anchor,
        /// radius and time, and no budgets.
        /// </summary>
        public static ScoutRequest ForCompletedSurvey(float anchorX, float anchorZ, float radius, long ticks) => new ScoutRequest
        {
            Kind = ScoutRequestKind.Survey,
            Reason = ScoutReason.UnknownSource,
            Resource = SourceResource.None,
            AnchorX = anchorX,
            AnchorZ = anchorZ,
            Radius = radius,
            CreatedTicks = ticks
        };

        /// <summary>
        /// Only Reverify and Survey mean the companion moves; AskPlayer is not an action, and a
        /// None kind means say nothing.
        /// </summary>
        public bool IsAction => Kind == ScoutRequestKind.Reverify || Kind == ScoutRequestKind.Survey;
        public bool Silent => Kind == ScoutRequestKind.None;
        /// <summary>
        /// Requests that are not actions pass trivially; action requests must have finite anchors
        /// and budgets within the same ranges that SourceScoutLimits.Valid enforces.
        /// </summary>
        public bool WithinSurveyBounds => !IsAction || ResourceSourceRules.IsFinite(AnchorX) && ResourceSourceRules.IsFinite(AnchorZ)
            && ResourceSourceRules.IsFinite(Radius) && Radius >= 16.0f && Radius <= 128.0f && MaxWaypoints >= 3
            && MaxWaypoints <= 24 && MaxPathMeters >= 60.0f && MaxPathMeters <= 2000.0f && MaxSeconds >= 60.0f
            && MaxSeconds <= 2400.0f && MaxRisk >= 1 && MaxRisk <= 3;
    }

    public static class SourceScoutPlanner
    {
        /// <summary>
        /// Sectors 0..7 are offsets at 45° steps, and sector 8 is the companion's own position.
        /// </summary>
        public const int SectorCount = 9;
        public const int CenterSector = 8;
        /// <summary>
        /// Biome id that, together with 0, allows a remembered source to be rechecked on foot.
        /// </summary>
        public const ushort MeadowsBiome = 1;

        /// <summary>
        /// One waypoint per 4 m of radius, rounded up and clamped to 8..24. For example, radius 32
        /// gives 8, 48 gives 12, and 16 gives 4, which is raised to 8.
        /// </summary>
        public static int AutoWaypoints(float radius) => Math.Max(8, Math.Min(24, (int)Math.Ceiling(radius / 4.0f)));

        public static ScoutRequest Plan(ResourceSourceMemory memory, SourceQueryResult query, SourceScoutContext context)
        {
            if (memory == null)
                throw new ArgumentNullException(nameof(memory));
            if (query == null)
                throw new ArgumentNullException(nameof(query));
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            var limits = context.Limits ?? new SourceScoutLimits();
            var request = new ScoutRequest { Resource = context.Resource, CreatedTicks = context.NowTicks };
            // The query must have been made for the same resource as the context, or the verdict
            // and verify target would not apply.
            if (!ResourceSourceRules.ValidResource(context.Resource) || !limits.Valid || context.NowTicks < 0L
                || !ResourceSourceRules.IsFinite(context.X) || !ResourceSourceRules.IsFinite(context.Z)
                || query.Resource != context.Resource)
            {
                request.Reason = ScoutReason.InvalidInput;
                return request;
            }
            // A usable source already exists, so no scouting happens and Kind keeps its initial
            // value.
            if (query.Verdict == SourceVerdict.Usable)
            {
                request.Reason = ScoutReason.HaveUsableSource;
                return request;
            }
            long now = context.NowTicks;
            int attempts = 0;
            long newest = -1L;
            bool askedRecently = false;
            // Asked probes only mark a recent ask, and probes with resource None count toward that
            // as well. Harvest scans, area probes and probes older than WindowSeconds never count
            // as attempts. The newest counted probe drives the cooldown.
            foreach (var previous in memory.Probes)
            {
                if (previous.Resource != context.Resource && previous.Resource != SourceResource.None)
                    continue;
                long age = ResourceSourceRules.AgeSeconds(previous.Ticks, now);
                if (previous.Origin == SourceProbeOrigin.Asked)
                {
                    if (age < limits.AskCooldownSeconds)
                        askedRecently = true;
                    continue;
                }
                if (previous.Origin == SourceProbeOrigin.HarvestScan || previous.Resource == SourceResource.None || age > limits.WindowSeconds)
                    continue;
                attempts++;
                newest = Math.Max(newest, previous.Ticks);
            }
            request.AttemptsInWindow = attempts;
            // With the defaults, three counted probes within 7200 s hit the limit, and any counted
            // probe from the last 120 s starts a cooldown.
            bool attemptLimit = attempts >= limits.AttemptsPerWindow;
            bool cooldown = newest >= 0L && ResourceSourceRules.AgeSeconds(newest, now) < limits.CooldownSeconds;
            var verifyTarget = query.BestToVerify;
            if (query.Verdict == SourceVerdict.VerifyFirst && verifyTarget != null)
            {
                request.TargetSourceId = verifyTarget.Source.Id;
                request.TargetDistance = verifyTarget.Distance;
                request.TargetDirection = verifyTarget.DirectionIndex;
                request.TargetAgeSeconds = verifyTarget.AgeSeconds;
                // Only sources in biome 0 or Meadows are rechecked on foot; others lead to asking
                // the player.
                bool surveyable = verifyTarget.Source.Biome == 0 || verifyTarget.Source.Biome == MeadowsBiome;
                // The source must lie within 66 − margin − half the reverify radius of the owner;
                // with the defaults that is 66 − 4 − 8 = 54 m.
                bool ownerNear = context.OwnerKnown && ResourceSourceRules.Distance(
                    verifyTarget.Source.X,
                    verifyTarget.Source.Z,
                    context.OwnerX,
                    context.OwnerZ) <= 66.0f - limits.OwnerMarginMeters - limits.ReverifyRadius * 0.5f;
                // A recheck uses the compact path budget and is anchored on the source itself.
                if (!attemptLimit && !cooldown && surveyable && ownerNear)
                {
                    FillSurvey(
                        request,
                        ScoutRequestKind.Reverify,
                        ScoutReason.ReverifyStale,
                        verifyTarget.Source.X,
                        verifyTarget.Source.Z,
                        limits.ReverifyRadius,
                        limits,
                        true);
                    // −1 marks that the anchor is the source rather than one of the sectors.
                    request.Sector = -1;
                    return request;
                }
                // The order matters. An exhausted attempt budget asks the player to lead the way.
                // A cooldown waits silently with no ask and no action. Otherwise the player is
                // asked to use the source, with a reason saying whether it was too far from the
                // owner or in a biome that cannot be rechecked.
                if (attemptLimit)
                    return AskOrWait(request, askedRecently, ScoutAsk.LeadMe, ScoutReason.AttemptLimit);
                if (cooldown)
                {
                    request.Reason = ScoutReason.Cooldown;
                    return request;
                }
                return AskOrWait(
                    request,
                    askedRecently,
                    ScoutAsk.UseSource,
                    surveyable ? ScoutReason.SourceTooFar : ScoutReason.SourceBiomeNotSurveyable);
            }
            // NoUsableSource is used when sources of this resource exist but all were excluded;
            // otherwise the survey reason is UnknownSource.
            var reason = query.Verdict == SourceVerdict.NoneUsable ? ScoutReason.NoUsableSource : ScoutReason.UnknownSource;
            // Each blocking condition asks the player where the resource is, unless an ask was
            // made recently. A cooldown instead waits silently.
            if (!context.SurveyBiomeAllowed)
                return AskOrWait(request, askedRecently, ScoutAsk.WhereIs, ScoutReason.NotInSurveyBiome);
            if (!context.OwnerKnown)
                return AskOrWait(request, askedRecently, ScoutAsk.WhereIs, ScoutReason.OwnerAway);
            if (attemptLimit)
                return AskOrWait(request, askedRecently, ScoutAsk.WhereIs, ScoutReason.AttemptLimit);
            if (cooldown)
            {
                request.Reason = ScoutReason.Cooldown;
                return request;
            }
            float anchorX;
            float anchorZ;
            // If no sector survives, the reason ChooseSector reports becomes the reason for
            // asking.
            int sector = ChooseSector(memory, context, limits, now, out anchorX, out anchorZ, out var none);
            if (sector < 0)
                return AskOrWait(request, askedRecently, ScoutAsk.WhereIs, none);
            FillSurvey(request, ScoutRequestKind.Survey, reason, anchorX, anchorZ, limits.SurveyRadius, limits, false);
            request.Sector = sector;
            return request;
        }

        /// <summary>
        /// Area variant: the context must name no resource. It never asks the player and only
        /// reports reasons. It counts probes of every resource except asked probes and harvest
        /// scans, and allows twice the attempts per window.
        /// </summary>
        public static ScoutRequest PlanArea(ResourceSourceMemory memory, SourceScoutContext context)
        {
            if (memory == null)
                throw new ArgumentNullException(nameof(memory));
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            var limits = context.Limits ?? new SourceScoutLimits();
            var request = new ScoutRequest { Resource = SourceResource.None, CreatedTicks = context.NowTicks };
            if (context.Resource != SourceResource.None || !limits.Valid || context.NowTicks < 0L || !ResourceSourceRules.IsFinite(context.X)
                || !ResourceSourceRules.IsFinite(context.Z))
            {
                request.Reason = ScoutReason.InvalidInput;
                return request;
            }
            if (!context.SurveyBiomeAllowed)
            {
                request.Reason = ScoutReason.NotInSurveyBiome;
                return request;
            }
            if (!context.OwnerKnown)
            {
                request.Reason = ScoutReason.OwnerAway;
                return request;
            }
            long now = context.NowTicks;
            int attempts = 0;
            long newest = -1L;
            foreach (var previous in memory.Probes)
            {
                if (previous.Origin == SourceProbeOrigin.Asked || previous.Origin == SourceProbeOrigin.HarvestScan
                    || ResourceSourceRules.AgeSeconds(previous.Ticks, now) > limits.WindowSeconds)
                    continue;
                attempts++;
                newest = Math.Max(newest, previous.Ticks);
            }
            request.AttemptsInWindow = attempts;
            // With the default of 3 attempts per window, the area limit is 6.
            bool attemptLimit = attempts >= limits.AttemptsPerWindow * 2;
            bool cooldown = newest >= 0L && ResourceSourceRules.AgeSeconds(newest, now) < limits.CooldownSeconds;
            if (attemptLimit)
            {
                request.Reason = ScoutReason.AttemptLimit;
                return request;
            }
            if (cooldown)
            {
                request.Reason = ScoutReason.Cooldown;
                return request;
            }
            int sector = ChooseSector(memory, context, limits, now, out float anchorX, out float anchorZ, out var none);
            if (sector < 0)
            {
                request.Reason = none;
                return request;
            }
            FillSurvey(request, ScoutRequestKind.Survey, ScoutReason.UnknownSource, anchorX, anchorZ, limits.SurveyRadius, limits, false);
            request.Sector = sector;
            return request;
        }

        /// <summary>
        /// A recent ask suppresses any new one: the request becomes silent (Kind None) and its
        /// reason becomes AskedRecently, replacing the specific reason.
        /// </summary>
        private static ScoutRequest AskOrWait(ScoutRequest request, bool askedRecently, ScoutAsk ask, ScoutReason reason)
        {
            request.Reason = askedRecently ? ScoutReason.AskedRecently : reason;
            if (askedRecently)
            {
                request.Kind = ScoutRequestKind.None;
                return request;
            }
            request.Kind = ScoutRequestKind.AskPlayer;
            request.Ask = ask;
            return request;
        }

        /// <summary>
        /// The radius is clamped into the limits. The path budget is the lower of PathCapMeters and
        /// SurveyPlan's default for that radius, capped at 192 m when compact, with a floor of 60
        /// m. The time budget comes from the path budget, clamped to 60..SecondsCap.
        /// </summary>
        private static void FillSurvey(
            ScoutRequest request,
            ScoutRequestKind kind,
            ScoutReason reason,
            float x,
            float z,
            float radius,
            SourceScoutLimits limits,
            bool compact)
        {
            radius = Math.Max(limits.MinimumRadius, Math.Min(limits.MaximumRadius, radius));
            request.Kind = kind;
            request.Reason = reason;
            request.AnchorX = x;
            request.AnchorZ = z;
            request.Radius = radius;
            request.MaxWaypoints = AutoWaypoints(radius);
            float automatic = Math.Min(limits.PathCapMeters, SurveyPlan.DefaultPathBudget(radius));
            if (compact)
                automatic = Math.Min(automatic, 192.0f);
            automatic = Math.Max(60.0f, automatic);
            request.MaxPathMeters = automatic;
            request.MaxSeconds = Math.Max(60.0f, Math.Min(limits.SecondsCap, SurveyPlan.DefaultTimeBudget(automatic)));
            request.MaxRisk = limits.MaxRisk;
        }

        /// <summary>
        /// Ring sectors sit ShiftMeters from the companion at sector×45°, using sin on x and cos on
        /// z like DirectionIndex, so sector 0 is +z and 2 is +x. Candidates are dropped in this
        /// order: invalid position, too far from the owner, already covered, dangerous. The highest
        /// score wins, and the strict comparison keeps the lowest sector on ties. If nothing
        /// survives, the anchor stays at the companion and −1 is returned.
        /// </summary>
        private static int ChooseSector(ResourceSourceMemory memory, SourceScoutContext context, SourceScoutLimits limits,
            long now, out float anchorX, out float anchorZ, out ScoutReason none)
        {
            anchorX = context.X;
            anchorZ = context.Z;
            none = ScoutReason.AllSectorsCovered;
            int away = 0;
            int covered = 0;
            int dangerous = 0;
            int best = -1;
            double bestScore = double.NegativeInfinity;
            float radius = limits.SurveyRadius;
            for (int sector = 0; sector < SectorCount; sector++)
            {
                float proposedX = context.X;
                float proposedZ = context.Z;
                if (sector != CenterSector)
                {
                    double angle = sector * Math.PI / 4.0;
                    proposedX += (float)(Math.Sin(angle) * limits.ShiftMeters);
                    proposedZ += (float)(Math.Cos(angle) * limits.ShiftMeters);
                }
                if (!ResourceSourceRules.ValidPosition(proposedX, 0.0f, proposedZ))
                    continue;
                if (context.OwnerKnown && ResourceSourceRules.Distance(proposedX, proposedZ, context.OwnerX, context.OwnerZ)
                    > 66.0f - limits.OwnerMarginMeters - radius * 0.5f)
                {
                    away++;
                    continue;
                }
                if (AlreadyChecked(memory, context.Resource, proposedX, proposedZ, radius, limits, now, out var nearOther))
                {
                    covered++;
                    continue;
                }
                if (Dangerous(context, proposedX, proposedZ, now))
                {
                    dangerous++;
                    continue;
                }
                // Score example with the 28 m default shift: the centre sector with 50% known map
                // and a nearby probe scores 0.3×50 = 15. A ring sector with nothing known and no
                // nearby probe scores 20 − 14 = 6.
                double score = 0.0;
                if (context.Map != null)
                    score += 0.3 * KnownShare(context.Map, proposedX, proposedZ, radius);
                if (!nearOther)
                    score += 20.0;
                score -= ResourceSourceRules.Distance(proposedX, proposedZ, context.X, context.Z) * 0.5;
                if (score <= bestScore)
                    continue;
                bestScore = score;
                best = sector;
                anchorX = proposedX;
                anchorZ = proposedZ;
            }
            // When no sector qualifies, coverage is reported before danger and danger before
            // distance from the owner. If every position was invalid, the result is
            // AllSectorsCovered.
            none = covered > 0 ? ScoutReason.AllSectorsCovered : dangerous > 0 ? ScoutReason.Dangerous
                : away > 0 ? ScoutReason.OwnerAway : ScoutReason.AllSectorsCovered;
            return best;
        }

        /// <summary>
        /// Asked probes and probes older than the window are ignored. A probe for another resource
        /// is ignored too, unless the probe or the query has resource None. A nearby probe is one
        /// within twice the larger radius. A point counts as covered when a probe with at least
        /// CoverageToSkip coverage lies within 0.6 of the larger radius, for example 19.2 m for two
        /// 32 m radii.
        /// </summary>
        private static bool AlreadyChecked(ResourceSourceMemory memory, SourceResource resource, float x, float z, float radius,
            SourceScoutLimits limits, long now, out bool nearOther)
        {
            nearOther = false;
            foreach (var previous in memory.Probes)
            {
                if (previous.Origin == SourceProbeOrigin.Asked
                    || resource != SourceResource.None && previous.Resource != resource && previous.Resource != SourceResource.None
                    || ResourceSourceRules.AgeSeconds(previous.Ticks, now) > limits.WindowSeconds)
                    continue;
                float distance = ResourceSourceRules.Distance(previous.X, previous.Z, x, z);
                if (distance < 2.0f * Math.Max(radius, previous.Radius))
                    nearOther = true;
                if (previous.Coverage >= limits.CoverageToSkip && distance < 0.6f * Math.Max(radius, previous.Radius))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rates the point as if it were a source, using only the known dangers without night or
        /// weather; 20 or more risk points reject the sector.
        /// </summary>
        private static bool Dangerous(SourceScoutContext context, float x, float z, long now)
        {
            if (context.Dangers == null || context.Dangers.Count == 0)
                return false;
            var proposed = new ResourceSource { X = x, Z = z, Resource = context.Resource };
            var risk = new SourceRiskContext { Dangers = context.Dangers };
            return ResourceSourceRisk.Points(proposed, in risk, now) >= 20;
        }

        /// <summary>
        /// Samples 13 points: the centre, 6 at 0.4×radius and 6 at 0.8×radius. It returns the known
        /// fraction as a truncated percentage, so 7 known points give 700/13 = 53.
        /// </summary>
        public static int KnownShare(IKnownMapView map, float x, float z, float radius)
        {
            int known = 0;
            int total = 0;
            for (int ring = 0; ring < 3; ring++)
            {
                float distance = ring == 0 ? 0.0f : radius * (ring == 1 ? 0.4f : 0.8f);
                int points = ring == 0 ? 1 : 6;
                for (int index = 0; index < points; index++)
                {
                    double angle = index * 2.0 * Math.PI / points;
                    total++;
                    if (map.IsKnown(x + (float)(Math.Sin(angle) * distance), z + (float)(Math.Cos(angle) * distance)))
                        known++;
                }
            }
            return total == 0 ? 0 : 100 * known / total;
        }
    }
}
