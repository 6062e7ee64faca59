/*
 * Holds the upkeep message table, where each entry pairs a key with Russian and English format
 * strings. An ordinal index is built from the table once, when the type initializes. Format looks
 * up a key, lets a caller-supplied translate callback choose the text, and falls back to the
 * Russian string when the callback returns nothing or the text fails to format. Say maps the three
 * companion tend modes to their spoken lines.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BaseUpkeepTexts
    {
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
        /// {0} is a station name or a unit count; in the fed and collected lines {1} and {2} are a
        /// count and an item.
        /// </summary>
        public static readonly Entry[] All = new[]
        {
            new Entry("autowork.say.tubfuel",
                "Горячая ванна у дома скоро остынет: подкину дров, {0} ед.",
                "The hot tub at home will soon go cold: I will add {0} wood."),
            new Entry("autowork.say.millfeed",
                          "Мельница стоит без дела, а ячмень для неё есть: засыплю {0} ед. и оставлю молоть.",
                          "The windmill stands idle and there is barley for it: I will load {0} and leave it grinding."),
            new Entry("autowork.say.millcollect",
                          "У мельницы лежит готовая мука, {0} ед.: заберу и отнесу в сундук.",
                          "There is finished flour at the windmill, {0} in all: I will pick it up and take it to the chest."),

            new Entry("upkeep.tub.go",
                          "Несу дрова к ванне «{0}»: огонь под ней ещё горит, но ненадолго.",
                          "Taking wood to the \"{0}\": it is still burning, but not for long."),
            new Entry("upkeep.tub.fed",
                          "Подбросил в «{0}» дрова: {1}× {2} (проверено по состоянию ванны).",
                          "Added wood to the \"{0}\": {1}x {2} (verified by the tub's state)."),
            new Entry("upkeep.tub.skip",
                          "Ванна уже остыла, полна дров или топлива ей хватит надолго: оставляю как есть.",
                          "The hot tub has gone cold, is full of wood or will burn long enough: I leave it as it is."),
            new Entry("upkeep.tub.notmine",
                          "Эту ванну построил не ты: я её не трогаю.",
                          "You did not build this hot tub: I will leave it alone."),

            new Entry("upkeep.mill.go",
                          "Несу ячмень к мельнице «{0}»: она стоит без дела.",
                          "Taking barley to the \"{0}\": it is standing idle."),
            new Entry("upkeep.mill.fed",
                          "Засыпал в «{0}»: {1}× {2} (проверено по очереди мельницы). Она мелет, пока дует ветер, так что ждать у неё не буду.",
                          "Loaded the \"{0}\": {1}x {2} (verified by its queue). It grinds while the wind blows, so I will not wait for it."),
            new Entry("upkeep.mill.skip",
                          "В мельнице нет места или нет ячменя: оставляю как есть.",
                          "The windmill is full or there is no barley: I leave it as it is."),
            new Entry("upkeep.mill.collect.go",
                          "Иду к мельнице «{0}» за мукой.",
                          "Going to the \"{0}\" for the flour."),
            new Entry("upkeep.mill.collected",
                          "Забрал у «{0}»: {1}× {2} (проверено по моему рюкзаку).",
                          "Collected from the \"{0}\": {1}x {2} (verified against my pack)."),
            new Entry("upkeep.mill.nothing",
                          "У «{0}» уже ничего не осталось.",
                          "There is nothing left at the \"{0}\"."),
        };

        /// <summary>
        /// A later entry with a repeated key would overwrite the earlier one.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, Entry> Build()
        {
            var result = new System.Collections.Generic.Dictionary<string, Entry>(System.StringComparer.Ordinal);
            foreach (var entry in All)
            {
                result[entry.Key] = entry;
            }

            return result;
        }

        /// <summary>
        /// Must stay below All, because static initializers run in textual order and Build reads
        /// All.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Entry> ByKey = Build();

        public static bool TryGet(string key, out Entry entry)
        {
            return ByKey.TryGetValue(key, out entry);
        }

        /// <summary>
        /// An unknown key returns the key itself. translate receives the key and both texts, and an
        /// empty answer falls back to the Russian string.
        /// </summary>
        public static string Format(string key, Func<string, string, string, string> translate, params object[] args)
        {
            if (!ByKey.TryGetValue(key, out var entry))
            {
                return key;
            }

            var text = translate(entry.Key, entry.Ru, entry.En);
            if (string.IsNullOrEmpty(text))
            {
                text = entry.Ru;
            }

            try
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, entry.Ru, args);
            }
        }

        /// <summary>
        /// Modes other than the tub and the two mill modes produce an empty string.
        /// </summary>
        public static string Say(TendMode mode, int units, Func<string, string, string, string> translate)
        {
            switch (mode)
            {
                case TendMode.HotTub:
                    return Format("autowork.say.tubfuel", translate, units);
                case TendMode.MillFeed:
                    return Format("autowork.say.millfeed", translate, units);
                case TendMode.MillCollect:
                    return Format("autowork.say.millcollect", translate, units);
                default:
                    return "";
            }
        }
    }
}
