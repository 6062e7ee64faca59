/*
 * Decides whether the companion may eat one portion on its own, returning an allowed flag and the
 * CoreText reason built from an AutomaticFoodTexts line. Evaluate first rejects inconsistent body
 * or food state. It then protects the last unit of a food and demands a regenerating candidate
 * when health is critical. After that it splits into two paths: filling a free slot, or replacing
 * an active food near its end. Each branch returns at once, so the order of checks decides which
 * reason wins.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Решение автоеды; строится из фактов, которые собирает Valheim-слой.</summary>
public readonly struct AutomaticFoodDecision
{
    public bool Allowed { get; }
    public string Reason { get; }
    internal AutomaticFoodDecision(bool allowed, string reason) { Allowed = allowed; Reason = reason; }
}

/// <summary>
/// Чистые правила самостоятельной смены еды. Больший максимум сам по себе
/// не является причиной расходовать еду. Запас расходуется, если действующая
/// еда отсутствует, нужна регенерация повреждённому телу или действующая еда
/// близка к окончанию.
/// </summary>
public static class AutomaticFoodRules
{
    /// <summary>
    /// The final-window length: inside it, a refresh is allowed for continuity of critical
    /// regeneration or unfinished work.
    /// </summary>
    public const float ContinuitySeconds = 60f;
    /// <summary>
    /// An active food with more than this many seconds left is never replaced.
    /// </summary>
    public const float UrgentRefreshSeconds = 180f;
    /// <summary>
    /// Shared threshold: health below 35% of maximum is critical, and an active food that has lost
    /// at least 35% of its bonus is worth refreshing.
    /// </summary>
    public const float SignificantCapacityLoss = 0.35f;

    private static AutomaticFoodDecision D(bool a, string r) => new(a, r);

    public static AutomaticFoodDecision Evaluate(
        float health, float maximumHealth, float stamina, float maximumStamina,
        int activeFoods, bool hasHealingFood, bool otherSustainedFood, AutomaticFoodContext context,
        bool observedDanger, bool physicallyRecovering, bool replacingActive,
        float remaining, float duration, float candidateRegen, long physicalReserve)
    {
        // Refuses non-finite values, health outside (0, maximum], stamina outside [0, maximum], a
        // count outside 0..3, an undefined context, negative regeneration or reserve, so the
        // fractions below never divide by zero.
        if (!SurvivalRules.Finite(health) || !SurvivalRules.Finite(maximumHealth) || maximumHealth <= 0f
            || health <= 0f || health > maximumHealth || !SurvivalRules.Finite(stamina)
            || !SurvivalRules.Finite(maximumStamina) || maximumStamina <= 0f || stamina < 0f
            || stamina > maximumStamina || activeFoods < 0 || activeFoods > 3
            || !Enum.IsDefined(typeof(AutomaticFoodContext), context) || !SurvivalRules.Finite(candidateRegen)
            || candidateRegen < 0f || physicalReserve < 0)
        {
            return D(false, CoreText.Text(AutomaticFoodTexts.InvalidState));
        }

        float healthFraction = health / maximumHealth;
        float staminaFraction = stamina / maximumStamina;
        bool lossSignificant = healthFraction < SignificantCapacityLoss;
        // Example: 60 of 100 health with no healing food gives 0.6 < 0.75, so healing is needed
        // whenever candidateRegen > 0.
        bool healingNeeded = candidateRegen > 0f
            && (lossSignificant || (healthFraction < 0.75f && !hasHealingFood));

        // With one unit or none left, the unit is spent only for critical health with a
        // regenerating candidate.
        if (physicalReserve <= 1L)
        {
            if (!lossSignificant || candidateRegen <= 0f)
                return D(false, CoreText.Text(AutomaticFoodTexts.KeepLast));
        }
        if (lossSignificant && candidateRegen <= 0f)
            return D(false, CoreText.Text(AutomaticFoodTexts.CriticalNeedsRegen));
        if (!replacingActive)
        {
            if (activeFoods >= 3)
                return D(false, CoreText.Text(AutomaticFoodTexts.SlotsFull));
            if (healingNeeded)
                return D(true, CoreText.Text(AutomaticFoodTexts.HealingNeeded));
            if (activeFoods == 0 && context != AutomaticFoodContext.Idle)
                return D(true, CoreText.Text(AutomaticFoodTexts.OnePortionForWork));
            return D(false, CoreText.Text(AutomaticFoodTexts.EnoughNutrition));
        }
        // Replacement requires the active food to be under half its duration; with 1200 s,
        // remaining must be below 600 s.
        if (!SurvivalRules.Finite(remaining)
            || !SurvivalRules.Finite(duration) || duration <= 0f || remaining < 0f || remaining >= duration / 2f)
            return D(false, CoreText.Text(AutomaticFoodTexts.NoNativeReplace));
        if (remaining > UrgentRefreshSeconds)
            return D(false, CoreText.Text(AutomaticFoodTexts.LastsLong));

        float activeLoss = 1f - SurvivalRules.FoodFactor(remaining, duration);
        if (activeLoss < SignificantCapacityLoss)
            return D(false, CoreText.Text(AutomaticFoodTexts.SmallLoss));

        bool activeRegenerates = candidateRegen > 0f;
        bool unfinishedWork = !otherSustainedFood && (context != AutomaticFoodContext.Idle || observedDanger);
        bool criticalRegen = lossSignificant && activeRegenerates;
        // Within the last 60 s, refresh for critical regeneration, or when work or observed danger
        // goes on with no other sustained food.
        if (remaining <= ContinuitySeconds && (criticalRegen || unfinishedWork))
            return D(true, CoreText.Text(AutomaticFoodTexts.ContinuityRefresh));

        bool severeDecay = criticalRegen || staminaFraction < 0.20f;
        bool exceptional = observedDanger || (physicallyRecovering && lossSignificant);
        // An earlier refresh needs at least three units, so at least two remain after eating one.
        if (severeDecay && exceptional && physicalReserve >= 3L)
            return D(true, CoreText.Text(AutomaticFoodTexts.SevereDecay));
        return D(false, CoreText.Text(AutomaticFoodTexts.WaitForEnd));
    }
}
