using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Translates a refused build part into a small, honest, reviewable account of what is missing.
    // Pure planning + formatting: every reading of the world rides in this input, so the evaluation
    // below is testable without a game session.
    public sealed class BuildingPrerequisiteInput
    {
        public BuildingToolState Tool;
        public string ToolItem = "";                    // hammer
        public BuildingStationState Station;
        public string StationName = "";                 // display name of the required station
        public float StationRange;                      // the station's own build radius
        public float StationDistance;                   // nearest station of the required type, from the site centre
        public int MaterialNeed, MaterialHave;          // required resource amount at this site, held by the NPC
        public bool MaterialCheated;                    // native metadata, never laundered into a fake success
        public string MaterialItem = "";                // resource item the part would consume upfront
        public List<ProgressionIngredient> StationCost = new List<ProgressionIngredient>(); // the station's single-step recipe
        public ProgressionSnapshot Snapshot;            // the NPC's current inventory+equipment
        public IRecipeCatalog Catalog;                  // recipes read from the game's own tables
        public Func<string, string> Name;               // display names; identity if missing
    }

    // Why things are missing, and the shortest honest plan to fix it. Short is small enough for the
    // bounded status/lifecycle queues; Detail carries the recipe quantities underneath it.
    public sealed class BuildingPrerequisiteReport
    {
        public BuildingMissing Missing;
        public bool Ready { get { return Missing == BuildingMissing.None; } }
        public string Short = "";                        // one line, built as "Не хватает: …."
        public string Detail = "";                       // the rest: "… Рецепт …, источник …"
    }

    public static class BuildingPrerequisites
    {
        /// <summary>
        /// Short and Detail are cut to these limits with a trailing ellipsis, so each stays within
        /// its budget.
        /// </summary>
        public const int ShortLimit = 200;               // status.text budget, bounded with quota
        public const int DetailLimit = 760;
        public const int RecipeLimit = 230;
        public const int PlanningMilliseconds = 30;
        public const float StationSearchRadius = 60;     // the nearest station we tell the commander about

        // Tool, station and materials are independent and all fixable before the site can be built:
        // collapsing them into the first one would send the commander after a second trip that
        // rebuilds the plan from empty hands.
        public static BuildingPrerequisiteReport Evaluate(BuildingPrerequisiteInput input)
        {
            if (input == null) throw new ArgumentNullException("input");
            // A missing name lookup shows raw item ids.
            var name = input.Name ?? (x => x);
            var report = new BuildingPrerequisiteReport();
            var detail = new StringBuilder();
            var needed = new List<string>();
            // Any tool state other than Ready counts as missing. Broken gets its own wording so
            // the commander repairs rather than crafts.
            if (input.Tool != BuildingToolState.Ready)
            {
                report.Missing |= BuildingMissing.Tool;
                needed.Add(input.Tool == BuildingToolState.Broken ? "исправный молоток (прежний сломан)" : "молоток");
                detail.Append(input.Tool == BuildingToolState.Broken
                    ? "Молоток сломан: прочности не хватает на установку, нужен ремонт или новый."
                    : "Нет собственного молотка: он должен быть в моей правой руке при установке.");
                detail.Append(' ').Append(Recipe(input, input.ToolItem, 1, ProgressionQuantityMode.Craft, "Рецепта молотка в данных игры не нашёл."));
            }
            // Only Missing and TooFar count; every other station state passes.
            if (input.Station == BuildingStationState.Missing || input.Station == BuildingStationState.TooFar)
            {
                report.Missing |= BuildingMissing.Station;
                var station = input.StationName.Length > 0 ? input.StationName : "рабочая станция";
                needed.Add("станция «" + station + "» у места стройки");
                if (detail.Length > 0) detail.Append(' ');
                // The distance sentence needs a known positive distance. Otherwise even TooFar
                // falls back to the search-radius wording.
                if (input.Station == BuildingStationState.TooFar && input.StationDistance > 0f)
                    detail.Append("Ближайшая станция «").Append(station).Append("» в ").Append(Meters(input.StationDistance))
                        .Append(" м, а её радиус стройки ").Append(Meters(input.StationRange)).Append(" м: сдвинь план к ней или поставь станцию ближе.");
                else detail.Append("Рядом с местом стройки нет станции «").Append(station).Append("» (искал в ").Append(Meters(StationSearchRadius)).Append(" м).");
                detail.Append(StationRecipe(input, name)).Append(" Станцию сам не строю: поставь её, затем подтверди план.");
            }
            // Cheated takes precedence. When it is set, no shortage is reported even if the amount
            // needed exceeds the amount held.
            if (input.MaterialCheated)
            {
                report.Missing |= BuildingMissing.Cheated;
                // Explicit and separate: cheated does not check an honestly missing-amount row,
                // because the commander must not read this as a shortage or an inventory failure.
                needed.Add("обычные материалы (cheated не принимаются)");
                if (detail.Length > 0) detail.Append(' ');
                detail.Append("Материалы помечены игрой как cheated; такие не используются для стройки.");
            }
            else if (input.MaterialNeed > input.MaterialHave)
            {
                report.Missing |= BuildingMissing.Material;
                // A negative held count is treated as zero. For example, with 10 needed and -3
                // held, 10 are reported missing, not 13.
                var absent = input.MaterialNeed - Math.Max(0, input.MaterialHave);
                var material = input.MaterialItem.Length > 0 ? name(input.MaterialItem) : "материалы";
                needed.Add(material + " " + absent.ToString(CultureInfo.InvariantCulture));
                if (detail.Length > 0) detail.Append(' ');
                detail.Append("Материалов не хватает: ").Append(material).Append(" нужно ").Append(input.MaterialNeed.ToString(CultureInfo.InvariantCulture))
                    .Append(", у меня ").Append(Math.Max(0, input.MaterialHave).ToString(CultureInfo.InvariantCulture)).Append(".");
                // The planner is asked only for the missing units, as new units rather than a
                // total.
                detail.Append(' ').Append(Recipe(input, input.MaterialItem, absent, ProgressionQuantityMode.NewUnits, "Источник материала в данных игры не нашёл."));
            }
            // A ready report keeps Short and Detail empty.
            if (report.Missing == BuildingMissing.None) return report;
            report.Short = Cap("Не хватает: " + string.Join("; ", needed) + ".", ShortLimit);
            report.Detail = Cap(detail.ToString().Trim(), DetailLimit);
            return report;
        }

        // One planner sentence; an unreachable solution or a broken table degrades to a short,
        // honest line rather than an exception out of the status path.
        static string Recipe(BuildingPrerequisiteInput input, string item, int amount, ProgressionQuantityMode mode, string unknown)
        {
            // Returns the fallback line without planning when there is no catalog, no item or no
            // positive amount.
            if (input.Catalog == null || item.Length == 0 || amount < 1) return unknown;
            try
            {
                var goal = ProgressionGoal.ForItem(item, amount, mode);
                // Without a snapshot, planning proceeds as if no containers were observed.
                var snap = input.Snapshot ?? new ProgressionSnapshot { ContainersObserved = false };
                var plan = ProgressionPlanner.Plan(goal, snap, input.Catalog, new ProgressionBudget { MaxPlanningMilliseconds = PlanningMilliseconds });
                return ProgressionPlanText.Describe(plan, input.Name, RecipeLimit);
            }
            catch (Exception) { return unknown; }
        }

        static string StationRecipe(BuildingPrerequisiteInput input, Func<string, string> name)
        {
            // Both results start with a space because they are appended straight after a sentence.
            if (input.StationCost == null || input.StationCost.Count == 0) return " Рецепт станции в таблице игры не прочитан.";
            var items = input.StationCost.Where(i => i != null && i.Item.Length > 0 && i.Amount > 0)
                .Select(i => i.Amount.ToString(CultureInfo.InvariantCulture) + "× " + name(i.Item)).ToList();
            return items.Count == 0 ? " Рецепт станции в таблице игры не прочитан."
                : " Рецепт станции из игры: " + string.Join(", ", items) + ".";
        }

        static string Meters(float value)
        {
            // NaN, infinity and negative values print as 0, and values round to whole metres, so
            // 12.6 prints as 13.
            return (float.IsNaN(value) || float.IsInfinity(value) || value < 0 ? 0 : value).ToString("0", CultureInfo.InvariantCulture);
        }

        static string Cap(string value, int maximum)
        {
            // The result is exactly maximum characters long, ellipsis included. A 250-character
            // Short becomes 199 characters plus the ellipsis.
            return value.Length <= maximum ? value : value.Substring(0, Math.Max(1, maximum - 1)) + "\u2026";
        }
    }
}
