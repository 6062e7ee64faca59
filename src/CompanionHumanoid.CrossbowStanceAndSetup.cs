/*
 * Runs a reload cycle for reload-requiring weapons on a companion, and also holds combat stance, a
 * timed crouch lease, block and parry reads, readiness gates, and Humanoid overrides for stamina,
 * skills, carry weight and equipment modifiers. CrossbowTick takes a frame delta on the owner. It
 * cancels an active cycle when ownership, readiness, the held item, durability or ammo no longer
 * fit, calls CrossbowTryBegin when idle, then advances the Crossbow state machine, paying stamina
 * through quoted costs. A stamina quote is built against Game.m_staminaRate and rechecked against
 * the current rate before spending, so quoting, checking and spending happen in that order within
 * one tick. Initialize must run on the owner and succeed before StateReady lets the reload path
 * act.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Существо компаньона. Наследует Humanoid.
    /// </summary>
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        /// <summary>
        /// Share of max stamina kept back for defence: 0.2 when no CompanionDialogue component is
        /// attached, otherwise the planning policy's value.
        /// </summary>
        float CrossbowReserveFraction() {
            CompanionDialogue d = GetComponent<CompanionDialogue>();
            return d == null ? 0.2f : d.PlanningPolicy.CombatStaminaReserveFraction;
        }

        /// <summary>
        /// Final stamina the whole reload will cost. The base reload time is scaled by skill
        /// through CrossbowRules.ReloadSeconds, the per-second drain times that duration gives the
        /// raw cost, and the raw cost is priced at the world stamina rate. It returns 0 for an
        /// attack without reload, a non-positive raw cost or any failed quote, so a failed quote
        /// looks the same as a free reload to the caller.
        /// </summary>
        internal float CrossbowReloadCost(ItemDrop.ItemData weapon) {
            Attack a = weapon.m_shared.m_attack;
            if (a == null || !a.m_requiresReload) return 0.0f;
            float f = CrossbowRules.ReloadSeconds(a.m_reloadTime, GetSkillFactor(weapon.m_shared.m_skillType));
            float raw = CrossbowRules.ReloadStamina(a.m_reloadStaminaDrain, f);
            if (raw <= 0.0f) return 0.0f;
            RawStaminaCost c;
            StaminaQuote q;
            if (!StaminaQuoteRules.TryRaw(raw, out c)
                || !TryStaminaQuote(c, out q)
                || !q.Valid) {
                return 0.0f;
            }
            return q.Final.Value;
        }

        /// <summary>
        /// Called when firing is wanted; true only when the weapon is already loaded, otherwise
        /// reason describes loading progress or the unloaded state and ShotNote records the
        /// crossbow state.
        /// </summary>
        private bool CrossbowReadyToFire(ItemDrop.ItemData weapon, Attack action, out string reason) {
            // Refreshed on every call: for two seconds after the last request, CrossbowTryBegin
            // may start a reload even while a task owns the hands or the mode is Retreat.
            crossbowWantUntil = Time.time + 2f;
            if (IsWeaponLoaded()) {
                reason = PluginText.T("body.the_crossbow_is_loaded_by_my_own_reload_function");
                return true;
            }
            // Durations are formatted with the invariant culture so the decimal separator does not
            // follow the user locale.
            reason = Crossbow.Phase == CrossbowPhase.Loading
                ? PluginText.F("body.loading_the_crossbow_my_own_reload_function",
                    new object[]{Crossbow.Duration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)})
                : PluginText.T("body.the_crossbow_is_not_loaded_waiting_for_the");
            ShotNote = "crossbow: " + CrossbowState + " (own reload function)";
            return false;
        }

        private void CrossbowTick(float dt) {
            // `!(dt > 0)` is also true for NaN, so zero, negative, NaN and over-one-second deltas
            // skip the tick instead of progressing or draining a reload by an unusable step.
            if (!(dt > 0.0f) || dt > 1.0f) return;
            // Only a valid owner in a ready, living state runs the cycle; otherwise any non-idle
            // phase, Loaded included, is cancelled so it does not outlive an ownership change or
            // death.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !StateReady || IsDead()) {
                if (Crossbow.Phase != CrossbowPhase.Idle)
                    CrossbowCancel("not the owner, not ready or dead");
                return;
            }
            ItemDrop.ItemData w = GetCurrentWeapon();
            Attack a = w == null ? null : w.m_shared.m_attack;
            // Своя перезарядка: любое оружие с игровым requiresReload.
            bool crossbow = w != null && a != null && a.m_requiresReload
                            && CrossbowRules.Supports(a.m_requiresReload, a.m_reloadEitrDrain, a.m_reloadTime);
            // An active cycle stays bound to the exact item instance it began on: a swap, removal
            // from inventory or zero durability on a durability item cancels it.
            if (Crossbow.Phase != CrossbowPhase.Idle) {
                bool broken = crossbowItem != null && crossbowItem.m_shared.m_useDurability
                              && crossbowItem.m_durability <= 0.0f;
                if (!crossbow || w != crossbowItem || crossbowItem == null
                    || !m_inventory.ContainsItem(crossbowItem) || broken) {
                    CrossbowCancel(broken ? "the crossbow is broken" : "the weapon in hand changed");
                    return;
                }
                // A Loaded weapon that names an ammo type is unloaded as soon as GetAmmoItem finds
                // no matching stack; weapons with an empty ammo type skip this check.
                if (Crossbow.Phase == CrossbowPhase.Loaded
                    && !string.IsNullOrEmpty(w.m_shared.m_ammoType)
                    && m_inventory.GetAmmoItem(w.m_shared.m_ammoType, null) == null) {
                    CrossbowCancel("the bolts ran out, the crossbow is unloaded");
                    return;
                }
            }
            if (!crossbow) return;

            // A new cycle is tried only from Idle outside a pause; while paused, the state machine
            // still receives the time step with attack, blocked and paid all false.
            if (Crossbow.Phase == CrossbowPhase.Idle && !Crossbow.PauseActive)
                CrossbowTryBegin(w, a);
            if (Crossbow.Phase != CrossbowPhase.Loading) {
                if (Crossbow.PauseActive) Crossbow.Tick(dt, false, false, false);
                return;
            }

            // Blocking, an evasion move, or swimming while off the ground count as blocked, passed
            // to Tick separately from payment.
            bool blocked = IsBlocking() || Evasion.Busy || (IsSwimming() && !IsOnGround());
            // Stamina owed this frame is drain per second times dt, e.g. 10 per second at dt 0.02
            // gives 0.2 raw, which is then quoted at the current world rate.
            float drain = Crossbow.DrainPerSecond * dt;
            StaminaQuote quote = default(StaminaQuote);
            bool hasQuote = false;
            if (drain > 0.0f && StaminaQuoteRules.TryRaw(drain, out RawStaminaCost raw)
                && TryStaminaQuote(raw, out quote) && quote.Valid) {
                hasQuote = true;
            }
            // A reload with no drain counts as paid without any quote, so it can progress even at
            // empty stamina.
            bool freeReload = drain <= 0.0f;
            // The stamina that must remain after paying is the larger of 8 and a share of max
            // stamina; that share is the policy fraction capped at 0.5 and raised to
            // GearBlockedRetrySeconds if that is larger. Example: max 100, fraction 0.2 and a
            // smaller floor give a reserve of max(8, 20) = 20.
            float finalReserve = Math.Max(8.0f, GetMaxStamina()
                                 * Math.Max(GearBlockedRetrySeconds, Math.Min(0.5f, CrossbowReserveFraction())));
            bool paid = freeReload || (hasQuote && HaveQuotedStamina(quote, finalReserve));
            // Tick decides progress, completion and cancellation; stamina is spent only after it
            // reports progress, so a frame that does not advance costs nothing.
            CrossbowTickResult r = Crossbow.Tick(dt, InAttack(), blocked, paid);
            // This cancellation path clears the animation and the bound item directly instead of
            // going through CrossbowCancel.
            if (r.Cancelled) {
                CrossbowAnimationOff();
                crossbowItem = null;
                CrossbowNote("reload cancelled: no stamina above the defence reserve for "
                             + 3f.ToString("0") + " s");
                return;
            }
            if (r.Progressed && hasQuote) {
                // A refused spend cancels the cycle; accepted spends add their final value to
                // crossbowFinalSpent, which the completion note reports.
                if (!TrySpendStaminaQuote(quote))
                    { CrossbowCancel("the stamina spend was refused (owner or rate changed)"); return; }
                crossbowFinalSpent += quote.Final.Value;
            }
            // Completion only switches the reload animation off; the Loaded phase itself comes
            // from the state machine.
            if (r.Completed) {
                CrossbowAnimation(false);
                CrossbowNote("reload finished: reloads=" + Crossbow.Reloads
                             + "; took " + Crossbow.Elapsed.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                             + " s; stamina paid " + crossbowFinalSpent
                             .ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            } else if (r.Progressed) {
                CrossbowNote("loading " + Crossbow.Elapsed
                             .ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "/"
                             + Crossbow.Duration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s");
            }
        }

        /// <summary>
        /// Start gate for a reload. It returns silently during an attack, a locked inventory, a
        /// persistence or survival failure, or unready skills. When a task owns the hands or the
        /// mode is Retreat, it goes on only inside the window set by CrossbowReadyToFire.
        /// </summary>
        private void CrossbowTryBegin(ItemDrop.ItemData weapon, Attack action) {
            if (InAttack() || InventoryMutationLocked || PersistenceError || Survival.Failed || !SkillStateReady) return;
            bool taskOwns = TaskOwnsHands || Mode == CompanionMode.Retreat;
            if (!(Time.time < crossbowWantUntil) && taskOwns) return;
            // Ammo is the size of the stack GetAmmoItem returns, at least 1 when a stack exists (a
            // stack of 0 counts as 1), 0 when none is found, and 1 for a weapon with no ammo type.
            int ammo = 0;
            if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) {
                ItemDrop.ItemData a = m_inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null);
                ammo = a == null ? 0 : Math.Max(1, a.m_stack);
            } else {
                ammo = 1;
            }
            bool broken = weapon.m_shared.m_useDurability && weapon.m_durability <= 0.0f;
            float skill = GetSkillFactor(weapon.m_shared.m_skillType);
            float finalCost = CrossbowReloadCost(weapon);
            // MayStart gets the whole reload's final cost plus ammo, durability, blocked state,
            // current and max stamina and the reserve fraction, so it judges the full cycle before
            // it begins.
            CrossbowRefusal refusal = CrossbowRules.MayStart(action.m_requiresReload,
                        action.m_reloadEitrDrain, action.m_reloadTime, ammo, broken,
                        IsBlocking() || Evasion.Busy || (IsSwimming() && !IsOnGround()),
                        Stamina, GetMaxStamina(), CrossbowReserveFraction(), finalCost);
            // Busy returns quietly; any other refusal rewrites the status note at most once every
            // five seconds.
            switch (refusal) {
                case CrossbowRefusal.None:
                    break;
                case CrossbowRefusal.Busy: return;
                default:
                    if (Time.time - crossbowNoteAt > 5.0f) {
                        crossbowLastNote = "not reloading: " + CrossbowRules.RefusalText(refusal);
                        crossbowNoteAt = Time.time;
                    }
                    return;
            }
            // Begin keys the cycle by the item's hash code and may still refuse; only on success
            // is the item bound, and the tick later compares it by reference.
            if (!Crossbow.Begin(weapon.GetHashCode(), action.m_reloadTime, skill, action.m_reloadStaminaDrain)) return;
            crossbowItem = weapon;
            // A null reload animation name is stored as an empty string.
            crossbowAnimation = action.m_reloadAnimation ?? "";
            CrossbowAnimation(true);
            CrossbowNote("reload started: " + weapon.m_shared.m_name + "; "
                         + Crossbow.Duration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                         + " s at skill " + skill.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                         + " (base " + action.m_reloadTime.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                         + " s); stamina " + action.m_reloadStaminaDrain.ToString("0.0",
                         System.Globalization.CultureInfo.InvariantCulture) + "/s; bolts=" + ammo);
        }

        /// <summary>
        /// Returns an empty string when the held weapon needs no reload and no reload or shot has
        /// been counted, so StanceStatusText appends nothing. Otherwise it fills the localized
        /// template with string Replace on {0}, {1} and {2}, not string.Format.
        /// </summary>
        internal string CrossbowStatusText() {
            bool reloadable = GetCurrentWeapon()?.m_shared.m_attack?.m_requiresReload == true;
            if (!reloadable && Crossbow.Reloads == 0 && Crossbow.Shots == 0) return "";
            string phase = Crossbow.Phase == CrossbowPhase.Loaded
                ? CompanionLocalization.Text("crossbow.state.loaded", "заряжен", "loaded")
                : Crossbow.Phase == CrossbowPhase.Loading
                    ? CompanionLocalization.Text("crossbow.state.loading", "заряжаю", "loading")
                    : CompanionLocalization.Text("crossbow.state.idle", "не заряжен", "not loaded");
            return CompanionLocalization.Text(
                "crossbow.status",
                "Арбалет: {0}; перезарядок {1}, выстрелов {2}. Перезарядку выполняет моя собственная функция перезарядки: в игре её нет для не-игрока, я трачу настоящую выносливость и время, а стреляю штатной атакой и только при наличии болтов.",
                "Crossbow: {0}; reloads {1}, shots {2}. The reload is done by my own reload function: the game has none for a non-player, I pay real stamina and time and fire through the stock attack, and only while I hold bolts.")
                .Replace("{0}", phase).Replace("{1}", Crossbow.Reloads.ToString())
                .Replace("{2}", Crossbow.Shots.ToString());
        }

        /// <summary>
        /// Last reload note, including throttled refusal text from CrossbowTryBegin.
        /// </summary>
        internal string CrossbowStatusLine => crossbowLastNote;

        /// <summary>
        /// Summarises the held ranged weapon for kiting: anything without a projectile attack is
        /// NoWeapon, and ammo is counted as in CrossbowTryBegin. canLoad is true for weapons
        /// without reload; otherwise it asks MayStart with blocked forced to false, so momentary
        /// blocking or evasion does not count against loading.
        /// </summary>
        internal ShooterState ReadKiteShooter() {
            ItemDrop.ItemData w = GetCurrentWeapon();
            Attack a = w?.m_shared?.m_attack;
            if (w == null || a == null || a.m_attackType != Attack.AttackType.Projectile)
                return ShooterState.NoWeapon;
            bool broken = w.m_shared.m_useDurability && w.m_durability <= 0.0f;
            int ammo = 1;
            if (!string.IsNullOrEmpty(w.m_shared.m_ammoType)) {
                ItemDrop.ItemData i = m_inventory.GetAmmoItem(w.m_shared.m_ammoType, null);
                ammo = i == null ? 0 : Math.Max(1, i.m_stack);
            }
            bool reloadable = a.m_requiresReload;
            bool loaded = reloadable && IsWeaponLoaded();
            bool loading = reloadable && Crossbow.Phase == CrossbowPhase.Loading;
            bool canLoad = !reloadable
                           || CrossbowRules.MayStart(true, a.m_reloadEitrDrain, a.m_reloadTime, ammo, broken, false,
                                                     Stamina, GetMaxStamina(), CrossbowReserveFraction(),
                                                     CrossbowReloadCost(w))
                              == CrossbowRefusal.None;
            return KiteShooterRules.Evaluate(true, broken, ammo, reloadable, loaded, loading, canLoad);
        }

        // --- Боевая стойка ---

        internal CombatStance Stance => m_nview == null || !m_nview.IsValid()
            ? CombatStance.Balanced
            : CombatStanceRules.FromInt(m_nview.GetZDO().GetInt(StanceKey, 0));

        /// <summary>
        /// Only the owner with local interaction allowed may change stance. The new value goes to
        /// the ZDO, AI execution is reset, and gear is forced to re-evaluate by zeroing gearNextAt
        /// and setting gearLastSituation to -1. Passive also stops combat, then state is saved.
        /// </summary>
        internal bool SetStance(CombatStance stance) {
            if (!CanInteractLocally() || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
            m_nview.GetZDO().Set(StanceKey, (int)stance);
            GetComponent<CompanionAI>()?.ResetExecution();
            gearNextAt = 0f; // пересобрать снаряжение под новую стойку
            gearLastSituation = -1;
            if (stance == CombatStance.Passive) StopCombat();
            SaveState();
            CompanionDiagnostics.Record(this, "stance", "combat stance set to " + stance);
            return true;
        }

        /// <summary>
        /// Any false result from SetStance becomes one fixed rejection message, whatever gate
        /// failed.
        /// </summary>
        internal DialogueExecutionResult ApplyStanceIntent(CombatStance stance) {
            if (!SetStance(stance)) {
                return DialogueExecutionResult.Rejected(
                    CompanionLocalization.Text("stance.rejected",
                        "Боевую стойку не изменил: нужны разрешённый живой командир, расстояние и исправное состояние.",
                        "I did not change my combat stance: I need my commander nearby and a ready state."));
            }
            return DialogueExecutionResult.Accepted(StanceSetText(stance));
        }

        /// <summary>
        /// Localized stance name, built from the CombatStanceRules key and both language fallbacks.
        /// </summary>
        static string StanceText(CombatStance s) => CompanionLocalization.Text(
            CombatStanceRules.Key(s), CombatStanceRules.Russian(s), CombatStanceRules.English(s));

        static string StanceSetText(CombatStance s) => CompanionLocalization.Text(
            "stance.set", "Боевая стойка: {0}.", "Combat stance: {0}.").Replace("{0}", StanceText(s));

        /// <summary>
        /// True only when the left-hand item is a shield.
        /// </summary>
        internal bool HoldsShieldNow =>
            m_leftItem?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        /// <summary>
        /// Joins the stance text, the crossbow status and the AI's combat answer, adding a part
        /// with a single space only when it is non-empty.
        /// </summary>
        internal string StanceStatusText() {
            string s = CompanionLocalization.Text("stance.status", "Боевая стойка сейчас: {0}.",
                "My combat stance now: {0}.").Replace("{0}", StanceText(Stance));
            string b = CrossbowStatusText();
            if (b.Length > 0) s += " " + b;
            string shooter = GetComponent<CompanionAI>()?.CombatWhyAnswer(2) ?? "";
            return shooter.Length > 0 ? s + " " + shooter : s;
        }

        // --- Резисты угрозы ---

        /// <summary>
        /// Множители по `DamageType.Slash, Pierce, Blunt, Fire, Frost, Lightning, Poison, Spirit`;
        /// null, если прочитать модификаторы угрозы не удалось.
        /// </summary>
        internal static float[] ResistanceMultipliersOf(Character threat) {
            // Modifiers are stored under WeaponResistanceRules.DamageTypes by index, paired with
            // t, so both lists must name damage types in the same order. Any exception, including
            // a shorter name list, returns null just like a failed parse.
            try {
                HitData.DamageModifiers m = threat.GetDamageModifiers(null);
                HitData.DamageType[] t = new HitData.DamageType[] {
                    HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Blunt,
                    HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
                    HitData.DamageType.Poison, HitData.DamageType.Spirit
                };
                var raw = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < t.Length; ++i) {
                    raw[WeaponResistanceRules.DamageTypes[i]] = m.GetModifier(t[i]).ToString();
                }
                float[] values;
                return WeaponResistanceRules.TryMultipliers(raw, out values) ? values : null;
            } catch (Exception) {
                return null;
            }
        }

        // --- Своё состояние приседа ---

        public override bool IsCrouching() {
            // Expiry is checked on every read, so a lease ends the first time crouch is queried
            // after its deadline.
            ExpireCrouchLease();
            return mvCrouchOn;
        }

        /// <summary>
        /// mvCrouchOn is the value IsCrouching reports; the animator bool is pushed only by a valid
        /// owner that has a ZSyncAnimation.
        /// </summary>
        protected override void SetCrouch(bool crouch) {
            mvCrouchOn = crouch;
            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_zanim != null)
                m_zanim.SetBool("crouching", crouch);
        }

        /// <summary>
        /// Setting crouch directly clears any lease, so a later lease expiry cannot undo this
        /// explicit choice.
        /// </summary>
        internal void SetCrouchFor(bool crouch) {
            crouchLeaseUntil = -1f;
            SetCrouch(crouch);
        }

        /// <summary>
        /// True only for a crouch still held by a running lease.
        /// </summary>
        internal bool CrouchLeased {
            get {
                ExpireCrouchLease();
                return mvCrouchOn && crouchLeaseUntil >= 0f;
            }
        }

        /// <summary>
        /// Starts or replaces the lease deadline at now plus the clamped seconds (at most 10), and
        /// crouches if standing; ignored while leases are suspended.
        /// </summary>
        internal void CrouchLeasedFor(float seconds) {
            if (CrouchLeaseSuspended) return;
            crouchLeaseUntil = Time.time + Mathf.Clamp(seconds, ArmorHazardMinShare, 10f);
            if (!mvCrouchOn) SetCrouch(true);
        }

        internal bool CrouchLeaseSuspended => Time.time < crouchSuspendUntil;

        /// <summary>
        /// Blocks new leases for the clamped time and stands up from a leased crouch; a crouch set
        /// through SetCrouchFor is left alone.
        /// </summary>
        internal void SuspendCrouchLease(float seconds) {
            crouchSuspendUntil = Time.time + Mathf.Clamp(seconds, ArmorHazardMinShare, 10f);
            if (CrouchLeased) SetCrouchFor(false);
        }

        private void ExpireCrouchLease() {
            // A value of -1 means no lease; an expired lease is reset to -1 and stands the
            // companion up only if still crouched.
            if (crouchLeaseUntil < 0f || Time.time <= crouchLeaseUntil) return;
            crouchLeaseUntil = -1f;
            if (mvCrouchOn) SetCrouch(false);
        }
        // --- Блок и точное парирование ---

        internal int BlockForcedReleases => blockLease.ForcedReleases;
        internal int BlockReports { get; private set; }
        internal int TimedBlockReports { get; private set; }
        internal bool LastBlockTimed { get; private set; }
        internal float LastBlockPrevented { get; private set; }

        /// <summary>
        /// Time the current block lease has been held, measured at Time.time.
        /// </summary>
        internal float BlockHeldSeconds => blockLease.HeldFor(Time.time);

        /// <summary>
        /// Reads the timed block bonus from the left-hand item, else the current weapon; false when
        /// there is no item or the bonus is not finite, though the value is still written to the
        /// out parameter.
        /// </summary>
        internal bool TryReadParryStats(out float timedBlockBonus) {
            timedBlockBonus = 0f;
            ItemDrop.ItemData w = m_leftItem ?? GetCurrentWeapon();
            if (w == null || w.m_shared == null) return false;
            timedBlockBonus = w.m_shared.m_timedBlockBonus;
            return SurvivalRules.Finite(timedBlockBonus);
        }

        /// <summary>
        /// Reads the base block timer by reflection through NativeBlockTimer. It counts as a timed
        /// parry only when the item's bonus exceeds 1 and the timer is set (not -1) and under 0.25
        /// s; a non-float value reads as -1.
        /// </summary>
        private bool NativeTimedBlockNow() {
            ItemDrop.ItemData w = m_leftItem ?? GetCurrentWeapon();
            if (w == null || w.m_shared == null || w.m_shared.m_timedBlockBonus <= 1f || NativeBlockTimer == null) return false;
            float timer = NativeBlockTimer.GetValue(this) is float f ? f : -1f;
            return timer != -1f && timer < 0.25f;
        }

        /// <summary>
        /// The first argument is true only for a primary horizontal or vertical attack with more
        /// than one chain level; the others check that it came from the held weapon and allows a
        /// chain, then add attack state and time since the last attack.
        /// </summary>
        internal bool NativeCombatChainReady {
            get {
                ItemDrop.ItemData weapon = GetCurrentWeapon();
                Attack attack = m_currentAttack;
                return CombatReactionRules.CanContinueNativeChain(
                    attack != null
                    && (attack.m_attackType == Attack.AttackType.Horizontal || attack.m_attackType == Attack.AttackType.Vertical)
                    && !m_currentAttackIsSecondary
                    && attack.m_attackChainLevels > 1,
                    weapon != null && attack?.GetWeapon() == weapon,
                    attack?.CanStartChainAttack() == true,
                    InAttack(),
                    GetTimeSinceLastAttack());
            }
        }

        /// <summary>
        /// The Humanoid override reports a queued chain only when one was requested, no evasion is
        /// running and the native chain can continue.
        /// </summary>
        protected override bool HaveQueuedChain() =>
            combatChainRequest && !Evasion.Busy && NativeCombatChainReady;

        internal bool StateReady { get; private set; }

        internal bool SkillStateReady => SkillProgress != null && SkillProgress.ReadyForControl;

        /// <summary>
        /// Pricing needs a valid world stamina rate and finite, non-negative stamina.
        /// </summary>
        internal bool StaminaPricingReady => StaminaQuoteRules.Rate(Game.m_staminaRate)
                                    && StaminaQuoteRules.Finite(Stamina) && Stamina >= 0f;

        /// <summary>
        /// Inventory changes are locked while skills, stamina pricing or swim resources are not
        /// ready, or while any listed companion component reports retained death or an inventory
        /// hold; a component that is absent does not lock.
        /// </summary>
        public bool InventoryMutationLocked =>
            !SkillStateReady
            || !StaminaPricingReady
            || SwimPhysiology?.ReadyForAutonomousResources != true
            || GetComponent<CompanionEconomy>()?.RequiresRetainedDeath == true
            || GetComponent<CompanionBuilding>()?.RequiresRetainedDeath == true
            || GetComponent<CompanionForaging>()?.InventoryHoldRequired == true
            || GetComponent<CompanionSmelter>()?.RequiresRetainedDeath == true
            || GetComponent<CompanionStationBuilder>()?.RequiresRetainedDeath == true
            || GetComponent<CompanionBaseKeeper>()?.RequiresRetainedDeath == true
            || GetComponent<CompanionCooking>()?.RequiresRetainedDeath == true
            || GetComponent<CompanionBrewing>()?.InventoryHoldRequired == true
            || GetComponent<CompanionTrade>()?.RequiresRetainedDeath == true;

        /// <summary>
        /// Each read goes to the ZDO; defaults are mode 0, commander 0, attack first false and no
        /// chase true.
        /// </summary>
        public CompanionMode Mode => (CompanionMode)m_nview.GetZDO().GetInt("lc_mode", 0);
        public long Commander => m_nview.GetZDO().GetLong(CommanderKey, 0);
        public bool AttackFirst => m_nview.GetZDO().GetBool("lc_attack_first", false);
        public bool NoChase => m_nview.GetZDO().GetBool("lc_no_chase", true);

        /// <summary>
        /// Follow flags count only when the activity schema is 1; with any other schema they read
        /// false, whatever is stored.
        /// </summary>
        internal bool FollowPickup => m_nview.IsValid() && m_nview.GetZDO().GetInt("lc_follow_activity_schema", 0) == 1
                                      && m_nview.GetZDO().GetBool("lc_follow_pickup", false);
        internal bool FollowForage => m_nview.IsValid() && m_nview.GetZDO().GetInt("lc_follow_activity_schema", 0) == 1
                                      && m_nview.GetZDO().GetBool("lc_follow_forage", false);

        /// <summary>
        /// Helper objects are created before the validity check so they exist even on an invalid
        /// view. RPCs and the inventory hook are registered only for a valid view, and the hook
        /// marks state dirty only for the owner outside loading.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            Survival = new CompanionSurvival(this);
            BedSleep = new CompanionBedSleep(this);
            Seat = new CompanionSeat(this);
            Sit = new CompanionSit(this);
            Survival.PostureStatus = () => Sit.StatusLine;
            Evasion = new CompanionEvasion(this);
            SkillProgress = new CompanionSkills(this);
            SwimPhysiology = new CompanionSwimPhysiology(this);
            if (!m_nview.IsValid()) return;
            m_nview.Register<int, long>("LC_Command", RpcCommand);
            m_nview.Register<int, long>("LC_RemoteCommand", RpcRemoteCommand);
            RegisterRemoteTalk();
            m_inventory.m_onChanged += () => { if (!loading && m_nview.IsOwner()) dirty = true; };
        }

        /// <summary>
        /// Left empty so the base Humanoid start logic does not run.
        /// </summary>
        protected override void Start() {
            // base.Start() намеренно не вызываем.
        }

        /// <summary>
        /// Owner-only first setup. A survival load failure sets PersistenceError and returns before
        /// anything else is written, leaving StateReady false, which keeps CrossbowTick idle. A
        /// skill load failure only sets the status and setup goes on. lc_id is generated only when
        /// the stored one is missing or invalid, and defaults are written before StateReady and the
        /// save.
        /// </summary>
        internal void Initialize(long commander) {
            if (!m_nview.IsOwner()) return;
            if (!Survival.Load(m_nview.GetZDO())) {
                PersistenceError = true;
                Status = PluginText.T("body.nutrition_initialization_failed_the_original");
                return;
            }
            m_nview.GetZDO().Set(CommanderKey, commander);
            if (!DeathIncident.ValidId(m_nview.GetZDO().GetString("lc_id", "")))
                m_nview.GetZDO().Set("lc_id", Guid.NewGuid().ToString("N"));
            if (!SkillProgress.Load())
                Status = PluginText.F("body.skills_were_not_loaded_actions_held", new object[]{SkillProgress.LastReason});
            m_nview.GetZDO().Set("lc_schema", 1);
            m_nview.GetZDO().Set("lc_anchor", transform.position);
            m_nview.GetZDO().Set("lc_attack_first", false);
            m_nview.GetZDO().Set("lc_no_chase", true);
            m_nview.GetZDO().Set("lc_vitals_basis_v1", 1);
            StateReady = true;
            SaveState();
        }

        /// <summary>
        /// These fall back to base stamina, no skills or factor 0 while helpers are not yet
        /// created.
        /// </summary>
        public override float GetMaxStamina() => Survival?.MaxStamina ?? CompanionSurvival.BaseStamina;
        public override Skills GetSkills() => SkillProgress?.Proxy;
        public override float GetSkillFactor(Skills.SkillType skill)
            => SkillProgress?.GetFactor(skill) ?? 0f;
        public override float GetRandomSkillFactor(Skills.SkillType skill)
            => SkillProgress?.GetRandomFactor(skill) ?? 0f;
        public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
            => SkillProgress?.RaiseCharacter(skill, value,
                Core.SkillProgression.SkillGainSource.CharacterNative);
        // Дефицит меряют от ТЕКУЩЕГО максимума: пересчётом, а не от запечённого числа.
        public override float GetStaminaPercentage() => Stamina / GetMaxStamina();
        /// <summary>
        /// The amount is quoted at the world rate and checked with no reserve; an invalid amount or
        /// a failed quote returns false.
        /// </summary>
        public override bool HaveStamina(float amount = 0f) {
            RawStaminaCost raw;
            StaminaQuote q;
            return StaminaQuoteRules.TryRaw(amount, out raw)
                   && TryStaminaQuote(raw, out q)
                   && StaminaQuoteRules.HasReserve(Stamina, q.Final, 0f);
        }
        internal bool TryStaminaQuote(RawStaminaCost raw, out StaminaQuote quote) =>
            StaminaQuoteRules.TryQuote(raw, Game.m_staminaRate, out quote);
        /// <summary>
        /// Rejects a quote made under a different world stamina rate from the current one.
        /// </summary>
        internal bool HaveQuotedStamina(StaminaQuote quote, float finalReserve = 0.0f) =>
            quote.Valid && StaminaQuoteRules.SameRate(quote.WorldRate, Game.m_staminaRate)
            && StaminaQuoteRules.HasReserve(Stamina, quote.Final, finalReserve);
        /// <summary>
        /// The item must be the right-hand item by reference and also found in the inventory by
        /// reference.
        /// </summary>
        internal bool HoldsOwnRightHandItem(ItemDrop.ItemData item) => item != null
            && ReferenceEquals(GetRightItem(), item)
            && System.Linq.Enumerable.Any(m_inventory.GetAllItems(), owned => ReferenceEquals(owned, item));
        /// <summary>
        /// Always false, so every eitr check fails for the companion.
        /// </summary>
        public override bool HaveEitr(float amount = 0f) => false;

        /// <summary>
        /// Starts at 300 and lets status effects adjust it, goes back to 300 if that throws, then
        /// applies the world carry rate and the policy multiplier.
        /// </summary>
        public float MaxCarryWeight() {
            float baseWeight = 300f;
            try {
                m_seman?.ModifyMaxCarryWeight(baseWeight, ref baseWeight);
            } catch (Exception) { baseWeight = 300f; }
            return CarryLimitRules.Multiply(
                CarryLimitRules.Resolve(baseWeight, Game.m_carryWeightRate),
                CarryLimitPolicy.Multiplier);
        }

        public override bool IsEncumbered() => m_inventory.GetTotalWeight() > MaxCarryWeight();
        /// <summary>
        /// An encumbered companion can still move while HaveStamina with a zero amount succeeds.
        /// </summary>
        public override bool CanMove() {
            return base.CanMove() && (!IsEncumbered() || HaveStamina());
        }

        public override bool InDodge() => Evasion?.InDodge == true;
        public override bool IsDodgeInvincible() => Evasion?.IsDodgeInvincible == true;

        /// <summary>
        /// Sums one SharedData field over the eight equipped slots, with an empty slot adding 0;
        /// e.g. chest -0.05 plus shield -0.1 gives -0.15.
        /// </summary>
        private float EquipmentModifier(Func<ItemDrop.ItemData.SharedData, float> read) {
            float value = ItemModifier(m_rightItem, read)
                          + ItemModifier(m_leftItem, read)
                          + ItemModifier(m_chestItem, read)
                          + ItemModifier(m_legItem, read)
                          + ItemModifier(m_helmetItem, read)
                          + ItemModifier(m_shoulderItem, read)
                          + ItemModifier(m_utilityItem, read)
                          + ItemModifier(m_trinketItem, read);
            return value;
        }

        private static float ItemModifier(
            ItemDrop.ItemData item,
            Func<ItemDrop.ItemData.SharedData, float> read) {
            return item?.m_shared == null ? 0.0f : read(item.m_shared);
        }

        /// <summary>
        /// Each equipment override picks a single SharedData field for EquipmentModifier to sum.
        /// </summary>
        public override float GetEquipmentMovementModifier() =>
            EquipmentModifier(data => data.m_movementModifier);
        public override float GetEquipmentRunStaminaModifier() =>
            EquipmentModifier(data => data.m_runStaminaModifier);
        public override float GetEquipmentDodgeStaminaModifier() =>
            EquipmentModifier(data => data.m_dodgeStaminaModifier);
        public override float GetEquipmentSwimStaminaModifier() =>
            EquipmentModifier(data => data.m_swimStaminaModifier);
        public override float GetEquipmentAttackStaminaModifier() =>
            EquipmentModifier(data => data.m_attackStaminaModifier);
        public override float GetEquipmentHomeItemModifier() =>
            EquipmentModifier(data => data.m_homeItemsStaminaModifier);
    }
}
