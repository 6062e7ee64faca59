/*
 * Extends the companion character with owner-side helpers grouped by concern: animator attach
 * flags for beds and other seats, a solo-game gate that stamps and saves mode commands, aim assist
 * that re-aims or homes projectile shots, and armor upkeep. Hit damage is queued as pending armor
 * wear by DeferArmorWear and later applied by FlushArmorWear a few entries per call, which marks
 * the state dirty and reports breakage through Status. FillArmorSituation reads active status
 * effects and a humanoid threat's carried weapons into a GearContext. Static helpers at the end
 * answer per-item questions about resistances, durability and status-effect lifetimes. Several
 * mutating paths first require a valid network view owned by this instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionHumanoid : Humanoid, Interactable
    {
        internal CompanionBedSleep BedSleep;
        internal CompanionSeat Seat;
        /// <summary>
        /// Set only once both the ZSyncAnimation and the animator were present; until then
        /// BedAnimatorReady checks again on every read, and afterwards the answer kept in
        /// bedParametersOk is reused.
        /// </summary>
        private bool bedParametersChecked;
        private bool bedParametersOk;
        private CompanionRecoveryFire recoveryFire;
        /// <summary>
        /// Smallest share of a threat's total weapon damage that a damage type must reach before
        /// FillArmorSituation counts it as a hazard.
        /// </summary>
        private const float ArmorHazardMinShare = 0.1f;
        private CompanionAI staminaAi;
        private ItemDrop.ItemData shotAmmo;
        private int shotAmmoBefore;
        private float ownFireClock;
        internal const string ExecutorEpochKey = "lc_exec_epoch";
        internal const string ArbiterKey = "lc_cmd_arb_v1";
        private CommandArbiter commandArbiter;
        private const string StanceKey = "lc_stance";
        private ItemDrop.ItemData crossbowItem;
        private float crossbowFinalSpent;
        private bool crossbowTriggering;
        private HashSet<string> animatorParameters;
        private bool mvCrouchOn;
        internal const string CommanderKey = "lc_commander";
        private const string InventoryKey = "lc_inventory_v1";
        internal CompanionSurvival Survival;
        internal CompanionEvasion Evasion;
        internal CompanionSkills SkillProgress;
        internal CompanionSwimPhysiology SwimPhysiology;
        private bool wasOwner;
        private bool dirty;
        private bool loading;
        private bool equipmentRestorePending;
        private float saveTimer;
        private float staminaDelay;
        private float drowningTimer;
        private long lastCommand;
        private long attackGeneration;
        private long attackOwner;
        private ItemDrop.ItemData drawWeapon;
        private Character attackTarget;
        private bool combatChainRequest;
        internal bool PersistenceError;
        private float shotDraw;
        private bool LastSwingKeptRoll;
        private const string GearKey = "lc_gear_last";
        private GearBodyAdapter gearBody;
        private float gearNextAt;
        private float gearDelayUntil;
        private float gearSwapHoldUntil;
        private const float GearSwapHoldSeconds = 0.9f;
        private const float GearDrawDropGap = 2.5f;
        private const float GearBlockedRetrySeconds = 0.15f;
        private const float GearDrawKeepFraction = 0.6f;
        private float gearBossBowUntil;
        private NativeHarvestTarget harvestAttackTarget;
        private ItemDrop.ItemData harvestAttackTool;
        private bool harvestAttackSecondary;
        private bool harvestAttackTrial;
        private bool harvestAttackInPlace;
        private float nextSecondaryValidation;
        private float nextAimSearch;
        private Attack harvestAimAction;
        private Vector3? harvestAimPoint;
        private long harvestAttackTask;
        private long harvestAttackOwner;
        private long harvestAttackCommand;
        private Vector3 harvestAttackAnchor;
        private const float GeometryJournalSeconds = 4f;
        private float nextGeometryJournal;
        internal const string HomeWalkKey = "lc_homewalk";
        private bool homeWalkDeferLogged;
        internal const string RoleSchemaKey = "lc_role_schema";
        internal const string RoleModeKey = "lc_role_mode";
        internal const string RolePostKey = "lc_role_post";
        internal const string RoleAnchorKey = "lc_role_anchor";
        internal const string MissionKindKey = "lc_role_mission";
        internal const string MissionTokenKey = "lc_role_mission_token";
        internal const string RoleReturnedKey = "lc_role_returned";
        private const int RoleSchema = 1;
        internal float RoleWalkUntil;
        internal Vector3 RoleWalkGoal;
        private MissionKind pendingVehicle;
        private int beforeMode;
        private long beforeNonce;
        private bool beforeHasAnchor;
        private Vector3 beforeAnchor;
        internal float RoleNoteUntil;
        internal const float RoleNoteSeconds = 12f;
        internal const string RoutineSchemaKey = "lc_routine_schema";
        internal const string RoutinePermKey = "lc_routine_perm";
        internal const string RoutineAuthorKey = "lc_routine_author";
        internal const string RoutineWorkDayKey = "lc_routine_work_day";
        internal const string RoutineWorkCountKey = "lc_routine_work_n";
        internal const string RoutineTaskKey = "lc_routine_task";
        internal CompanionSit Sit;
        private bool sitParametersChecked;
        private bool sitParametersOk;
        private bool inventoryGiveInProgress;
        private GiveOutcome inventoryGiveFailure;
        private bool inventoryTakeInProgress;
        private InventoryTakeFailure inventoryTakeFailure;
        private const float DeathDropRadius = 8f;
        private DeathPlanOffer deathOffer;
        private Vector3 graveSwimFrom;
        private bool deathReleaseApproved;
        private Core.Death.DeathHold deathHoldTold;
        internal int DeathRetryAttempts;
        internal const string HarvestPlanKey = "lc_harvest_v1";
        private long pendingResumeHarvestTask;
        private byte[] pendingResumeHarvestPacket;
        private bool groundSwing;
        private bool groundSwingWantVein;
        private long groundSwingOwner;
        private long groundSwingCommand;
        private Vector3 groundSwingPoint;
        private static int groundTerrainMask;
        internal const float GroundSwingTolerance = 1.2f;
        private bool obstacleSwing;
        private long obstacleSwingOwner;
        private long obstacleSwingCommand;
        internal const string RemoteSayRpc = "LC_RemoteSay";
        private long remoteSayLast;
        private static GameObject cachedTombstone;
        internal const string GatherTargetKey = "lc_gather_target_v1";
        private const string GatherTargetPendingKey = "lc_gather_target_pending";

        /// <summary>
        /// True when the synced animator has a bool parameter named attach_bed, the flag that
        /// BedLieRaise and BedLieLower set.
        /// </summary>
        internal bool BedAnimatorReady
        {
            get
            {
                if (bedParametersChecked) return bedParametersOk;
                var sync = GetComponent<ZSyncAnimation>();
                bedParametersChecked = sync != null && m_animator != null;
                bedParametersOk = bedParametersChecked
                    && sync.HasParameter("attach_bed", AnimatorControllerParameterType.Bool);
                return bedParametersOk;
            }
        }

        /// <summary>
        /// Reads the attach_bed bool straight from the animator; false when there is no animator.
        /// </summary>
        internal bool BedFlagRaised => m_animator != null && m_animator.GetBool("attach_bed");

        /// <summary>
        /// Same check as BedAnimatorReady for any bool parameter name, but done afresh on every
        /// call with no caching; a null or empty name gives false.
        /// </summary>
        internal bool AttachParameterReady(string name)
        {
            var sync = GetComponent<ZSyncAnimation>();
            return !string.IsNullOrEmpty(name) && sync != null && m_animator != null
                && sync.HasParameter(name, AnimatorControllerParameterType.Bool);
        }

        internal bool AttachFlagRaised(string name)
            => m_animator != null && !string.IsNullOrEmpty(name) && m_animator.GetBool(name);

        /// <summary>
        /// A null or empty name is ignored; otherwise the bool is set through m_zanim without
        /// checking that the parameter exists, so callers can ask AttachParameterReady first.
        /// </summary>
        internal void AttachRaise(string name)
        {
            if (!string.IsNullOrEmpty(name)) m_zanim.SetBool(name, true);
        }

        internal void AttachLower(string name)
        {
            if (!string.IsNullOrEmpty(name)) m_zanim.SetBool(name, false);
        }

        /// <summary>
        /// Bed variants skip the name checks and always target attach_bed.
        /// </summary>
        internal void BedLieRaise() { m_zanim.SetBool("attach_bed", true); }

        internal void BedLieLower() { m_zanim.SetBool("attach_bed", false); }

        /// <summary>
        /// Snaps the companion to the given pose and clears the rigidbody's linear and angular
        /// velocity so physics does not carry it off the spot; without a body only the transform
        /// moves.
        /// </summary>
        internal void BedPin(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
            if (m_body != null)
            {
                m_body.linearVelocity = Vector3.zero;
                m_body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Checks in turn each condition a campaign command needs and returns false with the first
        /// failure as a readable reason, leaving reason empty on success.
        /// </summary>
        internal bool CampaignGate(out string reason)
        {
            reason = "";
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                reason = "this instance does not own the companion";
                return false;
            }
            if (IsDead())
            {
                reason = "the companion is dead";
                return false;
            }
            if (!StateReady || PersistenceError || Survival.Failed)
            {
                reason = "the saved state is not ready";
                return false;
            }
            if (InventoryMutationLocked)
            {
                reason = "the inventory journal holds an unfinished operation";
                return false;
            }
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()
                || Player.m_localPlayer.GetPlayerID() != Commander)
            {
                reason = "the commander is not here";
                return false;
            }
            // A missing ZNet instance also counts as not solo.
            if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0)
            {
                reason = "not a solo game";
                return false;
            }
            // CampaignCommand stamps at least lastCommand + 1, which would overflow at
            // long.MaxValue, so the gate refuses before that point.
            if (lastCommand == long.MaxValue)
            {
                reason = "the command counter is exhausted";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Issues a mode change as the local player once CampaignGate passes, then confirms it by
        /// reading the stamp back from the lc_last_command ZDO key. An exception thrown by
        /// ApplyCommand is turned into a false result with the exception type name as reason.
        /// </summary>
        internal bool CampaignCommand(CompanionMode mode, out long nonce, out string reason)
        {
            nonce = 0L;
            if (!CampaignGate(out reason)) return false;
            // The stamp is the current UTC tick count, raised to lastCommand + 1 when the clock is
            // not ahead, so it is always above lastCommand; e.g. lastCommand 500 and Ticks 400
            // give 501.
            long stamp = Math.Max(DateTime.UtcNow.Ticks, lastCommand + 1L);
            try
            {
                ApplyCommand(Player.m_localPlayer, (int)mode, stamp);
            }
            catch (Exception e)
            {
                reason = e.GetType().Name;
                return false;
            }
            // Any other stored value, including the 0 default, means the command was not recorded
            // and the call fails.
            if (m_nview.GetZDO().GetLong("lc_last_command", 0L) != stamp)
            {
                reason = "the command was not saved";
                return false;
            }
            // The nonce is set only on full success and is remembered so IsOwnCommand can tell
            // this companion's own commands from others.
            nonce = stamp;
            NoteOwnCommand(stamp);
            CompanionDiagnostics.Record(this, "campaign-command", "mode=" + mode + "; nonce=" + stamp);
            return true;
        }

        /// <summary>
        /// Tells whether something other than the campaign order with ownNonce is steering the
        /// companion. That is a role mission carrying another token, unless it is a build mission
        /// whose CompanionBuilding trip is still open, or a current mode of Retreat, Equip or Drop.
        /// </summary>
        internal bool CampaignForeignMission(long ownNonce)
        {
            var role = ReadRoleRecord();
            if (role.HasMission && role.MissionToken != ownNonce
                && (role.Mission != MissionKind.Build || !(GetComponent<CompanionBuilding>()?.TripOpen ?? false)))
                return true;
            var mode = Mode;
            return mode == CompanionMode.Retreat || mode == CompanionMode.Equip || mode == CompanionMode.Drop;
        }

        internal void NoteOwnCommand(long nonce) { ownCommands.Note(nonce); }

        internal bool IsOwnCommand(long nonce) => ownCommands.Contains(nonce);

        /// <summary>
        /// Last stored command stamp, or 0 when the network view is missing or invalid.
        /// </summary>
        internal long CampaignCommandStamp
            => m_nview == null || !m_nview.IsValid() ? 0L : m_nview.GetZDO().GetLong("lc_last_command", 0L);

        /// <summary>
        /// Ends the gather order stamped with token and returns whether it has ended. A token of 0
        /// or less, a missing or invalid view, or death count as already ended, and a non-owner
        /// gets false. If the companion is no longer in Forage under that exact stamp, another
        /// order has replaced it and nothing is done.
        /// </summary>
        internal bool CampaignEndMission(long token, string detail)
        {
            if (token <= 0L || m_nview == null || !m_nview.IsValid() || IsDead()) return true;
            if (!m_nview.IsOwner()) return false;
            var zdo = m_nview.GetZDO();
            if (Mode != CompanionMode.Forage || zdo.GetLong("lc_last_command", 0L) != token) return true;
            var role = ReadRoleRecord();
            string how;
            // When the active role mission carries this token it is cancelled through the role
            // return path; otherwise a fresh Stay command replaces the order and lc_resume_mode is
            // set to -1 before saving.
            if (role.HasMission && role.MissionToken == token)
            {
                StepRoleReturn(0.25f, MissionOutcome.Cancelled, detail, false, false,
                    Player.m_localPlayer != null && !Player.m_localPlayer.IsDead());
                how = "role return";
            }
            else
            {
                long stayNonce;
                string refusal;
                if (CampaignCommand(CompanionMode.Stay, out stayNonce, out refusal))
                {
                    zdo.Set("lc_resume_mode", -1);
                    SaveState();
                    how = "stay";
                }
                else
                {
                    how = "refused: " + refusal;
                }
            }
            // Read again after the attempt, since a refused Stay command leaves the order running.
            bool ended = Mode != CompanionMode.Forage || zdo.GetLong("lc_last_command", 0L) != token;
            CompanionDiagnostics.Record(this, "campaign-release", "gather order " + token
                + (ended ? " ended" : " still runs") + " (" + how + "): " + detail);
            return ended;
        }

        /// <summary>
        /// Created on first use; RecoveryFireIfAny returns null until then, so callers can look
        /// without creating one.
        /// </summary>
        internal CompanionRecoveryFire RecoveryFire
            => recoveryFire ?? (recoveryFire = new CompanionRecoveryFire(this));
        internal CompanionRecoveryFire RecoveryFireIfAny => recoveryFire;

        /// <summary>
        /// True only when the left-hand item has shared data and is of shield type.
        /// </summary>
        internal bool HuntBossHasShield()
            => (object)m_leftItem != null && m_leftItem.m_shared != null
                && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        public int AttacksReleased { get; private set; }
        public int AttacksAborted { get; private set; }

        internal void NoteShot(string note) { ShotNote = note; }

        internal bool CombatDrawing => drawWeapon != null;

        internal void HuntBossInteract(GameObject target)
        {
            // Plays the interaction animation toward the target only on the owning instance with a
            // valid view; a null target is ignored.
            if (target == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            DoInteractAnimation(target);
        }

        internal int SilentAimShots { get; private set; }
        internal int SilentAimFallbacks { get; private set; }
        internal int MagicBulletShots { get; private set; }

        // Returns the target to home onto, or null for an ordinary shot.
        internal Character AimAssistShotTarget(Attack attack, ItemDrop.ItemData weapon)
        {
            // No assist at all when every aim assist option is off, the view is not owned here, or
            // the companion is dead.
            if (!AimAssistPolicy.Any || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead())
                return null;
            // Missing weapon data falls back to SkillType.None, so bow is false for such a weapon.
            var skill = weapon?.m_shared?.m_skillType ?? Skills.SkillType.None;
            bool bow = skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
            if (!AimAssistRules.WeaponQualifies(
                    attack.m_attackType == Attack.AttackType.Projectile, bow))
                return null;
            var target = attackTarget;
            return AimAssistRules.ShotQualifies(AimAssistPolicy.Any, true, true,
                AimAssistQualifies(target))
                ? target : null;
        }

        /// <summary>
        /// Passes the rules null-guarded facts about the target: each fact is false for a null
        /// target, and BaseAI.IsEnemy is only called with a non-null one.
        /// </summary>
        internal bool AimAssistQualifies(Character target) => AimAssistRules.TargetQualifies(
            target != null, target != null && target.IsDead(),
            target != null && target.IsPlayer(), target != null && target.IsTamed(),
            target is CompanionHumanoid, target != null && BaseAI.IsEnemy(this, target));

        /// <summary>
        /// Aims at the horizontal centre of the target's collider bounds, with the height chosen by
        /// AimAssistRules from the bounds' bottom and top, the smaller horizontal half-extent as
        /// radius, and whether the target is humanoid. Without a collider the point is one unit
        /// above the target's position.
        /// </summary>
        internal static Vector3 AimAssistPoint(Character target)
        {
            var cap = target.GetCollider();
            if (cap == null)
                return target.transform.position + Vector3.up;
            var b = cap.bounds;
            float radius = Mathf.Min(b.extents.x, b.extents.z);
            return new Vector3(b.center.x,
                AimAssistRules.AimHeight(b.min.y, b.max.y, radius, target is Humanoid),
                b.center.z);
        }

        /// <summary>
        /// Adjusts a projectile at launch: SilentAim may replace its direction, then MagicBullets
        /// may add homing, and each runs whether or not the other did. A null projectile or target
        /// leaves the shot unchanged.
        /// </summary>
        internal void AimAssistLaunch(Projectile projectile, Character target, ref Vector3 velocity)
        {
            if (projectile == null || target == null) return;
            float speed = velocity.magnitude;
            // Flight time the solver may consider is the projectile's time to live capped at 10
            // seconds, or 10 when that is not positive; e.g. a ttl of 4 gives 4, a ttl of 30 gives
            // 10.
            float cap = projectile.m_ttl > 0f ? Mathf.Min(projectile.m_ttl, 10f) : 10f;
            if (AimAssistPolicy.SilentAim)
            {
                var origin = projectile.transform.position;
                var point = AimAssistPoint(target);
                // Negative gravity or drag is clamped to 0 before solving.
                var solved = AimAssistRules.TrySolve(
                    CompanionAimAssist.V(origin), CompanionAimAssist.V(point),
                    CompanionAimAssist.V(target.GetVelocity()), speed,
                    Mathf.Max(0f, projectile.m_gravity), Mathf.Max(0f, projectile.m_drag),
                    Time.fixedDeltaTime, cap,
                    out var direction, out var flight);
                if (solved)
                {
                    // Only the direction changes; multiplying by the original speed keeps the
                    // shot's power the same.
                    velocity = CompanionAimAssist.U(direction) * speed;
                    // The rotation follows the new velocity so the projectile faces its new flight
                    // path.
                    projectile.transform.rotation = Quaternion.LookRotation(velocity);
                    SilentAimShots++;
                    CompanionDiagnostics.Record(this, "cheat-aim",
                        "SilentAim: " + Utils.GetPrefabName(target.gameObject)
                        + " at " + Vector3.Distance(origin, point).ToString("0.0", CultureInfo.InvariantCulture)
                        + " m, flight " + flight.ToString("0.00", CultureInfo.InvariantCulture)
                        + " s, speed " + speed.ToString("0.0", CultureInfo.InvariantCulture)
                        + "; own function, not the stock aim");
                }
                else
                {
                    // With no solution the incoming velocity is left untouched and only the
                    // fallback counter rises.
                    SilentAimFallbacks++;
                    CompanionDiagnostics.Record(this, "cheat-aim",
                        "SilentAim: no solution for " + Utils.GetPrefabName(target.gameObject)
                        + " (out of reach); the stock aim is kept");
                }
            }
            if (AimAssistPolicy.MagicBullets && CompanionAimAssist.CanHome)
            {
                projectile.gameObject.AddComponent<MagicBulletHoming>().Begin(this, target, projectile);
                MagicBulletShots++;
            }
        }

        /// <summary>
        /// Localized slot label; any slot other than helmet, legs or chest falls through to the
        /// cape text.
        /// </summary>
        private static string ArmorSlotName(ArmorSlot slot)
        {
            switch (slot)
            {
                case ArmorSlot.Helmet:
                    return CompanionLocalization.Text("armor.slot.helmet", "шлем", "helmet");
                case ArmorSlot.Legs:
                    return CompanionLocalization.Text("armor.slot.legs", "поножи", "leg armor");
                case ArmorSlot.Chest:
                    return CompanionLocalization.Text("armor.slot.chest", "нагрудник", "chest armor");
                default:
                    return CompanionLocalization.Text("armor.slot.shoulder", "плащ", "cape");
            }
        }

        /// <summary>
        /// Queues wear from a hit instead of applying it at once; nothing is queued when no body
        /// armor is worn or the computed wear is zero or less.
        /// </summary>
        private void DeferArmorWear(HitData hit)
        {
            if (!HasBodyArmorEquipped()) return;
            float dmg, pierce;
            CompanionArmorWear.ReadHit(hit, out dmg, out pierce);
            float damage = ArmorWearRules.WearDamage(dmg, pierce);
            if (damage <= 0f) return;
            ArmorWear.Ledger.Defer(damage);
            CompanionDiagnostics.Record(this, "armor-wear",
                "deferred " + damage.ToString("0.0", CultureInfo.InvariantCulture)
                + "; pending=" + ArmorWear.Ledger.PendingCount);
        }

        /// <summary>
        /// Applies at most 8 queued wear entries per call, so a burst of hits spreads over later
        /// calls; e.g. 20 pending entries take three calls of 8, 8 and 4. Each entry is planned
        /// against the four armor slots, and each outcome, applied or not, goes to ReportArmorWear.
        /// </summary>
        private void FlushArmorWear()
        {
            if (ArmorWear.Ledger.PendingCount == 0) return;
            const int perFrame = 8;
            for (int i = 0; i < perFrame && ArmorWear.Ledger.TryTakePending(out float damage); i++)
            {
                ItemDrop.ItemData changed;
                var outcome = ArmorWear.Plan(damage, 0f, m_chestItem, m_legItem, m_helmetItem,
                    m_shoulderItem, NativeArmorRoll, out changed);
                // Durability is written and the state marked dirty only when the plan both applied
                // and named the changed item.
                if (outcome.Applied && changed != null)
                {
                    changed.m_durability = outcome.After;
                    dirty = true;
                }
                ReportArmorWear(outcome);
            }
        }

        /// <summary>
        /// Stays quiet for zero-damage outcomes without a slot index and when no armor is worn;
        /// other outcomes are logged with the current armor condition. A broken piece is also
        /// recorded through NoteWornBreak and announced in Status with the slot name filled into
        /// {0}.
        /// </summary>
        private void ReportArmorWear(ArmorWearOutcome outcome)
        {
            if ((outcome.Reason == ArmorWearReason.NoDamage && outcome.Index < 0)
                || outcome.Reason == ArmorWearReason.NoArmorWorn)
                return;
            var state = ArmorStateFor(0f);
            CompanionDiagnostics.Record(this, "armor-wear", outcome + "; " + state.Describe());
            if (!outcome.Broke) return;
            // Maps the slot back to its item; any slot other than chest, legs or helmet is taken
            // as the shoulder item.
            NoteWornBreak(outcome.Slot == ArmorSlot.Chest ? m_chestItem
                : outcome.Slot == ArmorSlot.Legs ? m_legItem
                : outcome.Slot == ArmorSlot.Helmet ? m_helmetItem : m_shoulderItem);
            Status = CompanionLocalization.Text("armor.broke",
                "Броня повреждена: {0} сломан(а), защиты нет, нужен ремонт.",
                "Armor damaged: {0} is broken, no protection, it needs repair.")
                .Replace("{0}", ArmorSlotName(outcome.Slot));
        }

        /// <summary>
        /// Condition of the four worn pieces if the next hit added nextHitWear; passing 0 describes
        /// the current state.
        /// </summary>
        internal ArmorCondition ArmorStateFor(float nextHitWear)
            => ArmorWear.Condition(m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, nextHitWear);

        private bool HasBodyArmorEquipped()
            => m_chestItem != null || m_legItem != null || m_helmetItem != null || m_shoulderItem != null;

        /// <summary>
        /// Puts a repaired armor piece back on only when its slot is empty and the companion is
        /// idle: owned view, unlocked inventory journal, no attack or evasion running, not swimming
        /// off the ground, and the item still in its inventory. An item of any other type counts as
        /// a filled slot and is refused.
        /// </summary>
        internal bool TryReequipArmor(ItemDrop.ItemData item)
        {
            if (!CompanionArmorWear.CanReequip(item) || !m_nview.IsValid()
                || !m_nview.IsOwner() || InventoryMutationLocked || InAttack()
                || Evasion.Busy || (IsSwimming() && !IsOnGround())
                || !m_inventory.ContainsItem(item))
                return false;
            bool empty;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Chest: empty = m_chestItem == null; break;
                case ItemDrop.ItemData.ItemType.Legs: empty = m_legItem == null; break;
                case ItemDrop.ItemData.ItemType.Helmet: empty = m_helmetItem == null; break;
                case ItemDrop.ItemData.ItemType.Shoulder: empty = m_shoulderItem == null; break;
                default: empty = false; break;
            }
            if (!empty) return false;
            EquipItem(item, false);
            // Success is judged by the item's m_equipped flag after EquipItem.
            if (!item.m_equipped) return false;
            dirty = true;
            CompanionDiagnostics.Record(this, "armor-wear",
                "re-equipped repaired " + item.m_shared.m_name + "; " + ArmorStateFor(0f).Describe());
            return true;
        }

        /// <summary>
        /// Fills the gear context with sneaking, frost exposure and per-type damage hazards from
        /// one threat.
        /// </summary>
        internal void FillArmorSituation(GearContext context, Character threat)
        {
            try
            {
                // Damage modifiers from status effects are summed while skipping effects granted
                // by worn gear, so protection counts only from other sources.
                HitData.DamageModifiers total = default(HitData.DamageModifiers);
                foreach (var effect in GetSEMan().GetStatusEffects())
                {
                    if (effect == null || IsWornGearEffect(effect)) continue;
                    effect.ModifyDamageMods(ref total);
                }
                context.Sneaking = IsCrouching();
                context.FrostEnvironment = CompanionWeather.InFrostBiome(transform.position)
                    && !ProtectiveModifier(total.GetModifier(HitData.DamageType.Frost));
                // Without a living humanoid threat that has an inventory, Sneaking and
                // FrostEnvironment stay set but ArmorHazard is left as it was.
                if (threat == null || threat.IsDead() || !(threat is Humanoid foe) || foe.GetInventory() == null)
                    return;
                var kinds = new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
                    HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
                    HitData.DamageType.Poison, HitData.DamageType.Spirit };
                // The eight slots of profile follow the order of kinds and of the by array, so
                // index i means the same damage type in all three.
                float[] profile = new float[8];
                float total_sum = 0f;
                int armed = 0;
                foreach (var item in foe.GetInventory().GetAllItems())
                {
                    var shared = item?.m_shared;
                    if (shared == null) continue;
                    var kind = shared.m_itemType;
                    if (kind != ItemDrop.ItemData.ItemType.OneHandedWeapon
                        && kind != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        && kind != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                        && kind != ItemDrop.ItemData.ItemType.Bow)
                        continue;
                    var d = item.GetDamage();
                    float[] by = { d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
                    float item_total = 0f;
                    for (int i = 0; i < 8; i++)
                    {
                        // Only finite positive damage values count; a weapon with none is not
                        // counted as armed.
                        if (!GearAdvisor.Finite(by[i]) || by[i] <= 0f) continue;
                        profile[i] += by[i]; item_total += by[i];
                    }
                    if (item_total <= 0f) continue;
                    total_sum += item_total;
                    armed++;
                }
                // No armed weapon or no positive damage also leaves ArmorHazard unchanged.
                if (armed == 0 || total_sum <= 0f) return;
                float[] hazard = null;
                for (int i = 0; i < 8; i++)
                {
                    // Hazard is the average damage per armed weapon times the type's share, capped
                    // at 60; e.g. two weapons totalling 100 with 30 slash give share 0.3 and
                    // hazard 50 × 0.3 = 15, while 5 poison has share 0.05, below the 0.1 minimum,
                    // and is skipped.
                    float fraction = profile[i] / total_sum;
                    if (fraction < ArmorHazardMinShare || ProtectiveModifier(total.GetModifier(kinds[i]))) continue;
                    // The array is created only for the first qualifying type, so ArmorHazard
                    // becomes null when none qualifies.
                    if (hazard == null) hazard = new float[8];
                    hazard[i] = Math.Min((float)((total_sum / armed) * fraction), 60f);
                }
                context.ArmorHazard = hazard;
            }
            catch (Exception) { context.ArmorHazard = null; context.FrostEnvironment = false; }
        }

        /// <summary>
        /// Slightly, normally and very resistant, Ignore and Immune count as protective; any other
        /// modifier does not.
        /// </summary>
        private static bool ProtectiveModifier(HitData.DamageModifier modifier)
            => modifier == HitData.DamageModifier.Resistant || modifier == HitData.DamageModifier.VeryResistant
               || modifier == HitData.DamageModifier.SlightlyResistant
               || modifier == HitData.DamageModifier.Ignore || modifier == HitData.DamageModifier.Immune;

        /// <summary>
        /// Matches an effect by name hash against the set and equip effects of the four armor slots
        /// plus the utility and trinket items, so FillArmorSituation can skip effects the gear
        /// itself grants.
        /// </summary>
        private bool IsWornGearEffect(StatusEffect effect)
        {
            int hash = effect.NameHash();
            foreach (ItemDrop.ItemData it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem,
                m_utilityItem, m_trinketItem })
            {
                var shared = it?.m_shared;
                if (shared == null) continue;
                if ((shared.m_setStatusEffect != null && shared.m_setStatusEffect.NameHash() == hash)
                    || (shared.m_equipStatusEffect != null && shared.m_equipStatusEffect.NameHash() == hash))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the item's own damage modifier list; unlike ProtectiveModifier it does not count
        /// Ignore.
        /// </summary>
        private static bool Resists(ItemDrop.ItemData item, HitData.DamageType type)
        {
            var mods = item.m_shared?.m_damageModifiers;
            if (mods == null) return false;
            foreach (var pair in mods)
                if (pair.m_type == type && (pair.m_modifier == HitData.DamageModifier.Resistant
                    || pair.m_modifier == HitData.DamageModifier.VeryResistant
                    || pair.m_modifier == HitData.DamageModifier.SlightlyResistant
                    || pair.m_modifier == HitData.DamageModifier.Immune))
                    return true;
            return false;
        }

        /// <summary>
        /// Items without durability are always usable; others need durability above zero.
        /// </summary>
        private static bool Usable(ItemDrop.ItemData item)
            => !item.m_shared.m_useDurability || item.m_durability > 0f;

        /// <summary>
        /// Identifies the wisp light by its equip effect's object name Demister.
        /// </summary>
        private static bool IsWispLight(ItemDrop.ItemData item)
            => item.m_shared.m_equipStatusEffect != null
                && item.m_shared.m_equipStatusEffect.name == "Demister";

        /// <summary>
        /// Name of the consume effect, or an empty string when the item has none.
        /// </summary>
        private static string ConsumeEffect(ItemDrop.ItemData item)
            => item.m_shared.m_consumeStatusEffect != null
                ? item.m_shared.m_consumeStatusEffect.name : "";

        /// <summary>
        /// Full duration of a status effect as defined in ObjectDB, or 0 when ObjectDB is absent,
        /// the effect is unknown, or its time to live is not finite and positive.
        /// </summary>
        private static double StockTtl(int hash)
        {
            var effect = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(hash) : null;
            return effect != null && BiomeReadinessRules.Finite(effect.m_ttl) && effect.m_ttl > 0f
                ? effect.m_ttl : 0d;
        }

        /// <summary>
        /// Time left on the effect currently active on this companion, with 0 for an absent effect
        /// or a remainder that is not finite and positive.
        /// </summary>
        private double ActiveSeconds(int hash)
        {
            var effect = m_seman.GetStatusEffect(hash);
            if (effect == null) return 0d;
            float remaining = effect.GetRemaningTime();
            return BiomeReadinessRules.Finite(remaining) && remaining > 0f ? remaining : 0d;
        }

    }
}
