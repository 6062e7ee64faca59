/*
 * Turns a ProgressionPlan into a short readable summary. Describe starts from the goal phrase
 * built by Head and adds a status sentence. It then appends blockers, missing stations, reserved
 * items, a note about unchecked chests, the pruned-alternative count, the work chain from Work and
 * the stock summary, and finally trims the result to maxChars with Cap. Work and Phrase render
 * single steps, and harvest steps with the same item, tool and level are merged. Station,
 * LevelSuffix and ToolWord supply shared station and tool wording, and every number is formatted
 * with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>
	/// Человеческий пересказ плана производства.
	/// </summary>
	public static class ProgressionPlanText
	{
		public static string Describe(
			ProgressionPlan plan,
			Func<string, string> name = null,
			int maxChars = 360)
		{
			// A null plan returns an empty string instead of a heading.
			if (plan == null) return "";
			// Without a naming function, item and station ids are shown as they are.
			Func<string, string> n = name ?? (x => x);
			var sb = new StringBuilder(Head(plan, n));
			switch (plan.Status)
			{
				case ProgressionStatus.Satisfied:
					// The Satisfied wording depends on whether any steps remain: with no steps the
					// "nothing needed" line is used, otherwise the "already held" line.
					sb.Append(". ").Append(CoreText.Text(plan.Steps.Count == 0
						? ProgressionPlanTexts.SatisfiedNothing : ProgressionPlanTexts.SatisfiedHeld));
					break;
				case ProgressionStatus.BudgetExceeded:
				// These three statuses return early with only the plan's reason after the heading,
				// so no blockers, chain or stock summary are added for them.
				case ProgressionStatus.Unsupported:
				case ProgressionStatus.Invalid:
					sb.Append(": ").Append(plan.Reason);
					return Cap(sb.ToString(), maxChars);
				case ProgressionStatus.NeedsHelp:
					sb.Append(". ").Append(CoreText.Text(ProgressionPlanTexts.NeedsHelp));
					break;
				case ProgressionStatus.NeedsStation:
					sb.Append(". ").Append(CoreText.Text(ProgressionPlanTexts.NeedsStation));
					break;
				case ProgressionStatus.NeedsScout:
					sb.Append(". ").Append(CoreText.Text(ProgressionPlanTexts.NeedsScout));
					break;
				// Any status not listed above is reported as a calculation that has not been
				// started.
				default:
					sb.Append(". ").Append(CoreText.Text(ProgressionPlanTexts.CalculationOnly));
					break;
			}
			// Each NeedHelp step adds its own blocker sentence, in plan order.
			foreach (ProgressionStep s in plan.Steps.Where(s => s.Kind == ProgressionStepKind.NeedHelp))
				sb.Append(' ').Append(CoreText.Format(ProgressionPlanTexts.Blocker, s.Reason));
			foreach (ProgressionStep s in plan.Steps.Where(s => s.Kind == ProgressionStepKind.NeedStation))
				sb.Append(' ').Append(CoreText.Format(ProgressionPlanTexts.StationNeeded, Station(s, n)));
			// Only the first three reserved items are named; any further conflicts are dropped
			// from the text without a count.
			if (plan.ProtectedConflicts.Count > 0)
				sb.Append(' ').Append(CoreText.Format(ProgressionPlanTexts.Reserved,
					string.Join(", ", plan.ProtectedConflicts.Take(3))));
			// This note is added whenever containers were not observed, whatever the status.
			if (!plan.ContainersObserved)
				sb.Append(' ').Append(CoreText.Text(ProgressionPlanTexts.ChestsNotChecked));
			if (plan.PrunedBranches > 0)
				sb.Append(' ').Append(CoreText.Format(ProgressionPlanTexts.PrunedAlternatives,
					plan.PrunedBranches.ToString(CultureInfo.InvariantCulture)));
			// Work skips help, station and stock steps because those are reported separately. The
			// remaining phrases are joined with arrows in plan order.
			List<string> work = Work(plan, n);
			if (work.Count > 0)
				sb.Append(' ').Append(CoreText.Format(ProgressionPlanTexts.Chain, string.Join(" → ", work)));
			// Stock steps are grouped by item and their amounts summed: two steps of 4 and 6 for
			// the same item give "10× item".
			List<string> stock = plan.Steps.Where(s => s.Kind == ProgressionStepKind.UseExistingStock)
				.GroupBy(s => s.Item).Select(g => g.Sum(s => s.Amount).ToString(CultureInfo.InvariantCulture) + "× " + n(g.Key)).ToList();
			if (stock.Count > 0)
				sb.Append(' ').Append(CoreText.Format(ProgressionPlanTexts.FromStock, string.Join(", ", stock)));
			// Cap applies to the whole text, so when it is long the sections appended last, such
			// as the chain or the stock list, are cut first.
			return Cap(sb.ToString(), maxChars);
		}

		// Одинаковые шаги добычи (предмет, инструмент, уровень) сливаются в одну строку с общим количеством.
		private static List<string> Work(ProgressionPlan plan, Func<string, string> n)
		{
			// Holds the phrases in plan order. For a harvest step it first holds the raw key as a
			// placeholder, which the second loop overwrites.
			var lines = new List<string>();
			var sum = new Dictionary<string, int>();
			// at maps each harvest key to the index of its placeholder in lines, and sum keeps
			// that key's running total.
			var at = new Dictionary<string, int>();
			foreach (ProgressionStep s in plan.Steps)
			{
				if (s.Kind == ProgressionStepKind.NeedHelp || s.Kind == ProgressionStepKind.NeedStation
					|| s.Kind == ProgressionStepKind.UseExistingStock) continue;
				if (s.Kind != ProgressionStepKind.Harvest)
				{
					lines.Add(Phrase(s, n));
					continue;
				}
				// Harvest steps merge only when item, tool skill and level all match; a difference
				// in any of them keeps the steps on separate lines.
				string k = s.Item + "|" + s.Where + "|" + s.Level.ToString(CultureInfo.InvariantCulture);
				// A repeated key only adds to the total, so the merged line stays where the key
				// first appeared. Example: harvesting 10 and then 5 of one item with the same tool
				// and level gives a single line with 15.
				if (at.ContainsKey(k)) sum[k] += s.Amount;
				else { at[k] = lines.Count; sum[k] = s.Amount; lines.Add(k); }
			}
			foreach (KeyValuePair<string, int> p in at)
			{
				// The lookup always finds a step, because each key was built from a harvest step
				// in this same list. The sample only supplies the item, tool and level.
				ProgressionStep sample = plan.Steps.First(x => x.Kind == ProgressionStepKind.Harvest
					&& x.Item + "|" + x.Where + "|" + x.Level.ToString(CultureInfo.InvariantCulture) == p.Key);
				// A new step carries the summed amount into Phrase, so the harvest wording is
				// produced in one place.
				lines[p.Value] = Phrase(new ProgressionStep { Kind = ProgressionStepKind.Harvest,
					Item = sample.Item, Where = sample.Where, Level = sample.Level, Amount = sum[p.Key] }, n);
			}
			return lines;
		}

		/// <summary>
		/// Example: with maxChars 360, a 400-character text becomes its first 359 characters plus
		/// "…", 360 in total. At least one character is always kept before the ellipsis.
		/// </summary>
		private static string Cap(string value, int maxChars) =>
			value.Length > maxChars ? value.Substring(0, Math.Max(1, maxChars - 1)) + "…" : value;

		private static string Head(ProgressionPlan plan, Func<string, string> n)
		{
			ProgressionGoal g = plan.Goal;
			// Tool goals show the skill word and minimum tier in place of a mode, amount and item.
			if (g.Kind == ProgressionGoalKind.Tool)
				return CoreText.Format(ProgressionPlanTexts.ToolNeeded, ToolWord(g.ToolSkill), g.ToolTier.ToString(CultureInfo.InvariantCulture));
			// The modes are tested in turn; any mode that matches none of the four comparisons is
			// worded as keeping a stock.
			string mode = CoreText.Text(g.Mode == ProgressionQuantityMode.NewUnits
				? ProgressionPlanTexts.ModeHarvest
				: g.Mode == ProgressionQuantityMode.Craft ? ProgressionPlanTexts.ModeCraft
				: g.Mode == ProgressionQuantityMode.Deliver ? ProgressionPlanTexts.ModeBring
				: g.Mode == ProgressionQuantityMode.TargetStock ? ProgressionPlanTexts.ModeRaiseStock
				: ProgressionPlanTexts.ModeKeep);
			// Example: Craft mode with quantity 3 gives "Goal: craft 3× " followed by the item
			// name, in English.
			return CoreText.Format(ProgressionPlanTexts.Goal, mode,
				g.Quantity.ToString(CultureInfo.InvariantCulture), n(g.Item));
		}

		private static string Phrase(ProgressionStep s, Func<string, string> n)
		{
			string amount = s.Amount.ToString(CultureInfo.InvariantCulture) + "× " + n(s.Item);
			switch (s.Kind)
			{
				case ProgressionStepKind.Harvest:
					// Shows the tool skill id without passing it through the name function,
					// together with its minimum level, as in "(Pickaxes≥2)". The parentheses are
					// left out when Where is empty.
					return CoreText.Format(ProgressionPlanTexts.StepHarvest, amount)
						+ (s.Where.Length > 0 ? " (" + s.Where + "≥" + s.Level.ToString(CultureInfo.InvariantCulture) + ")" : "");
				case ProgressionStepKind.Smelt:
					// Smelt and craft steps name their station through Station, so the name
					// function and the level suffix both apply.
					return CoreText.Format(ProgressionPlanTexts.StepSmelt, amount) + (s.Where.Length > 0 ? " (" + Station(s, n) + ")" : "");
				case ProgressionStepKind.Craft:
					return CoreText.Format(ProgressionPlanTexts.StepCraft, amount) + (s.Where.Length > 0 ? " (" + Station(s, n) + ")" : "");
				case ProgressionStepKind.Scout:
					// Scout steps show only the item, with no amount.
					return CoreText.Format(ProgressionPlanTexts.StepScout, n(s.Item));
				case ProgressionStepKind.Deliver:
					return CoreText.Format(ProgressionPlanTexts.StepDeliver, amount);
				default:
					// Any other step kind falls back to its reason text.
					return s.Reason;
			}
		}

		internal static string Station(ProgressionStep s, Func<string, string> n) =>
			n(s.Where) + LevelSuffix(s.Level);

		/// <summary>
		/// A level of zero or below adds nothing; level 2 adds a space and the formatted level, as
		/// in " lvl 2".
		/// </summary>
		internal static string LevelSuffix(int level) =>
			level <= 0 ? "" : " " + CoreText.Format(ProgressionPlanTexts.Level, level.ToString(CultureInfo.InvariantCulture));

		/// <summary>
		/// Only "Pickaxes" and "Axes" are translated; any other skill string is shown unchanged.
		/// </summary>
		internal static string ToolWord(string skill) =>
			skill == "Pickaxes" ? CoreText.Text(ProgressionPlanTexts.ToolPickaxe)
			: skill == "Axes" ? CoreText.Text(ProgressionPlanTexts.ToolAxe) : skill;
	}
}
