/*
 * Turns health, stamina, food, inventory and environment readings into one prioritised survival
 * need. Environment folds weather, position and status flags into a SurvivalEnvironmentState.
 * Needs first validates its numbers, then derives ratios and flags and picks the first matching
 * need in a fixed priority order. It pairs that need with a text resolved through CoreText from
 * SurvivalTexts. FoodFactor scales a food's remaining time on its own.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Оценка потребностей выживания за одно обновление.</summary>
    public readonly struct SurvivalNeeds
    {
        public SurvivalNeed PrimaryNeed { get; }
        /// <summary>
        /// Both ratios lie in 0 to 1, and both are 0 when the input was invalid.
        /// </summary>
        public float HealthRatio { get; }
        public float StaminaRatio { get; }
        public int ActiveFoods { get; }
        public int EdibleUnits { get; }
        public int UsableFoodUnits { get; }
        public bool RequiresRecovery { get; }
        public bool RequiresShelter { get; }
        public bool RequiresUnloading { get; }
        public bool UnsafeEnvironment { get; }
        /// <summary>
        /// Set when the environment allows resting or sitting, whereas Resting reflects resting
        /// alone.
        /// </summary>
        public bool CanRest { get; }
        public bool Resting { get; }
        public bool EnvironmentKnown { get; }
        public string Reason { get; }

        internal SurvivalNeeds(SurvivalNeed need, float health, float stamina, int activeFoods, int edible, int usable,
            bool recovery, bool shelter, bool unloading, bool unsafeEnvironment, bool canRest, bool known, string reason,
            bool resting = false)
        {
            PrimaryNeed = need;
            HealthRatio = health;
            StaminaRatio = stamina;
            ActiveFoods = activeFoods;
            EdibleUnits = edible;
            UsableFoodUnits = usable;
            RequiresRecovery = recovery;
            RequiresShelter = shelter;
            RequiresUnloading = unloading;
            UnsafeEnvironment = unsafeEnvironment;
            CanRest = canRest;
            EnvironmentKnown = known;
            Reason = reason;
            Resting = resting;
        }
    }

    public static class SurvivalRules
    {
        public static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>Доля действия еды: оставшееся время к полному, сглаженное степенью 0.3.</summary>
        public static float FoodFactor(float remaining, float duration)
        {
            // The ratio is clamped to 0 to 1 before the power is applied. Example: 50 of 100
            // remaining gives 0.5^0.3, about 0.81; invalid input or a non-positive duration gives
            // 0.
            if (!Finite(remaining) || !Finite(duration) || duration <= 0f) { return 0f; }
            return (float)Math.Pow(Math.Max(0f, Math.Min(1f, remaining / duration)), 0.3);
        }

        public static SurvivalEnvironmentState Environment(bool known, bool underRoof, float cover, bool nearFire, bool wet,
            bool coldWeather, bool freezingWeather, bool rain, bool shield, bool frostProtected, bool warmCozy,
            bool threatened, bool burning, bool smoked, bool poisoned, bool stationary,
            bool sitting = false, bool coldIgnored = false)
        {
            // Sheltered needs a roof with cover of at least 0.8. Freezing needs known freezing
            // weather with neither a fire nor shelter. Freezing weather with only one of them is
            // merely cold, and with both it is neither. Frost protection or warm coziness clears
            // both flags, while coldIgnored clears only cold.
            bool sheltered = underRoof && Finite(cover) && cover >= 0.8f;
            bool freezing = known && freezingWeather && !nearFire && !sheltered;
            bool cold = known
                && ((coldWeather && !nearFire)
                    || (freezingWeather && nearFire && !sheltered)
                    || (freezingWeather && !nearFire && sheltered));
            if (frostProtected || warmCozy) { freezing = cold = false; }
            if (coldIgnored) { cold = false; }
            // Rain counts only without any roof, whatever its cover, and without a shield.
            bool wetNow = wet || (known && rain && !underRoof && !shield);
            bool hazard = burning || smoked || poisoned;
            // Fireside requires known weather, a fire, no cold, dryness unless cozy, no hazard, no
            // threat and standing still; settled adds either sitting or shelter.
            bool fireside = known && nearFire && !cold && !freezing && (!wetNow || warmCozy)
                && !hazard && !threatened && stationary;
            bool settled = fireside && (sitting || sheltered);
            return new SurvivalEnvironmentState(known, underRoof, sheltered, nearFire, wetNow, cold, freezing,
                settled, hazard, sitting, fireside);
        }

        public static SurvivalNeeds Needs(float health, float maxHealth, float stamina, float maxStamina,
            int activeFoods, int edible, int usable, bool swimming, bool previouslyRecovering, bool failed,
            SurvivalEnvironmentState environment, float inventoryWeight = 0f, float carryLimit = 300f)
        {
            // Any failed check makes the whole state invalid: active foods must be 0 to 3, usable
            // food cannot exceed edible food, and the carry limit defaults to 300.
            bool valid = !failed
                && Finite(health) && Finite(maxHealth) && maxHealth > 0f
                && Finite(stamina) && Finite(maxStamina) && maxStamina > 0f
                && activeFoods >= 0 && activeFoods <= 3
                && edible >= 0 && usable >= 0 && usable <= edible
                && Finite(inventoryWeight) && inventoryWeight >= 0f
                && Finite(carryLimit) && carryLimit > 0f;
            float healthRatio = valid ? Math.Max(0f, Math.Min(1f, health / maxHealth)) : 0f;
            float staminaRatio = valid ? Math.Max(0f, Math.Min(1f, stamina / maxStamina)) : 0f;
            // Recovery starts below 35% health or 20% stamina and, once started, lasts until 55%
            // and 50%. Example: health 0.5 and stamina 0.6 keep recovery only when
            // previouslyRecovering is set.
            bool recovery = valid && (healthRatio < 0.35f || staminaRatio < 0.2f
                || (previouslyRecovering && (healthRatio < 0.55f || staminaRatio < 0.5f)));
            // Wetness alone calls for shelter only away from a fire.
            bool shelter = environment.Freezing || environment.Cold || (environment.Wet && !environment.NearFire);
            bool unloading = valid && inventoryWeight > carryLimit;
            bool drowning = swimming && staminaRatio < 0.25f;
            // Invalid input always counts as unsafe.
            bool unsafeEnvironment = !valid || environment.Hazard || environment.Freezing || drowning;

            SurvivalNeed need;
            string reason;
            // The first matching case wins, in this order: invalid, drowning, hazard, freezing,
            // overweight, recovery, shelter, food, unknown weather, then none. Overweight
            // therefore outranks recovery.
            if (!valid)
            {
                need = SurvivalNeed.InvalidState;
                reason = CoreText.Text(SurvivalTexts.InvalidState);
            }
            else if (drowning)
            {
                need = SurvivalNeed.EscapeWater;
                reason = CoreText.Text(SurvivalTexts.EscapeWater);
            }
            else if (environment.Hazard)
            {
                need = SurvivalNeed.EscapeHazard;
                reason = CoreText.Text(SurvivalTexts.EscapeHazard);
            }
            else if (environment.Freezing)
            {
                need = SurvivalNeed.SeekWarmth;
                reason = CoreText.Text(SurvivalTexts.SeekWarmth);
            }
            else if (unloading)
            {
                need = SurvivalNeed.UnloadInventory;
                reason = CoreText.Text(SurvivalTexts.Unload);
            }
            else if (recovery)
            {
                need = SurvivalNeed.Recover;
                // The no-food text is used only with no active food and health below 75%.
                reason = CoreText.Text(activeFoods == 0 && healthRatio < 0.75f ? SurvivalTexts.RecoverNoFood : SurvivalTexts.Recover);
            }
            else if (shelter)
            {
                need = SurvivalNeed.SeekShelter;
                reason = CoreText.Text(environment.Wet ? SurvivalTexts.DryOff : SurvivalTexts.WarmthShelter);
            }
            else if (activeFoods < 3 && usable == 0)
            {
                need = SurvivalNeed.PrepareFood;
                reason = CoreText.Text(edible == 0 ? SurvivalTexts.NoOwnFood : SurvivalTexts.ReserveFoodOnly);
            }
            else if (!environment.Known)
            {
                need = SurvivalNeed.VerifyEnvironment;
                reason = CoreText.Text(SurvivalTexts.WeatherUnknown);
            }
            else
            {
                need = SurvivalNeed.None;
                reason = CoreText.Text(SurvivalTexts.CanContinue);
            }
            // CanRest gets resting or sitting ability, and Resting gets resting alone.
            return new SurvivalNeeds(need, healthRatio, staminaRatio, activeFoods, edible, usable, recovery, shelter,
                unloading, unsafeEnvironment, environment.CanRest || environment.CanSit, environment.Known, reason,
                environment.CanRest);
        }
    }

    public static class SurvivalTexts
    {
        public static readonly CoreLine InvalidState = new CoreLine("core.survival.invalidstate", "Состояние выживания некорректно; требуется восстановление сохранения", "The survival state is invalid; the save needs to be restored");
        public static readonly CoreLine EscapeWater = new CoreLine("core.survival.escapewater", "Мало выносливости для плавания; нужен ближайший достижимый берег", "Too little stamina for swimming; I need the nearest reachable shore");
        public static readonly CoreLine EscapeHazard = new CoreLine("core.survival.escapehazard", "Огонь, дым или яд мешают безопасному восстановлению", "Fire, smoke or poison prevent a safe recovery");
        public static readonly CoreLine SeekWarmth = new CoreLine("core.survival.seekwarmth", "Замерзание: нужны защита от холода либо огонь и укрытие", "Freezing: I need protection from the cold, or a fire and shelter");
        public static readonly CoreLine Unload = new CoreLine("core.survival.unload", "Переносимый вес превышен: нужно разгрузить собственный инвентарь; выносливость не восстанавливается", "The carried weight is exceeded: I need to unload my own inventory; stamina does not recover");
        public static readonly CoreLine RecoverNoFood = new CoreLine("core.survival.recovernofood", "Нужно восстановиться; без действующей еды пищевого лечения нет", "I need to recover; without active food there is no healing from food");
        public static readonly CoreLine Recover = new CoreLine("core.survival.recover", "Нужно безопасно восстановить здоровье и выносливость", "I need to safely recover health and stamina");
        public static readonly CoreLine DryOff = new CoreLine("core.survival.dryoff", "Нужно обсохнуть у огня в безопасном месте", "I need to dry off by a fire in a safe place");
        public static readonly CoreLine WarmthShelter = new CoreLine("core.survival.warmthshelter", "Нужны тепло и укрытие перед продолжением работы", "I need warmth and shelter before going on with the work");
        public static readonly CoreLine NoOwnFood = new CoreLine("core.survival.noownfood", "Нет собственной еды для подготовки; голодный урон не применяется", "I have no food of my own to prepare; no hunger damage is applied");
        public static readonly CoreLine ReserveFoodOnly = new CoreLine("core.survival.reservefood", "Осталась резервная или защищённая еда; требуется пополнить запас", "Only reserve or protected food is left; the supply has to be refilled");
        public static readonly CoreLine WeatherUnknown = new CoreLine("core.survival.weatherunknown", "Местная погода не подтверждена; дальний опасный маршрут требует подготовки", "The local weather is not confirmed; a far, dangerous route needs preparation");
        public static readonly CoreLine CanContinue = new CoreLine("core.survival.cancontinue", "Физиологические ресурсы позволяют продолжить задачу", "My physical resources allow me to continue the task");

        /// <summary>
        /// Static field initializers run in textual order, so every CoreLine field above is already
        /// set when Collect runs.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(SurvivalTexts));
    }
}
