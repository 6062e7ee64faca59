/*
 * Plans a trip to storage that re-equips a companion after death. Plan fills each missing gear
 * role with the most valuable takeable item, asks for up to three foods at two portions each and
 * up to two health meads, and turns each choice into a LogisticsNeed whose target is the units
 * already in the pack plus the wanted amount. It then copies the caller's logistics policy, with
 * at least ten legs allowed, and passes the needs and the matching pack contents to
 * BaseLogisticsRules.PlanRestock. Takeable decides what any chest can give, and Missing names the
 * weapon or food the chests cannot supply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// Defaults describe an empty pack with no items, no roles held, a carry limit of 300 and no
    /// known start point.
    /// </summary>
    public sealed class RecoveryKitInput
    {
        public Func<string, float> UnitWeight;
        public float PackWeight;
        public IReadOnlyList<ReadinessItemInfo> Items = new ReadinessItemInfo[0];
        public Func<string, int> PackUnits = _ => 0;
        public Func<ReadinessItemRole, bool> HasRole = _ => false;
        public float CarryLimit = 300f;
        public float FromX = float.NaN;
        public float FromZ = float.NaN;
    }

    public sealed class RecoveryKitResult
    {
        /// <summary>The BaseLogisticsRules result for chest claims, manifest, stops,
        /// and remaining needs.</summary>
        public LogisticsRestockPlan Restock = BaseLogisticsRules.PlanRestock(null, null, null, 0f, 0f, null, 0, 0, 0);
        public readonly List<string> Missing = new List<string>();

        public bool Any => Restock.Any;
    }

    public static class RecoveryKitRules
    {
        public const int FoodKinds = 3;
        public const int FoodPortions = 2;
        public const int HealthMeads = 2;
        public const int MaximumLegs = 10;
        public const double StageSeconds = 300d;
        /// <summary>Gear roles checked in this order.</summary>
        public static readonly ReadinessItemRole[] GearRoles =
        {
            ReadinessItemRole.Weapon, ReadinessItemRole.Shield, ReadinessItemRole.Chest,
            ReadinessItemRole.Legs, ReadinessItemRole.Helmet, ReadinessItemRole.Cape,
        };

        /// <summary>
        /// With logistics on, a kit is wanted when there is no weapon or fewer than two food units:
        /// a weapon and one food gives true, a weapon and two gives false.
        /// </summary>
        public static bool Wanted(bool logisticsOn, bool hasWeapon, int foodUnits)
            => logisticsOn && (!hasWeapon || foodUnits < 2);

        public static RecoveryKitResult Plan(StorageBook book, double now, RecoveryKitInput input,
            LogisticsPolicy basePolicy = null)
        {
            var plan = new RecoveryKitResult();
            if (book == null || input == null || double.IsNaN(now) || now < 0d) return plan;
            var needs = new List<LogisticsNeed>();
            Func<string, float> unit = id =>
            {
                var value = input.UnitWeight != null ? input.UnitWeight(id) : 1f;
                // A missing lookup, a NaN or a negative weight all count as one unit of weight.
                return !float.IsNaN(value) && value >= 0f ? value : 1f;
            };
            var current = input.Items.Where(i => i != null && i.Valid).ToList();
            foreach (var role in GearRoles)
            {
                // Roles already equipped are skipped; for the rest the highest-value item with at
                // least one takeable unit wins, ties broken by ordinal id.
                if (input.HasRole(role)) continue;
                var pick = current.Where(i => i.Role == role && Takeable(book, now, i.Id) > 0)
                    .OrderByDescending(i => i.Value).ThenBy(i => i.Id, StringComparer.Ordinal).FirstOrDefault();
                // Only an unfillable weapon slot is reported as missing; other empty gear roles
                // are left out of the plan.
                if (pick == null) { if (role == ReadinessItemRole.Weapon) plan.Missing.Add("weapon"); continue; }
                // Asking for one more than the pack holds means one extra unit is fetched on top
                // of what is already carried.
                needs.Add(new LogisticsNeed("kit." + role.ToString().ToLowerInvariant(), new[] { pick.Id },
                    Math.Max(0, input.PackUnits(pick.Id)) + 1, unit(pick.Id)));
            }
            var foods = current.Where(i => i.Role == ReadinessItemRole.Food && Takeable(book, now, i.Id) >= FoodPortions)
                .OrderByDescending(i => i.Value).ThenBy(i => i.Id, StringComparer.Ordinal).Take(FoodKinds).ToList();
            foreach (var food in foods)
            {
                // Integer halving caps each food by what the chests hold: 5 takeable gives 2
                // portions, 3 takeable gives 1.
                var desired = Math.Min(FoodPortions, Takeable(book, now, food.Id) / 2);
                if (desired > 0)
                    needs.Add(new LogisticsNeed("kit.food." + food.Id, new[] { food.Id },
                        Math.Max(0, input.PackUnits(food.Id)) + desired, unit(food.Id)));
            }
            if (foods.Count == 0) plan.Missing.Add("food");
            // Two meads are shared across all potion kinds: a first kind with 2 takeable uses 1 of
            // the budget, leaving 1 for the next kind.
            var meads = HealthMeads;
            foreach (var mead in current.Where(i => i.Role == ReadinessItemRole.HealthPotion)
                .OrderByDescending(i => i.Value).ThenBy(i => i.Id, StringComparer.Ordinal))
            {
                if (meads < 1) break;
                var desired = Math.Min(meads, Math.Max(0, Takeable(book, now, mead.Id) / 2));
                if (desired < 1) continue;
                needs.Add(new LogisticsNeed("kit.mead." + mead.Id, new[] { mead.Id },
                    Math.Max(0, input.PackUnits(mead.Id)) + desired, unit(mead.Id)));
                meads -= desired;
            }
            if (needs.Count == 0) return plan;
            var source = basePolicy ?? new LogisticsPolicy();
            // A fresh policy copy leaves the caller's instance unchanged while raising the leg
            // limit to at least ten.
            var policy = new LogisticsPolicy {
                FoodReserve = source.FoodReserve, AmmoReserve = source.AmmoReserve,
                PotionReserve = source.PotionReserve, GearKeep = source.GearKeep,
                TripFraction = source.TripFraction, ResumeFraction = source.ResumeFraction,
                RestockFraction = source.RestockFraction, AllowMixedChests = source.AllowMixedChests,
                MaximumLegs = Math.Max(source.MaximumLegs, MaximumLegs),
            };
            var carried = new List<LogisticsItem>();
            foreach (var need in needs)
                foreach (var id in need.Prefabs)
                {
                    var units = input.PackUnits(id);
                    // Each prefab already in the pack is listed once as carried, however many
                    // needs name it.
                    if (units > 0 && !carried.Any(p => p.Prefab == id))
                        carried.Add(new LogisticsItem(id, units, StorageCategory.Other, false, false, false, 1f));
                }
            plan.Restock = BaseLogisticsRules.PlanRestock(book, needs, carried, input.PackWeight, input.CarryLimit,
                policy, now, input.FromX, input.FromZ);
            return plan;
        }

        /// <summary>
        /// Only fresh chests that allow taking this prefab count, each giving its count minus a
        /// non-negative reserve: 7 units with a reserve of 3 give 4. The total is capped at one
        /// million so the int cast cannot overflow.
        /// </summary>
        public static int Takeable(StorageBook book, double now, string prefab)
        {
            long total = 0;
            foreach (var chest in book.Snapshots)
                if (chest.Confidence(now) == StorageConfidence.Fresh
                    && (chest.Grant.Rights & EconomyContainerRights.Take) != 0
                    && chest.Grant.AllowsTake(prefab))
                    total += Math.Max(0, chest.Count(prefab) - Math.Max(0, chest.Grant.Reserve));
            return (int)Math.Min(1000000L, total);
        }
    }
}
