/*
 * Runs several of the companion's per-tick behaviours: sitting near its post while told to stay,
 * driving a smelter errand, taking sneak orders, keeping distance from a foe, and judging targets
 * and fights. TrySeatWait gathers world facts into a WaitInput and lets waitSeat decide. It then
 * walks to a seat, sits, or stands up, and on leaving it hands the trip home to
 * WalkBackToPostAfterWait through body.RoleWalkGoal. StanceKeepDistance passes rule decisions
 * through the kite state, probes eight headings with MeasureClearance into shared buffers, and
 * stores kiteDirection, kiteWalkedAt and kiteWalkedEnemy for KiteRollHeading to read later. The
 * seat, smelter and kiting methods return true when they have taken the tick by setting movement
 * or status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class CompanionAI : BaseAI
{
    // A companion told to stay walks over to a seat near its post once it has
    // idled long enough and waits there, getting up again when it is needed.
    private bool TrySeatWait(float dt, Player commander)
    {
        CompanionSit sit = body.Sit;
        // If any precondition is missing (no sit component, option off, invalid or non-owned
        // network view, sit animator not ready), the wait state machine and both flags are reset,
        // so a later pass starts from nothing.
        if (sit == null || !SitSettings.WaitingSeat || !m_nview.IsValid() || !m_nview.IsOwner() || !body.SitAnimatorReady)
        {
            waitSeat.Reset();
            waitSeatWalking = waitSeatHeld = false;
            return false;
        }
        // The seat finder is created on first use and kept, so its current choice and its
        // unreachable marks last across ticks.
        if (seatFinder == null)
        {
            seatFinder = new CompanionSeats(body);
        }
        double now = Time.timeAsDouble;
        // Distance is NaN when there is no living commander; PoliteRules decides what a NaN
        // distance counts as.
        float commanderDistance = commander != null && !commander.IsDead() ? Vector3.Distance(base.transform.position, commander.transform.position) : float.NaN;
        // Two different tests are used: while seated, PoliteRules.Stand decides whether the
        // commander is close enough to get up for; while not seated, the commander counts as near
        // unless PoliteRules.Away says otherwise.
        bool commanderNear = sit.WaitSeated ? PoliteRules.Stand(true, commanderDistance, false, false) : !PoliteRules.Away(commanderDistance);
        bool speaking = Plugin.IsConversationOpenFor(body);
        SurvivalEnvironmentState environment = body.Survival.Environment;
        // Wet weather counts as rain only when the companion is not under a roof.
        bool raining = EnvMan.instance != null && CompanionWeather.Wet(EnvMan.IsWet()) && !environment.UnderRoof;
        // Free needs all of these: no seen or held enemy or defense threat, no unsafe-environment,
        // recovery, shelter or unloading need, no inventory lock, no recovery in progress, no task
        // suspension, more than 10 s since the last attack, no pending control hold on the ZDO, no
        // swimming, attack or dodge, and no other seat or bed holding the body.
        bool free = observedEnemies == 0 && enemy == null && defenseThreat == null
            && !needs.UnsafeEnvironment && !needs.RequiresRecovery && !needs.RequiresShelter && !needs.RequiresUnloading
            && !body.InventoryMutationLocked && !body.Survival.RecoveryInProgress && !tasksSuspended
            && Time.time - recentAttackTime > 10f
            && !m_nview.GetZDO().GetBool("lc_pending_control_hold", false)
            && !body.IsSwimming() && !body.InAttack() && !body.InDodge()
            && body.Seat?.HoldsBody != true && body.BedSleep?.HoldsBody != true;
        bool seated = sit.WaitSeated;
        // The search starts 4 s before the idle limit and continues while walking or seated; with
        // WaitSeconds 30 it begins at 26 s of idling.
        bool looking = waitSeat.IdleFor(now) >= SitSettings.WaitSeconds - 4f || waitSeatWalking || seated;
        // The post is the "lc_anchor" vector on the ZDO, with the current position as the
        // fallback.
        Vector3 post = m_nview.GetZDO().GetVec3("lc_anchor", base.transform.position);
        CompanionSeats.SeatChoice seat = default;
        bool seatKnown = false;
        // The finder is asked only when all gates pass; otherwise seatKnown stays false, which
        // keeps the walk branch from running.
        if (free && looking && !commanderNear && !speaking)
        {
            seatKnown = seatFinder.TryChoose(post, out seat);
        }
        WaitInput input = new WaitInput
        {
            Now = now,
            StayMode = body.Mode == CompanionMode.Stay,
            Free = free,
            CommanderNear = commanderNear,
            Speaking = speaking,
            SeatKnown = seatKnown,
            Seated = seated,
            Raining = raining,
            Night = EnvMan.instance != null && EnvMan.IsNight(),
            IdleSeconds = SitSettings.WaitSeconds
        };
        // Only SeekSeat with a known seat and Seated get their own branches; every other decision
        // falls to the standing-up code at the end.
        WaitDecision decision = waitSeat.Update(in input);
        if (decision == WaitDecision.SeekSeat && seatKnown)
        {
            // The diagnostic line and the stall reset run only on the first tick of a walk.
            if (!waitSeatWalking)
            {
                CompanionDiagnostics.Record(body, "seat-wait", "walking to " + seat.Name + " " + seat.Kind + " attach=" + seat.Attach.ToString("F1") + " idle=" + waitSeat.IdleFor(now).ToString("0"));
                waitSeatStalled = false;
            }
            waitSeatWalking = true;
            waitSeatHeld = false;
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            float toSeat = Vector3.Distance(base.transform.position, seat.Approach);
            // Walking goes on beyond 0.6 m from the approach point, beyond 1.6 m once stalled, and
            // never after the sit has engaged; a stalled companion 1.2 m away stops here and tries
            // to sit.
            if (toSeat > 0.6f && (!waitSeatStalled || toSeat > 1.6f) && !sit.WaitEngaged)
            {
                body.Status = SeatLine("survival.seat.going", "Иду присесть на место рядом…", "Walking over to sit by the seat…");
                // A failed Go counts as giving up only after three path failures.
                if (!Go(dt, seat.Approach, 0.42f, false, null, false, GaitGoal.Task, false) && pathFailures >= 3)
                {
                    if (toSeat <= 1.6f)
                    {
                        // Close enough to sit from here once the path gives out.
                        waitSeatStalled = true;
                        // The path counters and motion flags are cleared so this failure does not
                        // carry into the next move.
                        pathFailures = 0;
                        retryDelay = 0f;
                        moving = recoveryActive = navigationFailureReported = false;
                        base.StopMoving();
                        return true;
                    }
                    // Farther than 1.6 m, the seat is marked unreachable, seat waiting is put on a
                    // 30 s cooldown, and the companion heads back to its post.
                    seatFinder.MarkUnreachable();
                    pathFailures = 0;
                    retryDelay = 0f;
                    moving = recoveryActive = navigationFailureReported = false;
                    waitSeat.Cooldown(now, 30.0);
                    waitSeatWalking = false;
                    WalkBackToPostAfterWait(post);
                    return false;
                }
                return true;
            }
            // This point is reached when the companion is within range, stalled within 1.6 m, or
            // the sit is engaged.
            base.StopMoving();
            moving = false;
            // -1 means not yet arrived; the arrival time is set once per arrival.
            if (waitSeatArrivedAt < 0f)
            {
                waitSeatArrivedAt = Time.time;
            }
            // Eight seconds at the seat with the sit phase still at its default value gives the
            // seat up with a 60 s cooldown.
            if (Time.time - waitSeatArrivedAt > 8f && sit.Phase == default)
            {
                CompanionDiagnostics.Record(body, "seat-wait", "arrived but never sat within 8 s; the seat is given up; blocker " + sit.LastBlocker + ", posture " + sit.Phase);
                seatFinder.MarkUnreachable();
                waitSeat.Cooldown(now, 60.0);
                waitSeatWalking = false;
                waitSeatArrivedAt = -1f;
                WalkBackToPostAfterWait(post);
                return false;
            }
            // The seat request is repeated every tick while the companion is at the seat.
            sit.RequestSeat(in seat, true);
            // The sit component's own status line wins when it is not empty; otherwise the
            // localized waiting line is shown.
            body.Status = sit.StatusLine.Length > 0 ? sit.StatusLine : SeatLine("survival.seat.waiting", "Присел рядом с местом, жду тебя…", "Sitting by the seat, waiting for you…");
            return true;
        }
        if (decision == WaitDecision.Seated)
        {
            // Held and not walking; the arrival timer is cleared because the companion is already
            // sitting.
            waitSeatHeld = true;
            waitSeatWalking = false;
            waitSeatArrivedAt = -1f;
            base.StopMoving();
            moving = false;
            // Sitting resumes on the finder's chosen seat when one is remembered; otherwise a
            // plain wait is requested with a zero vector.
            if (seatFinder.Current.HasValue)
            {
                CompanionSeats.SeatChoice current = seatFinder.Current.Value;
                sit.RequestSeat(in current, true);
            }
            else
            {
                sit.RequestWait(true, Vector3.zero);
            }
            body.Status = sit.StatusLine.Length > 0 ? sit.StatusLine : SeatLine("survival.seat.waiting", "Присел рядом с местом, жду тебя…", "Sitting by the seat, waiting for you…");
            return true;
        }
        // Leaving a seat walk or a held seat forgets the choice and starts the walk back to the
        // post.
        bool wasAtSeat = waitSeatHeld || waitSeatWalking;
        waitSeatWalking = waitSeatHeld = false;
        waitSeatArrivedAt = -1f;
        if (wasAtSeat)
        {
            seatFinder.Forget();
            WalkBackToPostAfterWait(post);
        }
        // While a wait-purpose sit still holds the body, the tick is kept and the companion is
        // shown standing up, so no other behaviour moves it mid-rise.
        if (sit.HoldsBody && sit.Purpose == SitPurpose.Wait)
        {
            base.StopMoving();
            body.Status = SeatLine("survival.sit.rising", "Встаю…", "Standing up…");
            return true;
        }
        return false;
    }

    // A staying companion that left its post for a seat walks back to it.
    private void WalkBackToPostAfterWait(Vector3 post)
    {
        // Nothing happens outside stay mode, for a non-finite post, or within 2 m of the post.
        if (body.Mode != CompanionMode.Stay || !BuildingPlan.FinitePosition(post.x, post.y, post.z) || Vector3.Distance(base.transform.position, post) <= 2f)
        {
            return;
        }
        // The walk home is handed to the role walk goal with a 90 s deadline rather than driven
        // here.
        body.RoleWalkGoal = post;
        body.RoleWalkUntil = Time.time + 90f;
    }

    private void WalkBackToStayPost()
    {
        // Uses the same stored anchor and fallback as TrySeatWait.
        WalkBackToPostAfterWait(m_nview.GetZDO().GetVec3("lc_anchor", base.transform.position));
    }

    private static string SeatLine(string key, string ru, string en)
    {
        // The key is passed with its Russian and English fallback texts.
        return CompanionLocalization.Text(key, ru, en);
    }

    private bool TrySmelterErrand(float dt)
    {
        // Without a smelter component, the errand never takes the tick.
        CompanionSmelter smelter = GetComponent<CompanionSmelter>();
        if (smelter == null)
        {
            return false;
        }
        // Danger includes any attack within the last 6 s, a shorter window than the 10 s used by
        // seat waiting.
        bool danger = realThreats > 0 || defenseThreat != null || enemy != null || Time.time - recentAttackTime < 6f;
        if (!smelter.Drive(dt, danger, out bool walk, out Vector3 target, out float radius, out string status))
        {
            // Even when Drive declines the tick, a concluded errand still clears the navigation
            // state it left behind.
            if (smelter.ConsumeConcluded())
            {
                ClearSmelterNavigation();
            }
            return false;
        }
        body.Status = status;
        if (walk)
        {
            // The sixth argument to Go is set when the target is more than 3 m away; at 2 m it is
            // false.
            Go(dt, target, radius, true, null, Vector3.Distance(base.transform.position, target) > 3f, GaitGoal.Task, false);
        }
        else
        {
            base.StopMoving();
        }
        // The conclusion is checked after moving too, so an errand that ends this tick clears its
        // path state at once.
        if (smelter.ConsumeConcluded())
        {
            ClearSmelterNavigation();
        }
        return true;
    }

    private void ClearSmelterNavigation()
    {
        // These are the same path and motion resets that the seat wait uses after a give-up.
        pathFailures = 0;
        retryDelay = 0f;
        moving = recoveryActive = navigationFailureReported = false;
    }

    internal Altarex.Valheim.LivingCompanion.Core.SneakOrder CurrentSneakOrder => sneakOrder;

    internal Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult ApplySneak(Altarex.Valheim.LivingCompanion.Core.SneakOrder order)
    {
        // The plugin switch is blocking, not merely remembered: an order to
        // sneak while the option is off is refused.
        if (Altarex.Valheim.LivingCompanion.Core.SneakOrderRules.Told(order) && !Altarex.Valheim.LivingCompanion.MovementExtraSettings.Sneak)
        {
            // An order to stop sneaking is still accepted while the option is off; only an order
            // to sneak is refused.
            return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Rejected(CompanionLocalization.Text("sneak.disabled", "Скрытный шаг выключен в настройках движения, поэтому приказ не принят.", "Sneaking is switched off in the movement settings, so the order is not accepted."));
        }
        sneakOrder = order;
        SneakTold = Altarex.Valheim.LivingCompanion.Core.SneakOrderRules.Told(order);
        // The terrain timestamp is pushed far into the past, so any timer measured from it reads
        // as long expired.
        mvTerrainAt = -1000f;
        if (!Altarex.Valheim.LivingCompanion.Core.SneakOrderRules.Told(order))
        {
            // A non-sneak order releases the sneak at once instead of waiting for the next
            // movement pass.
            MvSneakRelease();
        }
        CompanionDiagnostics.Record(body, "sneak", "order " + order + "; crouching=" + body.IsCrouching());
        return Altarex.Valheim.LivingCompanion.Core.DialogueExecutionResult.Accepted(CompanionLocalization.Text(Altarex.Valheim.LivingCompanion.Core.SneakOrderRules.Key(order), Altarex.Valheim.LivingCompanion.Core.SneakOrderRules.Russian(order), Altarex.Valheim.LivingCompanion.Core.SneakOrderRules.English(order)));
    }

    internal string SneakStatusText()
    {
        // The level comes from the stored order, while the posture comes from the body's actual
        // crouch state, so the two can differ.
        string level = CompanionLocalization.Text(Altarex.Valheim.LivingCompanion.Core.SneakOrderRules.LevelKey(sneakOrder), Altarex.Valheim.LivingCompanion.Core.SneakOrderRules.LevelRussian(sneakOrder), Altarex.Valheim.LivingCompanion.Core.SneakOrderRules.LevelEnglish(sneakOrder));
        string posture = body.IsCrouching() ? CompanionLocalization.Text("sneak.now.crouched", "Сейчас иду пригнувшись.", "I am crouched right now.") : CompanionLocalization.Text("sneak.now.standing", "Сейчас иду в полный рост.", "I am standing upright right now.");
        // The {0} and {1} placeholders are filled with plain Replace calls.
        string text = CompanionLocalization.Text("sneak.status", "Шаг: {0}. {1}", "Gait: {0}. {1}").Replace("{0}", level).Replace("{1}", posture);
        if (!Altarex.Valheim.LivingCompanion.MovementExtraSettings.Sneak)
        {
            // The note is added whenever the option is off, whatever order is stored.
            text += " " + CompanionLocalization.Text("sneak.off_config", "Скрытный шаг выключен в настройках движения.", "Sneaking is switched off in the movement settings.");
        }
        return text;
    }

    // True when the creature's own tactics call for a wide berth. Latch-held:
    // a target already kept at range stays kept until the latch lapses.
    private bool TacticsKeepsDistance(Character enemy)
    {
        if (!CombatSettings.CreatureTactics || enemy == null)
        {
            return false;
        }
        if (CampaignOwnsFight(true))
        {
            // The campaign owns a real approach, not a berth: the two advisors
            // otherwise undo each other every frame.
            return false;
        }
        // A plan that punishes dodges wants closeness, so no berth is kept.
        if (TacticPlan(enemy)?.DodgePunish == true)
        {
            return false;
        }
        int id = enemy.GetInstanceID();
        // The latch holds only for the same instance id and only until tacticsKeepUntil; this
        // method reads it but never sets it.
        if (tacticsKeepId == id && Time.time < tacticsKeepUntil)
        {
            return true;
        }
        // Without a live latch, the tactics advisor's distance preference decides.
        return Altarex.Valheim.LivingCompanion.Core.CreatureTacticsDefenseAdvisor.PreferDistance(CreatureTacticsLive.AdviceFor(enemy, 0f, true), true);
    }

    // How far the companion can step along a heading: a ray against walls
    // and pieces, then the ground and water depth sampled step by step; ground
    // that is not safe to walk straight on reads as no clearance at all.
    private float MeasureClearance(Vector3 origin, Vector3 direction)
    {
        // The same four layers are used for the wall ray and for the ground probes.
        int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        Vector3 eye = origin + Vector3.up * 1f;
        // With no wall hit, the line stays at the full 6 m ray length.
        float line = 6f;
        if (Physics.Raycast(eye, direction, out RaycastHit wall, 6f, mask))
        {
            line = wall.distance;
        }
        // Ground is sampled every 0.75 m up to 4 m, capped by the buffer length; a wall at 2.5 m
        // gives 3 samples, since 2.5 / 0.75 = 3.33 is truncated.
        int steps = Math.Min(kiteGround.Length, (int)(Math.Min(line, 4f) / 0.75f));
        for (int i = 0; i < steps; i++)
        {
            Vector3 sample = origin + direction * (0.75f * (i + 1));
            // Samples are cleared to NaN first, so a probe that misses leaves NaN rather than a
            // stale value.
            kiteGround[i] = float.NaN;
            kiteDepth[i] = float.NaN;
            // The probe starts 1.5 m above the step and reaches 3.5 m down, so it finds ground up
            // to 2 m below the step point.
            if (Physics.Raycast(sample + Vector3.up * 1.5f, Vector3.down, out RaycastHit ground, 3.5f, mask))
            {
                kiteGround[i] = ground.point.y;
                // Depth is the liquid level above the ground hit, never below zero.
                kiteDepth[i] = Math.Max(0f, Floating.GetLiquidLevel(ground.point, 0f, LiquidType.All) - ground.point.y);
            }
        }
        // Unsafe ground gives zero clearance; safe ground returns the wall distance, which can
        // reach 6 m even though only 4 m was sampled.
        if (steps > 0 && !MovementPathRules.StraightOnSafe(origin.y, kiteGround, kiteDepth, steps))
        {
            return 0f;
        }
        return line;
    }

    private bool StanceKeepDistance(float dt, Character enemy, float distance, bool rangedWeapon)
    {
        // Kiting is off unless the stance is Ranged, or kiting is enabled with no campaign or
        // dodge-punish plan, or the creature's tactics keep distance; when off, the kite state is
        // reset.
        if (body.Stance != CombatStance.Ranged && (!CombatSettings.RangedKiting || CampaignOwnsFight(true) || TacticPlan(enemy)?.DodgePunish == true) && !TacticsKeepsDistance(enemy))
        {
            kite.Reset();
            return false;
        }
        float now = Time.time;
        // Reach is the larger of the creature's melee reach and a humanoid's current weapon attack
        // range, with 0 when there is no weapon.
        float reach = Math.Max(CreatureTacticsLive.MeleeReach(enemy), ((enemy as Humanoid)?.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackRange).GetValueOrDefault());
        bool useful = Altarex.Valheim.LivingCompanion.Core.RangedKiteRules.Useful(reach, enemy.m_runSpeed, body.m_runSpeed, UsesRangedAttack(enemy), enemy.m_flying);
        // The stamina fraction runs from 0 to 1 and is 0 when maximum stamina is zero.
        float stamina = body.GetMaxStamina() > 0f ? body.Stamina / body.GetMaxStamina() : 0f;
        bool attackInFlight = body.InAttack() || body.CombatDrawing;
        Altarex.Valheim.LivingCompanion.Core.ShooterState shooter = body.ReadKiteShooter();
        // Each later step may overrule the one before: the base decision, then the shooter
        // refinement, then the keep-range adjustment.
        Altarex.Valheim.LivingCompanion.Core.KiteDecision decision = Altarex.Valheim.LivingCompanion.Core.RangedKiteRules.Decide(true, useful, rangedWeapon && Altarex.Valheim.LivingCompanion.Core.KiteShooterRules.MayKite(shooter), shooter == Altarex.Valheim.LivingCompanion.Core.ShooterState.Ready, attackInFlight, distance, reach, stamina, kite.CooldownLeft(now), kite.StepLeft(now));
        decision = Altarex.Valheim.LivingCompanion.Core.KiteShooterRules.Refine(decision, shooter, distance, reach);
        decision = KeepRangeKite(decision, enemy, shooter, attackInFlight, distance, stamina, now);
        // A step back while a keep-range run is already underway is a flight
        // from a heavy hitter's reach and is walked at a run.
        bool fearStep = decision == Altarex.Valheim.LivingCompanion.Core.KiteDecision.StepBack && keepRunSince >= 0f;
        // The reason kiting is off is noted at most once every 5 s.
        if (!Altarex.Valheim.LivingCompanion.Core.KiteShooterRules.MayKite(shooter) && now - kiteShooterNoteAt > 5f)
        {
            kiteShooterNoteAt = now;
            body.NoteShot("kiting off: " + Altarex.Valheim.LivingCompanion.Core.KiteShooterRules.Describe(shooter));
        }
        // When kite refuses the decision, this tick is left to normal combat.
        if (!kite.Advance(decision, now))
        {
            return false;
        }
        // A heading is chosen only when the kite state asks for one, and is reused between
        // choices.
        if (kite.NeedsHeading(now))
        {
            Vector3 away = base.transform.position - enemy.transform.position;
            away.y = 0f;
            // When standing on the enemy's position, the step goes backwards from the companion's
            // facing.
            if (away.sqrMagnitude < 0.01f)
            {
                away = -base.transform.forward;
            }
            away.Normalize();
            Player player = Player.GetAllPlayers().FirstOrDefault((Player p) => p.GetPlayerID() == body.Commander);
            // A zero vector makes every commander dot product 0, so the commander plays no part in
            // the choice.
            Vector3 toPlayer = player != null && KiteMayLeadTowardCommander(player, enemy) ? player.transform.position - base.transform.position : Vector3.zero;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.01f)
            {
                toPlayer.Normalize();
            }
            // Eight headings are derived from the away direction; each gets a clearance and a dot
            // product with the commander direction.
            for (int h = 0; h < 8; h++)
            {
                Altarex.Valheim.LivingCompanion.Core.RangedKiteRules.HeadingVector(h, away.x, away.z, out float x, out float z);
                kiteHeadings[h] = new Vector3(x, 0f, z);
                kiteClearance[h] = MeasureClearance(base.transform.position, kiteHeadings[h]);
                kiteCommander[h] = Vector3.Dot(kiteHeadings[h], toPlayer);
            }
            int pick = Altarex.Valheim.LivingCompanion.Core.RangedKiteRules.ChooseHeading(kiteClearance, kiteCommander);
            // If kite refuses the pick, the companion shoots from where it stands.
            if (!kite.AcceptHeading(pick, now))
            {
                kiteDirection = Vector3.zero;
                body.NoteShot("kiting: every heading is blocked, shooting from here");
                return false;
            }
            kiteDirection = kiteHeadings[pick];
            // The chosen clearance is kept because KiteRollHeading passes it to the roll rules.
            kiteWalkedClearance = kiteClearance[pick];
            this.Journal("kite", "step back heading=" + pick + "; clearance=" + F1(kiteClearance[pick]) + "; dist=" + F1(distance) + "; reach=" + F1(reach));
        }
        // Every tick rechecks 2 m along the step from 1 m up; a hit drops the heading so a new one
        // is chosen.
        if (Physics.Raycast(base.transform.position + Vector3.up, kiteDirection, 2f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece")))
        {
            kite.InvalidateHeading();
            kiteDirection = Vector3.zero;
            body.NoteShot("kiting: the step line is blocked, shooting from here");
            return false;
        }
        // Any draw is stopped before stepping back.
        body.StopCombatDraw();
        body.NoteShot(fearStep ? "keep range: running out of a heavy hitter's reach" : "ranged stance: stepping back to keep distance");
        body.Status = fearStep ? PluginText.T("ai.keeping_my_distance_this_enemy_s_blow_is_too") : PluginText.T("ai.ranged_fight_backing_off_to_keep_my_distance");
        // The time and enemy id tie a later roll to this exact step.
        kiteWalkedAt = now;
        kiteWalkedEnemy = enemy.GetInstanceID();
        // The step aims 4 m along the heading, with Flee gait for a fear step and Combat gait
        // otherwise.
        Go(dt, base.transform.position + kiteDirection * 4f, 0.5f, false, null, fearStep, fearStep ? GaitGoal.Flee : GaitGoal.Combat, false);
        return true;
    }

    /// <summary>
    /// The native root distance is used, capped at 4.5 m, when it is above 0.5 m; 6 gives 4.5, and
    /// 0.3 falls back to 3.
    /// </summary>
    private static float RollTravelMeters() => CompanionEvasion.NativeMaximumRootDistance > 0.5f ? Mathf.Min(CompanionEvasion.NativeMaximumRootDistance, 4.5f) : 3f;

    private float SupplyFlee(float baseFraction, int opponents)
    {
        // With supply awareness on, the result is never below the base fraction.
        return CombatSettings.SupplyAware ? Math.Max(baseFraction, CombatSupplyRules.FleeThreshold(baseFraction, opponents, false, false)) : baseFraction;
    }

    // The heading a physical roll should run, or false to roll off the
    // companion's own facing. Only a keep-range step back on this very enemy
    // lends its heading to the roll.
    private bool KiteRollHeading(Character target, float travel, out Vector3 heading)
    {
        heading = Vector3.zero;
        // No heading is lent without a live kite direction, a match with the enemy last stepped
        // from, and a keep-range plan.
        if (target == null || kiteDirection.sqrMagnitude < 0.01f || kiteWalkedEnemy != target.GetInstanceID() || TacticPlan(target)?.KeepRange != true)
        {
            return false;
        }
        Vector3 away = base.transform.position - target.transform.position;
        away.y = 0f;
        // The rules also get the time since the last step and the walked clearance, and may still
        // refuse the roll.
        if (!Altarex.Valheim.LivingCompanion.Core.KeepRangeKiteRules.RollHeading(kiteDirection.x, kiteDirection.z, away.x, away.z, kiteWalkedClearance, travel, Time.time - kiteWalkedAt, out float rollX, out float rollZ))
        {
            return false;
        }
        heading = new Vector3(rollX, 0f, rollZ);
        return true;
    }

    // What a foe is worth to hit first once there are two or more.
    private float RoleBonus(Character candidate, float distance, int opponents)
    {
        // The bonus is zero when priority is off or when only one foe is present.
        if (!CombatSettings.TargetPriority || opponents < 2)
        {
            return 0f;
        }
        bool ranged = OwnRanged();
        float pack = CombatSettings.CreatureTactics ? Altarex.Valheim.LivingCompanion.Core.PackPriorityRules.Bonus(PackSupport(candidate), opponents, ranged, distance) : 0f;
        float role = Altarex.Valheim.LivingCompanion.Core.RoleReachRules.Scale(ranged, distance);
        // A non-positive role scale leaves only the pack bonus; otherwise the larger of the pack
        // bonus and the scaled role bonus is used.
        return role <= 0f ? pack : Math.Max(pack, Altarex.Valheim.LivingCompanion.Core.TargetPriorityRules.Bonus(RoleOf(candidate), opponents, distance) * role);
    }

    // What a foe is, from its prefab name, with the playbook as the fallback;
    // the answer is remembered per creature in a small ring.
    private Altarex.Valheim.LivingCompanion.Core.ThreatRole RoleOf(Character candidate)
    {
        int id = candidate.GetInstanceID();
        for (int i = 0; i < roleIds.Length; i++)
        {
            // An id of 0 never matches, so such a creature is classified again each time.
            if (roleIds[i] == id && id != 0)
            {
                return roleOf[i];
            }
        }
        Altarex.Valheim.LivingCompanion.Core.ThreatRole role = Altarex.Valheim.LivingCompanion.Core.ThreatRoleRules.Classify(candidate.name, candidate.GetMaxHealth(), UsesRangedAttack(candidate), candidate.IsBoss());
        if (role == Altarex.Valheim.LivingCompanion.Core.ThreatRole.Normal)
        {
            // The playbook is consulted only when the name rules give Normal.
            role = PlaybookRole(candidate);
        }
        // The oldest slot is overwritten; the next index wraps to 0 after the last slot.
        roleIds[roleNext] = id;
        roleOf[roleNext] = role;
        roleNext = (roleNext + 1) % roleIds.Length;
        return role;
    }

    // A foe the companion can see and deliberately not fight.
    private bool DeclineFight(Character candidate, float distance, int opponents)
    {
        if (!CombatSettings.FightOrAvoid)
        {
            return false;
        }
        if (PlainsFieldRules.DeclineUnprovoked(Utils.GetPrefabName(candidate.gameObject)))
        {
            // a lox is left alone unless the companion is ordered to fight it
            if (Time.time - lastAvoidJournal > 5f)
            {
                // Journal and explanation are limited to one every 5 s, shared across all decline
                // reasons, but the decline itself holds every time.
                lastAvoidJournal = Time.time;
                this.Journal("avoid", "declined to start a fight with " + candidate.m_name + ": a lox is left alone unless ordered");
                NoteWhy(CombatWhyKind.Decline, candidate, PluginText.T("ai.i_do_not_touch_a_lox_without_an_order_it_is"));
            }
            return true;
        }
        ItemDrop.ItemData weapon = body.GetCurrentWeapon();
        // Without weapon data, the strength comparison cannot run and no decline is made.
        if (weapon?.m_shared is null)
        {
            return false;
        }
        // A keep-range plan takes the fight, so neither the playbook nor the strength test is
        // reached.
        if (KeepRangeWins(candidate))
        {
            return false;
        }
        // A foe that can only be met at range is not walked into with no bow
        // or crossbow ready.
        if (PlaybookDeclinesMelee(candidate))
        {
            if (Time.time - lastAvoidJournal > 5f)
            {
                lastAvoidJournal = Time.time;
                this.Journal("avoid", "declined to start a fight with " + candidate.m_name + ": the playbook says only a ranged weapon works on it, and none is ready");
                NoteWhy(CombatWhyKind.Decline, candidate, PluginText.T("ai.i_cannot_take_it_in_melee_a_bow_or_a_crossbow"));
            }
            return true;
        }
        // The estimate feeds both the likely enemy hit and the Known flag, which needs confidence
        // above 0.5 unless the foe is a boss.
        ThreatEstimate estimate = EstimateThreat(candidate);
        float ownSkill = body.GetSkillFactor(weapon.m_shared.m_skillType);
        float ownDamage = CompanionGear.CombatDamage(weapon.GetDamage()) * GearAdvisor.SkillDamage(ownSkill);
        DangerFacts facts = new()
        {
            OwnHealth = body.GetHealth(),
            OwnMaxHealth = body.GetMaxHealth(),
            OwnDamagePerHit = ownDamage,
            // A swing timer that never armed is read as a steady 1.2 s.
            OwnHitInterval = Math.Max(0.6f, ownSwing.Seconds > 0f ? ownSwing.Seconds : 1.2f),
            EnemyHealth = candidate.GetHealth(),
            EnemyHitLikely = estimate.Likely,
            // An interval that could not be read is taken as 2 s.
            EnemyHitInterval = Math.Max(0.6f, AttackInterval(candidate) > 0f ? AttackInterval(candidate) : 2f),
            EnemySpeed = candidate.m_runSpeed,
            OwnSpeed = body.m_runSpeed,
            // The outnumbered test counts the rivals that will realistically
            // fight back inside the judgement window, not every visible one.
            Opponents = FightAvoidRules.CountedOpponents(opponents, harmfulInView),
            Boss = candidate.IsBoss(),
            Provoked = false,
            Known = estimate.Confidence > 0.5f || candidate.IsBoss(),
            HasRanged = UsesRangedAttack(candidate)
        };
        // Every verdict other than Fight counts as a decline.
        if (FightAvoidRules.Decide(facts) != FightVerdict.Fight)
        {
            if (Time.time - lastAvoidJournal > 5f)
            {
                lastAvoidJournal = Time.time;
                this.Journal("avoid", "declined to start a fight with " + candidate.m_name
                    + "; ratio=" + F2(FightAvoidRules.Ratio(facts)) + "; boss=" + facts.Boss);
                NoteWhy(CombatWhyKind.Decline, candidate, facts.Boss
                    ? PluginText.T("ai.this_is_a_boss_i_start_such_a_fight_only_on_your")
                    : PluginText.T("ai.it_is_noticeably_stronger_than_me_i_would_fall"));
            }
            return true;
        }
        return false;
    }
}
