/*
 * Defines the inputs and outputs of companion meal planning and the rules that check them. Foods,
 * stock counts and active foods are small value structs. A request carries vitals, trip length,
 * goal and slot and reserve limits. Choices and plans can only be constructed inside the assembly.
 * MealPlannerRules validates identifiers, foods and requests against fixed bounds, turns a trip
 * into a ration count, scores a food for a goal, and passes automatic-eating decisions to
 * AutomaticFoodRules.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core {
    /// <summary>
    /// Null strings become empty so later checks never see null. Numbers are stored as given;
    /// Ingestible decides whether the food is usable.
    /// </summary>
    public readonly struct MealPlannerFood {
        public MealPlannerFood(string prefab, string foodToken, float health, float stamina, float eitr,
            float durationSeconds, float regen, bool consumable = true, bool isDrink = false,
            bool quest = false, string consumeEffect = "") {
            Prefab = prefab ?? "";
            FoodToken = foodToken ?? "";
            Health = health; Stamina = stamina; Eitr = eitr; DurationSeconds = durationSeconds; Regen = regen;
            Consumable = consumable; IsDrink = isDrink; Quest = quest; ConsumeEffect = consumeEffect ?? "";
        }
        public string Prefab { get; }
        public string FoodToken { get; }
        public float Health { get; }
        public float Stamina { get; }
        public float Eitr { get; }
        public float DurationSeconds { get; }
        public float Regen { get; }
        public bool Consumable { get; }
        public bool IsDrink { get; }
        public bool Quest { get; }
        public string ConsumeEffect { get; }
        public bool Ingestible { get { return MealPlannerRules.Ingestible(this); } }
    }

    /// <summary>
    /// Units and ProtectedUnits are stored without any check here.
    /// </summary>
    public readonly struct MealPlannerStock {
        public MealPlannerStock(string prefab, long units, long protectedUnits = 0) {
            Prefab = prefab ?? "";
            Units = units; ProtectedUnits = protectedUnits;
        }
        public string Prefab { get; }
        public long Units { get; }
        public long ProtectedUnits { get; }
    }

    /// <summary>
    /// Pairs a food prefab with its remaining seconds; a null prefab becomes empty.
    /// </summary>
    public readonly struct MealPlannerActive {
        public MealPlannerActive(string prefab, float remainingSeconds) {
            Prefab = prefab ?? ""; RemainingSeconds = remainingSeconds;
        }
        public string Prefab { get; }
        public float RemainingSeconds { get; }
    }

    /// <summary>
    /// By default the request describes a 1200-second travel trip at full health and stamina,
    /// filling all three slots with one reserve unit per kind.
    /// </summary>
    public sealed class MealPlannerRequest {
        public bool Enabled;
        public bool PlanningAuthorized;
        public bool SnapshotVerified;
        public MealPlannerGoal Goal;
        public AutomaticFoodContext Context = AutomaticFoodContext.Travel;
        public float TripSeconds = 1200f;
        public float Health = 100f, MaximumHealth = 100f;
        public float Stamina = 100f, MaximumStamina = 100f;
        public int DesiredSlots = MealPlannerRules.MaximumSlots;
        public int ReservePerKind = 1;
        public bool ObservedDanger, PhysicallyRecovering;
    }

    /// <summary>
    /// One planned food with the automatic policy's verdict and reason, the remaining seconds used
    /// for scaling, and the stock required versus available.
    /// </summary>
    public sealed class MealPlannerChoice {
        internal MealPlannerChoice(MealPlannerFood food, MealPlannerChoiceKind kind,
            bool allowed, string reason, float remaining, int required, long available) {
            Food = food; Kind = kind; AutomaticPolicyAllows = allowed; AutomaticReason = reason;
            EffectiveRemainingSeconds = remaining; RequiredStockUnits = required; AvailableStockUnits = available;
        }
        public MealPlannerFood Food { get; }
        public MealPlannerChoiceKind Kind { get; }
        public bool AutomaticPolicyAllows { get; }
        public string AutomaticReason { get; }
        public float EffectiveRemainingSeconds { get; }
        public int RequiredStockUnits { get; }
        public long AvailableStockUnits { get; }
        /// <summary>
        /// Shortfall is never negative: 3 required with 1 available gives 2 missing, and 3 required
        /// with 5 available gives 0.
        /// </summary>
        public long MissingStockUnits { get { return Math.Max(0L, RequiredStockUnits - AvailableStockUnits); } }
    }

    public sealed class MealPlannerPlan {
        internal MealPlannerPlan(MealPlannerStatus status, IList<MealPlannerChoice> choices = null, int missingSlots = 0) {
            Status = status; MissingSlots = missingSlots;
            // The choices are copied into a new array, so later edits to the caller's list do not
            // change the plan.
            MealPlannerChoice[] values = choices == null ? Array.Empty<MealPlannerChoice>()
                : new MealPlannerChoice[choices.Count];
            if (choices != null) choices.CopyTo(values, 0);
            Choices = Array.AsReadOnly(values);
            foreach (var value in values) {
                MissingStockUnits += value.MissingStockUnits;
                // Each food's bonuses are scaled by FoodFactor of its effective remaining seconds
                // against its full duration. If that factor is 0.5 for a 50-health food, the plan
                // adds 25 health.
                var fraction = SurvivalRules.FoodFactor(value.EffectiveRemainingSeconds, value.Food.DurationSeconds);
                SuggestedHealthBonus += value.Food.Health * fraction;
                SuggestedStaminaBonus += value.Food.Stamina * fraction;
                SuggestedEitrBonus += value.Food.Eitr * fraction;
            }
        }
        public MealPlannerStatus Status { get; }
        public IReadOnlyList<MealPlannerChoice> Choices { get; }
        public int MissingSlots { get; }
        public long MissingStockUnits { get; }
        public float SuggestedHealthBonus { get; }
        public float SuggestedStaminaBonus { get; }
        public float SuggestedEitrBonus { get; }
    }

    public static class MealPlannerRules {
        public const int MaximumFoods = 256, MaximumStocks = 256, MaximumSlots = 3;
        public const int MaximumReserve = 1000;
        public const long MaximumUnits = 1000000L;
        public const float MaximumTripSeconds = 21600f, MaximumFoodSeconds = 1000000f;
        public const float MaximumBonus = 100000f, MaximumVitals = 1000000f;
        /// <summary>
        /// An id must be non-blank, at most 128 UTF-16 units and 256 UTF-8 bytes, and contain no
        /// NUL character.
        /// </summary>
        public static bool Id(string id) { return !string.IsNullOrWhiteSpace(id) && id.Length <= 128 && System.Text.Encoding.UTF8.GetByteCount(id) <= 256 && id.IndexOf('\0') < 0; }
        /// <summary>
        /// The food must be consumable, not a quest item and have no consume effect. Health must be
        /// positive, while stamina, eitr and regen may be zero. Every bonus is capped at
        /// MaximumBonus, and duration must exceed one second, which keeps Rations from dividing by
        /// a tiny duration.
        /// </summary>
        public static bool Ingestible(MealPlannerFood food) { return Id(food.Prefab) && Id(food.FoodToken) && food.Consumable && !food.Quest && food.ConsumeEffect.Length == 0 && SurvivalRules.Finite(food.Health) && food.Health > 0 && food.Health <= MaximumBonus && SurvivalRules.Finite(food.Stamina) && food.Stamina >= 0 && food.Stamina <= MaximumBonus && SurvivalRules.Finite(food.Eitr) && food.Eitr >= 0 && food.Eitr <= MaximumBonus && SurvivalRules.Finite(food.Regen) && food.Regen >= 0 && food.Regen <= MaximumBonus && SurvivalRules.Finite(food.DurationSeconds) && food.DurationSeconds > 1 && food.DurationSeconds <= MaximumFoodSeconds; }
        /// <summary>
        /// Health must be above zero, but stamina may be zero. Trip length must lie in (0, 21600]
        /// seconds, slots in 1..3 and reserve in 1..1000.
        /// </summary>
        public static bool Valid(MealPlannerRequest request) { return Enum.IsDefined(typeof(MealPlannerGoal), request.Goal) && Enum.IsDefined(typeof(AutomaticFoodContext), request.Context) && SurvivalRules.Finite(request.TripSeconds) && request.TripSeconds > 0 && request.TripSeconds <= MaximumTripSeconds && SurvivalRules.Finite(request.Health) && SurvivalRules.Finite(request.MaximumHealth) && request.MaximumHealth > 0 && request.MaximumHealth <= MaximumVitals && request.Health > 0 && request.Health <= request.MaximumHealth && SurvivalRules.Finite(request.Stamina) && SurvivalRules.Finite(request.MaximumStamina) && request.MaximumStamina > 0 && request.MaximumStamina <= MaximumVitals && request.Stamina >= 0 && request.Stamina <= request.MaximumStamina && request.DesiredSlots >= 1 && request.DesiredSlots <= MaximumSlots && request.ReservePerKind >= 1 && request.ReservePerKind <= MaximumReserve; }
        /// <summary>
        /// Returns -1 for out-of-range input; otherwise the number of servings needed to cover the
        /// time. For example, a 1200-second trip with a 500-second food needs ceil(2.4) = 3, and 0
        /// seconds needs 0.
        /// </summary>
        public static int Rations(float seconds, float duration) {
            if (!SurvivalRules.Finite(seconds) || seconds < 0 || seconds > MaximumTripSeconds || !SurvivalRules.Finite(duration) || duration <= 1 || duration > MaximumFoodSeconds) return -1;
            return (int)Math.Ceiling((double)seconds / duration);
        }
        /// <summary>
        /// Scores a food as weighted bonuses times stock coverage. Travel, Work and Combat ignore
        /// eitr, and any goal not listed keeps all weights at 1.
        /// </summary>
        internal static double Rank(MealPlannerFood food, MealPlannerGoal goal, float tripSeconds, long available) {
            double healthWeight = 1, staminaWeight = 1, eitrWeight = 1;
            switch (goal) {
                case MealPlannerGoal.Travel: staminaWeight = 3; eitrWeight = 0; break;
                case MealPlannerGoal.Work: staminaWeight = 2; eitrWeight = 0; break;
                case MealPlannerGoal.Combat: healthWeight = 3; eitrWeight = 0; break;
                case MealPlannerGoal.Magic: eitrWeight = 4; break;
            }
            // Coverage is the fraction of the trip the available stock lasts, capped at 1.
            // Example: Travel goal, 30 health, 40 stamina, 600-second duration, 1200-second trip,
            // 1 unit available gives coverage 0.5 and a score of (30 + 120) × 0.5 = 75. No stock
            // scores 0.
            var coverage = Math.Min(1, available * (double)food.DurationSeconds / tripSeconds);
            return (healthWeight * food.Health + staminaWeight * food.Stamina + eitrWeight * food.Eitr) * coverage;
        }
        /// <summary>
        /// Current health, current stamina, context, danger and recovery flags come from the
        /// request, but the maximum health and stamina come from the caller's arguments; the food
        /// contributes its duration and regen.
        /// </summary>
        internal static AutomaticFoodDecision Automatic(MealPlannerRequest request,
            int activeFoods, bool healing, bool sustained, bool replacing, float remaining,
            MealPlannerFood food, long physicalReserve, float maximumHealth, float maximumStamina) {
            return AutomaticFoodRules.Evaluate(request.Health, maximumHealth, request.Stamina,
                maximumStamina, activeFoods, healing,
                sustained, request.Context, request.ObservedDanger, request.PhysicallyRecovering,
                replacing, remaining, food.DurationSeconds, food.Regen, physicalReserve);
        }
    }
}
