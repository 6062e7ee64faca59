using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Converts a boss preparation verdict into campaign goal requests.
    /// </summary>
    public static class CampaignBossChainPrepGoals
    {
        /// <summary>
        /// Every mandatory goal of the verdict with an item as an item request, in
        /// the verdict's order; goals naming the same item add up into one request,
        /// capped at 10000 units. <paramref name="includeUseful"/> also posts the
        /// useful goals.
        /// </summary>
        public static List<GoalRequest> ToRequests(BossPrepVerdict verdict, bool includeUseful = false)
        {
            List<GoalRequest> requests = new List<GoalRequest>();
            if (verdict == null)
            {
                return requests;
            }

            // Items merge case-sensitively, so "A" and "a" make two requests.
            Dictionary<string, int> byItem = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (BossPrepGoal goal in verdict.Goals)
            {
                if (goal.Mandatory || includeUseful)
                {
                    if (goal.Item.Length == 0)
                    {
                        continue;
                    }

                    int index;
                    if (byItem.TryGetValue(goal.Item, out index))
                    {
                        GoalRequest existing = requests[index];
                        // The cap applies on every merge: 6000 plus 7000 gives 10000. The change
                        // goes through the list element, which holds only while GoalRequest is a
                        // reference type.
                        existing.Amount = Math.Min(10000, existing.Amount + goal.Units);
                    }
                    else
                    {
                        byItem[goal.Item] = requests.Count;
                        // Requests keep the order in which each item first appears.
                        requests.Add(GoalRequest.ForItem(goal.Item, Math.Min(10000, goal.Units)));
                    }
                }
            }

            return requests;
        }
    }
}
