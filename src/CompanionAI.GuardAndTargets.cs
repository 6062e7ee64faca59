/*
 * Handles the companion's duty to guard its commander and the helpers it uses to choose and judge
 * targets. ObserveCommanderThreats scans a 14 m sphere around the commander every 0.4 s for
 * alerted enemies aiming at him that the companion's own sight has not yet picked up. It rates
 * each one through GuardOf and keeps the most urgent one in guardFar and guardFarPosition, which
 * GuardRunStep reads to run the companion to a point between the commander and that foe. Most
 * other members pass live world data into the rule classes (CommanderGuardRules,
 * StationaryHitterRules, CombatFocusRules, FlankRules) and cache results or throttle journal
 * entries over short time windows. OrderCombatFocus sets combatFocus with a 45 s lease, and
 * IsCombatFocus checks that lease and clears it once it lapses.
 */
using System;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>
        /// Rates how strongly a candidate threatens the commander, and returns a default GuardView
        /// when there is nothing to rate. Urgency comes from the candidate's horizontal distance to
        /// the commander, whether it is mid-attack and its raw hit. Peril then weighs that urgency
        /// against the commander's current and maximum health and the same hit.
        /// </summary>
        private GuardView GuardOf(Character candidate, Player commander, bool aimedAtCommander)
        {
            GuardView result = new GuardView();
            // Bosses are never rated here, and neither is anything while a campaign owns the
            // fight. CampaignOwnsFight(false) is called so that a hunt alone does not count as
            // owning the fight.
            if (!aimedAtCommander || commander == null || candidate == null || candidate.IsBoss()
                || CampaignOwnsFight(false)) return result;
            var horizontalDistance = Horizontal(candidate.transform.position, commander.transform.position);
            var hit = RawHitOf(candidate);
            result.Urgency = CommanderGuardRules.Urgency(new GuardThreat(true, candidate.InAttack(),
                horizontalDistance, hit));
            result.Peril = CommanderGuardRules.Peril(result.Urgency,
                commander.GetHealth(), commander.GetMaxHealth(), hit);
            // guardJournalAt is shared by every candidate, so a scan that rates several enemies
            // still writes at most one guard entry every 2 s.
            if (result.Urgency >= GuardUrgency.Aimed && Time.time - guardJournalAt >= 2f)
            {
                guardJournalAt = Time.time;
                Journal("guard", candidate.m_name + " is " + result.Urgency
                    + " on the commander: " + F1(horizontalDistance) + " m from him, hit "
                    + F1(hit) + ", he has " + F1(commander.GetHealth()) + "/"
                    + F1(commander.GetMaxHealth()) + " ("
                    + CommanderGuardRules.HitsToKill(commander.GetHealth(), commander.GetMaxHealth(),
                        hit) + " hits to live); peril=" + result.Peril + "; dist="
                    + F1(Vector3.Distance(transform.position, candidate.transform.position)) + "; "
                    + OwnState());
            }
            return result;
        }

        /// <summary>
        /// Passes the base priority and this guard view to CommanderGuardRules.AttackClass to get
        /// the attack class.
        /// </summary>
        private static int GuardClass(int priority, GuardView view)
        {
            return CommanderGuardRules.AttackClass(priority, view.Urgency, view.Peril);
        }

        /// <summary>
        /// Extra target score that CommanderGuardRules gives for guard urgency and peril.
        /// </summary>
        private static float GuardScore(GuardView view)
        {
            return CommanderGuardRules.ScoreBonus(view.Urgency, view.Peril);
        }

        /// <summary>
        /// Reads the Peril of the enemyGuard field together with the body's EffectiveNoChase, and
        /// lets CommanderGuardRules decide whether the no-chase leash still holds.
        /// </summary>
        private bool GuardNoChase()
        {
            return CommanderGuardRules.LeashApplies(body.EffectiveNoChase, enemyGuard.Peril);
        }

        /// <summary>
        /// Refreshes guardFar at most every 0.4 s. Between scans guardFar keeps the last result, so
        /// GuardRunStep acts on data that can be up to 0.4 s old.
        /// </summary>
        private void ObserveCommanderThreats(Player commander)
        {
            if (Time.time < guardScanAt) return;
            guardScanAt = Time.time + 0.4f;
            // guardFar is cleared before every early return below, so a skipped scan (dead
            // commander, Retreat mode, campaign fight, a stance that ignores threats to allies)
            // never leaves a stale threat for GuardRunStep.
            guardFar = null;
            if (commander == null || commander.IsDead() || body == null
                || body.Mode == CompanionMode.Retreat || CampaignOwnsFight(false)
                || !CombatStanceRules.EffectiveAllyThreat(body.Stance, true)) return;
            // When the companion stands within 2 m of the commander the scan is skipped and
            // guardFar stays null.
            if (OwnSphereHoldsClosing(Vector3.Distance(transform.position, commander.transform.position))) return;
            // A character with several colliders shows up several times in the overlap results.
            // The per-scan set lets only its first hit through.
            guardDuplicates.Clear();
            // The non-allocating overlap fills guardBuffer only up to the buffer's length, and
            // found is the number of slots it filled.
            var found = Physics.OverlapSphereNonAlloc(commander.transform.position, 14f,
                guardBuffer, CharacterLayers);
            var worst = GuardUrgency.None;
            var worstHorizontalDistance = float.MaxValue;
            try
            {
                for (var i = 0; i < found; i++)
                {
                    var candidate = guardBuffer[i] == null
                        ? null : guardBuffer[i].GetComponentInParent<Character>();
                    // Each slot is nulled as soon as it is read, and the finally block clears the
                    // whole buffer even if the loop throws. This way the buffer holds no character
                    // references between scans.
                    guardBuffer[i] = null;
                    if (candidate == null || candidate == body || candidate == commander
                        || candidate.IsPlayer() || candidate.IsDead() || candidate.IsBoss()) continue;
                    if (!guardDuplicates.Add(candidate)) continue;
                    // Enemies already in visibleEnemies are left to the normal target logic. This
                    // scan only adds threats the companion has not seen itself.
                    if (!IsEnemy(candidate) || visibleEnemies.Contains(candidate)) continue;
                    var ai = candidate.GetBaseAI();
                    // Only alerted AIs whose current target is this exact commander object count.
                    if (ai == null || !ai.IsAlerted()
                        || !ReferenceEquals(ai.GetTargetCreature(), commander)) continue;
                    var guard = GuardOf(candidate, commander, true);
                    if (!guard.Peril) continue;
                    var horizontalDistance = Horizontal(candidate.transform.position,
                        commander.transform.position);
                    // The comparison starts from GuardUrgency.None and float.MaxValue, so the
                    // first candidate in peril always wins it. Later ones replace it only when
                    // CommanderGuardRules.MoreUrgent prefers them.
                    if (CommanderGuardRules.MoreUrgent(guard.Urgency, horizontalDistance,
                            worst, worstHorizontalDistance))
                    {
                        guardFar = candidate;
                        // The position is stored apart from the character so GuardRunStep can
                        // still aim at where the foe stood after it dies.
                        guardFarPosition = candidate.transform.position;
                        worst = guard.Urgency;
                        worstHorizontalDistance = horizontalDistance;
                    }
                }
            }
            finally { Array.Clear(guardBuffer, 0, guardBuffer.Length); }
        }

        /// <summary>
        /// Holds when the commander is at most 2 m away. For example 1.5 + 12 = 13.5 ≤ 14 is true,
        /// while 3 + 12 = 15 is false.
        /// </summary>
        private static bool OwnSphereHoldsClosing(float commanderDistance)
        {
            return commanderDistance + 12f <= 14f;
        }

        /// <summary>
        /// Returns true when the guard run took over the companion's movement this frame, and false
        /// to let the normal logic go on. distance is NaN when there is no commander.
        /// </summary>
        private bool GuardRunStep(float dt, Player commander)
        {
            var threat = guardFar;
            var distance = commander == null
                ? float.NaN : Vector3.Distance(transform.position, commander.transform.position);
            // Same ground means that neither of them stands on a ship, neither is swimming and the
            // commander is not in water.
            var sameGround = commander != null
                && body.GetStandingOnShip() == null && commander.GetStandingOnShip() == null
                && !body.IsSwimming() && !commander.IsSwimming()
                && !commander.InWater();
            var run = commander != null && threat != null && !threat.IsDead()
                && body.Mode != CompanionMode.Stay && body.Mode != CompanionMode.Retreat
                && !CampaignOwnsFight(false) && sameGround
                && CommanderGuardRules.ShouldRun(true,
                    body.GetHealth(), body.GetMaxHealth(), distance, ActiveWorldLeash());
            // The raw run decision goes through guardEpisode, and only its answer gates the rest.
            // A false answer hands control back at once.
            if (!guardEpisode.Observe(run, Time.time)) return false;
            // Even during an active episode, the run needs the commander and the same ground.
            if (commander == null || !sameGround) return false;
            var name = threat != null ? LocalizedName(threat.m_name) : PluginText.T("ai.enemy");
            // guardFarPosition is the fallback when the threat is gone or dead.
            var foePosition = threat != null && !threat.IsDead()
                ? threat.transform.position : guardFarPosition;
            // Within 4 m of the commander the companion stops tasks, combat, resting and movement
            // and just stands by him. It returns true so the caller does nothing else this frame.
            if (distance <= 4f)
            {
                SuspendTasks(PluginText.T("ai.the_commander_is_threatened_running_to_help"));
                body.StopCombat();
                body.Survival.SetResting(false);
                StopMoving();
                body.Status = PluginText.F("ai.i_am_next_to_the_commander_is_coming_for_them_i", new object[]{name});
                return true;
            }
            float x, z;
            // If CommanderGuardRules cannot produce a guard point, the run ends for this frame.
            if (!CommanderGuardRules.GuardPoint(commander.transform.position.x,
                    commander.transform.position.z, foePosition.x, foePosition.z, out x, out z))
                return false;
            // The point starts at the commander's height. It is moved onto the ground only when
            // the ground there is within 3 m of his height, so a ledge or pit does not pull the
            // target far up or down.
            var point = new Vector3(x, commander.transform.position.y, z);
            float height;
            if (StandHeight(point, out height)
                && Math.Abs(height - commander.transform.position.y)
                    <= 3f)
                point.y = height;
            // The step is dropped when liquid stands more than 0.3 m above the point, so the run
            // never heads into deep water.
            if (Floating.GetLiquidLevel(point, 0f, LiquidType.All)
                    > point.y + 0.3f)
                return false;
            SuspendTasks(PluginText.T("ai.the_commander_is_threatened_running_to_help"));
            body.StopCombat();
            body.Survival.SetResting(false);
            // Run entries go into the journal at most every 3 s.
            if (Time.time - guardRunJournalAt >= 3f)
            {
                guardRunJournalAt = Time.time;
                Journal("guard", "rescue run: " + (threat != null ? threat.m_name : "?")
                    + " is in peril range of the commander (" + F1(distance)
                    + " m from me); going to " + F1(Vector3.Distance(transform.position, point))
                    + " m away between him and the enemy; " + OwnState());
            }
            body.Status = PluginText.F("ai.threatens_the_commander_running_to_them_m_i_will", new object[]{name, F1(distance)});
            // Moves toward the guard point with the Return gait goal while tasks and combat stay
            // suspended.
            Go(dt, point, 1.5f, false, null, true, GaitGoal.Return);
            return true;
        }

        /// <summary>
        /// Decides whether a retreat may lead toward the commander. The incoming hit is taken from
        /// retreatFrom, and is 0 when nothing is being fled from. A refusal is written to the
        /// journal at most every 5 s. ally is dereferenced and must not be null.
        /// </summary>
        private bool MayWithdrawTowardCommander(Player ally)
        {
            var incoming = retreatFrom != null ? RawHitOf(retreatFrom) : 0f;
            if (CommanderGuardRules.MayWithdrawToward(ally.GetHealth(), ally.GetMaxHealth(), incoming))
                return true;
            if (Time.time - guardRetreatJournalAt >= 5f)
            {
                guardRetreatJournalAt = Time.time;
                Journal("guard", "the retreat is not led toward the commander: he has " + F1(ally.GetHealth())
                    + "/" + F1(ally.GetMaxHealth()) + " and dies within "
                    + CommanderGuardRules.HitsToKill(ally.GetHealth(), ally.GetMaxHealth(), incoming)
                    + " hits of " + (retreatFrom != null ? retreatFrom.m_name : "the pursuer")
                    + " (hit " + F1(incoming) + ")");
            }
            return false;
        }

        private bool KiteMayLeadTowardCommander(Player commander, Character enemy)
        {
            // Uses the same rule as MayWithdrawTowardCommander, with this enemy's raw hit and
            // without a journal entry.
            return CommanderGuardRules.MayWithdrawToward(commander.GetHealth(), commander.GetMaxHealth(),
                RawHitOf(enemy));
        }

        private bool CampaignOwnsFight(bool huntCounts = true)
        {
            // OwnsFight is asked only while some hunt is active. huntCounts defaults to true, and
            // the guard paths pass false.
            return HuntBossStatus.AnyActive(body) && HuntBossStatus.OwnsFight(body, huntCounts);
        }

        /// <summary>
        /// Without an active hunt, a count of zero or fewer observed enemies gives 0, and otherwise
        /// FightAvoidRules weighs observed against harmful-in-view enemies. During a hunt the count
        /// kept for the hunt is returned.
        /// </summary>
        private int CrowdEnemies()
        {
            if (!HuntBossStatus.AnyActive(body))
            {
                return observedEnemies <= 0 ? 0
                    : FightAvoidRules.CountedOpponents(observedEnemies, harmfulInView);
            }
            return HuntBossObservedEnemies;
        }

        private bool MeleeFirstBoss(Character threat)
        {
            return threat != null && threat.IsBoss()
                && HuntBossStatus.MeleeFirstFight(body);
        }

        /// <summary>
        /// Only summons that StationaryHitterRules deems stationary by their walk and run speeds
        /// qualify. reach is built from the equipped weapon's attack range, which is 0 for
        /// non-humanoids or when no weapon is equipped, plus the body radius. reach stays 0 when
        /// the method returns false.
        /// </summary>
        private bool StationaryHitter(Character candidate, out float reach)
        {
            reach = 0f;
            if (candidate == null || !BossSummons.IsSummon(candidate.IsBoss(), candidate.GetFaction() == Character.Faction.Boss)
                || !StationaryHitterRules.IsStationary(candidate.m_walkSpeed, candidate.m_runSpeed)) return false;
            var humanoid = candidate as Humanoid;
            var range = humanoid == null ? 0f
                : humanoid.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackRange ?? 0f;
            reach = StationaryHitterRules.Reach(range, candidate.GetRadius());
            return true;
        }

        private bool SummonCanHitHere(Character candidate, float distance)
        {
            // For a character that is not a stationary hitter, this method and SummonOutOfReach
            // both return false, so neither is the negation of the other.
            return StationaryHitter(candidate, out var reach)
                && StationaryHitterRules.CanHit(distance, reach);
        }

        private bool SummonOutOfReach(Character candidate, float distance)
        {
            return StationaryHitter(candidate, out var reach)
                && !StationaryHitterRules.CanHit(distance, reach);
        }

        private bool LightStationaryHitter(Character threat, ThreatEstimate estimate)
        {
            // Needs a valid estimate whose high value counts as a light hit against this body's
            // maximum health.
            return StationaryHitter(threat, out var reach) && estimate.Valid
                && StationaryHitterRules.LightHit(estimate.High, body.GetMaxHealth());
        }

        private bool CampaignSkipsSummon(Character candidate, float distance)
        {
            // A summon is passed over only when a campaign owns the fight, it cannot reach this
            // distance and the hunt permit does not name it.
            return CampaignOwnsFight() && SummonOutOfReach(candidate, distance)
                && !PermittedSummon(candidate);
        }

        private bool PermittedSummon(Character candidate)
        {
            // A permitted summon needs an owning campaign, a hunt permit for this candidate and
            // summon status.
            return candidate != null && CampaignOwnsFight() && HuntPermits.Allows(body, candidate)
                && BossSummons.IsSummon(candidate.IsBoss(), candidate.GetFaction() == Character.Faction.Boss);
        }

        private bool StationaryCloseIn(Character enemy, float distance)
        {
            // Closing in is free only for a permitted stationary summon at a distance and reach
            // that StationaryHitterRules accepts.
            return PermittedSummon(enemy) && StationaryHitter(enemy, out var reach)
                && StationaryHitterRules.CloseInIsFree(true, distance, reach);
        }

        private void JournalStationaryFree(Character threat)
        {
            // The same threat is logged at most every 3 s by instance id. A different threat is
            // logged at once and resets the timer.
            var id = threat.GetInstanceID();
            if (id == stationaryFreeLoggedId && Time.time - stationaryFreeLoggedAt < 3f) return;
            stationaryFreeLoggedId = id;
            stationaryFreeLoggedAt = Time.time;
            Journal("stationary", threat.m_name + ": swung at once - the permit names it, its hit is "
                + "light for this body, it is not winding up and no punish window could be judged; dist="
                + F1(Vector3.Distance(transform.position, threat.transform.position)));
        }

        private bool StationaryPunishApplies(Character threat)
        {
            // Punishing a stationary summon needs at most one counted enemy. It is also skipped
            // while a boss bow window is open and the companion holds a ranged weapon.
            return threat != null && !threat.IsDead()
                && PermittedSummon(threat) && StationaryHitter(threat, out _)
                && CrowdEnemies() <= 1 && !(body.BossBowWindowOpen && OwnRanged());
        }

        private float OwnHit()
        {
            // The result is cached for 0.5 s. The cache is reset to 0 before the weapon check, so
            // having no weapon also caches 0.
            if (Time.time - ownHitAt < 0.5f) return ownHitCache;
            ownHitAt = Time.time;
            ownHitCache = 0f;
            var weapon = body.GetCurrentWeapon();
            if (weapon?.m_shared == null) return 0f;
            // Combat damage of the weapon, scaled by the damage factor GearAdvisor derives from
            // the matching skill.
            ownHitCache = CompanionGear.CombatDamage(weapon.GetDamage())
                * GearAdvisor.SkillDamage(body.GetSkillFactor(weapon.m_shared.m_skillType));
            return ownHitCache;
        }

        private bool OwnRanged()
        {
            var weapon = body.GetCurrentWeapon();
            // Only the Projectile attack type counts here, while TriggerProjectile does not
            // (compare ShapeOf).
            return weapon != null && weapon.m_shared?.m_attack?.m_attackType == Attack.AttackType.Projectile;
        }

        private float FinishBonus(Character candidate, float distance)
        {
            // Bonus from TargetFinishRules based on the candidate's remaining health, the
            // companion's own cached hit and the distance.
            return TargetFinishRules.Bonus(candidate.GetHealth(), OwnHit(), distance);
        }

        private bool IsCombatFocus(Character candidate)
        {
            // The lease is checked again on every call. When it fails, the reason goes to the
            // journal and combatFocus is cleared, so later calls return false at once.
            if (combatFocus == null || !ReferenceEquals(candidate, combatFocus)) return false;
            if (CombatFocusRules.StillValid(!combatFocus.IsDead(), IsEnemy(combatFocus),
                    Time.time, combatFocusUntil, body.Mode == combatFocusMode)) return true;
            Journal("focus", "the commander's focus ended ("
                + (combatFocus.IsDead() ? "dead" : body.Mode != combatFocusMode ? "mode changed" : "lease over")
                + ")");
            combatFocus = null;
            return false;
        }

        /// <summary>
        /// Adds a still-valid, seen focus target to visibleEnemies (capped at 16) and
        /// nearbyCharacters (capped at 24) when ordinary scanning missed it, so the rest of the
        /// combat logic can pick it up.
        /// </summary>
        private void ObserveCombatFocus()
        {
            var target = combatFocus;
            if (target == null || !IsCombatFocus(target) || visibleEnemies.Contains(target)) return;
            if (!CanSeeTarget(target)) return;
            if (visibleEnemies.Count < 16) visibleEnemies.Add(target);
            if (!nearbyCharacters.Contains(target) && nearbyCharacters.Count < 24)
                nearbyCharacters.Add(target);
        }

        /// <summary>
        /// Looks up the m_lastHit field by reflection once, and caches it in static fields. If the
        /// field is not found, every later call returns false. Any exception during the lookup or
        /// the read also returns false.
        /// </summary>
        private static bool LastHitBy(Character creature, Player commander)
        {
            try
            {
                if (!lastHitFieldRead)
                {
                    lastHitFieldRead = true;
                    lastHitField = typeof(Character).GetField("m_lastHit",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                return lastHitField?.GetValue(creature) is HitData hit && hit.GetAttacker() == commander;
            }
            catch (Exception) { return false; }
        }

        internal DialogueExecutionResult OrderCombatFocus(Player commander, bool aimed)
        {
            if (commander == null || commander.IsDead() || body == null || body.IsDead())
                return DialogueExecutionResult.Rejected(PluginText.T("ai.i_do_not_see_you_nearby_the_target_order_was_not"));
            if (body.Mode == CompanionMode.Retreat)
                return DialogueExecutionResult.Rejected(PluginText.T("ai.we_are_retreating_on_your_order_right_now_i_do"));
            // Falls back to 1.6 m above the commander's origin when he has no eye transform.
            var eye = commander.m_eye != null ? commander.m_eye.position
                : commander.transform.position + Vector3.up * 1.6f;
            var look = commander.GetLookDir();
            Character best = null;
            var bestScore = float.MinValue;
            foreach (var candidate in Character.GetAllCharacters())
            {
                // Players, the companion itself and any CompanionHumanoid are never focus
                // candidates.
                if (candidate == null || candidate == body || candidate == commander || candidate.IsPlayer()
                    || candidate is CompanionHumanoid) continue;
                var subject = new CombatFocusRules.Candidate
                {
                    Alive = !candidate.IsDead(), Enemy = IsEnemy(candidate), Tamed = candidate.IsTamed(),
                    FromCommander = Vector3.Distance(commander.transform.position, candidate.transform.position),
                    FromCompanion = Vector3.Distance(transform.position, candidate.transform.position),
                    AimAngle = Vector3.Angle(look, candidate.GetCenterPoint() - eye)
                };
                // A first scoring pass with only the cheap fields filters out excluded candidates
                // before the target lookup and the reflection read.
                if (CombatFocusRules.Score(subject, aimed) == float.MinValue) continue;
                var target = candidate.GetBaseAI()?.GetTargetCreature();
                subject.TargetsCommander = target == commander;
                subject.TargetsCompanion = target == body;
                subject.HitByCommander = LastHitBy(candidate, commander);
                // Candidates that are not meaningful for this kind of order are dropped. The full
                // score then ranks the rest, and a tie keeps the earlier candidate because only a
                // strictly higher score replaces it.
                if (!CombatFocusRules.Meaningful(subject, aimed)) continue;
                var score = CombatFocusRules.Score(subject, aimed);
                if (score > bestScore) { best = candidate; bestScore = score; }
            }
            if (best == null)
                return DialogueExecutionResult.Rejected(aimed
                    ? PluginText.T("ai.i_did_not_understand_which_enemy_look_at_it_and")
                    : PluginText.T("ai.i_do_not_see_who_you_are_fighting_there_is_no"));
            var visible = CanSeeTarget(best);
            // The focus is leased for 45 s and tied to the current mode, which IsCombatFocus
            // checks. The chase tracker is reset so earlier give-ups do not block the new target.
            combatFocus = best;
            combatFocusUntil = Time.time + 45f;
            combatFocusMode = body.Mode;
            chase.Reset();
            var name = LocalizedName(best.m_name);
            Journal("focus", "the commander's focus: " + best.m_name + "; aimed=" + aimed
                + "; score=" + F1(bestScore) + "; seen=" + visible + "; dist=" + F1(Vector3.Distance(transform.position, best.transform.position)));
            // When the stance forbids starting fights, the reply adds that the order outranks the
            // stance. The 45 in the message matches the lease.
            var refusal = CombatStanceRules.MayStartFight(body.Stance)
                ? "" : PluginText.T("ai.your_order_outranks_the_stance_i_attack_this");
            var whileUnseen = visible ? "" : PluginText.T("ai.i_cannot_see_it_yet_i_will_attack_when_i_do");
            return DialogueExecutionResult.Accepted(PluginText.F("ai.taking_your_target_m_from_me_i_strike_it_first", new object[]{name, Math.Round(Vector3.Distance(transform.position, best.transform.position)), 45, refusal, whileUnseen}));
        }

        /// <summary>
        /// Targets that attacked recently, target the companion or the commander, are the focus or
        /// a boss, or that fall under a campaign fight are passed to the chase tracker as points of
        /// order. Only when the tracker reports a give-up are the reason and the journal entry
        /// written. The 6 s and 20 s in the entry are fixed text.
        /// </summary>
        private bool ChaseGivesUp(Character target, float distance, Player commander)
        {
            var targetOfTarget = target.GetBaseAI()?.GetTargetCreature();
            var pointOfOrder = IsRecentAttacker(target) || targetOfTarget == body
                || (commander != null && targetOfTarget == commander) || IsCombatFocus(target) || CampaignOwnsFight()
                || target.IsBoss();
            if (!chase.Observe(target.GetInstanceID(), distance, Time.time, pointOfOrder)) return false;
            NoteWhy(CombatWhyKind.GiveUp, target, "");
            Journal("chase", "gave up " + target.m_name + ": no closer than " + F1(distance)
                + " m for " + F1(6f) + " s; ignored for " + F1(20f) + " s");
            return true;
        }

        private bool ChaseIgnored(Character candidate)
        {
            return chase.Ignored(candidate.GetInstanceID(), Time.time);
        }

        /// <summary>
        /// Built on first access, when solidsMask still holds -1, and reused afterwards.
        /// </summary>
        private static int SolidsMask
        {
            get
            {
                return solidsMask == -1
                    ? solidsMask = LayerMask.GetMask(new[] { "Default", "terrain", "piece", "static_solid" })
                    : solidsMask;
            }
        }

        /// <summary>
        /// Steps 2.5 m sideways when at least two melee enemies close by have spread around the
        /// companion. flankNextAt spaces failed tries 0.5 s apart and successful steps 4 s apart.
        /// </summary>
        private bool StartFlankStep(Player commander)
        {
            var now = Time.time;
            if (now < flankNextAt || sideStepUntil >= 0f || evading || body.InAttack()
                || body.Evasion.Busy || CampaignOwnsFight() || ZoneSystem.instance == null) return false;
            flankNextAt = now + 0.5f;
            var count = 0;
            var origin = transform.position;
            foreach (var enemy in visibleEnemies)
            {
                // Only melee enemies count that are within 4.5 m horizontally and that recently
                // attacked or target the companion. At most as many as flankBearings holds are
                // kept.
                if (enemy == null || enemy.IsDead() || !IsEnemy(enemy) || UsesRangedAttack(enemy)) continue;
                var offset = enemy.transform.position - origin; offset.y = 0f;
                if (offset.magnitude > 4.5f || offset.sqrMagnitude < 0.01f) continue;
                if (!IsRecentAttacker(enemy) && enemy.GetBaseAI()?.GetTargetCreature() != body) continue;
                // The bearing is Atan2(x, z) in degrees, so +z is 0 and +x is 90. For example an
                // offset of (1, 0, 0) gives 90.
                flankBearings[count++] = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
                if (count >= flankBearings.Length) break;
            }
            if (count < 2) return false;
            var commanderBearing = float.NaN;
            if (commander != null)
            {
                var ownerOffset = commander.transform.position - origin; ownerOffset.y = 0f;
                // The commander's bearing stays NaN when there is no commander or he is within 0.5
                // m.
                if (ownerOffset.sqrMagnitude > 0.25f)
                    commanderBearing = Mathf.Atan2(ownerOffset.x, ownerOffset.z) * Mathf.Rad2Deg;
            }
            float bearing, spread;
            if (!FlankRules.TryStep(flankBearings, count, commanderBearing, out bearing, out spread)) return false;
            var direction = new Vector3(Mathf.Sin(bearing * Mathf.Deg2Rad), 0f, Mathf.Cos(bearing * Mathf.Deg2Rad));
            var candidate = origin + direction * 2.5f;
            float height;
            // The spot is rejected when it has no ground, its ground height is 30.1 or lower, or
            // it differs from the companion's own height by more than 1.5 m.
            if (!StandHeight(candidate, out height) || height <= 30.1f
                || Math.Abs(height - origin.y) > 1.5f) return false;
            candidate.y = height;
            // A solid between the companion's centre and 1 m above the spot, or a missing path,
            // cancels the step.
            if (Physics.Linecast(body.GetCenterPoint(), candidate + Vector3.up, SolidsMask)
                || !HavePath(candidate)) return false;
            sideStepPoint = candidate;
            sideStepUntil = now + 1.6f;
            friendWaitSince = -1f;
            sideStepStatus = PluginText.T("ai.shifting_so_enemies_do_not_get_behind_me_keeping");
            flankNextAt = now + 4f;
            NoteWhy(CombatWhyKind.Flank, null, "");
            Journal("flank", count + " melee opponents spread over " + F1(spread)
                + " deg; step " + F1(2.5f) + " m to bearing " + F1(bearing));
            return true;
        }

        /// <summary>
        /// Keeps a dodge in reserve only when native evasion metadata exists. It does so for boss
        /// fights and dangerous tactic plans. Under a campaign fight it does not. Otherwise it does
        /// whenever a one-enemy survival assessment is not Acceptable.
        /// </summary>
        private bool KeepDodgeReserve(Character enemy)
        {
            if (enemy == null || !CompanionEvasion.HasNativeMetadata) return false;
            if (BossFightNow(enemy)) return true;
            if (DangerousEnemyRules.MayApply(DangerPlan(enemy))) return true;
            if (CampaignOwnsFight()) return false;
            return CombatSurvivalRules.Assess(body.GetHealth(), body.GetMaxHealth(),
                EstimateThreat(enemy), personality.RetreatHealthFraction, 1) != SurvivalRisk.Acceptable;
        }

        private bool BossFightNow(Character threat)
        {
            if (threat != null && threat.IsBoss()) return true;
            // The scan of visible enemies for a boss is cached for 0.25 s. A boss passed in
            // directly answers at once.
            if (Time.time - bossSightAt < 0.25f) return bossSight;
            bossSightAt = Time.time;
            bossSight = false;
            foreach (var enemy in visibleEnemies)
                if (enemy != null && !enemy.IsDead() && enemy.IsBoss()) { bossSight = true; break; }
            return bossSight;
        }

        private EnemyTacticPlan DangerPlan(Character enemy)
        {
            // No plan is made without an enemy, with creature tactics off or against a boss.
            if (enemy == null || !CombatSettings.CreatureTactics || enemy.IsBoss()) return null;
            return EnemyTacticsLive.PlanFor(body, enemy, LearnedWindupOf(enemy));
        }

        internal float LearnedWindupOf(Character enemy)
        {
            if (enemy == null) return 0f;
            var estimated = strikes.LearnedWindup(enemy.GetInstanceID());
            // A learned windup above zero wins. Otherwise the playbook's measured value is used.
            return estimated > 0f ? estimated : PlaybookMeasuredWindup(enemy);
        }

        private void NoteDangerousFight(Character threat)
        {
            // Pushes dangerFightUntil to at least now + 8 s and never shortens it.
            if (threat != null && DangerousEnemyRules.MayApply(DangerPlan(threat)))
                dangerFightUntil = Math.Max(dangerFightUntil, Time.time + 8f);
        }

        private void RollTimingNow(out float latency, out float invulnerable)
        {
            // A latency that is not finite or lies outside 0 to 1 s is replaced with 0.1 s.
            latency = body.Evasion != null ? body.Evasion.MeasuredRollLatency : float.NaN;
            if (!SurvivalRules.Finite(latency) || latency < 0f || latency > 1f) latency = 0.1f;
            invulnerable = CompanionEvasion.NativeInvulnerableSeconds;
        }

        private static BossAttackShape ShapeOf(Attack attack)
        {
            // Area maps to Area, both projectile kinds to Projectile and horizontal or vertical
            // swings to Melee. Any other attack type gives None.
            switch (attack.m_attackType)
            {
                case Attack.AttackType.Area: return BossAttackShape.Area;
                case Attack.AttackType.Projectile:
                case Attack.AttackType.TriggerProjectile: return BossAttackShape.Projectile;
                case Attack.AttackType.Horizontal:
                case Attack.AttackType.Vertical: return BossAttackShape.Melee;
                default: return BossAttackShape.None;
            }
        }
    }
}
