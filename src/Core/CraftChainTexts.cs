/*
 * Holds every sentence and fragment the crafting-chain reply can speak, each as a CoreLine with a
 * key, a Russian wording and an English wording. CraftChainReply picks them by field and fills the
 * numbered placeholders through CoreText.Format. The two wordings of one line may place
 * placeholders in different orders, so the index decides what goes where, not the position in the
 * text.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// User-visible chain-proposal wording. Separate file so translators only change prose.
    /// </summary>
    public static class CraftChainTexts
    {
        /// <summary>
        /// {0} is the goal quantity as an invariant number and {1} the item's display name.
        /// </summary>
        public static readonly CoreLine Goal = new CoreLine("core.craftreply.goal",
            "Цель: создать {0}× {1}.", "Goal: craft {0}× {1}.");
        /// <summary>
        /// {0} is the plan's reason, followed directly by a new sentence with only a space between
        /// them.
        /// </summary>
        public static readonly CoreLine CannotDo = new CoreLine("core.craftreply.cannotdo",
            "Так не получится: {0} Ничего не запущено.", "That will not work: {0} Nothing was started.");
        /// <summary>
        /// {0} is a comma-separated list of "N× name" entries from the pack.
        /// </summary>
        public static readonly CoreLine HaveBag = new CoreLine("core.craftreply.have.bag",
            "в рюкзаке {0}", "{0} in my pack");
        /// <summary>
        /// {0} is the chest name and {1} its item list; the English wording puts the list first.
        /// </summary>
        public static readonly CoreLine HaveChest = new CoreLine("core.craftreply.have.chest",
            "в сундуке {0} {1}", "{1} in chest {0}");
        /// <summary>
        /// Appended after a chest entry when any of its stock steps is marked Verify.
        /// </summary>
        public static readonly CoreLine HaveFromMemory = new CoreLine("core.craftreply.have.memory",
            "(по памяти, перепроверю перед взятием)", "(from memory, I will recheck before taking)");
        public static readonly CoreLine HaveNothing = new CoreLine("core.craftreply.have.nothing",
            "Есть: ничего нужного.", "I have: nothing that is needed.");
        /// <summary>
        /// {0} joins the pack and chest entries with semicolons.
        /// </summary>
        public static readonly CoreLine HaveList = new CoreLine("core.craftreply.have.list",
            "Есть: {0}.", "I have: {0}.");
        /// <summary>
        /// Added only when the plan reports that containers were not observed.
        /// </summary>
        public static readonly CoreLine ChestsNotChecked = new CoreLine("core.craftreply.chestsnotchecked",
            "Разрешённые сундуки не проверялись.", "The permitted chests were not checked.");
        public static readonly CoreLine MissingNothing = new CoreLine("core.craftreply.missing.nothing",
            "Не хватает: ничего, всё есть.", "Missing: nothing, I have it all.");
        public static readonly CoreLine MissingList = new CoreLine("core.craftreply.missing.list",
            "Не хватает: {0}.", "Missing: {0}.");
        /// <summary>
        /// {0} is the station text from ProgressionPlanText.Station; the not-found form below is
        /// chosen when a NeedStation step names the same station.
        /// </summary>
        public static readonly CoreLine StationFound = new CoreLine("core.craftreply.station.found",
            "{0} — найдена", "{0} — found");
        public static readonly CoreLine StationMissing = new CoreLine("core.craftreply.station.missing",
            "{0} — не найдена", "{0} — not found");
        public static readonly CoreLine NoStationNeeded = new CoreLine("core.craftreply.station.none",
            "Станция не нужна.", "No station is needed.");
        /// <summary>
        /// The found and not-found entries are joined with commas inside {0}.
        /// </summary>
        public static readonly CoreLine StationList = new CoreLine("core.craftreply.station.list",
            "Станция: {0}.", "Station: {0}.");
        /// <summary>
        /// {0} is the tool word for the harvest skill and {1} the minimum tier; held, will be
        /// crafted and none are checked in that order.
        /// </summary>
        public static readonly CoreLine ToolHeld = new CoreLine("core.craftreply.tool.held",
            "{0} ≥{1} — есть", "{0} ≥{1} — I have one");
        public static readonly CoreLine ToolWillCraft = new CoreLine("core.craftreply.tool.willcraft",
            "{0} ≥{1} — будет изготовлен", "{0} ≥{1} — will be crafted");
        public static readonly CoreLine ToolMissing = new CoreLine("core.craftreply.tool.missing",
            "{0} ≥{1} — нет", "{0} ≥{1} — none");
        /// <summary>
        /// Used only when some harvest needs a tool; otherwise no tool sentence is spoken.
        /// </summary>
        public static readonly CoreLine ToolList = new CoreLine("core.craftreply.tool.list",
            "Инструмент: {0}.", "Tool: {0}.");
        /// <summary>
        /// Used as the bracketed note of a scout step inside the help list, which is why it is
        /// lower case and has no final stop.
        /// </summary>
        public static readonly CoreLine NoScouting = new CoreLine("core.craftreply.noscouting",
            "источник не найден, разведку дальше сам не веду",
            "no source found; I do not scout any further on my own");
        /// <summary>
        /// Action labels in this list and the two below are joined with semicolons.
        /// </summary>
        public static readonly CoreLine SelfList = new CoreLine("core.craftreply.self",
            "Сам смогу: {0}.", "I can do myself: {0}.");
        public static readonly CoreLine HelpList = new CoreLine("core.craftreply.help",
            "Нужна помощь: {0}.", "I need help with: {0}.");
        /// <summary>
        /// Collects steps whose dependencies were already put in the help list or in this list.
        /// </summary>
        public static readonly CoreLine LaterList = new CoreLine("core.craftreply.later",
            "Потом, когда помощь будет: {0}.", "Later, once help is there: {0}.");
        /// <summary>
        /// {0} is the plan's count of pruned branches, shown only when it is above zero.
        /// </summary>
        public static readonly CoreLine PrunedVariants = new CoreLine("core.craftreply.pruned",
            "Часть вариантов ({0}) не разобрана: предел поиска.", "Some options ({0}) were not examined: search limit.");
        /// <summary>
        /// {0} lists up to three protected conflicts, separated by commas.
        /// </summary>
        public static readonly CoreLine Reserved = new CoreLine("core.craftreply.reserved",
            "Под резервом: {0}.", "Reserved: {0}.");
        /// <summary>
        /// Closes every proposal that did not fail; the quoted commands match the ones
        /// StatusAwaiting quotes.
        /// </summary>
        public static readonly CoreLine Footer = new CoreLine("core.craftreply.footer",
            "Пока это только расчёт, ничего не запущено. Скажи «подтверждаю изготовление», чтобы я начал; «отмени изготовление» — чтобы отказаться.",
            "So far this is only a calculation; nothing has been started. Say \"confirm crafting\" for me to begin, or \"cancel crafting\" to decline.");
        /// <summary>
        /// {0} is the chest name and {1} the "N× name" quantity.
        /// </summary>
        public static readonly CoreLine LabelTake = new CoreLine("core.craftreply.label.take",
            "взять из сундука {0} {1}", "take from chest {0}: {1}");
        /// <summary>
        /// Chosen for harvest steps with a non-empty Where; those with an empty Where use the
        /// pick-up form below.
        /// </summary>
        public static readonly CoreLine LabelHarvestTool = new CoreLine("core.craftreply.label.harvesttool",
            "добыть инструментом {0}", "harvest with a tool: {0}");
        public static readonly CoreLine LabelPickUp = new CoreLine("core.craftreply.label.pickup",
            "подобрать {0}", "pick up {0}");
        public static readonly CoreLine LabelCraft = new CoreLine("core.craftreply.label.craft",
            "изготовить {0}", "craft {0}");
        public static readonly CoreLine LabelSmelt = new CoreLine("core.craftreply.label.smelt",
            "выплавить {0}", "smelt {0}");
        /// <summary>
        /// {0} is the item name only, since scouting carries no amount.
        /// </summary>
        public static readonly CoreLine LabelScout = new CoreLine("core.craftreply.label.scout",
            "найти источник {0}", "find a source of {0}");
        public static readonly CoreLine LabelStation = new CoreLine("core.craftreply.label.station",
            "станция {0}", "station {0}");
        /// <summary>
        /// Status adds a space after this head, then the phase wording and reason.
        /// </summary>
        public static readonly CoreLine StatusHead = new CoreLine("core.craftreply.status.head",
            "Цепочка «создать {0}× {1}»:", "Chain \"craft {0}× {1}\":");
        public static readonly CoreLine StatusAwaiting = new CoreLine("core.craftreply.status.awaiting",
            "жду подтверждения («подтверждаю изготовление»).",
            "waiting for your confirmation (\"confirm crafting\").");
        public static readonly CoreLine StatusRunning = new CoreLine("core.craftreply.status.running",
            "идёт.", "in progress.");
        public static readonly CoreLine StatusPaused = new CoreLine("core.craftreply.status.paused",
            "приостановлена.", "paused.");
        public static readonly CoreLine StatusCancelled = new CoreLine("core.craftreply.status.cancelled",
            "отменена.", "cancelled.");

        /// <summary>
        /// Static initializers run in declaration order, so every line above is already assigned
        /// when the type is handed to Collect; a CoreLine declared below this field would still be
        /// null at that moment.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(CraftChainTexts));
    }
}
