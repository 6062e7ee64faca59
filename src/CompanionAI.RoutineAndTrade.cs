/*
 * Reports the companion's daily-routine intent as text and moves it along crafted-trade journeys.
 * RoutineSummary builds a one-line or full summary from the cached routine decision and the
 * companion's networked record. TradeStep and TradeTripStep each ask a trade component on the same
 * object to Drive for this frame. When that component accepts, the step takes over status, resting
 * and movement, and returns true so the caller skips its own movement.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionAI : BaseAI
    {
        /// <summary>Status view: what the companion intends today. Compact is the header/card line
        /// (just the intent); full is the GUI panel's multi-line block.</summary>
        internal string RoutineSummary(bool full)
        {
            if (m_nview == null || !m_nview.IsValid() || body == null) return "";
            RoutinePermissions rights = body.RoutineRights;
            // A decision is fresh only if it was evaluated in the last 3 seconds: one made at 10.0
            // is fresh at 12.5 and stale at 13.1.
            bool fresh = routineHaveDecision && Time.time - routineEvaluatedAt < 3f;
            if (!full)
            {
                // The compact line stays empty when the decision is stale, or when the companion
                // has no routine rights and nothing planned.
                if (!fresh || (rights == RoutinePermissions.None && routineDecision.Action == RoutineAction.None))
                    return "";
                return DailyRoutineTexts.Line(in routineDecision, routineRestSpot, routineCycles, RoutineText);
            }
            ZDO zdo = m_nview.GetZDO();
            // The NaN default makes a missing home fail FinitePosition, so HasHome needs both the
            // flag and a finite stored position.
            Vector3 home = zdo.GetVec3("lc_home", new Vector3(float.NaN, float.NaN, float.NaN));
            RoutineSummaryFacts facts = new RoutineSummaryFacts
            {
                Permissions = rights,
                HasHome = zdo.GetBool("lc_has_home", false)
                    && BuildingPlan.FinitePosition(home.x, home.y, home.z),
                WorkCyclesToday = body.RoutineWorkCyclesToday(RoutineDayIndex()),
                Decision = routineDecision,
                DecisionFresh = fresh,
                RestSpotFound = routineRestSpot
            };
            facts.HasSavedWorkFilter = body.TryReadRoutineWorkFilter(out TargetGatherFilter filter) && filter != null;
            return DailyRoutineTexts.Summary(in facts, RoutineText);
        }

        // Crafted-trade journey: the autonomous travel leg of a trade craft. CompanionTrade drives
        // the trip through Go. Returns true when the trip owned this frame's movement.
        private bool TradeStep(float dt)
        {
            CompanionTrade trip = GetComponent<CompanionTrade>();
            if (trip == null) return false;
            // When Drive declines there is no trip this frame, and the caller keeps control of
            // movement.
            if (!trip.Drive(dt, out Vector3 destination, out bool run, out string status)) return false;
            body.Status = status;
            // Combat and resting are cancelled so they cannot compete with the trip.
            body.StopCombat();
            body.Survival.SetResting(false);
            // While running, the companion heads to the destination with a fixed arrival radius of
            // 2. Otherwise it stands still, but the trip still owns the frame.
            if (run)
                Go(dt, destination, 2f, true, null, false, GaitGoal.Task, false);
            else
                StopMoving();
            return true;
        }

        private bool TradeTripStep(float dt)
        {
            CompanionTradeTrip trip = GetComponent<CompanionTradeTrip>();
            if (trip == null || !trip.Drive(dt, out Vector3 destination, out float arrival, out bool move, out bool run, out string status))
            {
                // NaN in x marks that there is no last destination, so the next trip's first hop
                // always counts as new.
                tradeTripDriving = false;
                tradeTripLast = new Vector3(float.NaN, 0.0f, 0.0f);
                return false;
            }
            tradeTripDriving = true;
            // An empty status keeps whatever status was shown before.
            if (status.Length > 0) body.Status = status;
            body.Survival.SetResting(false);
            if (!move) { StopMoving(); return true; }
            // A new hop destination clears the companion's own pathing clock so Go's low-distance
            // path retry cannot starve a longer trip leg.
            if (float.IsNaN(tradeTripLast.x) || Vector3.Distance(tradeTripLast, destination) > 0.5f)
            {
                // A destination that moves by 0.3 keeps the failure counters, while a jump of 3
                // resets them.
                pathFailures = 0;
                retryDelay = 0.0f;
                moving = recoveryActive = navigationFailureReported = false;
                tradeTripLast = destination;
            }
            // Unlike TradeStep, both the arrival radius and the run flag come from the trip.
            Go(dt, destination, arrival, true, null, run, GaitGoal.Task, false);
            return true;
        }

        internal Pathfinding.AgentType WorkPathAgent => m_pathAgentType;
    }
}
