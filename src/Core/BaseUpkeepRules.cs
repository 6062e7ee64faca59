/*
 * Plans what a companion should top up around a base: fires, smelting stations, hot tubs,
 * windmills and a coal-making kiln. Readings of fires and stations come in and are filtered and
 * ranked by need, with Urgent above Low. Each candidate gets a unit count clipped by free
 * capacity, spendable stock and per-round caps. PlanFires fills a FireRound covering several fires
 * at once, PlanStations picks a single best station job into a TendPlan, and PlanCoal decides
 * whether to burn wood for coal. No method keeps state between calls; they share only the
 * constants and the supply item set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BaseUpkeepRules
    {
        public const double DayLengthSeconds = 1800d;
        /// <summary>
        /// A lit fire with less than an hour of burn left counts as Low, and refills aim at two
        /// hours of burn.
        /// </summary>
        public const double LowBurnSeconds = 3600d;
        public const double GoalBurnSeconds = 7200d;
        /// <summary>
        /// Fuel at or below this level counts as empty, which makes the fire Urgent whether or not
        /// it is lit.
        /// </summary>
        public const float EmptyFuel = 0.05f;
        /// <summary>
        /// Per-round caps for PlanFires; a caller may pass lower limits but never higher ones.
        /// </summary>
        public const int MaximumFires = 8;
        public const int MaximumUnits = 20;

        /// <summary>
        /// Cap on units for any single station, tub or mill job.
        /// </summary>
        public const int MaximumStationUnits = 20;

        public const int DefaultWoodReserve = 100;
        public const int DefaultCoalTarget = 50;
        public const int MaximumReserve = 1000;
        public const int MaximumCoalTarget = 500;
        /// <summary>
        /// Coal production starts once stock falls below 70% of the target.
        /// </summary>
        public const float CoalStartBelowTarget = 0.7f;

        public const string CoalItem = "Coal";
        public const string PlainWood = "Wood";
        public const string HotTubPrefab = "piece_bathtub";
        public const string MillGrain = "Barley";
        public const string SpinFiber = "Flax";
        public const int DefaultSeedReserve = 20;

        /// <summary>
        /// A windmill is fed only when at least this many barley would go in.
        /// </summary>
        public const int MillMinimumUnits = 5;

        /// <summary>
        /// Cover at or above 0.9 counts as covered sails; SailsCovered also treats NaN as covered.
        /// </summary>
        public const float WindmillCoverLimit = 0.9f;

        /// <summary>
        /// Ordinal, so matching is case-sensitive; GrantServesRounds checks grant items against
        /// this set.
        /// </summary>
        static readonly HashSet<string> SupplyItems = new HashSet<string>(StringComparer.Ordinal)
        {
            "Wood", "Resin", "Coal", "Sap", "Ice", "GreydwarfEye", "Guck",
            "CopperOre", "TinOre", "IronOre", "SilverOre", "GoldOre",
            "CopperScrap", "BronzeScrap", "IronScrap", "BlackMetalScrap",
            "FlametalOreNew", "Softtissue",

            "Flax", "Barley",
        };

        static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        public static bool IsSupplyItem(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && SupplyItems.Contains(prefab);
        }

        /// <summary>
        /// Returns true as soon as any item is a supply item or the literal "*take"; a null or
        /// empty grant gives false.
        /// </summary>
        public static bool GrantServesRounds(IEnumerable<string> grantItems)
        {
            if (grantItems == null)
            {
                return false;
            }

            foreach (var item in grantItems)
            {
                if (IsSupplyItem(item) || string.Equals(item, "*take", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Result is units plus the larger of held and reserve, computed in long and capped at
        /// int.MaxValue; negatives count as 0. Example: held 30, units 10, reserve 100 gives
        /// 30+10+70 = 110; held 150 gives 160.
        /// </summary>
        public static int SupplyTarget(int held, int units, int reserve)
        {
            var h = (long)Math.Max(0, held);
            var u = (long)Math.Max(0, units);
            var rsv = (long)Math.Max(0, reserve);
            return (int)Math.Min(int.MaxValue, h + u + Math.Max(0L, rsv - h));
        }

        /// <summary>
        /// Counts only what packNow holds above both packBefore and the reserve, capped at units.
        /// Example: packBefore 40, reserve 100, packNow 115, units 20 gives an excess of 15, so 15.
        /// </summary>
        public static int RoundSpend(int packNow, int packBefore, int reserve, int units)
        {
            var protectedAmount = (long)Math.Max(Math.Max(0, packBefore), Math.Max(0, reserve));
            var excess = Math.Max(0L, (long)Math.Max(0, packNow) - protectedAmount);
            return (int)Math.Max(0L, Math.Min((long)Math.Max(0, units), excess));
        }

        /// <summary>
        /// Takes the smallest of the three figures and never goes below 0. Example: debited 5, sent
        /// 4, measured 3 gives 3; a negative measured delta gives 0.
        /// </summary>
        public static int FeedLoaded(int debited, int sent, int measuredDelta)
        {
            return Math.Max(0, Math.Min(Math.Min(debited, sent), measuredDelta));
        }

        /// <summary>
        /// Burn time is fuel times seconds per fuel, with negatives clamped to 0; a null reading or
        /// a non-finite value gives 0.
        /// </summary>
        public static double BurnSeconds(FireReading f)
        {
            return f != null && Finite(f.Fuel) && Finite(f.SecondsPerFuel)
                ? Math.Max(0f, f.Fuel) * Math.Max(0d, f.SecondsPerFuel)
                : 0d;
        }

        /// <summary>
        /// Current fuel is rounded up, so a partly burnt unit still takes a slot. Example: MaxFuel
        /// 10, Fuel 3.2 gives 10 - 4 = 6. A MaxFuel below 1 or non-finite values give 0.
        /// </summary>
        public static int Capacity(FireReading f)
        {
            if (f == null || !Finite(f.Fuel) || !Finite(f.MaxFuel) || f.MaxFuel < 1f)
            {
                return 0;
            }

            return Math.Max(0, (int)Math.Ceiling(f.MaxFuel - Math.Ceiling(Math.Max(0f, f.Fuel))));
        }

        /// <summary>
        /// Every numeric field must be finite, with fuel and distance non-negative, seconds per
        /// fuel positive, and a non-empty key and fuel item.
        /// </summary>
        public static bool Valid(FireReading f)
        {
            return f != null && f.Serviceable && f.Key.Length > 0 && f.FuelItem.Length > 0 &&
                   Finite(f.Fuel) && f.Fuel >= 0f && Finite(f.MaxFuel) && f.MaxFuel >= 1f &&
                   Finite(f.SecondsPerFuel) && f.SecondsPerFuel > 0d &&
                   Finite(f.Distance) && f.Distance >= 0f;
        }

        /// <summary>
        /// A fire with no free slot is never a need, even when nearly empty; an unlit fire can only
        /// be Urgent, never Low.
        /// </summary>
        public static UpkeepNeed NeedOf(FireReading f)
        {
            if (!Valid(f) || Capacity(f) < 1)
            {
                return UpkeepNeed.None;
            }

            if (f.Fuel <= EmptyFuel)
            {
                return UpkeepNeed.Urgent;
            }

            return f.Lit && BurnSeconds(f) < LowBurnSeconds ? UpkeepNeed.Low : UpkeepNeed.None;
        }

        /// <summary>
        /// Gives the units needed to reach GoalBurnSeconds, at least 1 and at most capacity.
        /// Example: 100 s per fuel and 20 fuel give a burn of 2000, then 5200/100 = 52. The 1e-6
        /// keeps floating error from rounding an exact quotient up by one unit.
        /// </summary>
        public static int UnitsFor(FireReading f)
        {
            if (!Valid(f))
            {
                return 0;
            }

            var capacity = Capacity(f);
            if (capacity < 1)
            {
                return 0;
            }

            var needed = (int)Math.Ceiling((GoalBurnSeconds - BurnSeconds(f)) / f.SecondsPerFuel - 1e-6);
            return Math.Min(capacity, Math.Max(1, needed));
        }

        /// <summary>
        /// Fills one round of fire refuels. spendable is asked at most once per fuel item, and its
        /// answer is then drawn down locally.
        /// </summary>
        public static FireRound PlanFires(IEnumerable<FireReading> fires, Func<string, int> spendable,
                                          int maxFires = MaximumFires, int maxUnits = MaximumUnits)
        {
            var result = new FireRound();
            if (fires == null || spendable == null)
            {
                return result;
            }

            // Caller limits are clamped into the range 0 to the constants.
            maxFires = Math.Max(0, Math.Min(maxFires, MaximumFires));
            maxUnits = Math.Max(0, Math.Min(maxUnits, MaximumUnits));

            var spend = new Dictionary<string, int>(StringComparer.Ordinal);
            // Urgent fires come first, then shortest burn, then nearest, and the key breaks ties
            // so the order is deterministic.
            var ranked = fires
                .Where(f => NeedOf(f) != UpkeepNeed.None)
                .Select(f => new { Fire = f, Need = NeedOf(f), Burn = BurnSeconds(f) })
                .OrderByDescending(c => (int)c.Need)
                .ThenBy(c => c.Burn)
                .ThenBy(c => c.Fire.Distance)
                .ThenBy(c => c.Fire.Key, StringComparer.Ordinal)
                .ToList();

            // A key seen twice uses only its highest-ranked reading; later duplicates are skipped
            // before the caps are checked.
            var addressed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var candidate in ranked)
            {
                if (!addressed.Add(candidate.Fire.Key))
                {
                    continue;
                }

                // Stops once either the fire count cap or the unit cap is reached.
                if (result.Targets.Count >= maxFires || result.Units >= maxUnits)
                {
                    break;
                }

                var prefab = candidate.Fire.FuelItem;
                if (!spend.TryGetValue(prefab, out var left))
                {
                    left = Math.Max(0, spendable(prefab));
                    spend[prefab] = left;
                }

                // Units are the smallest of what the fire needs, the unit budget left in the round
                // and the stock left of that fuel item.
                var units = Math.Min(Math.Min(UnitsFor(candidate.Fire), maxUnits - result.Units), left);
                // Nothing can be given to this fire, so it counts as short; the loop goes on,
                // since fires burning another fuel may still be served.
                if (units < 1)
                {
                    result.Short++;
                    continue;
                }

                spend[prefab] = left - units;
                result.Targets.Add(new FireTarget(candidate.Fire.Key, prefab, units, candidate.Need, candidate.Burn));
                result.Units += units;
                // Keeps a running total per fuel item across all targets.
                result.Fuel[prefab] = result.Fuel.TryGetValue(prefab, out var sofar) ? sofar + units : units;
                if (candidate.Need == UpkeepNeed.Urgent)
                {
                    result.Empty++;
                }
                else
                {
                    result.Low++;
                }
            }

            return result;
        }

        /// <summary>
        /// A kiln is a supported station that takes no fuel and has at least one conversion whose
        /// output is Coal.
        /// </summary>
        public static bool IsKiln(SmelterSpec spec)
        {
            return spec != null && spec.Supported && !spec.UsesFuel &&
                   spec.Conversions.Any(c => c.Value == CoalItem);
        }

        /// <summary>
        /// Picks the convertible input held in the largest count. Keys are walked in ordinal order
        /// and only a strictly larger count replaces the choice, so ties go to the alphabetically
        /// first name. Returns "" with units 0 when nothing fits.
        /// </summary>
        public static string BestInput(StationReading s, out int units)
        {
            units = 0;
            var name = "";
            if (s == null || s.Spec == null || s.Inputs == null)
            {
                return name;
            }

            foreach (var pair in s.Inputs.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (!s.Spec.Converts(pair.Key))
                {
                    continue;
                }

                var count = Math.Max(0, pair.Value);
                if (count > units)
                {
                    units = count;
                    name = pair.Key;
                }
            }

            return name;
        }

        /// <summary>
        /// Capped by available stock, free queue room and MaximumStationUnits. For fuel-burning
        /// stations it then drops one unit at a time until SmeltRules.FuelNeeded for the bigger
        /// queue no longer exceeds FuelAvailable. Negative room ends as 0.
        /// </summary>
        public static int StationUnits(StationReading s, int available)
        {
            if (s == null || s.Spec == null || !s.Obs.Valid || available < 1)
            {
                return 0;
            }

            var capacity = s.Spec.MaxOre - s.Obs.Queued;
            var units = Math.Min(Math.Min(available, capacity), MaximumStationUnits);
            if (s.Spec.UsesFuel)
            {
                while (units >= 1 &&
                       SmeltRules.FuelNeeded(s.Spec, (long)s.Obs.Queued + units, s.Obs.Fuel) >
                           Math.Max(0, s.FuelAvailable))
                {
                    units--;
                }
            }

            return Math.Max(0, units);
        }

        /// <summary>
        /// A strict shape check: the tub prefab, no ore slots or conversions, uses fuel, bounded
        /// fuel figures, positive finite seconds and not wind-powered.
        /// </summary>
        public static bool IsHotTub(SmelterSpec spec)
        {
            return spec != null && spec.Prefab == HotTubPrefab && spec.MaxOre == 0 &&
                   spec.Conversions.Count == 0 && spec.UsesFuel &&
                   spec.MaxFuel <= MaximumReserve && spec.FuelPerProduct >= 1 &&
                   spec.FuelPerProduct <= MaximumReserve &&
                   Finite(spec.SecPerProduct) && spec.SecPerProduct > 0f &&
                   spec.SecPerProduct <= 100000f && !spec.PoweredByWind;
        }

        /// <summary>
        /// Seconds one fuel unit lasts. Example: SecPerProduct 5000 with FuelPerProduct 2 gives
        /// 2500.
        /// </summary>
        public static double HotTubSecondsPerFuel(SmelterSpec spec)
        {
            return spec.SecPerProduct / Math.Max(1, spec.FuelPerProduct);
        }

        public static double HotTubBurnSeconds(SmelterSpec spec, float fuel)
        {
            return IsHotTub(spec) && Finite(fuel) ? Math.Max(0f, fuel) * HotTubSecondsPerFuel(spec) : 0d;
        }

        /// <summary>
        /// A tub is only ever Low. A cold tub (fuel at or below EmptyFuel), an inactive one or a
        /// full one is left alone.
        /// </summary>
        public static UpkeepNeed HotTubNeed(SmelterSpec spec, SmelterObservation obs, bool active)
        {
            if (!IsHotTub(spec) || !obs.Valid || !active || obs.Fuel <= EmptyFuel)
            {
                return UpkeepNeed.None;
            }

            return SmeltRules.FuelSlots(spec, obs.Fuel) < 1
                ? UpkeepNeed.None
                : (HotTubBurnSeconds(spec, obs.Fuel) < LowBurnSeconds
                    ? UpkeepNeed.Low
                    : UpkeepNeed.None);
        }

        /// <summary>
        /// Works like UnitsFor with the tub's own timing. Example: 1000 s per fuel and 3 fuel give
        /// a burn of 3000, so ceil(4200/1000) = 5; the result is then capped by FuelSlots,
        /// fuelAvailable and MaximumStationUnits.
        /// </summary>
        public static int HotTubUnits(SmelterSpec spec, SmelterObservation obs, int fuelAvailable)
        {
            if (!IsHotTub(spec) || !obs.Valid || obs.Fuel <= EmptyFuel || fuelAvailable < 1)
            {
                return 0;
            }

            var each = HotTubSecondsPerFuel(spec);
            var needed = (int)Math.Ceiling((GoalBurnSeconds - HotTubBurnSeconds(spec, obs.Fuel)) / each - 1e-6);
            if (needed < 1)
            {
                return 0;
            }

            return Math.Max(0, Math.Min(Math.Min(needed, SmeltRules.FuelSlots(spec, obs.Fuel)),
                                        Math.Min(fuelAvailable, MaximumStationUnits)));
        }

        public static int FeedUnits(SmelterSpec spec, SmelterObservation obs, int fuelAvailable)
        {
            return IsHotTub(spec)
                ? HotTubUnits(spec, obs, fuelAvailable)
                : FuelOnlyUnits(spec, obs, fuelAvailable);
        }

        public static bool IsWindMill(SmelterSpec spec)
        {
            return spec != null && spec.Valid && spec.PoweredByWind && !spec.UsesFuel &&
                   spec.Converts(MillGrain);
        }

        public static string MillProduct(SmelterSpec spec)
        {
            return spec == null ? "" : spec.OutputOf(MillGrain);
        }

        /// <summary>
        /// NaN counts as covered, so an unknown reading blocks the sails rather than allowing them.
        /// </summary>
        public static bool SailsCovered(float cover)
        {
            return float.IsNaN(cover) || cover >= WindmillCoverLimit;
        }

        public static bool IsSeedCrop(string item)
        {
            return item == MillGrain || item == SpinFiber;
        }

        /// <summary>
        /// Stock above the reserve, never negative. Example: 30 with reserve 20 gives 10; 10 with
        /// reserve 20 gives 0.
        /// </summary>
        public static int SpendableSeed(int stock, int reserve)
        {
            return (int)Math.Max(0L, (long)Math.Max(0, stock) - (long)Math.Max(0, reserve));
        }

        /// <summary>
        /// Limited by available barley, free queue room and MaximumStationUnits; a full mill gives
        /// 0.
        /// </summary>
        public static int MillFeedUnits(SmelterSpec spec, SmelterObservation obs, int available)
        {
            if (!IsWindMill(spec) || !obs.Valid || available < 1)
            {
                return 0;
            }

            var room = spec.MaxOre - obs.Queued;
            if (room < 1)
            {
                return 0;
            }

            return Math.Max(0, Math.Min(Math.Min(available, room), MaximumStationUnits));
        }

        /// <summary>
        /// Acts only on a fully idle mill, with nothing queued and nothing processed. Flour lying
        /// at the mill is collected before any new barley is fed.
        /// </summary>
        static void PlanMill(StationReading s, List<StationJob> jobs, TendPlan plan)
        {
            if (s.Obs.Queued > 0 || s.Obs.Processed > 0)
            {
                return;
            }

            var product = MillProduct(s.Spec);
            if (product.Length == 0)
            {
                return;
            }

            // Without an output chest nothing is planned, and the plan is flagged so the caller
            // can report it.
            if (!s.OutputChest)
            {
                plan.MillNoChest = true;
                return;
            }

            if (s.Lying > 0)
            {
                jobs.Add(new StationJob(s, UpkeepNeed.Low, "", Math.Min(s.Lying, MaximumStationUnits),
                                        false, TendMode.MillCollect, product));
                return;
            }

            var barley = s.Inputs != null && s.Inputs.TryGetValue(MillGrain, out var held)
                ? Math.Max(0, held)
                : 0;
            var units = MillFeedUnits(s.Spec, s.Obs, barley);
            // Fewer than MillMinimumUnits barley is not worth a trip.
            if (units < MillMinimumUnits)
            {
                return;
            }

            jobs.Add(new StationJob(s, UpkeepNeed.Low, MillGrain, units, false, TendMode.MillFeed, product));
        }

        static void PlanHotTub(StationReading s, List<StationJob> jobs, TendPlan plan)
        {
            var need = HotTubNeed(s.Spec, s.Obs, s.Active);
            if (need == UpkeepNeed.None)
            {
                return;
            }

            // The tub needs wood but none can be given, so the plan is marked short.
            var units = HotTubUnits(s.Spec, s.Obs, s.FuelAvailable);
            if (units < 1)
            {
                plan.Short = true;
                return;
            }

            jobs.Add(new StationJob(s, need, "", units, false, TendMode.HotTub, ""));
        }

        /// <summary>
        /// Fuel for what is already queued, capped by free fuel slots, available fuel and
        /// MaximumStationUnits. The result is 0 when it is less than one product's worth. Example:
        /// FuelPerProduct 2 with 1 unit needed gives 0.
        /// </summary>
        public static int FuelOnlyUnits(SmelterSpec spec, SmelterObservation obs, int fuelAvailable)
        {
            if (spec == null || !spec.Supported || !spec.UsesFuel || !obs.Valid ||
                obs.Queued < 1 || fuelAvailable < 1)
            {
                return 0;
            }

            var needed = SmeltRules.FuelNeeded(spec, obs.Queued, obs.Fuel);
            if (needed < 1)
            {
                return 0;
            }

            var units = Math.Max(0, Math.Min(Math.Min(needed, SmeltRules.FuelSlots(spec, obs.Fuel)),
                                             Math.Min(fuelAvailable, MaximumStationUnits)));
            return units < Math.Max(1, spec.FuelPerProduct) ? 0 : units;
        }

        public static bool CoalFired(SmelterSpec spec)
        {
            return spec != null && spec.Supported && spec.UsesFuel && spec.FuelItem == CoalItem;
        }

        /// <summary>
        /// Gathers one candidate job per station and returns only the single best one. Tubs and
        /// mills go to their own planners, while kilns and unsupported stations are skipped.
        /// </summary>
        public static TendPlan PlanStations(IEnumerable<StationReading> stations)
        {
            var result = new TendPlan();
            if (stations == null)
            {
                return result;
            }

            var jobs = new List<StationJob>();
            foreach (var s in stations)
            {
                if (s == null || s.Spec == null || s.Key.Length == 0 || !s.Serviceable || !s.Obs.Valid)
                {
                    continue;
                }

                if (IsHotTub(s.Spec))
                {
                    PlanHotTub(s, jobs, result);
                    continue;
                }

                if (IsWindMill(s.Spec))
                {
                    PlanMill(s, jobs, result);
                    continue;
                }

                if (!s.Spec.Supported || IsKiln(s.Spec))
                {
                    continue;
                }

                var input = BestInput(s, out var available);
                var hasInput = s.Obs.Queued > 0;
                // Set for a coal-fired station whenever it has ore queued or loadable, even if no
                // job is made for it.
                if (CoalFired(s.Spec) && (hasInput || available > 0))
                {
                    result.CoalOreWaiting = true;
                }

                var capacity = s.Spec.MaxOre - s.Obs.Queued;
                var need = UpkeepNeed.None;
                // A fuel-burning station with queued ore and no fuel is Urgent; the negated
                // comparison also catches NaN fuel. A station with nothing queued or processed is
                // Low.
                if (s.Spec.UsesFuel && hasInput && !(s.Obs.Fuel > 0f))
                {
                    need = UpkeepNeed.Urgent;
                }
                else if (s.Obs.Queued == 0 && s.Obs.Processed == 0)
                {
                    need = UpkeepNeed.Low;
                }

                if (need == UpkeepNeed.None)
                {
                    continue;
                }

                var units = capacity < 1 ? 0 : StationUnits(s, available);
                if (input.Length == 0 || units < 1)
                {
                    // An Urgent station with nothing to load falls back to a fuel-only job if fuel
                    // can be added. That job's units are the queue size up to the cap.
                    if (need == UpkeepNeed.Urgent && FuelOnlyUnits(s.Spec, s.Obs, s.FuelAvailable) >= 1)
                    {
                        jobs.Add(new StationJob(s, need, "", Math.Min(s.Obs.Queued, MaximumStationUnits), true));
                    }
                    else if (need == UpkeepNeed.Urgent || input.Length > 0)
                    {
                        result.Short = true;
                    }

                    continue;
                }

                // Loading an idle coal-fired station is raised to Urgent but marked CoalReady, so
                // it sorts after the other Urgent jobs.
                var coalReady = need == UpkeepNeed.Low && CoalFired(s.Spec);
                jobs.Add(new StationJob(s, coalReady ? UpkeepNeed.Urgent : need, input, units, false, TendMode.Load, "", coalReady));
            }

            // Order is need first, then non-CoalReady before CoalReady, then mill collection
            // before other jobs at the same level, then distance, then key.
            var chosen = jobs
                .OrderByDescending(j => (int)j.Need)
                .ThenBy(j => j.CoalReady ? 1 : 0)
                .ThenByDescending(j => j.Mode == TendMode.MillCollect ? 1 : 0)
                .ThenBy(j => j.Station.Distance)
                .ThenBy(j => j.Station.Key, StringComparer.Ordinal)
                .FirstOrDefault();
            if (chosen == null)
            {
                return result;
            }

            result.Need = chosen.Need;
            result.Key = chosen.Station.Key;
            result.Input = chosen.Input;
            result.Units = chosen.Units;
            result.Mode = chosen.Mode;
            result.CoalReady = chosen.CoalReady;
            switch (chosen.Mode)
            {
                case TendMode.HotTub:
                    result.Output = "";
                    result.FuelOnly = true;
                    result.FuelUnits = chosen.Units;
                    break;
                case TendMode.MillFeed:
                case TendMode.MillCollect:
                    result.Output = chosen.Output;
                    result.FuelOnly = false;
                    result.FuelUnits = 0;
                    break;
                default:
                    result.Output = chosen.FuelOnly ? "" : chosen.Station.Spec.OutputOf(chosen.Input);
                    result.FuelOnly = chosen.FuelOnly;
                    // A fuel-only job recomputes fuel for the current queue; a load job asks for
                    // fuel covering the queue plus the new units.
                    result.FuelUnits = chosen.FuelOnly
                        ? FuelOnlyUnits(chosen.Station.Spec, chosen.Station.Obs, chosen.Station.FuelAvailable)
                        : (chosen.Station.Spec.UsesFuel
                            ? SmeltRules.FuelNeeded(chosen.Station.Spec,
                                (long)chosen.Station.Obs.Queued + chosen.Units, chosen.Station.Obs.Fuel)
                            : 0);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Target times 0.7, with midpoint rounding away from zero. Example: 50 gives 35, and 5
        /// gives 3.5, which becomes 4.
        /// </summary>
        public static int CoalStartThreshold(int target)
        {
            return (int)Math.Min((double)int.MaxValue,
                Math.Round((double)Math.Max(0, target) * CoalStartBelowTarget, MidpointRounding.AwayFromZero));
        }

        public static int SpendableWood(int woodStock, int reserve)
        {
            return (int)Math.Max(0L, (long)Math.Max(0, woodStock) - Math.Max(0, reserve));
        }

        /// <summary>
        /// Urgent when ore is waiting and the coal stock is known to be 0; proactive when the known
        /// stock is below the start threshold. With no kiln the plan sets the first flag, with a
        /// busy kiln it sets neither, and with no spendable wood it sets the second.
        /// </summary>
        public static CoalPlan PlanCoal(in CoalFacts c)
        {
            var urgent = c.OreWaiting && c.StockKnown && c.CoalStock < 1;
            var proactive = !urgent && c.CoalTarget > 0 && c.StockKnown &&
                            c.CoalStock < CoalStartThreshold(c.CoalTarget);
            if (!urgent && !proactive)
            {
                return new CoalPlan(UpkeepNeed.None, 0, false, false);
            }

            if (!c.KilnStands)
            {
                return new CoalPlan(UpkeepNeed.None, 0, true, false);
            }

            if (c.KilnFree < 1)
            {
                return new CoalPlan(UpkeepNeed.None, 0, false, false);
            }

            // The 24 cap is below MaximumStationUnits' 20 only in appearance; the result is at
            // most 20. Example: 30 kiln slots and 200 wood with a reserve of 100 give 20.
            var units = Math.Min(Math.Min(Math.Min(c.KilnFree, 24), MaximumStationUnits),
                                 SpendableWood(c.WoodStock, c.WoodReserve));
            if (proactive)
            {
                // A proactive run stops at the target. Example: target 50 with 42 in stock caps
                // the units at 8.
                units = Math.Min(units, c.CoalTarget - Math.Max(0, c.CoalStock));
            }

            return units < 1
                ? new CoalPlan(UpkeepNeed.None, 0, false, true)
                : new CoalPlan(urgent ? UpkeepNeed.Urgent : UpkeepNeed.Low, units, false, false);
        }

        public static bool BurnableForCoal(string item)
        {
            return item == PlainWood;
        }

        /// <summary>
        /// A candidate station job used only inside PlanStations for ranking.
        /// </summary>
        sealed class StationJob
        {
            public readonly StationReading Station;
            public readonly UpkeepNeed Need;
            public readonly string Input;
            public readonly string Output;
            public readonly int Units;
            public readonly bool FuelOnly;
            public readonly bool CoalReady;
            public readonly TendMode Mode;

            public StationJob(StationReading station, UpkeepNeed need, string input, int units,
                              bool fuelOnly = false, TendMode mode = TendMode.Load, string output = "",
                              bool coalReady = false)
            {
                Station = station;
                Need = need;
                Input = input;
                Units = units;
                FuelOnly = fuelOnly;
                // A fuel-only job always gets TendMode.FuelOnly, whatever mode is passed.
                Mode = fuelOnly ? TendMode.FuelOnly : mode;
                Output = output;
                CoalReady = coalReady;
            }
        }
    }
}
