/*
 * Turns combat situations into companion actions: potion drinking, disengaging, reacting to unseen
 * attackers, defense advice, picking up fired ammunition, readying a weapon, noticing attackers
 * and passing doors. Each step reads the body's health, distance and status, hands those facts to
 * a rules object, then carries out the action it returns and writes it to the journal. The field
 * disengageSince is -1 when no disengage runs and holds the start time otherwise; DisengageStep
 * and UnseenAttackerStep both start and end it. Fields such as supplyAt, ammoRecTarget and
 * doorPass keep state between ticks. TryDoorAssistOnStall starts a door pass, and
 * DoorAssistControls then drives it frame by frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The combat half. The posture and target decisions it follows live in Core and only the actions
    /// they trigger are here.
    /// </summary>
    public sealed partial class CompanionAI
    {
        // At most one supply decision per second.
        private bool CombatSupplyTick(Character threat)
        {
            // A second call within one second of the last one returns false before any facts are
            // read.
            if (!CombatSettings.SupplyAware || Time.time - supplyAt < 1f)
                return false;
            // The stamp is set before the campaign check, so a tick the campaign takes over still
            // waits a full second before the next try.
            supplyAt = Time.time;
            if (CampaignOwnsFight(false))
                return false;
            SEMan man = body.GetSEMan();
            // The floor of 1 keeps every fraction below finite: a body reporting 0 maximum health
            // divides by 1 instead.
            float maxHealth = Math.Max(1f, body.GetMaxHealth());
            // With no threat the estimate is the default value, and the incoming-hit fractions
            // below are forced to 0 anyway.
            Core.ThreatEstimate hit = threat != null ? EstimateThreat(threat) : default;
            // Read once because it both gates the fire potion count and fills WantsFireResist.
            bool wantsFire = PlaybookWantsResist(threat, Core.PlaybookConsumableKind.FireResist);
            // Only the counts are used; each CountReadyPotions call overwrites this item.
            ItemDrop.ItemData probe;
            // Example: 30 of 120 health gives HealthFraction 0.25. A body with no stamina pool
            // reads as full stamina, and fire potions count as 0 unless the playbook asks for fire
            // resistance.
            SupplyFacts facts = new SupplyFacts
            {
                HealthFraction = body.GetHealth() / maxHealth,
                StaminaFraction = body.GetMaxStamina() > 0f ? body.Stamina / body.GetMaxStamina() : 1f,
                // The likely and the worst incoming hit, as fractions of the maximum health.
                IncomingHitFraction = threat != null ? hit.Likely / maxHealth : 0f,
                IncomingWorstFraction = threat != null ? hit.High / maxHealth : 0f,
                Opponents = observedEnemies,
                InCombat = threat != null,
                Freezing = man.HaveStatusEffect("Freezing".GetStableHashCode()),
                Poisoned = man.HaveStatusEffect("Poison".GetStableHashCode()),
                HealthPotions = body.CountReadyPotions(SupplyKind.Health, out probe, true),
                StaminaPotions = body.CountReadyPotions(SupplyKind.Stamina, out probe, true),
                FrostPotions = body.CountReadyPotions(SupplyKind.FrostResist, out probe, true),
                PoisonPotions = body.CountReadyPotions(SupplyKind.PoisonResist, out probe, true),
                FirePotions = wantsFire ? body.CountReadyPotions(SupplyKind.FireResist, out probe, true) : 0,
                FireResistActive = man.HaveStatusEffect(Core.PlaybookConsumable.EffectOf(Core.PlaybookConsumableKind.FireResist).GetStableHashCode()),
                CanConsumeNow = !body.InAttack() && !body.IsBlocking() && !body.InDodge(),
                WantsPoisonResist = PlaybookWantsResist(threat, Core.PlaybookConsumableKind.PoisonResist),
                WantsFrostResist = PlaybookWantsResist(threat, Core.PlaybookConsumableKind.FrostResist),
                WantsFireResist = wantsFire
            };
            // The rules get the facts plus SupplyFlee's result for the personality's retreat
            // fraction and the observed enemies.
            SupplyAction action = CombatSupplyRules.Decide(facts,
                SupplyFlee(personality.RetreatHealthFraction, observedEnemies));
            // Only the five drink actions map to a potion kind; every other action maps to None
            // and ends the tick without drinking.
            SupplyKind kind = action == SupplyAction.DrinkFireResist ? SupplyKind.FireResist
                : action == SupplyAction.DrinkPoisonResist ? SupplyKind.PoisonResist
                : action == SupplyAction.DrinkFrostResist ? SupplyKind.FrostResist
                : action == SupplyAction.DrinkStamina ? SupplyKind.Stamina
                : action == SupplyAction.DrinkHealth ? SupplyKind.Health : SupplyKind.None;
            if (kind == SupplyKind.None)
                return false;
            // The flag is true at or below a quarter health: 30 of 120 (0.25) sets it, 31 of 120
            // (about 0.258) does not.
            bool drank = body.TryDrinkPotion(kind, facts.HealthFraction <= 0.25f, out string used);
            // Refused drinks are journaled too, with the "refused: " prefix, together with the
            // health and stamina fractions the decision used.
            Journal("supply", (drank ? "" : "refused: ") + action + "; " + used
                + "; hp=" + F2(facts.HealthFraction) + "; sp=" + F2(facts.StaminaFraction));
            // The status text changes only when a potion was actually drunk.
            if (drank)
                body.Status = PluginText.F("ai.drank_a_real_potion_from_my_backpack", (object)used);
            return drank;
        }

        // Drinking is skipped while a known hit, or a boss impact, lands within half a second.
        private bool SupplyBeforeDefense(Character threat)
        {
            if (!CombatSettings.SupplyAware)
                return false;
            // Unlike CombatSupplyTick, this reads the threat's instance ID, so the threat must not
            // be null here.
            Core.HitTiming thisHit = strikes.HitTimingFor(threat.GetInstanceID(), Time.time);
            // Example: a known hit still to come with Eta 0.3 s blocks drinking; one with Eta 0.7
            // s lets it go ahead.
            if (thisHit.Known && !thisHit.Passed && thisHit.Eta < 0.5f)
                return false;
            // Start is the time to impact as of the reading, so subtracting the time since the
            // reading gives what is left. With Start 0.8 read 0.2 s ago, 0.6 s remain and drinking
            // goes ahead; read 0.4 s ago, 0.4 s remain and it is skipped. Readings older than half
            // a second are ignored.
            if (bossImpactNow.Valid && Time.time - bossImpactReadAt < 0.5f
                && bossImpactNow.Start - (Time.time - bossImpactReadAt) < 0.5f)
                return false;
            return CombatSupplyTick(threat);
        }

        // --- creature tactics --------------------------------------------------------------------

        // A disengage starts from a retreat posture and the worst hit the threat can land, and holds
        // until the rules release it.
        private bool DisengageStep(Character threat, Core.CombatPostureDecision tactic)
        {
            // Clearing the start time here means a disengage never outlives the setting or a
            // campaign taking over the fight.
            if (!CombatSettings.CreatureTactics || CampaignOwnsFight(true))
            {
                disengageSince = -1f;
                return false;
            }
            float now = Time.time;
            float maxHealth = Math.Max(1f, body.GetMaxHealth());
            float health = body.GetHealth() / maxHealth;
            float distance = Vector3.Distance(transform.position, threat.transform.position);
            // A running disengage is checked against its age, the health fraction and the distance
            // to the threat, and ends as soon as DisengageRules.Holds says no.
            if (disengageSince >= 0f)
            {
                if (DisengageRules.Holds(now - disengageSince, health, distance))
                    return true;
                Journal("disengage", "over after " + F1(now - disengageSince) + " s; health " + F2(health)
                    + "; the opponent " + F1(distance) + " m away");
                disengageSince = -1f;
                return false;
            }
            // Example: a worst hit of 60 against 120 maximum health gives 0.5.
            float worst = EstimateThreat(threat).High / maxHealth;
            // A retreat cause counts only when the posture is Retreat; any other posture passes
            // None to the start rule.
            RetreatCause cause = tactic.Posture == CombatPosture.Retreat ? tactic.Cause : RetreatCause.None;
            if (!DisengageRules.Starts(cause, worst))
                return false;
            // Stamping the start time makes the next call take the Holds branch above; the retreat
            // kind is cleared.
            disengageSince = now;
            lastRetreatKind = "";
            Journal("disengage", "starts: " + tactic.Cause + "; health " + F2(health) + "; its worst hit "
                + F2(worst) + " of the max; away until health " + F2(0.65f)
                + ", " + F1(30f) + " m or " + F1(40f) + " s");
            return true;
        }

        // An attacker the vision has not found: treat it as the threat and get away from it along the
        // same machinery, or turn to face it.
        private bool UnseenAttackerStep(float dt)
        {
            if (!CombatSettings.CreatureTactics || CampaignOwnsFight(true))
                return false;
            // A disengage ends once nothing has been seen or felt for twelve seconds.
            if (disengageSince >= 0f && Time.time - Math.Max(lastSeenAt, recentAttackTime) > 12f)
            {
                Journal("disengage", "over: nothing seen or felt for " + F1(12f) + " s");
                disengageSince = -1f;
            }
            // The attacker must be alive, still count as a recent attacker and have hit within the
            // last six seconds.
            Character attacker = recentAttacker;
            if (attacker == null || attacker.IsDead()
                || !IsRecentAttacker(attacker) || Time.time - recentAttackTime > 6f)
                return false;
            float now = Time.time;
            float maxHealth = Math.Max(1f, body.GetMaxHealth());
            float health = body.GetHealth() / maxHealth;
            float distance = Vector3.Distance(transform.position, attacker.transform.position);
            // The disengage carries on only while one is running and DisengageRules.Holds still
            // agrees.
            bool disengaging = disengageSince >= 0f && DisengageRules.Holds(now - disengageSince, health, distance);
            if (!disengaging)
            {
                // A disengage whose hold has failed is ended and journaled before deciding whether
                // to act again.
                if (disengageSince >= 0f)
                {
                    Journal("disengage", "over (unseen attacker) after " + F1(now - disengageSince)
                        + " s; health " + F2(health));
                    disengageSince = -1f;
                }
                // Only when hurt, and only against a creature whose danger plan applies.
                if (health > UnseenHurtFraction || !DangerousEnemyRules.MayApply(DangerPlan(attacker)))
                    return false;
            }
            // Reacting to the unseen attacker suspends tasks and stops resting before anything
            // else.
            SuspendTasks(PluginText.T("ai.task_interrupted_an_enemy_that_hit_me_is_nearby"));
            body.Survival.SetResting(false);
            // The detailed sighting record is written at most once every two seconds.
            if (now - unseenJournalAt > 2f)
            {
                unseenJournalAt = now;
                Vector3 away = attacker.transform.position - transform.position;
                // Logs whether the attacker is listed, visible and alerted, plus its angle,
                // distance and height difference, to show why vision missed it.
                Journal("unseen", attacker.m_name + " hit me " + F1(now - recentAttackTime) + " s ago and is not a selected target: listed=" + visibleEnemies.Contains(attacker)
                    + "; sees=" + StrictCanSee(attacker) + "; alerted=" + IsAlerted() + "; angle="
                    + F1(Vector3.Angle(transform.forward, away)) + "; dist=" + F1(distance) + "; dy=" + F1(away.y)
                    + "; " + SightAccount(attacker) + "; " + OwnState());
            }
            // A potion drunk this tick takes the whole step.
            if (CombatSupplyTick(attacker))
                return true;
            // This threshold never drops below 0.25. For example, a retreat fraction of 0.4 gives
            // 0.4, and a retreat fraction of 0.1 is lifted to 0.25.
            bool hurt = disengaging
                || health <= Math.Max(0.25f, personality.RetreatHealthFraction);
            // The away direction is flattened to the ground. Closer than about 0.32 m (squared
            // length under 0.1) the direction is unreliable, so straight back from the facing is
            // used.
            Vector3 away2 = transform.position - attacker.transform.position;
            away2.y = 0f;
            if (away2.sqrMagnitude < 0.1f)
                away2 = -transform.forward;
            // A hurt companion starts a disengage if none runs, marks the attacker as what it
            // retreats from and tries a path retreat.
            if (hurt)
            {
                if (!disengaging)
                {
                    disengageSince = now;
                    lastRetreatKind = "";
                    Journal("disengage", "starts (the attacker is out of sight): health " + F2(health)
                        + "; the attacker " + F1(distance) + " m away");
                }
                body.Status = PluginText.F("ai.retreating_the_enemy_that_hit_me_went_out_of", F1(body.GetHealth()), F1(body.GetMaxHealth()));
                NoteWhy(CombatWhyKind.Retreat, attacker, body.Status);
                retreatFrom = attacker;
                // When the path retreat fails, control falls through to standing and turning
                // toward the attacker.
                if (TryPathRetreat(dt, BossAwareAway(away2, attacker), PluginText.T("ai.the_enemy_is_out_of_sight")))
                {
                    body.StopCombat();
                    evading = false;
                    return true;
                }
            }
            // Not hurt, or no retreat path: stop fighting and moving and face the attacker, still
            // returning true so this step owns the frame.
            body.StopCombat();
            StopMoving();
            evading = false;
            LookTowards(attacker.transform.position - transform.position);
            body.Status = PluginText.F("ai.the_enemy_that_hit_me_is_out_of_sight_m_turning", F1(distance));
            return true;
        }

        // Creature tactics may reorder the defense choice and ask to keep distance from this threat
        // for a while.
        private Core.DefenseChoice TacticsAdvice(
            Core.DefenseEvaluation evaluation, Core.DefenseChoice choice, bool changedByMemory,
            Character threat, out string reason)
        {
            // Every early return leaves the reason empty and the choice unchanged.
            reason = "";
            if (!CombatSettings.CreatureTactics)
                return choice;
            if (CampaignOwnsFight(true))
                return choice;
            // Only the parry value from the block stats is used.
            body.TryReadBlockStats(out float parry, out _);
            // A projectile attack on the current weapon makes it ranged; with no weapon the null
            // checks give false.
            bool ranged = body.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackType == Attack.AttackType.Projectile;
            CreatureTacticsAdvice advice = CreatureTacticsLive.AdviceFor(threat, parry, ranged);
            // The evaluation is rebuilt around the incoming choice, so the advisor works from what
            // memory may already have changed, with the last flag set to false.
            DefenseEvaluation wider = new DefenseEvaluation(choice, evaluation.BlockSafe,
                evaluation.DodgeUsable, evaluation.BlockCost, evaluation.DodgeCost, false);
            TacticsDefense applied = CreatureTacticsDefenseAdvisor.AdviseDefense(wider, advice,
                ranged, !changedByMemory);
            reason = applied.Reason;
            // Keeping distance is keyed by the threat's instance ID and lasts six seconds from
            // now.
            if (applied.KeepDistance)
            {
                tacticsKeepId = threat.GetInstanceID();
                tacticsKeepUntil = Time.time + 6f;
            }
            // The playbook gets the last word and can change both the choice and the reason.
            return PlaybookReorder(threat, in wider, applied.Choice, !changedByMemory, ref reason);
        }

        // --- ammunition recovery ------------------------------------------------------------------
        // One item at a time, near where the last shot landed, only in combat or guard mode, not
        // while a task owns the hands and not past the carried weight.
        private bool AmmoRecoveryTick(float dt, Player commander)
        {
            // Nothing runs until a shot has recorded an ammo type.
            if (!CombatSettings.RecoverAmmo || body.LastShotAmmoType.Length == 0)
                return false;
            // A new shot timestamp starts a new round: the picked count, the give-up list and the
            // current target all reset.
            if (body.LastShotAt != ammoRecFightAt)
            {
                ammoRecFightAt = body.LastShotAt;
                ammoRecPicked = 0;
                ammoRecGiveUp.Clear();
                ammoRecTarget = null;
            }
            float sinceShot = Time.time - body.LastShotAt;
            // Recovery waits at least two seconds after the last shot before the rules are asked.
            if (sinceShot < 2f || !AmmoRecoveryRules.Wanted(true, true, sinceShot, ammoRecPicked, body.TaskOwnsHands))
                return false;
            // Only the Follow and Guard modes recover ammunition.
            if (body.Mode != CompanionMode.Follow && body.Mode != CompanionMode.Guard)
                return false;
            if (body.InventoryMutationLocked || body.InAttack() || body.IsDead() || !body.StateReady)
                return false;
            // A target chosen earlier is kept while its item data exists and its object is active.
            ItemDrop target = ammoRecTarget;
            if (target == null || target.m_itemData == null || !target.gameObject.activeInHierarchy)
            {
                ammoRecTarget = null;
                // Rescans of the area are limited to one per second.
                if (Time.time - ammoRecScanAt < 1f)
                    return false;
                ammoRecScanAt = Time.time;
                // The hits land in ammoBuffer, so the count can never exceed that buffer's length.
                int count = Physics.OverlapSphereNonAlloc(body.LastShotPoint, 28f,
                    ammoBuffer, LayerMask.GetMask("item"));
                List<AmmoRecoveryRules.Candidate> keys = new List<AmmoRecoveryRules.Candidate>(8);
                List<ItemDrop> found = new List<ItemDrop>(8);
                for (int i = 0; i < count; i++)
                {
                    // A collider may sit on a child object, hence the parent lookup; the Contains
                    // check drops items reached through several colliders.
                    ItemDrop drop = ammoBuffer[i] != null ? ammoBuffer[i].GetComponentInParent<ItemDrop>() : null;
                    if (drop == null || found.Contains(drop) || drop.m_itemData?.m_shared == null)
                        continue;
                    // Only drops of the same ammo type as the last shot qualify.
                    if (drop.m_itemData.m_shared.m_ammoType != body.LastShotAmmoType)
                        continue;
                    // Only items the native pickup still accepts.
                    if (!NativePickupCapacity.ValidItem(drop.m_itemData))
                        continue;
                    // The sphere test also catches colliders that only reach into the radius, so
                    // the drop's own position is checked again against the same 28 m.
                    float distFight = Vector3.Distance(drop.transform.position, body.LastShotPoint);
                    if (distFight > 28f)
                        continue;
                    // The weight check counts the whole stack as picked up at once.
                    float weightAfter = body.GetInventory().GetTotalWeight() + drop.m_itemData.GetWeight(drop.m_itemData.m_stack);
                    // Candidates and drops are added together after all filters, so an index into
                    // keys is the same index into found.
                    keys.Add(new AmmoRecoveryRules.Candidate
                    {
                        Id = drop.GetInstanceID(),
                        DistanceFromNpc = Vector3.Distance(transform.position, drop.transform.position),
                        DistanceFromFight = distFight,
                        DistanceFromCommander = commander != null
                            ? Vector3.Distance(commander.transform.position, drop.transform.position)
                            : float.NaN,
                        FamilyMatches = true,
                        Visible = true,
                        Fits = weightAfter <= body.MaxCarryWeight()
                               && NativePickupCapacity.CanAccept(
                                   body.GetInventory(), drop.m_itemData, drop.m_itemData.m_stack)
                    });
                    found.Add(drop);
                }
                // Items on the give-up list are passed in so the rules can skip them; a negative
                // index means nothing to fetch.
                int selectedIndex = AmmoRecoveryRules.Pick(keys, ammoRecGiveUp);
                if (selectedIndex < 0)
                    return false;
                target = found[selectedIndex];
                ammoRecTarget = target;
                // The start time feeds the give-up timeout below.
                ammoRecSince = Time.time;
                Journal("recover", "going for " + target.m_itemData.m_dropPrefab?.name
                    + " x" + target.m_itemData.m_stack + "; dist=" + F1(keys[selectedIndex].DistanceFromNpc));
            }
            float distToNpc = Vector3.Distance(transform.position, target.transform.position);
            // The timeout is checked every tick before any movement, so an unreachable item is
            // abandoned and remembered.
            if (AmmoRecoveryRules.GiveUp(Time.time - ammoRecSince))
            {
                ammoRecGiveUp.Add(target.GetInstanceID());
                ammoRecTarget = null;
                Journal("recover", "gave up one item (not reachable in time)");
                return false;
            }
            // Out of reach, the companion walks to the item with a 1.2 m stop distance and this
            // step owns the frame.
            if (!AmmoRecoveryRules.InReach(distToNpc))
            {
                body.Status = PluginText.T("ai.picking_up_my_fired_arrows");
                Go(dt, target.transform.position, 1.2f, false, null, false, GaitGoal.Task, false);
                return true;
            }
            // An item without a valid network view is abandoned.
            ZNetView zv = target.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid())
            {
                ammoRecGiveUp.Add(target.GetInstanceID());
                ammoRecTarget = null;
                return false;
            }
            // Ownership is requested and the pickup retried on a later tick.
            if (!zv.IsOwner())
            {
                target.RequestOwn();
                return true;
            }
            // While the item cannot be picked up yet, the step keeps the frame and waits.
            target.Load();
            if (!target.CanPickup())
                return true;
            // Success is measured by the ammo count of that prefab, because the pickup merges into
            // an existing stack. Example: 12 before and 20 after logs +8.
            int was = target.m_itemData.m_stack;
            string prefabName = target.m_itemData.m_dropPrefab != null ? target.m_itemData.m_dropPrefab.name : "";
            long before = CountAmmoNamed(prefabName);
            bool ok = body.Pickup(target.gameObject, false);
            long now = CountAmmoNamed(prefabName);
            // The item goes on the give-up list whatever happened, so it is never targeted twice
            // in one round.
            ammoRecGiveUp.Add(target.GetInstanceID());
            ammoRecTarget = null;
            // State is saved after every attempt, successful or refused.
            body.SaveState();
            if (ok && now > before)
            {
                ammoRecPicked++;
                Journal("recover", "picked up " + prefabName + " +" + (now - before) + " (merged into the existing stack)");
                body.Status = PluginText.F("ai.picked_up_the_fired_ammunition", prefabName);
            }
            else
                Journal("recover", "pickup of " + prefabName + " x" + was + " refused by the stock rules");
            return true;
        }

        /// <summary>
        /// Sums the stack sizes of every inventory item whose drop prefab has this name; no match
        /// gives 0.
        /// </summary>
        private long CountAmmoNamed(string prefab)
        {
            long total = 0;
            foreach (ItemDrop.ItemData loadedItem in body.GetInventory().GetAllItems())
                if (loadedItem?.m_dropPrefab != null && loadedItem.m_dropPrefab.name == prefab)
                    total += loadedItem.m_stack;
            return total;
        }

        // A coordinate is not a place to stand: on water it is the surface, and inside a building
        // the terrain under it can be far below the floor.
        private bool StandHeight(Vector3 point, out float height)
        {
            // On failure the height is 0 and the result false.
            height = 0f;
            // Outdoors the solid ground height from the zone system is used; without a zone system
            // the result is false.
            if (!Character.InInterior(transform.position))
                return ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out height);
            // Indoors the ray starts 1.5 m above the companion's own height at the point's x and z
            // and runs 4 m down, so only surfaces between 1.5 m above and 2.5 m below the
            // companion count.
            Vector3 above = new Vector3(point.x, transform.position.y + 1.5f, point.z);
            // Hits on colliders with an attached rigidbody, which can move, are rejected.
            if (Physics.Raycast(above, Vector3.down, out RaycastHit hit, 4f,
                    LayerMask.GetMask("Default", "static_solid", "piece", "terrain"),
                    QueryTriggerInteraction.Ignore)
                && !(bool)hit.collider.attachedRigidbody)
            {
                height = hit.point.y;
                return true;
            }
            return false;
        }

        // The weapon comes out as soon as a threat is detected, not when the fight starts; whether
        // the companion may approach it decides what the gear choice prepares for.
        private void ReadyWeaponAtDetection(
            Character threat, bool commanderActive, Vector3 anchor,
            float expectedHit, Player activeCommander)
        {
            // Runs only while the body still holds a work tool and the threat is alive.
            if (body == null || threat == null || threat.IsDead() || !body.HoldsWorkTool)
                return;
            // The guard posture for the current enemy, the body's own otherwise.
            bool engagePosture = threat == enemy ? GuardNoChase() : body.EffectiveNoChase;
            bool hunts = HuntPermits.Allows(body, threat);
            // Approach counts as allowed if hunting permits it, a raid calls for defence, or the
            // runtime policy allows it for the mode, commander, posture and distance to the
            // anchor.
            bool combatApproaches = hunts || RaidDefends(threat, activeCommander)
                || RuntimePolicyRules.MayApproachTarget(body.Mode == CompanionMode.Stay,
                    commanderActive, engagePosture, Vector3.Distance(threat.transform.position, anchor));
            // When the gear is not adjusted, nothing is journaled and the attack delay is left
            // alone.
            if (!body.AdjustGear(GearSituation.Combat, threat, observedEnemies, combatApproaches,
                    UsesRangedAttack(threat), expectedHit, out string gearReason, hunts))
                return;
            Journal("gear", gearReason);
            // The attack delay is raised to at least the gear delay and never lowered.
            attack = Math.Max(attack, body.GearAttackDelay);
        }

        // A nearby enemy aimed at the companion or its commander, or already attacking, alerts it
        // even outside the scan cone.
        private bool NoticeAttacker(Character candidate)
        {
            if (body == null || candidate == null || candidate == body)
                return false;
            // The creature's target is trusted only when its AI is alerted.
            BaseAI ai = candidate.GetBaseAI();
            Character facing = ai == null ? null : ai.GetTargetCreature();
            bool facingKnown = ai != null && ai.IsAlerted();
            bool attackingMe = facingKnown && facing != null && facing == body;
            // The commander is recognised by player ID, not by object identity.
            bool attackingCommander = facingKnown && facing is Player peer && peer.GetPlayerID() == body.Commander;
            if (!ThreatNoticeRules.Notices(
                    IsEnemy(candidate), candidate.IsDead(),
                    ai != null && ai.IsSleeping(), Vector3.Distance(transform.position, candidate.transform.position),
                    attackingMe, attackingCommander, candidate.InAttack()))
                return false;
            // Already alerted: only the last-seen time is refreshed, with no diagnostics record.
            if (IsAlerted())
            {
                lastSeenAt = Time.time;
                return true;
            }
            // SetAlerted may refuse, so check that it took.
            SetAlerted(true);
            // The last-seen time is set before the check, so it changes even when the alert did
            // not take.
            lastSeenAt = Time.time;
            if (!IsAlerted())
                return false;
            // The diagnostics record is written only for an alert raised just now.
            CompanionDiagnostics.Record(
                body, "threat-notice",
                Utils.GetPrefabName(candidate.gameObject) + " noticed all round: aimed at "
                + (attackingMe ? "me" : attackingCommander ? "the commander" : "nobody")
                + ", attacking=" + candidate.InAttack());
            return true;
        }

        /// <summary>
        /// Candidates are taken in the list's order, so only the first twelve nearby characters are
        /// ever checked.
        /// </summary>
        private void NoticeAttackers()
        {
            if (body == null)
                return;
            // At most 12 characters are checked, and the scan stops at the first
            // one noticed.
            for (int i = 0; i < nearbyCharacters.Count && i < 12; i++)
                if (NoticeAttacker(nearbyCharacters[i]))
                    return;
        }

        // ---------- door assist ----------

        // Drives an active door pass one step: the pass rules decide, this turns their action into
        // motion and records how the pass ended.
        private bool DoorAssistControls(float dt, Vector3 target)
        {
            if (!doorPass.Active)
                return false;
            float now = Time.time;
            // A lost door or view, death, a stale pass or swimming aborts the pass, clears the
            // door state and stops movement.
            if (doorActive == null || doorView == null || !doorView.IsValid()
                || body.IsDead() || doorPass.IsStale(now) || body.IsSwimming())
            {
                doorPass.Abort();
                DoorAssistClear();
                StopMoving();
                return false;
            }

            // The pass rules get the current door frame and return the action and phase for this
            // step.
            DoorPassStep step = doorPass.Step(DoorFrame(now));
            switch (step.Action)
            {
                case DoorPassAction.Approach:
                    MoveTo(dt, doorFront, 0.9f, false);
                    body.Status = DoorTranslationDefaults.Text("door.status.approaching");
                    return true;

                case DoorPassAction.RequestOpen:
                    DoorUse();
                    // Each open request is recorded against the door's ID with the current time.
                    doorBook.RecordOpen(doorActiveId, now);
                    StopMoving();
                    body.Status = DoorTranslationDefaults.Text("door.status.opening");
                    return true;

                case DoorPassAction.RequestClose:
                    DoorUse();
                    StopMoving();
                    body.Status = DoorTranslationDefaults.Text("door.status.closing");
                    CompanionDiagnostics.Record(body, "door-close", "closed behind after passing");
                    return true;

                case DoorPassAction.Steer:
                    // The rules turn the companion's position in the door plane and its sideways
                    // offset into offsets along the entry direction and the tangent, which are
                    // added to the door centre to give the aim point.
                    DoorPassRules.Aim(PlaneOf(transform.position), LateralOf(transform.position),
                        out float along, out float across);
                    Vector3 aim = doorCenter + doorEntry * along + doorTangent * across - transform.position;
                    aim.y = 0f;
                    // Movement stops once the aim point is within 0.02 m (squared 0.0004).
                    if (aim.sqrMagnitude > 0.0004f)
                        MoveTowards(aim, false);
                    else
                        StopMoving();
                    body.Status = DoorTranslationDefaults.Text("door.status.passing");
                    return true;
            }

            // No action this frame: wait while the pass is still under way.
            if (step.Phase == DoorPassPhase.Approaching || step.Phase == DoorPassPhase.Opening
                || step.Phase == DoorPassPhase.Settling || step.Phase == DoorPassPhase.Clearing
                || step.Phase == DoorPassPhase.Closing)
            {
                StopMoving();
                body.Status = DoorTranslationDefaults.Text(step.Phase == DoorPassPhase.Closing
                    ? "door.status.closing" : step.Phase == DoorPassPhase.Clearing
                        ? "door.status.passing" : "door.status.settling");
                return true;
            }
            // While passing with no action, the step keeps control without stopping or changing
            // the status.
            if (step.Phase == DoorPassPhase.Passing)
                return true;

            bool leftOpen = doorPass.LeftOpen;
            // Any end phase other than Done counts as refused: the Refused phase reports
            // unconfirmed, any other phase reports a timeout.
            if (step.Phase != DoorPassPhase.Done)
            {
                // A door that did not open is remembered as refused.
                if (doorActive != null)
                    doorBook.Remember(doorActiveId, DoorVerdict.Refused, now);
                DoorRefuse(step.Phase == DoorPassPhase.Refused
                        ? DoorTranslationDefaults.Text("door.status.unconfirmed")
                        : DoorTranslationDefaults.Text("door.status.timeout"), now);
            }
            else if (leftOpen && doorPass.OpenedByUs && !doorPass.Closed)
            {
                // A door opened by the companion and left open behind is not a refusal.
                doorRefusal = "";
                body.Status = DoorTranslationDefaults.Text("door.status.leftopen");
            }
            // Every end of a pass is recorded with its phase, open requests, whether it closed and
            // whether it was left open.
            CompanionDiagnostics.Record(body, "door-" + step.Phase,
                "opens=" + doorPass.OpenRequests + "; closed=" + doorPass.Closed + "; leftOpen=" + leftOpen);
            // Clearing the door and resetting progress, movement, recovery and retry delay lets
            // normal navigation toward the target resume; false hands control back.
            DoorAssistClear();
            progress.Reset(Vector3.Distance(transform.position, target));
            moving = false;
            recoveryActive = false;
            retryDelay = 0f;
            return false;
        }

        // On a stall, finds a door in the way or near the road and starts a pass through it when the
        // rules allow; at most three doors per episode. A door that cannot be used keeps a note.
        private bool TryDoorAssistOnStall(Vector3 target)
        {
            // The refusal flag is reset on every call and set only when a door is refused here.
            doorRefusedNow = false;
            float now = Time.time;
            // With a pass already running, this returns true without looking for another door.
            if (doorPass.Active)
                return true;
            // An episode lasts 60 seconds; after that the door and wait counters start again from
            // zero.
            if (now - doorEpisodeAt > 60f)
            {
                doorEpisodeAt = now;
                doorsThisEpisode = 0;
                doorWaits = 0;
            }
            // Once three doors have been passed in an episode, stalls are left to other recovery.
            if (doorsThisEpisode >= 3)
                return false;

            // A door in the way on the road being followed. Only when there is none does the search
            // widen to a door off it, and at most once every two seconds.
            bool opportunity = false;
            float widening = 0f;
            if (!TryFindBlockingDoor(target, out Door door) || door == null)
            {
                if (now - doorWideAt < 2f)
                    return false;
                doorWideAt = now;
                if (!TryFindApproachDoor(target, out door, out widening) || door == null)
                    return false;
                opportunity = true;
            }
            // The network view may sit on the door or on a parent; without a valid one the door is
            // ignored.
            ZNetView view = door.GetComponent<ZNetView>() ?? door.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid())
                return false;
            // The verdict is the rule engine's and is remembered per door.
            int id = door.GetInstanceID();
            // A verdict remembered for this door is reused; otherwise the rules evaluate it and
            // the result is stored.
            if (!doorBook.TryGet(id, now, out DoorVerdict verdict))
            {
                verdict = DoorPassRules.Evaluate(DoorFactsOf(door, view));
                // An Open verdict becomes TooOften when the door's open budget is spent, and that
                // is what is stored.
                if (verdict == DoorVerdict.Open && doorBook.OpenBudgetSpent(id, now))
                    verdict = DoorVerdict.TooOften;
                doorBook.Remember(id, verdict, now);
            }
            // An already open door or a player-only door is not the companion's business, so no
            // pass starts.
            if (verdict == DoorVerdict.AlreadyOpen || verdict == DoorVerdict.PlayerOnly)
                return false;
            if (verdict == DoorVerdict.Wait)
            {
                // Waiting is limited per episode: the fourth Wait verdict returns false instead of
                // standing still again.
                if (++doorWaits > 3)
                    return false;
                StopMoving();
                body.Status = DoorTranslationDefaults.Verdict(verdict, "");
                return true;
            }
            // Every other verdict is a refusal, reported with the door's key name.
            if (verdict != DoorVerdict.Open)
            {
                string key = DoorKeyName(door);
                DoorRefuse(DoorTranslationDefaults.Verdict(verdict, key), now);
                doorRefusedNow = true;
                return false;
            }
            // The episode count goes up only when a pass actually begins.
            if (!BeginDoorPass(door, view, now, opportunity, widening))
                return false;
            doorsThisEpisode++;
            return true;
        }
    }
}
