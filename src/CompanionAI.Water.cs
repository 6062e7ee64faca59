using System;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI
    {
        #region Entering and leaving the water

        private bool MvSwimFollowStart(float dt, Player commander, float now)
        {
            Vector3 pos = transform.position;
            Vector3 to = commander.transform.position;
            float offered = Flat(to - pos).magnitude;
            // Within 4.5 m there is nothing worth starting a swim for, unless a swim-follow is
            // already running.
            if (!swActive && offered < 4.5f)
            {
                return false;
            }

            // Read before the probe so the log line and NoEntryHold see the same hold.
            // swNoEntryUntil is set by MvSwimLanded after a turn-back.
            bool held = now < swNoEntryUntil;
            // While airborne (a jump or fall), nothing is decided and swActive is left as it was.
            if (!body.IsOnGround() && !body.InWater())
            {
                return false;
            }

            // The heavy route and water checks run at most once a second. Between probes the
            // cached swVerdict and swEntry drive the movement below.
            if (now >= swProbeAt)
            {
                swProbeAt = now + 1f;
                bool analysed = MvAnalyze(to);
                bool routeWater = analysed && mvRoute.FirstEntry >= 0;
                bool ocean = MvSwimOcean(to);
                // Shore distance and depth are only measured when there is water to judge.
                // Otherwise they stay NaN.
                float shore = routeWater || ocean ? MvSwimShore(to) : float.NaN;
                float depth = routeWater || ocean ? MvSwimDepth(to) : float.NaN;
                // The route's own water is known where it was cast; the same water under the
                // commander's feet is a separate measurement.
                float goalDepth = float.IsNaN(depth) ? float.NaN : routeWater ? Mathf.Max(mvRoute.MaxDepth, depth) : depth;
                // No water on the route and no deep open sea means there is nothing to swim. An
                // active swim-follow is ended.
                if (!routeWater && (!ocean || !SwimRules.DeepSea(true, goalDepth, shore)))
                {
                    MvSwimSkipped(analysed, now, offered, to);
                    if (swActive)
                    {
                        MvSwimFollowEnd("no deep water between us any more");
                    }
                    return false;
                }

                bool serpent = MvSwimSerpentNear(pos, to);
                SwimFacts facts = new SwimFacts
                {
                    SwimMeters = SwimRules.FollowSwimMeters(offered, shore),
                    SwimSpeed = body.m_swimSpeed,
                    Stamina = body.Stamina,
                    MaxStamina = body.GetMaxStamina(),
                    SwimDrainPerSecond = MvSwimDrain(),
                    Encumbered = body.IsEncumbered(),
                    EncumberedDrainPerSecond = MvEncumberedDrain(),
                    CanSwim = body.m_canSwim,
                    Danger = MvSwimDanger,
                    SerpentNear = serpent,
                    OceanBiome = ocean,
                    FloorDepth = goalDepth,
                    ShoreMeters = shore
                };
                SwimDecision decision = SwimRules.Decide(facts);
                // After a turn back the crossing is refused for a while.
                decision.Verdict = SwimRules.NoEntryHold(decision.Verdict, held, swNoEntryReason);
                // Hysteresis: while waiting on the bank, start once the stamina is back up to the
                // level it was released at, not the moment it has it again.
                if (swWaiting && decision.Verdict == SwimVerdict.Swim && !MovementWaterRules.WaitComplete(body.Stamina, swRelease))
                {
                    decision.Verdict = SwimVerdict.WaitOnBank;
                }
                // The release level is latched only on entering the wait. Later probes cannot
                // raise or lower the target while the companion is already waiting.
                if (decision.Verdict == SwimVerdict.WaitOnBank && !swWaiting)
                {
                    swRelease = decision.ReleaseStamina;
                }
                swWaiting = decision.Verdict == SwimVerdict.WaitOnBank;

                // Logged only when the verdict changes, so a steady state is not written every
                // second.
                if (decision.Verdict != swVerdict)
                {
                    CompanionDiagnostics.Record(body, "swim-follow",
                        "verdict=" + decision.Verdict + "; to=" + F1(offered) + " m; shore=" + F1(shore) +
                        " m; swim=" + F1(facts.SwimMeters) + " m; need=" + F1(decision.RequiredStamina) +
                        "; stamina=" + F1(body.Stamina) + "; drain=" + F1(decision.DrainPerSecond) +
                        "; ocean=" + facts.OceanBiome + "; floor=" + F1(facts.FloorDepth) + "; serpent=" + serpent +
                        "; encumbered=" + facts.Encumbered + (routeWater ? "" : "; route=none") +
                        (held ? "; noEntry=" + F1(swNoEntryUntil - now) + " s after " + swNoEntryReason : ""));
                }
                swVerdict = decision.Verdict;
                swEntry = MvSwimBankWait(routeWater, pos);
            }

            if (swVerdict == SwimVerdict.Swim)
            {
                // Path failure and recovery state left from dry walking is cleared, so it does not
                // trigger recovery during the swim.
                if (!swActive)
                {
                    pathFailures = 0;
                    retryDelay = 0f;
                    moving = recoveryActive = navigationFailureReported = false;
                }
                swActive = true;
                m_pathAgentType = Pathfinding.AgentType.Humanoid;
                body.Status = MvSwimText("move.swim.follow", "Плыву за тобой", "Swimming after you") + " (" + F1(body.Stamina) + "/" + F1(body.GetMaxStamina()) + ")" + MvSwimHeavy();
                Go(dt, to, 2f, false);
                return true;
            }

            if (!SwimRules.WaitsOnBank(swVerdict))
            {
                if (swActive)
                {
                    MvSwimFollowEnd("verdict " + swVerdict);
                }
                return false;
            }
            // Waiting counts as active so the 4.5 m early exit no longer applies. The companion
            // keeps waiting on the bank even when the commander comes close, until a verdict ends
            // it.
            swActive = true;
            body.Status = MvSwimWaitText(swVerdict) + MvSwimHeavy();
            // In the water the companion closes to 1.2 m of the waiting spot. On land the
            // tolerance is 2.5 m.
            if (Flat(swEntry - pos).magnitude > (body.InWater() ? 1.2f : 2.5f))
            {
                // The walk to the waiting spot uses the no-swim agent, so it does not lead into
                // the water it is waiting to cross.
                m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
                Go(dt, swEntry, 1.2f, false);
            }
            else
            {
                StopMoving();
                Vector3 look = Flat(to - pos);
                if (look.sqrMagnitude > 0.01f)
                {
                    LookTowards(look);
                }
            }
            return true;
        }

        /// <summary>Where to stand and wait for the stamina: the shallowest point of the route's approach.</summary>
        private Vector3 MvSwimBankWait(bool routeWater, Vector3 pos)
        {
            // BankWaitIndex returns -1 when it finds no point; that case and a route without water
            // fall back below.
            int entry = routeWater ? SwimRules.BankWaitIndex(mvDepths, MvSampleCount, mvRoute.FirstEntry) : -1;
            if (entry >= 0)
            {
                return mvPoints[entry];
            }
            // No route to read: near a remembered dry spot, wait there; otherwise wait here.
            return swLastDryValid && Flat(swLastDry - pos).magnitude <= 30f ? swLastDry : pos;
        }

        /// <summary>
        /// Logged at most once per 10 s for the same kind. Kind 1 means the route could
        /// not be analysed, kind 2 that it showed no swim-deep water. A change of kind logs at
        /// once.
        /// </summary>
        private void MvSwimSkipped(bool analysed, float now, float to, Vector3 goal)
        {
            int kind = analysed ? 2 : 1;
            if (kind == swSkipKind && now - swSkipAt < 10f)
            {
                return;
            }
            swSkipKind = kind;
            swSkipAt = now;
            CompanionDiagnostics.Record(body, "swim-follow-skip",
                (analysed
                    ? "the route shows no swim-deep water (deepest " + F1(mvRoute.MaxDepth) + " m over " + MvSampleCount +
                      " samples of " + mvCorners.Count + " corners)"
                    : "no readable swim-capable route (corners=" + mvCorners.Count + ", samples=" + MvSampleCount + ")") +
                "; to=" + F1(to) + " m; commander depth=" + F1(MvSwimDepth(goal)) + " m");
        }

        private string MvSwimWaitText(SwimVerdict v)
        {
            // Serpent, DeepSea and WaitOnBank have their own text. Every other verdict reads as
            // the swim being too long.
            switch (v)
            {
                case SwimVerdict.Serpent:
                    return MvSwimText("move.swim.serpent", "Рядом морской змей: в воду не полезу", "A sea serpent is near: I stay out of the water");
                case SwimVerdict.DeepSea:
                    return MvSwimText("move.swim.deepsea", "В открытое море не поплыву: глубоко и далеко от берега. Жду на берегу",
                        "I will not swim into the open sea: deep and far from land. Waiting on the bank");
                case SwimVerdict.WaitOnBank:
                    return MvSwimText("move.swim.wait",
                               "Жду на берегу: на заплыв за тобой пока не хватает выносливости (плавание тратит силы и с WorkWithoutStamina)",
                               "Waiting on the bank: not enough stamina to swim after you yet (swimming costs stamina even with WorkWithoutStamina)") + " (" + F1(body.Stamina) + "/" + F1(swRelease) + ")";
            }
            return MvSwimText("move.swim.toofar", "Жду на берегу: заплыв слишком длинный для моей выносливости", "Waiting on the bank: the swim is too long for my stamina");
        }

        /// <summary>
        /// swSwimSince is left alone, so a swim already under way is still reported and reset by
        /// MvSwimLanded.
        /// </summary>
        private void MvSwimFollowEnd(string why)
        {
            CompanionDiagnostics.Record(body, "swim-follow-end", why + "; stamina=" + F1(body.Stamina));
            swActive = swWaiting = false;
            swVerdict = SwimVerdict.None;
#pragma warning disable CS0618
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
#pragma warning restore CS0618
        }

        /// <summary>
        /// Bookkeeping shared by both swim paths: remember the last place on dry ground, and
        /// report the whole swim once the companion is standing out of the water.
        /// </summary>
        private void MvSwimLanded(Vector3 pos, float now)
        {
            if (body.IsOnGround() && !body.InWater())
            {
                swLastDry = pos;
                swLastDryValid = true;
            }
            // swSwimSince is -1 while no swim is being timed. It is set by MvSwimAfter and
            // MvSwimPlannedExit.
            if (swSwimSince >= 0f)
            {
                CompanionDiagnostics.Record(body, "swim-out",
                    "seconds=" + F1(now - swSwimSince) + "; turnBack=" + swTurnBack + " (" + swBackReason + "); stamina=" + F1(body.Stamina));
                if (swTurnBack)
                {
                    // A time-based turn-back blocks re-entry for 30 s, any other reason for 20 s.
                    // Setting swProbeAt to now makes the next MvSwimFollowStart re-probe at once,
                    // so the hold takes effect without waiting out the one-second cadence.
                    swNoEntryUntil = now + (swBackReason == SwimRules.TurnBackReason.Time ? 30f : 20f);
                    swNoEntryReason = swBackReason;
                    swProbeAt = now;
                }
                // Opens the 20 s window in which MvSwimClimbOut may keep walking the companion out
                // of the water.
                swClimbUntil = now + 20f;
                swClimbSaid = false;
                swSwimSince = swStallAt = swNavUntil = -1f;
                swTurnBack = swTreading = false;
                swBackReason = SwimRules.TurnBackReason.None;
                swActive = swWaiting = false;
                swVerdict = SwimVerdict.None;
            }
        }

        /// <summary>
        /// Stepping out is not the same as having cleared the water. Once the commander is on dry
        /// ground and still clearly beside us, walk on until out of it.
        /// </summary>
        private bool MvSwimClimbOut(float dt, Player commander, float now)
        {
            Vector3 pos = transform.position;
            Vector3 to = commander.transform.position;
            float offered = Flat(to - pos).magnitude;
            bool drySide = commander.IsOnGround() && !commander.IsSwimming() && !commander.InWater();
            if (!SwimRules.ClimbOn(now < swClimbUntil, body.InWater(), body.IsSwimming(), body.IsOnGround(), drySide, offered))
            {
                return false;
            }
            // Logged once per climb window. MvSwimLanded resets the flag.
            if (!swClimbSaid)
            {
                swClimbSaid = true;
                CompanionDiagnostics.Record(body, "swim-climb",
                    "in the water after the swim, " + F1(offered) + " m from the commander on dry ground: walking on until out of the water; stamina=" + F1(body.Stamina));
            }
#pragma warning disable CS0618
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
#pragma warning restore CS0618
            body.Status = PluginText.T("ai.following_beside_and_behind_you_along_an");
            Go(dt, to, 1.5f, false);
            return true;
        }

        /// <summary>
        /// Swims toward the commander once they are in the water and there is no dry way.
        /// </summary>
        private bool MvSwimAfter(float dt, Player commander, float now)
        {
            Vector3 pos = transform.position;
            Vector3 to = commander.transform.position;
            bool starting = swSwimSince < 0f;
            if (starting)
            {
                swSwimSince = now;
                swStallAt = now;
                swStallPos = pos;
                swNearestValid = false;
                swNearestMeters = float.NaN;
                CompanionDiagnostics.Record(body, "swim-in",
                    "commanderSwimming=" + commander.IsSwimming() + "; stamina=" + F1(body.Stamina) + "; encumbered=" + body.IsEncumbered());
            }
#pragma warning disable CS0618
            m_pathAgentType = Pathfinding.AgentType.Humanoid;
#pragma warning restore CS0618

            // Refresh the known dry spot.
            if (starting || !mvBankValid || !swNearestValid || now - mvBankAt >= 1f)
            {
                mvBankAt = now;
                MvChooseBank(pos, to);
                // ChooseBank returns -1 when no bank qualifies.
                int k = MovementWaterRules.ChooseBank(mvBanks, mvBankCount, 0f);
                swNearestValid = k >= 0;
                if (swNearestValid)
                {
                    swNearest = mvBankPoints[k];
                    swNearestMeters = mvBanks[k].SwimDistance;
                }
                else if (swLastDryValid) // no route measured in time: the remembered dry spot still counts
                {
                    swNearest = swLastDry;
                    swNearestMeters = Flat(swLastDry - pos).magnitude;
                    swNearestValid = true;
                }
                // The remembered dry spot replaces the measured bank when its straight flat
                // distance is smaller than the bank's swim distance.
                if (swLastDryValid && swNearestValid)
                {
                    float d = Flat(swLastDry - pos).magnitude;
                    if (d < swNearestMeters)
                    {
                        swNearest = swLastDry;
                        swNearestMeters = d;
                    }
                }
            }

            // Serpent and open-sea checks refresh every 3 s; between refreshes the cached flags
            // hold. Open sea only counts while the commander is swimming.
            if (now - swSeaAt >= 3f)
            {
                swSeaAt = now;
                swSerpent = MvSwimSerpentNear(pos, to);
                swOpenSea = commander.IsSwimming() && SwimRules.DeepSea(MvSwimOcean(to), MvSwimDepth(to), MvSwimShore(to));
            }

            // Turn back to the shore when the swim rules call for it.
            if (!swTurnBack)
            {
                float offered = Flat(to - pos).magnitude;
                // With no bank known, NaN is passed as the bank distance.
                bool mustBack = SwimRules.MustTurnBack(swNearestValid ? swNearestMeters : float.NaN,
                    body.m_swimSpeed, body.Stamina, body.GetMaxStamina(), MvPlanDrain(), offered);
                SwimRules.TurnBackReason back = SwimRules.TurnBack(swSerpent, MvSwimDanger, swOpenSea, mustBack, now - swSwimSince);
                if (back != SwimRules.TurnBackReason.None)
                {
                    // Once latched, the turn-back is not re-evaluated. It stays until MvSwimLanded
                    // clears it on leaving the water.
                    swTurnBack = true;
                    swBackReason = back;
                    swBackStatus = MvSwimText("move.swim.back", "Поворачиваю к ближайшему берегу, на который могу выбраться", "Turning to the nearest bank I can climb out on") + ": " + MvSwimText("move.swim.back." + (int)back, SwimTexts.BackReasonRu(back), SwimTexts.BackReasonEn(back));
                    CompanionDiagnostics.Record(body, "swim-back", "reason=" + back +
                        "; bank=" + (swNearestValid ? F1(swNearestMeters) + " m" : "not measured") + "; commander=" + F1(offered) +
                        " m; stamina=" + F1(body.Stamina) + "; seconds=" + F1(now - swSwimSince));
                }
            }

            if (swTurnBack)
            {
                if (!swNearestValid)
                {
                    return false; // no bank known
                }
                body.Status = swBackStatus;
                return MvSwimSteer(dt, swNearest, 0.5f, now);
            }

            if (!commander.IsSwimming())
            {
                return false; // back on dry ground: the ordinary nav path takes over
            }

            // Tread within reach instead of swimming on top of the commander.
            float to2 = Flat(to - pos).magnitude;
            // SwimOn is given the current mode, so the switch between treading and swimming can
            // depend on which one is running.
            swTreading = !SwimRules.SwimOn(!swTreading, to2);
            if (swTreading)
            {
                StopMoving();
                // Treading restarts the stall clock, so standing still here is not later taken as
                // a stalled swim.
                swStallAt = now;
                swStallPos = pos;
                Vector3 look = Flat(to - pos);
                if (look.sqrMagnitude > 0.01f)
                {
                    LookTowards(look);
                }
                body.Status = MvSwimText("move.swim.tread", "Держусь на воде рядом с тобой", "Treading water next to you") + " (" + F1(body.Stamina) + "/" + F1(body.GetMaxStamina()) + ")";
                return true;
            }
            body.Status = MvSwimText("move.swim.follow", "Плыву за тобой", "Swimming after you") + " (" + F1(body.Stamina) + "/" + F1(body.GetMaxStamina()) + ")" + MvSwimHeavy();
            return MvSwimSteer(dt, to, 2f, now);
        }

        #endregion

        #region Swim-reachable water between dry stretches

        /// <summary>
        /// Steers straight through water toward a target; when the direct swim stalls, the
        /// navmesh path takes over for a few seconds.
        /// </summary>
        private bool MvSwimSteer(float dt, Vector3 target, float stop, float now)
        {
            Vector3 pos = transform.position;
            Vector3 flat = Flat(target - pos);
            if (flat.magnitude <= stop)
            {
                StopMoving();
                return true;
            }

            // A gap of more than 0.5 s since the last call means steering was interrupted. The
            // stall window restarts so the gap is not counted as no progress.
            bool stepped = now - swSteerAt > 0.5f;
            swSteerAt = now;

            if (now < swNavUntil)
            {
                Go(dt, target, stop, false);
                return true;
            }

            if (swStallAt < 0f || stepped)
            {
                swStallAt = now;
                swStallPos = pos;
            }
            // Progress is judged over 3 s windows. The window restarts whether or not a stall was
            // found.
            if (now - swStallAt >= 3f)
            {
                if (SwimRules.Stalled(Flat(pos - swStallPos).magnitude, now - swStallAt, true))
                {
                    swNavUntil = now + 3f;
                    CompanionDiagnostics.Record(body, "swim-stall", "direct swim stalled; navmesh path for 3 s");
                }
                swStallAt = now;
                swStallPos = pos;
            }

            LookTowards(flat);
            MoveTowards(flat.normalized, false);
            return true;
        }

        /// <summary>
        /// Work-order leg: the commander's site lies across deep water. Judge whether the
        /// companion can swim over, wait on dry ground until the stamina allows it, or give up
        /// the leg for a while. False to approve the usual steering.
        /// </summary>
        internal bool MvTaskSwim(float dt, ref Vector3 target, ref float stopDistance, bool taskMovement, bool combatWalk)
        {
            // Returns true to take over steering this frame. False lets the usual steering run,
            // possibly with target and stopDistance rewritten. Any exception is logged and treated
            // as false.
            if (body == null)
            {
                return false;
            }
            try
            {
                // A swimming companion keeps going instead of stopping in the water.
                if (body.IsSwimming() && !body.IsOnGround() && MovementExtraSettings.Water)
                {
#pragma warning disable CS0618
                    m_pathAgentType = Pathfinding.AgentType.Humanoid;
#pragma warning restore CS0618
                    if (taskSwimActive)
                    {
                        return MvTaskSwimInWater(ref target, ref stopDistance);
                    }
                    MvWetRedirect(ref target, ref stopDistance);
                    return false;
                }
                // Combat walks, hauling, non-order movement, disabled water settings and phases
                // that own the body end any running leg.
                if (!taskMovement || combatWalk || body.Mode == CompanionMode.Economy || !MovementExtraSettings.Water || MvPhaseForbidsSwim())
                {
                    if (taskSwimActive)
                    {
                        MvTaskSwimEnd("not an order walk");
                    }
                    return false;
                }
                return MvTaskSwimDrive(ref target, ref stopDistance);
            }
            catch (Exception ex)
            {
                MvFault("task-swim", ex);
                return false;
            }
        }

        /// <summary>
        /// The companion is in water with no swimming way to the target: aim at the nearest bank
        /// (or the remembered dry spot). Re-probed once a second or when the target moves.
        /// </summary>
        private void MvWetRedirect(ref Vector3 target, ref float stopDistance)
        {
            float now = Time.time;
            Vector3 pos = transform.position;
            // A new probe runs once a second, or at once when the target has moved more than 4 m
            // since the last probe. Clearing swWetBankValid first means a found swim path leaves
            // the target untouched.
            if (now >= swWetProbeAt || Flat(target - swWetFor).magnitude > 4f)
            {
                swWetProbeAt = now + 1f;
                swWetFor = target;
                swWetBankValid = false;
                if (Pathfinding.instance != null && Pathfinding.instance.HavePath(pos, target, Pathfinding.AgentType.Humanoid))
                {
                    return; // the target is reachable by swimming: steer normally
                }
                mvBankAt = now;
                MvChooseBank(pos, target);
                if (mvBankValid)
                {
                    swWetBank = mvBankPoint;
                    swWetBankValid = true;
                }
                else if (swLastDryValid)
                {
                    swWetBank = swLastDry;
                    swWetBankValid = true;
                }
                if (swWetBankValid)
                {
                    CompanionDiagnostics.Record(body, "swim-wet-redirect",
                        "no swim-capable way to the target: to the bank at " + F1(Flat(swWetBank - pos).magnitude) + " m");
                }
            }
            if (swWetBankValid)
            {
                target = swWetBank;
                // The stop distance is only ever lowered here, never raised.
                stopDistance = Mathf.Min(stopDistance, 0.8f);
            }
        }

        /// <summary>The passage is under way: steer out, or aim back to the shore it began from.</summary>
        private bool MvTaskSwimInWater(ref Vector3 target, ref float stopDistance)
        {
            float now = Time.time;
            Vector3 pos = transform.position;
            // The 90 s cap counts from taskSwimAt. taskSwimAt is pushed forward while waiting on the bank, so
            // only the approach and the swim are timed.
            if (!taskSwimBack && (MvSwimDanger || now - taskSwimAt > 90f))
            {
                taskSwimBack = true;
                // The bank nearer by flat distance is chosen; on a tie the entry side wins.
                taskSwimBackBank = Flat(taskSwimEntry - pos).sqrMagnitude <= Flat(taskSwimExit - pos).sqrMagnitude ? taskSwimEntry : taskSwimExit;
                CompanionDiagnostics.Record(body, "swim-task", "turn back to the nearer bank: " + (MvSwimDanger ? "danger" : "time cap") + "; stamina=" + F1(body.Stamina));
            }
            if (taskSwimBack)
            {
                target = taskSwimBackBank;
                stopDistance = Mathf.Min(stopDistance, 0.8f);
                body.Status = MvSwimText("move.swim.back", "Поворачиваю к ближайшему берегу, на который могу выбраться", "Turning to the nearest bank I can climb out on");
                return false;
            }
            // In the water a moving site only shifts the goal and the swim goes on. On land (the
            // check before MvTaskSwimActive in MvTaskSwimDrive) the same 4 m shift ends the leg.
            if (Flat(target - taskSwimGoal).magnitude > 4f)
            {
                taskSwimGoal = target; // the site moved: keep pushing for its far bank
            }
            body.Status = MvSwimText("move.swim.task", "Переплываю к месту поручения", "Swimming across to the order's site") + " (" + F1(body.Stamina) + "/" + F1(body.GetMaxStamina()) + ")" + MvSwimHeavy();
            return false;
        }

        private bool MvTaskSwimDrive(ref Vector3 target, ref float stopDistance)
        {
            float now = Time.time;
            Vector3 pos = transform.position;

            // Only reached out of the water after a turn-back. The same target is then declined
            // for 30 s.
            if (taskSwimActive && taskSwimBack)
            {
                // Back on dry ground after turning back: decline this leg for a while.
                MvTaskSwimEnd("back on a bank");
                taskSwimRefusedUntil = now + 30f;
                taskSwimRefusedGoal = target;
                return false;
            }
            // Only the owning instance judges. Ships, interiors (at either end, by height), danger
            // and a missing pathfinder end the leg.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || body.IsDead() || body.GetStandingOnShip() != null
                || PortalFollowRules.InInterior(pos.y) || PortalFollowRules.InInterior(target.y)
                || MvSwimDanger || Pathfinding.instance == null)
            {
                if (taskSwimActive)
                {
                    MvTaskSwimEnd("ship, interior or danger");
                }
                return false;
            }

            // Kept as two checks because MvTaskSwimEnd clears taskSwimActive: a target that moved more
            // than 4 m ends the old leg, and the same call goes on to judge a new leg for the new
            // target.
            if (taskSwimActive)
            {
                Vector3 shift = Flat(target - taskSwimGoal);
                if (shift.magnitude > 4f)
                {
                    MvTaskSwimEnd("the target moved");
                }
            }
            if (taskSwimActive)
            {
                return MvTaskSwimActive(now, pos, ref target, ref stopDistance);
            }

            // Judge a new leg: only out of the water, and where the usual nav path does not
            // already have a dry way (two seconds between asks).
            if (body.IsSwimming() || now < taskSwimProbeAt)
            {
                return false;
            }
            // The refusal applies only while the target stays within 4 m of the refused one. A
            // clearly different target is judged at once.
            if (now < taskSwimRefusedUntil)
            {
                Vector3 shift = Flat(target - taskSwimRefusedGoal);
                if (shift.magnitude < 4f)
                {
                    return false;
                }
            }
            taskSwimProbeAt = now + 2f;

            Vector3 flat = Flat(target - pos);
            if (flat.magnitude <= stopDistance + 1f || Pathfinding.instance.HavePath(pos, target, Pathfinding.AgentType.HumanoidNoSwim))
            {
                return false; // close enough, or a dry way exists: not our leg
            }
            // RunEndsRoute marks water that reaches the end of the route.
            if (!MvAnalyze(target) || mvRoute.FirstEntry < 0 || mvRoute.RunEndsRoute)
            {
                return false; // not water between dry stretches, or the target itself in the water
            }

            // The midpoint sample between entry and exit, both clamped to the last sample.
            // Example: entry 10 and exit 50 with 40 samples gives index (10 + 39) / 2 = 24.
            Vector3 mid = mvPoints[Mathf.Min(MvSampleCount - 1, (mvRoute.FirstEntry + Mathf.Min(MvSampleCount - 1, mvRoute.FirstExit)) / 2)];
            SwimFacts facts = new SwimFacts
            {
                SwimMeters = mvRoute.SwimMeters,
                SwimSpeed = body.m_swimSpeed,
                Stamina = body.Stamina,
                MaxStamina = body.GetMaxStamina(),
                SwimDrainPerSecond = MvSwimDrain(),
                Encumbered = body.IsEncumbered(),
                EncumberedDrainPerSecond = MvEncumberedDrain(),
                CanSwim = body.m_canSwim,
                Danger = MvSwimDanger,
                SerpentNear = MvSwimSerpentNear(pos, target),
                // The water under the crossing decides the ocean rule, not the calm lake the
                // companion is leaving.
                OceanBiome = MvSwimOcean(mid),
                FloorDepth = mvRoute.MaxDepth,
                ShoreMeters = mvRoute.FirstRunMeters * 0.5f
            };
            SwimDecision decision = SwimRules.Decide(facts);
            CompanionDiagnostics.Record(body, "swim-task",
                "verdict=" + decision.Verdict + "; swim=" + F1(facts.SwimMeters) + " m; need=" + F1(decision.RequiredStamina) +
                "; stamina=" + F1(body.Stamina) + "; drain=" + F1(decision.DrainPerSecond) +
                "; ocean=" + facts.OceanBiome + "; floor=" + F1(facts.FloorDepth) + "; serpent=" + facts.SerpentNear +
                "; mode=" + body.Mode);
            // Only Swim and WaitOnBank open a leg. Every other verdict is a refusal.
            if (decision.Verdict == SwimVerdict.Swim || decision.Verdict == SwimVerdict.WaitOnBank)
            {
                taskSwimActive = true;
                taskSwimBack = false;
                taskSwimVerdict = decision.Verdict;
                taskSwimGoal = target;
                taskSwimAt = now;
                taskSwimRelease = decision.ReleaseStamina;
                // Entry is the sample just before the first wet one, clamped at 0. Exit is the
                // first sample past the water, clamped to the last sample.
                taskSwimEntry = mvPoints[Mathf.Max(0, mvRoute.FirstEntry - 1)];
                taskSwimExit = mvPoints[Mathf.Min(MvSampleCount - 1, mvRoute.FirstExit)];
                return MvTaskSwimActive(now, pos, ref target, ref stopDistance);
            }
            // Refused: back off 20 s.
            taskSwimRefusedUntil = now + 20f;
            taskSwimRefusedGoal = target;
            if (SwimRules.WaitsOnBank(decision.Verdict))
            {
                body.Status = MvSwimWaitText(decision.Verdict);
            }
            return false;
        }

        private bool MvTaskSwimActive(float now, Vector3 pos, ref Vector3 target, ref float stopDistance)
        {
            // The cap ends the leg and declines the same target for 30 s.
            if (now - taskSwimAt > 90f)
            {
                MvTaskSwimEnd("time cap");
                taskSwimRefusedUntil = now + 30f;
                taskSwimRefusedGoal = target;
                return false;
            }
#pragma warning disable CS0618
            m_pathAgentType = Pathfinding.AgentType.Humanoid;
#pragma warning restore CS0618
            if (taskSwimVerdict == SwimVerdict.WaitOnBank)
            {
                if (MovementWaterRules.WaitComplete(body.Stamina, taskSwimRelease))
                {
                    taskSwimVerdict = SwimVerdict.Swim;
                    CompanionDiagnostics.Record(body, "swim-task", "wait done; stamina=" + F1(body.Stamina));
                }
                else
                {
                    taskSwimAt = now; // waiting is not a stuck state: keep the 90 s cap off the clock
                    body.Status = MvSwimText("move.swim.wait", "Жду на берегу: на заплыв за тобой пока не хватает выносливости (плавание тратит силы и с WorkWithoutStamina)", "Waiting on the bank: not enough stamina to swim after you yet (swimming costs stamina even with WorkWithoutStamina)") +
                        " (" + F1(body.Stamina) + "/" + F1(taskSwimRelease) + ")" + MvSwimHeavy();
                    // The companion walks to the entry point until within 2.5 m of
                    // it. After that it returns true and holds position.
                    if (Flat(taskSwimEntry - pos).magnitude > 2.5f)
                    {
                        target = taskSwimEntry;
                        stopDistance = 1.2f;
                        return false;
                    }
                    return true; // parked at the water's edge until there is enough to swim
                }
            }
            if (body.IsSwimming() || body.InWater())
            {
                body.Status = MvSwimText("move.swim.task", "Переплываю к месту поручения", "Swimming across to the order's site") + " (" + F1(body.Stamina) + "/" + F1(body.GetMaxStamina()) + ")" + MvSwimHeavy();
            }
            else if (now - taskSwimAt > 4f && now >= taskSwimProbeAt)
            {
                taskSwimProbeAt = now + 1f;
                if (Pathfinding.instance.HavePath(pos, target, Pathfinding.AgentType.HumanoidNoSwim))
                {
                    MvTaskSwimEnd("across: a dry way again");
                    return false;
                }
            }
            return false; // the ordinary steering drives the swim now
        }

        private void MvTaskSwimEnd(string why)
        {
            CompanionDiagnostics.Record(body, "swim-task-end", why + "; stamina=" + F1(body.Stamina));
            taskSwimActive = taskSwimBack = false;
            taskSwimVerdict = SwimVerdict.None;
            // The no-swim agent is restored only out of the water, so a leg ending mid-swim still
            // leaves the companion able to swim ashore.
            if (!body.IsSwimming() && !body.InWater())
            {
#pragma warning disable CS0618
                m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
#pragma warning restore CS0618
            }
        }

        /// <summary>True while an order swim is under way and the only need is ordinary shelter.</summary>
        internal bool MvOrderSwimSkipsShelter(SurvivalNeeds needs)
        {
            // The order swim skips shelter only when shelter is the sole need: no recovery, no
            // unsafe surroundings, no explicit recovery.
            return taskSwimActive && needs.PrimaryNeed == SurvivalNeed.SeekShelter && !needs.RequiresRecovery &&
                   !needs.UnsafeEnvironment && body != null && body.Survival != null && !body.Survival.RecoveryExplicit;
        }

        /// <summary>
        /// Another phase owns the ground under the companion's feet: patrol legs, trade trips and
        /// hunts start their own journeys whose steering would race a swim.
        /// </summary>
        private bool MvPhaseOwnsBody()
        {
            return campaignWasDriving || tradeTripDriving || HuntBossStatus.AnyActive(body) || HuntPermits.AnyActive(body);
        }

        /// <summary>
        /// Lets a swim go ahead for a few seconds even though a phase is moving the body.
        /// </summary>
        internal void MvPhaseSwimLease(float seconds)
        {
            // The lease length is clamped between 0.1 s and 10 s.
            swPhaseSwimUntil = Time.time + Mathf.Clamp(seconds, 0.1f, 10f);
        }

        /// <summary>Another plot owns the body for its moment: no ordinary direct swim on its account.</summary>
        private bool MvPhaseForbidsSwim()
        {
            // A running lease overrides both the phase and the area walk.
            return (MvPhaseOwnsBody() || Time.time < areaWalkUntil) && !(Time.time < swPhaseSwimUntil);
        }

        /// <summary>
        /// Swims straight to the planned exit across the water. On the way the direct-swim rules
        /// turn back on danger, stamina and a dry way back ashore.
        /// </summary>
        private bool MvSwimPlannedExit(float dt, Player commander, float now)
        {
            Vector3 pos = transform.position;
            if (swSwimSince < 0f)
            {
                swSwimSince = now;
                swStallAt = now;
                swStallPos = pos;
            }
#pragma warning disable CS0618
            m_pathAgentType = Pathfinding.AgentType.Humanoid;
#pragma warning restore CS0618

            // Refresh the dry way back ashore once a second, same cadence as MvSwimAfter.
            if (!mvBankValid || now - mvBankAt >= 1f)
            {
                mvBankAt = now;
                MvChooseBank(pos, mvExit);
                int k = MovementWaterRules.ChooseBank(mvBanks, mvBankCount, 0f);
                swNearestValid = k >= 0;
                if (swNearestValid)
                {
                    swNearest = mvBankPoints[k];
                    swNearestMeters = mvBanks[k].SwimDistance;
                }
                else if (swLastDryValid) // no route measured in time: the remembered dry spot still counts
                {
                    swNearest = swLastDry;
                    swNearestMeters = Flat(swLastDry - pos).magnitude;
                    swNearestValid = true;
                }
                if (swLastDryValid && swNearestValid)
                {
                    float d = Flat(swLastDry - pos).magnitude;
                    if (d < swNearestMeters)
                    {
                        swNearest = swLastDry;
                        swNearestMeters = d;
                    }
                }
                swSerpent = MvSwimSerpentNear(pos, mvExit);
            }

            // Turn back to the nearest measured dry way if the open-water rules demand it.
            float offered = Flat(mvExit - pos).magnitude;
            // The distance to judge against is the nearer of the measured bank and the planned
            // exit.
            float candidate = swNearestValid ? Mathf.Min(swNearestMeters, offered) : offered;
            bool mustBack = SwimRules.MustTurnBack(candidate, body.m_swimSpeed, body.Stamina,
                body.GetMaxStamina(), MvPlanDrain(), float.NaN);
            // A stamina turn-back counts only when a bank is nearer than the exit. If the exit is
            // itself the nearest dry way, swimming on toward it is the way back. Open sea is never
            // a reason on a planned crossing.
            SwimRules.TurnBackReason back = SwimRules.TurnBack(swSerpent, MvSwimDanger, false, mustBack && offered > candidate, now - swSwimSince);
            if (back != SwimRules.TurnBackReason.None)
            {
                swTurnBack = true;
                swBackReason = back;
                swBackStatus = MvSwimText("move.swim.back", "Поворачиваю к ближайшему берегу, на который могу выбраться", "Turning to the nearest bank I can climb out on") + ": " + MvSwimText("move.swim.back." + (int)back, SwimTexts.BackReasonRu(back), SwimTexts.BackReasonEn(back));
                CompanionDiagnostics.Record(body, "swim-back",
                    "crossing given up: reason=" + back + "; exit=" + F1(offered) + " m; bank=" + F1(candidate) + " m; stamina=" + F1(body.Stamina));
                MvPlanEnd("turn back: " + back);
                // MvPlanEnd has already dropped the plan, and swTurnBack is set. MvSwimAfter
                // therefore skips its own turn-back check and steers to swNearest in this same
                // frame. swSwimSince is already set, so it is not treated as a fresh start.
                return MvSwimAfter(dt, commander, now);
            }

            body.Status = MvText("move.water.swim", "Переплываю к тебе: выносливости хватает", "Swimming across to you: the stamina is enough");
            return MvSwimSteer(dt, mvExit, 0.3f, now);
        }

        #endregion
    }
}
