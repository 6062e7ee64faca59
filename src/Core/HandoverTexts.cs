/*
 * Holds every line of the give/take dialogue as a CoreLine with a key, a Russian text and an
 * English text, which ItemHandoverText fills with names, phrases and numbers. The refusal and
 * failure lines each end by saying nothing was handed over. The lines that open with a space are
 * written to follow another sentence, the way Moved appends OnlyHad to its result line.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Text catalogue of the item hand-over (<see cref="ItemHandoverText"/>), listed in
    /// <see cref="CoreRootCatalog"/>. {0} and {1} are filled as each line says.
    /// </summary>
    public static class HandoverTexts
    {
        /// <summary>
        /// Has no placeholder; ItemHandoverText.Busy shows it as plain text.
        /// </summary>
        public static readonly CoreLine Busy = new CoreLine("core.handover.busy",
            "Сейчас не могу передать: подойди ближе или подожди. Ничего не передано.",
            "I cannot hand anything over right now: come closer or wait. Nothing was handed over.");
        /// <summary>{0}: the phrase.</summary>
        public static readonly CoreLine UnknownItem = new CoreLine("core.handover.unknown",
            "Не знаю такой вещи: «{0}». Ничего не передано.",
            "I do not know an item called \"{0}\". Nothing was handed over.");
        /// <summary>
        /// Here and in the next line, {0} is the phrase the player used, the same as in
        /// UnknownItem; ItemHandoverText passes that phrase straight to the format.
        /// </summary>
        public static readonly CoreLine CompanionHasNone = new CoreLine("core.handover.npcnone",
            "У меня нет «{0}». Ничего не передано.",
            "I have no \"{0}\". Nothing was handed over.");
        public static readonly CoreLine PlayerHasNone = new CoreLine("core.handover.playernone",
            "У тебя нет «{0}», которое можно отдать. Ничего не передано.",
            "You have no \"{0}\" you can give. Nothing was handed over.");
        /// <summary>
        /// Also serves as the fallback reply in ItemHandoverText.Refusal for any refusal that has
        /// no line of its own, HandoverRefusal.None included.
        /// </summary>
        public static readonly CoreLine Nothing = new CoreLine("core.handover.nothing",
            "Ничего не передано.",
            "Nothing was handed over.");
        /// <summary>{0}: the item's name.</summary>
        public static readonly CoreLine QuestItem = new CoreLine("core.handover.quest",
            "{0} — особая вещь, её не отдаю. Ничего не передано.",
            "{0} is a special item; I keep it. Nothing was handed over.");
        /// <summary>
        /// Here and in the three lines after it, {0} is the item's name as ItemHandoverText.Refusal
        /// passes it.
        /// </summary>
        public static readonly CoreLine EquippedInFight = new CoreLine("core.handover.fight",
            "{0} у меня в руках, а мы в бою. Ничего не передано.",
            "I am holding {0} and we are fighting. Nothing was handed over.");
        public static readonly CoreLine NeededForTask = new CoreLine("core.handover.task",
            "{0} — мой последний рабочий инструмент, он нужен для задачи. Ничего не передано.",
            "{0} is my last working tool and my task needs it. Nothing was handed over.");
        /// <summary>
        /// Matches the rule in ItemHandoverRules.CompanionRefusal that worn gear the order neither
        /// named nor pointed at stays with the companion.
        /// </summary>
        public static readonly CoreLine EquippedGear = new CoreLine("core.handover.worn",
            "{0} на мне; назови её прямо, если нужна. Ничего не передано.",
            "I am wearing {0}; name it directly if you need it. Nothing was handed over.");
        /// <summary>
        /// Chosen for HandoverRefusal.FoodReserve in ItemHandoverText.Refusal.
        /// </summary>
        public static readonly CoreLine FoodReserve = new CoreLine("core.handover.food",
            "{0} — мой запас еды. Ничего не передано.",
            "{0} is my food reserve. Nothing was handed over.");
        /// <summary>{0}: the list of names and counts.</summary>
        public static readonly CoreLine GaveYou = new CoreLine("core.handover.gave",
            "Держи: {0}.",
            "Here you go: {0}.");
        /// <summary>
        /// Takes the same {0} list as GaveYou; ItemHandoverText.Moved picks this line when the
        /// items came from the player.
        /// </summary>
        public static readonly CoreLine TookFromYou = new CoreLine("core.handover.took",
            "Взял: {0}.",
            "Taken: {0}.");
        /// <summary>{0}: the number asked; {1}: how many there were.</summary>
        public static readonly CoreLine OnlyHad = new CoreLine("core.handover.onlyhad",
            " Просил {0}, было только {1}.",
            " You asked for {0}; there were only {1}.");
        /// <summary>{0}: units kept; {1}: the reserve per stack.</summary>
        public static readonly CoreLine FoodKept = new CoreLine("core.handover.foodkept",
            " {0} шт. еды оставил себе (запас {1}).",
            " I kept {0} food for myself (reserve {1}).");
        /// <summary>{0}: units of other kinds left.</summary>
        public static readonly CoreLine OtherKinds = new CoreLine("core.handover.otherkinds",
            " Других похожих вещей осталось {0} шт.: назови их, если нужны.",
            " {0} of other similar items stay: name them if you need them.");
        /// <summary>{0}: units moved this time; {1}: the stack limit.</summary>
        public static readonly CoreLine StacksCapped = new CoreLine("core.handover.capped",
            " За раз передаю не больше {1} стопок ({0} шт.); повтори за остальным.",
            " I hand over at most {1} stacks at a time ({0} this time); ask again for the rest.");
        /// <summary>{0}: what moved; {1}: why the rest did not.</summary>
        public static readonly CoreLine Partial = new CoreLine("core.handover.partial",
            "{0} Остальное не передано: {1}",
            "{0} The rest was not handed over: {1}");

        /// <summary>
        /// Static readonly fields are initialised in textual order, so every line above is already
        /// set when Collect runs; moving All higher would run Collect before the lines below it
        /// exist.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(HandoverTexts));
    }
}
