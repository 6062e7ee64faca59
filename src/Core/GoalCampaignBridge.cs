/*
 * Turns campaign data into the goal planner's terms and back again. WorldOf builds a GoalWorld
 * from a CampaignContext, and GoalOf picks the one GoalRequest a campaign plan is about. OrderNote
 * and StatusNote join the two: they find the goal, have the GoalResolver resolve it against the
 * world, and hand the result to GoalTexts. StatusNote also uses StepFor to match the campaign's
 * current phase to a step of the resolved plan. SpokenVariants is separate; it gives an extra
 * wording of a spoken phrase.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Campaign order to GOAP goal. Neither side knows the other exists.
    /// </summary>
    public static class GoalCampaignBridge
    {
        /// <summary>The goal's view of a campaign context.</summary>
        public static GoalWorld WorldOf(CampaignContext ctx, System.Collections.Generic.IDictionary<string, int> chests = null, float carryLimit = 0f, bool stationNoRoof = false, int homeTier = 0)
        {
            // HomeTier is clamped to at least 0. CarryLimit is written only when it is above 1, so
            // 0 or a tiny value leaves GoalWorld's own value in place.
            var w = new GoalWorld { Rights = ctx.Rights, StationNoRoof = stationNoRoof, HomeTier = Math.Max(0, homeTier) };
            if (carryLimit > 1f) w.CarryLimit = carryLimit;
            // Inventory and machine contents add up into one Pack count: 3 in the inventory plus 2
            // in a machine gives 5. Entries of zero or less are skipped.
            foreach (var x in ctx.Inventory) if (x.Value > 0) w.Pack[x.Key] = x.Value;
            foreach (var x in ctx.InMachines)
            {
                if (x.Value <= 0) continue;
                w.Pack[x.Key] = (w.Pack.TryGetValue(x.Key, out var already) ? already : 0) + x.Value;
            }
            foreach (var eq in ctx.Equipped) w.Equipped.Add(eq);
            foreach (var x in ctx.InChests)
                if (x.Value > 0) w.Chests[x.Key] = x.Value;
            // The extra chest counts are not added to the context's counts; the larger of the two
            // wins. If the context says 4 and the argument says 6, the result is 6, so a chest
            // seen by both is not counted twice.
            if (chests != null) foreach (var x in chests)
                if (x.Value > 0) w.Chests[x.Key] = Math.Max(x.Value, w.Chests.TryGetValue(x.Key, out var e) ? e : 0);
            // Each station with a positive level is also recorded as one built piece.
            foreach (var x in ctx.Stations)
                if (x.Value > 0) { w.Stations[x.Key] = x.Value; w.Pieces[x.Key] = 1; }
            foreach (var k in ctx.GlobalKeys) w.GlobalKeys.Add(k);
            foreach (var p in ctx.KnownPlaces) w.KnownPlaces.Add(p);
            return w;
        }

        /// <summary>
        /// The goal the order is about: the first target that names a known item, station or piece.
        /// </summary>
        public static GoalRequest GoalOf(CampaignPlan plan, GoalSourceAtlas atlas)
        {
            if (plan == null) return null;
            // A dungeon sweep never has a goal, whatever its targets name.
            if (plan.Kind == CampaignKind.DungeonSweep) return null;
            foreach (var t in plan.Targets)
            {
                // Targets with no item name are passed over, so the first usable target decides.
                if (t == null || t.Item.Length == 0) continue;
                switch (t.Kind)
                {
                    case CampaignTargetKind.Item:
                    case CampaignTargetKind.Stock:
                        // The item lookup runs before the piece check, so a name known as both
                        // becomes an item goal. The amount is raised to at least 1.
                        if (atlas.Base.TryGetItem(t.Item, out _)) return GoalRequest.ForItem(t.Item, Math.Max(1, t.Amount));
                        if (atlas.IsPiece(t.Item)) return GoalRequest.ForPiece(t.Item);
                        // A target that names nothing known falls through to the next target.
                        break;
                    case CampaignTargetKind.Station:
                        // The station level comes from Level when it is set, otherwise from
                        // Amount. Level 0 with Amount 3 asks for level 3.
                        if (atlas.IsStation(t.Item)) return GoalRequest.ForStation(t.Item, Math.Max(1, t.Level > 0 ? t.Level : t.Amount));
                        if (atlas.IsPiece(t.Item)) return GoalRequest.ForPiece(t.Item);
                        break;
                    case CampaignTargetKind.Structure:
                        // For a structure, Level feeds a station goal and Amount gives the piece
                        // count.
                        if (atlas.IsStation(t.Item)) return GoalRequest.ForStation(t.Item, Math.Max(1, t.Level));
                        if (atlas.IsPiece(t.Item)) return GoalRequest.ForPiece(t.Item, Math.Max(1, t.Amount));
                        break;
                }
            }
            // No target named a known item, station or piece.
            return null;
        }

        /// <summary>What the goal says when the campaign is given.</summary>
        public static string OrderNote(GoalResolver resolver, CampaignPlan plan, GoalWorld world, Func<string, string> name, bool english = false)
        {
            var goal = GoalOf(plan, resolver.Atlas);
            // No goal means no note at all.
            if (goal == null) return "";
            return GoalTexts.Summary(resolver.Resolve(goal, world), name, english);
        }

        /// <summary>The status form of it: the refusal, or the line for the step of the current
        /// phase.</summary>
        public static string StatusNote(GoalResolver resolver, CampaignState state, GoalWorld world, Func<string, string> name, bool english = false)
        {
            var phase = state?.CurrentPhase;
            var goal = GoalOf(state?.Plan, resolver.Atlas);
            // Both a current phase and a goal are needed; otherwise the status is empty.
            if (phase == null || goal == null) return "";
            var plan = resolver.Resolve(goal, world);
            // A plan that cannot run reports its refusal instead of a step line.
            if (!plan.Executable) return GoalTexts.Refusal(plan, name, english);
            var step = StepFor(plan, phase);
            // The status line also gets how many of the step's item are already in the pack.
            return step == null ? "" : GoalTexts.StatusLine(plan, step, world.InPack(step.Item), name, english);
        }

        /// <summary>Spoken words for a piece and the term they stand for. An extra handle, never a
        /// renaming.</summary>
        private static readonly KeyValuePair<string, string>[] PieceWords =
        {
            new KeyValuePair<string, string>("стеллаж", "станок"),
            new KeyValuePair<string, string>("стеллажа", "станка"),
        };

        /// <summary>
        /// Splits on single spaces and swaps each word that matches a PieceWords key, ignoring
        /// case, for its paired term. The list holds one variant only when a word was swapped. The
        /// input phrase itself is never added. Blank input gives an empty list.
        /// </summary>
        public static List<string> SpokenVariants(string spoken)
        {
            var variants = new List<string>();
            if (string.IsNullOrWhiteSpace(spoken)) return variants;
            // Splitting on single spaces keeps empty entries for repeated spaces, so the join
            // rebuilds the original spacing.
            var words = spoken.Trim().Split(' ');
            bool any = false;
            for (int i = 0; i < words.Length; i++)
                foreach (var pair in PieceWords)
                    if (string.Equals(words[i], pair.Key, StringComparison.OrdinalIgnoreCase))
                    { words[i] = pair.Value; any = true; break; }
            if (any) variants.Add(string.Join(" ", words));
            return variants;
        }

        /// <summary>The steering step that corresponds to the campaign's current phase.</summary>
        public static GoalStep StepFor(GoalPlan plan, CampaignPhase phase)
        {
            string prim = phase.Primary, item = phase.Item;
            switch (phase.Kind)
            {
                case CampaignPhaseKind.HuntCreature:
                case CampaignPhaseKind.DefeatCreature:
                    // A hunt step matches on the creature or on the item it drops, whichever the
                    // phase gives.
                    return System.Linq.Enumerable.FirstOrDefault(plan.Steps, s => s.Kind == GoalStepKind.Hunt && (s.Subject == prim || s.Item == item));
                case CampaignPhaseKind.SummonBoss:
                case CampaignPhaseKind.FightBoss:
                    return System.Linq.Enumerable.FirstOrDefault(plan.Steps, s => s.Kind == GoalStepKind.FightBoss && s.Subject == prim);
                case CampaignPhaseKind.DungeonExpedition:
                    return System.Linq.Enumerable.FirstOrDefault(plan.Steps, s => s.Kind == GoalStepKind.Loot && (s.Locations.Contains(prim) || s.Item == item));
                case CampaignPhaseKind.FindLocation:
                    return System.Linq.Enumerable.FirstOrDefault(plan.Steps, s => s.Kind == GoalStepKind.FindPlace && (s.Subject == prim || s.Locations.Contains(prim)));
                case CampaignPhaseKind.BuildStation:
                    return System.Linq.Enumerable.FirstOrDefault(plan.Steps, s => s.Kind == GoalStepKind.Build && (s.Item == prim || phase.Subjects.Contains(s.Item)));
                case CampaignPhaseKind.BuildStructure:
                    // Any BuildStructure step matches, whatever its item. Otherwise a plain Build
                    // step for the primary subject counts.
                    return System.Linq.Enumerable.FirstOrDefault(plan.Steps, s => s.Kind == GoalStepKind.BuildStructure || (s.Kind == GoalStepKind.Build && s.Item == prim));
                case CampaignPhaseKind.Smelt:
                    return System.Linq.Enumerable.FirstOrDefault(plan.Steps, s => s.Kind == GoalStepKind.Convert && s.Item == prim);
                case CampaignPhaseKind.Craft:
                case CampaignPhaseKind.Brew:
                    return System.Linq.Enumerable.FirstOrDefault(plan.Steps, s => s.Kind == GoalStepKind.Craft && s.Item == prim);
                case CampaignPhaseKind.ChainItem:
                    // A chain item takes the first step on that item that is not a deposit or a
                    // place search.
                    return System.Linq.Enumerable.FirstOrDefault(plan.Steps, s => s.Item == prim && s.Kind != GoalStepKind.DepositHome && s.Kind != GoalStepKind.FindPlace);
                // Phase kinds without a matching step kind give no status line.
                default:
                    return null;
            }
        }
    }
}
