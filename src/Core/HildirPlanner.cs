using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The Hildir campaign as ONE item instead of eleven unrelated ones.
    /// Picks the next unfinished order quest and the stage the companion is at for it.</summary>
    public static class HildirPlanner
    {
        /// <summary>
        /// Throws on a null kb or facts. A null tierOf counts every biome as tier 0, so
        /// NeedsFarTravel is never set.
        /// </summary>
        public static HildirPlan Next(KnowledgeBase kb, TradeGoalFacts facts, System.Func<int, int> tierOf = null)
        {
            if (kb == null) throw new System.ArgumentNullException(nameof(kb));
            if (facts == null) throw new System.ArgumentNullException(nameof(facts));

            var trader = TraderCatalog.Get("Hildir");
            var plan = new HildirPlan { HildirKnown = facts.KnownPlaces.Contains(trader.Camp) };
            var remaining = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(HildirQuests.All,
                q => !facts.GlobalKeys.Contains(q.Key)));
            // Done counts the quests whose key is already among the global keys.
            plan.Done = HildirQuests.All.Length - remaining.Count;
            if (remaining.Count == 0) { plan.Stage = HildirStage.Done; return plan; }

            // An order whose chest is already in hand comes first.
            var q = System.Linq.Enumerable.FirstOrDefault(remaining, x => facts.Held(x.Chest) > 0) ?? remaining[0];
            plan.Quest = q;

            // The key match ignores case. Ties on price are broken by ordinal Id, so the list
            // order is stable.
            plan.Unlocks = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(kb.Trades,
                    t => string.Equals(t.RequiredGlobalKey, q.Key, System.StringComparison.OrdinalIgnoreCase)),
                    t => t.Price).ThenBy(t => t.Id, System.StringComparer.Ordinal));
            plan.DungeonKnown = facts.KnownPlaces.Contains(q.Dungeon);
            // The 200 threshold is fixed here. Nothing else in this method depends on TooHeavy.
            plan.TooHeavy = facts.CarryLimit < 200f;

            if (facts.Held(q.Chest) > 0)
            {
                // With the chest held but Hildir's camp unknown, the companion first has to meet
                // her.
                plan.Stage = plan.HildirKnown ? HildirStage.CarryChest : HildirStage.MeetHildir;
                // Only once Hildir is really known.
                if (plan.HildirKnown && (tierOf?.Invoke((int)trader.Biome) ?? 0) > facts.HomeTier
                    && !facts.Has(CampaignRights.FarTravel))
                    plan.Block = ResolverBlock.NeedsFarTravel;
                return plan;
            }
            if (!plan.DungeonKnown)
            {
                plan.Stage = plan.HildirKnown ? HildirStage.FindDungeon : HildirStage.MeetHildir;
                return plan;
            }
            plan.Stage = HildirStage.ClearDungeon;
            // The stage itself is never refused; only a block is set.
            if (!facts.Has(CampaignRights.Dungeon)) plan.Block = ResolverBlock.NeedsDungeon;
            else if ((tierOf?.Invoke((int)q.Biome) ?? 0) > facts.HomeTier
                     && !facts.Has(CampaignRights.FarTravel))
                plan.Block = ResolverBlock.NeedsFarTravel;
            return plan;
        }
    }
}
