/*
 * Runs the companion's harvest strike and its gear status report. TryHarvestAttack calls
 * TryEquipHarvestTool to put the best fitting own axe or pickaxe in hand. It then validates the
 * tool's stock primary and, when allowed, its secondary swing, and checks the stamina price before
 * StartAttack. The target, tool, aim point and swing flags it stores are read by GetAimDir while
 * the blow runs and by ValidateHarvestAttackTrigger when the blow fires. ClearHarvestAttack resets
 * that shared state on every failed attempt, before a tool change, and whenever a caller ends the
 * harvest. GearStatusText builds the spoken summary of held gear and the last gear decision.
 */
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        /// <summary>
        /// Builds the sentence in four parts: what is held, the last gear decision, the reason gear
        /// is being held when it is not Keep, and any upgrade proposal. Placeholders are filled
        /// with Replace, so a localized text without one of them is left unchanged rather than
        /// failing.
        /// </summary>
        internal string GearStatusText()
        {
            // Reloads the gear record from the networked string first, so the report follows the
            // stored value; with an invalid view the in-memory record is used as is.
            if (m_nview.IsValid())
            {
                Gear.Restore(m_nview.GetZDO().GetString(GearKey, ""));
            }
            var t = CompanionLocalization.Text("gear.status.line", "У меня {0}.", "I have {0}.")
                .Replace("{0}", GearHeldSummary());
            // Prefers the newest hand decision and falls back to the entry at index 0; only when
            // memory holds neither is the persisted string consulted.
            if (Gear.Memory.TryLast(GearGroup.Hands, out var last) || Gear.Memory.TryGet(0, out last))
            {
                // A decision counts as ordered when its time lies within half a second of
                // OrderedAt, both ends included: with OrderedAt 100.0, a decision at 100.3 is
                // marked and one at 100.6 is not.
                string own = last.When <= Gear.OrderedAt + 0.5f && last.When >= Gear.OrderedAt - 0.5f
                    ? CompanionLocalization.Text("gear.status.ordered", " (по твоей просьбе)", " (as you asked)") : "";
                t += " " + CompanionLocalization.Text("gear.status.last",
                    "Последнее решение: взял «{0}» {1}, потому что {2}{3}.",
                    "Last decision: took \"{0}\" {1} because {2}{3}.")
                    .Replace("{0}", Localization.instance != null ? Localization.instance.Localize(last.Name) : last.Name)
                    .Replace("{1}", GearGroupText(last.Group))
                    .Replace("{2}", GearReasonText(last.Reason))
                    .Replace("{3}", own);
            }
            else if (Gear.Persisted.Length > 0)
            {
                // The persisted form is reason|group|name with an optional fourth field, where
                // only "1" marks an order.
                var parts = Gear.Persisted.Split('|');
                // Fewer than three fields or an unparsable reason or group adds nothing here, and
                // the "not changed" sentence below is not used either.
                if (parts.Length >= 3 && Enum.TryParse<GearReason>(parts[0], out var reason)
                    && Enum.TryParse<GearGroup>(parts[1], out var group))
                {
                    t += " " + CompanionLocalization.Text("gear.status.last",
                        "Последнее решение: взял «{0}» {1}, потому что {2}{3}.",
                        "Last decision: took \"{0}\" {1} because {2}{3}.")
                        .Replace("{0}", Localization.instance != null ? Localization.instance.Localize(parts[2]) : parts[2])
                        .Replace("{1}", GearGroupText(group))
                        .Replace("{2}", GearReasonText(reason))
                        .Replace("{3}", parts.Length > 3 && parts[3] == "1"
                            ? CompanionLocalization.Text("gear.status.ordered", " (по твоей просьбе)", " (as you asked)") : "");
                }
            }
            else
            {
                // Reached only when memory is empty and nothing was persisted.
                t += " " + CompanionLocalization.Text("gear.status.none",
                    "С момента загрузки я своё снаряжение не менял.", "I have not changed my gear since I was loaded.");
            }
            if (gearLastHold != GearReason.Keep)
            {
                // Capitalizes the first letter of the reason text with the invariant culture and
                // closes it as a sentence.
                t += " " + char.ToUpperInvariant(GearReasonText(gearLastHold)[0]) + GearReasonText(gearLastHold).Substring(1) + ".";
            }
            // A missing logistics component or a null proposal both give an empty string, so
            // nothing is appended.
            var upgrade = GetComponent<CompanionLogistics>()?.UpgradeProposal ?? "";
            if (upgrade.Length > 0)
            {
                t += " " + upgrade;
            }
            return t;
        }

        /// <summary>
        /// True only when the right-hand item passes WorkToolRules, given its drop prefab name
        /// (empty when it has none), whether its skill is pickaxes or axes, and its pickaxe and
        /// chop damage.
        /// </summary>
        internal bool HoldsWorkTool
        {
            get
            {
                var right = m_rightItem;
                // An empty hand or an item without shared data never counts as a work tool.
                if (right?.m_shared == null)
                {
                    return false;
                }
                var d = right.GetDamage();
                return WorkToolRules.IsWorkTool((right.m_dropPrefab != null ? right.m_dropPrefab.name : ""),
                    right.m_shared.m_skillType == Skills.SkillType.Pickaxes,
                    right.m_shared.m_skillType == Skills.SkillType.Axes,
                    d.m_pickaxe,
                    d.m_chop);
            }
        }

        // Reports the decision whenever the tool in hand changes while one
        // exists either way; re-reports are silent, and idle never talks.
        private void NoteToolDecision(GearSituation situation, GearPlan plan)
        {
            // Since && binds tighter than ||, an empty plan is skipped only outside combat; in
            // combat even an empty plan is reported. No note, or the same tool key as last time,
            // always ends here.
            if (plan.ToolNote.Length == 0 || situation != GearSituation.Combat && plan.Empty || plan.ToolKey == gearLastToolKey)
            {
                return;
            }
            // The key is stored before recording, so the next call with the same key stays silent.
            gearLastToolKey = plan.ToolKey;
            CompanionDiagnostics.Record(this, "weapon-swap",
                situation + " holds=" + (m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "-") + ": " + plan.ToolNote);
        }
        // The stock animation the last started harvest swing used
        // (primary blow or an overhead).
        internal int HarvestPrimaryStarted { get; private set; }
        /// <summary>
        /// Counts successfully started secondary swings, the counterpart of HarvestPrimaryStarted.
        /// </summary>
        internal int HarvestSecondaryStarted { get; private set; }
        /// <summary>
        /// Set together with the two counters, only after StartAttack succeeds.
        /// </summary>
        internal HarvestSwingKind LastHarvestSwingKind { get; private set; }
        internal bool HasHarvestAttack => harvestAttackTarget != null;
        // Set when a validation failed on the swing geometry (not in range/
        // angle): only then is another aim worth searching—a refusal for
        // another reason would fail from everywhere.
        internal bool HarvestSwingGeometryDenied { get; private set; }
        /// <summary>
        /// Incremented by ValidateHarvestAttackTrigger each time a running blow is confirmed.
        /// </summary>
        internal int HarvestTriggersAccepted { get; private set; }
        /// <summary>
        /// Counts only trigger refusals on swing geometry that were not caused by a character in
        /// the way.
        /// </summary>
        internal int HarvestTriggersRefused { get; private set; }
        /// <summary>
        /// Aborts the running stock attack only when it swings the harvest tool, so an unrelated
        /// attack keeps going, then resets every harvest field whether or not an attack was
        /// running.
        /// </summary>
        internal void ClearHarvestAttack()
        {
            if (harvestAttackTarget != null && m_currentAttack != null && ReferenceEquals(m_currentAttack.GetWeapon(), harvestAttackTool))
            {
                var completed = m_currentAttack;
                // Abort and then Stop end the attack; clearing m_currentAttack and attackTarget
                // afterwards leaves no reference to the ended attack.
                completed.Abort();
                completed.Stop();
                m_currentAttack = null;
                attackTarget = null;
            }
            harvestAttackTarget = null; harvestAttackTool = null;
            harvestAttackTask = harvestAttackOwner = harvestAttackCommand = 0L;
            harvestAttackSecondary = false;
            harvestAttackTrial = false; harvestAttackInPlace = false;
            harvestAimPoint = null; obstacleSwing = false;
            groundSwing = false; groundSwingWantVein = false;
        }

        // Aims at the chosen point of the harvest target; height and lateral
        // offset remain the game's own action values.
        public override Vector3 GetAimDir(Vector3 fromPoint)
        {
            // Without a harvest target that has a collider and a tool, the game's own aim is used
            // unchanged.
            if (harvestAttackTarget != null && harvestAttackTarget.HitCollider != null && harvestAttackTool != null)
            {
                // The running swing's own action when it belongs to the harvest tool.
                var action = m_currentAttack != null && ReferenceEquals(m_currentAttack.GetWeapon(), harvestAttackTool)
                    ? m_currentAttack
                    : harvestAimAction ?? harvestAttackTool.m_shared.m_attack;
                // Vector from the swing's origin, the given point raised by the action's height
                // and shifted sideways by its offset, to the chosen aim point or else the target's
                // hit point.
                var target = (harvestAimPoint ?? harvestAttackTarget.HitPoint)
                    - (fromPoint + Vector3.up * action.m_attackHeight + transform.right * action.m_attackOffset);
                // Dividing by the horizontal length gives a unit horizontal part and keeps the
                // slope: for (3, 1, 4) flat is 5 and the result is (0.6, 0.2, 0.8). The 0.01 floor
                // avoids dividing by zero when the point lies straight above or below.
                float flat = Mathf.Sqrt(target.x * target.x + target.z * target.z);
                return target / Mathf.Max(0.01f, flat);
            }
            return base.GetAimDir(fromPoint);
        }

        /// <summary>
        /// Picks the best fitting own tool and makes sure it is in the right hand; the out reason
        /// explains every false. A tool already in hand returns true without any change or save.
        /// </summary>
        internal bool TryEquipHarvestTool(NativeHarvestTarget target, out ItemDrop.ItemData tool, out string reason)
        {
            tool = null;
            // This default is the reason returned when a precondition below fails.
            reason = PluginText.T("body.i_have_no_working_tool_of_my_own_of_the_needed");
            // Swimming blocks only while not also standing on ground.
            if (target == null || !m_nview.IsValid() || !m_nview.IsOwner() || !StateReady || !SkillStateReady
                || InventoryMutationLocked || Evasion.Busy || PersistenceError || Survival.Failed || IsDead()
                || IsSwimming() && !IsOnGround())
            {
                return false;
            }
            // Sorted by tool tier first, then by chop damage for axes or pickaxe damage otherwise:
            // a tier 2 tool beats a tier 1 tool whatever their damage.
            var candidates = m_inventory.GetAllItems().Where(item => ToolFits(item, target))
                .OrderByDescending(item => item.m_shared.m_toolTier)
                .ThenByDescending(item => target.RequiredSkill == Skills.SkillType.Axes
                    ? item.GetDamage().m_chop
                    : item.GetDamage().m_pickaxe).ToArray();
            if (candidates.Length == 0)
            {
                // Looser than ToolFits, checking only skill, tier and remaining durability;
                // finding one means an own tool was rejected for its attack, prefab or stock
                // state, and the diagnostics record why.
                var owned = m_inventory.GetAllItems().FirstOrDefault(item => item?.m_shared != null
                    && item.m_shared.m_skillType == target.RequiredSkill
                    && item.m_shared.m_toolTier >= target.ToolTier
                    && (!item.m_shared.m_useDurability || item.m_durability > 0f));
                reason = owned != null ? PluginText.T("body.i_have_a_tool_of_my_own_but_its_stock_attack_or")
                    : target.RequiredSkill == Skills.SkillType.Axes
                        ? PluginText.F("body.chopping_needs_a_working_axe_of_my_own_of_level", target.ToolTier, SpeciesAxe(target))
                        : PluginText.F("body.mining_needs_a_working_pickaxe_of_my_own_of", target.ToolTier);
                CompanionStatusReporter.Note(this, ActivityHintKind.NoTool, reason);
                if (owned != null)
                {
                    CompanionDiagnostics.Record(this, "harvest-tool-reject", ToolRejectWhy(owned, target));
                }
                return false;
            }
            // The first candidate is the highest tier and, among equals, the most damaging.
            tool = candidates[0];
            if (HoldsOwnRightHandItem(tool))
            {
                return true;
            }
            // A tool change is not made while any attack is running.
            if (InAttack())
            {
                reason = PluginText.T("body.changing_the_tool_waits_for_the_stock_attack_to");
                return false;
            }
            // Clears the previous harvest state before equipping, so no old harvest attack keeps
            // swinging the replaced tool.
            ClearHarvestAttack();
            // Success requires both that EquipItem reports true and that the tool is then in the
            // right hand.
            if (!EquipItem(tool, false) || !HoldsOwnRightHandItem(tool))
            {
                reason = PluginText.T("body.my_own_tool_could_not_be_equipped_the_stock_way");
                return false;
            }
            // Marks the state changed and saves it at once; a save error or lost ownership
            // afterwards still returns false with its own reason.
            dirty = true;
            SaveState();
            if (PersistenceError || !m_nview.IsOwner())
            {
                reason = PluginText.T("body.the_equipment_is_not_confirmed_by_the_owner_s");
                return false;
            }
            return true;
        }

        // The axe this tree calls for at its tier, in brackets; empty when unknown.
        private static string SpeciesAxe(NativeHarvestTarget target)
        {
            // For example an axe name N gives " (N)".
            string name = TreeKindRules.AxeFor(target.NativeIdentity, target.ToolTier);
            return name.Length > 0 ? " (" + name + ")" : "";
        }

        // A candidate IS a working use of its kind—the native identity's own
        // skill and tier, a stock attack, and, when it can break, the game's
        // current rate is still above zero. Whether holding it is *worth*
        // anything belongs to the decision subsystem, not this filter.
        private static bool ToolFits(ItemDrop.ItemData item, NativeHarvestTarget target)
        {
            // Rejects quest items, the wrong skill, a lower tier, a missing primary attack, a
            // non-finite or negative global durability rate or item drain, and a breakable item
            // whose durability is not finite or is zero or less.
            if (item?.m_shared == null || item.m_dropPrefab == null
                || item.m_shared.m_questItem
                || item.m_shared.m_skillType != target.RequiredSkill
                || item.m_shared.m_toolTier < target.ToolTier || !item.HavePrimaryAttack()
                || item.m_shared.m_attack == null
                || !SurvivalRules.Finite(Game.m_durabilityRate) || Game.m_durabilityRate < 0f
                || !SurvivalRules.Finite(item.m_shared.m_useDurabilityDrain) || item.m_shared.m_useDurabilityDrain < 0f
                || item.m_shared.m_useDurability
                    && (!SurvivalRules.Finite(item.m_durability) || item.m_durability <= 0f))
            {
                return false;
            }
            string prefab = item.m_dropPrefab.name;
            // Axes are judged by ResourceWoodRuntime; pickaxes must be one of the listed prefabs,
            // or an additional one while ore settings are enabled, and must deal pickaxe damage
            // above zero.
            bool axe = target.RequiredSkill == Skills.SkillType.Axes
                && ResourceWoodRuntime.FitsAxe(item, target.ToolTier);
            bool pickaxe = target.RequiredSkill == Skills.SkillType.Pickaxes
                && (prefab == "PickaxeAntler" || prefab == "PickaxeBronze" || prefab == "PickaxeIron"
                    || prefab == "PickaxeBlackMetal"
                    || ResourceOreDropRules.AdditionalPickaxe(prefab, ResourceOreSettings.Enabled))
                && item.GetDamage().m_pickaxe > 0f;
            // Either kind must also pass IsStockItem and have a primary attack of the native melee
            // shape.
            return (axe || pickaxe) && IsStockItem(item) && NativeMeleeShape(item.m_shared.m_attack);
        }

        // Only a stock horizontal or vertical melee swing with finite, bounded
        // geometry and no extra costs or side effects qualifies.
        internal static bool NativeMeleeShape(Attack action)
        {
            // Besides the horizontal or vertical type and no costs, each bound is inclusive: range
            // must be above 0 and at most 5, so 0 and 5.5 both fail; angle 0 to 180, ray width 0
            // to 2, both height values within 4 either way.
            return action != null
                && (action.m_attackType == Attack.AttackType.Horizontal
                    || action.m_attackType == Attack.AttackType.Vertical)
                && !action.m_requiresReload && !action.m_bowDraw && !action.m_attackKillsSelf
                && !action.m_consumeItem
                && action.m_attackEitr == 0f && action.m_attackHealth == 0f
                && action.m_attackHealthPercentage == 0f
                && action.m_selfDamage == 0
                && SurvivalRules.Finite(action.m_attackRange)
                    && action.m_attackRange > 0f && action.m_attackRange <= 5f
                && SurvivalRules.Finite(action.m_attackRayWidth)
                    && action.m_attackRayWidth >= 0f && action.m_attackRayWidth <= 2f
                && SurvivalRules.Finite(action.m_attackAngle)
                    && action.m_attackAngle >= 0f && action.m_attackAngle <= 180f
                && SurvivalRules.Finite(action.m_attackHeight)
                && SurvivalRules.Finite(action.m_attackOffset)
                && SurvivalRules.Finite(action.m_maxYAngle)
                && SurvivalRules.Finite(action.m_attackRayWidthCharExtra)
                    && action.m_attackRayWidthCharExtra >= 0f && action.m_attackRayWidthCharExtra <= 2f
                && SurvivalRules.Finite(action.m_attackHeightChar1)
                    && Mathf.Abs(action.m_attackHeightChar1) <= 4f
                && SurvivalRules.Finite(action.m_attackHeightChar2)
                    && Mathf.Abs(action.m_attackHeightChar2) <= 4f;
        }

        // The tool's stock secondary blow, when it has one that needs no ammo
        // and is a melee shape.
        private static Attack HarvestSecondary(ItemDrop.ItemData tool)
        {
            // A missing tool, a tool with an ammo type, or a secondary outside the melee shape all
            // yield null, which callers treat as no secondary.
            if (tool == null || !tool.HaveSecondaryAttack() || !string.IsNullOrEmpty(tool.m_shared.m_ammoType)
                || tool.m_shared.m_secondaryAttack == null || !NativeMeleeShape(tool.m_shared.m_secondaryAttack))
            {
                return null;
            }
            return tool.m_shared.m_secondaryAttack;
        }

        internal static SwingFan FanOf(Attack action)
        {
            // A null action gives the default SwingFan; otherwise the first argument is true and
            // the second marks a vertical swing.
            return action == null
                ? default(SwingFan)
                : new SwingFan(true, action.m_attackType == Attack.AttackType.Vertical,
                    action.m_attackRange, action.m_attackAngle, action.m_attackHeight,
                    action.m_attackRayWidth, action.m_maxYAngle,
                    action.m_attackStamina, action.m_damageMultiplier);
        }

        // The swing's stock stamina price must be affordable while keeping the
        // reserve for its kind intact; otherwise it is skipped, never started.
        private bool HarvestStaminaFor(Attack action, ItemDrop.ItemData tool, HarvestSwingKind kind)
        {
            // All three steps must succeed: the raw stock price, a quote for it, and enough
            // stamina for that quote plus the reserve ReserveOf gives for this swing kind and the
            // maximum stamina.
            return NativeStaminaPricing.TryAttackRaw(this, action, tool, out var raw)
                && TryStaminaQuote(raw, out var quote)
                && HaveQuotedStamina(quote, HarvestSwingChoiceRules.ReserveOf(kind, GetMaxStamina()));
        }

        // Equips a fitting own tool and starts the stock primary or secondary
        // swing at the harvest target. Each swing is validated with its own
        // geometry before it is chosen; on a lying log other aim points are
        // tried when the usual line is refused.
        internal bool TryHarvestAttack(NativeHarvestTarget target, ForageHarvestPlan plan, Vector3 anchor,
            out string reason, bool preferSecondary = false, bool trial = false, bool inPlace = false)
        {
            // Kept as the reason when an attack or an evasion is already running;
            // TryEquipHarvestTool replaces it once it is called.
            reason = PluginText.T("body.the_harvest_strike_is_not_allowed_yet");
            // Both geometry flags are reset so they describe this attempt only.
            HarvestSwingGeometryDenied = false;
            ClearSwingBlocker();
            if (InAttack() || Evasion.Busy || !TryEquipHarvestTool(target, out var tool, out reason))
            {
                return false;
            }
            // Stored before validation; GetAimDir reads the target and tool as soon as they are
            // set.
            harvestAttackTarget = target; harvestAttackTool = tool;
            harvestAttackTask = plan.Task; harvestAttackAnchor = anchor;
            var fallbacks = TreeSafetySettings.SwingFallbacks;
            // With swing fallbacks off, trial, preferred secondary and in-place are all forced off
            // and no secondary is used, so only the primary can be chosen.
            if (!fallbacks)
            {
                trial = false;
                preferSecondary = false;
                inPlace = false;
            }
            harvestAttackInPlace = inPlace;
            // The ZDO owner and the last command id are captured at the start of this attempt.
            harvestAttackOwner = m_nview.GetZDO().GetOwner();
            harvestAttackCommand = m_nview.GetZDO().GetLong("lc_last_command", 0L);
            harvestAimPoint = null;
            var primary = tool.m_shared.m_attack;
            var upper = fallbacks ? HarvestSecondary(tool) : null;
            string why, whySecondary = "";
            harvestAttackSecondary = false;
            harvestAttackTrial = trial;
            // The primary is validated first; a refusal on geometry sets
            // HarvestSwingGeometryDenied, which decides whether the secondary is examined at all.
            bool clearPrimary = ValidateHarvestAttack(primary, false, out why, trial);
            bool clearSecondary = false, analysedSecondary = false;
            // Worth it only when the primary was refused on geometry and not by a character, since
            // any other refusal would refuse the secondary too.
            bool secondaryWorthLooking = !clearPrimary && HarvestSwingGeometryDenied
                && !HarvestSwingBlockedByCharacter;
            // A preferred secondary is always validated; otherwise at most once every 0.25 s of
            // unscaled time: after a check at 10.0, none runs before 10.25.
            if (upper != null && (preferSecondary
                || secondaryWorthLooking && UnityEngine.Time.unscaledTime >= nextSecondaryValidation))
            {
                analysedSecondary = true;
                nextSecondaryValidation = UnityEngine.Time.unscaledTime + 0.25f;
                clearSecondary = ValidateHarvestAttack(upper, false, out whySecondary, trial);
            }
            bool found;
            HarvestSwingKind found_kind;
            HarvestSwingWhy found_why;
            // HarvestSwingChoiceRules picks the kind and its why from the two clear flags and
            // whether a secondary exists.
            found = HarvestSwingChoiceRules.TryPick(preferSecondary, true,
                clearPrimary, upper != null, clearSecondary, out found_kind, out found_why);
            // On a lying log whose swing geometry refused the usual line,
            // other aim points are tried, at most twice a second.
            bool inspected = false;
            // The other aim points are tried only with fallbacks on, a geometry refusal not caused
            // by a character, a lying axe target, and at least 0.5 s since the last search.
            if (!found && fallbacks && HarvestSwingGeometryDenied && !HarvestSwingBlockedByCharacter
                && UnityEngine.Time.unscaledTime >= nextAimSearch && LyingAxeTarget(target, primary))
            {
                inspected = true;
                nextAimSearch = UnityEngine.Time.unscaledTime + 0.5f;
                found = AimElsewhere(target, primary, upper, trial, out found_kind, out string detail);
                if (found)
                {
                    // The clear flags are set to match the kind found, so the stamina fallback
                    // below sees only the aim point that actually passed.
                    found_why = found_kind == HarvestSwingKind.Secondary ? HarvestSwingWhy.PrimaryDeniedSecondaryClear : HarvestSwingWhy.Default;
                    clearPrimary = found_kind == HarvestSwingKind.Primary;
                    clearSecondary = found_kind == HarvestSwingKind.Secondary;
                }
                CompanionDiagnostics.Record(this, "harvest-aim", (found ? "found " + found_kind + " " : "none ") + detail + " "
                    + DescribeHarvestGeometry(target));
            }
            if (!found)
            {
                harvestAimPoint = null;
                // Leaves the choice at its presentation default (the lower
                // swing) so a status probe reports the last REAL validation,
                // not the internal probe.
                if ((analysedSecondary || inspected) && !clearPrimary)
                {
                    harvestAttackSecondary = false;
                    ValidateHarvestAttack(primary, false, out why, trial);
                }
                // Records both refusals only when the secondary was actually validated.
                if (analysedSecondary)
                {
                    CompanionDiagnostics.Record(this, "harvest-swing-choice",
                        "both refused primary=" + why + " | secondary=" + whySecondary);
                }
                // The primary's refusal is the reason given back.
                reason = why;
                ClearHarvestAttack();
                return false;
            }
            var action = found_kind == HarvestSwingKind.Secondary ? upper : primary;
            // A tool that needs ammo is refused; a secondary that is too dear
            // falls back to a clear primary the stamina still covers.
            if (!string.IsNullOrEmpty(tool.m_shared.m_ammoType)
                || !HarvestStaminaFor(action, tool, found_kind))
            {
                // A too-costly secondary falls back to the primary only if the primary was clear
                // and its own price, with the primary reserve, is affordable; the why then reads
                // TooTired.
                if (found_kind == HarvestSwingKind.Secondary && clearPrimary && HarvestStaminaFor(primary, tool, HarvestSwingKind.Primary))
                {
                    found_kind = HarvestSwingKind.Primary;
                    found_why = HarvestSwingWhy.TooTired;
                    action = primary;
                }
                else
                {
                    ClearHarvestAttack();
                    reason = PluginText.T("body.resting_my_own_stamina_and_the_stock_strike_cost");
                    return false;
                }
            }
            // A chosen secondary drops the primary's geometry refusal.
            if (found_kind == HarvestSwingKind.Secondary)
            {
                HarvestSwingGeometryDenied = false;
                ClearSwingBlocker();
            }
            // Set before StartAttack, whose second argument selects the secondary blow.
            harvestAttackSecondary = found_kind == HarvestSwingKind.Secondary;
            if (!StartAttack(null, harvestAttackSecondary))
            {
                ClearHarvestAttack();
                reason = PluginText.T("body.the_stock_strike_animation_is_not_allowed_yet");
                return false;
            }
            // Counters and LastHarvestSwingKind change only after the stock attack really started.
            if (harvestAttackSecondary) HarvestSecondaryStarted++;
            else HarvestPrimaryStarted++;
            LastHarvestSwingKind = found_kind;
            // Example result: "Primary/Default horizontal stamina=7.5 aim=top"; the stamina uses
            // the invariant culture with at most one decimal, so 12 prints "12".
            LastHarvestSwing = found_kind + "/" + found_why + " "
                + (action.m_attackType == Attack.AttackType.Vertical ? "vertical" : "horizontal")
                + " stamina=" + action.m_attackStamina.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                + (harvestAimPoint.HasValue ? " aim=" + harvestAimLabel : "");
            // Logged when a secondary was chosen or at least examined; a plain primary swing
            // leaves no record.
            if (found_kind == HarvestSwingKind.Secondary || analysedSecondary)
            {
                CompanionDiagnostics.Record(this, "harvest-swing-choice",
                    LastHarvestSwing + " primaryClear=" + clearPrimary + " secondaryClear=" + clearSecondary
                    + (clearPrimary ? "" : " primary=" + why));
            }
            reason = harvestAttackSecondary
                ? PluginText.T("body.striking_with_the_tool_s_overhead_blow_a")
                : PluginText.T("body.striking_with_my_own_tool_using_the_stock_attack");
            return true;
        }

        // Only a lying log with a collider, struck with an axe whose primary
        // is no pickaxe special, gets the other aim points.
        private static bool LyingAxeTarget(NativeHarvestTarget target, Attack primary)
        {
            // The collider check uses Unity's object truth test, so a destroyed collider also
            // fails.
            return target != null && target.HitCollider && target.RequiredSkill == Skills.SkillType.Axes
                && !primary.m_pickaxeSpecial && NativeHarvestTargets.LyingKind(target.Source);
        }

        // Tries three aim points in turn—the surface above the struck point,
        // the surface above the bounds, then the bounds' centre—and returns
        // the first whose blow, secondary before primary, is clear. A
        // character in the way ends the search.
        private bool AimElsewhere(NativeHarvestTarget target, Attack primary, Attack secondary, bool trial,
            out HarvestSwingKind kind, out string note)
        {
            // Defaults for the false return: Primary and an empty note.
            kind = HarvestSwingKind.Primary;
            note = "";
            var collider = target.HitCollider;
            var bounds = collider.bounds;
            var centre = target.HitPoint;
            for (int i = 0; i < 3; i++)
            {
                string label = i == 0 ? "top" : i == 1 ? "top-middle" : "middle";
                // The first point is taken from 2 m above the hit point, the second from 2 m above
                // the top of the bounds, the third is the bounds' centre itself.
                Vector3 point = i == 0 ? NativeHarvestTargets.SurfacePoint(collider, centre + Vector3.up * 2f, true)
                    : i == 1 ? NativeHarvestTargets.SurfacePoint(collider, bounds.center + Vector3.up * (bounds.extents.y + 2f), true)
                    : bounds.center;
                // A non-finite point, or one within 0.1 m of the hit point (squared distance below
                // 0.01), would repeat the refused line, so it is skipped and noted as "same".
                if (!SurvivalRules.Finite(point.x) || !SurvivalRules.Finite(point.y) || !SurvivalRules.Finite(point.z)
                    || (point - centre).sqrMagnitude < 0.01f)
                {
                    note += label + "=same ";
                    continue;
                }
                // GetAimDir aims at the point as soon as it is set, so it must be stored before
                // each validation.
                harvestAimPoint = point; harvestAimLabel = label;
                if (secondary != null)
                {
                    if (ValidateHarvestAttack(secondary, false, out string sw, trial))
                    {
                        kind = HarvestSwingKind.Secondary;
                        note += label + "=secondary";
                        HarvestSwingGeometryDenied = false;
                        ClearSwingBlocker();
                        return true;
                    }
                    // A character in the way stops the whole search with false instead of trying
                    // further points.
                    if (HarvestSwingBlockedByCharacter)
                    {
                        note += label + "=character";
                        break;
                    }
                    // Each refusal is noted with its point label, s for secondary or p for
                    // primary, and the reason cut to 48 characters.
                    note += label + "/s=" + Short(sw) + " ";
                }
                if (ValidateHarvestAttack(primary, false, out string w, trial))
                {
                    kind = HarvestSwingKind.Primary;
                    note += label + "=primary";
                    HarvestSwingGeometryDenied = false;
                    ClearSwingBlocker();
                    return true;
                }
                if (HarvestSwingBlockedByCharacter)
                {
                    note += label + "=character";
                    break;
                }
                note += label + "/p=" + Short(w) + " ";
            }
            // Cleared on failure so GetAimDir falls back to the target's hit point.
            harvestAimPoint = null;
            return false;
        }

        private static string Short(string text)
        {
            // Null gives an empty string; longer text keeps its first 48 characters.
            return text == null ? "" : text.Length <= 48 ? text : text.Substring(0, 48);
        }

        /// <summary>
        /// Confirms the blow at the moment it lands, choosing the validator by the swing's flags:
        /// ground, obstacle, or an ordinary harvest swing with its trial setting.
        /// </summary>
        internal bool ValidateHarvestAttackTrigger(out string reason)
        {
            // Without a running attack this returns false at once and leaves both counters
            // untouched.
            reason = PluginText.T("body.the_stock_harvest_attack_is_missing");
            if (m_currentAttack == null)
            {
                return false;
            }
            HarvestSwingGeometryDenied = false;
            ClearSwingBlocker();
            // The running blow is validated with the geometry it is about to swing.
            bool clear = groundSwing ? ValidateGroundSwingTrigger(m_currentAttack, out reason)
                : obstacleSwing ? ValidateObstacleSwing(m_currentAttack, true, out reason)
                : ValidateHarvestAttack(m_currentAttack, true, out reason, harvestAttackTrial);
            // People holding the blow on the same resource refuse it last.
            string rival = null;
            // The rival check applies only to ordinary harvest swings; a missing harvesting
            // component means no rivals.
            if (clear && !obstacleSwing && !groundSwing)
            {
                if (GetComponent<CompanionHarvesting>()?.PeopleHoldTheBlow(out rival) ?? false)
                {
                    clear = false;
                    reason = rival;
                }
            }
            // A refusal counts only when it came from swing geometry and not from a character in
            // the way.
            if (clear) { HarvestTriggersAccepted++; }
            else if (HarvestSwingGeometryDenied && !HarvestSwingBlockedByCharacter) { HarvestTriggersRefused++; }
            return clear;
        }
    }
}
