/*
 * Decides how the companion defends against one threat, picks its attack and defense targets each
 * selection pass, moves it away when it retreats, and keeps a fixed-size text journal of these
 * decisions. SelectCombatTargets sets enemy and defenseThreat from the visible enemies.
 * ChooseDefenseFor turns a hit estimate and the body's stats into a block or dodge choice, which
 * learned memory and then tactics may override. EscapeVisibleThreat first tries short checked
 * straight corridors, then a native-path retreat through TryPathRetreat and PickRetreatGoal, and
 * otherwise stops, possibly holding a block. Every decision writes into the shared combatJournal
 * ring through Journal, and CombatJournalSnapshot reads it back oldest first.
 */
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Works in three stages. CombatSurvivalRules.Evaluate gives a formula choice from the hit,
        /// health, stamina and block and dodge data. CombatMemoryAdvisor may replace that choice
        /// using past outcomes of Block and Dodge against this threat type and level. TacticsAdvice
        /// gets the last word. The final choice is returned, and a one-line explanation goes out
        /// through why.
        /// </summary>
        private DefenseChoice ChooseDefenseFor(Character threat, out string why)
        {
            float maximumHealth = body.GetMaxHealth();
            float armour = body.GetBodyArmor();
            // If the weapon's power, knockback or attack type can't be read or converted to a raw
            // hit, a quarter of maximum health is used instead. With 200 max health that guess is
            // 50, and armour is then zeroed.
            if (!TryReadWeaponHit(threat, out float power, out float knockback, out int attackType)
                || !CombatThreatEstimator.TryRawHit(power, knockback, attackType, out float hit))
            {
                hit = maximumHealth * 0.25f;
                armour = 0f;   // the guessed figure is already after the usual armour
            }
            // A hit actually taken from this threat replaces the estimate only when it exceeds the
            // estimate after armour, so both sides are compared after reduction.
            float observedHit = KnownHit(threat);
            if (observedHit > CombatThreatEstimator.ArmorReduced(hit, armour))
            {
                hit = observedHit;
                armour = 0f;   // the actual blow is already after Valheim's own reduction
            }
            bool blockUsable = body.TryReadBlockStats(out float blockForce, out float blockCost);
            float dodgeCost = CompanionEvasion.NativeDodgeStaminaUsage;
            // A NaN, infinite, zero or negative native dodge cost falls back to 10 stamina, so the
            // evaluation never sees a free or broken dodge.
            if (!SurvivalRules.Finite(dodgeCost) || dodgeCost <= 0f)
            {
                dodgeCost = 10f;
            }
            bool dodgeUsable = CompanionEvasion.HasNativeMetadata && NativeDodgeActorEligible();
            DefenseEvaluation evaluation = CombatSurvivalRules.Evaluate(
                new CombatSurvivalRules.DefenseInput(
                    hit,
                    armour,
                    body.GetHealth(),
                    maximumHealth,
                    body.Stamina,
                    body.GetMaxStamina(),
                    personality.RetreatHealthFraction,
                    personality.CombatStaminaReserveFraction,
                    blockForce,
                    blockCost,
                    dodgeCost,
                    blockUsable,
                    dodgeUsable,
                    body.CurrentAttackPrice()));
            // These fields keep the inputs and outcome of the most recent decision, after the
            // observed-hit and fallback overrides have been applied.
            lastDefenseRaw = hit;
            lastDefenseArmor = armour;
            lastDefensePower = blockForce;
            lastDefenseDangerous = evaluation.Dangerous;
            EnsureMemory();
            // Memory lookups are keyed by threat type, level and reaction, and read as of the
            // current world time. The has flags tell the advisor whether each view holds anything.
            double now = WorldNow();
            int type = ThreatType(threat);
            int level = threat.GetLevel();
            bool hasBlockMemory = combatMemory.Memory.TryGet(type, level, CombatReaction.Block, now, out MemoryView blockMemory);
            bool hasDodgeMemory = combatMemory.Memory.TryGet(type, level, CombatReaction.Dodge, now, out MemoryView dodgeMemory);
            DefenseAdvice advice = CombatMemoryAdvisor.Advise(
                evaluation,
                blockMemory,
                hasBlockMemory,
                dodgeMemory,
                hasDodgeMemory,
                body.GetMaxStamina());
            DefenseChoice choice = advice.Choice;
            if (advice.Changed)
            {
                Journal("memory", advice.Reason + "; formula=" + evaluation.Choice);
            }
            // Tactics runs after memory and is told whether memory already changed the choice. Its
            // reason is journalled only when it is non-empty.
            choice = TacticsAdvice(evaluation, choice, advice.Changed, threat, out string tacticsReason);
            if (tacticsReason.Length > 0)
            {
                Journal("tactics", tacticsReason + "; formula=" + evaluation.Choice);
            }
            lastDefenseByMemory = advice.Changed;
            lastDefenseChoice = choice;
            // Only a tactics reason that mentions swapping a block for a dodge is kept; any other
            // reason leaves the field empty.
            lastDefenseTactics = tacticsReason.IndexOf("dodge instead of block", StringComparison.Ordinal) >= 0 ? tacticsReason : "";
            // Names the overridden formula choice only when memory changed it, then lists the hit,
            // armour, block and dodge figures used, followed by the companion's own state.
            why = choice + (advice.Changed ? " (memory over " + evaluation.Choice + ")" : "")
                + "; rawHit=" + F1(hit) + "; armor=" + F1(armour)
                + "; blockUsable=" + blockUsable + "/power=" + F1(blockForce)
                + "; dodgeUsable=" + dodgeUsable + "/cost=" + F1(dodgeCost)
                + "; " + OwnState();
            return choice;
        }

        /// <summary>
        /// Invariant culture keeps the decimal point the same in every locale, so journal and
        /// diagnostic lines stay comparable. F1 gives one decimal place and F2 gives two.
        /// </summary>
        private static string F1(float value) { return value.ToString("0.0", CultureInfo.InvariantCulture); }
        private static string F2(float value) { return value.ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Appends to a ring buffer. The write goes at combatJournalHead, the head wraps modulo the
        /// array length, and the count stops growing once the array is full, so the oldest entry is
        /// overwritten. With length 4 and head 3, the write lands in slot 3 and the head becomes 0.
        /// </summary>
        private void Journal(string kind, string detail)
        {
            string entry = "t=" + F2(Time.time) + "; " + kind + "; " + detail;
            // Only the journal copy is cut to 300 characters; the diagnostics calls below get the
            // full detail.
            if (entry.Length > 300)
            {
                entry = entry.Substring(0, 300);
            }
            combatJournal[combatJournalHead] = entry;
            combatJournalHead = (combatJournalHead + 1) % combatJournal.Length;
            if (combatJournalCount < combatJournal.Length)
            {
                combatJournalCount++;
            }
            // During a boss fight or an open danger window, the entry goes to the combat
            // diagnostics channel with the game time. Otherwise it goes to the ordinary record.
            if (BossFightNow(null) || Time.time < dangerFightUntil)
            {
                CompanionDiagnostics.RecordCombat(body, "combat-" + kind, "gt=" + F2(Time.time) + "; " + detail);
                return;
            }
            CompanionDiagnostics.Record(body, "combat-" + kind, detail);
        }

        /// <summary>
        /// Returns entries oldest first. Before the ring fills, the oldest entry sits in slot 0.
        /// Once full, it sits at the head. With length 4, count 4 and head 1, the order read is
        /// slots 1, 2, 3, 0. An empty journal gives an empty array.
        /// </summary>
        internal string[] CombatJournalSnapshot()
        {
            string[] snapshot = new string[combatJournalCount];
            int start = combatJournalCount < combatJournal.Length ? 0 : combatJournalHead;
            for (int index = 0; index < combatJournalCount; index++)
            {
                snapshot[index] = combatJournal[(start + index) % combatJournal.Length];
            }
            return snapshot;
        }

        /// <summary>
        /// Compact self-state appended to journal lines and to the defense explanation: health,
        /// stamina, whether attacking, own swing time and dodge eligibility.
        /// </summary>
        private string OwnState()
        {
            return "hp=" + F1(body.GetHealth()) + "/" + F1(body.GetMaxHealth())
                + "; sp=" + F1(body.Stamina)
                + "; ownAttack=" + body.InAttack()
                + "; ownSwing=" + F2(ownSwing.Seconds)
                + "; dodgeEligible=" + NativeDodgeActorEligible();
        }

        /// <summary>
        /// Localised hit range with its source: the actual hit when observed, otherwise the weapon
        /// and level when confidence is above 0.5, otherwise a cautious guess.
        /// </summary>
        private static string DescribeHit(ThreatEstimate e)
        {
      return PluginText.F("ai.expected_hit_likely", F1(e.Low), F1(e.High), F1(e.Likely),
        e.Observed ? PluginText.T("ai.from_the_actual_hit")
                   : e.Confidence > 0.5f ? PluginText.T("ai.from_the_weapon_and_the_enemy_s_level")
              : PluginText.T("ai.enemy_unknown_cautious_estimate"));
        }

        /// <summary>
        /// Maps the retreat cause to a localised reason. Aggregate also reports how many enemies
        /// contributed and their combined high hit from the ledger fields. Causes not listed get a
        /// generic threshold-or-memory text.
        /// </summary>
        private string RetreatStatus(CombatPostureDecision d, ThreatEstimate e)
        {
            string reason;
            switch (d.Cause)
            {
                case RetreatCause.Health: reason = PluginText.T("ai.health_below_the_caution_threshold"); break;
                case RetreatCause.Stamina: reason = PluginText.T("ai.stamina_below_the_defense_reserve"); break;
                case RetreatCause.Crowd: reason = PluginText.T("ai.four_or_more_visible_enemies"); break;
                case RetreatCause.LethalHit: reason = PluginText.T("ai.the_next_hit_may_kill_or_badly_wound_me"); break;
                case RetreatCause.Aggregate: reason = PluginText.F("ai.the_combined_hit_of_enemies_up_to_may_kill_or", ledgerContributors, F1(ledgerAggregateHigh)); break;
                case RetreatCause.Environment: reason = PluginText.T("ai.unsafe_environment"); break;
                case RetreatCause.RangedBeyondZone: reason = PluginText.T("ai.a_ranged_attacker_outside_the_allowed_attack"); break;
                case RetreatCause.Invalid: reason = PluginText.T("ai.cannot_assess_the_state_of_the_fight"); break;
        default: reason = PluginText.T("ai.health_or_stamina_threshold_or_a_remembered"); break;
            }
      return PluginText.F("ai.retreating_hp_sp", reason, F1(body.GetHealth()), F1(body.GetMaxHealth()),
        F1(body.Stamina), F1(body.GetMaxStamina()), DescribeHit(e));
        }

        /// <summary>
        /// Player-facing wait text: the expected hit, own health, how long until the threat's next
        /// strike is expected, and how long the companion's own swing takes.
        /// </summary>
        private string CounterStatus(CombatPostureDecision d, ThreatEstimate e, Character threat)
        {
      return PluginText.F("ai.waiting_for_the_moment_to_strike_back_is_heavy", DescribeHit(e), F1(body.GetHealth()),
        F1(body.GetMaxHealth()), F1(strikes.StrikeEta(threat.GetInstanceID(), Time.time, AttackInterval(threat))),
        F1(ownSwing.Seconds));
        }

        /// <summary>
        /// Logs only when posture or cause changes. Approach decisions and ordinary decisions each
        /// keep their own last pair, so one channel never suppresses the other. Repeated identical
        /// decisions cost nothing.
        /// </summary>
        private void RecordPosture(CombatPostureDecision d, ThreatEstimate e, Character threat, bool approach = false)
        {
            if (approach)
            {
                if (d.Posture == lastApproachPosture && d.Cause == lastApproachCause)
                {
                    return;
                }
                lastApproachPosture = d.Posture;
                lastApproachCause = d.Cause;
            }
            else
            {
                if (d.Posture == lastPosture && d.Cause == lastCause)
                {
                    return;
                }
                lastPosture = d.Posture;
                lastCause = d.Cause;
            }
            // The tally counts transitions between counter postures, i.e. each counter window once.
            if (d.Posture == CombatPosture.Counter)
            {
                NoteWhy(CombatWhyKind.Counter, threat, "");
            }
            // The line holds the decision, the low, likely and high hit, the strike timing, the
            // distance, the opponent and crowd counts, the aggregate ledger and any stationary
            // hitters in reach.
            Journal(approach ? "approach" : "posture",
                d.Posture + "/" + d.Cause + "; risk=" + d.Risk
                + "; hit=" + F1(e.Low) + "-" + F1(e.Likely) + "-" + F1(e.High) + (e.Observed ? " observed" : " estimated")
                + "; swingFits=" + d.SwingFits
                + "; eta=" + F2(strikes.StrikeEta(threat.GetInstanceID(), Time.time, AttackInterval(threat)))
                + "; attackedRecently=" + strikes.HasAttackedRecently(threat.GetInstanceID(), Time.time)
                + "; dist=" + F1(Vector3.Distance(transform.position, threat.transform.position))
                + "; opponents=" + observedEnemies
                + (CrowdEnemies() != observedEnemies ? "(crowd " + CrowdEnemies() + ")" : "")
                + "; aggregate=" + F1(ledgerAggregateHigh) + "/" + ledgerContributors
                + (ledgerStationaryContributors > 0 ? "(roots in reach " + F1(ledgerStationaryHigh) + "/" + ledgerStationaryContributors + ")" : "")
                + "; " + OwnState() + "; threat=" + threat.m_name);
        }

        /// <summary>
        /// Retreat bends toward the commander only when the local player is alive, is this
        /// companion's commander and MayWithdrawTowardCommander allows it. In every other case, and
        /// when RetreatGeometry finds no direction, the plain normalised away vector is used.
        /// </summary>
        private Vector3 RetreatDirection(Vector3 away)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.GetPlayerID() != body.Commander || !MayWithdrawTowardCommander(player))
            {
                return away.normalized;
            }
            Vector3 toCommander = player.transform.position - transform.position;
            // Flattened so the height difference doesn't change the distance and direction given
            // to the geometry.
            toCommander.y = 0f;
            if (!RetreatGeometry.TryDirection(
                away.x,
                away.z,
                toCommander.x,
                toCommander.z,
                toCommander.magnitude,
                out float dx,
                out float dz))
            {
                return away.normalized;
            }
            return new Vector3(dx, 0f, dz);
        }

        /// <summary>
        /// Only the single remembered attacker qualifies, and only while RuntimePolicyRules accepts
        /// both the time since its hit and its current distance.
        /// </summary>
        private bool IsRecentAttacker(Character candidate)
        {
            return candidate == recentAttacker
                && RuntimePolicyRules.RecentAttackerCanBeObserved(
                    Time.time - recentAttackTime,
                    Vector3.Distance(transform.position, candidate.transform.position));
        }

        /// <summary>
        /// A hunt permit returns true before any other rule is checked. Otherwise, first-strike and
        /// ally-threat are adjusted by the stance before the policy decides.
        /// </summary>
        private bool CanAttackObserved(Character candidate, Player commander, Vector3 anchor)
        {
            Character candidateTarget = candidate.GetBaseAI()?.GetTargetCreature();
            // A hunted name overrides First strike and the Mean threat rule.
            if (HuntPermits.Allows(body, candidate))
            {
                return true;
            }
            return RuntimePolicyRules.CanAttackObservedTarget(
                commander != null,
                CombatStanceRules.EffectiveAttackFirst(body.Stance, body.AttackFirst),
                IsRecentAttacker(candidate),
                candidateTarget == body,
                CombatStanceRules.EffectiveAllyThreat(body.Stance, commander != null && candidateTarget == commander),
                body.Mode == CompanionMode.Stay,
                Vector3.Distance(transform.position, candidate.transform.position),
                Vector3.Distance(candidate.transform.position, anchor),
                body.EffectiveNoChase);
        }

        /// <summary>
        /// Chooses two targets in one pass: defenseThreat, which defense reacts to, and enemy,
        /// which is attacked. Both are cleared, then each visible enemy is ranked by priority and
        /// score through MultiThreatRules.Beats. Beats also gets whether the candidate was the
        /// previous target and how long the current one has been held, which makes targets stick. A
        /// candidate can be the defense threat without ever being an attack target.
        /// </summary>
        private void SelectCombatTargets(Player commander, Vector3 anchor)
        {
            Character previousThreat = enemy;
            Character previousDefenseThreat = defenseThreat;
            enemy = null;
            defenseThreat = null;
            enemyGuard = default(GuardView);
            // The attack best starts at -1, so a candidate of priority 0 can still win. Defense
            // candidates need a priority above 0 to be considered at all.
            int bestPriority = -1;
            int bestDefensePriority = 0;
            float bestScore = float.MinValue;
            float bestDefenseScore = float.MinValue;
            // How long the current defense and attack targets have been held; Beats uses these
            // times.
            float heldThreat = Time.time - defenseSince;
            float heldAttack = Time.time - attackSince;
            float maxHealth = body.GetMaxHealth();
            RefreshGroupScene(commander);
            foreach (Character candidate in visibleEnemies)
            {
                if (candidate == null || candidate.IsDead() || !IsEnemy(candidate))
                {
                    continue;
                }

                float distance = Vector3.Distance(transform.position, candidate.transform.position);
                if (CampaignSkipsSummon(candidate, distance))
                {
                    continue;
                }
                Character candidateTarget = candidate.GetBaseAI()?.GetTargetCreature();
                bool recentAttacker = IsRecentAttacker(candidate);
                bool ownerThreatened = candidateTarget == body;
                bool commanderThreatened = commander != null
                    && candidateTarget == commander;
                HoldFireMode holdFire = HoldFireOn(candidate);
                if (holdFire == HoldFireMode.Skip || SpareTamingAnimal(candidate, recentAttacker))
                {
                    continue;
                }

                // A defense priority of 0 means not a defense threat. A summon that can't reach
                // the companion is forced to 0 here but can still be ranked as an attack target
                // below.
                int candidatePriority = RuntimePolicyRules.ObservedDefensePriority(
                    true,
                    recentAttacker,
                    ownerThreatened,
                    commanderThreatened,
                    candidate.InAttack(),
                    distance);
                if (candidatePriority > 0 && SummonOutOfReach(candidate, distance))
                {
                    candidatePriority = 0;
                }
                // This base score is shared. Defense uses it as is; attack adds role, finish,
                // guard, raid and group terms.
                float candidateScore = MultiThreatRules.Score(
                    MakeEntry(candidate, distance, ownerThreatened, commanderThreatened),
                    maxHealth);
                if (candidatePriority > 0 && MultiThreatRules.Beats(
                    candidatePriority,
                    candidateScore,
                    candidate == previousDefenseThreat,
                    heldThreat,
                    bestDefensePriority,
                    bestDefenseScore,
                    defenseThreat != null && defenseThreat == previousDefenseThreat,
                    heldThreat))
                {
                    defenseThreat = candidate;
                    bestDefensePriority = candidatePriority;
                    bestDefenseScore = candidateScore;
                }

                // Hold-fire in defend-only mode stops here, after the defense ranking, so such an
                // enemy can be guarded against but never attacked.
                if (holdFire == HoldFireMode.DefendOnly)
                {
                    continue;
                }
                bool focus = IsCombatFocus(candidate);
                GuardView guard = GuardOf(candidate, commander, commanderThreatened);
                // A leashed animal nobody is guarding against is not this fight's business.
                if (!focus && !recentAttacker && !ownerThreatened && !commanderThreatened && ChaseIgnored(candidate))
                {
                    continue;
                }
                bool summonAttacking = SummonCanHitHere(candidate, distance);
                bool raidDefends = RaidDefends(candidate, commander);
                // Declining the fight is overruled by focus, a hunt permit, a recent hit, a threat
                // to the companion or commander, a summon able to hit here, or raid defence.
                if (!focus && !HuntPermits.Allows(body, candidate) && !recentAttacker && !ownerThreatened && !commanderThreatened && !summonAttacking
                    && DeclineFight(candidate, distance, observedEnemies)
                    && !raidDefends)
                {
                    continue;
                }
                // The leash is applied according to how much peril the guarded target is in,
                // rather than straight from the no-chase setting.
                if (!focus && !HuntPermits.Allows(body, candidate)
                    && !RuntimePolicyRules.CanAttackObservedTarget(
                        commander != null,
                        CombatStanceRules.EffectiveAttackFirst(body.Stance, body.AttackFirst),
                        recentAttacker,
                        ownerThreatened,
                        CombatStanceRules.EffectiveAllyThreat(body.Stance, commanderThreatened),
                        body.Mode == CompanionMode.Stay,
                        distance,
                        Vector3.Distance(candidate.transform.position, anchor),
                        CommanderGuardRules.LeashApplies(body.EffectiveNoChase, guard.Peril))
                    && !raidDefends)
                {
                    continue;
                }
                // Attack initiative only spends the group's reserve on a chase, never on the answer to
                // a hit already landed or a stance that overrides it outright.
                if (!focus && !recentAttacker && !ownerThreatened && !commanderThreatened && GroupInitiativeRefused(candidate, commander))
                {
                    continue;
                }

                float score = candidateScore
                    + RoleBonus(candidate, distance, observedEnemies)
                    + FinishBonus(candidate, distance)
                    + GuardScore(guard)
                    + RaidScore(candidate);
                score += GroupScore(candidate, focus || recentAttacker || ownerThreatened || commanderThreatened);
                // A combat focus takes priority 5 outright. Other enemies get pack-attack priority
                // reclassed by guard state, and permitted summons are demoted below.
                int priority = focus
                    ? 5
                    : GuardClass(PackAttackPriority(candidate, candidatePriority, distance), guard);
                if (!focus && PermittedSummon(candidate))
                {
                    // A lure-committed presumption is still a presumption: it ranks under a real threat or a focus.
                    priority = StationaryHitterRules.PermittedPriority(priority);
                    score = StationaryHitterRules.PermittedScore(score);
                }
                if (MultiThreatRules.Beats(priority, score, candidate == previousThreat, heldAttack, bestPriority, bestScore, enemy != null && enemy == previousThreat, heldAttack, 3f))
                {
                    enemy = candidate;
                    bestPriority = priority;
                    bestScore = score;
                    enemyGuard = guard;
                }
            }
            // The defense hold timer restarts on every change, including to or from null. The
            // switch is journalled only between two targets with the old one still alive and more
            // than one opponent, so a kill is not logged as a switch.
            if (defenseThreat != previousDefenseThreat)
            {
                defenseSince = Time.time;
                if (previousDefenseThreat != null && defenseThreat != null && !previousDefenseThreat.IsDead()
                    && observedEnemies > 1)
                {
                    Journal("target", "defense target changed " + previousDefenseThreat.m_name + " -> "
                        + defenseThreat.m_name + "; opponents=" + observedEnemies + "; heldPrevious="
                        + F2(heldThreat));
                }
            }
            // The attack hold timer and playbook rhythm react to every change, including losing
            // the target.
            if (enemy != previousThreat)
            {
                attackSince = Time.time;
                JournalPlaybookRhythm(enemy);
            }
            // The guard tally hears only of a real switch from a living previous target to a new
            // one.
            if (enemy != previousThreat && previousThreat != null && enemy != null && !previousThreat.IsDead())
            {
                guardTally.TargetChanged(Time.time);
                Journal("target", "attack target changed " + previousThreat.m_name + " -> " + enemy.m_name
                    + "; class=" + bestPriority + "; score=" + F1(bestScore)
                    + "; opponents=" + observedEnemies + "; heldPrevious=" + F2(heldAttack));
            }
            // A defense threat that can't be seen is dropped, along with the attack target if it
            // is the same creature. Zeroing think forces a new selection right away.
            if (defenseThreat != null && !CanSeeTarget(defenseThreat))
            {
                if (enemy == defenseThreat)
                {
                    enemy = null;
                }
                defenseThreat = null;
                think = 0f; // re-aim at once
            }
            // Visibility of the attack target is checked separately only when it differs from the
            // defense threat, since that case was handled above.
            if (enemy != null && enemy != defenseThreat && !CanSeeCombatTarget(enemy))
            {
                enemy = null;
                think = 0f;
            }
            if (enemy != null)
            {
                lastSeenEnemy = enemy.transform.position;
            }
            // Any target keeps the companion alert. Standing down needs more than 10 seconds both
            // since the last target and since the last hit taken.
            if (defenseThreat != null || enemy != null)
            {
                SetAlerted(true);
                lastSeenAt = Time.time;
            }
            else if (Time.time - lastSeenAt > 10f && Time.time - recentAttackTime > 10f)
            {
                // Stands down only after the threat has stayed away, not merely out of sight for an
                // instant.
                SetAlerted(false);
            }
        }

        /// <summary>
        /// Returns true while it is actually moving away: through a continued evasion, a new
        /// corridor evasion or a path retreat. It returns false at a boss-area edge or when no
        /// route exists, and the caller then keeps fighting.
        /// </summary>
        private bool EscapeVisibleThreat(float dt, Character threat, string status)
        {
            body.Survival.SetResting(false);
            retreatFrom = threat;
            NoteWhy(CombatWhyKind.Retreat, threat, status);
            Vector3 away = transform.position - threat.transform.position;
            away.y = 0f;
            // With the two nearly on top of each other, the away vector is meaningless, so the
            // companion backs away from where it faces.
            if (away.sqrMagnitude < 0.1f)
            {
                away = -transform.forward;
            }
            away = BossAwareAway(away, threat);
            body.Status = status;
            if (bossRetreatAtEdge)
            {
                evading = false;
                pathRetreatActive = false;
                JournalRetreat("edge", "boss retreat: no room inside the commander's loaded area");
                body.Status += PluginText.T("ai.edge_of_the_loaded_zone_not_retreating_fighting");
                return false;
            }
            // A running evasion from the same threat is kept while it hasn't expired, its target
            // is more than 0.4 m off, the target still lies on the away side and the boss area
            // still allows it.
            if (evading && evasionSource == threat && Time.time < evasionUntil
                && Vector3.Distance(transform.position, evasionTarget) > 0.4f
                && Vector3.Dot(evasionTarget - transform.position, away) >= 0f && BossRetreatTargetAllowed(evasionTarget))
            {
                body.StopCombat();
                return MoveCheckedEvasion(dt, threat);
            }
            Vector3 desired = RetreatDirection(away);
            desired = GroupRetreatHeading(desired, away);
            string routeProblem = "";
            // Tries up to three corridor lengths in policy order. When one fails, its reason is
            // kept for the status text and the path fallback.
            for (int i = 0; i < 3; i++)
            {
                float distance = ExplorationEvasionPolicy.RetreatCorridor(i);
                if (ObservedEvasionSite.TryFind(body, desired, distance, out evasionTarget, out string reason))
                {
                    if (!BossRetreatTargetAllowed(evasionTarget))
                    {
                        reason = PluginText.T("ai.the_retreat_target_is_beyond_the_edge_of_the");
                    }
                    else
                    {
                        // While disengaging, a corridor shorter than the first length is passed
                        // over for the native path retreat when that retreat engages. If it
                        // doesn't, the shorter corridor is still used.
                        if (disengageSince >= 0f && distance < ExplorationEvasionPolicy.RetreatCorridor(0)
                            && TryPathRetreat(dt, away, PluginText.F("ai.only_a_short_passage_of_m_was_checked", F1(distance))))
                        {
                            body.StopCombat();
                            evading = false;
                            return true;
                        }
                        pathRetreatActive = false;
                        JournalRetreat("corridor " + F1(distance), "straight verified corridor");
                        body.StopCombat();
                        evading = true;
                        evasionSource = threat;
                        evasionStatus = status;
                        // A corridor evasion lasts 1.5 seconds before the check above stops
                        // reusing it.
                        evasionUntil = Time.time + 1.5f;
                        return MoveCheckedEvasion(dt, threat);
                    }
                }
                routeProblem = reason;
            }
            if (TryPathRetreat(dt, away, routeProblem))
            {
                body.StopCombat();
                evading = false;
                return true;
            }
            // No corridor and no path: the companion stops. It may hold a block against the actual
            // threat, and still returns false.
            evading = false;
            StopMoving();
            JournalRetreat("none", "no corridor or native path: " + routeProblem);
            body.Status += PluginText.F("ai.no_confirmed_dry_path_for_a_retreat_was_found", routeProblem);
            if (HoldObservedBlock(threat, false, 0f))
            {
                body.Status += PluginText.T("ai.holding_a_limited_stock_block_against_the_actual");
            }
            return false;
        }

        /// <summary>
        /// Skips a retreat kind identical to the last one. Corridor kinds include their length, so
        /// each length is logged once in a row.
        /// </summary>
        private void JournalRetreat(string kind, string detail)
        {
            if (kind == lastRetreatKind)
            {
                return;
            }
            lastRetreatKind = kind;
            Journal("retreat", "route=" + kind + "; " + detail + "; " + OwnState());
        }

        /// <summary>
        /// Keeps a retreat goal for up to 5 seconds. Every 1.2 seconds it checks that the companion
        /// has moved at least 0.6 m. If not, the goal is dropped, the skip counter rises and a new
        /// pick is allowed at once. A new goal is picked after expiry, on arrival within 1.2 m, or
        /// after a drop, but at most every 0.5 seconds. Example: picked at t=10, checked at 11.2;
        /// having moved 0.3 m it is abandoned.
        /// </summary>
        private bool TryPathRetreat(float dt, Vector3 away, string corridorReason)
        {
            // When the body can't move, the goal is left untouched and the result only reports
            // whether a path retreat is already running.
            if (!body.CanMove())
            {
                return pathRetreatActive;
            }
            if (pathRetreatActive && Time.time >= pathRetreatCheckAt)
            {
                if (Vector3.Distance(transform.position, pathRetreatCheckPosition) < 0.6f)
                {
                    pathRetreatActive = false;
                    pathRetreatSkip++;
                    pathRetreatPick = 0f;
                }
                else
                {
                    pathRetreatCheckPosition = transform.position;
                    pathRetreatCheckAt = Time.time + 1.2f;
                }
            }
            if (!pathRetreatActive || Time.time >= pathRetreatUntil
                || Vector3.Distance(transform.position, pathRetreatGoal) <= 1.2f)
            {
                pathRetreatActive = false;
                if (Time.time < pathRetreatPick)
                {
                    return false;
                }
                pathRetreatPick = Time.time + 0.5f;
                if (!PickRetreatGoal(away, out pathRetreatGoal))
                {
                    return false;
                }
                pathRetreatActive = true;
                pathRetreatUntil = Time.time + 5f;
                pathRetreatCheckPosition = transform.position;
                pathRetreatCheckAt = Time.time + 1.2f;
                JournalRetreat("path", "native path goal "
                    + F1(Vector3.Distance(transform.position, pathRetreatGoal))
                    + " m away after corridor refusal: " + corridorReason);
            }
            // Whether to run depends on the distance still left to the goal.
            bool runIt = RetreatRun(Vector3.Distance(transform.position, pathRetreatGoal));
            MoveTo(dt, pathRetreatGoal, 0.8f, runIt);
            body.Status += PluginText.F("ai.the_direct_way_is_closed_going_around", corridorReason);
            return true;
        }

        /// <summary>
        /// Tries the candidates from RetreatGoalRules in the order GroupRetreatGoalIndex gives and
        /// takes the first one that passes every check. On failure the goal stays at the current
        /// position. The commander components stay zero unless withdrawing toward the commander is
        /// allowed.
        /// </summary>
        private bool PickRetreatGoal(Vector3 away, out Vector3 goal)
        {
            goal = transform.position;
            Player commander = Player.m_localPlayer;
            float commanderX = 0f;
            float commanderZ = 0f;
            float commanderDistance = 0f;
            if (commander != null && !commander.IsDead() && commander.GetPlayerID() == body.Commander
                && MayWithdrawTowardCommander(commander))
            {
                Vector3 toCommander = commander.transform.position - transform.position;
                commanderX = toCommander.x;
                commanderZ = toCommander.z;
                commanderDistance = new Vector3(commanderX, 0f, commanderZ).magnitude;
            }
            int candidateCount = RetreatGoalRules.Candidates(
                away.x, away.z, commanderX, commanderZ, commanderDistance,
                retreatGoalX, retreatGoalZ, retreatGoalDistance);
            // With no candidates or no zone system, no goal can be checked.
            if (candidateCount == 0 || ZoneSystem.instance == null)
            {
                return false;
            }
            for (int rank = 0; rank < candidateCount; rank++)
            {
                int candidateIndex = GroupRetreatGoalIndex(rank, candidateCount, retreatGoalX, retreatGoalZ, retreatGoalDistance);
                // Offset is the stored x and z pair scaled by its stored distance.
                Vector3 candidate = transform.position + new Vector3(retreatGoalX[candidateIndex], 0f, retreatGoalZ[candidateIndex]) * retreatGoalDistance[candidateIndex];
                // Rejects a candidate that is outside the boss area, in an unloaded zone, without
                // ground height, at 30.1 height or below, on lava, inside fire, or more than 3 m
                // above or below the companion.
                if (!BossRetreatTargetAllowed(candidate) || !ZoneSystem.instance.IsZoneLoaded(candidate)
                    || !StandHeight(candidate, out float candidateHeight)
                    || candidateHeight <= 30.1f
                    || ZoneSystem.instance.IsLava(candidate)
                    || EffectArea.IsPointInsideArea(candidate, EffectArea.Type.Fire, 0f) != null
                    || Math.Abs(candidateHeight - transform.position.y) > 3f)
                {
                    continue;
                }
                // The ground height is set before the path query so the path is tested to where
                // the companion would stand.
                candidate.y = candidateHeight;
                if (!HavePath(candidate))
                {
                    continue;
                }
                goal = candidate;
                return true;
            }
            return false;
        }
    }
}
