/*
 * Runs two jobs for the companion. While following, it picks up loose items and forages on the
 * way, gated by flags stored on the ZDO, safety facts, leash distances and a retry timer. In
 * combat, it keeps threat memory: it tracks swing and wind-up cadence, estimates threats, builds a
 * threat ledger, decides posture and plans parries. Follow work shares followDetourActive, loose,
 * followWorkRetry and followActivityStatus across ticks. A combat episode is opened by
 * StartEpisode and given a reaction by SetEpisodeReaction. UpdateEpisode, called from
 * ObserveCombatCadence, closes it through FinalizeEpisode, which records the outcome into
 * combatMemory and saves it to the ZDO.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using Splatform;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        // ---- Local Co-op following work --------------------------------
        //
        // Every gate here uses local data the body already possesses: commander
        // distance, safety, inventory authority, material availability, and
        // already-observed world objects.

        private bool FollowPickupEnabled => m_nview.IsValid()
            && m_nview.GetZDO().GetInt("lc_follow_activity_schema", 0) == 1
            && m_nview.GetZDO().GetBool("lc_follow_pickup", false);
        /// <summary>
        /// Both follow-work flags count only when the ZDO's activity schema int is exactly 1. An
        /// invalid view, a missing schema (which reads as 0) or an unset flag turns the activity
        /// off.
        /// </summary>
        private bool FollowForageEnabled => m_nview.IsValid()
            && m_nview.GetZDO().GetInt("lc_follow_activity_schema", 0) == 1
            && m_nview.GetZDO().GetBool("lc_follow_forage", false);

        /// <summary>
        /// Scans every known player and returns the first whose player ID equals body.Commander,
        /// skipping null entries. It returns null when the commander is not among the loaded
        /// players.
        /// </summary>
        private Player FindCommander()
        {
            var all = Player.GetAllPlayers();
            long commanderId = body.Commander;
            for (int i = 0; i < all.Count; i++)
            {
                Player candidate = all[i];
                if (candidate != null && candidate.GetPlayerID() == commanderId) return candidate;
            }
            return null;
        }

        /// <summary>
        /// The mask is built once, on the first read while the static field still holds -1. The
        /// assignment expression stores the mask and returns it, and later reads use the cached
        /// value.
        /// </summary>
        private static int CharacterLayers => characterLayers == -1 ? characterLayers = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox") : characterLayers;

        /// <summary>
        /// Passes only on the commander's own client, because the commander must be
        /// Player.m_localPlayer, alive and matching body.Commander. The leash rule gets three
        /// distances: companion to commander, point to commander and point to companion.
        /// </summary>
        private bool FollowingTargetAllowed(Player commander, Vector3 point)
        {
            return commander != null
                && commander == Player.m_localPlayer
                && commander.GetPlayerID() == body.Commander
                && !commander.IsDead()
                && FollowActivityRules.WithinLeash(
                    Vector3.Distance(transform.position, commander.transform.position),
                    Vector3.Distance(point, commander.transform.position),
                    Vector3.Distance(point, transform.position));
        }

        /// <summary>
        /// Returns true when follow work has taken over movement this tick (approaching, foraging
        /// or collecting). It returns false so plain following runs. followActivityStatus is
        /// cleared first so it only ever holds the reason from this tick.
        /// </summary>
        private bool TryFollowingActivity(float dt, Player commander)
        {
            followActivityStatus = "";
            // With both activities off, any detour and held item are dropped, so turning a flag
            // back on starts clean.
            if (!FollowPickupEnabled && !FollowForageEnabled)
            {
                followDetourActive = false;
                loose = null;
                return false;
            }
            // Inside a portal interior the work is refused with its own status, and no detour or
            // item is kept.
            if (PortalInteriorBlocksOptionalWork)
            {
                followDetourActive = false;
                loose = null;
                followActivityStatus = PortalInteriorWorkStatus();
                return false;
            }
            float commanderDistance = Vector3.Distance(transform.position, commander.transform.position);
            // A null reason means no gate objects. RetrySecondsRemaining stays positive while the
            // 20 s back-off set by an ended detour or a failed path is still running.
            string pause = FollowWorkGate.PauseReason(new FollowWorkFacts
            {
                VisibleThreat = realThreats > 0,
                PerceptionLimited = perceptionLimited,
                JournalLocked = body.InventoryMutationLocked,
                RequiresRecovery = needs.RequiresRecovery,
                UnsafeEnvironment = needs.UnsafeEnvironment,
                UnsafeReason = needs.Reason,
                RequiresUnloading = needs.RequiresUnloading,
                ConversationOpen = Plugin.IsConversationOpenFor(body),
                RetrySecondsRemaining = followWorkRetry - Time.time
            });
            if (pause != null)
            {
                followDetourActive = false;
                loose = null;
                followActivityStatus = FollowWorkGate.Status(pause);
                return false;
            }
            // An active detour is re-checked every tick against its total elapsed time and three
            // distances. When it ends, a 20 s back-off starts and the move and path-failure state
            // is reset, so ordinary following starts from scratch.
            if (followDetourActive && !FollowActivityRules.ContinueDetour(
                    Time.time - followDetourBegan,
                    commanderDistance,
                    Vector3.Distance(followDetourGoal, commander.transform.position),
                    Vector3.Distance(followDetourGoal, transform.position)))
            {
                followDetourActive = false;
                loose = null;
                followWorkRetry = Time.time + 20f;
                moving = recoveryActive = false;
                pathFailures = 0;
                followActivityStatus = PluginText.T("ai.local_approach_ended_the_escort_time_or_distance");
                return false;
            }
            // CanBegin only gates new detours. An active detour has already passed ContinueDetour,
            // so it is not cut off by this check.
            if (!followDetourActive && !FollowActivityRules.CanBegin(commanderDistance))
            {
                loose = null;
                followActivityStatus = PluginText.T("ai.catching_up_with_you_first_side_activities_wait");
                return false;
            }
            // Under shelter pressure the weather policy is asked about the companion's own
            // position, requiring it to be in the area. A refusal shows the policy's reason.
            if (needs.RequiresShelter)
            {
                ForageWeatherDecision weather = EvaluateForageWeather(transform.position, true);
                if (!weather.Allowed)
                {
                    followDetourActive = false;
                    loose = null;
                    followActivityStatus = FollowWorkGate.Status(weather.Reason);
                    return false;
                }
            }
            // Any stored collect receipt blocks all follow work, foraging included, because this
            // return comes before both activities.
            if (m_nview.GetZDO().GetByteArray("lc_collect_receipt_v1", null) != null)
            {
                followActivityStatus = PluginText.T("ai.pickup_on_the_way_waits_until_i_record_the");
                return false;
            }
            // Foraging is tried before pickup. A found forage target or ongoing forage work keeps
            // pickup from running this tick.
            if (FollowForageEnabled)
            {
                CompanionForaging forager = base.GetComponent<CompanionForaging>();
                if (forager == null)
                {
                    followActivityStatus = PluginText.T("ai.gathering_on_the_way_is_allowed_but_the_gatherer");
                }
                else
                {
                    bool found = forager.EvaluateFollowing(dt, commander, 6f, out Vector3 target, out string status);
                    followActivityStatus = status;
                    if (found)
                    {
                        // A forage target outside the leash ends the detour and adds a note to the
                        // forager's status. Pickup is not tried as a fallback this tick.
                        if (!FollowingTargetAllowed(commander, target))
                        {
                            followDetourActive = false;
                            followActivityStatus += PluginText.T("ai.the_target_is_far_from_you_i_keep_following_you");
                            return false;
                        }
                        return ApproachFollowingTarget(dt, target, status);
                    }
                    // When the forager acted or still has work running, the companion stands still
                    // and reports true, so follow movement does not pull it away mid-task.
                    if (forager.PerformedActionThisEvaluation || forager.FollowingWorkActive)
                    {
                        followDetourActive = false;
                        base.StopMoving();
                        body.Status = status;
                        return true;
                    }
                }
            }
            if (!FollowPickupEnabled)
            {
                followDetourActive = false;
                return false;
            }
            // The countdown keeps running while an item is held, so a scan can happen at once
            // after the held item is dropped.
            collectThink -= dt;
            // A held item is dropped as soon as it leaves the leash or can no longer be taken as a
            // whole stack. A new one can then be found in the same tick if the countdown has run
            // out.
            if (loose != null
                && (!FollowingTargetAllowed(commander, loose.transform.position) || !CanCollectWholeStack(loose)))
                loose = null;
            // Scans are throttled: after each scan the next waits 0.4 s, but only
            // while no item is held.
            if (loose == null && collectThink <= 0f)
            {
                collectThink = 0.4f;
                loose = ObserveLooseItems(commander);
            }
            // collectLimited comes from the scan and only changes the status text. The tick still
            // returns false.
            if (loose == null)
            {
                followDetourActive = false;
                if (collectLimited)
                    followActivityStatus = PluginText.T("ai.the_view_of_items_on_the_way_is_incomplete_i");
                return false;
            }
            // Beyond 2 m the companion walks to the item as a detour. Within 2 m it stops and
            // collects. For example, an item 3 m away is approached, and at 1.5 m
            // CollectObservedItem(1.5) runs.
            float itemDistance = Vector3.Distance(transform.position, loose.transform.position);
            if (itemDistance > 2f)
                return ApproachFollowingTarget(dt, loose.transform.position,
                    PluginText.T("ai.stepping_briefly_to_a_visible_item_near_you_on"));
            followDetourActive = false;
            base.StopMoving();
            CollectObservedItem(itemDistance);
            return true;
        }

        /// <summary>
        /// Forage weather requires the target to be in the saved area. The harvest variant passes
        /// false, so area membership never refuses a harvest stand.
        /// </summary>
        internal bool AllowsNearbyForageWeather(Vector3 target) => EvaluateForageWeather(target, true).Allowed;

        internal bool AllowsHarvestWeather(Vector3 target) => EvaluateHarvestWeather(target).Allowed;

        internal ForageWeatherDecision EvaluateHarvestWeather(Vector3 target)
            => ForagingWeatherPolicy.EvaluateHarvestStand(BuildForageWeatherInput(target, false));

        internal ForageWeatherDecision EvaluateForageWeather(Vector3 target, bool requireTargetInArea = true)
            => ForagingWeatherPolicy.Evaluate(BuildForageWeatherInput(target, requireTargetInArea));

        /// <summary>
        /// Authority needs the local player to be the living commander and this client to own the
        /// ZDO with a ready, error-free, unlocked state. TargetInSavedArea is checked against the
        /// saved area only in Forage mode with requireTargetInArea set; Collect mode, modes without
        /// a fixed area, and callers that waive the area all pass. ThinkFresh needs a finite think
        /// value in (0, 0.4].
        /// </summary>
        private ForageWeatherInput BuildForageWeatherInput(Vector3 target, bool requireTargetInArea)
        {
            // Collect counts as a fixed area here, but TargetInSavedArea short-circuits to true
            // for Collect. So only Forage mode with requireTargetInArea reaches
            // FixedAreaForageTargetAllowed.
            SurvivalEnvironmentState environment = body.Survival.Environment;
            Player local = Player.m_localPlayer;
            bool collecting = body.Mode == CompanionMode.Collect;
            bool fixedArea = body.Mode == CompanionMode.Forage || collecting;
            // Follow work counts only in Follow mode, even when the ZDO flags are set in another
            // mode.
            bool followWork = body.Mode == CompanionMode.Follow && (FollowForageEnabled || FollowPickupEnabled);
            // Freezing is true if the survival environment reports it or the freezing status
            // effect is active. ThreatVisible is true for any observed enemy, a current enemy or a
            // defense threat. FollowLeashOk measures against the local player rather than the
            // commander, and is false when there is no local player.
            return new ForageWeatherInput
            {
                Authority = local != null && !local.IsDead() && local.GetPlayerID() == body.Commander
                    && m_nview.IsValid() && m_nview.IsOwner() && body.StateReady && !body.PersistenceError
                    && !body.Survival.Failed && !body.InventoryMutationLocked,
                FixedArea = fixedArea,
                FollowWorkEnabled = followWork,
                TargetInSavedArea = collecting || !fixedArea || !requireTargetInArea || FixedAreaForageTargetAllowed(target),
                Freezing = environment.Freezing || body.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectFreezing),
                Hazard = environment.Hazard,
                Water = body.IsSwimming() || body.InWater(),
                CriticalStuck = body.Survival.RecoveryWait == RecoveryWaitDecision.CriticalStuck,
                WeatherOrRecoveryPressure = needs.RequiresShelter || environment.Cold || environment.Wet || body.Survival.RecoveryInProgress,
                EnvironmentKnown = environment.Known,
                RequiresRecovery = needs.RequiresRecovery,
                UnsafeEnvironment = needs.UnsafeEnvironment,
                RequiresUnloading = needs.RequiresUnloading,
                RecoveryInProgress = body.Survival.RecoveryInProgress,
                Encumbered = body.IsEncumbered(),
                BusyWithOwnAttack = body.InAttack(),
                HarvestAttack = body.HasHarvestAttack,
                InDodge = body.InDodge(),
                EvasionBusy = body.Evasion?.Busy ?? false,
                Blocking = body.IsBlocking(),
                ThreatVisible = observedEnemies != 0 || enemy != null || defenseThreat != null,
                PerceptionLimited = perceptionLimited,
                ThinkFresh = SurvivalRules.Finite(think) && think > 0f && think <= 0.4f,
                SecondsSinceHit = Time.time - recentAttackTime,
                RecentActualDamage = recentActualDamage,
                Health = body.GetHealth(),
                MaxHealth = body.GetMaxHealth(),
                Stamina = body.Stamina,
                MaxStamina = body.GetMaxStamina(),
                FollowLeashOk = local != null && FollowActivityRules.WithinLeash(
                    Vector3.Distance(transform.position, local.transform.position),
                    Vector3.Distance(target, local.transform.position),
                    Vector3.Distance(target, transform.position))
            };
        }

        /// <summary>
        /// The target counts only for a positive requested command that the body can read as a
        /// gather filter. When the running forage command matches the request, its own anchor is
        /// used, and its schema must be 1, scope 0 and collected count within the limit. Otherwise
        /// the general lc_anchor is used. A missing filter falls back to a 32 m radius and a limit
        /// of 20.
        /// </summary>
        private bool FixedAreaForageTargetAllowed(Vector3 target)
        {
            ZDO zdo = m_nview.GetZDO();
            long requested = zdo.GetLong("lc_forage_requested_command", 0L);
            if (requested <= 0L || !body.TryReadGatherTarget(requested, out TargetGatherFilter filter, out string _))
                return false;
            float radius = filter != null ? filter.Radius : 32f;
            Vector3 anchor;
            if (zdo.GetLong("lc_forage_command", 0L) == requested)
            {
                // A missing collected count reads as -1 and fails the range check, as does a count
                // above the limit, for example 21 against the default 20.
                int collected = zdo.GetInt("lc_forage_collected", -1);
                if (zdo.GetInt("lc_forage_schema", 0) != 1
                    || zdo.GetInt("lc_forage_scope", 0) != 0
                    || collected < 0
                    || collected > (filter != null ? filter.Limit : 20)
                    || !zdo.GetVec3("lc_forage_anchor", out anchor))
                    return false;
            }
            else if (!zdo.GetVec3("lc_anchor", out anchor))
            {
                return false;
            }
            // A NaN or infinite anchor component refuses the target instead of being passed into
            // the distance test.
            if (!SurvivalRules.Finite(anchor.x) || !SurvivalRules.Finite(anchor.y) || !SurvivalRules.Finite(anchor.z))
                return false;
            return ForagingRules.WithinSearchArea(Vector3.Distance(anchor, target), radius);
        }

        /// <summary>
        /// The first call starts the detour clock and records the goal, and clears move and
        /// path-failure state. Later calls only move the goal when it shifts by more than 0.5 m and
        /// never reset followDetourBegan. ContinueDetour therefore measures the whole detour across
        /// retargets.
        /// </summary>
        private bool ApproachFollowingTarget(float dt, Vector3 destination, string status)
        {
            if (!followDetourActive)
            {
                followDetourActive = true;
                followDetourBegan = Time.time;
                followDetourGoal = destination;
                moving = recoveryActive = false;
                pathFailures = 0;
            }
            else if (Vector3.Distance(destination, followDetourGoal) > 0.5f)
            {
                followDetourGoal = destination;
            }
            body.Status = status;
            // When Go fails, the detour ends with a 20 s back-off and the held item is dropped. It
            // returns false so normal following resumes in this tick.
            if (!Go(dt, destination, 1.4f, false, null, false, GaitGoal.Task, false))
            {
                followDetourActive = false;
                loose = null;
                followWorkRetry = Time.time + 20f;
                followActivityStatus = PluginText.T("ai.i_see_no_safe_path_following_you_again_the_task");
                moving = recoveryActive = false;
                pathFailures = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike KnownHit, recent actual damage within 10 s is counted here no matter which
        /// attacker dealt it. The larger of that and this threat's remembered hit is compared
        /// against current health.
        /// </summary>
        private bool KnownHitThreatensRemainingHealth(Character threat)
        {
            float hit = threatDamage.Known(threat.GetInstanceID(), Time.time);
            if (Time.time - recentAttackTime < 10f)
                hit = Math.Max(hit, recentActualDamage);
            return RuntimePolicyRules.ObservedHitThreatensRemainingHealth(body.GetHealth(), hit);
        }

        /// <summary>
        /// Only Humanoids with a current weapon whose attack type is Projectile count as ranged.
        /// Creatures without a weapon read as melee.
        /// </summary>
        private static bool UsesRangedAttack(Character threat)
        {
            if (!(threat is Humanoid humanoid))
                return false;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon == null)
                return false;
            return weapon.m_shared?.m_attack?.m_attackType == Attack.AttackType.Projectile;
        }

        /// <summary>
        /// Own swing timing resets whenever the wielded item changes by reference, so cadence from
        /// one weapon is never mixed with another. Enemy strike observation is capped at 8 per
        /// tick.
        /// </summary>
        private void ObserveCombatCadence()
        {
            ItemDrop.ItemData wielded = body.GetCurrentWeapon();
            if (!ReferenceEquals(wielded, swingWeapon))
            {
                ownSwing.Reset();
                swingWeapon = wielded;
            }
            ownSwing.Observe(Time.time, body.InAttack());
            // Enemy wind-ups; windup-learn logs real attack triggers.
            const int MaxStrikeObservationsPerTick = 8;
            int observed = 0;
            if (defenseThreat != null)
                strikes.Observe(defenseThreat.GetInstanceID(), Time.time,
                    defenseThreat.InAttack(), defenseThreat.IsBoss());
            if (enemy != null && enemy != defenseThreat)
                strikes.Observe(enemy.GetInstanceID(), Time.time,
                    enemy.InAttack(), enemy.IsBoss());
            // The primary threats take budget slots first. With a defense threat and a different
            // current enemy, six others are observed. Only non-primary live enemies advance the
            // counter, so the primaries inside the loop are always observed.
            int nearbyBudget = MaxStrikeObservationsPerTick
                - (defenseThreat != null ? 1 : 0)
                - (enemy != null && enemy != defenseThreat ? 1 : 0);
            foreach (Character c in visibleEnemies)
            {
                if (c == null || c.IsDead()) continue;
                if (!ReferenceEquals(c, defenseThreat) && !ReferenceEquals(c, enemy)
                    && observed++ >= nearbyBudget) continue;
                int id = c.GetInstanceID();
                strikes.Observe(id, Time.time, c.InAttack(), c.IsBoss());
                // A learned wind-up is journaled only when RecordTrigger accepts the trigger, with
                // the spread, sample count and minimum range at that moment.
                if (EnemyStrikeSignals.TryLatest(id, out float trigger))
                {
                    float rangeMin = AttackRangeMinOf(c);
                    if (strikes.RecordTrigger(id, trigger, rangeMin))
                        this.Journal("windup-learn", "real attack trigger of " + c.m_name
                            + " " + F2(strikes.HitTimingFor(id, trigger).Spread)
                            + " spread; samples=" + strikes.WindupSamples(id)
                            + "; rangeMin=" + F1(rangeMin));
                }
            }
            // Runs after this tick's attack flags are observed, so episode closing sees fresh
            // data.
            UpdateEpisode();
        }

        /// <summary>
        /// Threat classes are keyed by a hash of the creature name, so all creatures of one kind
        /// share memory. Level is kept as a separate field.
        /// </summary>
        private static int ThreatType(Character threat) => threat.m_name.GetStableHashCode();

        /// <summary>
        /// Returns 0 when there is no network instance, so recorded times are then all 0.
        /// </summary>
        private double WorldNow() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

        private void EnsureMemory()
        {
            if (!m_nview.IsValid())
                return;
            // Loads memory from the ZDO when it is not loaded yet. A non-empty note from the load
            // is journaled.
            string note = combatMemory.EnsureLoaded(m_nview.GetZDO());
            if (note.Length != 0)
                this.Journal("memory", note);
        }

        // ---- Episode accounting (CombatMemory.cs owns the store) -------------

        // A wind-up from a new threat or a new attack closes the open episode
        // and opens a fresh one.
        private void StartEpisode(Character target, Attack native)
        {
            // The same threat with the same non-null Attack instance keeps the open episode. A
            // null attack always restarts. The previous episode is finalized before any field is
            // overwritten, so its outcome is recorded with its own values.
            if (episodeThreat == target && native != null
                && ReferenceEquals(episodeAttack, native)) return;
            FinalizeEpisode();
            episodeAttack = native;
            guardTally.Windup(Time.time);
            episodeThreat = target;
            episodeReactionSet = false;
            episodeParry = false;
            episodeStart = episodeLastAttackSeen = Time.time;
            episodeDamage = 0f;
            episodeStartSp = body.Stamina;
            episodeType = ThreatType(target);
            episodeLevel = target.GetLevel();
            episodeName = target.m_name;
            // Block reports are snapshotted so FinalizeEpisode can tell whether a block landed
            // during this episode.
            episodeBlockReports = body.BlockReports;
            parryPending = false;
            parryTarget = null;
        }

        // A defensive answer may replace a swing; nothing else replaces a reaction.
        private void SetEpisodeReaction(CombatReaction reaction)
        {
            if (episodeThreat == null)
                return;
            // Traced: Swing set, then Block arrives, and Block replaces it. Block set, then Swing,
            // and Block is kept. Swing then Swing keeps the first. guardTally.Act and the reason
            // note run only when the reaction is stored.
            if (episodeReactionSet
                && (episodeReaction != CombatReaction.Swing || reaction == CombatReaction.Swing))
                return;
            episodeReaction = reaction;
            episodeReactionSet = true;
            guardTally.Act(Time.time);
            NoteWhyReaction(reaction, episodeThreat);
        }

        /// <summary>
        /// The episode closes 0.5 s after the threat was last seen attacking, or 4 s after it
        /// began. For example, started at 10.0 with the last attack seen at 10.3, it closes on the
        /// first tick after 10.8.
        /// </summary>
        private void UpdateEpisode()
        {
            if (episodeThreat == null)
                return;
            bool attacking = !episodeThreat.IsDead() && episodeThreat.InAttack();
            if (attacking)
                episodeLastAttackSeen = Time.time;
            if ((!attacking && Time.time - episodeLastAttackSeen > 0.5f) || Time.time - episodeStart > 4f)
                FinalizeEpisode();
        }

        private void FinalizeEpisode()
        {
            if (episodeThreat == null)
                return;
            CombatReaction reaction = episodeReaction;
            bool reacted = episodeReactionSet;
            // A Block is upgraded to Parry only if a parry was flagged, a new block report arrived
            // since the episode began, and that last block was timed.
            if (reacted && reaction == CombatReaction.Block && episodeParry
                && body.BlockReports > episodeBlockReports && body.LastBlockTimed)
                reaction = CombatReaction.Parry;
            // Damage is stored as a share of max health, so 30 damage against 150 max gives 0.2.
            // Stamina regained during the episode clamps to 0 spent.
            float hpLoss = body.GetMaxHealth() > 0f ? episodeDamage / body.GetMaxHealth() : 0f;
            float spSpent = Math.Max(0f, episodeStartSp - body.Stamina);
            string name = episodeName;
            int type = episodeType;
            int level = episodeLevel;
            bool parried = episodeParry;
            // Episode fields are cleared before recording, so the next StartEpisode sees no open
            // episode whatever the memory calls do.
            episodeThreat = null;
            episodeReactionSet = false;
            episodeParry = false;
            guardTally.Answered(GuardAnswerOf(reacted, reaction));
            // guardTally is answered for every episode. Memory records only episodes with a
            // reaction and at most two observed enemies.
            if (!reacted || observedEnemies > 2)
                return;
            EnsureMemory();
            if (combatMemory.Memory.Record(type, level, reaction, hpLoss, spSpent, WorldNow()))
            {
                combatMemory.MarkDirty();
                this.Journal("memory", "recorded " + reaction + " vs " + name + " L" + level
                    + ": hpLoss=" + F2(hpLoss) + " of max, sp=" + F1(spSpent)
                    + (parried ? "; timedBlock=" + body.LastBlockTimed + ", prevented=" + F1(body.LastBlockPrevented) : ""));
            }
            // A save is attempted whenever that gate passes, even when Record stored nothing, with
            // ownership and time handed to TrySave.
            if (m_nview.IsValid() && combatMemory.TrySave(m_nview.GetZDO(), m_nview.IsOwner(), Time.time))
                this.Journal("memory", "saved " + combatMemory.Memory.Count + " opponent classes in the NPC's saved state");
        }

        private ThreatEntry MakeEntry(Character c, float distance, bool targetsNpc, bool targetsCommander)
        {
            int id = c.GetInstanceID();
            // Each entry joins the threat estimate, distance, whom the threat targets, its attack
            // flag, ranged use and predicted strike time for the ledger.
            return new ThreatEntry(id, EstimateThreat(c), distance, targetsNpc, targetsCommander,
                c.InAttack(), UsesRangedAttack(c), strikes.StrikeEta(id, Time.time, AttackInterval(c)));
        }

        /// <summary>
        /// Fills the fixed ledger array from visible enemies and stops when it is full. Null, dead
        /// and non-enemy characters are skipped, as are stationary hitters that cannot reach this
        /// distance. ledgerStationary is kept parallel by index, and both aggregates are computed
        /// from the filled prefix only.
        /// </summary>
        private void BuildLedger(Player commander)
        {
            ledgerCount = 0;
            foreach (Character c in visibleEnemies)
            {
                if (ledgerCount >= ledger.Length)
                    break;
                if (c == null || c.IsDead() || !base.IsEnemy(c))
                    continue;
                float distance = Vector3.Distance(transform.position, c.transform.position);
                bool stationary = StationaryHitter(c, out float reach);
                if (stationary && !StationaryHitterRules.CanHit(distance, reach))
                    continue;
                Character target = c.GetBaseAI()?.GetTargetCreature();
                ledgerStationary[ledgerCount] = stationary;
                ledger[ledgerCount++] = MakeEntry(c, distance, target == body,
                    commander != null && target == commander);
            }
            ledgerAggregateHigh = MultiThreatRules.AggregateHigh(ledger, ledgerCount, out ledgerContributors);
            ledgerStationaryHigh = StationaryHitterRules.Subtotal(ledger, ledgerStationary, ledgerCount, out ledgerStationaryContributors);
        }

        private void RememberThreat(Character threat)
        {
            vigilantThreat = threat;
            vigilantPosition = threat.transform.position;
            vigilantSeenAt = Time.time;
            // vigilantSelf marks a threat that hit the companion recently or currently targets its
            // body.
            vigilantSelf = IsRecentAttacker(threat) || threat.GetBaseAI()?.GetTargetCreature() == body;
        }

        /// <summary>
        /// Recent actual damage counts only when it came from this same threat within
        /// 10 s.
        /// </summary>
        private float KnownHit(Character threat)
        {
            // The larger of the remembered hit and a qualifying recent hit wins. 0 means nothing
            // is known.
            float hit = threatDamage.Known(threat.GetInstanceID(), Time.time);
            if (Time.time - recentAttackTime < 10f && recentAttacker == threat)
                hit = Math.Max(hit, recentActualDamage);
            return hit;
        }

        private static bool TryReadWeaponHit(Character threat, out float damage, out float multiplier, out int level)
        {
            // Outputs default to zero damage at level 1. The method returns false for
            // non-humanoids and for weapons without an attack.
            damage = multiplier = 0f;
            level = 1;
            if (!(threat is Humanoid humanoid))
                return false;
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            Attack weaponAttack = weapon?.m_shared?.m_attack;
            if (weapon == null || weaponAttack == null)
                return false;
            HitData.DamageTypes dealt = weapon.GetDamage();
            // Chop and pickaxe damage are removed from the total, so tool damage aimed at trees
            // and rock is not counted as a threat to the companion.
            damage = dealt.GetTotalDamage() - dealt.m_chop - dealt.m_pickaxe;
            multiplier = weaponAttack.m_damageMultiplier;
            level = humanoid.GetLevel();
            return true;
        }

        private static float AttackInterval(Character threat)
        {
            // Returns 0 for non-humanoids or when no weapon interval is readable.
            if (!(threat is Humanoid humanoid))
                return 0f;
            return humanoid.GetCurrentWeapon()?.m_shared?.m_aiAttackInterval ?? 0f;
        }

        private ThreatEstimate EstimateThreat(Character threat)
        {
            // Starts from an unknown estimate scaled by the companion's max health and replaces it
            // with a weapon-based one when the weapon is readable. An observed hit is blended in
            // when positive, and armor wear is applied last.
            ThreatEstimate estimate = CombatThreatEstimator.Unknown(body.GetMaxHealth());
            if (TryReadWeaponHit(threat, out float damage, out float multiplier, out int level)
                && CombatThreatEstimator.TryFromWeapon(damage, multiplier, level, body.GetBodyArmor(), out ThreatEstimate fromWeapon))
                estimate = fromWeapon;
            float observedHit = KnownHit(threat);
            return WithArmorWear(observedHit > 0f ? CombatThreatEstimator.WithObservedHit(estimate, observedHit) : estimate, threat);
        }

        private CombatPostureDecision AssessCombat(Character threat, Player commander, Vector3 anchor,
            out ThreatEstimate estimate, float approachSeconds = 0f)
        {
            estimate = EstimateThreat(threat);
            bool attackedMe = IsRecentAttacker(threat);
            bool targetsMe = threat.GetBaseAI()?.GetTargetCreature() == body;
            // Attacking is allowed when the observed checks permit it, when the threat has neither
            // hit nor targeted this body, or for a melee-first boss.
            bool mayAttack = CanAttackObserved(threat, commander, anchor) || !(attackedMe || targetsMe) || MeleeFirstBoss(threat);
            ItemDrop.ItemData weapon = body.GetCurrentWeapon();
            bool ownRanged = weapon != null && weapon.m_shared?.m_attack?.m_attackType == Attack.AttackType.Projectile;
            // Counter time runs only while this threat is the counter target and counterSince is
            // set (not negative). Otherwise it is 0.
            float counterSeconds = counterTarget == threat && counterSince >= 0f ? Time.time - counterSince : 0f;
            int id = threat.GetInstanceID();
            // Rebuilding the ledger here also refreshes the shared ledger fields used by other
            // callers.
            BuildLedger(commander);
            // Approach time is taken off the predicted strike. An ETA of 1.2 s with 0.5 s of
            // approach gives 0.7. With 2 s of approach it gives 0.
            float strikeEta = Math.Max(0f, strikes.StrikeEta(id, Time.time, AttackInterval(threat)) - Math.Max(0f, approachSeconds));
            int punishSwings = PunishSwingsFor(threat, approachSeconds);
            bool lightStationary = LightStationaryHitter(threat, estimate);
            bool recentlyStruck = strikes.HasAttackedRecently(id, Time.time) && !lightStationary;
            bool swingAtOnce = StationaryHitterRules.SwingAtOnce(PermittedSummon(threat), lightStationary, threat.InAttack(), punishSwings);
            if (swingAtOnce)
                JournalStationaryFree(threat);
            bool waitForOpening = false;
            bool punish = PunishApplies(threat);
            // Waiting for an opening is only considered when the threat has not struck recently,
            // is engaging this body, and the stance is not attack-first while punish applies. A
            // missing plan passes false flags and a NaN worst hit.
            if (!recentlyStruck && (attackedMe || targetsMe)
                && !CombatStanceRules.EffectiveAttackFirst(body.Stance, body.AttackFirst) && punish)
            {
                EnemyTacticPlan plan = DangerPlan(threat);
                waitForOpening = CombatPostureRules.WaitsForOpening(true, recentlyStruck,
                    plan != null && plan.DataComplete,
                    plan != null && plan.NeverTradeMelee,
                    plan != null && plan.DodgePunish,
                    plan != null ? plan.WorstHit : float.NaN,
                    body.GetHealth());
            }
            bool dangerous = CrowdEnemies() <= 1 && DangerousEnemyRules.MayApply(DangerPlan(threat));
            // A fight is ordinary only with no punish or danger plan, no boss and no campaign
            // owning it.
            bool ordinary = !punish && !dangerous && !threat.IsBoss() && !BossFightNow(threat) && !CampaignOwnsFight(true);
            return CombatPostureRules.Decide(new CombatPostureInput(
                body.GetHealth(), body.GetMaxHealth(), body.Stamina, body.GetMaxStamina(),
                personality.RetreatHealthFraction, personality.CombatStaminaReserveFraction,
                AnchoredCrowd(CrowdEnemies()), estimate, needs.UnsafeEnvironment, mayAttack,
                UsesRangedAttack(threat), attackedMe || targetsMe, ownRanged, strikeEta,
                ownSwing.Seconds, counterSeconds, recentlyStruck, ledgerAggregateHigh,
                ledgerContributors, punishSwings, ledgerStationaryHigh, swingAtOnce,
                waitForOpening, ordinary));
        }

        // Plans a timed shield raise against the target's next hit. Without
        // strike signals or parry stats nothing is planned.
        private void PlanParryFor(Character target)
        {
            // A pending parry is cleared first, so a stale plan never fires after an early return.
            parryPending = false;
            parryTarget = null;
            if (!EnemyStrikeSignals.Installed)
                return;
            if (!body.TryReadParryStats(out float bonus))
                return;
            HitTiming timing = strikes.HitTimingFor(target.GetInstanceID(), Time.time);
            ParryPlan plan = ParryRules.Plan(bonus, lastDefensePower, lastDefenseRaw,
                lastDefenseArmor, body.GetHealth(), body.GetMaxHealth(),
                personality.RetreatHealthFraction, timing);
            // Every plan is journaled, including None, with timing shown as unknown when no ETA is
            // known.
            this.Journal("parry", plan.Action.ToString() + "; " + plan.Reason
                + "; bonus=" + F1(bonus) + "; eta=" + (timing.Known ? F2(timing.Eta) : "unknown")
                + "; samples=" + timing.Samples + "; spread=" + F2(timing.Spread));
            if (plan.Action == ParryAction.None)
                return;
            parryPending = true;
            parryTarget = target;
            // The shield is raised at the current time plus the plan's delay.
            parryRaiseAt = Time.time + plan.RaiseDelay;
        }
    }
}
