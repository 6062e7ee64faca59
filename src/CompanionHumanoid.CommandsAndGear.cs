using System;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Altarex.Valheim.LivingCompanion.Dialogue;
using Splatform;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        internal DialogueExecutionResult FollowWithActivities(bool pickup, bool forage, bool renewCompleted = false)
        {
            if (!CanInteractLocally()) return DialogueExecutionResult.Rejected(PluginText.T("body.come_to_me_to_change_the_permission_for"));
            // The command counts as already in force only if mode, pickup and forage all match and
            // no renewal was asked for. In that case it is acknowledged without re-issuing
            // Command, and no ZDO writes happen.
            bool receiptCurrent = Mode == CompanionMode.Follow && FollowPickup == pickup && FollowForage == forage && !renewCompleted;
            if (receiptCurrent && forage)
            {
                // With foraging on, a matching mode is not enough. The foraging task must also
                // report itself active, otherwise the quota is started again.
                CompanionForaging existing = GetComponent<CompanionForaging>();
                receiptCurrent = existing != null
                    && existing.TryGetProgress(out _, out _, out bool active, out _)
                    && active;
            }
            if (receiptCurrent) return DialogueExecutionResult.Accepted(PluginText.T("body.following_and_the_previous_gathering_quota_are"));
            if (!Command(CompanionMode.Follow)) return DialogueExecutionResult.Rejected(PluginText.T("body.the_follow_command_was_not_accepted"));
            ZDO values = m_nview.GetZDO();
            values.Set("lc_follow_activity_schema", 1);
            values.Set("lc_follow_pickup", pickup);
            values.Set("lc_follow_forage", forage);
            string gatheringResult = "";
            if (forage)
            {
                CompanionForaging foraging = GetComponent<CompanionForaging>();
                bool acceptedForage = foraging != null && (renewCompleted
                    ? foraging.RenewFollowTask(Player.m_localPlayer, lastCommand, out gatheringResult)
                    : foraging.BeginFollowTask(Player.m_localPlayer, lastCommand, false, out gatheringResult, true));
                // Following has already been accepted at this point. Only the forage flag is
                // rolled back and saved, so the body follows without gathering rather than
                // carrying a forage flag with no task behind it.
                if (!acceptedForage)
                {
                    values.Set("lc_follow_forage", false);
                    SaveState();
                    return DialogueExecutionResult.Rejected(PluginText.F("body.following_is_accepted_gathering_is_unchanged", gatheringResult));
                }
            }
            SaveState();
            return DialogueExecutionResult.Accepted(PluginText.F("body.following_you",
                pickup ? PluginText.T("body.picking_up_available_items_on_the_way") : "",
                forage ? PluginText.F("body.gathering_wild_resources_within_the_agreed_quota", gatheringResult) : "."));
        }

        private void RpcRemoteCommand(long sender, int mode, long nonce)
        {
            // Commands meant for another commander's registry are handed off before any local
            // permission, lock or distance check runs.
            if (RoutesToCommanderRegistry(sender)) { RpcForeignCommand(sender, mode, nonce, true); return; }
            // Recall needs a commander close enough that the body is not about to be cut off on the way over.
            bool warp = mode == (int)CompanionMode.Follow;
            // Diagnostic and safe pending controls still pass while the inventory lock is held.
            // Any other mode is dropped. A Follow recall is refused beyond 70 units from the local
            // player.
            if (!CanControlRemotely()
                // Diagnostics must still recover an uncertain body; the lock here is for new gear movement.
                || (InventoryMutationLocked && !RuntimePolicyRules.IsSafePendingControl(mode))
                || (warp && Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) > 70f)) return;
            Player commander = Player.m_localPlayer;
            ZNetView view = commander.GetComponent<ZNetView>();
            // Wall and stale-ownership checks belong to the viewing world; this world's client has no right to a body's geometry anywhere else.
            if (view == null || !view.IsValid() || !RemoteCompanionRules.CanCommand(Commander,
                    commander.GetPlayerID(), view.GetZDO().GetOwner(), sender, mode, nonce, lastCommand,
                    ZNet.instance.GetPeerConnections() == 0, m_nview.IsOwner())) return;
            ApplyCommand(commander, mode, nonce);
        }

        private void RpcCommand(long sender, int mode, long nonce)
        {
            // This path only runs on the owning instance with no peer connections. Connected
            // sessions come in through RpcRemoteCommand instead.
            if (!m_nview.IsOwner() || !StateReady || IsDead() || PersistenceError || Survival.Failed
                || ZNet.instance == null
                || ZNet.instance.GetPeerConnections() != 0) return;
            if (RoutesToCommanderRegistry(sender)) { RpcForeignCommand(sender, mode, nonce, false); return; }
            // Safe pending controls need only local control rights. Every other mode needs the
            // stricter interaction check.
            if (!(RuntimePolicyRules.IsSafePendingControl(mode) ? CanControlLocally() : CanInteractLocally())) return;
            var commander = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == Commander && p.GetComponent<ZNetView>().GetZDO().GetOwner() == sender);
            // The commander must be alive, must own its own ZDO as the sender, and must have an
            // unobstructed eye-to-eye line over default, terrain, piece and static geometry.
            if (commander == null || commander.IsDead() || Physics.Linecast(m_eye.position, commander.m_eye.position, LayerMask.GetMask("Default", "terrain", "piece", "static_solid")) || !CompanionRules.CanCommand(Commander, commander.GetPlayerID(),
                commander.GetComponent<ZNetView>().GetZDO().GetOwner(), sender, Vector3.Distance(transform.position, commander.transform.position), mode, nonce, lastCommand)) return;
            ApplyCommand(commander, mode, nonce);
        }

        private void ApplyCommand(Player player, int mode, long nonce)
        {
            CaptureRoleBefore();
            // The nonce is recorded before anything else is applied. Later commands are checked
            // against lastCommand, so this ordering is what makes a replayed nonce be rejected.
            lastCommand = nonce; m_nview.GetZDO().Set("lc_last_command", nonce);
            // This is rewritten on every command, so any command that is not a safe pending
            // control clears an earlier hold.
            m_nview.GetZDO().Set("lc_pending_control_hold", InventoryMutationLocked && RuntimePolicyRules.IsSafePendingControl(mode));
            if (mode == (int)CompanionMode.Forage) m_nview.GetZDO().Set("lc_forage_requested_command", nonce);
            StopCombat();
            // Leaving a work mode for another persistent mode remembers the work mode so it can be
            // resumed. Entering a work mode clears any remembered one (-1).
            if (CompanionRules.IsPersistentMode(mode) && mode != (int)Mode)
            {
                if (Mode == CompanionMode.Economy) GetComponent<CompanionEconomy>()?.Interrupt(PluginText.T("body.task_interrupted_by_command"));
                if (Mode == CompanionMode.Build) GetComponent<CompanionBuilding>()?.Suspend(PluginText.T("body.task_interrupted_by_command"));
                if (Mode == CompanionMode.Scout) GetComponent<CompanionScout>()?.Suspend(PluginText.T("body.task_interrupted_by_command"));
                if (RuntimePolicyRules.IsWorkMode(mode)) m_nview.GetZDO().Set("lc_resume_mode", -1);
                else if (RuntimePolicyRules.IsWorkMode((int)Mode)) m_nview.GetZDO().Set("lc_resume_mode", (int)Mode);
            }
            // Equip and Drop act once and do not change lc_mode or the anchor, so the previous
            // mode keeps running afterwards.
            if (mode == (int)CompanionMode.Equip) EquipAvailable();
            else if (mode == (int)CompanionMode.Drop) foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray()) DropItem(m_inventory, item, item.m_stack);
            else { m_nview.GetZDO().Set("lc_mode", mode); m_nview.GetZDO().Set("lc_anchor", mode == (int)CompanionMode.Guard ? player.transform.position : transform.position); }
            RecordRoleOnCommand(mode, nonce);
            RecordCommandAuthority(player, mode, nonce);
            SaveState(); CompanionDiagnostics.Record(this, "command-applied", "mode=" + ((CompanionMode)mode) + "; nonce=" + nonce);
        }

        public override void OnDeath()
        {
            // The bed release runs on every instance, before the owner check. All the bookkeeping
            // below is owner-only.
            BedSleep?.ReleaseOnEnd(true);
            if (m_nview.IsOwner())
            {
                // Once the body is archived, a repeated death only updates the status.
                // base.OnDeath is not reached again.
                if (DeathArchived) { Status = PluginText.T("body.dead_the_body_is_left_to_the_archive_together"); return; }
                GetComponent<CompanionBaseKeeper>()?.ResetExecution();
                GetComponent<CompanionCooking>()?.Interrupt(CookingReason.Cancelled);
                GetComponent<CompanionBrewing>()?.Interrupt("Body death; pending native batch retained");
                CompanionDialogue dialogueBeforeDeath = GetComponent<CompanionDialogue>();
                // Inventory first: a confirmed archive must not consume the only proof of a
                // pending campaign action. Its custody receipt decides after that proof is whole.
                GetComponent<CompanionCampaign>()?.OnBodyDeath();
                GetComponent<CompanionGoalLoop>()?.OnBodyDeath();
                DeathBeginResult begin = BeginDeathIncident();
                DeathHold hold = DeathHold.None;
                if (begin.Status == DeathBeginStatus.Corrupt || begin.Status == DeathBeginStatus.WriteFailed)
                {
                    hold |= DeathHold.IncidentJournal;
                }
                if (SkillProgress == null || !SkillProgress.ReadyForControl) hold |= DeathHold.Skills;
                if (!StateReady) hold |= DeathHold.StateNotReady;
                if (PersistenceError) hold |= DeathHold.StateDamaged;
                if (Survival.Failed) hold |= DeathHold.SurvivalFailed;
                if (dialogueBeforeDeath != null && (!dialogueBeforeDeath.Ready || dialogueBeforeDeath.PersistenceError)) hold |= DeathHold.DialogueMemory;
                // Settle every custody fact at the one body-death boundary. Each
                // component may still serve its validated deadline; local validation
                // cannot become forever, while Commander release remains wholly
                // above both the deadline and the component services.
                SettleJournalsAtDeath(hold);
                // The gates double as owner-local services. When one may serve a
                // truthful terminal receipt, Archive remains governed only by Death.
                if (GetComponent<CompanionBuilding>()?.RequiresRetainedDeath == true)
                    hold |= BuildingHoldAtDeath();
                if (GetComponent<CompanionScout>()?.RequiresRetainedDeath == true)
                    hold |= DeathHold.ScoutMemory;
                if (GetComponent<CompanionEconomy>()?.RequiresRetainedDeath == true)
                    hold |= EconomyHoldAtDeath();
                if (GetComponent<CompanionForaging>()?.RequiresRetainedDeath == true)
                    hold |= DeathHold.ForagingReceipt;
                if (GetComponent<CompanionSmelter>()?.RequiresRetainedDeath == true)
                    hold |= SmelterHoldAtDeath();
                if (GetComponent<CompanionStationBuilder>()?.RequiresRetainedDeath == true)
                    hold |= StationBuildHoldAtDeath();
                if (GetComponent<CompanionBaseKeeper>()?.RequiresRetainedDeath == true)
                    hold |= DeathHold.BaseKeepingReceipt;
                if (GetComponent<CompanionCooking>()?.RequiresRetainedDeath == true)
                    hold |= DeathHold.CookingLedger;
                if (GetComponent<CompanionBrewing>()?.RequiresRetainedDeath == true)
                    hold |= DeathHold.BrewingCustody;
                if (GetComponent<FishingDriver>()?.RequiresRetainedDeath == true)
                    hold |= DeathHold.FishingReceipt;
                if (GetComponent<CompanionTrade>()?.RequiresRetainedDeath == true)
                    hold |= DeathHold.TradeLedger;
                // The presence of a collect receipt blocks plain death on its own, whatever its
                // contents.
                if (m_nview.GetZDO().GetByteArray("lc_collect_receipt_v1", null) != null)
                    hold |= DeathHold.CollectReceipt;
                // Every holding verdict sets lc_dead_retained and returns before base.OnDeath, so
                // the body and its inventory are kept.
                DeathHoldVerdict holdVerdict = DeathHoldRules.Decide(hold, deathReleaseApproved);
                NoteDeathHold(hold, holdVerdict);
                if (holdVerdict == DeathHoldVerdict.Archive)
                {
                    m_nview.GetZDO().Set("lc_dead_retained", true);
                    Status = ArchiveDeadBody(begin)
                        ? PluginText.T("body.dead_by_the_commander_s_decision_the_body_is")
                        : PluginText.T("body.dead_the_body_archive_is_not_written_yet_the");
                    return;
                }
                if (holdVerdict == DeathHoldVerdict.RetainState)
                {
                    // Preserve the native item loss for the deadline path, but do not synthesize a
                    // body archive from an object whose skill/settings state is unproved. The
                    // remaining timer keeps this retained domain alive; a readable snapshot can
                    // supply loadout evidence until the captain disposes it.
                    m_nview.GetZDO().Set("lc_dead_retained", true);
                    Status = PluginText.F("body.dead_the_saved_state_is_not_confirmed_the_object", DeathHoldWords(DeathHoldRules.Blocking(hold)));
                    return;
                }
                if (holdVerdict == DeathHoldVerdict.RetainJournal)
                {
                    m_nview.GetZDO().Set("lc_dead_retained", true);
                    Status = PluginText.F("body.dead_an_unfinished_item_operation_is_not", DeathHoldWords(DeathHoldRules.Blocking(hold)));
                    return;
                }
                // The tombstone is attempted before items are dropped, which gives the dropped
                // items a place to go.
                TryDeathTombstone(begin);
                foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray()) DropItem(m_inventory, item, item.m_stack);
                SaveState();
                // If any item failed to drop, the body is retained rather than completing death
                // with items still on it.
                if (m_inventory.NrOfItems() > 0)
                {
                    m_nview.GetZDO().Set("lc_dead_retained", true);
                    Status = PluginText.T("body.dead_some_items_could_not_be_laid_out_the_items");
                    return;
                }
                // The incident is committed only after the inventory is empty. A failed commit
                // still retains the body, and map pins are placed only after a successful commit.
                if (!CommitDeathIncident(begin))
                {
                    m_nview.GetZDO().Set("lc_dead_retained", true);
                    return;
                }
                TombstonePins.PlaceNow(this);
            }
            base.OnDeath();
        }

        protected override void OnDestroy()
        {
            // Here the release is called with false, unlike the true passed on death. State is
            // then saved before the base teardown.
            BedSleep?.ReleaseOnEnd(false);
            SaveState();
            base.OnDestroy();
        }

        /// <summary>
        /// This is the remaining delay, clamped at zero. For example, gearDelayUntil 12.5 at time
        /// 12.0 gives 0.5, and at 13.0 it gives 0.
        /// </summary>
        internal float GearAttackDelay => Math.Max(0f, gearDelayUntil - Time.time);

        private bool SwingsPickaxe()
        {
            ItemDrop.ItemData weapon = m_currentAttack?.GetWeapon();
            return weapon?.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        }

        private void AbortCurrentToolSwing()
        {
            Attack attack = m_currentAttack;
            if (attack == null) return;
            attack.Abort();
            attack.Stop();
            // The attack reference and target are cleared after Abort and Stop, so InAttack-driven
            // gear checks stop seeing the tool swing.
            m_currentAttack = null;
            attackTarget = null;
        }

        /// <summary>
        /// A weapon is being drawn but no attack has started yet. Only this state may be
        /// interrupted by a gear change.
        /// </summary>
        private bool DrawOnlyBusy => drawWeapon != null && m_currentAttack == null;

        private bool GearMayChange(bool drawCancellable = false)
        {
            // Never equip while the old blow is still being cast: normally the following block
            // keeps Humanoid from starting the new attack, but a block and a delayed swing can
            // land on the same guard tick. EquipItem must not also change InAttack's weapon.
            return m_nview.IsValid() && m_nview.IsOwner() && StateReady
                && SkillStateReady
                && !InventoryMutationLocked && !PersistenceError && !Survival.Failed && !IsDead()
                && (!InAttack() || (drawCancellable && DrawOnlyBusy))
                && !Evasion.Busy && !IsBlocking() && (!IsSwimming() || IsOnGround());
        }

        internal bool GearSwapPending => Time.time < gearSwapHoldUntil;

        internal float CurrentAttackPrice()
        {
            ItemDrop.ItemData weapon = GetCurrentWeapon();
            return weapon?.m_shared?.m_attack != null ? GearAttackCost(weapon) : 0f;
        }

        internal bool TaskOwnsHands => HasHarvestAttack || RuntimePolicyRules.IsWorkMode((int)Mode) || FollowPickup || FollowForage
            || GetComponent<CompanionFishing>()?.OwnsHands == true
            || GetComponent<CompanionSilverDowsing>()?.OwnsHands == true;

        // Whole price in stamina points: the difference between a swing the body would wisely
        // refuse and one it should run to. Attack.GetStaminaUsage pays no attention to the
        // current weapon, so a drawn bow always looked like a case where changing was safe.
        private float GearAttackCost(ItemDrop.ItemData item)
        {
            Attack attack = item.m_shared.m_attack;
            if (attack == null) return 0f;
            StaminaQuote sure; sure = default(StaminaQuote);
            bool quoted = NativeStaminaPricing.TryAttackRaw(this, attack, item, out var raw)
                && TryStaminaQuote(raw, out sure) && sure.Valid;
            // When no quote is available, a reload weapon is still priced by its reload cost. Any
            // other weapon then costs 0.
            if (!quoted && !attack.m_requiresReload) return 0f;
            var q = quoted ? sure.Final.Value : 0f;
            if (attack.m_requiresReload) q += CrossbowReloadCost(item);
            if (attack.m_bowDraw && SurvivalRules.Finite(attack.m_drawStaminaDrain) && attack.m_drawStaminaDrain > 0f)
                q += attack.m_drawStaminaDrain * (1f - 0.33f * Math.Max(0f, Math.Min(1f, GetSkillFactor(item.m_shared.m_skillType))));
            // A non-finite or non-positive total is reported as 0, never as a negative price.
            return SurvivalRules.Finite(q) && q > 0f ? q : 0f;
        }

        private GearContext GearContextFor(GearSituation situation, Character threat,
            int opponents, bool canApproach, bool threatRanged, float expectedHit, bool ordered,
            bool hunting = false, bool drawCancellable = false)
        {
            float carried = m_inventory.GetTotalWeight();
            var context = new GearContext
            {
                Situation = situation, Now = Time.time, Stamina = Stamina, MaxStamina = GetMaxStamina(),
                ReserveFraction = GetComponent<CompanionDialogue>()?.PlanningPolicy.CombatStaminaReserveFraction ?? 0.2f,
                HealthFraction = GetHealthPercentage(),
                CarryRatio = carried / Math.Max(1f, MaxCarryWeight()), Encumbered = IsEncumbered(),
                Busy = !GearMayChange(drawCancellable), Ordered = ordered,
                Opponents = Math.Max(1, opponents), CanApproach = canApproach, ThreatRanged = threatRanged,
                ExpectedHit = expectedHit, Hunting = hunting, Stance = (byte)Stance
            };
            // The blow the threat lands is not the only thing its flesh decides. Ask what
            // the pack carries instead when it buys a longer fight against this opponent.
            if ((CombatSettings.WeaponByResistance || CombatPlaybookLive.WantsKindWeapon(threat)) && situation == GearSituation.Combat && threat != null && !threat.IsDead()) context.ResistMultipliers = ResistanceMultipliersOf(threat);
            if (CombatSettings.LoadoutByThreats && situation == GearSituation.Combat)
                context.DefenseScale = LoadoutRules.DefenseScale(context.Opponents, expectedHit, GetMaxHealth());
            // One model ranks every cartridge the pack carries: the money each casing costs is
            // answered in health bought back against this very opponent, the same currency the
            // carry ration weighs. The weapon keeps its own ladder below this multiplier.
            if (CombatSettings.AmmoByWeakness && situation == GearSituation.Combat && threat != null && !threat.IsDead())
            {
                // Ammo is ranked with the same resistance multipliers that weapons use against
                // this threat.
                context.AmmoMultipliers = ResistanceMultipliersOf(threat);
                context.EnemyMaxHealth = threat.GetMaxHealth();
                context.EnemyBoss = threat.IsBoss();
            }
            // The pressed distance is ignored while any boss hunt is active, and also when it is
            // not a finite number.
            if (situation == GearSituation.Combat && !HuntBossStatus.AnyActive(this) && SurvivalRules.Finite(GearPressedDistance))
                context.PressedDistance = GearPressedDistance;
            if (threat != null && !threat.IsDead())
            {
                context.HasThreat = true;
                context.Distance = Vector3.Distance(transform.position, threat.transform.position);
                // The `is var` pattern always matches, so this block runs even when PlanFor
                // returns null. Every use of tacticPlan below therefore checks for null, and a
                // null plan leaves KeepRange and StayMelee false.
                if (situation == GearSituation.Combat && CombatSettings.CreatureTactics
                    && !threat.IsBoss() && !HuntBossStatus.AnyActive(this)
                    && EnemyTacticsLive.PlanFor(this, threat,
                        GetComponent<CompanionAI>()?.LearnedWindupOf(threat) ?? 0f) is var tacticPlan)
                {
                    var inMeleeReach = tacticPlan != null
                        && context.Distance <= tacticPlan.MeleeReach + 2f;
                    // Keeping range is dropped once the body is already inside the threat's melee
                    // reach plus a 2-unit margin, because backing off from there is no longer
                    // useful.
                    context.KeepRange = ((tacticPlan != null && tacticPlan.KeepRange) || (tacticPlan != null && tacticPlan.RangedStand))
                        && !inMeleeReach;
                    // Stay in melee only when the threat would close the gap in under 4 seconds.
                    // For example, 10 units at speed 5 takes 2 s, so the body stays in melee.
                    context.StayMelee = tacticPlan != null && tacticPlan.DodgePunish && tacticPlan.EnemySpeed > 0f
                        && context.Distance / tacticPlan.EnemySpeed < 4f;
                }
                // The hunt's one-fight terms promise a body without the bow: while that
                // promise holds, melee is gear even for a threat that hurts from range.
                if (situation == GearSituation.Combat && HuntBossStatus.MeleeFirstFight(this))
                    context.MeleeOnly = true;
                if (context.MeleeOnly && threat.IsBoss() && BossBowWindowOpen)
                {
                    // The promise bows out exactly once and for one volley only: the
                    // window that reopens the bow lends the blind-zone grant, and the
                    // next weapon ask expires the window before clearing it.
                    context.BlindZoneBow = true;
                    // The blind-zone bow needs resistance data even when resistance-based weapon
                    // choice is off.
                    if (context.ResistMultipliers == null)
                        context.ResistMultipliers = ResistanceMultipliersOf(threat);
                }
                // The boss runs away and charge-kills from below: a ranged body
                // keeps its bow at any range, a melee one holds a loose band the
                // same way (the bow wins the equal score the gate always pays it).
                if (situation == GearSituation.Combat && threat.IsBoss())
                {
                    // A boss air lease overrides whatever the tactic plan and the hunt promise set
                    // above. A ranged lease clears MeleeOnly and BlindZoneBow. A melee lease
                    // leaves both as they were.
                    BossAirWeapon lease = BossAirLease.Weapon(this);
                    if (lease == BossAirWeapon.Ranged)
                    {
                        context.KeepRange = true;
                        context.StayMelee = false;
                        context.MeleeOnly = false;
                        context.BlindZoneBow = false;
                        context.BossAirLease = true;
                    }
                    else if (lease == BossAirWeapon.Melee)
                    {
                        context.StayMelee = true;
                        context.KeepRange = false;
                        context.BossAirLease = true;
                    }
                }
            }
            // Armor is only fitted to the threat in combat. Other situations pass no threat.
            FillArmorSituation(context, situation == GearSituation.Combat ? threat : null);
            return context;
        }

        internal bool BossBowWindowOpen => Time.time < gearBossBowUntil;

        internal void SetBossBowWindow(bool open, float leaseSeconds)
        {
            // An open lease lasts between ArmorHazardMinShare and 30 seconds. Closing sets 0, so
            // BossBowWindowOpen becomes false at once.
            gearBossBowUntil = open
                ? Time.time + Mathf.Clamp(leaseSeconds, ArmorHazardMinShare, 30f)
                : 0f;
        }

        internal bool AdjustGear(GearSituation situation, Character threat, int opponents, bool canApproach, bool threatRanged, float expectedHit, out string journal, bool hunting = false)
        {
            journal = ""; if (!m_nview.IsValid() || !m_nview.IsOwner() || !StateReady) return false;
            float now = Time.time;
            // Adjustments are throttled per situation: 0.5 s in combat and 4 s otherwise. A change
            // of situation bypasses the wait.
            if (gearLastSituation == (int)situation && now < gearNextAt) return false;
            gearLastSituation = (int)situation;
            gearNextAt = now + (situation == GearSituation.Combat ? 0.5f : 4f);
            // In combat, a harvest or pickaxe swing in progress is cancelled so the weapon swap is
            // not refused as InAttack.
            bool harvestAttack = situation == GearSituation.Combat && InAttack() && (HasHarvestAttack || SwingsPickaxe());
            if (harvestAttack)
            {
                if (HasHarvestAttack) ClearHarvestAttack(); else AbortCurrentToolSwing();
                CompanionDiagnostics.Record(this, "gear", "combat: the work swing was aborted so that the weapon can be taken");
            }
            // A cast draw blocks EquipItem's sheathing, so the adjustment stands watch for the
            // release or the release threshold, and the swap Attack.Update can no longer reach
            // rides the same clean take-off as any other switch.
            bool holdDraw = situation == GearSituation.Combat && DrawOnlyBusy
                && (!hunting || (threat != null && threat.IsBoss()));
            if (!GearMayChange(holdDraw))
            {
                if (situation == GearSituation.Combat) CompanionDiagnostics.Record(this, "gear", "combat: equip blocked; attack=" + InAttack() + " evading=" + Evasion.Busy + " blocking=" + IsBlocking() + " locked=" + InventoryMutationLocked);
                // Re-check fast while waiting: an early poll that merely sees a busy body
                // would otherwise push the retry most of a second past the moment it fit.
                if (situation == GearSituation.Combat) gearNextAt = now + GearBlockedRetrySeconds;
                return false; }
            return RunGear(situation, threat, opponents, canApproach, threatRanged, expectedHit, false, out journal, hunting, holdDraw);
        }

        // Spare gear to put away in chests, by prefab, from a fresh snapshot of the pack.
        internal System.Collections.Generic.Dictionary<string, int> GearSurplusDeposit()
        {
            Gear.Collect(m_inventory.GetAllItems(), GetSkillFactor, GearAttackCost, Game.m_durabilityRate);
            return Gear.SurplusDepositUnits();
        }

        // One pass of the gear loop: snapshot the pack, plan for the situation, apply the plan's
        // steps, persist the last applied step and hold further swaps while the hands re-equip.
        // A held draw is let go first when the plan changes the hands.
        private bool RunGear(GearSituation situation, Character threat, int opponents, bool canApproach,
            bool threatRanged, float expectedHit, bool ordered, out string journal, bool hunting = false, bool holdDraw = false)
        {
            journal = "";
            float now = Time.time;
            Gear.Collect(m_inventory.GetAllItems(), GetSkillFactor, GearAttackCost, Game.m_durabilityRate);
            GearContext context = GearContextFor(situation, threat, opponents, canApproach, threatRanged, expectedHit,
                ordered, hunting, holdDraw);
            GearPlan plan = Gear.Plan(context);
            gearLastHold = plan.Hold;
            NoteToolDecision(situation, plan);
            if (plan.Empty) { journal = plan.Detail; return false; }
            if (holdDraw)
            {
                // A draw near its release is let fly; a draw is dropped at most once a gap.
                if (GetAttackDrawPercentage() >= GearDrawKeepFraction || now - gearDrawDroppedAt < GearDrawDropGap)
                { journal = plan.Detail; return false; }
                StopCombatDraw();
                gearDrawDroppedAt = now;
            }
            int applied = Gear.Apply(gearBody ?? (gearBody = new GearBodyAdapter(this)), plan, now, ordered);
            journal = plan.Detail;
            if (applied == 0) return false;
            gearSwapHoldUntil = now + Math.Max(GearSwapHoldSeconds, plan.HandsEquipSeconds);
            if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(GearKey, Gear.Persisted);
            CompanionDiagnostics.Record(this, "gear", situation + ": " + applied + " step(s); " + plan.Detail);
            return true;
        }

        internal DialogueExecutionResult OrderGear()
        {
            if (!CanInteractLocally()) return DialogueExecutionResult.Rejected(CompanionLocalization.Text("gear.order.unavailable", "Команда недоступна: нужны разрешённый живой командир, расстояние и исправное состояние.", "Unavailable: I need my commander nearby and a ready state."));
            if (!GearMayChange()) return DialogueExecutionResult.Rejected(CompanionLocalization.Text("gear.order.busy", "Сейчас снаряжение менять нельзя: я занят ударом, блоком, уклонением или журнал имущества не готов.", "I cannot change gear now: I am attacking, blocking, dodging or my inventory journal is not ready."));
            // An ordered change runs as a safe, threat-free situation with the ordered flag set.
            // Afterwards the next automatic pass is pushed out by 4 s.
            bool changed = RunGear(GearSituation.Safe, null, 1, true, false, 0f, true, out string journal);
            gearNextAt = Time.time + 4f;
            if (changed) return DialogueExecutionResult.Accepted(CompanionLocalization.Text("gear.order.done", "Подобрал снаряжение: {0}.", "I chose my gear: {0}.").Replace("{0}", GearHeldSummary()));
            // The reason behind "nothing", in the same localized gear advice vocabulary.
            return DialogueExecutionResult.Accepted(CompanionLocalization.Text("gear.order.none", "Менять нечего ({0}): {1}.", "Nothing to change ({0}): {1}.").Replace("{0}", GearHeldSummary()).Replace("{1}", GearReasonText(gearLastHold)));
        }

        private static string GearReasonText(GearReason reason)
        {
            return CompanionLocalization.Text(GearAdvisorText.Key(reason),
                GearAdvisorText.Russian(reason), GearAdvisorText.English(reason));
        }

        private static string GearGroupText(GearGroup group)
        {
            return CompanionLocalization.Text(GearAdvisorText.GroupKey(group),
                GearAdvisorText.GroupRussian(group), GearAdvisorText.GroupEnglish(group));
        }

        // The localized names of whatever the hands and body hold right now.
        private static string GearItemName(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return "";
            // Without a localization instance, the raw item name token is shown as-is.
            return Localization.instance == null ? item.m_shared.m_name : Localization.instance.Localize(item.m_shared.m_name);
        }

        private string GearHeldSummary()
        {
            // Empty hands or slots give empty names, which are filtered out so no stray separators
            // appear.
            string hands = string.Join(", ", new[] { GearItemName(m_rightItem), GearItemName(m_leftItem) }.Where(name => name.Length > 0).ToArray());
            string worn = string.Join(", ", new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }.Select(GearItemName).Where(name => name.Length > 0).ToArray());
            string handsText = hands.Length == 0 ? CompanionLocalization.Text("gear.status.empty", "руки пусты", "my hands are empty") : hands;
            string wornText = worn.Length == 0 ? CompanionLocalization.Text("gear.status.noarmor", "брони на мне нет", "I wear no armor") : worn;
            return CompanionLocalization.Text("gear.status.held", "в руках: {0}; броня: {1}", "in hands: {0}; armor: {1}")
                .Replace("{0}", handsText).Replace("{1}", wornText);
        }
    }
}
