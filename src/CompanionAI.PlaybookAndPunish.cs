using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        // Combat Playbook: judge the creature's current attack against the companion's defence. A judgement
        // is reused for the same creature for a short while as long as the observed native attack is
        // unchanged or unreadable; a missing playbook never judges.
        private bool PlaybookJudge(Character enemy, out PlaybookEntry entry, out PlaybookAttack attack, out PlaybookJudgement judgement)
        {
            entry = null;
            attack = null;
            judgement = default(PlaybookJudgement);
            if (enemy == null) return false;
            entry = PlaybookOf(enemy);
            if (entry == null) return false;

            Attack reading = ObservedNativeAttack.Read(enemy);
            int eid = enemy.GetInstanceID();
            // A cached judgement is reused only for the same creature instance, within
            // PlaybookJudgementSeconds, and while the native attack reads as the same object or as
            // nothing. A new swing object forces a fresh judgement even inside that window.
            if (playbookJudgementOk && playbookJudgedId == eid
                && (Time.time - playbookJudgedAt) < PlaybookJudgementSeconds
                && (reading == null || ReferenceEquals(reading, playbookJudgedNative)))
            {
                entry = playbookJudgedEntry;
                attack = playbookJudgedAttack;
                judgement = playbookJudgement;
                // A cached failure stays a failure. A non-damaging attack or a thrown judgement is
                // held with a null attack, so every call in the window returns false without
                // reading again.
                return attack != null;
            }

            // The native attack is remembered first, so a read that finds nothing or fails is still held
            // and only a different swing re-reads.
            playbookJudgementOk = true;
            playbookJudgedId = eid;
            playbookJudgedAt = Time.time;
            playbookJudgedNative = reading;
            playbookJudgedEntry = entry;
            playbookJudgedAttack = null;
            playbookJudgement = default(PlaybookJudgement);
            try
            {
                PlaybookAttack current = CombatPlaybookLive.AttackNow(entry, enemy);
                if (current == null || !current.Damaging) return false;
                AtlasDefense profile = CombatPlaybookLive.DefenseOf(body, out float staggerMax, out float head);
                playbookJudgement = CombatPlaybook.Judge(current, enemy.GetLevel(), in profile, staggerMax, head, 1, 0);
                playbookJudgedAttack = current;
                attack = current;
                judgement = playbookJudgement;
                return true;
            }
            catch (Exception)
            {
                // Any exception from the live reads is swallowed and held as a failed judgement
                // for the rest of the window, the same as a non-damaging attack.
                playbookJudgedAttack = null;
                playbookJudgement = default(PlaybookJudgement);
                return false;
            }
        }

        // Reorders the defence choice by the playbook's judgement of the measured attack, journalling the
        // verdict at most once a second.
        private DefenseChoice PlaybookReorder(Character threat, in DefenseEvaluation evaluation,
            DefenseChoice choice, bool allow, ref string reason)
        {
            // An ordinary impact under full impact defence, or a denied allow, leaves the choice
            // untouched.
            if (!allow || (impactOrdinary && impactMode == ImpactDefence.Full)
                || !PlaybookJudge(threat, out PlaybookEntry entry, out PlaybookAttack attack, out PlaybookJudgement judgement)
                || entry == null || attack == null) return choice;
            DefenseChoice playbooked = CombatPlaybook.Reorder(choice, evaluation.BlockSafe, evaluation.DodgeUsable,
                in judgement, out string window);
            // One throttle serves all creatures, so within a second one creature's verdict can
            // hide another's.
            if (Time.time - playbookJournalAt > 1f)
            {
                playbookJournalAt = Time.time;
                this.Journal("playbook", entry.Prefab + " " + attack.Label + ": " + attack.Shape + (attack.Defence != judgement.Defence
                    ? ", " + attack.Defence + " -> " + judgement.Defence + " (" + judgement.Why + ")" : ", " + judgement.Defence)
                    + "; roll " + judgement.Roll + "; unblocked " + F1(judgement.Unblocked) + " / blocked " + F1(judgement.Blocked)
                    + " / parried " + F1(judgement.Parried) + (judgement.ParryWorth ? " (parry worth)" : "")
                    + (playbooked != choice ? "; " + choice + " -> " + playbooked : "")
                    + ((attack.Overlaid != 0 || entry.HasOverlay) ? "; overlay" : "")
                    + (judgement.Defence == PlaybookDefence.Parry && !judgement.ParryStaggers ? "; the parry only reduces (this creature cannot be staggered)" : "")
                    + (entry.DenyRangeMeters > 0f ? "; deny range " + F1(entry.DenyRangeMeters) + " m ("
                        + (CombatPlaybook.DeniesRanged(entry, Vector3.Distance(transform.position, threat.transform.position)) ? "inside: its ranged attack is off" : "outside") + ")" : ""));
            }
            if (playbooked == choice) return choice;
            // reason must not be null. The separator is added only when a reason already exists.
            reason = (reason.Length > 0 ? reason + "; " : "") + window;
            return playbooked;
        }

        // The playbook's roll heading away from the threat for an aside or through roll; the signed turn
        // alternates after each roll. A missing playbook rolls nothing.
        private bool PlaybookRollHeading(Character target, Vector3 away, out Vector3 heading)
        {
            heading = Vector3.zero;
            if (!PlaybookJudge(target, out PlaybookEntry entry, out PlaybookAttack attack,
                out PlaybookJudgement judgement)) return false;
            PlaybookRoll roll = PlaybookRollOf(entry, judgement.Roll);
            if (roll != PlaybookRoll.Aside && roll != PlaybookRoll.Through) return false;
            if (!CombatPlaybook.RollHeading(roll, away.x, away.z, playbookRollSign, out float x, out float z))
                return false;
            // The sign flips only after a heading is produced, so successive rolls alternate
            // sides. PlaybookSideHeading reads asideRollSign and never flips it.
            playbookRollSign = -playbookRollSign;
            heading = new Vector3(x, 0f, z);
            return true;
        }

        // A side roll is allowed unless the playbook judges the attack is escaped by rolling back.
        private bool PlaybookAllowsSideRoll(Character target)
        {
            return !PlaybookJudge(target, out _, out _, out PlaybookJudgement judgement) || judgement.Roll != PlaybookRoll.Back;
        }

        // The side heading: a through roll when the playbook calls for one, otherwise the 90-degree offset
        // from the away direction.
        private Vector3 PlaybookSideHeading(Character target, Vector3 away)
        {
            if (PlaybookJudge(target, out PlaybookEntry entry, out _, out PlaybookJudgement judgement)
                && PlaybookRollOf(entry, judgement.Roll) == PlaybookRoll.Through
                && CombatPlaybook.RollHeading(PlaybookRoll.Through, away.x, away.z, asideRollSign,
                    out float x, out float z))
            {
                return new Vector3(x, 0f, z);
            }
            // A zero away vector normalizes to zero and gives a zero heading.
            return Quaternion.Euler(0f, 90f * asideRollSign, 0f) * away.normalized;
        }

        // A creature that must never be passed behind turns a through roll into an aside roll.
        private PlaybookRoll PlaybookRollOf(PlaybookEntry entry, PlaybookRoll roll)
        {
            // Only a through roll changes. A null entry leaves the judged roll as it is.
            return roll == PlaybookRoll.Through && entry != null && entry.NeverBehind
                ? PlaybookRoll.Aside : roll;
        }

        // The playbook's cap on punish swings for the companion's weapon class.
        private int PlaybookPunishCap(Character threat)
        {
            PlaybookEntry entry = PlaybookOf(threat);
            // With no playbook entry, the cap is 0.
            return entry == null ? 0
                : CombatPlaybook.PunishCap(entry, CombatPlaybookLive.WeaponClassOf(body));
        }

        // The playbook's measured windup for an ordinary creature while creature tactics are on.
        private float PlaybookMeasuredWindup(Character enemy)
        {
            // Bosses, and any creature while tactics are off, read 0, which PunishReadNow treats
            // as no measured windup.
            return enemy == null || !CombatSettings.CreatureTactics || enemy.IsBoss() ? 0f
                : CombatPlaybookLive.MeasuredWindup(enemy);
        }

        // The playbook's measured recovery left on the creature's attack.
        private float PlaybookMeasuredRecoveryLeft(Character enemy, float sinceHit)
        {
            PlaybookEntry entry = PlaybookOf(enemy);
            return entry == null || enemy == null ? 0f : CombatPlaybookLive.MeasuredRecoveryLeft(entry, enemy, sinceHit);
        }

        // Whether the playbook holds for this creature while it is after the companion.
        private bool PlaybookHolds(Character enemy)
        {
            // The playbook holds only while the creature targets the companion's own body.
            return enemy != null && CombatPlaybook.Holds(PlaybookOf(enemy))
                && enemy.GetBaseAI()?.GetTargetCreature() == body;
        }

        // The approach to a creature the playbook wants flanked: a flank point beside it, taken only if it
        // stands above the water near the companion's height, in clear line and reachable by path.
        private Vector3 PlaybookApproach(Character enemy, Vector3 plain, float standRange, float distance)
        {
            // Flanking is tried only between standRange + 2 m and 16 m. With a stand range of 2 m,
            // that is 4 to 16 m.
            if (distance < standRange + 2f || distance > 16f) return plain;
            PlaybookEntry entry = PlaybookOf(enemy);
            if (entry == null || !CombatPlaybook.WantsFlank(entry)) return plain;
            // A creature whose ranged attack is live at this distance is approached directly.
            if (CombatPlaybook.RangedLiveAt(entry, distance)) return plain;
            Vector3 enemyAt = enemy.transform.position;
            Vector3 facing = enemy.transform.forward;
            Vector3 self = transform.position;
            if (!CombatPlaybook.FlankPoint(enemyAt.x, enemyAt.z, facing.x, facing.z, self.x, self.z,
                standRange + enemy.GetRadius(), out float x, out float z, entry.NeverBehind)) return plain;
            Vector3 point = new Vector3(x, self.y, z);
            // The flank point needs a stand height above 30.1 and within 1.5 m of the companion's
            // own height.
            if (!StandHeight(point, out float height) || height <= 30.1f || Math.Abs(height - self.y) > 1.5f) return plain;
            point.y = height;
            // Sight is tested to a metre above the point, so the ground at the point does not
            // block the line.
            if (Physics.Linecast(body.GetCenterPoint(), point + Vector3.up, SolidsMask) || !HavePath(point)) return plain;
            return point;
        }

        private bool PlaybookGapCloserCloseIn(Character enemy, float distance)
        {
            return CombatPlaybook.GapCloserCloseIn(PlaybookOf(enemy), distance);
        }

        // Journals the creature's measured attack rhythm, when the playbook has one.
        private void JournalPlaybookRhythm(Character target)
        {
            PlaybookEntry entry = PlaybookOf(target);
            if (entry == null) return;
            string rhythm = CombatPlaybookLive.RhythmOf(entry);
            if (rhythm.Length > 0)
            {
                this.Journal("playbook", entry.Prefab + " rhythm: " + rhythm
                    + (entry.CloseMeleeMeters > 0f ? "; gap closer from " + F1(entry.CloseMeleeMeters) + " m" : "")
                    + (entry.NeverBehind ? "; never behind it" : ""));
            }
        }

        // A creature the playbook never fights in melee is declined as a melee target.
        private bool PlaybookDeclinesMelee(Character candidate)
        {
            PlaybookEntry entry = PlaybookOf(candidate);
            if (entry == null || entry.Band != PlaybookBand.NeverMelee) return false;
            // A missing tactics read counts as not ranged-ready.
            return CombatPlaybook.DeclinesMelee(entry, EnemyTacticsLive.SelfFor(body, candidate, 0f)?.RangedReady ?? false);
        }

        // Whether a living threat within 25 m calls for a resistance consumable of this kind.
        private bool PlaybookWantsResist(Character threat, PlaybookConsumableKind kind)
        {
            if (threat == null || threat.IsDead()) return false;
            PlaybookEntry entry = PlaybookOf(threat);
            return entry != null && CombatPlaybook.WantsResist(entry, kind)
                && Vector3.Distance(transform.position, threat.transform.position) <= 25f;
        }

        private ThreatRole PlaybookRole(Character candidate)
        {
            return CombatPlaybook.RoleOf(PlaybookOf(candidate));
        }

        private bool PortalTravelDriveTick(float dt)
        {
            return Portal?.TravelDrive(dt) ?? false;
        }

        // Punishing applies to bosses by their own rule, to stationary hitters, and otherwise only to a lone
        // dangerous creature whose plan punishes after a dodge.
        private bool PunishApplies(Character threat)
        {
            // Bosses are decided by their own rule alone, never by the crowd or plan checks below.
            if (threat != null && !threat.IsDead() && threat.IsBoss()) return BossPunishApplies(threat);
            if (StationaryPunishApplies(threat)) return true;
            // More than one crowding enemy, or a fight the campaign owns, rules punishing out.
            if (threat == null || threat.IsDead() || threat.IsBoss() || CampaignOwnsFight(true) || CrowdEnemies() > 1) return false;
            EnemyTacticPlan plan = DangerPlan(threat);
            return plan != null && plan.DodgePunish && DangerousEnemyRules.MayApply(plan);
        }

        // The opponent is recovering once its attack's hit has passed.
        private bool OpponentRecovering(Character target)
        {
            // target must not be null, since it is used before PunishApplies checks for null.
            if (!target.InAttack() || !PunishApplies(target)) return false;
            return AttackImpactReader.TryTriggerIn(target, out float triggerIn, out _)
                && PunishWindowRules.HitPassed(true, triggerIn);
        }

        // Reads the punish window input once per frame per threat: the threat's windup, recovery and cadence
        // against the companion's own swing.
        private bool PunishReadNow(Character threat)
        {
            int id = threat.GetInstanceID();
            // One read per frame per threat. The result, a failed read included, is reused for the
            // rest of that frame, and asking about a different threat overwrites it.
            if (punishReadFrame == Time.frameCount && punishReadId == id) return punishReadOk;
            punishReadFrame = Time.frameCount;
            punishReadId = id;
            // This is marked failed before any check, so each early return below leaves a cached
            // false for this frame.
            punishReadOk = false;
            if (!PunishApplies(threat)) return false;
            float gap = Vector3.Distance(threat.transform.position, transform.position) - body.GetRadius();
            PunishWindowInput input = new PunishWindowInput { Windup = strikes.ShortestWindupAt(id, gap), OwnSwing = ownSwing.Seconds };
            // The negated test also treats a NaN windup as unread. A zero from the playbook (boss,
            // tactics off) leaves the windup at zero.
            if (!(input.Windup > 0f)) input.Windup = PlaybookMeasuredWindup(threat);
            input.MaxSwings = PlaybookPunishCap(threat);
            bool stationary = StationaryHitter(threat, out _);
            bool stationaryBusy = false;
            float stationarySince = -1f;
            if (stationary)
            {
                input.Windup = StationaryHitterRules.Windup(input.Windup);
                input.MaxSwings = StationaryHitterRules.SwingCap(input.MaxSwings);
                input.Margin = 0.15f;
                input.OwnSwing = StationaryHitterRules.OwnSwing(input.OwnSwing);
            }
            if (threat.InAttack())
            {
                // Mid-attack, a window exists only once the hit has passed. Before that, the read
                // fails.
                if (!AttackImpactReader.TryTriggerIn(threat, out float triggerIn, out _)
                    || !PunishWindowRules.HitPassed(true, triggerIn)) return false;
                input.AttackerBusy = true;
                input.Recovery = strikes.RecoveryLeft(id, Time.time);
                float sinceTrigger = strikes.SinceTrigger(id, Time.time);
                // A missing or NaN elapsed time falls back to the negated trigger time from the
                // impact reader.
                if (!(sinceTrigger >= 0f)) sinceTrigger = -triggerIn;
                // The playbook's measured recovery replaces the strike memory's only when that
                // memory holds no positive shortest recovery for this threat.
                if (!(strikes.ShortestRecovery(id) > 0f)) input.Recovery = PlaybookMeasuredRecoveryLeft(threat, sinceTrigger);
                if (stationary)
                {
                    stationaryBusy = true;
                    stationarySince = sinceTrigger;
                    input.Recovery = StationaryHitterRules.RecoveryFloor(input.Recovery, true, sinceTrigger);
                }
            }
            if (!AttackerCadence.TryRead(threat, gap, out float cooldownGap, out float minInterval, out float sinceEnd)) return false;
            if (stationary)
            {
                cooldownGap = StationaryHitterRules.CooldownFloor(cooldownGap, stationaryBusy,
                    input.Windup + stationarySince, AttackInterval(threat));
            }
            input.CooldownGap = cooldownGap;
            input.MinAttackInterval = minInterval;
            input.SinceAttackEnd = sinceEnd;
            float ownLeft = body.InAttack() ? Math.Max(0f, ownSwing.Seconds - ownSwing.Elapsed(Time.time)) : 0f;
            // The companion is ready only when both its own swing and any dodge wait are over. For
            // example, a 1.2 s swing 0.5 s in leaves 0.7 s; with a dodge wait ending 0.9 s from
            // now, OwnReadyIn is 0.9 s.
            input.OwnReadyIn = Math.Max(ownLeft, Math.Max(0f, dodgeAwaitUntil - Time.time));
            punishRead = input;
            punishReadOk = true;
            return true;
        }

        // The opponent's minimum attack range from its observed or held weapon; zero when unreadable.
        private static float AttackRangeMinOf(Character opponent)
        {
            ItemDrop.ItemData weapon = ObservedNativeAttack.Read(opponent)?.GetWeapon() ?? (opponent as Humanoid)?.GetCurrentWeapon();
            float min = weapon?.m_shared != null ? weapon.m_shared.m_aiAttackRangeMin : 0f;
            // NaN, infinite or negative ranges read as zero.
            return float.IsNaN(min) || float.IsInfinity(min) || min < 0f ? 0f : min;
        }

        // Swings that fit the punish window after the given walk; -1 when there is no window to read.
        private int PunishSwingsFor(Character threat, float walkSeconds)
        {
            if (threat == null || !PunishReadNow(threat)) return -1;
            PunishWindowInput input = punishRead;
            // Walking in delays the first swing. Ready in 0.3 s plus a 0.8 s walk plans from 1.1
            // s. A negative walk adds nothing.
            input.OwnReadyIn += Math.Max(0f, walkSeconds);
            PunishWindow window = PunishWindowRules.Plan(in input);
            JournalPunish(threat, in input, in window, walkSeconds);
            return PunishWindowRules.PostureSwings(in window);
        }

        // Swings for a boss, planned on the longer of the read and the learned windup.
        private int PunishSwingsForReserve(Character boss)
        {
            if (!PunishReadNow(boss)) return -1;
            PunishWindowInput input = punishRead;
            // The learned windup can only lengthen the read one, never shorten it. No walk time is
            // added for a boss.
            float learned = strikes.LearnedWindup(boss.GetInstanceID());
            if (learned > input.Windup) input.Windup = learned;
            PunishWindow window = PunishWindowRules.Plan(in input);
            return PunishWindowRules.PostureSwings(in window);
        }

        private bool PunishCloseIn(Character threat, float walkSeconds)
        {
            // A stationary hitter can call for closing in even when no punish window can be read.
            if (threat != null && StationaryCloseIn(threat, Vector3.Distance(transform.position, threat.transform.position))) return true;
            if (threat == null || !PunishReadNow(threat)) return false;
            PunishWindowInput input = punishRead;
            input.OwnReadyIn += Math.Max(0f, walkSeconds);
            PunishWindow window = PunishWindowRules.Plan(in input);
            return PunishWindowRules.ShouldCloseIn(in window);
        }

        // Journals a standing punish plan, throttled and repeated only when the swing count changes.
        private void JournalPunish(Character threat, in PunishWindowInput input, in PunishWindow window, float walkSeconds)
        {
            // Only standing plans (a walk of 10 ms or less) are journalled, so planned walk-ins
            // are not.
            if (walkSeconds > 0.01f) return;
            int swings = window.Valid ? window.Swings : -1;
            float since = Time.time - punishLoggedAt;
            // Entries are at least 0.4 s apart. An unchanged swing count (an
            // invalid window counts as -1) is repeated at most every 2 s.
            if (since < 0.4f || (swings == punishLoggedSwings && since < 2f)) return;
            punishLoggedSwings = swings;
            punishLoggedAt = Time.time;
            this.Journal("punish", threat.m_name + "; " + PunishWindowRules.Describe(in input, in window)
                + "; sp=" + F1(body.Stamina) + "; dist=" + F1(Vector3.Distance(transform.position, threat.transform.position)));
        }

        internal bool RaidHoldsRepair
        {
            get { return RaidDefenseRules.HoldRepair(raidAtBase, Time.time - raidLastRaiderAt, structureAttackers.Count > 0); }
        }

        private RaidPost RaidPostNow()
        {
            switch (body.Mode)
            {
                case CompanionMode.Follow: return RaidPost.Follow;
                case CompanionMode.Stay: return RaidPost.Stay;
                case CompanionMode.Guard: return RaidPost.Guard;
                case CompanionMode.Retreat: return RaidPost.Retreat;
                default: return RaidPost.Work;
            }
        }

        private Vector3 RaidPostPosition()
        {
            return m_nview.GetZDO().GetVec3("lc_anchor", transform.position);
        }

        private bool RaidInBase(Vector3 at)
        {
            return raidHasBase && RaidDefenseRules.InRadius(Horizontal(at, raidBase), 40f);
        }

        private static bool InPlayerBase(Vector3 at)
        {
            return EffectArea.IsPointInsideArea(at, EffectArea.Type.PlayerBase, 0f) != null;
        }

        // The raid scan, twice a second: creatures attacking player-built structures around the base (or the
        // companion), the ones it cannot win against, and the most urgent attacker out of sight.
        private void ObserveRaid(Player commander)
        {
            if (Time.time < raidScanAt) return;
            raidScanAt = Time.time + 0.5f;
            ReadRaid();
            structureAttackers.Clear();
            raidUnwinnable.Clear();
            raidFar = null;
            raidFarDeclined = false;
            raidCommander = commander;
            // The scan centres on the base when the companion is within 90 m of it horizontally,
            // covering 40 m. Otherwise it covers 14 m around the companion.
            Vector3 center = raidHasBase && Horizontal(transform.position, raidBase) <= 90f ? raidBase : transform.position;
            float radius = center == raidBase && raidHasBase ? 40f : 14f;
            // One creature can return several colliders, so this set limits each character to a
            // single pass.
            raidDuplicates.Clear();
            int count = Physics.OverlapSphereNonAlloc(center, radius, raidBuffer, CharacterLayers);
            StructureUrgency farUrgency = StructureUrgency.None;
            float farDistance = float.MaxValue;
            try
            {
                for (int i = 0; i < count; i++)
                {
                    Character candidate = raidBuffer[i] == null ? null : raidBuffer[i].GetComponentInParent<Character>();
                    // Each slot is cleared as it is read, and the whole buffer again in finally,
                    // so no collider reference outlives the scan, even on an exception.
                    raidBuffer[i] = null;
                    if (candidate == null || candidate == body || candidate == commander || candidate.IsPlayer()
                        || candidate.IsDead() || candidate.IsBoss() || !raidDuplicates.Add(candidate) || !IsEnemy(candidate)) continue;
                    MonsterAI monster = candidate.GetBaseAI() as MonsterAI;
                    if (monster == null) continue;
                    // An event creature refreshes the raider time even when it targets no
                    // structure, which feeds RaidHoldsRepair.
                    if (monster.IsEventCreature()) raidLastRaiderAt = Time.time;
                    StructureUrgency urgency = StructureUrgencyOf(candidate, monster);
                    if (urgency == StructureUrgency.None) continue;
                    raidLastRaiderAt = Time.time;
                    structureAttackers[candidate] = urgency;
                    if (ReferenceEquals(candidate, enemy)) raidEngaged.Add(candidate.GetInstanceID());
                    float distance = Vector3.Distance(transform.position, candidate.transform.position);
                    // The unwinnable verdict is taken only within 16 m. A farther chosen attacker
                    // is checked once after the loop.
                    if (distance <= 16f && RaidUnwinnableNow(candidate))
                    {
                        raidUnwinnable.Add(candidate);
                        RaidJournalDecline(candidate, distance, "the raid's fight-or-avoid verdict finds it unwinnable (opponents on me + it)");
                    }
                    // The far target is the out-of-sight attacker of highest urgency, the nearer
                    // one on a tie. This relies on the ordering of StructureUrgency's values.
                    if (!visibleEnemies.Contains(candidate) && urgency >= farUrgency
                        && (urgency != farUrgency || distance < farDistance))
                    {
                        raidFar = candidate;
                        raidFarPosition = candidate.transform.position;
                        farUrgency = urgency;
                        farDistance = distance;
                    }
                }
            }
            finally
            {
                Array.Clear(raidBuffer, 0, raidBuffer.Length);
            }
            raidRangedReady = RaidRangedReady();
            if (raidFar != null) raidFarDeclined = raidUnwinnable.Contains(raidFar) || RaidUnwinnableNow(raidFar);
            bool retreating = evading || pathRetreatActive;
            // A retreat is counted only on the edge into retreating, and only once the raid has
            // been reported.
            if (raidReported && retreating && !raidWasRetreating) raidRetreats++;
            raidWasRetreating = retreating;
            RaidReportEdges(commander);
        }

        // The base (home, a stay/guard post inside a player base, or the raid's own position in one) and the
        // running raid event.
        private void ReadRaid()
        {
            raidAtBase = false;
            raidHasBase = false;
            ZDO zdo = m_nview.GetZDO();
            if (zdo == null) return;
            // Base precedence: a stored home first, then a stay or guard post inside a player
            // base, then the running event's position if it lies in one.
            if (zdo.GetBool("lc_has_home", false))
            {
                // The NaN default makes a set flag without a stored position fail the finite check
                // rather than yield the origin.
                Vector3 home = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
                if (MovementTargetFinite(home))
                {
                    raidBase = home;
                    raidHasBase = true;
                }
            }
            if (!raidHasBase && (body.Mode == CompanionMode.Stay || body.Mode == CompanionMode.Guard))
            {
                Vector3 post = RaidPostPosition();
                if (InPlayerBase(post))
                {
                    raidBase = post;
                    raidHasBase = true;
                }
            }
            RandEventSystem events = RandEventSystem.instance;
            RandomEvent current = events != null && RandEventSystem.HaveActiveEvent() ? events.GetCurrentRandomEvent() : null;
            if (current == null)
            {
                raidEventText = "";
                // With no event, raidAtBase stays false for this scan.
                raidProfile = RaidDefenseRules.Profile("");
                return;
            }
            if (!raidHasBase && InPlayerBase(current.m_pos))
            {
                raidBase = current.m_pos;
                raidHasBase = true;
            }
            raidAtBase = raidHasBase && RaidDefenseRules.RaidCoversBase(current.m_pos.x, current.m_pos.z, current.m_eventRange, raidBase.x, raidBase.z);
            raidProfile = RaidDefenseRules.Profile(current.m_name);
            string text = string.IsNullOrEmpty(current.m_startMessage) ? current.m_name
                : Localization.instance != null ? Localization.instance.Localize(current.m_startMessage) : current.m_startMessage;
            raidEventText = text ?? "";
            // Long start messages are cut to 48 characters.
            if (raidEventText.Length > 48) raidEventText = raidEventText.Substring(0, 48);
        }

        // How urgently a creature threatens the player-built piece it targets.
        private StructureUrgency StructureUrgencyOf(Character candidate, MonsterAI monster)
        {
            StaticTarget target = monster.GetStaticTarget();
            if (target == null) return StructureUrgency.None;
            Piece piece = target as Piece ?? target.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) return StructureUrgency.None;
            float gap = Horizontal(candidate.transform.position, target.FindClosestPoint(candidate.transform.position));
            return RaidDefenseRules.Urgency(true, candidate.InAttack(), gap, PieceLostHealth(piece));
        }

        // Whether the piece lost health since the last scan; the memory is bounded.
        private bool PieceLostHealth(Piece piece)
        {
            WearNTear wear = piece.GetComponent<WearNTear>();
            if (wear == null) return false;
            int id = piece.GetInstanceID();
            float health = wear.GetHealthPercentage();
            // A piece's first reading is never a loss. After that, only a drop of more than 0.001
            // below its last reading counts.
            bool lost = raidPieceHealth.TryGetValue(id, out float before) && health < before - 0.001f;
            // When the memory is full and a new piece appears, the whole map is dropped, not one
            // entry. Every piece's next reading is then a first reading and cannot count as a
            // loss.
            if (raidPieceHealth.Count >= RaidPieceMemory && !raidPieceHealth.ContainsKey(id)) raidPieceHealth.Clear();
            raidPieceHealth[id] = health;
            // Damaged pieces are only ever added here, up to RaidDamagedMemory. Once that is full,
            // further damage goes unrecorded.
            if (lost && raidDamagedPieces.Count < RaidDamagedMemory) raidDamagedPieces.Add(id);
            return lost;
        }

        // A usable projectile weapon in the inventory with matching ammunition.
        private bool RaidRangedReady()
        {
            List<ItemDrop.ItemData> items = body.GetInventory()?.GetAllItems();
            if (items == null) return false;
            foreach (ItemDrop.ItemData weapon in items)
            {
                ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
                // Ammunition items are never taken as the weapon, even with a projectile attack.
                if (shared?.m_attack == null || shared.m_attack.m_attackType != Attack.AttackType.Projectile
                    || string.IsNullOrEmpty(shared.m_ammoType)
                    || shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                    || shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) continue;
                // A weapon that does not use durability counts even at zero durability.
                if (shared.m_useDurability && weapon.m_durability <= 0f) continue;
                foreach (ItemDrop.ItemData ammo in items)
                {
                    ItemDrop.ItemData.SharedData ammoShared = ammo?.m_shared;
                    if (ammoShared == null) continue;
                    if ((ammoShared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                        || ammoShared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                        && ammoShared.m_ammoType == shared.m_ammoType && ammo.m_stack > 0) return true;
                }
            }
            return false;
        }
    }
}
