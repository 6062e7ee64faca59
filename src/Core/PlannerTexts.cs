/*
 * Holds the planner's user-facing messages as static CoreLine entries, each pairing a stable key
 * with a Russian and an English text. The markers {0}, {1} and {2} are placeholders filled when a
 * line is formatted, so the number and order of arguments at the call site must match the marker
 * numbers. Most entries are full sentences. Several are lowercase fragments with no final stop,
 * which only read well when placed inside another message. The All array at the end is built from
 * this type after every entry above it has been assigned.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
	/// <summary>
	/// Сообщения планировщика производства. Стабильные машинные коды остаются в признаках и шагах
	/// плана; эти строки описывают только текст для пользователя.
	/// </summary>
	public static class PlannerTexts
	{
		/// <summary>
		/// One message covers three separate causes, so the text does not say whether the item, the
		/// amount or the mode was out of bounds.
		/// </summary>
		public static readonly CoreLine InvalidGoal = new CoreLine(
			"core.planner.invalidgoal",
			"Цель некорректна: предмет, количество или режим вне допустимых границ",
			"The goal is invalid: the item, amount or mode is outside the allowed limits");

		public static readonly CoreLine InvalidBudget = new CoreLine(
			"core.planner.invalidbudget",
			"Бюджет планирования некорректен",
			"The planning budget is invalid");

		public static readonly CoreLine MaintainUnsupported = new CoreLine(
			"core.planner.maintain",
			"Поддержание запаса — длительная роль, а не конечный план; сначала нужен конечный целевой запас",
			"Keeping a stock is an ongoing role, not a finite plan; a finite target stock is needed first");

		/// <summary>
		/// {0} receives the item, and the message reports the lookup failure instead of putting
		/// another goal in its place.
		/// </summary>
		public static readonly CoreLine UnknownItem = new CoreLine(
			"core.planner.unknownitem",
			"Предмета {0} нет в данных игры; не выдумываю цель",
			"The item {0} is not in the game data; I do not invent a goal");

		public static readonly CoreLine AlreadyDelivered = new CoreLine(
			"core.planner.alreadydelivered",
			"Нужное количество уже доставлено",
			"The needed amount has already been delivered");

		public static readonly CoreLine StockReached = new CoreLine(
			"core.planner.stockreached",
			"Целевой запас уже достигнут",
			"The target stock has already been reached");

		public static readonly CoreLine HandOver = new CoreLine(
			"core.planner.handover",
			"Передать итог по поручению только после реального подтверждения",
			"Hand over the result for the order only after real confirmation");

		/// <summary>
		/// {0} receives the reason planning stopped. The limit lines below (SearchLimit, NodeLimit,
		/// TimeLimit and the rest) are lowercase with no final stop, so they fit into this slot as
		/// fragments.
		/// </summary>
		public static readonly CoreLine BudgetExhausted = new CoreLine(
			"core.planner.budget",
			"Бюджет планирования исчерпан: {0}. Нужно сузить цель или подтвердить расширение лимита",
			"The planning budget is exhausted: {0}. Narrow the goal or confirm raising the limit");

		/// <summary>
		/// Unlike the numbered limits below, this one has no placeholder and is a bare fragment.
		/// </summary>
		public static readonly CoreLine SearchLimit = new CoreLine(
			"core.planner.searchlimit",
			"лимит поиска",
			"search limit");

		/// <summary>
		/// Same wording as the satisfied lines in ProgressionPlanTexts, but without the final stop
		/// and under different keys. ProgressionPlanText.Describe uses the other pair, not these.
		/// </summary>
		public static readonly CoreLine SatisfiedNothing = new CoreLine(
			"core.planner.satisfied.nothing",
			"Нужное уже есть",
			"Everything needed is already there");

		public static readonly CoreLine SatisfiedHeld = new CoreLine(
			"core.planner.satisfied.held",
			"Нужное уже у меня",
			"I already hold what is needed");

		public static readonly CoreLine Computed = new CoreLine(
			"core.planner.computed",
			"Цепочка рассчитана; исполнение этого плана ещё не запущено",
			"The chain is calculated; this plan has not been started yet");

		public static readonly CoreLine NodeLimit = new CoreLine(
			"core.planner.nodelimit",
			"лимит узлов {0}",
			"node limit {0}");

		/// <summary>
		/// {0} is a number of milliseconds.
		/// </summary>
		public static readonly CoreLine TimeLimit = new CoreLine(
			"core.planner.timelimit",
			"время планирования больше {0} мс",
			"planning time over {0} ms");

		public static readonly CoreLine StepLimit = new CoreLine(
			"core.planner.steplimit",
			"лимит шагов {0}",
			"step limit {0}");

		public static readonly CoreLine DepthLimit = new CoreLine(
			"core.planner.depthlimit",
			"глубина цепочки больше {0}",
			"chain depth over {0}");

		public static readonly CoreLine QuantityLimit = new CoreLine(
			"core.planner.quantitylimit",
			"количество {0} больше допустимого предела",
			"the amount of {0} is over the allowed limit");

		/// <summary>
		/// Takes two numbers: in the English text the first appears before "of" and the second
		/// after it.
		/// </summary>
		public static readonly CoreLine AlternativesLimit = new CoreLine(
			"core.planner.alternativeslimit",
			"лимит поиска альтернатив: узлов {0} из {1}",
			"alternatives search limit: {0} of {1} nodes");

		public static readonly CoreLine CraftBatchLimit = new CoreLine(
			"core.planner.batchlimit",
			"партий изготовления больше {0}",
			"crafting batches over {0}");

		/// <summary>
		/// {0} is the requested harvest volume and {1} the limit it went past.
		/// </summary>
		public static readonly CoreLine HarvestLimit = new CoreLine(
			"core.planner.harvestlimit",
			"объём добычи {0} больше лимита {1}",
			"harvest volume {0} is over the limit {1}");

		public static readonly CoreLine HaveInPack = new CoreLine(
			"core.planner.haveinpack",
			"Уже есть у меня",
			"Already in my pack");

		public static readonly CoreLine HaveInStorage = new CoreLine(
			"core.planner.haveinstorage",
			"Есть в разрешённом хранилище",
			"Available in a permitted storage");

		/// <summary>
		/// Unlike HaveInStorage, this marks stock known only from memory, so the text asks for the
		/// contents to be rechecked before anything is taken.
		/// </summary>
		public static readonly CoreLine HaveByMemory = new CoreLine(
			"core.planner.havebymemory",
			"Есть по памяти: перед взятием перепроверить содержимое",
			"Known from memory: recheck the contents before taking");

		/// <summary>
		/// A lowercase fragment, like the limit lines, meant to sit inside a longer sentence.
		/// </summary>
		public static readonly CoreLine ProtectedByReserve = new CoreLine(
			"core.planner.protected",
			"имеющееся защищено резервом",
			"what I hold is protected by a reserve");

		/// <summary>
		/// {1} follows {0} with no space between them, so any separator has to be part of the
		/// second argument.
		/// </summary>
		public static readonly CoreLine NoWayToGet = new CoreLine(
			"core.planner.noway",
			"В данных игры нет способа получить {0}{1}",
			"The game data has no way to obtain {0}{1}");

		/// <summary>
		/// {0} receives the cycle written with arrows, where each arrow points from an item to the
		/// item it needs.
		/// </summary>
		public static readonly CoreLine DependencyCycle = new CoreLine(
			"core.planner.cycle",
			"Цикл зависимостей без выхода: {0} (стрелка: для левого нужен правый). Нет готового запаса, другого источника или другого инструмента; нужна помощь или готовый предмет",
			"A dependency cycle with no way out: {0} (arrow: the left one needs the right one). There is no ready stock, no other source and no other tool; help or a ready item is needed");

		/// <summary>
		/// Takes three arguments in order: the station, the level that exists, and the level
		/// required.
		/// </summary>
		public static readonly CoreLine StationTooLow = new CoreLine(
			"core.planner.stationlow",
			"Станция {0} есть только уровня {1}, нужен {2}",
			"The {0} station is only level {1}, level {2} is needed");

		/// <summary>
		/// {0} is the station and {1} the level required.
		/// </summary>
		public static readonly CoreLine StationNone = new CoreLine(
			"core.planner.stationnone",
			"Нужна станция {0} уровня {1}: рядом с работой её нет",
			"A {0} station of level {1} is needed: there is none near the work");

		public static readonly CoreLine NotByTool = new CoreLine(
			"core.planner.notbytool",
			"{0} добывается не инструментом (с существ или иным способом): цепочка этого не исполняет, нужна помощь игрока",
			"{0} is not obtained with a tool (from creatures or otherwise): the chain does not do this, the player's help is needed");

		public static readonly CoreLine SourceExhausted = new CoreLine(
			"core.planner.exhausted",
			"Известный источник {0} исчерпан; нужен другой источник или сведения",
			"The known source of {0} is exhausted; another source or information is needed");

		public static readonly CoreLine SourceUnknown = new CoreLine(
			"core.planner.sourceunknown",
			"Источник {0} мне не известен: нужна ограниченная разведка или сведения от игрока",
			"I do not know a source of {0}: limited scouting or information from the player is needed");

		/// <summary>
		/// Formats the skill and minimum tier as "skill≥tier", the same compact shape
		/// ProgressionPlanText uses for harvest steps.
		/// </summary>
		public static readonly CoreLine ToolLabel = new CoreLine(
			"core.planner.toollabel",
			"инструмент {0}≥{1}",
			"tool {0}≥{1}");

		public static readonly CoreLine NoToolCandidate = new CoreLine(
			"core.planner.notool",
			"В данных игры нет инструмента {0} уровня не ниже {1}",
			"The game data has no {0} tool of level {1} or higher");

		/// <summary>
		/// Static field initialisers run in textual order, so with this array below every entry,
		/// each CoreLine above is already assigned when CoreText.Collect runs. If the array were
		/// moved higher, the fields after it would still be null at that point.
		/// </summary>
		public static readonly CoreLine[] All =
			CoreText.Collect(typeof(PlannerTexts));
	}
}
