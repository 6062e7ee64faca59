/*
 * Holds the stock-order reply ids and their Russian and English templates, indexed once into an
 * ordinal dictionary when the type is first used. Format looks up an id, asks the caller's
 * translate function for a template given the id and both texts, and formats it with numbered
 * placeholders using the invariant culture. It falls back to the Russian template if the result is
 * empty or malformed, and returns an unknown id unformatted.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    // Stable reply ids and the fixed pair of texts behind each one: the caller formats the id with its
    // arguments, translating it and falling back to the Russian text.
    public static class KeepStockTexts
    {
        /// <summary>
        /// These values are the keys handed to translate, so changing one changes which translation
        /// is found.
        /// </summary>
        public const string Added = "keepstock.set.added";
        public const string Updated = "keepstock.set.updated";
        public const string Unchanged = "keepstock.set.unchanged";
        public const string Full = "keepstock.set.full";
        public const string BadAmount = "keepstock.set.badamount";
        public const string Ask = "keepstock.ask";
        public const string NotFound = "keepstock.notfound";
        public const string Ambiguous = "keepstock.ambiguous";
        public const string Fermenter = "keepstock.fermenter";
        public const string Unsupported = "keepstock.unsupported";
        public const string Unreadable = "keepstock.unreadable";
        public const string SaveFailed = "keepstock.savefailed";
        public const string NotReady = "keepstock.notready";
        public const string StoppedOne = "keepstock.stop.done";
        public const string StopNone = "keepstock.stop.none";
        public const string StopAll = "keepstock.stop.all";
        public const string ListNone = "keepstock.list.none";
        public const string ListLine = "keepstock.list";
        public const string ListItem = "keepstock.list.item";
        public const string ListItemUnknown = "keepstock.list.item.unknown";
        public const string NoteDisabled = "keepstock.note.off";
        public const string NoteChooserDisabled = "keepstock.note.chooseroff";
        public const string NoteNoRight = "keepstock.note.noright";
        public const string NoteNoCook = "keepstock.note.nocook";
        public const string SayDone = "keepstock.say.done";
        public const string SayKept = "keepstock.say.kept";

        // key -> {Ru, En}; the Russian text is the fallback.
        public readonly struct Entry
        {
            public string Key { get; }
            public string Ru { get; }
            public string En { get; }

            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        /// <summary>
        /// Each id appears once. Argument order differs per text: Added takes item, amount, current
        /// count, order count and limit; Updated takes item, new amount and old amount; BadAmount
        /// takes only the upper limit. The Note texts begin with a space so they can follow another
        /// reply directly.
        /// </summary>
        public static readonly Entry[] All = new Entry[]
        {
            new Entry(Added,
                "Буду держать в запасе {1} шт. «{0}» (сейчас {2}): сделаю из того, что лежит в сундуках, откуда мне можно брать, и положу в сундук. Заказов на запас: {3} из {4}.",
                "I will keep {1} {0} stocked (now {2}): I make them from what lies in the chests I may take from and put them into a chest. Stock orders: {3} of {4}."),
            new Entry(Updated,
                "Теперь держу в запасе {1} шт. «{0}» вместо {2}.",
                "Now I keep {1} {0} stocked instead of {2}."),
            new Entry(Unchanged,
                "Я и так держу в запасе {1} шт. «{0}».",
                "I already keep {1} {0} stocked."),
            new Entry(Full,
                "Заказов на запас уже {0}, больше не беру. Отмени один: «перестань держать …».",
                "I already hold {0} stock orders, the most I take. Cancel one first: \"stop keeping ...\"."),
            new Entry(BadAmount,
                "Скажи число от 1 до {0}, например: «держи в запасе 50 стрел». Ничего не сохранено.",
                "Say a number from 1 to {0}, for example \"keep 50 arrows stocked\". Nothing was saved."),
            new Entry(Ask,
                "Сколько держать в запасе «{0}»? Скажи с числом, например: «держи в запасе 20 {0}».",
                "How many {0} should I keep? Say it with a number, for example \"keep 20 {0} stocked\"."),
            new Entry(NotFound,
                "Не знаю, как сделать «{0}»: этого нет ни среди рецептов станций, ни среди блюд стойки и печи. Назови так, как предмет называется в игре. Ничего не сохранено.",
                "I do not know how to make \"{0}\": it is neither among the recipes of the crafting stations nor among the dishes of the cooking rack and the oven. Say it the way the game names it. Nothing was saved."),
            new Entry(Ambiguous,
                "«{0}» подходит к нескольким предметам: {1}. Скажи точнее. Ничего не сохранено.",
                "\"{0}\" matches several items: {1}. Be more exact. Nothing was saved."),
            new Entry(Fermenter,
                "«{0}» бродит в ферментере, а такой запас я пока не держу: заказы на запас делаются на станциях, стойке и в печи. Ничего не сохранено.",
                "{0} ferments in a fermenter, and I do not keep such a stock yet: stock orders are made at crafting stations, the cooking rack and the oven. Nothing was saved."),
            new Entry(Unsupported,
                "«{0}» не сделать обычным рецептом станции (нужен особый рецепт или улучшение). Ничего не сохранено.",
                "\"{0}\" cannot be made with an ordinary station recipe (it needs a special recipe or an upgrade). Nothing was saved."),
            new Entry(Unreadable,
                "Сохранённые заказы на запас не читаются (их сохранила другая версия мода), поэтому я ничего не меняю. «Перестань держать запасы» очистит их.",
                "The saved stock orders cannot be read (another version of the mod saved them), so I change nothing. \"Stop keeping anything stocked\" clears them."),
            new Entry(SaveFailed,
                "Не удалось сохранить заказы на запас: {0}",
                "The stock orders could not be saved: {0}"),
            new Entry(NotReady,
                "Я ещё не готов принять заказ на запас: моё состояние не восстановлено.",
                "I cannot take a stock order yet: my state is not restored."),
            new Entry(StoppedOne,
                "Больше не держу запас «{0}». Заказов на запас осталось: {1}.",
                "I no longer keep {0} stocked. Stock orders left: {1}."),
            new Entry(StopNone,
                "Запас «{0}» я и не держал.",
                "I was not keeping {0} stocked."),
            new Entry(StopAll,
                "Все заказы на запас отменены ({0}).",
                "Every stock order is cancelled ({0})."),
            new Entry(ListNone,
                "Заказов на запас нет. Скажи, например: «держи в запасе 50 стрел».",
                "There are no stock orders. Say for example \"keep 50 arrows stocked\"."),
            new Entry(ListLine,
                "Держу в запасе: {0}.",
                "I keep stocked: {0}."),
            new Entry(ListItem,
                "«{0}» {1} из {2}",
                "{0} {1} of {2}"),
            new Entry(ListItemUnknown,
                "«{0}» до {1}",
                "{0} up to {1}"),
            new Entry(NoteDisabled,
                " Сейчас заказы на запас выключены в конфиге ([Autonomy] KeepStock = false).",
                " Stock orders are switched off in the config now ([Autonomy] KeepStock = false)."),
            new Entry(NoteChooserDisabled,
                " Сейчас вся самостоятельная работа выключена ([Autonomy] WorkChooser = false).",
                " All work on my own is switched off now ([Autonomy] WorkChooser = false)."),
            new Entry(NoteNoRight,
                " Чтобы я этим занимался сам, включи самостоятельное хозяйство (вкладка «Правила», кнопка «Включить хозяйство в выданных правах») и дай сундукам право «брать» для сырья и «класть» для готового.",
                " For me to do this on my own, switch on supply work (Rules tab, \"Enable supply work within granted rights\") and give chests the Take right for the ingredients and the Deposit right for the product."),
            new Entry(NoteNoCook,
                " Это готовится на стойке или в печи: нужно ещё право готовить ([Cooking] Enabled и «разрешаю кампании»).",
                " It is cooked on a rack or in an oven: the cooking right is needed too ([Cooking] Enabled and \"allow campaigns\")."),
            new Entry(SayDone,
                "Пополнил запас «{0}»: +{1}, положил в сундук.",
                "Topped up {0}: +{1}, put into a chest."),
            new Entry(SayKept,
                "Пополнил запас «{0}»: +{1}, но сундука для него не нашлось: держу у себя.",
                "Topped up {0}: +{1}, but no chest took it: I keep it in my pack."),
        };

        /// <summary>
        /// Static field initializers run in textual order, so All is already filled when Build
        /// runs; placed above All, Build would read null.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Entry> ByKey = Build();

        private static System.Collections.Generic.Dictionary<string, Entry> Build()
        {
            var map = new System.Collections.Generic.Dictionary<string, Entry>(System.StringComparer.Ordinal);
            foreach (var entry in All)
            {
                // The indexer overwrites rather than throws, so a repeated key would keep its last
                // entry.
                map[entry.Key] = entry;
            }
            return map;
        }

        public static bool TryGet(string key, out Entry entry)
        {
            return ByKey.TryGetValue(key, out entry);
        }

        // Formats the translated text with the arguments, falling back to the Russian text when the
        // translation is empty or does not format.
        public static string Format(string key, System.Func<string, string, string, string> translate, params object[] args)
        {
            // An unknown id comes back as itself, unformatted, so a missing entry shows its id.
            if (!ByKey.TryGetValue(key, out var entry))
            {
                return key;
            }
            // translate receives the id and both templates and returns the template to use; an
            // empty or null result falls back to Russian.
            var format = translate(entry.Key, entry.Ru, entry.En);
            if (string.IsNullOrEmpty(format))
            {
                format = entry.Ru;
            }
            try
            {
                // Invariant culture keeps number formatting independent of the player's system
                // locale.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
            }
            catch (System.FormatException)
            {
                // The Russian retry covers a malformed translation, but if the caller passes fewer
                // arguments than the template needs, such as four for Added, this throws as well
                // and the exception leaves Format.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, entry.Ru, args);
            }
        }
    }
}
