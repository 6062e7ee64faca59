/*
 * Turns a biome readiness verdict into item goal requests. It returns nothing when the biome may
 * be entered and the trip is not short. Otherwise it adds one request for each need that has a
 * non-empty name and a positive amount, capped at 10000.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a biome still needs before it may be entered, written as item goals.</summary>
    public static class BiomeReadinessPrepGoals
    {
        public static List<GoalRequest> ToRequests(in BiomeReadiness readiness, in BiomeGearFacts facts)
        {
            List<GoalRequest> requests = new List<GoalRequest>();
            if (readiness.MayEnter && !readiness.ShortTrip)
            {
                return requests;
            }
            foreach ((string item, int amount) in BiomeReadinessRules.NeedItems(in readiness, in facts))
            {
                if (item.Length != 0 && amount > 0)
                {
                    // An amount of 25000 becomes a request for 10000, and an amount of 40 stays
                    // 40.
                    requests.Add(GoalRequest.ForItem(item, Math.Min(10000, amount)));
                }
            }
            return requests;
        }
    }
}
