using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a boss prep order turns into: prepare the listed jobs, refuse, or
    /// proceed without preparation jobs.
    /// </summary>
    public enum BossPrepOrderKind
    {
        Prepare,
        Refuse,
        Proceed
    }

    /// <summary>
    /// The decision for one order: its kind, the readiness verdict, the goals to
    /// craft in verdict order, and the campaign requests built from the verdict.
    /// </summary>
    public sealed class BossPrepOrderDecision
    {
        public BossPrepOrderKind Kind;

        public BossPrepVerdict Verdict;

        public List<BossPrepGoal> Jobs = new List<BossPrepGoal>();

        public List<GoalRequest> Requests = new List<GoalRequest>();
    }

    /// <summary>
    /// The planning rules of the boss prep orders, combining the readiness judge,
    /// the chain order and the campaign requests. Nothing here reads Unity.
    /// </summary>
    public static class BossChainPrepOrder
    {
        public const string NextBossText = "следующий босс";

        public const string ShortMark = "prep-short";

        public const string PlanMark = "prep-plan";

        /// <summary>
        /// Matching ignores case, and IsNextBossText trims first, so " The Boss " counts. Any text
        /// outside this set is not the next-boss noun.
        /// </summary>
        private static readonly HashSet<string> NextBossNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "следующий босс", "следующего босса", "очередного босса", "очередной босс", "босса", "босс",
            "next boss", "the next boss", "the boss", "boss"
        };

        /// <summary>
        /// A bare noun meaning the next boss: a boss order that names none.
        /// </summary>
        public static bool IsNextBossText(string text)
        {
            // Null is never the next boss.
            return text != null && NextBossNames.Contains(text.Trim());
        }

        /// <summary>
        /// Snapshot of the boss-prep facts for one player. Skills with an empty
        /// name or a NaN level are dropped.
        /// </summary>
        public static BossPrepFacts FactsOf(WorldFacts world, IDictionary<string, float> skills, float wornArmor)
        {
            // A null world becomes an empty WorldFacts, so the judge always has facts to read.
            BossPrepFacts facts = new BossPrepFacts { World = world ?? new WorldFacts(), WornArmor = wornArmor };
            if (skills != null)
            {
                foreach (KeyValuePair<string, float> pair in skills)
                {
                    // Only empty names and NaN levels are dropped; infinite levels pass through.
                    if (string.IsNullOrEmpty(pair.Key) || float.IsNaN(pair.Value))
                    {
                        continue;
                    }

                    // Facts.Skills ignores case, so names that differ only in case collapse and
                    // the one enumerated last wins.
                    facts.Skills[pair.Key] = pair.Value;
                }
            }

            return facts;
        }

        /// <summary>
        /// True when the goal can be crafted: a mandatory goal with an item, a slot
        /// other than none or camp kit, and a verb the options allow (Cook needs
        /// PrepareFood, Brew needs PrepareMeads).
        /// </summary>
        public static bool Runnable(BossPrepGoal goal, BossChainOptions options)
        {
            // Item is never null, since the goal constructor turns null into "", so only an empty
            // item is rejected here.
            if (goal == null || !goal.Mandatory || goal.Item.Length == 0)
            {
                return false;
            }

            // Camp-kit goals stay in the verdict and in the short list, but they never become
            // jobs.
            if (goal.Slot == BossPrepSlot.None || goal.Slot == BossPrepSlot.CampKit)
            {
                return false;
            }

            // A null options object means the defaults of BossChainOptions.
            BossChainOptions options2 = options ?? new BossChainOptions();
            if (goal.Verb == BossPrepVerb.Cook)
            {
                return options2.PrepareFood;
            }

            if (goal.Verb == BossPrepVerb.Brew)
            {
                return options2.PrepareMeads;
            }

            // Any verb other than Cook and Brew is always runnable.
            return true;
        }

        /// <summary>
        /// The decision for one prep order against one player's facts. A plain
        /// order for a boss that needs preparing, with the table enabled and the
        /// boss supported, lists the runnable goals as jobs: Prepare when there are
        /// any, Proceed otherwise. When an earlier boss is still undefeated a chain
        /// order proceeds and any other order is refused.
        /// </summary>
        public static BossPrepOrderDecision Decide(BossChainOrderDecision order, BossPrepFacts facts, BossChainOptions options)
        {
            BossPrepOrderDecision decision = new BossPrepOrderDecision();
            BossChainStep target = order != null ? order.Target : null;
            // With no order or no target, Verdict stays null and both lists stay empty.
            if (order == null || target == null)
            {
                return decision;
            }

            BossChainOptions opts = options ?? new BossChainOptions();
            BossPrepVerdict verdict = BossChainPrepReadiness.Judge(target.Id, facts);
            decision.Verdict = verdict;
            // Requests are built for every verdict status. Only mandatory goals become requests,
            // so a Ready verdict yields none.
            decision.Requests = CampaignBossChainPrepGoals.ToRequests(verdict);
            switch (verdict.Status)
            {
                case BossPrepStatus.Prepare:
                {
                    // Only World orders with the prepare table enabled get jobs. Other orders
                    // return with just the verdict and the requests.
                    if (order.Kind != BossChainOrderKind.World || !opts.PrepareTable)
                    {
                        return decision;
                    }

                    // Jobs are listed only when BossChainDriver.Unsupported answers World for this
                    // target.
                    if (BossChainDriver.Unsupported(target, opts) != BossChainStop.None)
                    {
                        return decision;
                    }

                    foreach (BossPrepGoal goal in verdict.Goals)
                    {
                        if (Runnable(goal, opts))
                        {
                            decision.Jobs.Add(goal);
                        }
                    }

                    // Proceed when every goal failed Runnable, for example when only food goals
                    // are missing and PrepareFood is off.
                    decision.Kind = decision.Jobs.Count <= 0 ? BossPrepOrderKind.Proceed : BossPrepOrderKind.Prepare;
                    break;
                }

                case BossPrepStatus.BossFirst:
                    // A chain order proceeds past an undefeated earlier boss. Any other order is
                    // refused.
                    decision.Kind = order.Kind == BossChainOrderKind.Chain ? BossPrepOrderKind.Proceed : BossPrepOrderKind.Refuse;
                    break;

                case BossPrepStatus.Ready:
                    // A ready boss needs no preparation jobs.
                    decision.Kind = BossPrepOrderKind.Proceed;
                    break;
            }

            return decision;
        }

        /// <summary>
        /// Turns a resolved order into a chain order whose only pending step is
        /// its target. Throws when the order has no target.
        /// </summary>
        public static BossChainOrderDecision PrepChain(BossChainOrderDecision order)
        {
            // Throws for a null order as well as for an order without a target.
            if ((order != null ? order.Target : null) == null)
            {
                throw new ArgumentException("no target", "order");
            }

            BossChainOrderDecision result = new BossChainOrderDecision();
            result.Kind = BossChainOrderKind.Chain;
            result.Target = order.Target;
            // The target is the only pending step.
            result.Pending = new[] { order.Target };
            return result;
        }

        /// <summary>
        /// The first runnable goal of the boss's prepare verdict that the chain
        /// record has not handled yet, or null.
        /// </summary>
        public static BossPrepGoal NextJob(BossChainRecord rec, BossChainStep boss, WorldFacts world, BossChainOptions options)
        {
            if (rec == null || boss == null || world == null)
            {
                return null;
            }

            // This is judged from world facts alone. Skills are empty and armor is NaN, so no
            // advice is produced and only goals count.
            BossPrepVerdict verdict = BossChainPrepReadiness.Judge(boss.Id, new BossPrepFacts { World = world });
            if (verdict.Status != BossPrepStatus.Prepare)
            {
                return null;
            }

            foreach (BossPrepGoal goal in verdict.Goals)
            {
                // Goals come in verdict order, so this returns the earliest runnable goal not yet
                // handled for this boss and item.
                if (Runnable(goal, options) && !rec.IsHandled(boss.Id, goal.Item))
                {
                    return goal;
                }
            }

            return null;
        }

        /// <summary>
        /// The runnable goals of the boss's prepare verdict, in verdict order, or an empty list
        /// when the boss is not in Prepare. Unlike Decide, it checks neither the order kind, the
        /// table option nor support.
        /// </summary>
        public static List<BossPrepGoal> Plan(BossChainStep boss, WorldFacts world, BossChainOptions options)
        {
            List<BossPrepGoal> empty = new List<BossPrepGoal>();
            if (boss == null || world == null)
            {
                return empty;
            }

            BossPrepVerdict verdict = BossChainPrepReadiness.Judge(boss.Id, new BossPrepFacts { World = world });
            if (verdict.Status != BossPrepStatus.Prepare)
            {
                return empty;
            }

            List<BossPrepGoal> runnable = new List<BossPrepGoal>();
            foreach (BossPrepGoal goal in verdict.Goals)
            {
                if (Runnable(goal, options))
                {
                    runnable.Add(goal);
                }
            }

            return runnable;
        }

        /// <summary>
        /// "prepare short for X": only the mandatory goals that have a slot, in
        /// verdict order; empty unless the boss needs preparing.
        /// </summary>
        public static List<BossPrepGoal> Short(BossChainStep boss, WorldFacts world)
        {
            List<BossPrepGoal> empty = new List<BossPrepGoal>();
            if (boss == null || world == null)
            {
                return empty;
            }

            BossPrepVerdict verdict = BossChainPrepReadiness.Judge(boss.Id, new BossPrepFacts { World = world });
            if (verdict.Status != BossPrepStatus.Prepare)
            {
                return empty;
            }

            List<BossPrepGoal> shortlist = new List<BossPrepGoal>();
            foreach (BossPrepGoal goal in verdict.Goals)
            {
                // Unlike Runnable, this keeps camp-kit goals, and it keeps Cook and Brew goals
                // whatever the options say.
                if (goal.Mandatory && goal.Slot != BossPrepSlot.None)
                {
                    shortlist.Add(goal);
                }
            }

            return shortlist;
        }

        /// <summary>
        /// Picks the next chain boss not yet defeated. When every remaining boss
        /// has a tier in <paramref name="atlasTiers"/>, the one with the lowest tier
        /// wins (the earlier in chain order on ties); otherwise the first remaining
        /// boss in chain order. Null when every chain boss is already defeated.
        /// </summary>
        public static BossChainStep NextUndefeated(IEnumerable<string> worldKeys, IReadOnlyList<KeyValuePair<string, int>> atlasTiers)
        {
            // Defeat keys match ignoring case; null and empty keys are ignored.
            HashSet<string> killed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (worldKeys != null)
            {
                foreach (string key in worldKeys)
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        killed.Add(key);
                    }
                }
            }

            List<BossChainStep> remaining = new List<BossChainStep>();
            // remaining keeps chain order, so remaining[0] is the earliest undefeated boss.
            foreach (BossChainStep step in BossChainData.Steps)
            {
                if (!killed.Contains(step.DefeatKey))
                {
                    remaining.Add(step);
                }
            }

            if (remaining.Count == 0)
            {
                return null;
            }

            // With no tiers at all, chain order decides.
            if (atlasTiers == null || atlasTiers.Count == 0)
            {
                return remaining[0];
            }

            BossChainStep best = null;
            int bestTier = int.MaxValue;
            foreach (BossChainStep step in remaining)
            {
                int tier = -1;
                foreach (KeyValuePair<string, int> pair in atlasTiers)
                {
                    // A tier belongs to a step when its key resolves to that same step object, so
                    // every key resolving to one boss matches it. The first matching pair wins.
                    if (ReferenceEquals(BossChainData.Find(pair.Key), step))
                    {
                        tier = pair.Value;
                        break;
                    }
                }

                // One remaining boss with no tier, or with a negative tier, drops tier picking for
                // the whole set and falls back to chain order.
                if (tier < 0)
                {
                    return remaining[0];
                }

                // Strict less-than keeps the earlier boss on ties. Tiers A=2, B=2 pick A; tiers
                // A=3, B=2 pick B.
                if (best == null || tier < bestTier)
                {
                    best = step;
                    bestTier = tier;
                }
            }

            return best ?? remaining[0];
        }
    }
}
