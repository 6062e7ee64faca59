using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // The body of the companion: navigation, combat, interaction and progress.
    public sealed partial class CompanionAI : BaseAI
    {
        private void JournalBossPlan(Character target, Attack attack, BossImpactInput input, BossDefenseTiming native)
        {
            // Logs once per attack and action; a change of action within the same attack logs
            // again.
            if (ReferenceEquals(bossPlanLoggedAttack, attack) && bossPlanLoggedAction == bossPlanNow.Action) return;
            bossPlanLoggedAttack = attack;
            bossPlanLoggedAction = bossPlanNow.Action;
            float now = Time.time;
            BossImpact i = bossImpactNow;
            // Impact times are relative to now and logged as game times. Example: now 100, Start
            // 0.4, End 0.9 gives impact=100.40..100.90; the range is shown only when End exceeds
            // Start by more than 0.01 s.
            string im = i.Valid ? "impact=" + F2(now + i.Start) + (i.End > i.Start + 0.01f ? ".." + F2(now + i.End) : "") : i.Passed ? "impact=passed" : i.Pending ? "impact=pending" : "impact=unknown";
            string extras = bossPlanNow.Sustained && bossPlanNow.Action == BossDefenseAction.Wait ? "; sidestepAt=" + F2(now + bossPlanNow.RollIn)
                : (bossPlanNow.Action == BossDefenseAction.Wait || bossPlanNow.Action == BossDefenseAction.Roll)
                    ? "; rollAt=" + F2(now + bossPlanNow.RollIn) + "; win=" + F2(now + bossPlanNow.WindowOpen) + ".." + F2(now + bossPlanNow.WindowClose)
                        + (bossPlanNow.CoversAll ? " all" : bossPlanNow.CoversImpact ? " first" : " none") + (bossPlanNow.CoversNext ? "+next" : "")
                : bossPlanNow.Action == BossDefenseAction.Leave ? (bossPlanNow.Sustained ? "; keeps moving across the line" : "; leave=" + F2(bossPlanNow.LeaveSeconds) + "s")
                : "";
            // Roll latency falls back to 0.1 s when the native reading is not
            // finite.
            Journal("boss-plan", target.m_name + " " + attack.m_attackAnimation + "/" + input.Shape + "; mode=" + impactMode + "; " + input.Source + (bossClipNow.Length > 0 ? ":" + bossClipNow : "") + " trig=" + F2(input.TriggerIn) + "; " + im + "; zone=" + bossZoneNow.Shape + " r=" + F1(bossZoneNow.Radius) + "; act=" + bossPlanNow.Action + extras + "; lat=" + F2(SurvivalRules.Finite(native.RollLatency) ? native.RollLatency : 0.1f) + " inv=" + F2(native.Invulnerable) + "; dodgeable=" + (i.Dodgeable ? "1" : "0") + (i.Stream ? "; stream=" + i.Hits : "") + "; " + bossPlanNow.Why);
        }

        private string BossWaitStatus()
        {
            if (!bossImpactNow.Valid || !bossPlanNow.Sustained)
                return !bossImpactNow.Valid
                    ? (bossImpactNow.Pending
                        ? PluginText.F("boss.waiting_until_it_is_clear_when_strike_will_land", FoeOf)
                        : PluginText.F("boss.waiting_until_it_becomes_visible_when_strike", FoeOf))
                    : PluginText.F("boss.waiting_for_the_moment_of_the_strike_a_roll_in_s", F2(bossPlanNow.RollIn), F2(bossImpactNow.Start));
            return PluginText.F("boss.waiting_for_volley_i_will_cut_across_the_line_s", FoeOf, F2(bossPlanNow.RollIn), F2(bossImpactNow.Start));
        }

        // A summon of the enemy (boars, greylings) is cheapest answered with the shield: the hit it deals is known once the melee weapon reads, the distance is sprint-close, and nobody gets annoyed when the body kneels through it. Only proven block reserve and an error-free guard: an evasion-only plan, a roll already paying rent, or a block that would not hold falls through to the ordinary choice.
        private bool BossSummonShieldPlan(Character target)
        {
            if (target == null || target.IsDead() || !BossSummons.IsSummon(target.IsBoss(), target.GetFaction() == Character.Faction.Boss) || !body.HoldsShieldNow) return false;
            Attack sticky = ObservedNativeAttack.Read(target);
            // After the guard was abandoned for this attack, the shield is not offered again for
            // it, so the companion cannot loop back into the guard it just gave up.
            if (sticky != null && ReferenceEquals(bossBlockAbandonedAttack, sticky)) return false;
            float healthMax = body.GetMaxHealth(), shieldArmor = body.GetBodyArmor();
            float hit;
            if (!TryReadWeaponHit(target, out float mn, out float mx, out int skill) || !CombatThreatEstimator.TryRawHit(mn, mx, skill, out hit))
                return false;
            float known = KnownHit(target);
            // A known hit above the weapon estimate after armor replaces it. It is then compared
            // with armor zero, because it is already the larger after-armor figure and armor must
            // not be taken off twice.
            if (known > CombatThreatEstimator.ArmorReduced(hit, shieldArmor))
            {
                hit = known;
                shieldArmor = 0f;
            }
            if (!body.TryReadBlockStats(out float power, out float factor) || !BossSummons.ShieldAnswers(true, hit, power, shieldArmor, healthMax, body.GetHealth(), body.Stamina, factor))
                return false;
            // No defence action is set, so neither a roll nor a step is planned on top of the
            // block.
            bossPlanNow.Action = BossDefenseAction.None;
            Attack shown = ObservedNativeAttack.Read(target);
            // One journal line per attack, however often the plan runs.
            if (shown != null && !ReferenceEquals(bossSummonLoggedAttack, shown))
            {
                bossSummonLoggedAttack = shown;
                Journal("boss-summon-shield", target.m_name + ": the shield answers (rawHit=" + F1(hit) + " power=" + F1(power) + " residual=" + F1(CombatSurvivalRules.BlockedResidual(hit, power, shieldArmor)) + "/hp " + F1(body.GetHealth()) + " sp=" + F1(body.Stamina) + "); no roll, no step");
            }
            return true;
        }

        // A step on a sustained cut does not renew itself on the feet. While it runs, the manoeuvre continues sideways along the creature from the step's own arrival; only the depleted two-step series or proven terrain ends it. Finished steps leave only within what this episode has measured as recovery rather than through the ground; a step that cannot start on foot is refused and, when the shape cannot be beaten, the companion raises the shield instead of netting at the volley.
        private bool TryBossLeave(float dt, Character target, Vector3 away)
        {
            Attack paid = ObservedNativeAttack.Read(target);
            string reason = PluginText.T("boss.no_direction");
            bool until = bossPlanNow.Sustained;
            bool refused = false;
            Vector3 spot = transform.position, ownAway = spot - target.transform.position;
            ownAway.y = 0f;
            if (ReferenceEquals(bossLeaveStartedAttack, paid) && paid != null)
            {
                Vector3 along = evasionTarget - spot;
                along.y = 0f;
                bool arrived = along.magnitude <= 0.8f;
                // A sustained leave that reached its last point chains another step, at most 8 per
                // attack. Any other repeat for the same attack, such as an unfinished step or a
                // non-sustained leave asked twice, is refused.
                if (until && arrived && bossLeaveSteps < 8) bossLeaveSteps++;
                else
                {
                    refused = true;
                    reason = until && arrived ? PluginText.T("boss.the_chain_of_steps_across_the_line_is_exhausted") : PluginText.T("boss.the_started_retreat_stopped_before_leaving_the");
                }
            }
            else bossLeaveSteps = 1;
            if (!refused)
            {
                // This is the unit vector from the attacker to the companion. It is zero when they
                // stand within 0.1 m horizontally, and then the dot tests below pass every
                // heading.
                Vector3 onward = ownAway.sqrMagnitude > 0.01f ? ownAway.normalized : Vector3.zero;
                if (until)
                {
                    // Across the line what matters is that the next step does not turn back into it: step along the line, or across with a forward pull; never straight at it.
                    for (int k = 0; k < 2; k++)
                    {
                        Vector3 across = k == 0 ? away : -away;
                        across.y = 0f;
                        if (across.sqrMagnitude < 0.01f) continue;
                        Vector3 step = across.normalized + onward * 0.2f;
                        // Rejects a step with any component toward the attacker, which the 0.2
                        // forward pull alone cannot guarantee.
                        if (Vector3.Dot(step, onward) < 0f) continue;
                        // Sustained steps are a fixed 3 m and avoid no zone, because the line
                        // keeps firing and the zone is crossed rather than left.
                        if (StartBossLeaveStep(dt, target, paid, step.normalized, 3f, default(BossDangerZone), ownAway, "step " + bossLeaveSteps, ref reason)) return true;
                    }
                }
                else
                {
                    // Inside the line, the nearest channel out is a leap through the frame instead of another round of the volley. The ordering is the shared one (light bonus applied by the caller).
                    int n = BossDefenseScheduler.OrderHeadings(bossZoneNow, spot.x, spot.z, away.x, away.z, 4f, bossHeadingX, bossHeadingZ, bossHeadingExit, bossHeadingOutside);
                    // At most three headings are actually tried; headings dropped by the exit or
                    // direction filters do not count toward the three.
                    for (int k = 0, tried = 0; k < n && tried < 3; k++)
                    {
                        float exit = bossHeadingExit[k];
                        // A heading qualifies only if its exit is finite and the exit plus the 0.3
                        // m margin fits the 4 m search, so the exit must be at most 3.7 m.
                        if (!SurvivalRules.Finite(exit) || exit + 0.3f > 4f) continue;
                        Vector3 step = new Vector3(bossHeadingX[k], 0f, bossHeadingZ[k]) + onward * 0.2f;
                        if (Vector3.Dot(step, onward) < 0f) continue;
                        tried++;
                        // Example: an exit of 0.6 m gives 0.9, raised to the 1.5 m floor; an exit
                        // of 2.2 m gives a 2.5 m step.
                        float distance = Mathf.Clamp(exit + 0.3f, 1.5f, 4f);
                        if (StartBossLeaveStep(dt, target, paid, step.normalized, distance, bossZoneNow, ownAway, "step " + F1(distance) + " m, exit " + F1(exit) + " m, needs " + F2(bossPlanNow.LeaveSeconds) + " s of " + F2(bossImpactNow.Start) + " s", ref reason)) return true;
                    }
                }
            }
            // The refusal is recorded against this attack and evasionRetry is set to now, so the
            // fallback roll is not held back by an older retry time.
            bossLeaveRefusedAttack = paid;
            evasionRetry = Time.time;
            Journal("boss-leave", "refused (" + reason + "): the timed roll is planned instead");
            JournalFootingRefusal(reason);
            body.Status = PluginText.F("boss.cannot_leave_the_strike_zone_on_foot_preparing_a", reason);
            return false;
        }

        private bool StartBossLeaveStep(float dt, Character target, Attack attack, Vector3 direction, float step, BossDangerZone avoid, Vector3 fromAttacker, string what, ref string reason)
        {
            Vector3 spot = transform.position;
            // evasionTarget is overwritten by the probe even when the step is then refused below.
            if (!ObservedEvasionSite.TryFind(body, direction, step, out evasionTarget, out string probe, avoid))
            {
                reason = probe;
                return false;
            }
            // A detour that carries the companion back through the attacker is not an escape, whatever the step estimate says.
            Vector3 gone = evasionTarget - spot;
            gone.y = 0f;
            if (Vector3.Dot(gone, fromAttacker) < 0f)
            {
                reason = PluginText.T("boss.the_checked_point_lies_toward_the_boss");
                return false;
            }
            // Marking the attack sends the next TryBossLeave call for it into the chain branch
            // instead of a fresh start.
            bossLeaveStartedAttack = attack;
            SetEpisodeReaction(CombatReaction.Step);
            body.StopCombat();
            evading = true;
            evasionSource = target;
            evasionUntil = Time.time + 1.5f;
            body.Status = bossPlanNow.Sustained ? PluginText.F("boss.moving_across_volley_line_while_i_walk_they_fly", FoeOf) : PluginText.F("boss.leaving_strike_zone_on_foot_i_make_it_before_the", FoeOf);
            evasionStatus = body.Status;
            Journal("boss-leave", what + "; " + probe);
            MoveCheckedEvasion(dt, target);
            return true;
        }

        private void JournalFootingRefusal(string reason)
        {
            // Only footing refusals are probed, at most once every 3 s.
            if (reason == null || (reason.IndexOf(PluginText.T("boss.local_footing"), StringComparison.Ordinal) < 0 && reason.IndexOf(PluginText.T("boss.path_footing_is_not_observed"), StringComparison.Ordinal) < 0) || Time.time - bossFootingJournalAt < 3f) return;
            bossFootingJournalAt = Time.time;
            // The liquid tests refuse whenever they cannot read, so the raw readings are what tells the next failure apart: lava or water present, a missing heightmap, deliberate construction.
            Vector3 feet = transform.position;
            string raw;
            // Any exception from the probes becomes a short note, so journalling never throws out
            // of the leave or fallback path.
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                float level = Floating.GetLiquidLevel(feet, 0f, LiquidType.Any);
                string lava = zs == null ? "-" : (zs.IsLava(feet, true) ? "yes" : "no") + "/" + (zs.IsLava(feet, false) ? "yes" : "no");
                EffectArea fire = EffectArea.IsPointInsideArea(feet, EffectArea.Type.Fire, 0f);
                raw = "feet y=" + F1(feet.y) + "; liquid level " + F1(level) + "; lava (a missing heightmap counts as lava / not) " + lava + "; fire area " + (fire != null ? fire.name : "none") + "; heightmap " + (Heightmap.FindHeightmap(feet) != null ? "found" : "MISSING");
            }
            catch (Exception ex) { raw = "probe failed: " + ex.GetType().Name; }
            Journal("boss-footing", raw);
        }

        private bool TryBossRoll(Vector3 away, Character target, out string reason)
        {
            reason = "";
            Vector3 spot = transform.position;
            float travel = RollTravelMeters();
            int count = BossDefenseScheduler.OrderHeadings(bossZoneNow, spot.x, spot.z, away.x, away.z, travel, bossHeadingX, bossHeadingZ, bossHeadingExit, bossHeadingOutside);
            float armed, ceiling;
            RollTimingNow(out armed, out ceiling);
            bool insideApproved = BossDefenseScheduler.EndInsideAcceptable(bossImpactNow, bossPlanNow, armed, ceiling);
            string note = "";
            // A roll along the kite retreat comes first, when it ends outside the strike zone.
            Vector3 forward;
            if (KiteRollHeading(target, travel, out forward) && (bossZoneNow.Shape == BossZoneShape.None || !bossZoneNow.Contains(spot.x + forward.x * travel, spot.z + forward.z * travel)))
            {
                if (body.Evasion.TryDodge(forward, out reason, bossZoneNow)) return true;
                note = PluginText.F("boss.along_the_retreat", reason);
            }
            // The side roll alternates its side on every attempt, so the chain does not keep covering one side only.
            string sideAttempt = "";
            if (away.sqrMagnitude > 0.01f && PlaybookAllowsSideRoll(target) && DangerousEnemyRules.RollAside(impactOrdinary, impactMode, bossImpactNow.Kind, BossDefenseScheduler.EndInsideAcceptable(bossImpactNow, bossPlanNow)))
            {
                Vector3 sideward = PlaybookSideHeading(target, away);
                // The heading above was taken before the flip, so the flip decides the side of the
                // next attempt.
                asideRollSign = -asideRollSign;
                if (body.Evasion.TryDodge(sideward, out reason)) return true;
                sideAttempt = reason;
            }
            string behindRefusal = "";
            for (int k = 0, behind = 0; k < count && behind < 2; k++)
            {
                // The scan ends at the first heading that does not end outside, and no more than
                // two outside headings are tried.
                if (!bossHeadingOutside[k]) break;
                behind++;
                if (body.Evasion.TryDodge(new Vector3(bossHeadingX[k], 0f, bossHeadingZ[k]), out reason, bossZoneNow)) return true;
                if (behindRefusal.Length == 0) behindRefusal = reason;
            }
            // The straight roll away is tried only when no zone or headings exist or ending inside
            // is acceptable. Otherwise the inside-ending refusal is reported only if no outside
            // heading gave its own reason.
            if (count == 0 || bossZoneNow.Shape == BossZoneShape.None || insideApproved)
            {
                if (body.Evasion.TryDodge(away.normalized, out reason)) return true;
                // A roll blocked by a character tries the gap headings on either side before giving up.
                if (insideApproved && count > 0 && reason.IndexOf(PluginText.T("boss.character"), StringComparison.Ordinal) >= 0)
                {
                    string refusals = "";
                    for (int k = 0; k < 2; k++)
                    {
                        // The gap on bossSideSign's side is tried first, then the mirror side.
                        if (!BossDefenseScheduler.GapHeading(away.x, away.z, k == 0 ? bossSideSign : -bossSideSign, out float gx, out float gz)) break;
                        if (body.Evasion.TryDodge(new Vector3(gx, 0f, gz), out string gapReason)) { reason = gapReason; return true; }
                        refusals += (k == 0 ? "" : "; ") + gapReason;
                    }
                    if (refusals.Length > 0) reason += PluginText.F("boss.behind_135", refusals);
                }
            }
            else if (behindRefusal.Length == 0)
                reason = PluginText.T("boss.the_roll_from_here_ends_inside_the_strike_zone");
            // Earlier refusals are put in front, so the final text reads retreat, side, behind,
            // then the last attempt.
            if (behindRefusal.Length > 0 && reason != behindRefusal) reason = behindRefusal + "; " + reason;
            if (sideAttempt.Length > 0 && reason != sideAttempt) reason = sideAttempt + "; " + reason;
            if (note.Length > 0) reason = note + "; " + reason;
            return false;
        }

        private void JournalBossFallback(string outcome, string dodgeReason, string reason)
        {
            // Impact is given as the time left now: the stored Start minus what has passed since
            // the read.
            Journal("boss-fallback", outcome + "; roll: " + dodgeReason + "; route: " + reason + "; blockPower=" + F1(lastDefensePower) + "; sp=" + F1(body.Stamina) + (bossImpactNow.Valid ? "; impact in " + F2(bossImpactNow.Start - (Time.time - bossImpactReadAt)) + " s" : ""));
            JournalFootingRefusal(dodgeReason + " " + reason);
        }

        // The protection state of the last dodge, readable without holding the evasion object: when the roll was requested, the protected window it opened, and the measured roll latency.
        internal static string RollWindowText(CompanionEvasion evasion)
        {
            if (evasion == null || evasion.LastRequestAt < 0f) return "roll=none";
            // The window shows "open" when protection started but has no end yet.
            return "roll=" + F2(evasion.LastRequestAt) + " inv=" + (evasion.LastProtectedFrom >= 0f ? F2(evasion.LastProtectedFrom) : "-") + ".." + (evasion.LastProtectedUntil >= 0f ? F2(evasion.LastProtectedUntil) : (evasion.LastProtectedFrom >= 0f ? "open" : "-")) + " lat=" + (SurvivalRules.Finite(evasion.MeasuredRollLatency) ? F2(evasion.MeasuredRollLatency) : "-");
        }

        // Called when a dodgeable hit was rejected by the roll's protection; records the measured roll window so the numbers can be compared against the state at that moment. Only inside a boss fight.
        internal static void NoteRejectedHit(CompanionHumanoid companion)
        {
            CompanionAI ai = companion != null ? companion.GetComponent<CompanionAI>() : null;
            // Outside a boss fight, rejected hits are not recorded.
            if (ai == null || !ai.BossFightForDiagnostics) return;
            CompanionDiagnostics.RecordCombat(companion, "dodge-saved", "gt=" + F2(Time.time) + "; a dodgeable hit was rejected by the roll's protection; " + RollWindowText(companion.Evasion));
        }
        // True while the latched block plan is active and its window (end of impact plus safety margin and uncertainty) has not yet passed.
        private bool BossBlockWindowOpen()
        {
            // The plan outlives the impact by 0.2 s, the reading's uncertainty and a
            // further 0.1 s. Example: EndAt 10.0 and uncertainty 0.15
            // keep it open until 10.45.
            return bossBlock.Active && Time.time <= bossBlock.EndAt + 0.2f + bossBlock.Uncertainty + 0.1f;
        }

        private bool BossBlockOwnsShield()
        {
            return BossBlockWindowOpen() && body.IsBlocking();
        }

        private bool BossBlockPlanned(Attack attack)
        {
            return attack != null && ReferenceEquals(bossBlock.Attack, attack) && BossBlockWindowOpen();
        }

        // The first impact reading of an attack becomes a latched plan that holds past the attack's own clip: once the clip has ended the observer forgets the attack, and each new hit scan would otherwise open a fresh plan for the same blow while the companion is recovering with the shield still down. A second hit from a different attack (a combo chain) extends the window behind the first instead of replacing it, so the shield counts every hit it actually faces.
        private void LatchBossBlock(Character target, Attack attack)
        {
            float now = Time.time;
            BossImpact im = bossImpactNow;
            // Only latches on the frame the impact was read (within 1 ms of bossImpactReadAt); a
            // stale reading would place start and end against the wrong clock, since both are
            // stored as absolute times from that read.
            if (attack == null || !im.Valid || !im.Damaging || now - bossImpactReadAt > 0.001f) return;
            float start = bossImpactReadAt + im.Start, end = bossImpactReadAt + im.End;
            int hits = im.Hits;
            bool same = ReferenceEquals(bossBlock.Attack, attack);
            // The time the shield went up survives for the same attack or for a chained one that
            // arrives before the old window plus 0.2 s ends; anything else starts unraised at -1.
            float raisedAt = same || (bossBlock.Active && now <= bossBlock.EndAt + 0.2f) ? bossBlock.RaisedAt : -1f;
            // Chaining merges the windows instead of replacing them. Example: old plan 10.0..10.6
            // with 2 hits, 1 left now; new read 10.4..11.0 with 2 hits gives 10.0..11.0 with 3
            // hits.
            if (bossBlock.Active && !same && now <= bossBlock.EndAt + 0.2f)
            {
                start = Mathf.Min(start, bossBlock.StartAt);
                end = Mathf.Max(end, bossBlock.EndAt);
                hits += BossBlockRules.HitsLeft(bossBlock.Hits, bossBlock.StartAt, bossBlock.EndAt, now);
            }
            // Once a swing of this attack was seen to trigger, Launched stays true for it even if
            // a later reading says otherwise.
            bool launched = im.Triggered || (same && bossBlock.Launched);
            bossBlock = new BossBlockLatch { Active = true, Launched = launched, Attack = attack, Attacker = target, StartAt = start, EndAt = end, Uncertainty = im.Uncertainty, RaisedAt = raisedAt, Hits = hits };
        }

        // Keeps a latched block plan running after the attack itself is no longer observed: the companion faces the attacker, stands still and continues the block step until the window closes.
        private bool BossBlockLinger()
        {
            if (!bossBlock.Active) return false;
            Character attacker = bossBlock.Attacker;
            if (attacker == null || !BossBlockWindowOpen())
            {
                bossBlock.Active = false;
                return false;
            }
            if (!attacker.IsDead()) LookTowards(attacker.transform.position - transform.position);
            StopMoving();
            return BossBlockStep(attacker, false) && bossBlock.Active;
        }

        // The block decision for the latched plan: the stamina cost per blocked hit, the residual damage through the guard and the stagger it would cause feed the rules, which choose to wait, hold, abandon or release the shield.
        private bool BossBlockStep(Character target, bool live)
        {
            float now = Time.time;
            // True only on the frame an escape failed, which withholds the retry below.
            bool fellOnce = now - bossEscapeFailedAt < 0.001f;
            Attack attack = live ? ObservedNativeAttack.Read(target) : bossBlock.Attack;
            if (live) LatchBossBlock(target, attack);
            // The latched plan acts only on its own attack; a different observed attack leaves it
            // to other logic.
            if (!bossBlock.Active || attack == null || !ReferenceEquals(bossBlock.Attack, attack)) return false;
            float cost = float.NaN, resid = float.NaN, stag = float.NaN;
            bool timedShield = false;
            if (body.TryReadBlockStats(out float power, out float factor))
            {
                // With no recorded raw hit, the block factor stands in as the per-hit cost. Cost
                // stays NaN when block stats cannot be read; residual and stagger become 0 in the
                // input.
                cost = lastDefenseRaw > 0f ? CombatSurvivalRules.BlockStamina(lastDefenseRaw, power, factor) : factor;
                timedShield = body.TryReadParryStats(out float window) && ParryRules.CanTimedBlock(window, power);
                if (lastDefenseRaw > 0f)
                {
                    resid = CombatSurvivalRules.BlockedResidual(lastDefenseRaw, power, lastDefenseArmor);
                    stag = BossBlockRules.StaggerHits(CombatThreatEstimator.ArmorReduced(lastDefenseRaw, power), resid, body.GetMaxHealth(), body.m_staggerDamageFactor, bossBlock.EndAt - now);
                }
            }
            var bi = new BossBlockInput
            {
                Valid = true,
                Start = bossBlock.StartAt - now,
                End = bossBlock.EndAt - now,
                Uncertainty = bossBlock.Uncertainty,
                Hits = BossBlockRules.HitsLeft(bossBlock.Hits, bossBlock.StartAt, bossBlock.EndAt, now),
                AttackLive = live,
                Launched = bossBlock.Launched,
                HeldFor = bossBlock.RaisedAt >= 0f ? now - bossBlock.RaisedAt : 0f,
                TimedShield = timedShield,
                Stamina = body.Stamina,
                HitCost = cost,
                EscapeLeft = !ReferenceEquals(bossBlockAbandonedAttack, attack) && !fellOnce,
                BlockedResidual = SurvivalRules.Finite(resid) ? resid : 0f,
                Health = body.GetHealth(),
                StaggerHits = SurvivalRules.Finite(stag) ? stag : 0f
            };
            var block = BossBlockRules.Decide(bi);
            JournalBossBlock(attack, block, bi, cost);
            if (block.Action == BossBlockAction.Wait)
            {
                // While waiting, the shield stays down so that stamina is not spent before the
                // raise time.
                body.SetDefending(false, 0f);
                body.Status = PluginText.F("boss.waiting_for_strike_with_the_shield_i_will_raise", FoeOf, F2(block.RaiseIn), F2(bi.Start));
                return true;
            }
            if (block.Action == BossBlockAction.Hold)
            {
                if (HoldObservedBlock(target, true, block.HoldFor))
                {
                    // Only the first successful raise sets RaisedAt, so HeldFor measures the whole
                    // hold.
                    if (bossBlock.RaisedAt < 0f) bossBlock.RaisedAt = now;
                    if (live) SetEpisodeReaction(CombatReaction.Block);
                    if (block.Timed) episodeParry = true;
                    // The partial verdict reports the volley: a guard that cannot lay the shield on every hit still holds it on the ones it can, and the remainder is taken on the life. Saying it plainly before the hits lands is the difference between a considered decision and an observed failure.
                    body.Status = PluginText.F("boss.holding_the_shield_on_strike_until_s_hits", FoeOf, F2(Math.Max(0f, bi.End)), bi.Hits, block.Partial ? PluginText.T("boss.stamina_will_not_cover_all_of_them") : "");
                }
                else
                {
                    body.Status = PluginText.F("boss.could_not_raise_the_shield_against_strike_no", FoeOf);
                    JournalShieldDown();
                }
                return true;
            }
            if (block.Action == BossBlockAction.Abandon)
            {
                // A shield that would not hold is a shield that is not held.
                body.SetDefending(false, 0f);
                // Only the first abandon of an attack may reopen the retry.
                bool first = !ReferenceEquals(bossBlockAbandonedAttack, attack);
                bossBlockAbandonedAttack = attack;
                // The retry of a plan whose guard would not hold must not land in the dodge's own cooldown, or the stand falls to the fight logic as well.
                bool retryRoll = first && !fellOnce;
                if (retryRoll)
                {
                    evasionRetry = now;
                    // Under the summon shield plan, the earlier dodge bookkeeping is cleared so a
                    // fresh dodge can be chosen.
                    if (bossSummonShield)
                    {
                        reactionDodgeAttempted = false;
                        reactionDodgeDeferred = false;
                        dodgeLedger.Clear();
                    }
                }
                body.Status = PluginText.F("boss.the_shield_will_not_hold_strikes", FoeOf, block.Why, retryRoll ? PluginText.T("boss.looking_for_a_retreat_or_a_roll") : PluginText.T("boss.not_holding_the_block"));
                // A live plan keeps control this tick; a lingering plan ends here and hands back.
                if (live) return true;
                bossBlock.Active = false;
                return false;
            }
            if (block.Action == BossBlockAction.Release)
            {
                body.SetDefending(false, 0f);
                bossBlock.Active = false;
                body.Status = PluginText.F("boss.shield_lowered", block.Why);
                // A lingering plan reports false, so control passes back once the shield is
                // lowered.
                return live;
            }
            return false;
        }

        // The shield could not be raised while the plan expected it up: the journal line records the body state that kept it down, at most twice a second.
        private void JournalShieldDown()
        {
            if (Time.time - bossShieldDownAt < 0.5f) return;
            bossShieldDownAt = Time.time;
            Journal("boss-shield-down", "the plan holds the shield but the body has none up: staggering=" + body.IsStaggering() + " stagger bar=" + F2(body.GetStaggerPercentage()) + " minorAction=" + body.InMinorAction() + " knockedBack=" + body.IsKnockedBack() + " inAttack=" + body.InAttack() + " inDodge=" + body.InDodge() + " sp=" + F1(body.Stamina));
        }

        // Only a boss the companion fights in melee first, with the campaign owning the fight, no crowd around it, and no open bow window taken by a ranged weapon.
        private bool BossPunishApplies(Character boss)
        {
            return CampaignOwnsFight(true) && MeleeFirstBoss(boss) && CrowdEnemies() <= 1 && (!body.BossBowWindowOpen || !OwnRanged());
        }

        // True while a swing would stand between the companion and the roll it owes against the nearest melee boss in reach. Other foes hold no claim.
        private bool BossRollReserveHolds(Character target)
        {
            Character near = null;
            float nearSq = float.MaxValue;
            foreach (Character c in visibleEnemies)
            {
                if (c == null || c == target || c.IsDead() || !MeleeFirstBoss(c)) continue;
                float m = (c.transform.position - transform.position).sqrMagnitude;
                if (m < nearSq) { nearSq = m; near = c; }
            }
            // No boss in reach: nothing to defend, and the stale hold resets.
            if (near == null || nearSq > 144f)
            {
                bossReserveHoldSince = -1f;
                return false;
            }
            int punish = PunishSwingsForReserve(near);
            bool hold = BossRollReserveRules.Hold(Time.time, punish >= 0, punish, ref bossReserveHoldSince, ref bossReserveReleasedUntil);
            // The reserve journal line is limited to once every 2 s.
            if (hold && Time.time - bossReserveLoggedAt > 2f)
            {
                bossReserveLoggedAt = Time.time;
                Journal("reserve", "swing held: the window of " + near.m_name + " holds no whole swing (the roll is kept free); held " + F2(Time.time - bossReserveHoldSince) + " s of at most " + F1(1.5f));
            }
            return hold;
        }

        private void JournalBossBlock(Attack attack, BossBlockDecision d, BossBlockInput i, float hitCost)
        {
            if (ReferenceEquals(bossBlockLoggedAttack, attack) && bossBlockLoggedAction == d.Action) return;
            bossBlockLoggedAttack = attack;
            bossBlockLoggedAction = d.Action;
            Journal("boss-block", d.Action + "; impact " + F2(i.Start) + ".." + F2(i.End) + " s; hits=" + i.Hits + "; lead=" + F2(d.Lead) + (d.Timed ? " timed" : "") + "; hold=" + F2(d.HoldFor)
                + " s; sp=" + F1(i.Stamina) + " need=" + F1(d.StaminaNeeded) + " cost=" + (SurvivalRules.Finite(hitCost) ? F2(hitCost) : "-") + "; through=" + F1(d.DamageThrough) + "/hp " + F1(i.Health) + " staggerAfter="
                + (i.StaggerHits > 0f ? F1(i.StaggerHits) : "-") + "; " + d.Why);
        }

        // A builder working out a camp errand. Non-combat: any threat or recent attack hands control back at once.
        private bool TryCampErrand(float dt)
        {
            CompanionBuilding building = GetComponent<CompanionBuilding>();
            if (building == null) return false;
            if (!building.CampActive)
            {
                // The keep tick still runs with the camp closed; a builder that was driving drops its navigation state first.
                if (campWasDriving)
                {
                    campWasDriving = false;
                    pathFailures = 0;
                    retryDelay = 0f;
                    moving = recoveryActive = navigationFailureReported = false;
                }
                building.CampKeepTick(dt);
                return false;
            }
            // Noticing a threat is the report, and no camp step is taken while it stands.
            if (realThreats > 0 || defenseThreat != null || enemy != null || Time.time - recentAttackTime < 6f)
            {
                building.CampNoteThreat(dt);
                return false;
            }
            bool ready;
            Vector3 spot;
            float reach;
            string note;
            CampStep step = building.DriveCamp(dt, out ready, out spot, out reach, out note);
            // Idle (no camp active) leaves control to other behaviour without touching the camp navigation
            // state.
            if (step == CampStep.Idle) return false;
            if (step == CampStep.Waiting)
            {
                // A parked builder drops its navigation state so the ordinary idle behaviour takes over.
                if (campWasDriving)
                {
                    campWasDriving = false;
                    pathFailures = 0;
                    retryDelay = 0f;
                    moving = recoveryActive = navigationFailureReported = false;
                }
                return false;
            }
            campWasDriving = true;
            if (note.Length > 0) body.Status = note;
            // BuilderStepOut is evaluated at most once per tick; when it is true, the errand
            // neither moves nor stops the body here.
            if (ready && !BuilderStepOut(building))
                Go(dt, spot, reach, true, null, Vector3.Distance(transform.position, spot) > 3f, GaitGoal.Task, false);
            else if (!ready && !BuilderStepOut(building)) StopMoving();
            return true;
        }

        private void TickCharcoal(float dt)
        {
            CompanionCharcoal kilns = GetComponent<CompanionCharcoal>();
            if (kilns == null) return;
            // The kilns still tick under threat, told so through the flag.
            bool threatened = realThreats > 0 || defenseThreat != null || enemy != null || Time.time - recentAttackTime < 6f;
            kilns.Tick(dt, threatened);
        }

        internal bool StaminaCombatEvidence => DungeonInCombat || ThreatEngagedWithin(5f) || realThreats > 0 || HuntBossStatus.BossFightStaminaCombat(body);
        /// <summary>
        /// Distance on the ground plane only, with height ignored.
        /// </summary>
        private static float Horizontal(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static float RawHitOf(Character creature)
        {
            // An unreadable weapon or raw hit gives 0, not a failure.
            if (creature == null || !TryReadWeaponHit(creature, out float mn, out float mx, out int skill) || !CombatThreatEstimator.TryRawHit(mn, mx, skill, out float hit)) return 0f;
            return hit;
        }
    }
}
