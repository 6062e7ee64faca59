/*
 * Forecasts when a picked berry bush, plant or flint source may be worth revisiting, and plans a
 * short greedy route through such sources. RespawnPlannerCatalog.Resolve maps a place's detail to
 * a single RespawnSource from the knowledge base. Forecast then runs a fixed chain of checks on
 * the place, in which the first failing check sets the state, before turning the source's respawn
 * minutes into a ready time. Plan forecasts every place in the book in id order, keeps those for
 * the requested item, then chooses nearest stops within the radius, route-length, stop-count and
 * unit limits of a validated RespawnRouteRequest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core.Respawn;

/// <summary>
/// Values are explicit and do not follow declaration order; changing one changes the byte a state
/// is stored as.
/// </summary>
public enum RespawnForecastState : byte
{
    Waiting = 9, ObservedReady = 8, EstimatedReady = 10, Unsupported = 4,
    AmbiguousSource = 5, NeedsRecheck = 6, NoKnowledge = 7,
    Gone = 1, PlayerReport = 2, NonRenewable = 3, LowConfidence = 11,
    FutureObservation = 12, TimingOverflow = 13
}

public sealed class RespawnForecast
{
    public int PlaceId { get; }
    public long WorldUid { get; }
    public string Detail { get; }
    public RespawnForecastState State { get; }
    public RespawnSource? Source { get; }
    public long ObservedTicks { get; }
    public long ReturnAfterTicks { get; }
    public long RemainingTicks { get; }
    public float X { get; }
    public float Z { get; }
    public byte Confidence { get; }
    public int NativePollingSeconds => 60;
    public bool RequiresRecheck => true;
    public bool CanSuggestReturn => State is
        RespawnForecastState.ObservedReady or
        RespawnForecastState.EstimatedReady;
    internal RespawnForecast(
        int place, long world, string detail, RespawnForecastState state,
        RespawnSource? source, long observed, long after, long now,
        float x, float z, byte confidence)
    {
        PlaceId = place; WorldUid = world; Detail = detail; State = state;
        Source = source; ObservedTicks = observed;
        // RemainingTicks is positive only for Waiting: other states pass after as 0 or as a time
        // not later than now.
        ReturnAfterTicks = after; RemainingTicks = after > now ? after - now : 0;
        X = x; Z = z; Confidence = confidence;
    }
}

public static class RespawnPlanner
{
    public static RespawnForecast Forecast(
        RespawnPlannerCatalog catalog, long worldUid,
        ObservedPlace? place, long nowTicks)
    {
        if (catalog is null) throw new ArgumentNullException(nameof(catalog));
        // Anything outside the supported world, clock range, validity or the three kinds is
        // Unsupported; a negative clock is clamped to 0 for the forecast.
        if (worldUid == 0 || nowTicks < 0 || nowTicks > DateTime.MaxValue.Ticks ||
            place is not { Valid: true } ||
            place.Kind is not (ObservedPlaceKind.BerryBush or
                ObservedPlaceKind.Plant or ObservedPlaceKind.Flint)) return
                Make(worldUid, place, RespawnForecastState.Unsupported,
                    null, 0, Math.Max(0, nowTicks));
        // Resolve returns NeedsRecheck only on success, so any other catalog state (NoKnowledge,
        // Unsupported, AmbiguousSource, NonRenewable) is final.
        var state = catalog.Resolve(place.Detail, out var source);
        if (state != RespawnForecastState.NeedsRecheck)
            return Make(worldUid, place, state, source, 0, nowTicks);
        // Resolve always sets source when it returns NeedsRecheck. The resolved item must classify
        // back to the place's own kind, so a detail that resolves to an item of another kind is
        // Unsupported.
        if (!ObservedPlaceRules.TryClassifyPickable(source!.Item, out var owned) ||
            owned != place.Kind)
            return Make(worldUid, place, RespawnForecastState.Unsupported,
                source, 0, nowTicks);
        if (place.Source != ObservedPlaceSource.ObservedByNpc)
            return Make(worldUid, place, RespawnForecastState.PlayerReport,
                source, 0, nowTicks);
        if (place.Condition == ObservedPlaceCondition.Gone)
            return Make(worldUid, place, RespawnForecastState.Gone, source, 0, nowTicks);
        if (place.LastObservedTicks > nowTicks)
            return Make(worldUid, place, RespawnForecastState.FutureObservation,
                source, 0, nowTicks);
        if (place.Confidence < 40)
            return Make(worldUid, place, RespawnForecastState.LowConfidence,
                source, 0, nowTicks);
        // A Present source was not seen empty, so no timer applies; it counts as ObservedReady
        // only while Assess still rates the sighting Current.
        if (place.Condition == ObservedPlaceCondition.Present)
            return Make(worldUid, place, ObservedPlaceRules.Assess(place, nowTicks) ==
                    ObservedPlaceFreshness.Current ? RespawnForecastState.ObservedReady :
                    RespawnForecastState.LowConfidence, source,
                    place.LastObservedTicks, nowTicks);
        // One minute is 600,000,000 ticks of 100 ns, and Ceiling rounds fractional results up; 0.5
        // minutes gives 300,000,000 ticks.
        long delay = (long)Math.Ceiling(source.RespawnMinutes * 600000000.0);
        // Keeps LastObservedTicks + delay + 1 within DateTime.MaxValue.Ticks, so the addition
        // below cannot overflow.
        if (place.LastObservedTicks > DateTime.MaxValue.Ticks - delay - 1L)
            return Make(worldUid, place, RespawnForecastState.TimingOverflow,
                source, 0, nowTicks);
        // Ready one tick after the delay: seen empty at 1,000 with a 1-minute respawn, after is
        // 600,001,001, so at 600,001,000 the state is Waiting with 1 tick remaining.
        long after = place.LastObservedTicks + delay + 1;
        return Make(worldUid, place, nowTicks >= after ?
            RespawnForecastState.EstimatedReady : RespawnForecastState.Waiting,
            source, after, nowTicks);
    }

    /// <summary>
    /// A null place is accepted only on the Unsupported path and yields id 0, empty detail and zero
    /// position and confidence.
    /// </summary>
    private static RespawnForecast Make(
        long world, ObservedPlace? place, RespawnForecastState state,
        RespawnSource? source, long after, long now) => new(
        place?.Id ?? 0, world, place?.Detail ?? "", state, source,
        place?.LastObservedTicks ?? 0, after, now,
        place?.X ?? 0, place?.Z ?? 0, place?.Confidence ?? 0);

    public static RespawnRoutePlan Plan(
        RespawnPlannerCatalog catalog, ObservedPlaceBook book,
        RespawnRouteRequest request)
    {
        if (catalog is null || book is null || request is null)
            throw new ArgumentNullException("Respawn plan input");
        var all = new List<RespawnForecast>();
        var chosen = new List<RespawnForecast>();
        // Hard binding: a forecast/route from another world is never usable.
        if (book.WorldUid != request.WorldUid)
            return new RespawnRoutePlan(all, chosen, 0, 0, false);
        foreach (var place in book.Places.OrderBy(p => p.Id))
        {
            var forecast = Forecast(catalog, book.WorldUid, place, request.NowTicks);
            // A place is kept if its resolved item or its raw detail equals the request item, so
            // places that did not resolve can still appear in Forecasts, though they cannot become
            // stops.
            if (forecast.Source?.Item == request.Item || place.Detail == request.Item)
                all.Add(forecast);
        }
        // Stop candidates must be ObservedReady or EstimatedReady, within MaximumRadius of the
        // start in a straight line, and in AllowedPlaceIds when a list is given.
        var remain = all.Where(f => f.CanSuggestReturn &&
            Distance(request.StartX, request.StartZ, f.X, f.Z) <= request.MaximumRadius &&
            (request.AllowedPlaceIds is null || request.AllowedPlaceIds.Contains(f.PlaceId))).ToList();
        // x and z hold the current position, meters the outbound distance so far, and units the
        // summed DeclaredMaximum of chosen stops.
        float x = request.StartX, z = request.StartZ; double meters = 0; int units = 0;
        while (remain.Count > 0 && chosen.Count < request.MaximumStops)
        {
            RespawnForecast? next = null; double best = double.MaxValue;
            foreach (var f in remain)
            {
                double d = Distance(x, z, f.X, f.Z);
                // A stop is skipped if going there and then straight back would exceed the route
                // limit, or if its declared maximum would exceed the remaining units; at 900 m
                // walked, a stop 300 m away and 400 m from the start gives 1600 m, over the
                // default 1500. Source is never null here because only ready states pass the
                // filter.
                if (meters + d + Distance(f.X, f.Z, request.StartX, request.StartZ) >
                    request.MaximumRouteMetres || f.Source!.DeclaredMaximum >
                    request.MaximumDeclaredUnits - units) continue;
                // Ties go to the lower place id; list order never decides.
                if (d < best || (d == best && (next == null || f.PlaceId < next.PlaceId))) { next = f; best = d; }
            }
            // The loop also ends when no remaining stop fits the limits.
            if (next is null) break;
            remain.Remove(next); chosen.Add(next); meters += best; units += next!.Source!.DeclaredMaximum;
            x = next.X; z = next.Z;
        }
        // Adds the return leg, which is zero when no stop was chosen.
        meters += Distance(x, z, request.StartX, request.StartZ);
        return new RespawnRoutePlan(all, chosen, (float)meters, units, true);
    }

    private static double Distance(float x, float z, float ox, float oz)
    {
        // Works in double so the squares lose no precision before the root.
        double dx = (double)x - ox, dz = (double)z - oz; return Math.Sqrt(dx * dx + dz * dz);
    }
}

public sealed class RespawnPlannerCatalog
{
    private readonly KnowledgeBase? knowledge;
    /// <summary>
    /// Needs a knowledge base whose PartialMask bit with value 32 is clear; otherwise every Resolve
    /// returns NoKnowledge.
    /// </summary>
    public bool Available => knowledge is not null &&
        (knowledge.Header.PartialMask & 32) == 0;
    public RespawnPlannerCatalog(KnowledgeBase? knowledge) => this.knowledge = knowledge;
    public RespawnForecastState Resolve(string detail, out RespawnSource? source)
    {
        source = null;
        if (!Available) return RespawnForecastState.NoKnowledge;
        if (!KnowledgeLimits.ValidId(detail)) return RespawnForecastState.Unsupported;
        // An exact pickable match is used alone with all its yields; otherwise every pickable of
        // kind "Pickable" that yields the detail item contributes, counting only yields of that
        // item.
        bool exact = knowledge!.TryGetPickable(detail, out var pickable);
        var packs = exact ? new[] { pickable } :
            knowledge.Pickables.Where(p => p.Kind == "Pickable" &&
                p.Yields.Any(y => y.Item == detail)).ToArray();
        RespawnSource? resolved = null; int contributing = 0;
        foreach (var p in packs)
        {
            // Only the exact match can reach this with another kind, since the fallback query
            // already filters on kind.
            if (p.Kind != "Pickable") return RespawnForecastState.AmbiguousSource;
            var yields = p.Yields.Where(y => exact || y.Item == detail).ToArray();
            // Each contributing pickable needs exactly one such yield, with chance 1, no level
            // multiplier, not one per player, and a minimum of at least 1.
            if (yields.Length != 1 || yields[0].Chance != 1f ||
                yields[0].LevelMultiplier || yields[0].OnePerPlayer || yields[0].Min < 1)
                return RespawnForecastState.AmbiguousSource;
            var yield = yields[0];
            // Several pickables are accepted only if they agree on item, respawn minutes, minimum
            // and maximum; any disagreement makes the source ambiguous.
            if (resolved != null && (resolved.Item != yield.Item ||
                resolved.RespawnMinutes != p.RespawnMinutes ||
                resolved.DeclaredMinimum != yield.Min ||
                resolved.DeclaredMaximum != yield.Max))
                return RespawnForecastState.AmbiguousSource;
            contributing++;
            // Prefab keeps the id only while one pickable has contributed; from the second on it
            // becomes empty, and MatchingPrefabs holds the count.
            resolved = new RespawnSource(yield.Item, contributing == 1 ? p.Id : "",
                p.RespawnMinutes, yield.Min, yield.Max, contributing);
        }
        if (resolved is null) return RespawnForecastState.Unsupported;
        source = resolved;
        // The negated comparison treats zero, negative and NaN respawn minutes alike as
        // NonRenewable.
        return !(resolved.RespawnMinutes > 0f) ? RespawnForecastState.NonRenewable :
            RespawnForecastState.NeedsRecheck;
    }
}

public sealed class RespawnSource
{
    public string Item { get; }
    public string Prefab { get; }
    public float RespawnMinutes { get; }
    public int DeclaredMinimum { get; }
    public int DeclaredMaximum { get; }
    public int MatchingPrefabs { get; }
    internal RespawnSource(
        string item, string prefab, float minutes, int min, int max, int matches)
    {
        Item = item; Prefab = prefab; RespawnMinutes = minutes;
        DeclaredMinimum = min; DeclaredMaximum = max; MatchingPrefabs = matches;
    }
}

public sealed class RespawnRouteRequest
{
    public long WorldUid { get; }
    public long NowTicks { get; }
    public string Item { get; }
    public float StartX { get; }
    public float StartZ { get; }
    public float MaximumRadius { get; }
    public float MaximumRouteMetres { get; }
    public int MaximumStops { get; }
    public int MaximumDeclaredUnits { get; }
    public IReadOnlyList<int>? AllowedPlaceIds { get; }
    public RespawnRouteRequest(
        long worldUid, long nowTicks, string item,
        float startX, float startZ, float maximumRadius = 512,
        float maximumRouteMetres = 1500, int maximumStops = 12,
        int maximumDeclaredUnits = 64, IReadOnlyList<int>? allowedPlaceIds = null)
    {
        // Throws for any bound out of range: radius 1 to 2000, route 1 to 4000, stops 1 to 16,
        // units 1 to 65535, and at most 512 allowed ids. The start position is checked with a
        // height of 0.
        if (worldUid == 0 || nowTicks < 0 || nowTicks > DateTime.MaxValue.Ticks ||
            !KnowledgeLimits.ValidId(item) || !ObservedPlaceRules.ValidPosition(startX, 0, startZ) ||
            !Finite(maximumRadius) || maximumRadius < 1 || maximumRadius > 2000 ||
            !Finite(maximumRouteMetres) || maximumRouteMetres < 1 ||
            maximumRouteMetres > 4000 || maximumStops is < 1 or > 16 ||
            maximumDeclaredUnits is < 1 or > 65535 ||
            (allowedPlaceIds is not null && allowedPlaceIds.Count > 512))
            throw new ArgumentException("Invalid bounded respawn route");
        WorldUid = worldUid; NowTicks = nowTicks; Item = item;
        StartX = startX; StartZ = startZ; MaximumRadius = maximumRadius;
        MaximumRouteMetres = maximumRouteMetres; MaximumStops = maximumStops;
        MaximumDeclaredUnits = maximumDeclaredUnits;
        // Own a snapshot of the allowed place ids.
        if (allowedPlaceIds is not null)
        {
            var copy = new int[allowedPlaceIds.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = allowedPlaceIds[i];
            AllowedPlaceIds = Array.AsReadOnly(copy);
        }
    }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

public sealed class RespawnRoutePlan
{
    public IReadOnlyList<RespawnForecast> Forecasts { get; }
    public IReadOnlyList<RespawnForecast> Stops { get; }
    public float StraightLineMetresIncludingReturn { get; }
    public int DeclaredMaximumUnits { get; }
    public bool IsAdviceOnly => true;
    public bool RequiresNavigationAndIslandCheck => true;
    public bool RequiresCapacityAndRiskCheck => true;
    public bool WorldMatches { get; }
    internal RespawnRoutePlan(List<RespawnForecast> forecasts, List<RespawnForecast> stops,
        float distance, int units, bool worldMatches)
    {
        // The distance is straight-line only, return leg included, and the constant flags above
        // are always true.
        Forecasts = forecasts.AsReadOnly(); Stops = stops.AsReadOnly();
        StraightLineMetresIncludingReturn = distance;
        DeclaredMaximumUnits = units; WorldMatches = worldMatches;
    }
}
