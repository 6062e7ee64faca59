/*
 * Holds the wording that ProgressionPlanText puts together into a plan summary, each CoreLine
 * pairing a key with a Russian and an English text. Standalone sentences end with a stop because
 * Describe joins them with single spaces. Goal and ToolNeeded have no stop because Describe
 * appends ". " or ": " after the heading. The mode words fill Goal's first slot, the Step lines
 * become the items of Chain, Level feeds the station level suffix, and the two tool words replace
 * the "Pickaxes" and "Axes" skill ids.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>
	/// Строки пересказа плана производства.
	/// </summary>
	public static class ProgressionPlanTexts
	{
		/// <summary>
		/// Describe uses SatisfiedNothing when the plan has no steps and SatisfiedHeld otherwise.
		/// </summary>
		public static readonly CoreLine SatisfiedNothing = new CoreLine(
			"core.plan.satisfied.nothing", "Нужное уже есть.", "Everything needed is already there.");

		public static readonly CoreLine SatisfiedHeld = new CoreLine(
			"core.plan.satisfied.held", "Нужное уже у меня.", "I already hold what is needed.");

		public static readonly CoreLine NeedsHelp = new CoreLine(
			"core.plan.needshelp", "Сам не изготовлю: нужна помощь.",
			"I cannot craft this myself: I need help.");

		public static readonly CoreLine NeedsStation = new CoreLine(
			"core.plan.needsstation", "Не хватает станции.", "A station is missing.");

		public static readonly CoreLine NeedsScout = new CoreLine(
			"core.plan.needsscout", "Нужна разведка источника.", "The source has to be scouted.");

		public static readonly CoreLine CalculationOnly = new CoreLine(
			"core.plan.calculation", "Расчёт, не исполнение: цепочку сам пока не запускаю.",
			"This is a calculation, not an execution: I am not starting the chain yet.");

		/// <summary>
		/// {0} receives the reason of one NeedHelp step, and each such step gets its own sentence.
		/// </summary>
		public static readonly CoreLine Blocker = new CoreLine(
			"core.plan.blocker", "Блок: {0}.", "Blocker: {0}.");

		public static readonly CoreLine StationNeeded = new CoreLine(
			"core.plan.stationneeded", "Нужна станция {0}.", "Station needed: {0}.");

		/// <summary>
		/// {0} is a comma-separated list of at most three reserved items.
		/// </summary>
		public static readonly CoreLine Reserved = new CoreLine(
			"core.plan.reserved", "Под резервом: {0}.", "Reserved: {0}.");

		public static readonly CoreLine ChestsNotChecked = new CoreLine(
			"core.plan.chestsnotchecked", "Сундуки не проверялись.", "Chests were not checked.");

		/// <summary>
		/// {0} is the number of pruned branches.
		/// </summary>
		public static readonly CoreLine PrunedAlternatives = new CoreLine(
			"core.plan.pruned", "Часть альтернатив ({0}) не разобрана: предел поиска.",
			"Some alternatives ({0}) were not examined: search limit.");

		/// <summary>
		/// {0} holds the work phrases joined with " → ".
		/// </summary>
		public static readonly CoreLine Chain = new CoreLine(
			"core.plan.chain", "Цепочка: {0}.", "Chain: {0}.");

		/// <summary>
		/// {0} lists entries of the form "amount× item", separated by commas.
		/// </summary>
		public static readonly CoreLine FromStock = new CoreLine(
			"core.plan.fromstock", "Из запаса: {0}.", "From stock: {0}.");

		public static readonly CoreLine ToolNeeded = new CoreLine(
			"core.plan.toolneeded", "Нужен инструмент: {0} уровня не ниже {1}",
			"Tool needed: {0} of level {1} or higher");

		/// <summary>
		/// Takes its arguments in order: the mode word, the quantity and the item name, giving text
		/// such as "Goal: bring 5× item".
		/// </summary>
		public static readonly CoreLine Goal = new CoreLine(
			"core.plan.goal", "Цель: {0} {1}× {2}", "Goal: {0} {1}× {2}");

		public static readonly CoreLine ModeHarvest = new CoreLine(
			"core.plan.mode.harvest", "добыть", "harvest");

		public static readonly CoreLine ModeCraft = new CoreLine(
			"core.plan.mode.craft", "создать", "craft");

		public static readonly CoreLine ModeBring = new CoreLine(
			"core.plan.mode.bring", "принести", "bring");

		/// <summary>
		/// Worded to come right before the quantity, as in "raise the stock to 20× item".
		/// </summary>
		public static readonly CoreLine ModeRaiseStock = new CoreLine(
			"core.plan.mode.raise", "довести запас до", "raise the stock to");

		/// <summary>
		/// Also serves as the fallback for any mode that Head does not match.
		/// </summary>
		public static readonly CoreLine ModeKeep = new CoreLine(
			"core.plan.mode.keep", "поддерживать", "keep");

		public static readonly CoreLine StepHarvest = new CoreLine(
			"core.plan.step.harvest", "добыть {0}", "harvest {0}");

		public static readonly CoreLine StepSmelt = new CoreLine(
			"core.plan.step.smelt", "выплавить {0}", "smelt {0}");

		public static readonly CoreLine StepCraft = new CoreLine(
			"core.plan.step.craft", "создать {0}", "craft {0}");

		public static readonly CoreLine StepScout = new CoreLine(
			"core.plan.step.scout", "найти источник {0}", "find a source of {0}");

		public static readonly CoreLine StepDeliver = new CoreLine(
			"core.plan.step.deliver", "передать {0}", "hand over {0}");

		/// <summary>
		/// LevelSuffix puts a space before this text when attaching it to a station name.
		/// </summary>
		public static readonly CoreLine Level = new CoreLine(
			"core.plan.level", "ур.{0}", "lvl {0}");

		public static readonly CoreLine ToolPickaxe = new CoreLine(
			"core.plan.tool.pickaxe", "кирка", "pickaxe");

		public static readonly CoreLine ToolAxe = new CoreLine(
			"core.plan.tool.axe", "топор", "axe");

		/// <summary>
		/// Static initialisers run in textual order, so every entry above is already assigned when
		/// CoreText.Collect receives this type.
		/// </summary>
		public static readonly CoreLine[] All =
			CoreText.Collect(typeof(ProgressionPlanTexts));
	}
}
