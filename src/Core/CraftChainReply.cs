/*
 * Builds the companion's spoken reply for a crafting chain. Proposal reads a frozen
 * ProgressionPlan's steps in separate passes, one per sentence: the goal, stock already held,
 * missing items, stations, tools, and then actions split into what the companion can do itself,
 * what needs help and what must wait. The snapshot only decides whether a harvest tool is already
 * held. Status renders a ChainRun's phase and reason as a single line. All wording comes from
 * CraftChainTexts through CoreText, every number is printed with the invariant culture, and only
 * the proposal is cut to maxChars by Cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Turns a frozen <see cref="ProgressionPlan"/> (plus what the companion was shown)
    /// into the short spoken proposal, and turns a <see cref="ChainRun"/> into its status line.</summary>
    /// <remarks>Nothing in this file changes state; it only reports.</remarks>
    public static class CraftChainReply
    {
        /// <summary>Upper bound for the spoken proposal; chat lines must stay short.</summary>
        public const int DefaultLimit = 900;

        /// <param name="name">maps an item name to its display name; the name itself when null.</param>
        public static string Proposal(ProgressionPlan plan, ProgressionSnapshot snapshot,
            Func<string, string> name, Func<ProgressionStep, string> blocker, int maxChars = DefaultLimit)
        {
            if (plan == null) return "";
            var goal = plan.Goal;
            // A null name mapper falls back to identity, so raw item names are spoken.
            var label = name ?? new Func<string, string>(x => x);
            var text = new StringBuilder();
            text.Append(CoreText.Format(CraftChainTexts.Goal, goal.Quantity.ToString(CultureInfo.InvariantCulture), label(goal.Item))).Append(' ');

            // A plan that failed in any of these three ways stops after the goal sentence with its
            // reason, and none of the later sections appear.
            if (plan.Status == ProgressionStatus.Invalid || plan.Status == ProgressionStatus.Unsupported
                || plan.Status == ProgressionStatus.BudgetExceeded)
            {
                // The CannotDo wording itself says nothing was started, so the confirm/cancel
                // footer is not added on this path.
                return Cap(text.Append(CoreText.Format(CraftChainTexts.CannotDo, plan.Reason)).ToString(), maxChars);
            }

            // --- have ---
            var have = new List<string>();
            foreach (var group in plan.Steps
                .Where(s => s.Kind == ProgressionStepKind.UseExistingStock)
                .GroupBy(s => s.Where))
            {
                // An empty or "inventory" location means the pack; any other value is spoken as a
                // chest name.
                var fromInventory = group.Key == "inventory" || group.Key.Length == 0;
                // Amounts for the same item in one location are summed, so two steps of 5 and 3 of
                // one item become "8× name".
                var quantity = string.Join(", ", group.GroupBy(s => s.Item).Select(
                    g => g.Sum(s => s.Amount).ToString(CultureInfo.InvariantCulture) + "× " + label(g.Key)));
                // Only the chest branch gets the memory note, and only when at least one step from
                // that chest has Verify set.
                have.Add(fromInventory
                    ? CoreText.Format(CraftChainTexts.HaveBag, quantity)
                    : CoreText.Format(CraftChainTexts.HaveChest, group.Key, quantity)
                      + (fromInventory || !group.Any(s => s.Verify) ? "" : " " + CoreText.Text(CraftChainTexts.HaveFromMemory)));
            }
            text.Append(have.Count == 0 ? CoreText.Text(CraftChainTexts.HaveNothing) : CoreText.Format(CraftChainTexts.HaveList, string.Join("; ", have))).Append(' ');
            if (!plan.ContainersObserved) text.Append(CoreText.Text(CraftChainTexts.ChestsNotChecked)).Append(' ');

            // --- missing ---
            var missing = new List<string>();
            // Crafts of the goal item itself are left out, so the goal is not listed as missing;
            // NeedHelp steps are kept even when they carry no amount.
            foreach (var group in plan.Steps.Where(s => (s.Kind == ProgressionStepKind.Harvest || s.Kind == ProgressionStepKind.Smelt
                    || (s.Kind == ProgressionStepKind.Craft && s.Item != goal.Item)
                    || s.Kind == ProgressionStepKind.NeedHelp || s.Kind == ProgressionStepKind.Scout)
                && s.Item.Length > 0 && (s.Amount > 0 || s.Kind == ProgressionStepKind.NeedHelp)).GroupBy(s => s.Item))
            {
                var total = group.Sum(s => s.Amount);
                // Totals are summed per item across step kinds; a total that is not positive, as
                // from NeedHelp steps without an amount, shows the name alone.
                missing.Add((total > 0 ? total.ToString(CultureInfo.InvariantCulture) + "× " : "") + label(group.Key));
            }
            text.Append(missing.Count == 0 ? CoreText.Text(CraftChainTexts.MissingNothing) : CoreText.Format(CraftChainTexts.MissingList, string.Join(", ", missing))).Append(' ');

            // --- stations ---
            var stations = new List<string>();
            // Locations of NeedStation steps, matched by Where alone, so a station listed at
            // several levels is reported not found at every level.
            var stationMissing = new HashSet<string>(plan.Steps.Where(s => s.Kind == ProgressionStepKind.NeedStation)
                .Select(s => s.Where), StringComparer.Ordinal);
            // Keeps one entry per station and level pair, using the first step of each, so the
            // same station needed at levels 1 and 2 appears twice.
            foreach (var group in plan.Steps.Where(x => (x.Kind == ProgressionStepKind.Craft || x.Kind == ProgressionStepKind.Smelt
                    || x.Kind == ProgressionStepKind.NeedStation) && x.Where.Length > 0)
                .GroupBy(x => x.Where + "@" + x.Level.ToString(CultureInfo.InvariantCulture)).Select(g => g.First()))
            {
                stations.Add(CoreText.Format(stationMissing.Contains(group.Where) ? CraftChainTexts.StationMissing : CraftChainTexts.StationFound, ProgressionPlanText.Station(group, label)));
            }
            text.Append(stations.Count == 0 ? CoreText.Text(CraftChainTexts.NoStationNeeded) : CoreText.Format(CraftChainTexts.StationList, string.Join(", ", stations))).Append(' ');

            // --- tools ---
            var tools = new List<string>();
            foreach (var group in plan.Steps.Where(s => s.Kind == ProgressionStepKind.Harvest && s.Where.Length > 0)
                .GroupBy(s => s.Where + "@" + s.Level.ToString(CultureInfo.InvariantCulture)))
            {
                var first = group.First();
                // A held tool counts only if it is usable, its Skill equals the harvest step's
                // Where and its Tier reaches the required level; with no snapshot nothing counts
                // as held.
                var held = snapshot != null && snapshot.HeldTools.Any(t => t.Usable && t.Skill == first.Where && t.Tier >= first.Level);
                // When no tool is held, the wording checks whether the plan crafts a matching tool
                // before falling back to missing.
                tools.Add(CoreText.Format(held ? CraftChainTexts.ToolHeld
                    : (plan.Steps.Any(s => s.Kind == ProgressionStepKind.Craft && IsToolCraft(plan, s, first))
                        ? CraftChainTexts.ToolWillCraft : CraftChainTexts.ToolMissing),
                    ProgressionPlanText.ToolWord(first.Where), first.Level.ToString(CultureInfo.InvariantCulture)));
            }
            // The whole tools sentence is skipped when no harvest needs a tool.
            if (tools.Count > 0) text.Append(CoreText.Format(CraftChainTexts.ToolList, string.Join(", ", tools))).Append(' ');

            // --- actions ---
            var self = new List<string>();
            var help = new List<string>();
            var later = new List<string>();
            var blocked = new HashSet<int>();
            foreach (var step in plan.Steps)
            {
                // Pack stock needs no action, but stock in a chest stays as a take action.
                if (step.Kind == ProgressionStepKind.UseExistingStock && (step.Where == "inventory" || step.Where.Length == 0)) continue;
                if (step.Kind == ProgressionStepKind.Deliver) continue;
                var label2 = Label(step, label);
                // Help, station and scout steps always carry a note, and for scouting a fixed note
                // replaces the reason; other steps ask the optional blocker, where a null blocker
                // or a null answer means nothing blocks.
                var note = step.Kind == ProgressionStepKind.NeedHelp || step.Kind == ProgressionStepKind.NeedStation || step.Kind == ProgressionStepKind.Scout
                    ? (step.Kind == ProgressionStepKind.Scout ? CoreText.Text(CraftChainTexts.NoScouting) : step.Reason)
                    : (blocker == null ? null : blocker(step));
                if (note != null) { blocked.Add(step.Index); help.Add(label2 + " (" + note + ")"); continue; }
                // Steps are visited in list order, so only dependencies that come earlier can
                // block. Blocking carries on down the list: if harvest 2 is blocked, a craft
                // depending on 2 goes to later, and so does a craft that depends on that craft.
                if (step.DependsOn.Any(blocked.Contains)) { blocked.Add(step.Index); later.Add(label2); continue; }
                self.Add(label2);
            }
            if (self.Count > 0) text.Append(CoreText.Format(CraftChainTexts.SelfList, string.Join("; ", self))).Append(' ');
            if (help.Count > 0) text.Append(CoreText.Format(CraftChainTexts.HelpList, string.Join("; ", help))).Append(' ');
            if (later.Count > 0) text.Append(CoreText.Format(CraftChainTexts.LaterList, string.Join("; ", later))).Append(' ');
            if (plan.PrunedBranches > 0) text.Append(CoreText.Format(CraftChainTexts.PrunedVariants, plan.PrunedBranches.ToString(CultureInfo.InvariantCulture))).Append(' ');
            // At most three reserved conflicts are named.
            if (plan.ProtectedConflicts.Count > 0) text.Append(CoreText.Format(CraftChainTexts.Reserved, string.Join(", ", plan.ProtectedConflicts.Take(3)))).Append(' ');
            text.Append(CoreText.Text(CraftChainTexts.Footer));
            return Cap(text.ToString(), maxChars);
        }

        /// <summary>
        /// Decides whether a craft step makes a tool for a harvest step with an ordinal,
        /// case-sensitive substring test on the crafted item's name. It looks for "Pickaxe" when
        /// the harvest's Where is "Pickaxes" and for "Axe" for any other Where.
        /// </summary>
        private static bool IsToolCraft(ProgressionPlan plan, ProgressionStep craft, ProgressionStep harvest)
        {
            // A tool is crafted for its own sake, not as a stage of the goal; the goal's own steps never count.
            if (craft.Item.Length == 0 || craft.Item == plan.Goal.Item) return false;
            return craft.Item.IndexOf(harvest.Where == "Pickaxes" ? "Pickaxe" : "Axe", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Builds the short action phrase for one step, usually "N× name" inside the wording for
        /// its kind. Scouting drops the amount, station steps use the station text, and any other
        /// kind speaks its Reason, or just the item name when the reason is empty.
        /// </summary>
        private static string Label(ProgressionStep step, Func<string, string> n)
        {
            var qty = step.Amount.ToString(CultureInfo.InvariantCulture) + "× " + n(step.Item);
            switch (step.Kind)
            {
                case ProgressionStepKind.UseExistingStock: return CoreText.Format(CraftChainTexts.LabelTake, step.Where, qty);
                case ProgressionStepKind.Harvest: return CoreText.Format(step.Where.Length > 0 ? CraftChainTexts.LabelHarvestTool : CraftChainTexts.LabelPickUp, qty);
                case ProgressionStepKind.Craft: return CoreText.Format(CraftChainTexts.LabelCraft, qty);
                case ProgressionStepKind.Smelt: return CoreText.Format(CraftChainTexts.LabelSmelt, qty);
                case ProgressionStepKind.Scout: return CoreText.Format(CraftChainTexts.LabelScout, n(step.Item));
                case ProgressionStepKind.NeedStation: return CoreText.Format(CraftChainTexts.LabelStation, ProgressionPlanText.Station(step, n));
                default: return step.Reason.Length > 0 ? step.Reason : n(step.Item);
            }
        }

        /// <summary>
        /// Shortens an over-long text to maxChars - 1 characters plus an ellipsis, so with 900 a
        /// 1,200-character proposal comes back as 899 characters and "…", exactly 900.
        /// </summary>
        private static string Cap(string value, int maxChars)
        {
            return value.Length > maxChars ? value.Substring(0, Math.Max(1, maxChars - 1)) + "…" : value;
        }

        /// <summary>One line of status for a chain run.</summary>
        public static string Status(ChainRun run, Func<string, string> name = null)
        {
            // No run, or a run in no phase, yields an empty line.
            if (run == null || run.Phase == ChainPhase.None) return "";
            var n = name ?? new Func<string, string>(x => x);
            var head = CoreText.Format(CraftChainTexts.StatusHead, run.Quantity.ToString(CultureInfo.InvariantCulture), n(run.Item)) + " ";
            switch (run.Phase)
            {
                case ChainPhase.AwaitingConfirm: return head + CoreText.Text(CraftChainTexts.StatusAwaiting);
                case ChainPhase.Running: return head + CoreText.Text(CraftChainTexts.StatusRunning) + " " + run.Reason;
                case ChainPhase.Paused: return head + CoreText.Text(CraftChainTexts.StatusPaused) + " " + run.Reason;
                // A finished run reports only its reason after the head.
                case ChainPhase.Done: return head + run.Reason;
                // Any phase not matched above is reported as cancelled.
                default: return head + CoreText.Text(CraftChainTexts.StatusCancelled) + " " + run.Reason;
            }
        }
    }
}
