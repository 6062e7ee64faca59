/*
 * Drives the companion's fighting and direct interaction: raising and holding a block, choosing,
 * paying for and starting a melee swing or bow draw, checking each release, wearing armour, and
 * taking items or commands from the local player. Each frame the caller runs TryCombatAttack,
 * which stops at the first failing check with a localized reason plus a ShotNote. A bow draw
 * spends stamina a tick at a time and returns false until 85% drawn. StartAttack stores the
 * target, owner and command generation; OnAttackTrigger cancels the swing if these changed.
 * StopCombat and StopCombatDraw reset the shared draw, block and target state.
 */
using System;
using System.Linq;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        /// <summary>
        /// Returns the base IsBlocking() result, not the raw flag. A block only holds with a usable
        /// weapon (left hand first, then current), unbroken, with positive base block power, and
        /// only while the lease grants a raise. Any failed gate drops the block and releases the
        /// lease at once.
        /// </summary>
        internal bool SetDefending(bool defend, float longHoldSeconds = 0f)
        {
            // Lowering the guard also clears any pending raise window, so an earlier timed raise
            // cannot reopen it.
            if (!defend) blockRaiseAt = blockRaiseUntil = -1f;
            // A missing skill dictionary fails the read lazily -> hold.
            if (!SkillStateReady)
            {
                m_blocking = false;
                blockLease.Release(UnityEngine.Time.time);
                return false;
            }
            // Reading the Blocking factor is what lets a missing skill state show up, so the
            // second SkillStateReady check below reflects this read.
            if (defend) GetSkillFactor(Skills.SkillType.Blocking);
            if (!SkillStateReady)
            {
                m_blocking = false;
                blockLease.Release(UnityEngine.Time.time);
                return false;
            }
            var weapon = m_leftItem ?? GetCurrentWeapon();
            bool willHold = defend && !InventoryMutationLocked && weapon != null
                && (!weapon.m_shared.m_useDurability || weapon.m_durability > 0f)
                && weapon.GetBlockPower(0f) > 0f;
            // Only a real hold asks for a long block; the request is what later lets
            // EnforceBlockLease renew the lease instead of letting it run out.
            if (willHold && longHoldSeconds > 0f) longBlock.Request(UnityEngine.Time.time,
                longHoldSeconds);
            m_blocking = willHold && blockLease.TryRaise(UnityEngine.Time.time);
            if (!willHold) blockLease.Release(UnityEngine.Time.time);
            // A raised block and a bow draw are never kept together; the draw animation and draw
            // time are dropped.
            if (m_blocking) StopCombatDraw();
            return IsBlocking();
        }
        /// <summary>
        /// Outputs stay 0 whenever it returns false. Drain scales the base drain by 1 + equipment
        /// modifier, floored at 0: a modifier of -0.25 gives 0.75 × base, -1.5 gives 0. Non-finite
        /// or non-positive power, or negative drain, is rejected.
        /// </summary>
        internal bool TryReadBlockStats(out float blockPower,
            out float staminaDrain)
        {
            blockPower = staminaDrain = 0f;
            var weapon = m_leftItem ?? GetCurrentWeapon();
            if (!SkillStateReady || weapon == null
                || weapon.m_shared.m_useDurability && weapon.m_durability <= 0f)
            {
                return false;
            }
            float power = weapon.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
            float drain = m_blockStaminaDrain
                * Math.Max(0f, 1f + GetEquipmentBlockStaminaModifier());
            if (!SurvivalRules.Finite(power) || power <= 0f
                || !SurvivalRules.Finite(drain) || drain < 0f) return false;
            blockPower = power;
            staminaDrain = drain;
            return true;
        }
        /// <summary>
        /// Run while the body acts, this keeps a block from lasting past its lease. When not
        /// blocking it notes the key is up and frees the lease. While a long block is allowed and
        /// the lease has been held 1.3 s or more, it is released and raised again to restart the
        /// timer. If Maintain refuses, the block is forced down and a diagnostic is logged.
        /// </summary>
        private void EnforceBlockLease()
        {
            if (!m_blocking)
            {
                longBlock.ObserveDown();
                if (blockLease.Held) blockLease.Release(UnityEngine.Time.time);
                return;
            }
            if (blockLease.Held && longBlock.Allows(UnityEngine.Time.time)
                    && blockLease.HeldFor(UnityEngine.Time.time) >= 1.3f)
            {
                blockLease.Release(UnityEngine.Time.time);
                blockLease.TryRaise(UnityEngine.Time.time);
            }
            if (blockLease.Held && blockLease.Maintain(UnityEngine.Time.time))
            {
                return;
            }
            m_blocking = false;
            blockLease.Release(UnityEngine.Time.time);
            CompanionDiagnostics.Record(this, "block-released",
                "bounded block lease ended: maximum " + 1.5f
                + " s continuous hold; forced=" + blockLease.ForcedReleases);
        }
        /// <summary>
        /// The three LastShot values are written only in OnAttackTrigger, and only when a target is
        /// set.
        /// </summary>
        public float LastShotDistance { get; private set; }
        public float LastShotPreySpeed { get; private set; }
        public float LastShotDraw { get; private set; }
        /// <summary>
        /// True only when a swing would have gone ahead with no ally in the arc; see the second
        /// Choose call in TryCombatAttack.
        /// </summary>
        internal bool SwingBlockedByFriend { get; private set; }
        internal RuntimePolicyRules.AttackStaminaVerdict LastSwingStamina { get; private set; }
        /// <summary>
        /// True while a hunt-permitted target is under attack with a bow-draw weapon.
        /// </summary>
        internal bool HuntAimsByLook
        {
            get
            {
                return attackTarget != null && InAttack() && HuntPermits.Allows(this, attackTarget)
                    && (GetCurrentWeapon()?.m_shared.m_attack.m_bowDraw ?? false);
            }
        }
        /// <summary>
        /// The animator bool is cleared only by the valid owner, but draw time and drawWeapon are
        /// always reset, so a later draw always starts from zero.
        /// </summary>
        internal void StopCombatDraw()
        {
            if (drawWeapon != null && !string.IsNullOrEmpty(
                drawWeapon.m_shared.m_attack.m_drawAnimationState)
                && m_nview.IsValid() && m_nview.IsOwner())
            {
                m_zanim.SetBool(drawWeapon.m_shared.m_attack.m_drawAnimationState, false);
            }
            m_attackDrawTime = 0f;
            drawWeapon = null;
        }
        /// <summary>
        /// Full reset: draw, block, raise window, running attack, target and harvest swing. The
        /// attack is kept in a local so it can be aborted and stopped before the field is cleared.
        /// </summary>
        internal void StopCombat()
        {
            StopCombatDraw();
            m_blocking = false;
            blockLease.Release(UnityEngine.Time.time);
            blockRaiseAt = blockRaiseUntil = -1f;
            if (m_currentAttack != null)
            {
                var completed = m_currentAttack;
                completed.Abort();
                completed.Stop();
                m_currentAttack = null;
            }
            attackTarget = null;
            ClearHarvestAttack();
        }
        /// <summary>
        /// Returns true only when a stock attack started this call; reason always holds the
        /// localized text for the outcome. Check order: body state, enemy, weapon support,
        /// durability, ammo, price quote, skill state, swing choice, native chain, bow draw,
        /// crossbow reload, start. Most refusals also end any draw; the chain, gear swap and
        /// draw-affordability refusals keep it.
        /// </summary>
        internal bool TryCombatAttack(Character target, float dt,
            out string reason, bool beingHit = false, bool friendOnPrimary = false,
            bool friendOnOverhead = false, bool keepDodge = false)
        {
            ClearHarvestAttack();
            SwingBlockedByFriend = false;
            LastSwingStamina = RuntimePolicyRules.AttackStaminaVerdict.Hold;
            reason = PluginText.T("body.defending_with_the_stock_game_attack");
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            Attack attack = weapon?.m_shared.m_attack;
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !StateReady || InventoryMutationLocked
                || Evasion.Busy || IsDead() || PersistenceError || Survival.Failed
                || target == null || target.IsDead())
            {
                reason = PluginText.T("body.the_attack_is_forbidden_by_the_state_of_the");
                ShotNote = "the body may not attack now (state, dodge or journal lock)";
                StopCombatDraw();
                return false;
            }
            if (!BaseAI.IsEnemy(this, target))
            {
                reason = PluginText.T("body.striking_an_ally_is_forbidden");
                ShotNote = "not an enemy: no swing";
                StopCombatDraw();
                return false;
            }

            // && binds tighter than ||, so a reload weapon is refused only when CrossbowRules does
            // not support its reload; any eitr, health or self-kill cost is always refused.
            if (attack == null || attack.m_requiresReload
                && !CrossbowRules.Supports(attack.m_requiresReload,
                    attack.m_reloadEitrDrain, attack.m_reloadTime)
                || attack.m_attackEitr > 0f || attack.m_attackHealth > 0f
                || attack.m_attackHealthPercentage > 0f || attack.m_attackKillsSelf)
            {
                reason = PluginText.T(
                    "body.this_weapon_needs_an_unsupported_reload_eitr_or");
                ShotNote = "the weapon needs a reload, eitr or health (unsupported)";
                StopCombatDraw();
                return false;
            }
            if (weapon.m_shared.m_useDurability && weapon.m_durability <= 0f)
            {
                reason = PluginText.T("body.the_weapon_is_broken");
                ShotNote = "the weapon is broken";
                StopCombatDraw();
                return false;
            }
            if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType)
                && m_inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null) == null)
            {
                reason = PluginText.T("body.no_suitable_ammunition");
                ShotNote = "no ammunition";
                StopCombatDraw();
                return false;
            }
            // The primary attack's stock price must resolve to a quote; it also feeds the bow
            // draw's reserve check.
            if (!NativeStaminaPricing.TryAttackRaw(this, attack, weapon, out var attackRaw)
                || !TryStaminaQuote(attackRaw, out var attackQuote))
            {
                reason = PluginText.T(
                    "body.the_native_raw_final_attack_price_is_not");
                ShotNote = "the attack price is not confirmed";
                StopCombatDraw();
                return false;
            }

            // Fraction of max stamina held back; 0.2 when the companion has no dialogue component.
            float reserve = GetComponent<CompanionDialogue>()?.PlanningPolicy.CombatStaminaReserveFraction ?? 0.2f;
            if (!SkillStateReady)
            {
                reason = PluginText.T("body.keeping_stamina_for_defense_and_retreat_skills");
                ShotNote = "keeping the stamina reserve";
                StopCombatDraw();
                return false;
            }
            var harvest = HarvestSecondary(weapon);
            bool harvestFanReached = harvest != null && FanReaches(harvest, target);
            // The primary arc counts as reaching whenever the overhead does not, so a target out
            // of both arcs is still judged on the primary swing.
            bool primaryFanReached = FanReaches(attack, target) || !harvestFanReached;
            var primaryVerdict = SwingPaid(attack, weapon, reserve, beingHit,
                keepDodge);
            // The overhead is priced only when its arc reaches; otherwise its verdict is Hold.
            var harvestVerdict = harvestFanReached
                ? SwingPaid(harvest, weapon, reserve, beingHit, keepDodge)
                : RuntimePolicyRules.AttackStaminaVerdict.Hold;

            var kind = CombatSwingChoiceRules.Choose(true, primaryFanReached,
                primaryVerdict == RuntimePolicyRules.AttackStaminaVerdict.Swing,
                friendOnPrimary, harvest != null, harvestFanReached,
                harvestVerdict == RuntimePolicyRules.AttackStaminaVerdict.Swing,
                friendOnOverhead);
            // No swing is possible. The reported stamina verdict comes from the arc that reached,
            // preferring the primary.
            if (kind == CombatSwingKind.None)
            {
                LastSwingStamina = primaryFanReached ? primaryVerdict : harvestVerdict;
                // Rerunning the choice with both ally flags cleared shows whether an ally was the
                // only obstacle; if that gives a swing, the ally is reported instead of stamina.
                SwingBlockedByFriend = CombatSwingChoiceRules.Choose(true,
                    primaryFanReached,
                    primaryVerdict == RuntimePolicyRules.AttackStaminaVerdict.Swing,
                    false, harvest != null, harvestFanReached,
                    harvestVerdict == RuntimePolicyRules.AttackStaminaVerdict.Swing,
                    false) != CombatSwingKind.None;
                if (SwingBlockedByFriend)
                {
                    reason = PluginText.T(
                        "body.an_ally_stands_in_the_strike_zone_the_strike_is");
                    ShotNote = "an ally stands in the swing arc";
                }
                else if (LastSwingStamina == RuntimePolicyRules.AttackStaminaVerdict.Retreat)
                {
                    // The roll-reserve wording is used only when the caller asked to keep a dodge
                    // and SwingPaid changed the verdict for it.
                    bool keptRoll = keepDodge && LastSwingKeptRoll;
                    reason = keptRoll
                        ? PluginText.T(
                            "body.saving_strength_for_a_roll_the_enemy_s_blow_is")
                        : PluginText.T(
                            "body.i_cannot_pay_for_a_strike_and_i_am_being_hit");
                    ShotNote = keptRoll
                        ? "keeping the stamina of one roll against a dangerous opponent"
                        : "no stamina for a swing while being hit";
                }
                else
                {
                    reason = PluginText.T(
                        "body.keeping_stamina_for_defense_and_retreat_skills");
                    ShotNote = "keeping the stamina reserve";
                }
                StopCombatDraw();
                return false;
            }
            bool chosenOverhead = kind == CombatSwingKind.Overhead;
            // From here the chosen swing's data (draw, reload, start) comes from the overhead
            // attack; the caller is told through chosenOverhead.
            if (chosenOverhead) attack = harvest;

            // A new swing while one runs is allowed only when a native combo can chain; this
            // refusal leaves any draw as it is.
            if (InAttack() && !NativeCombatChainReady)
            {
                reason = PluginText.T(
                    "body.a_strike_is_still_in_progress_the_next_one_is");
                ShotNote = "a native attack is still running";
                return false;
            }

            if (attack.m_bowDraw)
            {
                float drawStam = attack.m_drawStaminaDrain;
                float drawEitr = attack.m_drawEitrDrain;
                float skill = GetSkillFactor(weapon.m_shared.m_skillType);
                // The skill factor must lie in 0..1 and dt in (0, 1]; any eitr draw cost is
                // refused.
                if (!SurvivalRules.Finite(drawStam) || !SurvivalRules.Finite(drawEitr)
                    || !SurvivalRules.Finite(skill) || skill < 0f || skill > 1f
                    || drawEitr > 0f || !SurvivalRules.Finite(dt) || dt <= 0f || dt > 1f)
                {
                    reason = PluginText.T(
                        "body.the_draw_needs_unsupported_eitr_or_has_an");
                    ShotNote = "the draw price is invalid";
                    StopCombatDraw();
                    return false;
                }
                // Switching weapons mid-draw discards the old draw, so drawWeapon == null then
                // starts a fresh one.
                if (drawWeapon != weapon) StopCombatDraw();
                if (drawWeapon == null)
                {
                    if (GearSwapPending)
                    {
                        reason = PluginText.T(
                            "body.changing_weapon_the_bow_draw_is_dropped");
                        ShotNote = "a weapon swap is under way";
                        return false;
                    }
                    if (!SkillStateReady)
                    {
                        reason = PluginText.T("body.skills_are_not_ready_for_the_draw");
                        ShotNote = "skills are not ready for the draw";
                        StopCombatDraw();
                        return false;
                    }
                    // Skill cuts up to a third of the draw drain: drawStam 10 at skill 0.5 gives
                    // 10 − 1.65 = 8.35, then the equipment modifier scales it.
                    float drawCost = drawStam > 0f ? drawStam - drawStam * 0.33f * skill : 0f;
                    drawCost += drawCost * GetEquipmentAttackStaminaModifier();
                    // The shortest draw shrinks from the full minimum to a fifth of it with skill:
                    // minimum 2 s at skill 0.5 gives 1.2 s.
                    float minDuration = Mathf.Lerp(attack.m_drawDurationMin,
                        attack.m_drawDurationMin * 0.2f, skill);
                    // A draw starts only if stamina can pay for the draw over its shortest
                    // duration plus the shot while keeping the reserve.
                    if (!HuntShotRules.DrawAffordable(Stamina, GetMaxStamina(),
                        reserve, attackQuote.Final.Value, drawCost, minDuration))
                    {
                        reason = PluginText.T(
                            "body.not_enough_stamina_for_the_draw_and_a_safe_shot");
                        ShotNote = "not enough stamina to finish a draw";
                        return false;
                    }
                    if (!attack.StartDraw(this, weapon))
                    {
                        reason = PluginText.T("body.the_bow_draw_is_unavailable");
                        ShotNote = "the bow draw could not start";
                        return false;
                    }
                    drawWeapon = weapon;
                    weapon.m_shared.m_holdStartEffect.Create(transform.position,
                        Quaternion.identity, transform);
                }
                // Each tick is priced like the draw start, halved once fully drawn, then run
                // through equipment and status-effect modifiers, and scaled by dt.
                float perTick = drawStam > 0f
                    ? drawStam - drawStam * 0.33f * skill : 0f;
                if (GetAttackDrawPercentage() >= 1f) perTick *= 0.5f;
                perTick += perTick * GetEquipmentAttackStaminaModifier();
                m_seman.ModifyAttackStaminaUsage(perTick, ref perTick, true);
                float tickCost = perTick * dt;
                // The tick is quoted on its own and also combined with the shot's price, so
                // drawing never spends stamina the release would then lack.
                if (!SkillStateReady || !SurvivalRules.Finite(perTick) || perTick < 0f
                    || !SurvivalRules.Finite(tickCost) || tickCost < 0f
                    || !StaminaQuoteRules.TryRaw(tickCost, out var drawRaw)
                    || !TryStaminaQuote(drawRaw, out var drawTickQuote)
                    || !StaminaQuoteRules.TryCombine(attackQuote.Final,
                        drawTickQuote.Final, out var combinedDraw)
                    || !RuntimePolicyRules.HasAttackReserve(Stamina, combinedDraw,
                        GetMaxStamina(), reserve))
                {
                    reason = PluginText.T(
                        "body.not_enough_stamina_for_the_draw_and_a_safe_shot");
                    ShotNote = "not enough stamina to draw";
                    StopCombatDraw();
                    return false;
                }
                if (!TrySpendStaminaQuote(drawTickQuote))
                {
                    reason = PluginText.T(
                        "body.the_owner_or_the_shared_rate_changed_before_the");
                    ShotNote = "the stamina spend was refused";
                    StopCombatDraw();
                    return false;
                }
                // Draw time only advances after the tick's stamina was actually spent.
                m_attackDrawTime += dt;
                if (!string.IsNullOrEmpty(attack.m_drawAnimationState))
                {
                    m_zanim.SetBool(attack.m_drawAnimationState, true);
                    m_zanim.SetFloat("drawpercent", GetAttackDrawPercentage());
                }
                // Below 85% the method reports progress and returns false; the caller keeps
                // calling each frame to finish the draw.
                if (GetAttackDrawPercentage() < 0.85f)
                {
                    reason = PluginText.T("body.drawing_the_bow_spending_my_own_stamina");
                    ShotNote = "drawing the bow";
                    return false;
                }
                // Kept so OnAttackTrigger can report the draw level of the shot.
                shotDraw = GetAttackDrawPercentage();
            }

            if (attack.m_requiresReload
                && !CrossbowReadyToFire(weapon, attack, out string crossbowReason))
            {
                reason = crossbowReason;
                return false;
            }

            bool started;
            // The chain request is set only for the StartAttack call and cleared in finally, so it
            // does not outlast this call if StartAttack throws.
            combatChainRequest = NativeCombatChainReady;
            try
            {
                started = StartAttack(target, chosenOverhead);
            }
            finally
            {
                combatChainRequest = false;
            }
            if (started)
            {
                // A started attack takes over from the draw, so the draw state is reset.
                StopCombatDraw();
                ShotNote = "attack started";
            }
            else
            {
                reason = PluginText.T(
                    "body.the_stock_attack_has_not_started_yet_animation");
                ShotNote = "the stock attack did not start";
            }
            return started;
        }
        /// <summary>
        /// Horizontal distance is floored at 0.05 so pitch stays defined when the target is on top
        /// of the body. Pitch runs from the swing height to the target centre: 1 m above at 3 m is
        /// about 18.4°. Reach is tested at the near edge (3 − radius 0.5 = 2.5 m), against the
        /// target's span from its feet to centre plus radius.
        /// </summary>
        internal bool FanReaches(Attack attack, Character target)
        {
            Vector3 targetCentre = target.GetCenterPoint();
            Vector3 toTarget = targetCentre - transform.position;
            toTarget.y = 0f;
            float radius = Mathf.Max(0f, target.GetRadius());
            float distance = Mathf.Max(0.05f, toTarget.magnitude);
            float attackerY = transform.position.y + attack.m_attackHeight;
            float pitch = Mathf.Atan2(targetCentre.y - attackerY, distance) * Mathf.Rad2Deg;
            var fan = FanOf(attack);
            return HarvestSwingChoiceRules.FanTouches(fan, pitch,
                Mathf.Max(0.05f, distance - radius), attackerY,
                target.transform.position.y, targetCentre.y + radius);
        }
        /// <summary>
        /// The overhead is the current weapon's harvest secondary; null when it has none.
        /// </summary>
        internal Attack OverheadAttack() => HarvestSecondary(GetCurrentWeapon());
        internal bool OverheadReaches(Character target)
        {
            var overhead = OverheadAttack();
            return overhead != null && FanReaches(overhead, target);
        }
        /// <summary>
        /// Hold when skills are not ready or the price cannot be quoted. Being hit during a
        /// melee-shaped swing counts as an emergency. DodgeReserveRules may then change the verdict
        /// to save one native dodge; LastSwingKeptRoll records whether it did.
        /// </summary>
        private RuntimePolicyRules.AttackStaminaVerdict SwingPaid(
            Attack attack, ItemDrop.ItemData weapon, float reserve, bool beingHit,
            bool keepDodge = false)
        {
            if (!SkillStateReady || !NativeStaminaPricing.TryAttackRaw(
                    this, attack, weapon, out var raw)
                || !TryStaminaQuote(raw, out var quote) || !quote.Valid)
            {
                return RuntimePolicyRules.AttackStaminaVerdict.Hold;
            }
            bool dodgeMeleeEmergency = beingHit && NativeMeleeShape(attack);
            var verdict = RuntimePolicyRules.AttackStamina(Stamina, quote.Final.Value,
                GetMaxStamina(), reserve, dodgeMeleeEmergency);
            var adjusted = DodgeReserveRules.Apply(verdict, Stamina,
                quote.Final.Value, dodgeMeleeEmergency, keepDodge,
                CompanionEvasion.NativeDodgeStaminaUsage);
            LastSwingKeptRoll = adjusted != verdict;
            return adjusted;
        }
        /// <summary>
        /// Refuses in retreat mode or any unready, locked or failed state. On success it stores the
        /// target with the ZDO owner and last command stamp, which OnAttackTrigger compares to drop
        /// a swing begun under an older command or another owner.
        /// </summary>
        public override bool StartAttack(Character target, bool secondaryAttack)
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !StateReady
                || !SkillStateReady || InventoryMutationLocked || PersistenceError
                || Survival.Failed || IsDead() || Mode == CompanionMode.Retreat)
            {
                return false;
            }
            // Fail the native skill read lazily before deciding and before the
            // swing records the resulting skill; never write inside the read.
            var weapon = GetCurrentWeapon();
            if (weapon != null) GetSkillFactor(weapon.m_shared.m_skillType);
            if (!SkillStateReady) return false;
            // The corridor rule can veto a swing after all body checks pass, before the stock
            // attack begins.
            if (!DungeonCorridorCombat.Allow(this, target, secondaryAttack)) return false;
            bool started = base.StartAttack(target, secondaryAttack);
            if (started)
            {
                attackTarget = target;
                attackGeneration = m_nview.GetZDO().GetLong("lc_last_command", 0L);
                attackOwner = m_nview.GetZDO().GetOwner();
            }
            return started;
        }
        public int BossAttacksReleased { get; private set; }
        /// <summary>
        /// Runs at the release frame of the native swing and checks it again. A changed owner or
        /// command, retreat mode or unready state cancels the whole attack. Then the target must
        /// still be alive, and either a valid hunt release or still in sight. Only then do the
        /// counters and last-shot stats update and the stock trigger fire.
        /// </summary>
        public override void OnAttackTrigger()
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !StateReady
                || !SkillStateReady || InventoryMutationLocked
                || m_nview.GetZDO().GetOwner() != attackOwner
                || m_nview.GetZDO().GetLong("lc_last_command", 0L) != attackGeneration
                || Mode == CompanionMode.Retreat)
            { StopCombat(); return; }
            if (attackTarget != null)
            {
                bool permission = HuntPermits.Allows(this, attackTarget);
                // Only projectile attacks need a clear line from the eye to the target centre
                // through world geometry; other attacks count as clear.
                bool clear = m_currentAttack?.m_attackType != Attack.AttackType.Projectile
                    || !Physics.Linecast(m_eye.position, attackTarget.GetCenterPoint(),
                        LayerMask.GetMask("Default", "terrain", "piece", "static_solid"));
                // For permitted hunts, range and line go to HuntShotRules; other targets only need
                // to be seen and, for projectiles, unobstructed. An empty string means the release
                // may go ahead.
                string termination = attackTarget.IsDead()
                    ? "the target died before the release"
                    : permission ? HuntShotRules.ReleaseValid(
                        Vector3.Distance(m_eye.position, attackTarget.GetCenterPoint()),
                        clear) ? ""
                        : !clear ? "the line to the target was blocked at the release"
                        : "the animal was beyond the shot range at the release"
                    : GetComponent<CompanionAI>()?.CanSeeTarget(attackTarget) != true
                        ? "the target left sight before the release"
                        : !clear ? "the line to the target was blocked at the release" : "";
                if (termination.Length > 0)
                {
                    AttacksAborted++;
                    StopCombat();
                    Status = PluginText.T(
                        "body.attack_interrupted_the_target_died_or_there_is");
                    ShotNote = "shot aborted: " + termination;
                    return;
                }
            }
            if (HasHarvestAttack
                && !ValidateHarvestAttackTrigger(out string abortReason))
            { StopCombat(); Status = abortReason; return; }
            AttacksReleased++;
            ShotNote = "an attack was released"; LastAttackTriggerAt = UnityEngine.Time.time;
            if (attackTarget != null && attackTarget.IsBoss()) BossAttacksReleased++;
            if (attackTarget != null)
            {
                Vector3 targetVelocity = attackTarget.GetVelocity();
                targetVelocity.y = 0.0f;
                LastShotDistance = Vector3.Distance(base.transform.position,
                    attackTarget.transform.position);
                LastShotPreySpeed = targetVelocity.magnitude;
                LastShotDraw = shotDraw;
            }
            CrossbowTriggerBegin();
            // The crossbow release bracket is closed in finally, so it does not stay open if the
            // stock trigger throws.
            try { base.OnAttackTrigger(); } finally { CrossbowTriggerEnd(); }
        }
        internal void SetAutoEat(bool allowed)
        { if (CanInteractLocally()) Survival.SetAutoEat(allowed); }
        /// <summary>
        /// The inventory is copied first because eating can remove items mid-loop; Any stops at the
        /// first item eaten successfully.
        /// </summary>
        internal bool EatOwnedFood() => CanInteractLocally()
            && m_inventory.GetAllItems().ToArray().Any(
                item => Survival.CanEat(item) && Survival.TryEat(item, true));
        /// <summary>
        /// Sums only chest, legs, helmet and shoulder armour as worn through CompanionArmorWear,
        /// then applies status-effect armour changes.
        /// </summary>
        public override float GetBodyArmor()
        {
            float armor = CompanionArmorWear.Armor(m_chestItem, Core.ArmorSlot.Chest)
                + CompanionArmorWear.Armor(m_legItem, Core.ArmorSlot.Legs)
                + CompanionArmorWear.Armor(m_helmetItem, Core.ArmorSlot.Helmet)
                + CompanionArmorWear.Armor(m_shoulderItem, Core.ArmorSlot.Shoulder);
            m_seman.ApplyArmorMods(ref armor);
            return armor;
        }
        /// <summary>
        /// Damage modifiers come only from worn pieces that CompanionArmorWear says still protect.
        /// </summary>
        protected override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
        {
            if (CompanionArmorWear.Protects(m_chestItem)) mods.Apply(m_chestItem.m_shared.m_damageModifiers);
            if (CompanionArmorWear.Protects(m_legItem)) mods.Apply(m_legItem.m_shared.m_damageModifiers);
            if (CompanionArmorWear.Protects(m_helmetItem)) mods.Apply(m_helmetItem.m_shared.m_damageModifiers);
            if (CompanionArmorWear.Protects(m_shoulderItem)) mods.Apply(m_shoulderItem.m_shared.m_damageModifiers);
        }
        protected override void DamageArmorDurability(HitData hit)
        {
            // A hit refused by the ledger is skipped, so each hit wears armour at most once. Hits
            // landing while state is unready or locked are deferred, not dropped.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !ArmorWear.Ledger.TryClaim(hit)) return;
            if (!StateReady || !SkillStateReady || InventoryMutationLocked)
            { DeferArmorWear(hit); return; }
            var outcome = ArmorWear.Plan(hit, m_chestItem, m_legItem,
                m_helmetItem, m_shoulderItem, NativeArmorRoll, out var item);
            if (outcome.Applied && item != null)
            {
                // Durability only; the authored equipment effects stay in force.
                item.m_durability = outcome.After;
                dirty = true;
            }
            ReportArmorWear(outcome);
        }
        /// <summary>
        /// Timing and incoming damage are read before the stock block, since it changes the hit.
        /// Prevented damage is the drop in total damage: 40 in, 10 after gives 30. Stats update
        /// only on a successful block.
        /// </summary>
        protected override bool BlockAttack(HitData hit, Character attacker)
        {
            if (!StateReady || !SkillStateReady || InventoryMutationLocked) return false;
            GetSkillFactor(Skills.SkillType.Blocking);
            if (!SkillStateReady) return false;
            var timing = NativeTimedBlockNow();
            float hitDamage = hit.GetTotalDamage();
            bool result = base.BlockAttack(hit, attacker);
            if (result)
            {
                LastBlockTimed = timing;
                LastBlockPrevented = Math.Max(0f, hitDamage - hit.GetTotalDamage());
                BlockReports++;
                if (timing) TimedBlockReports++;
            }
            return result;
        }
        /// <summary>
        /// Always sets the same hair and beard after the stock setup.
        /// </summary>
        protected override void SetupVisEquipment(VisEquipment equipment, bool ragdoll)
        {
            base.SetupVisEquipment(equipment, ragdoll);
            equipment.SetHairItem("Hair1".GetStableHashCode()); equipment.SetBeardItem("Beard1".GetStableHashCode());
        }
        public override string GetHoverName()
        { return CompanionLocalization.Text("npc.name", "Напарник", "Companion"); }
        /// <summary>
        /// When a work-advice line is shown, the short status summary is left off the hover text.
        /// </summary>
        public override string GetHoverText()
        {
            string advice = WorkAdvisorHover.LineFor(this);
            return Localization.instance.Localize(GetHoverName()
                + (advice.Length > 0 ? "\n" + advice : "")
                + "\n[<color=yellow><b>$KEY_Use</b></color>] "
                + CompanionLocalization.Text("npc.talk", "Поговорить", "Talk")
                + " " + PointCommandRuntime.T("pointcmd.hover.hold")
                + (advice.Length > 0 ? "" : " • " + CompanionStatusReporter.HoverFor(this)));
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A hold by the local player only records the time and consumes the input. A tap opens
            // the panel when the key is released (a hold opens the wheel instead); anyone else gets false.
            if (hold && user is Player holder && holder == Player.m_localPlayer
                && CanViewLocally())
            {
                Plugin.PointInteractHoldAt = UnityEngine.Time.unscaledTime;
                return true;
            }
            if (hold || !(user is Player player) || player != Player.m_localPlayer
                || !CanViewLocally()) return false;
            Plugin.PanelOnRelease = this; return true;
        }
        /// <summary>
        /// Moves exactly one unit from the local player to the companion. All gates, including
        /// weight and stack capacity, are checked before anything moves. A fresh single unequipped
        /// copy is added after the player's unit is removed; if adding fails, the copy goes back to
        /// the player.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!CanInteractLocally() || item.m_shared.m_questItem
                || !(user is Player player) || player != Player.m_localPlayer
                || !player.GetInventory().ContainsItem(item)
                || m_inventory.GetTotalWeight() + item.GetWeight(1) > MaxCarryWeight()
                || !NativePickupCapacity.CanAccept(m_inventory, item, 1)) return false;
            ItemDrop.ItemData one = item.Clone(); one.m_stack = 1; one.m_equipped = false;
            if (!player.GetInventory().RemoveItem(item, 1)) return false;
            if (!m_inventory.AddItem(one))
            {
                player.GetInventory().AddItem(one); return false;
            }
            // Only after the transfer succeeds are the player's item unequipped, gear re-chosen,
            // state saved and a unique receipt recorded.
            player.UnequipItem(item, false); EquipAvailable(); SaveState();
            GetComponent<CompanionDialogue>()?.RecordVerifiedGameEvent(Guid.NewGuid().ToString("N"),
                MemoryGameEvent.ItemReceived, Commander,
                PluginText.F("body.received_one_real_unit_of_the_item", item.m_shared.m_name));
            return true;
        }
        /// <summary>
        /// Safe pending modes need only control rights, others full local interaction. Command
        /// stamps strictly increase: max(UtcNow ticks, last + 1), so a clock equal to the last
        /// stamp still gives last + 1; long.MaxValue leaves no larger stamp and is refused.
        /// </summary>
        internal bool Command(CompanionMode mode)
        {
            if (RemoteTalkScope.Covers(this)) return CommandUnderRemoteTalk(mode);
            if (!(RuntimePolicyRules.IsSafePendingControl((int)mode)
                    ? CanControlLocally() : CanInteractLocally())
                || lastCommand == long.MaxValue)
            {
                CompanionDiagnostics.Record(this, "command-rejected",
                    "local mode=" + mode + "; control or inventory gate unavailable");
                return false;
            }
            long value = Math.Max(System.DateTime.UtcNow.Ticks, lastCommand + 1);
            m_nview.InvokeRPC("LC_Command", (int)mode, value);
            // Reports success only if the ZDO already reads back this exact stamp after the RPC.
            return m_nview.GetZDO().GetLong("lc_last_command", 0L) == value;
        }
        /// <summary>
        /// Remote control also needs an allowed remote mode, a safe mode while the inventory is
        /// locked, and for Follow the local player within 70 m.
        /// </summary>
        internal bool CommandRemotely(CompanionMode mode)
        {
            if (!CanControlRemotely()
                || !RemoteCompanionRules.AllowedMode((int)mode)
                || lastCommand == long.MaxValue
                || (InventoryMutationLocked
                    && !RuntimePolicyRules.IsSafePendingControl((int)mode))
                || (mode == CompanionMode.Follow
                    && Vector3.Distance(base.transform.position,
                        Player.m_localPlayer.transform.position) > 70f))
            {
                CompanionDiagnostics.Record(this, "command-rejected", "remote mode=" + mode
                    + "; authority, mode, distance or inventory gate unavailable");
                return false;
            }
            long value = Math.Max(System.DateTime.UtcNow.Ticks, lastCommand + 1);
            m_nview.InvokeRPC("LC_RemoteCommand", (int)mode, value);
            return m_nview.GetZDO().GetLong("lc_last_command", 0L) == value;
        }
    }
}
