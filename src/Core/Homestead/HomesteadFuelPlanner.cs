/*
 * Turns a set of fuel-burning stations and nearby storage into a refuel plan. Plan validates the
 * request and rejects the whole plan on bad or duplicate input. Stations that belong to another
 * world or NPC, are unloaded, or lie outside the base radius become blocked entries. The rest are
 * gated and scheduled by BaseKeepingRules. Each scheduled station then claims fuel from chests
 * gathered by ReadSupply, and claims are pooled per chest and fuel in TakeDraft so later stations
 * see what earlier ones took. Entries and takes are sorted so that equal input yields an equal
 * plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Homestead
{
    public static class HomesteadFuelPlanner
    {
        /// <summary>
        /// Builds a non-evaluated plan with no entries, no takes and a null request; every early
        /// exit uses it.
        /// </summary>
        private static HomesteadFuelPlan Stop(HomesteadFuelPlanReason reason) =>
            new HomesteadFuelPlan(
                reason,
                Array.Empty<HomesteadFuelEntry>(),
                Array.Empty<HomesteadFuelTake>(),
                null);

        public static HomesteadFuelPlan Plan(HomesteadFuelRequest request,
            IReadOnlyList<HomesteadFuelStation> stations,
            StorageBook storage = null,
            IReadOnlyList<HomesteadFuelSource> sources = null)
        {
            // Checks run in a fixed order, so a disabled request reports Disabled even when it is
            // also in danger or its base is unobserved.
            if (request == null) return Stop(HomesteadFuelPlanReason.Invalid);
            if (!request.Enabled) return Stop(HomesteadFuelPlanReason.Disabled);
            if (request.PendingRecovery) return Stop(HomesteadFuelPlanReason.PendingRecovery);
            if (request.Danger) return Stop(HomesteadFuelPlanReason.Danger);
            if (!request.BaseObserved) return Stop(HomesteadFuelPlanReason.UnknownBase);
            if (!request.InventoryObserved) return Stop(HomesteadFuelPlanReason.UnknownInventory);
            // Radius must lie in (0, 100], units per station in 1 to 32, and the horizon in 0 to
            // 86400 seconds, with time non-negative; any breach yields Invalid rather than a
            // clamped value.
            if (request.WorldUid == 0 || !StorageBudget.Text(request.NpcId, 128) ||
                !request.BasePoint.Finite || !StorageBudget.Finite(request.Now) || request.Now < 0 ||
                !StorageBudget.Finite(request.BaseRadius) || request.BaseRadius <= 0 || request.BaseRadius > 100 ||
                request.UnitsPerStation < 1 || request.UnitsPerStation > 32 ||
                !StorageBudget.Finite(request.HorizonSeconds) || request.HorizonSeconds < 0 ||
                request.HorizonSeconds > 86400 || stations == null)
                return Stop(HomesteadFuelPlanReason.Invalid);
            // More than 32 stations or more than 32 sources stops the plan with Limit instead of
            // planning a subset.
            if (stations.Count > 32 || sources != null && sources.Count > 32)
                return Stop(HomesteadFuelPlanReason.Limit);

            // Sources are indexed by chest key with ordinal comparison; a null source, a bad key
            // or a repeated key aborts the whole plan.
            var sourceMap = new Dictionary<string, HomesteadFuelSource>(StringComparer.Ordinal);
            if (sources != null)
            {
                foreach (var source in sources)
                {
                    if (source == null || !StorageBudget.Key(source.Key))
                        return Stop(HomesteadFuelPlanReason.Invalid);
                    if (sourceMap.ContainsKey(source.Key))
                        return Stop(HomesteadFuelPlanReason.DuplicateSource);
                    sourceMap.Add(source.Key, source);
                }
            }

            var validStations = new Dictionary<string, HomesteadFuelStation>(StringComparer.Ordinal);
            var gates = new List<BaseKeepingStation>();
            var entries = new List<HomesteadFuelEntry>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var held = new Dictionary<string, int>(StringComparer.Ordinal);
            var reserve = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each station either becomes a blocked entry, aborts the plan, or joins gates and
            // validStations; held and reserve figures are merged per fuel here.
            foreach (var candidate in stations)
            {
                if (candidate == null || candidate.Station.Spec == null || !StorageBudget.Key(candidate.Station.Facts.Key))
                    return Stop(HomesteadFuelPlanReason.Invalid);
                string key = candidate.Station.Facts.Key;
                if (!keys.Add(key)) return Stop(HomesteadFuelPlanReason.DuplicateStation);
                var spec = candidate.Station.Spec;
                var source = candidate.Station.Facts;
                // Bucket is used only as the priority of the blocked entries below: near bed sorts
                // first, then near work, then all others.
                int bucket = source.NearBed ? 0 : source.NearWork ? 1 : 2;
                // Reasons are tested in this order, so a station from another world or NPC reports
                // IdentityMismatch even if it is also unloaded or far away.
                var reason = candidate.WorldUid != request.WorldUid || candidate.NpcId != request.NpcId
                    ? HomesteadFuelEntryReason.IdentityMismatch
                    : !candidate.Point.Finite ? HomesteadFuelEntryReason.Invalid
                    : !candidate.Loaded ? HomesteadFuelEntryReason.Unloaded
                    : HaulPoint.Distance(request.BasePoint, candidate.Point) > request.BaseRadius
                        ? HomesteadFuelEntryReason.OutsideBase : HomesteadFuelEntryReason.None;
                if (reason != HomesteadFuelEntryReason.None)
                {
                    // Blocked stations carry zero quantities and are due at request.Now.
                    entries.Add(new HomesteadFuelEntry(key, spec.FuelItem, HomesteadFuelStepKind.Blocked,
                        reason, null, request.Now, bucket, 0, 0, 0, 0, 0, 0, true, 0, 0, candidate.Point));
                    continue;
                }
                // Facts stamped later than the request time make the plan Invalid; earlier facts
                // are restamped to the request time so gating uses one clock.
                if (!StorageBudget.Finite(source.Now) || source.Now > request.Now)
                    return Stop(HomesteadFuelPlanReason.Invalid);
                source.Now = request.Now;
                if (!spec.Valid || source.Held < 0 || source.Held > 1000000 ||
                    source.Reserve < 0 || source.Reserve > 1000000)
                    return Stop(HomesteadFuelPlanReason.Invalid);
                // Every station burning the same fuel must report the same held count; any
                // mismatch stops the plan with ConflictingInventory.
                if (held.TryGetValue(spec.FuelItem, out int priorHeld) && priorHeld != source.Held)
                    return Stop(HomesteadFuelPlanReason.ConflictingInventory);
                held[spec.FuelItem] = source.Held;
                // The merged reserve is the largest any station asks for, and Wood never goes
                // below 2: Wood reserves 0 and 1 merge to 2, while reserves 3 and 5 for another
                // fuel merge to 5.
                int demandedReserve = Math.Max(source.Reserve, spec.FuelItem == "Wood" ? 2 : 0);
                reserve[spec.FuelItem] = reserve.TryGetValue(spec.FuelItem, out int priorReserve)
                    ? Math.Max(priorReserve, demandedReserve) : demandedReserve;
                validStations.Add(key, candidate);
                gates.Add(new BaseKeepingStation(spec, source));
            }

            var supplies = new Dictionary<string, Supply>(StringComparer.Ordinal);
            var remaining = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string fuel in held.Keys)
            {
                // Remaining is the part of the reserve that held fuel does not cover: reserve 2
                // with held 0 gives 2, with held 4 gives 0.
                remaining[fuel] = Math.Max(0, reserve[fuel] - held[fuel]);
                supplies[fuel] = ReadSupply(request, fuel, storage, sources != null, sourceMap);
            }

            var takes = new Dictionary<string, TakeDraft>(StringComparer.Ordinal);
            // Schedule order decides which station gets first claim on limited chest stock in the
            // loop below.
            var schedule = BaseKeepingRules.Schedule(gates, request.UnitsPerStation, request.HorizonSeconds);
            foreach (var quote in schedule.Entries)
            {
                // The lookup relies on each schedule key being one of the stations passed to
                // Schedule through gates.
                var station = validStations[quote.Key];
                var input = station.Station.Facts;
                input.Now = request.Now;
                string fuel = quote.Spec.FuelItem;
                // Full and EnoughFuel need no fuel now: Full becomes Satisfied, and EnoughFuel
                // waits until DueAt.
                if (quote.Reason == BaseKeepingReason.Full || quote.Reason == BaseKeepingReason.EnoughFuel)
                {
                    var step = quote.Reason == BaseKeepingReason.Full
                        ? HomesteadFuelStepKind.Satisfied : HomesteadFuelStepKind.WaitDue;
                    entries.Add(new HomesteadFuelEntry(quote.Key, fuel, step,
                        HomesteadFuelEntryReason.None, quote, quote.DueAt, quote.Priority,
                        0, 0, 0, 0, 0, 0, true, held[fuel], reserve[fuel], station.Point));
                    continue;
                }

                // Other not-ready reasons block the station; NoStock and Reserve fall through
                // because fetching fuel can clear them.
                if (!quote.Ready && quote.Reason != BaseKeepingReason.NoStock && quote.Reason != BaseKeepingReason.Reserve)
                {
                    var step = HomesteadFuelStepKind.Blocked;
                    // A station that fails only on visibility is retested as if at distance 0,
                    // provided its facts say it is visible, it is farther than 2.5 away and its
                    // corridor is proven; if that passes, distance alone blocks it and the step
                    // becomes ApproachThenRecheck.
                    if (quote.Reason == BaseKeepingReason.NotVisible && input.Visible &&
                        input.Distance > 2.5f && station.CorridorProven)
                    {
                        var visibleInput = input; visibleInput.Distance = 0;
                        if (BaseKeepingRules.Gate(quote.Spec, visibleInput) == BaseKeepingReason.None)
                            step = HomesteadFuelStepKind.ApproachThenRecheck;
                    }
                    entries.Add(new HomesteadFuelEntry(quote.Key, fuel, step,
                        HomesteadFuelEntryReason.NativeGate, quote, quote.DueAt, quote.Priority,
                        0, 0, 0, 0, 0, 0, true, held[fuel], reserve[fuel], station.Point));
                    continue;
                }

                // Burst is the unit count the station would accept with effectively unlimited held
                // fuel under the merged reserve; zero means the station takes nothing even with
                // stock.
                var burstInput = input;
                burstInput.Reserve = reserve[fuel];
                burstInput.Held = 1000000;
                int burst = BaseKeepingRules.Quote(quote.Spec, burstInput,
                    request.UnitsPerStation, request.HorizonSeconds).Units;
                if (burst == 0)
                {
                    entries.Add(new HomesteadFuelEntry(quote.Key, fuel, HomesteadFuelStepKind.Blocked,
                        HomesteadFuelEntryReason.NativeGate, quote, quote.DueAt, quote.Priority,
                        0, 0, 0, 0, 0, 0, true, held[fuel], reserve[fuel], station.Point));
                    continue;
                }
                int onHand = quote.Ready ? quote.Units : 0;
                int needed = Math.Max(0, burst - onHand);
                // Example: burst 5, onHand 2 and remaining 2 give needed 3 and optimistic 5; when
                // needed is 0, nothing is fetched even if the reserve is short.
                int optimistic = needed > 0 ? needed + remaining[fuel] : 0;
                var supply = supplies[fuel];
                int optimisticAvailable = 0;
                // Sums what each chest still offers after its own reserve and after takes drafted
                // for earlier stations; the total is only reported and does not limit the fetch
                // loop.
                foreach (var chest in supply.Chests)
                {
                    var takeKey = chest.Grant.Key + "\0" + fuel;
                    int take;
                    take = takes.TryGetValue(takeKey, out var existing) ? existing.Units : 0;
                    optimisticAvailable += Math.Max(0, EconomyRules.Available(chest.Count(fuel), chest.Grant.Reserve) - take);
                }
                int fetched = 0; bool budget = false;
                foreach (var chest in supply.Chests)
                {
                    if (fetched >= optimistic) break;
                    string takeKey = chest.Grant.Key + "\0" + fuel;
                    TakeDraft draft;
                    takes.TryGetValue(takeKey, out draft);
                    int availableInChest = Math.Max(0, EconomyRules.Available(chest.Count(fuel), chest.Grant.Reserve) -
                        (draft != null ? draft.Units : 0));
                    int wanted = Math.Min(optimistic - fetched, availableInChest);
                    // A single take is capped at 1000 units and the plan at 32 distinct chest-fuel
                    // takes; hitting either cap sets budget.
                    int room = 1000 - (draft != null ? draft.Units : 0);
                    if (wanted > room) budget = true;
                    int unit = Math.Min(wanted, room);
                    if (unit == 0) continue;
                    if (draft == null)
                    {
                        if (takes.Count >= 32) { budget = true; continue; }
                        draft = new TakeDraft { Snapshot = chest, Fuel = fuel };
                        takes.Add(takeKey, draft);
                    }
                    draft.Units += unit;
                    fetched += unit;
                }
                // Fetched units pay the reserve shortfall first, so later stations of the same
                // fuel do not fetch it again: fetched 4 with remaining 2 leaves remaining 0.
                int usedReserve = Math.Min(fetched, remaining[fuel]);
                remaining[fuel] -= usedReserve;
                bool complete = fetched >= optimistic;
                bool knowsAll = complete || supply.Known;
                // A budget cap that left the fetch short takes precedence; otherwise a short fetch
                // is StockShortage when the supply is Known, and UnknownStock when unverified
                // chests might still hold fuel.
                var reason = budget && !complete ? HomesteadFuelEntryReason.FetchBudget
                    : complete ? HomesteadFuelEntryReason.None
                    : knowsAll ? HomesteadFuelEntryReason.StockShortage
                    : HomesteadFuelEntryReason.UnknownStock;
                // Loading on-hand fuel takes precedence over fetching; with neither, the entry is
                // Blocked and keeps the reason above.
                var stepKind = onHand > 0 ? HomesteadFuelStepKind.RefuelNow
                    : fetched > 0 ? HomesteadFuelStepKind.FetchThenRecheck
                    : HomesteadFuelStepKind.Blocked;
                entries.Add(new HomesteadFuelEntry(quote.Key, fuel, stepKind, reason, quote, quote.DueAt,
                    quote.Priority, burst, onHand, fetched, usedReserve, optimistic,
                    optimisticAvailable, knowsAll, held[fuel], reserve[fuel], station.Point));
            }

            // The ordinal key as the last tie-breaker keeps the order deterministic.
            var entryArray = entries.OrderBy(e => e.DueAt).ThenBy(e => e.Priority)
                .ThenBy(e => e.Key, StringComparer.Ordinal).ToArray();
            // One take is emitted per chest and fuel, ordered by chest key and then by fuel.
            var takeArray = takes.Values.OrderBy(t => t.Snapshot.Grant.Key, StringComparer.Ordinal)
                .ThenBy(t => t.Fuel, StringComparer.Ordinal)
                .Select(t => new HomesteadFuelTake(t.Snapshot, t.Fuel, t.Units)).ToArray();
            return new HomesteadFuelPlan(HomesteadFuelPlanReason.Evaluated, entryArray, takeArray, request);
        }

        /// <summary>
        /// Known stays true only when every in-range chest that could supply the fuel has been
        /// verified, so a shortfall is real; Chests holds just the verified chests.
        /// </summary>
        private sealed class Supply
        {
            public bool Known;
            public readonly List<StorageSnapshot> Chests = new List<StorageSnapshot>();
        }

        /// <summary>
        /// Collects chests inside the base radius that allow taking the fuel and match a fresh,
        /// usable source observation. If storage or the source list was never observed, it returns
        /// no chests at all.
        /// </summary>
        private static Supply ReadSupply(HomesteadFuelRequest request, string fuel, StorageBook storage,
            bool sourceListObserved, Dictionary<string, HomesteadFuelSource> sources)
        {
            var supply = new Supply
            {
                Known = request.StorageObserved && storage != null && sourceListObserved
            };
            if (!supply.Known) return supply;
            // A relevant snapshot of unknown confidence makes the supply unknown, but verified
            // hits from the query are still kept.
            foreach (var snapshot in storage.Snapshots)
                if (snapshot.Count(fuel) > 0 && snapshot.Grant.AllowsTake(fuel) &&
                    HaulPoint.Distance(request.BasePoint, snapshot.Grant.Point) <= request.BaseRadius &&
                    snapshot.Confidence(request.Now) == StorageConfidence.Unknown)
                    supply.Known = false;
            var query = storage.Query(fuel, request.Now);
            foreach (var hit in query.Hits)
            {
                var chest = hit.Chest;
                if (HaulPoint.Distance(request.BasePoint, chest.Grant.Point) > request.BaseRadius ||
                    !chest.Grant.AllowsTake(fuel)) continue;
                var item = chest.Items.FirstOrDefault(i => i.Prefab == fuel);
                if (item == null || item.Equipped || item.Quest) continue;
                // A hit is usable only if it is fresh and matched to a source from this world and
                // NPC. That source must be observed no earlier than the chest snapshot, not in the
                // future and at most 30 seconds ago. The chest must also be loaded, owned,
                // visible, accessible, not busy and corridor-proven.
                if (hit.Confidence != StorageConfidence.Fresh ||
                    !sources.TryGetValue(chest.Grant.Key, out var source) ||
                    source.WorldUid != request.WorldUid || source.NpcId != request.NpcId ||
                    !StorageBudget.Finite(source.ObservedAt) || source.ObservedAt < chest.ObservedAt ||
                    source.ObservedAt > request.Now || request.Now - source.ObservedAt > 30 ||
                    !source.Loaded || !source.Owned || !source.Visible || !source.GameAccess ||
                    source.Busy || !source.CorridorProven)
                {
                    supply.Known = false;
                    continue;
                }
                supply.Chests.Add(chest);
            }
            return supply;
        }

        /// <summary>
        /// Accumulates the units drafted from one chest for one fuel across all stations, keyed by
        /// chest key and fuel joined with a NUL character.
        /// </summary>
        private sealed class TakeDraft
        {
            public StorageSnapshot Snapshot;
            public string Fuel = "";
            public int Units;
        }
    }
}
