using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI
    {
        private string FoeOf
        {
            get { return impactOrdinary ? PluginText.T("boss.the_enemy_s") : PluginText.T("boss.the_boss_s"); }
        }

        // The candidate due to strike first; the impact due after it is kept as the next one.
        // The read defends the first hit, not the nearer one.
        private Character EarliestBossImpactThreat(Character target)
        {
            // Reset each scan so a next impact from an earlier scan is never carried over.
            bossNextImpact = default;
            int n = 0;
            foreach (Character c in visibleEnemies)
            {
                // The scan arrays bound the candidates; enemies beyond their length are not
                // considered.
                if (n >= bossScanImpacts.Length) { break; }
                if (c == null || c.IsDead() || !c.InAttack()) { continue; }
                if (!BossAttackThreat(c, false, out _, out _, out _)) { continue; }
                // bossScanImpact is taken as the impact for c, as left by the threat check just
                // made.
                bossScanImpacts[n] = bossScanImpact;
                bossScanOwners[n++] = c;
            }
            int due = BossImpactRules.Earliest(bossScanImpacts, n, out int second);
            if (due < 0)
            {
                // Owners are cleared so the array holds no character references between scans.
                Array.Clear(bossScanOwners, 0, bossScanOwners.Length);
                return target;
            }
            Character chosen = bossScanOwners[due] ?? target;
            if (second >= 0) { bossNextImpact = bossScanImpacts[second]; }
            // Journaled once per change of the chosen enemy; choosing the target again re-arms the
            // log.
            if (chosen != target && chosen != bossOrderLogged)
            {
                bossOrderLogged = chosen;
                this.Journal("boss-order", "earliest impact first: " + chosen.m_name + " in " + F2(bossScanImpacts[due].Start) + " s before " + target.m_name);
            }
            else if (chosen == target) { bossOrderLogged = null; }
            Array.Clear(bossScanOwners, 0, bossScanOwners.Length);
            return chosen;
        }

        private bool BossImpactPlan(
            Character target,
            Attack attack,
            BossAttackShape shape,
            Vector3 here,
            Vector3 at,
            Vector3 centre,
            float areaRadius,
            Vector3 away,
            bool plan,
            ref float exitMeters)
        {
            HitTiming t = strikes.HitTimingFor(target.GetInstanceID(), Time.time);
            // Where the weapon part of the strike meets the ground: a melee swing reaches its
            // mount point forward by its range and aside by its offset. `here` is where I stand
            // or where the aim is already pointed.
            Vector3 impactSpot = at + target.transform.forward * attack.m_attackRange + target.transform.right * attack.m_attackOffset;
            Vector3 offsetToMe = here - impactSpot;
            // Height is dropped so only ground distance feeds the read.
            offsetToMe.y = 0f;
            BossImpactInput input = AttackImpactReader.Input(
                target,
                attack,
                shape,
                offsetToMe.magnitude,
                t.Known && !t.Passed,
                t.Eta,
                t.Spread,
                out string clipText,
                out AttackImpactReader.SpawnedRead readImpact,
                out AttackImpactReader.SpawnedRead readHazard);
            int slot = TriggerSlot(attack);
            if (input.Source == BossImpactSource.Clip)
            {
                // A clip event validates as a field and is still not a moment: a jump in its
                // reads, or a pace the game does not play, makes the reaction wait for a judged
                // pace or fall back to the measured windup.
                ClipReadJudgement read = AttackReadGuard.Judge(bossReadTracks[slot], Time.time, input.TriggerIn);
                if (read.Verdict == ClipReadVerdict.Pending)
                {
                    input.Pending = true;
                    // NaN marks that no impact time is given while the pace is pending.
                    input.TriggerIn = float.NaN;
                }
                else if (read.Verdict == ClipReadVerdict.Calibrated)
                {
                    JournalClipPace(plan, slot, 2, "the clip read falls " + F2(read.Rate) + " s per real second (honest: 1): read " + F2(input.TriggerIn) + " s, calibrated to " + F2(read.TriggerIn) + " s");
                    input.TriggerIn = read.TriggerIn;
                    input.Uncertainty += read.Uncertainty;
                }
                else if (read.Verdict == ClipReadVerdict.Unreliable)
                {
                    JournalClipPace(plan, slot, 2, "the clip read is not believed (pace " + (SurvivalRules.Finite(read.Rate) ? F2(read.Rate) : "-") + ", jumps " + bossReadTracks[slot].Jumps + "): the measured windup of this attack stands in");
                    // Demoting to Unknown lets the measured-windup fallback below take over.
                    input.Source = BossImpactSource.Unknown;
                    input.TriggerIn = float.NaN;
                }

                if (input.Pending && plan) { JournalClipPace(plan, slot, 1, "the clip read jumped or starts far away: the impact time is pending until its pace is judged"); }
            }
            // A pending read is left pending; the fallback is used only when there is no clip time
            // at all.
            if (!input.Pending && input.Source != BossImpactSource.Clip)
            {
                MeasuredWindupFallback(target, attack, slot, ref input, t);
            }
            // The clip's read drifts as the target turns, and the trigger is a moment the clip
            // passes only once: folding the drift in would move the reaction by it and could miss
            // the strike. Follow a large correction in the read and keep the moment steady between.
            float readTrigger = input.TriggerIn;
            // The ref slot remembers the moment the trigger fired or was due for this attack.
            input.TriggerIn = BossImpactRules.SteadyTrigger(readTrigger, input.Source == BossImpactSource.Clip, Time.time, ref bossTriggerFiredAt[slot]);
            // A gap over 0.2 s between the raw read and the used moment is journaled once per
            // slot.
            if (plan && !bossTriggerLogged[slot] && SurvivalRules.Finite(readTrigger) && SurvivalRules.Finite(input.TriggerIn) && Math.Abs(readTrigger - input.TriggerIn) > 0.2f)
            {
                bossTriggerLogged[slot] = true;
                this.Journal("boss-trigger", "the clip now reads the trigger at " + F2(readTrigger) + " s; the moment it fired / was due was remembered, " + F2(input.TriggerIn) + " s is used");
            }
            BossImpact impact = BossImpactRules.Derive(input);
            bossScanImpact = impact;
            // A scan read only reports whether the impact is real and hurts; the plan state is
            // left untouched.
            if (!plan) { return impact.Valid && impact.Damaging; }
            NoteWindupSample(target, attack, slot, input, impact);
            bossImpactNow = impact;
            bossClipNow = clipText;
            bossImpactReadAt = Time.time;
            float companionRadius = body.GetRadius();
            switch (shape)
            {
                case BossAttackShape.Melee:
                    // For example a range of 3 and a target radius of 1 give a 5 m circle around
                    // the aim point.
                    bossZoneNow = BossDangerZone.Circle(at.x, at.z, Mathf.Max(0f, attack.m_attackRange) + Mathf.Max(0f, target.GetRadius()) + 1f);
                    break;
                case BossAttackShape.Area:
                    // The detonation covers the declared radius around the aim point, or the
                    // spawned hazard's radius when it hurts and reaches further, plus a margin.
                    float damage = readHazard.Aoe && readHazard.Hurts ? readHazard.Radius : 0f;
                    // For example an area radius of 4 and a hurting hazard of 6 give a 7.2 m
                    // circle.
                    bossZoneNow = BossDangerZone.Circle(centre.x, centre.z, Mathf.Max(areaRadius, damage) + 1.2f);
                    break;
                default:
                    {
                        // The ground the projectiles may land on: one shot's spread cone, widening along the fired bearing.
                        float cone = Mathf.Clamp(attack.m_projectileAccuracy, 0f, 30f) * 0.5f * Mathf.Deg2Rad;
                        float fromX = impactSpot.x, fromZ = impactSpot.z, dirX = offsetToMe.x, dirZ = offsetToMe.z;
                        // A shot that is not a stream keeps the line it had when it triggered.
                        if (impactOrdinary || !impact.Stream)
                        {
                            if (impact.Triggered && lineAttack != attack)
                            {
                                // Latched as they stand at the moment it strikes.
                                lineAttack = attack;
                                lineOriginX = impactSpot.x; lineOriginZ = impactSpot.z;
                                lineDirX = offsetToMe.x; lineDirZ = offsetToMe.z;
                            }
                            if (lineAttack == attack)
                            {
                                fromX = lineOriginX; fromZ = lineOriginZ; dirX = lineDirX; dirZ = lineDirZ;
                            }
                        }
                        // The strip widens with distance: at 10 m a 10 degree half-cone adds about
                        // 1.76 m, so with radii of 0.5 and 0.5 the half-width is about 3.06 m.
                        float bodyHalf = readImpact.Radius + companionRadius + 0.3f + Mathf.Sqrt(dirX * dirX + dirZ * dirZ) * Mathf.Tan(cone);
                        bossZoneNow = BossDangerZone.Strip(fromX, fromZ, dirX, dirZ, bodyHalf);
                    }
                    break;
            }
            if (bossZoneNow.Shape != BossZoneShape.None)
            {
                float ahead = bossZoneNow.ExitDistance(here.x, here.z, away.x, away.z);
                // A non-finite exit distance leaves the caller's value in place.
                if (SurvivalRules.Finite(ahead)) { exitMeters = ahead; }
            }
            float rollCost = CompanionEvasion.NativeDodgeStaminaUsage;
            // A non-positive or non-finite value falls back to 10.
            if (!SurvivalRules.Finite(rollCost) || rollCost <= 0f) { rollCost = 10f; }
            BossDefenseTiming timing = new BossDefenseTiming
            {
                RollLatency = body.Evasion != null ? body.Evasion.MeasuredRollLatency : float.NaN,
                Invulnerable = CompanionEvasion.NativeInvulnerableSeconds,
                MoveSpeed = RuntimePolicyRules.CanSprint(body.Stamina, body.GetMaxStamina(), Mathf.Max(1f, exitMeters), true) ? body.m_runSpeed : body.m_speed,
                MoveLatency = 0.15f,
                BodyReadyIn = body.InAttack() ? Math.Max(0f, ownSwing.Seconds - ownSwing.Elapsed(Time.time)) + 0.05f : 0f,
            };
            // The waiting time counts only while the same target and attack are being reacted to.
            float waited = reactingTo == target && reactingAttack == attack && incomingAttackSince >= 0f
                ? Time.time - incomingAttackSince : 0f;
            bool leaveAllowed = DangerousEnemyRules.LeaveAllowed(
                impactMode, impact.Kind, impact.Triggered, bossLeaveRefusedAttack != attack);
            // Once a leave has started for this attack, a better roll no longer cancels it.
            if (leaveAllowed
                && attack != bossLeaveStartedAttack
                && DangerousEnemyRules.RollBeatsLeave(impactOrdinary, impactMode, impact.Kind, NativeDodgeActorEligible(), body.Stamina, rollCost))
            {
                leaveAllowed = false;
            }
            if (leaveAllowed
                && attack != bossLeaveStartedAttack
                && !impactOrdinary
                && BossDefenseScheduler.RollBeatsLeave(
                    impact,
                    NativeDodgeActorEligible() || timing.BodyReadyIn > 0f,
                    body.Stamina,
                    rollCost))
            {
                leaveAllowed = false;
            }
            // Step-only defence plans the impact without its stream.
            BossImpact planned = impact;
            // Only the planned copy loses its stream; the stored impact keeps it.
            if (impactMode == ImpactDefence.StepOnly) { planned.Stream = false; }
            bool sidestepping = attack == bossLeaveStartedAttack && evading && evasionSource == target && Time.time < evasionUntil;
            bossPlanNow = BossDefenseScheduler.Plan(
                in planned,
                in bossNextImpact,
                exitMeters,
                in timing,
                leaveAllowed,
                NativeDodgeActorEligible(),
                body.Stamina,
                rollCost,
                waited,
                sidestepping);
            if (impactMode == ImpactDefence.StepOnly)
            {
                // engage-and-step keeps every sanity gate of the boss plan (an
                // undefendable hit, a harmless effect) but never rolls
                bossPlanNow = DangerousEnemyRules.KeepStepOnly(in bossPlanNow);
            }
            JournalBossPlan(target, attack, input, timing);
            return bossPlanNow.Action != BossDefenseAction.None;
        }

        // One slot per attack: a slot whose attack was not seen for a while is reused first,
        // otherwise the slots are taken round robin.
        private int TriggerSlot(Attack attack)
        {
            float now = Time.time;
            int spare = -1;
            for (int i = 0; i < bossTriggerAttacks.Length; i++)
            {
                if (bossTriggerAttacks[i] == attack)
                {
                    bossTriggerSeenAt[i] = now;
                    return i;
                }
                // An empty slot, or one unseen for longer than 10 s, is reused before
                // any round robin.
                if (spare < 0 && (bossTriggerAttacks[i] == null || now - bossTriggerSeenAt[i] > 10f))
                {
                    spare = i;
                }
            }
            if (spare < 0) { spare = bossTriggerNext++ % bossTriggerAttacks.Length; }
            bossTriggerAttacks[spare] = attack;
            // NaN means this attack's trigger has not fired yet.
            bossTriggerFiredAt[spare] = float.NaN;
            bossTriggerSeenAt[spare] = now;
            bossTriggerLogged[spare] = false;
            // A new slot starts with a fresh read track and nothing noted yet.
            bossReadTracks[spare].Reset();
            bossTriggerFirstAt[spare] = now;
            bossWindupNoted[spare] = false;
            bossPaceStage[spare] = 0;
            return spare;
        }

        // When the swing this trigger belongs to began: the in-progress attack (which already
        // started, possibly seconds ago, when this companion first saw it) if there is one,
        // otherwise when this trigger first armed.
        private float AttackStartedAt(Character target, Attack attack, int slot)
        {
            if (reactingTo == target && reactingAttack == attack && incomingAttackSince >= 0f)
            {
                return incomingAttackSince;
            }
            return bossTriggerFirstAt[slot];
        }

        // The remembered windup key is the source and its animation.
        private static string WindupKey(Character target, Attack attack)
        {
            // Characters sharing a name and animation share one remembered windup.
            return target.m_name + "|" + attack.m_attackAnimation;
        }

        private void MeasuredWindupFallback(Character target, Attack attack, int slot, ref BossImpactInput input, in HitTiming learned)
        {
            // A remembered windup for this source is preferred over the per-instance learned
            // timing.
            if (bossWindupMemory.Kinds > 0 && bossWindupMemory.TryGet(WindupKey(target, attack), out float offset, out float spread))
            {
                // A swing that started 1.0 s ago with a 1.4 s windup is due in 0.4 s.
                input.TriggerIn = AttackStartedAt(target, attack, slot) + offset - Time.time;
                input.Source = BossImpactSource.Learned;
                input.Uncertainty = spread * 0.5f + 0.05f;
                return;
            }
            // Only an Unknown source takes the learned ETA, and only while that hit is still
            // ahead.
            if (input.Source == BossImpactSource.Unknown && learned.Known && !learned.Passed && SurvivalRules.Finite(learned.Eta))
            {
                input.TriggerIn = learned.Eta;
                input.Source = BossImpactSource.Learned;
                // An unknown spread gives an uncertainty of 0.5 s.
                input.Uncertainty = SurvivalRules.Finite(learned.Spread) ? Math.Max(0f, learned.Spread) * 0.5f : 0.5f;
            }
        }

        private void NoteWindupSample(Character target, Attack attack, int slot, in BossImpactInput input, in BossImpact impact)
        {
            // Once per slot, when a clip-timed impact triggers: the time from the swing's start
            // to the trigger is remembered for this source and animation.
            if (bossWindupNoted[slot] || !impact.Triggered || input.Source != BossImpactSource.Clip) { return; }
            bossWindupNoted[slot] = true;
            float firedAt = bossTriggerFiredAt[slot];
            // If the fired moment was not kept, now stands in for it.
            if (!SurvivalRules.Finite(firedAt)) { firedAt = Time.time; }
            bossWindupMemory.Record(WindupKey(target, attack), firedAt - AttackStartedAt(target, attack, slot));
        }

        // A judgement about a clip's pace is journaled once per stage, with the clip fields
        // already read for the decision.
        private void JournalClipPace(bool plan, int slot, int stage, string text)
        {
            // Stages only rise per slot (1 pending, 2 judged), so a pending note may precede a
            // verdict but never follows one; a new slot starts again at 0.
            if (!plan || stage <= bossPaceStage[slot]) { return; }
            bossPaceStage[slot] = stage;
            AttackImpactReader.ReadDetail d = AttackImpactReader.LastRead;
            this.Journal("boss-clip-pace", text +
                "; clip " + d.Clip + " len=" + F2(d.ClipLength) + " t=" + F2(d.ClipTime) + " ev=" + F2(d.EventTime) + " w=" + F2(d.Weight) + (d.InTransition ? " next" : " cur") +
                "; state len=" + F2(d.StateLength) + " speed=" + F2(d.StateSpeed) + " x" + F2(d.StateMultiplier) +
                "; animator.speed=" + F2(d.AnimatorSpeed));
        }
    }
}
