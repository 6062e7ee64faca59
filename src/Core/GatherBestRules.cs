/*
 * Turns one tick of gather input into one action. Prepare drops invalid candidates, counts unripe
 * ones and the soonest regrowth, excludes nodes that danger rules out, and reweights the rest by
 * danger, time conditions and item value. Decide returns deposit, respawn wait or idle before any
 * choosing; otherwise it asks SourceYieldRules.Decide and hands the result to Finish. Finish
 * applies RouteRefine and picks the status note. Finish may be called directly with a decision
 * made over the same GatherPrepared, because decision indices point into its Effective list, not
 * into the caller's candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Complete think step: load prediction, ripeness filtering, danger, environment, route-aware
    /// selection, respawn waiting. Pure and deterministic.
    /// </summary>
    public static class GatherBestRules
    {
        /// <summary>Everything the resolver needs, with the action deliberately left open.</summary>
        public static GatherPrepared Prepare(in GatherBestInput input)
        {
            SourceYieldRequest r = input.Request;
            IReadOnlyList<GatherCandidate> candidates = input.Candidates;
            bool deposit = GatherLoadRules.AtDepositLine(in input.Load, input.DepositFraction);
            // A zero or negative remainder means no quota, so the batch is int.MaxValue.
            // GatherBestTexts.Line treats that value as "no cap" and says nothing.
            int batchHere = r.Remainder > 0
                ? GatherLoadRules.BatchUnits(in input.Load, input.Item, r.Remainder, input.DepositFraction)
                : int.MaxValue;

            // Effective and original stay parallel: original[k] is the position in
            // input.Candidates of effective[k]. Finish uses this to map the chosen index back.
            List<SourceYieldCandidate> effective = new List<SourceYieldCandidate>(candidates.Count);
            List<int> original = new List<int>(candidates.Count);
            int excluded = 0, notRipe = 0;
            // Stays infinite unless some unripe candidate reports a non-negative wait. In that
            // case Decide idles instead of waiting.
            double soonestWait = double.PositiveInfinity;
            bool conditionsMatter = false;

            for (int i = 0; i < candidates.Count; i++)
            {
                GatherCandidate c = candidates[i];
                SourceYieldCandidate core = c.Source;
                if (!SourceYieldRules.Valid(in core)) continue;
                if (!c.Ripe)
                {
                    notRipe++;
                    // A negative WaitSeconds still counts the node as not ripe, but it cannot set
                    // the wait time.
                    if (c.WaitSeconds >= 0 && c.WaitSeconds < soonestWait) soonestWait = c.WaitSeconds;
                    continue;
                }
                GatherDangerVerdict danger = GatherConditionsRules.Danger(r.NpcX, r.NpcZ, core.X, core.Z, input.Zones);
                if (danger.Excluded)
                {
                    excluded++;
                    continue;
                }
                GatherItemKind kind = GatherCatalog.KindOf(c.Item);
                double timeFactor = GatherConditionsRules.Multiplier(kind, core.Class, input.Conditions);
                // Multiplier never returns more than 1 in the shown code. The 0.999 threshold
                // flags any real discount despite rounding.
                if (timeFactor < 0.999) conditionsMatter = true;
                // Example: a pickable Fiber node of 10 units with one minor zone near it, at
                // night: 10 × 0.8 × 0.55 × 1.0 = 4.4 effective units.
                double units = core.Units * danger.Multiplier * timeFactor * GatherCatalog.ValueWeight(kind);
                // Only Units changes. Id, position, distance and tier are copied, so the later
                // scoring and routing see the same node.
                effective.Add(new SourceYieldCandidate(core.Id, core.Prefab, core.Class, units, core.Hp, core.MinTier,
                    core.Skill, core.Distance, core.X, core.Z));
                original.Add(i);
            }

            return new GatherPrepared(input, effective, original, deposit, batchHere, excluded, notRipe, soonestWait,
                conditionsMatter, r);
        }

        /// <summary>
        /// Route-aware step, applied after the global decision: a chosen loose source is swapped for the loose
        /// source the route plan starts with, and the size of its cluster is reported. Anything that is not a
        /// loose pick for an ordinary reason is left alone.
        /// </summary>
        public static SourceYieldDecision RouteRefine(GatherPrepared prepared, SourceYieldDecision decision, out int clusterSize)
        {
            clusterSize = 0;
            SourceYieldRequest r = prepared.Request;
            IReadOnlyList<SourceYieldCandidate> effective = prepared.Effective;
            // An unchosen decision, or one whose index falls outside Effective, is returned
            // unchanged with clusterSize 0.
            if (!decision.Chosen || decision.Index >= effective.Count)
            {
                return decision;
            }

            var chosen = effective[decision.Index];
            if (!chosen.Loose || r.ExplicitLoose || !r.Enabled)
            {
                return decision;
            }
            // Only these four reasons are open to rerouting. Any other reason keeps the original
            // pick.
            if (decision.Reason != SourceYieldReason.NoToolSource && decision.Reason != SourceYieldReason.BetterScore
                && decision.Reason != SourceYieldReason.QuotaTail && decision.Reason != SourceYieldReason.Hold)
            {
                return decision;
            }

            var points = new List<GatherPoint>();
            foreach (var candidate in effective)
            {
                // Only loose sources take part. Each one carries its effective units, so danger
                // and condition discounts also shape the route.
                if (candidate.Loose) points.Add(new GatherPoint(candidate.Id, candidate.X, candidate.Z, candidate.Units, 0.8));
            }
            // With fewer than two loose sources there is nothing to reorder.
            if (points.Count < 2) return decision;

            var plan = GatherRoute.Plan(r.NpcX, r.NpcZ, points, 1, 6.0);
            if (plan.Order.Count == 0) return decision;
            // Order holds node ids, not list positions. The seed is the id of the first loose
            // source the plan visits.
            int seed = plan.Order[0];

            // The cluster is the full group around the nearest loose node, so "4 шт. рядом" counts every
            // source in that group.
            foreach (var cluster in GatherRoute.Cluster(points.OrderBy(p => GatherRoute.Distance(r.NpcX, r.NpcZ, p.X, p.Z)).ThenBy(p => p.Id).ToList(), 6.0))
            {
                // Points are sorted by distance from the NPC and then by Id, so the grouping is
                // deterministic. The first cluster that holds the seed gives the size.
                if (cluster.Any(p => p.Id == seed))
                {
                    clusterSize = cluster.Count;
                    break;
                }
            }

            int routed = -1;
            for (int i = 0; i < effective.Count; i++)
            {
                if (effective[i].Id == seed) { routed = i; break; }
            }
            // If the seed is not in Effective, or is already the pick, the decision stays as it
            // was.
            if (routed < 0 || routed == decision.Index) return decision;
            var routedCandidate = effective[routed];
            // Keeps the reason, tool index, skipped-loose flag and detour. It recomputes seconds
            // and score for the routed node at its own distance.
            return new SourceYieldDecision(
                routed, routedCandidate.Id, decision.Reason, routedCandidate.Units,
                SourceYieldRules.Seconds(in routedCandidate, routedCandidate.Distance, r.Tools),
                SourceYieldRules.Score(in routedCandidate, routedCandidate.Distance, r.Tools),
                decision.ToolIndex, decision.SkippedLoose, decision.Detour);
        }
        /// <summary>The full per-tick decision; remembered results are passed in so this stays a pure function.</summary>
        public static GatherAction Decide(in GatherBestInput input)
        {
            GatherPrepared p = Prepare(in input);
            // Depositing outranks everything, even when valid candidates remain.
            if (p.DepositNow)
            {
                return new GatherAction(GatherActionKind.Deposit, -1, SourceYieldDecision.None, GatherNote.LoadLine, 0, 0, 0, 0);
            }
            if (p.Effective.Count == 0)
            {
                // Waiting needs both an unripe node and a known wait. Otherwise the NPC idles,
                // with the AllDangerous note only if danger removed something.
                if (p.NotRipe > 0 && !double.IsInfinity(p.SoonestWaitSeconds))
                {
                    return new GatherAction(GatherActionKind.WaitRespawn, -1, SourceYieldDecision.None, GatherNote.Waiting,
                        p.DangerExcluded, p.NotRipe, p.Batch, p.SoonestWaitSeconds);
                }
                return new GatherAction(GatherActionKind.Idle, -1, SourceYieldDecision.None,
                    p.DangerExcluded > 0 ? GatherNote.AllDangerous : 0, p.DangerExcluded, p.NotRipe, p.Batch, 0);
            }
            SourceYieldRequest r = p.Request;
            // DetourUsed and DetoursTaken come from the caller's memory, which keeps this method
            // free of state.
            SourceYieldDecision decision = SourceYieldRules.Decide(in r, p.Effective, input.DetourUsed, input.DetoursTaken);
            return Finish(p, decision);
        }

        /// <summary>Turns the final source decision into the executed action, with the working note set.</summary>
        public static GatherAction Finish(GatherPrepared p, SourceYieldDecision decision)
        {
            // These checks repeat Decide's early exits because Finish can be reached without going
            // through Decide.
            if (p.DepositNow)
            {
                return new GatherAction(GatherActionKind.Deposit, -1, SourceYieldDecision.None, GatherNote.LoadLine,
                    p.DangerExcluded, p.NotRipe, 0, 0);
            }
            if (!decision.Chosen)
            {
                if (p.Effective.Count == 0 && p.NotRipe > 0 && !double.IsInfinity(p.SoonestWaitSeconds))
                {
                    return new GatherAction(GatherActionKind.WaitRespawn, -1, SourceYieldDecision.None, GatherNote.Waiting,
                        p.DangerExcluded, p.NotRipe, p.Batch, p.SoonestWaitSeconds);
                }
                return new GatherAction(GatherActionKind.Idle, -1, decision,
                    p.Effective.Count == 0 && p.DangerExcluded > 0 ? GatherNote.AllDangerous : 0, p.DangerExcluded, p.NotRipe, p.Batch, 0);
            }
            // Refining runs before the index is mapped back, because it can replace
            // decision.Index.
            decision = RouteRefine(p, decision, out int clusterSize);
            int originalIndex = p.Original[decision.Index];
            // The first match wins. Example: Remainder 30 with Batch 12 gives BatchCut even when
            // the cluster holds 4 sources.
            GatherNote note = p.AtLine ? GatherNote.LoadLineNoDeposit
                : p.Request.Remainder > 0 && p.Batch < p.Request.Remainder ? GatherNote.BatchCut
                : p.Shifted ? GatherNote.RouteShorter
                : clusterSize > 1 ? GatherNote.Cluster
                : GatherNote.None;
            return new GatherAction(GatherActionKind.Work, originalIndex, decision, note, p.DangerExcluded, p.NotRipe, p.Batch, 0);
        }

    }
}
