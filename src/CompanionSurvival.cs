/*
 * Tracks what a companion has eaten. Up to three active meals burn down over time, raise maximum
 * health, stamina and eitr above the base values, and add periodic healing. Tick drives the
 * burn-down, healing every ten seconds and, when auto-eating is on, a scan every three seconds
 * that scores carried food and eats the best one through TryEat, the one path that removes an item
 * and fills or replaces a meal slot. Rest and recovery state is delegated to a rest-anchor helper
 * and an environment helper, and a watchdog decides when a stalled recovery is abandoned. Save
 * writes a versioned, size-capped binary record. Load validates that record in full before
 * replacing anything, and any failure sets Failed, which makes Tick, eating, settings changes and
 * Save return early until a later Load succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Per-companion durable nutrition. The saved account stores prefab plus remaining time, never a
    /// full item prototype. Loading recreates a matching prefab clone and discards malformed state.
    /// </summary>
    internal sealed class CompanionSurvival
    {
        /// <summary>
        /// Snapshot of one eaten item's food stats. Prefab is what gets saved; Name (the shared
        /// item name) is what FindFood matches, so it decides which slot a new meal replaces.
        /// </summary>
        private sealed class Food
        {
            internal readonly string Prefab;
            internal readonly string Name;
            internal readonly float Duration;
            internal readonly float Health;
            internal readonly float Stamina;
            internal readonly float Eitr;
            internal readonly float Regen;
            internal float Remaining;

            /// <summary>
            /// Remaining starts at the full burn time. Load overwrites it with the saved value
            /// after construction.
            /// </summary>
            internal Food(ItemDrop.ItemData item)
            {
                Prefab = item.m_dropPrefab.name;
                Name = item.m_shared.m_name;
                Duration = item.m_shared.m_foodBurnTime;
                Remaining = Duration;
                Health = item.m_shared.m_food;
                Stamina = item.m_shared.m_foodStamina;
                Eitr = item.m_shared.m_foodEitr;
                Regen = item.m_shared.m_foodRegen;
            }
        }

        /// <summary>
        /// The binary record under this key begins with version byte 1. Load rejects any other
        /// version.
        /// </summary>
        private const string StateKey = "lc_survival_v1";
        /// <summary>
        /// Stored as a separate bool beside the binary record. Load reads it only when no binary
        /// record exists.
        /// </summary>
        internal const string AutoEatKey = "lc_autoeat_v1";
        /// <summary>
        /// Checked on both save and load. An oversized save sets Failed and writes nothing.
        /// </summary>
        private const int MaximumStateBytes = 4096;
        /// <summary>
        /// New names past this count are refused, but re-protecting a name already in the set still
        /// succeeds.
        /// </summary>
        private const int MaximumProtectedFoods = 12;

        private readonly CompanionHumanoid body;
        private readonly ZNetView view;
        /// <summary>
        /// Never holds more than three meals: CanEat and TryEat append only below three, and Load
        /// rejects a larger count.
        /// </summary>
        private readonly List<Food> foods = new List<Food>(3);
        /// <summary>
        /// Prefab names listed here are left out of the Needs counts, CanEat, IsCarriedFood and
        /// automatic eating.
        /// </summary>
        private readonly HashSet<string> protectedFoods = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch map reused by Needs and cleared at the start of each read.
        /// </summary>
        private readonly Dictionary<string, int> foodCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly CompanionEnvironment environment;
        private readonly CompanionRestAnchors restAnchors;
        /// <summary>
        /// Collects dt times the game food rate. Each whole unit burns one second off every meal.
        /// It is capped at 100, and TryEat subtracts a unit, so it can go negative; Load accepts
        /// values from -32 to 100.
        /// </summary>
        private float foodTimer;
        /// <summary>
        /// Counts toward the ten-second healing step in Tick.
        /// </summary>
        private float regenTimer;
        /// <summary>
        /// Counts down to the next auto-eat scan. It is reset to 3 seconds after each scan and
        /// after a load.
        /// </summary>
        private float autoTimer;
        /// <summary>
        /// Holds the last RequiresRecovery result from Needs. It is passed back into the next Needs
        /// evaluation and cleared when the watchdog releases the companion.
        /// </summary>
        private bool recovering;
        /// <summary>
        /// The default value means no explicit floor. It is set by SetRecoveryFloor and cleared by
        /// CancelRecovery.
        /// </summary>
        private Core.RecoveryFloor recoveryFloor;

        /// <summary>
        /// Starts at the base value. Recompute adds each meal's scaled contribution.
        /// </summary>
        internal float MaxHealth { get; private set; } = BaseHealth;
        internal float MaxStamina { get; private set; } = BaseStamina;
        internal string AutoFoodSummary { get; private set; } = PluginText.T("survival.the_economical_auto_food_has_not_been_assessed");
        /// <summary>
        /// Sums Regen over meals that still have time left. No meals gives 0.
        /// </summary>
        internal float FoodRegenPerTick
        {
            get
            {
                float total = 0f;
                for (int index = 0; index < foods.Count; index++)
                {
                    if (foods[index].Remaining > 0f)
                    {
                        total += foods[index].Regen;
                    }
                }

                return total;
            }
        }
        /// <summary>
        /// NaN when no meal has time left. For example, meals with 300 and 1200 seconds left give
        /// 300.
        /// </summary>
        internal float ReadinessMinFoodSeconds
        {
            get
            {
                float min = float.NaN;
                foreach (Food each in foods)
                {
                    if (each.Remaining <= 0f) continue;
                    if (float.IsNaN(min) || each.Remaining < min) min = each.Remaining;
                }
                return min;
            }
        }
        internal bool ReadinessIsProtectedFood(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && protectedFoods.Contains(prefabName);
        }
        /// <summary>
        /// Counts slots, not time left. AdvanceFood removes expired meals, so the count normally
        /// matches the meals with time left.
        /// </summary>
        internal int ReadinessActiveFoodCount { get { return foods.Count; } }
        internal static float BaseHealth { get { return Core.CompanionVitalsPolicy.BaseHealth; } }
        internal static float BaseStamina { get { return Core.CompanionVitalsPolicy.BaseStamina; } }
        internal bool Failed { get; private set; }
        internal bool AutoEatAllowed { get; private set; }
        internal float MaxEitr { get; private set; }

        /// <summary>
        /// The rest anchors are built first because the environment helper takes them as input.
        /// </summary>
        internal CompanionSurvival(CompanionHumanoid body)
        {
            this.body = body; view = body.GetComponent<ZNetView>();
            restAnchors = new CompanionRestAnchors(body);
            environment = new CompanionEnvironment(body, restAnchors);
        }

        /// <summary>
        /// Shared guard: only the network owner of a living companion changes state.
        /// </summary>
        private bool Owned { get { return view != null && view.IsValid() && view.IsOwner() && !body.IsDead(); } }
        internal Core.SurvivalEnvironmentState Environment { get { return environment.State; } }
        internal string EnvironmentSummary { get { return environment.Summary; } }
        internal bool IsRestingIntent { get { return environment.IsRestingIntent; } }
        internal bool RestingNow { get { return environment.RestingNow; } }
        internal bool RestingSeated { get { return environment.RestingSeated; } }
        internal bool RestingSheltered { get { return environment.RestingSheltered; } }
        internal bool Threatened { get { return environment.Threatened; } }
        internal float ContinuousRest { get { return environment.ContinuousRest; } }
        internal bool HasPhysicalHeat { get { return restAnchors.HasPhysicalHeat; } }

        internal bool RestPlaceChosen { get { return restAnchors.HasSelection; } }
        internal bool RestPlaceSheltered { get { return restAnchors.SelectedSheltered; } }
        internal bool TryRestFirePosition(out Vector3 position)
        {
            return restAnchors.TryFirePosition(out position);
        }
        /// <summary>
        /// Gives a horizontal, unnormalised vector toward the fire. For example, a fire at (10,5,4)
        /// seen from (7,0,0) gives (3,0,4).
        /// </summary>
        internal bool TryRestFireDirection(out Vector3 direction)
        {
            direction = default(Vector3);
            Vector3 firePosition;
            if (!restAnchors.TryFirePosition(out firePosition)) return false;
            Vector3 here = body.transform.position;
            direction = new Vector3(firePosition.x - here.x, 0f, firePosition.z - here.z);
            return true;
        }
        internal bool RestPlaceArrived { get { return restAnchors.PhysicallyArrived; } }
        /// <summary>
        /// Optional injected seam returning the companion's current rest pose (e.g. lying down) or null.
        /// </summary>
        internal Func<string> PostureStatus { get; set; }
        internal bool RecoveryInProgress { get; private set; }
        /// <summary>
        /// A non-empty posture string from the injected seam takes precedence over the rest-anchor
        /// summary.
        /// </summary>
        internal string RecoverySummary
        {
            get
            {
                string pose = PostureStatus != null ? PostureStatus() : null;
                if (!string.IsNullOrEmpty(pose)) return pose;
                return restAnchors.Summary;
            }
        }
        private readonly Core.RecoveryWatchdog recoveryWatch = new Core.RecoveryWatchdog();
        /// <summary>
        /// Starts at negative infinity, so RecoveryRecentlyReleased stays false until the first
        /// release.
        /// </summary>
        private double recoveryReleasedAt = double.NegativeInfinity;
        internal string RecoveryReleaseReason { get; private set; } = "";
        internal Core.RecoveryWaitDecision RecoveryWait { get { return recoveryWatch.Decision; } }
        internal bool RecoveryNoShelter { get { return recoveryWatch.NoShelter; } }
        /// <summary>
        /// True for 120 seconds after a release. For example, after a release at 500, a now of
        /// 619.9 is true and 620 is false; any time before the release is false.
        /// </summary>
        internal bool RecoveryRecentlyReleased(double now)
        {
            return now >= recoveryReleasedAt && now - recoveryReleasedAt < 120d;
        }
        /// <summary>
        /// Feeds the watchdog every frame that recovery matters, whether the flag comes from Needs
        /// or from an active recovery. The episode cap comes from Core.RecoveryFireRules, given
        /// whether an explicit floor is set and 300 seconds.
        /// </summary>
        internal Core.RecoveryWaitDecision ObserveRecoveryWait(double now,
            in Core.SurvivalNeeds current, bool shelterAvailable)
        {
            if (!Owned || Failed) return Core.RecoveryWaitDecision.NotWaiting;
            Core.RecoveryWaitDecision decision = recoveryWatch.Update(now,
                current.RequiresRecovery || RecoveryInProgress, current.HealthRatio,
                current.StaminaRatio, current.UnsafeEnvironment, shelterAvailable,
                Core.RecoveryFireRules.EpisodeCap(RecoveryExplicit, 300d));
            // On release the reason is chosen in priority order: no shelter, then at least 60
            // seconds without gain, then a generic message. Recovery state and the watchdog are
            // then cleared so the next episode starts fresh.
            if (decision == Core.RecoveryWaitDecision.ReleaseToWork)
            {
                RecoveryReleaseReason = recoveryWatch.NoShelter
                    ? PluginText.T("survival.there_is_no_reachable_resting_place_and_health")
                    : (recoveryWatch.SecondsWithoutGain >= 60d
                        ? PluginText.T("survival.health_and_stamina_no_longer_grow_without_food")
                        : PluginText.T("survival.the_recovery_dragged_on"));
                // Starts the 120-second window read by RecoveryRecentlyReleased.
                recoveryReleasedAt = now;
                // Stops the previous recovery flag from being passed back into the next Needs
                // evaluation.
                recovering = false;
                CancelRecovery();
                recoveryWatch.Reset();
            }
            return decision;
        }
        internal void EndRecoveryWait()
        {
            recoveryWatch.Reset();
        }
        internal bool RecoveryShelterUnreachable { get { return restAnchors.HasUnreachable; } }
        /// <summary>
        /// Reports the meal with the most seconds left, using that meal's own duration for the
        /// fraction. For example, meals at 600/1200 and 900/3000 give 900 seconds and 0.3. With no
        /// meals both outputs are 0.
        /// </summary>
        internal void FoodBar(out float fraction, out float remainingSeconds)
        {
            fraction = 0f;
            remainingSeconds = 0f;
            foreach (Food food in foods)
            {
                if (food.Remaining <= 0f || food.Duration <= 0f || food.Remaining <= remainingSeconds) continue;
                remainingSeconds = food.Remaining;
                fraction = Math.Max(0f, Math.Min(1f, food.Remaining / food.Duration));
            }
        }

        /// <summary>
        /// True only when some meal with time left has positive regen.
        /// </summary>
        internal bool HasHealingFood
        {
            get
            {
                foreach (Food food in foods)
                {
                    if (food.Regen > 0f && food.Remaining > 0f) return true;
                }
                return false;
            }
        }
        internal void MarkRecoveryAnchorUnreachable()
        {
            restAnchors.MarkSelectedUnreachable();
        }
        internal float RecoveryStopDistance { get { return 0.4f; } }

        /// <summary>
        /// Refused while threatened or in a hazard. On refusal the destination is the current
        /// position and the reason is a fallback message unless the rest-anchor helper supplied its
        /// own.
        /// </summary>
        internal bool TryGetRecoveryDestination(out Vector3 destination, out string reason)
        {
            destination = body.transform.position;
            reason = PluginText.T("survival.the_recovery_check_is_unavailable");
            if (!Owned || Failed || environment.Threatened || environment.State.Hazard) return false;
            if (restAnchors.TryDestination(out destination, out reason))
            {
                // The command number is stamped only when recovery starts, so repeated destination
                // queries keep the original command.
                if (!RecoveryInProgress) RecoveryCommand = CurrentCommandNumber();
                RecoveryInProgress = true;
                return true;
            }
            return false;
        }
        internal long RecoveryCommand { get; private set; }
        /// <summary>
        /// Lets the execution-reset logic decide whether recovery survives a reset, based on the
        /// command that started it.
        /// </summary>
        internal bool KeepsRecoveryAcross(long currentCommand, Core.ExecutionResetCause cause)
        {
            return Core.RecoveryResetRules.Keeps(RecoveryInProgress, RecoveryCommand, currentCommand, cause);
        }
        /// <summary>
        /// Reads the last command number from the network object. It gives 0 when the view is
        /// invalid.
        /// </summary>
        private long CurrentCommandNumber()
        {
            return view != null && view.IsValid() ? view.GetZDO().GetLong("lc_last_command", 0L) : 0L;
        }
        internal Core.RecoveryFloor RecoveryFloorNow { get { return recoveryFloor; } }
        internal bool RecoveryExplicit { get { return recoveryFloor.IsSet; } }
        internal void SetRecoveryFloor(float health, float stamina)
        {
            recoveryFloor = new Core.RecoveryFloor(health, stamina);
        }
        /// <summary>
        /// Requires a recovery in progress, the global resting effect to be an SE_Cozy, and resting
        /// intent. Core.RestAnchorRules then judges physical arrival, CanRest, continuous rest
        /// against the cozy delay, whether the body carries a CompanionRestStats rested effect with
        /// finite positive time, the health and stamina ratios, and whether any meal is active.
        /// Only after all that is the explicit floor checked.
        /// </summary>
        internal bool ReachedQualification
        {
            get
            {
                StatusEffect legal = body.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
                SE_Cozy cozy = ObjectDB.instance?.GetStatusEffect(SEMan.s_statusEffectResting) as SE_Cozy;
                if (RecoveryInProgress && cozy != null && environment.IsRestingIntent
                    && Core.RestAnchorRules.RecoveryQualified(restAnchors.PhysicallyArrived,
                        environment.State.CanRest, environment.ContinuousRest, cozy.m_delay,
                        legal is CompanionRestStats valid && Finite(legal.GetRemaningTime())
                            && legal.GetRemaningTime() > 0f,
                        body.GetHealth() / MaxHealth, body.Stamina / MaxStamina, foods.Count > 0))
                {
                    return Core.RecoveryFireRules.QualifiesFloor(in recoveryFloor,
                        body.GetHealth() / MaxHealth, body.Stamina / MaxStamina);
                }
                return false;
            }
        }
        /// <summary>
        /// Does nothing unless the qualification currently holds.
        /// </summary>
        internal void CompleteRecovery() { if (ReachedQualification) CancelRecovery(); }
        /// <summary>
        /// Clears the flag, the command and the floor. The rest-stop call inside only acts when
        /// owned and not Failed.
        /// </summary>
        internal void CancelRecovery() { RecoveryInProgress = false; RecoveryCommand = 0L; recoveryFloor = default(Core.RecoveryFloor); SetResting(false); }
        internal void OnNearFire(Vector3 point) { if (Owned && !Failed) environment.OnNearFire(point); }
        internal void SetThreatened(bool value) { if (Owned && !Failed) environment.SetThreatened(value); }
        internal void SetResting(bool value) { if (Owned && !Failed) environment.SetResting(value); }

        /// <summary>
        /// Reading this has side effects: it rebuilds foodCounts and stores the recovery flag. Only
        /// eligible food is counted. Spare counts units beyond one per prefab; for example, stacks
        /// of 5 A and 1 B give a total of 6 and a spare count of 4. Sums are kept in long and
        /// clamped to int.MaxValue.
        /// </summary>
        internal Core.SurvivalNeeds Needs
        {
            get
            {
                foodCounts.Clear();
                foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
                {
                    if (!ValidFood(item) || item.m_stack <= 0 ||
                        protectedFoods.Contains(item.m_dropPrefab.name) ||
                        (Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel)) continue;
                    string identity = item.m_dropPrefab.name; int count;
                    foodCounts.TryGetValue(identity, out count);
                    // The addition is done in long and clamped, so a huge stack cannot overflow
                    // the per-prefab count.
                    foodCounts[identity] = (int)Math.Min(int.MaxValue, (long)count + item.m_stack);
                }
                long total = 0, spare = 0;
                foreach (int value in foodCounts.Values) { total += value; spare += Math.Max(0, value - 1); }
                Core.SurvivalNeeds needs = Core.SurvivalRules.Needs(body.GetHealth(), MaxHealth,
                    body.Stamina, MaxStamina, foods.Count, (int)Math.Min(int.MaxValue, total),
                    (int)Math.Min(int.MaxValue, spare), body.IsSwimming() && !body.IsOnGround(),
                    recovering, Failed, environment.State, body.GetInventory().GetTotalWeight(),
                    body.MaxCarryWeight());
                // Stored so the next evaluation sees whether recovery was already required.
                recovering = needs.RequiresRecovery;
                return needs;
            }
        }

        /// <summary>
        /// Minutes are rounded up: 61 seconds shows as 2 and 60 shows as 1.
        /// </summary>
        internal string FoodSummary
        {
            get
            {
                StringBuilder result = new StringBuilder(AutoEatAllowed
                    ? PluginText.T("survival.auto_eating_is_allowed") + " "
                    : PluginText.T("survival.auto_eating_is_forbidden") + " ");
                if (foods.Count == 0) result.Append(PluginText.T("survival.no_active_food"));
                for (int index = 0; index < foods.Count; index++)
                {
                    if (index > 0) result.Append(", ");
                    result.Append(Localization.instance.Localize(foods[index].Name)).Append(" ")
                        .Append(Math.Ceiling(foods[index].Remaining / 60f)).Append(PluginText.T("survival.min"));
                }
                if (AutoEatAllowed) result.Append("; ").Append(AutoFoodSummary);
                return result.ToString();
            }
        }

        /// <summary>
        /// Persists at once through SaveState. It is ignored when not owned or when Failed.
        /// </summary>
        internal void SetAutoEat(bool allowed)
        {
            if (!Owned || Failed) return;
            AutoEatAllowed = allowed; body.SaveState();
        }
        /// <summary>
        /// Returns false when not owned, when Failed, for an invalid name, or when the set is full
        /// and the name is new. Unprotecting a name that is absent still saves and returns true.
        /// </summary>
        internal bool SetFoodProtection(string prefabName, bool protect)
        {
            if (!Owned || Failed || !ValidName(prefabName)) return false;
            if (protect && protectedFoods.Count >= MaximumProtectedFoods &&
                !protectedFoods.Contains(prefabName)) return false;
            if (protect) protectedFoods.Add(prefabName);
            else protectedFoods.Remove(prefabName);
            body.SaveState(); return true;
        }

        /// <summary>
        /// A meal with the same shared name can only be refreshed once it is under half its
        /// duration; for example, with a duration of 1200, 599 seconds left allows it and 600 does
        /// not. A new name needs a free slot or any meal under half.
        /// </summary>
        internal bool CanEat(ItemDrop.ItemData item)
        {
            if (Failed || !ValidFood(item) || protectedFoods.Contains(item.m_dropPrefab.name)) return false;
            int same = FindFood(item.m_shared.m_name);
            if (same >= 0) return RefreshAllowed(foods[same].Remaining, foods[same].Duration);
            if (foods.Count < 3) return true;
            for (int index = 0; index < foods.Count; index++) if (RefreshAllowed(foods[index].Remaining, foods[index].Duration)) return true;
            return false;
        }
        /// <summary>
        /// Checks eligibility only: it does not ask whether a meal slot is free.
        /// </summary>
        internal bool IsCarriedFood(ItemDrop.ItemData item)
        {
            return !Failed && item != null && item.m_stack > 0 && ValidFood(item) &&
                !protectedFoods.Contains(item.m_dropPrefab.name) &&
                (Game.m_worldLevel <= 0 || item.m_worldLevel >= Game.m_worldLevel);
        }
        /// <summary>
        /// Explicit authorisation bypasses the auto-eat switch and the automatic policy, but not
        /// protection, busy states, inventory locks, the world-level rule or slot limits.
        /// </summary>
        internal bool TryEat(ItemDrop.ItemData item, bool explicitlyAuthorized)
        {
            if (!Owned || Failed || body.InventoryMutationLocked || (!explicitlyAuthorized && !AutoEatAllowed)
                || body.InAttack() || body.InDodge() || (body.Evasion?.Busy ?? false) || !body.GetInventory().ContainsItem(item) ||
                item.m_stack <= 0 || !CanEat(item)) return false;
            if (Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel) return false;
            string automaticDecision;
            if (!explicitlyAuthorized && !CanEatAutomatically(item, out automaticDecision))
            {
                AutoFoodSummary = automaticDecision;
                return false;
            }
            // A matching name reuses its slot. When all three are full, the refreshable meal with
            // the least time left is replaced. Otherwise the meal is appended.
            Food food = new Food(item); int slot = FindFood(food.Name);
            if (slot < 0 && foods.Count >= 3)
            {
                for (int index = 0; index < foods.Count; index++) if (RefreshAllowed(foods[index].Remaining, foods[index].Duration) && (slot < 0 || foods[index].Remaining < foods[slot].Remaining)) slot = index;
            }
            // The item is removed before any slot changes, so a failed removal leaves the meals
            // untouched.
            if (!body.GetInventory().RemoveItem(item, 1)) return false;
            if (slot >= 0) foods[slot] = food; else foods.Add(food);
            // Burns one second off every meal at once, including the new one, and triggers
            // Recompute. The unit is borrowed from foodTimer, so total burn still follows elapsed
            // time; this is why saved timers may be negative.
            foodTimer -= 1f;
            AdvanceFood(1f);
            if (item.m_shared.m_consumeStatusEffect != null)
                body.GetSEMan().AddStatusEffect(item.m_shared.m_consumeStatusEffect, true, 0, 0f, -1);
            body.GetComponent<ZSyncAnimation>()?.SetTrigger("eat");
            body.m_consumeItemEffects.Create(body.transform.position, Quaternion.identity, null, 1f, -1, body.GetZDOID());
            body.Status = PluginText.T("survival.one_unit_of_real_food_was_eaten"); body.SaveState(); return true;
        }

        /// <summary>
        /// dt is clamped to 1, so each call burns at most one second of food; the excess stays in
        /// foodTimer, which is capped at 100. Healing runs every ten seconds, and the auto-eat scan
        /// runs every three seconds when nothing blocks it.
        /// </summary>
        internal void Tick(float dt)
        {
            if (!Owned || Failed || !Finite(dt) || dt <= 0f) return;
            dt = Math.Min(dt, 1f);
            restAnchors.Tick(dt);
            environment.Tick(dt);
            // A non-finite or negative game food rate counts as 0, so food never burns down. Rates
            // above 100 are capped.
            float rate = Finite(Game.m_foodRate) && Game.m_foodRate >= 0f ? Math.Min(100f, Game.m_foodRate) : 0f;
            foodTimer = Math.Min(100f, foodTimer + dt * rate);
            if (foodTimer >= 1f) { foodTimer -= 1f; AdvanceFood(1f); }
            regenTimer += dt;
            // The timer is reset to zero rather than reduced by 10, so any time beyond ten seconds
            // is dropped.
            if (regenTimer >= 10f)
            {
                regenTimer = 0f; float regen = 0f;
                for (int index = 0; index < foods.Count; index++) regen += foods[index].Regen;
                if (regen > 0f)
                {
                    // Base regen is scaled by status-effect modifiers. Non-finite or non-positive
                    // amounts are skipped.
                    float multiplier = 1f; body.GetSEMan().ModifyHealthRegen(ref multiplier);
                    float amount = regen * multiplier; if (Finite(amount) && amount > 0f) body.Heal(amount, true);
                }
            }
            autoTimer -= dt;
            if (AutoEatAllowed && autoTimer <= 0f && !body.InventoryMutationLocked && !body.InAttack() && !body.InDodge()
                && body.Evasion?.Busy != true && (!body.IsSwimming() || body.IsOnGround()) && !body.IsBlocking())
            {
                autoTimer = 3f; ItemDrop.ItemData best = null; double bestScore = double.MinValue;
                foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
                {
                    if (!CanEat(item)) continue;
                    string automaticDecision;
                    if (!CanEatAutomatically(item, out automaticDecision))
                    {
                        // Keeps the latest refusal reason only until some candidate has been
                        // accepted.
                        if (best == null) AutoFoodSummary = automaticDecision;
                        continue;
                    }
                    // Below 35% health the score favours health and regen. For example, food 30,
                    // stamina 20 and regen 2 score 30*0.5+20*0.5+min(30,20)*0.1=27 normally, and
                    // 19.5+7+20=46.5 when health is low.
                    bool low = body.GetHealth() / MaxHealth < 0.35f;
                    double score = item.m_shared.m_food * (low ? 0.65 : 0.5) + item.m_shared.m_foodStamina * (low ? 0.35 : 0.5)
                        + (low ? item.m_shared.m_foodRegen * 10f : Math.Min(item.m_shared.m_food, item.m_shared.m_foodStamina) * 0.1);
                    // Equal scores go to the prefab name that sorts first by ordinal comparison,
                    // so the choice does not depend on inventory order.
                    if (score > bestScore || (score == bestScore && best != null &&
                        string.CompareOrdinal(item.m_dropPrefab.name, best.m_dropPrefab.name) < 0))
                    {
                        best = item; bestScore = score; AutoFoodSummary = automaticDecision;
                    }
                }
                // TryEat re-runs all checks without explicit authorisation before eating.
                if (best != null) TryEat(best, false);
            }
        }

        /// <summary>
        /// Cooking's reserved inputs are refused first. Every carried unit with the same drop
        /// prefab is then counted, and the slot TryEat would fill is worked out. The Core rules
        /// receive the travel, local-work or idle context, whether another meal already heals, and
        /// whether another meal has over a minute left.
        /// </summary>
        private bool CanEatAutomatically(ItemDrop.ItemData item, out string reason)
        {
            reason = PluginText.T("survival.the_item_is_not_suitable_for_automatic_feeding");
            if (item == null) return false;
            // Cooking owns its reserved queued input.
            if (item.m_dropPrefab != null && (body.GetComponent<CompanionCooking>()?.ProtectsQueuedInput(item.m_dropPrefab.name) ?? false))
            {
                reason = CompanionLocalization.Text("cooking.order.input-reserved",
                    "Сырьё оставлено для готовки", "Raw ingredients are reserved for cooking");
                return false;
            }
            // Failing here keeps the default "not suitable" reason.
            if (!CanEat(item) || Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel ||
                body.IsBlocking() || body.IsSwimming() && !body.IsOnGround()) return false;
            long same = 0;
            foreach (ItemDrop.ItemData candidate in body.GetInventory().GetAllItems())
            {
                if (candidate.m_dropPrefab != item.m_dropPrefab || candidate.m_stack <= 0 || !ValidFood(candidate) ||
                    Game.m_worldLevel > 0 && candidate.m_worldLevel < Game.m_worldLevel) continue;
                same += candidate.m_stack;
            }
            int slot = FindFood(item.m_shared.m_name);
            // The same slot choice as in TryEat, so the rules judge the meal that would actually
            // be replaced.
            if (slot < 0 && foods.Count >= 3)
                for (int index = 0; index < foods.Count; index++)
                    if (RefreshAllowed(foods[index].Remaining, foods[index].Duration) &&
                        (slot < 0 || foods[index].Remaining < foods[slot].Remaining)) slot = index;

            bool healingAlternative = false, spareFood = false;
            for (int index = 0; index < foods.Count; index++)
            {
                healingAlternative |= foods[index].Remaining > 0f && foods[index].Regen > 0f;
                // The slot being replaced is excluded, so a meal that is about to be overwritten
                // does not count as spare.
                spareFood |= index != slot && foods[index].Remaining > 60f;
            }
            // Follow, Scout and Retreat map to travel; Guard, Collect, Forage, Economy and Build
            // map to local work; any other mode is idle.
            Core.AutomaticFoodContext context = body.Mode == CompanionMode.Follow || body.Mode == CompanionMode.Scout ||
                  body.Mode == CompanionMode.Retreat
                ? Core.AutomaticFoodContext.Travel
                : body.Mode == CompanionMode.Guard || body.Mode == CompanionMode.Collect ||
                  body.Mode == CompanionMode.Forage || body.Mode == CompanionMode.Economy ||
                  body.Mode == CompanionMode.Build ? Core.AutomaticFoodContext.LocalWork
                : Core.AutomaticFoodContext.Idle;
            Core.AutomaticFoodDecision decision = Core.AutomaticFoodRules.Evaluate(
                body.GetHealth(), MaxHealth, body.Stamina, MaxStamina, foods.Count, healingAlternative,
                spareFood, context, environment.Threatened, RecoveryInProgress, slot >= 0,
                slot >= 0 ? foods[slot].Remaining : 0f, slot >= 0 ? foods[slot].Duration : 0f,
                item.m_shared.m_foodRegen, same);
            reason = decision.Reason;
            return decision.Allowed;
        }
        /// <summary>
        /// Uses the same gates as the Tick scan but without its timer. It neither eats nor changes
        /// AutoFoodSummary.
        /// </summary>
        internal bool AutoEatWouldEat()
        {
            if (!Owned || Failed || !AutoEatAllowed || body.InventoryMutationLocked || body.InAttack() ||
                body.InDodge() || (body.Evasion?.Busy ?? false) || body.IsBlocking() ||
                body.IsSwimming() && !body.IsOnGround()) return false;
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                string decision;
                if (item != null && item.m_stack > 0 && CanEat(item) &&
                    CanEatAutomatically(item, out decision)) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the amount to add and applies nothing itself. It returns 0 for invalid input,
        /// when overweight, attacking, dodging or swimming off the ground. The rate runs from 10 at
        /// empty to 5 at full; for example, half stamina gives 7.5, and blocking lowers that to 6
        /// before modifiers, dt and the game regen rate are applied.
        /// </summary>
        internal float StaminaRegenDelta(float stamina, float dt)
        {
            float weight = body.GetInventory().GetTotalWeight();
            if (!Owned || Failed || !Finite(stamina) || !Finite(dt) || dt <= 0f || !Finite(weight) ||
                weight < 0f || !Finite(MaxStamina) || MaxStamina <= 0f || body.InAttack() || body.InDodge() ||
                body.IsSwimming() && !body.IsOnGround() || weight > body.MaxCarryWeight()) return 0f;
            dt = Math.Min(1f, dt);
            float rate = 5f * (2f - Math.Max(0f, Math.Min(1f, stamina / MaxStamina)));
            if (body.IsBlocking()) rate *= 0.8f;
            float multiplier = 1f; body.GetSEMan().ModifyStaminaRegen(ref multiplier);
            float amount = rate * multiplier * dt * Game.m_staminaRegenRate;
            return Finite(amount) && amount > 0f ? amount : 0f;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next meal. Maxima are recomputed after
        /// every advance.
        /// </summary>
        private void AdvanceFood(float seconds)
        {
            for (int index = foods.Count - 1; index >= 0; index--)
            {
                foods[index].Remaining -= seconds;
                if (foods[index].Remaining <= 0f) foods.RemoveAt(index);
            }
            Recompute();
        }
        /// <summary>
        /// Each maximum is the base plus every meal's stats scaled by FoodFactor from its time
        /// left.
        /// </summary>
        private void Recompute()
        {
            MaxHealth = BaseHealth; MaxStamina = BaseStamina; MaxEitr = 0f;
            foreach (Food food in foods)
            {
                float factor = FoodFactor(food.Remaining, food.Duration);
                MaxHealth += food.Health * factor; MaxStamina += food.Stamina * factor; MaxEitr += food.Eitr * factor;
            }
            if (Owned)
            {
                float health = body.GetHealth();
                if (!Finite(health)) body.Status = PluginText.T("survival.invalid_health_the_original_value_is_kept_for");
                else
                {
                    // Health is written to the network object only when no saved value exists yet,
                    // and this happens before SetMaxHealth runs.
                    ZDO zdo = view.GetZDO(); float saved;
                    if (!zdo.GetFloat(ZDOVars.s_health, out saved)) zdo.Set(ZDOVars.s_health, health);
                    body.SetMaxHealth(MaxHealth);
                }
                // A non-finite stamina value only sets a status message, and the stamina step is
                // skipped.
                if (!Finite(body.Stamina)) { body.Status = PluginText.T("survival.invalid_stamina_the_original_value_is_kept_for"); return; }
                // AddStamina(0f) is called only when current stamina is above the newly computed
                // maximum.
                if (body.Stamina > MaxStamina) body.AddStamina(0f);
            }
        }
        /// <summary>
        /// Matches on the shared item name, not the prefab, so two prefabs with the same name share
        /// one slot.
        /// </summary>
        private int FindFood(string name)
        {
            for (int index = 0; index < foods.Count; index++) if (foods[index].Name == name) return index;
            return -1;
        }
        /// <summary>
        /// Strictly under half the duration. Negative, non-finite or zero-duration inputs give
        /// false.
        /// </summary>
        internal static bool RefreshAllowed(float remaining, float duration)
        {
            return Finite(remaining) && Finite(duration) && duration > 0f && remaining >= 0f && remaining < duration / 2f;
        }
        internal static float FoodFactor(float remaining, float duration)
        {
            return Core.SurvivalRules.FoodFactor(remaining, duration);
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// At most 128 characters and 256 UTF-8 bytes, which fits ReadName's byte limit.
        /// </summary>
        private static bool ValidName(string name) { return !string.IsNullOrEmpty(name) && name.Length <= 128 && Encoding.UTF8.GetByteCount(name) <= 256; }
        /// <summary>
        /// Accepts only non-quest consumables whose consume effect is neither SE_Rested nor
        /// SE_Cozy. Health must be positive, burn time must exceed one second, and every stat must
        /// be finite and within bounds.
        /// </summary>
        private static bool ValidFood(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null || !ValidName(item.m_dropPrefab.name) ||
                !ValidName(item.m_shared.m_name) || item.m_shared.m_questItem ||
                item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
            ItemDrop.ItemData.SharedData s = item.m_shared;
            if (s.m_consumeStatusEffect is SE_Rested || s.m_consumeStatusEffect is SE_Cozy) return false;
            return Finite(s.m_food) && s.m_food > 0f && s.m_food <= 100000f &&
                Finite(s.m_foodBurnTime) && s.m_foodBurnTime > 1f && s.m_foodBurnTime <= 1000000f &&
                Finite(s.m_foodStamina) && s.m_foodStamina >= 0f && s.m_foodStamina <= 100000f &&
                Finite(s.m_foodEitr) && s.m_foodEitr >= 0f && s.m_foodEitr <= 100000f &&
                Finite(s.m_foodRegen) && s.m_foodRegen >= 0f && s.m_foodRegen <= 100000f;
        }

        /// <summary>
        /// Works only on this companion's own network object. The helper states are captured first,
        /// so a capture failure sets Failed before anything is written.
        /// </summary>
        internal bool Save(ZDO zdo)
        {
            if (!Owned || Failed || zdo != view.GetZDO()) return false;
            byte[] environmentState, restState;
            try
            {
                environmentState = environment.Capture();
                restState = restAnchors.Capture();
            }
            catch (InvalidDataException error)
            {
                Failed = true;
                body.Status = PluginText.F("survival.environment_state_error_the_original_data_is",
                    new object[] { error.Message });
                return false;
            }
            using (MemoryStream memory = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memory, Encoding.UTF8, true))
                {
                    // Layout: version byte, auto-eat flag, food and regen timers, then a meal
                    // count byte with a length-prefixed prefab and a remaining float for each
                    // meal, then a protected count byte and the protected names. autoTimer is not
                    // saved.
                    writer.Write((byte)1); writer.Write(AutoEatAllowed); writer.Write(foodTimer); writer.Write(regenTimer);
                    // The count fits in a byte because there are at most three meals; the
                    // protected set holds at most twelve names.
                    writer.Write((byte)foods.Count);
                    foreach (Food food in foods) { WriteName(writer, food.Prefab); writer.Write(food.Remaining); }
                    writer.Write((byte)protectedFoods.Count);
                    foreach (string identity in protectedFoods) WriteName(writer, identity);
                    // The size check comes before any write to the network object, so an oversized
                    // state leaves the previous record in place.
                    writer.Flush(); if (memory.Length > MaximumStateBytes) { Failed = true; body.Status = PluginText.T("survival.the_nutrition_state_exceeds_the_limit_the"); return false; }
                    zdo.Set(StateKey, memory.ToArray()); zdo.Set(AutoEatKey, AutoEatAllowed);
                    environment.Save(zdo, environmentState); restAnchors.Save(zdo, restState);
                }
            }
            return true;
        }
        /// <summary>
        /// Load does not check Failed, so a successful load clears it. Without a binary record it
        /// loads only the helpers and the separate auto-eat flag, starting with no meals. With a
        /// record everything is parsed into local lists and checked before live fields are
        /// replaced; any exception sets Failed and leaves meals and settings as they were.
        /// </summary>
        internal bool Load(ZDO zdo)
        {
            if (!Owned || zdo != view.GetZDO()) return false;
            byte[] bytes = zdo.GetByteArray(StateKey, null);
            if (bytes == null)
            {
                List<Core.RestAnchorRecord> legacyRestAnchors;
                // The rest anchors are prepared, the environment is loaded, and only then are the
                // anchors committed, so an environment failure leaves the anchors uncommitted.
                if (!restAnchors.PrepareLoad(zdo, out legacyRestAnchors))
                {
                    Failed = true; body.Status = PluginText.T("survival.resting_memory_error_the_original_save_is"); return false;
                }
                if (!environment.Load(zdo))
                {
                    Failed = true; body.Status = PluginText.T("survival.environment_state_error_the_original_save_is"); return false;
                }
                restAnchors.CommitLoad(legacyRestAnchors);
                RecoveryInProgress = false;
                RecoveryCommand = 0L;
                foods.Clear(); protectedFoods.Clear(); AutoEatAllowed = zdo.GetBool(AutoEatKey, false);
                foodTimer = regenTimer = 0f; Failed = false; Recompute(); return true;
            }
            try
            {
                if (bytes.Length > MaximumStateBytes) throw new InvalidDataException("Food state too large.");
                List<Food> loadedFoods = new List<Food>(3);
                HashSet<string> loadedProtected = new HashSet<string>(StringComparer.Ordinal);
                using (MemoryStream memory = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(memory, Encoding.UTF8, false))
                {
                    if (reader.ReadByte() != 1) throw new InvalidDataException("Unknown food schema; migration required.");
                    bool auto = reader.ReadBoolean(); float nutrition = reader.ReadSingle(), regen = reader.ReadSingle();
                    // Accepts nutrition from -32 to 100 and regen from 0 to 10, matching the
                    // ranges Tick and TryEat can produce.
                    if (!Finite(nutrition) || nutrition < -32f || nutrition > 100f || !Finite(regen) ||
                        regen < 0f || regen > 10f) throw new InvalidDataException("Invalid food timers.");
                    int count = reader.ReadByte(); if (count > 3) throw new InvalidDataException("More than three foods.");
                    for (int index = 0; index < count; index++)
                    {
                        string prefabName = ReadName(reader); float remaining = reader.ReadSingle();
                        if (!ValidName(prefabName)) throw new InvalidDataException("Invalid food prefab name.");
                        // Each meal is rebuilt from the current item database, so its stats come
                        // from current game data and only Remaining comes from the save. A missing
                        // prefab, an item that is no longer valid food, or time left above the
                        // current burn time rejects the whole record.
                        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefabName);
                        ItemDrop.ItemData template = prefab == null ? null : prefab.GetComponent<ItemDrop>()?.m_itemData;
                        ItemDrop.ItemData source = template == null ? null : template.Clone();
                        // The clone is given its prefab so the Food constructor and ValidFood can
                        // read the prefab name.
                        if (source != null) source.m_dropPrefab = prefab;
                        if (source == null || !ValidFood(source) || !Finite(remaining) ||
                            remaining <= 0f || remaining > source.m_shared.m_foodBurnTime) throw new InvalidDataException("Missing or changed food prefab: " + prefabName);
                        Food food = new Food(source) { Remaining = remaining };
                        // Meals are unique by shared name, the same key FindFood uses.
                        if (loadedFoods.Exists(other => other.Name == food.Name)) throw new InvalidDataException("Duplicate active food.");
                        loadedFoods.Add(food);
                    }
                    int protectedCount = reader.ReadByte();
                    if (protectedCount > MaximumProtectedFoods) throw new InvalidDataException("Too many protected foods.");
                    for (int index = 0; index < protectedCount; index++)
                    {
                        string identity = ReadName(reader);
                        if (!ValidName(identity) || !loadedProtected.Add(identity)) throw new InvalidDataException("Invalid protected food.");
                    }
                    // Trailing bytes reject the record, so only a record that is consumed exactly
                    // is accepted.
                    if (memory.Position != memory.Length) throw new InvalidDataException("Trailing food state data.");
                    List<Core.RestAnchorRecord> restRecords;
                    if (!restAnchors.PrepareLoad(zdo, out restRecords))
                        throw new InvalidDataException("Invalid rest-anchor provenance; original data retained.");
                    if (!environment.Load(zdo))
                        throw new InvalidDataException("Invalid environmental state; original data retained.");
                    restAnchors.CommitLoad(restRecords);
                    RecoveryInProgress = false;
                    RecoveryCommand = 0L;
                    foods.Clear(); foods.AddRange(loadedFoods);
                    protectedFoods.Clear(); foreach (string identity in loadedProtected) protectedFoods.Add(identity);
                    // autoTimer is set to 3 so the first auto-eat scan comes three seconds after
                    // loading.
                    AutoEatAllowed = auto; foodTimer = nutrition; regenTimer = regen; autoTimer = 3f;
                }
                Failed = false; Recompute(); return true;
            }
            catch (Exception error)
            {
                Failed = true; body.Status = PluginText.F("survival.nutrition_error_the_original_save_is_unchanged",
                    new object[] { error.Message }); return false;
            }
        }
        /// <summary>
        /// A ushort byte-length prefix followed by the UTF-8 bytes. ValidName keeps the length
        /// within 256.
        /// </summary>
        private static void WriteName(BinaryWriter writer, string name)
        {
            byte[] data = Encoding.UTF8.GetBytes(name); writer.Write((ushort)data.Length); writer.Write(data);
        }
        private static string ReadName(BinaryReader reader)
        {
            // Zero-length names are rejected, so an empty name cannot be read back.
            int length = reader.ReadUInt16(); if (length <= 0 || length > 256) throw new InvalidDataException("Food name exceeds limit.");
            byte[] data = reader.ReadBytes(length); if (data.Length != length) throw new EndOfStreamException("Truncated food name.");
            // Decodes strictly, so invalid UTF-8 throws and Load turns it into a failed load.
            return new UTF8Encoding(false, true).GetString(data);
        }


        /// <summary>Adds the still-effective meals to the validated Talk snapshot. Reading is side-effect free.</summary>
        internal bool TalkActiveFoods(List<Core.TalkFood> into)
        {
            // When Failed it returns false and adds nothing. Otherwise it appends to the caller's
            // list without clearing it, using the raw name when no Localization instance exists.
            if (Failed) return false;
            foreach (Food food in foods)
            {
                if (food != null && food.Remaining > 0f) into.Add(new Core.TalkFood(
                    Localization.instance != null ? Localization.instance.Localize(food.Name) : food.Name, food.Remaining));
            }
            return true;
        }
    }
}
