using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One quick command: a labelled button that says a line the person could
    /// have typed themselves, so the chat UI can offer commands with a mouse.
    /// Everything here is pure: the panel is built from this table and the
    /// buttons say these phrases.
    /// </summary>
    public sealed class UiQuickCommand
    {
        /// <summary>Stable key suffix, without the ui.quick. prefix.</summary>
        public string Id { get; }

        /// <summary>The group the button belongs to (cut, store, ...).</summary>
        public string Group { get; }

        /// <summary>The Russian button caption, kept here only as the baseline
        /// default; the shown text is the translation table's.</summary>
        public string Russian { get; }
        /// <summary>
        /// English counterpart of the Russian baseline caption.
        /// </summary>
        public string English { get; }

        /// <summary>The phrase the companion reads when the button is pressed,
        /// baseline Russian. It is also what the button says on its tooltip,
        /// so the button and a typed line can never disagree.</summary>
        public string RussianPhrase { get; }
        public string EnglishPhrase { get; }

        /// <summary>
        /// The Russian phrase is used in English mode whenever no English phrase was given.
        /// </summary>
        public string Phrase => CoreText.English && EnglishPhrase.Length > 0
            ? EnglishPhrase
            : RussianPhrase;

        /// <summary>Largest amount the panel's number field accepts (0 for a
        /// phrase that takes no number).</summary>
        public int MaximumAmount { get; }

        /// <summary>What the panel does with the composed line, such as saying
        /// it into the dialogue or opening the brewing window.</summary>
        public UiQuickRoute Route { get; }

        /// <summary>
        /// Example: "chop" becomes "ui.quick.chop", the key the translation rows use.
        /// </summary>
        public string Key => UiQuickCommands.KeyPrefix + Id;

        /// <summary>Whether the phrase has a {0} slot the number field fills.</summary>
        public bool HasAmount => MaximumAmount > 0;

        /// <summary>The phrase exactly as a tooltip shows it: a number slot is
        /// displayed as N, the sign the person replaces.</summary>
        public string Shown => HasAmount ? Phrase.Replace("{0}", "N") : Phrase;

        /// <summary>
        /// The Russian phrase is the positional argument. The English phrase comes last and is
        /// optional.
        /// </summary>
        public UiQuickCommand(string id, string group, string russian, string english,
            string phrase, int maximumAmount, UiQuickRoute route, string englishPhrase = "")
        {
            Id = id;
            Group = group;
            Russian = russian;
            English = english;
            RussianPhrase = phrase;
            // Null becomes "", so Phrase falls back to Russian.
            EnglishPhrase = englishPhrase ?? "";
            MaximumAmount = maximumAmount;
            Route = route;
        }

        /// <summary>The phrase the companion reads: the number slot filled
        /// with the amount, kept between 1 and the command's maximum.</summary>
        public string Compose(int amount)
        {
            if (!HasAmount) return Phrase;
            // The amount is clamped into 1..MaximumAmount. For chop (maximum 20), 0 becomes 1 and
            // 50 becomes 20.
            int n = amount < 1 ? 1 : (amount > MaximumAmount ? MaximumAmount : amount);
            // Invariant culture keeps the number as plain ASCII digits in every locale.
            return Phrase.Replace("{0}", n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    public static class UiQuickCommands
    {
        public const string KeyPrefix = "ui.quick.";
        public const string GroupPrefix = "ui.quick.group.";
        public const int DefaultAmount = 10;
        /// <summary>
        /// Three digits cap a typed amount at 999. ParseAmount and DigitsOnly share this limit.
        /// </summary>
        public const int MaximumAmountDigits = 3;

        /// <summary>
        /// Here the English phrase follows the Russian one. The constructor takes it last, so this
        /// helper reorders the arguments.
        /// </summary>
        private static UiQuickCommand C(string id, string group, string ru, string en,
            string phrase, string phraseEn, int maximum = 0,
            UiQuickRoute route = UiQuickRoute.Dialogue)
            => new UiQuickCommand(id, group, ru, en, phrase, maximum, route, phraseEn);

        /// <summary>
        /// Example: "cut" becomes "ui.quick.group.cut", the same key TranslationRows emits.
        /// </summary>
        public static string GroupKey(string group) => GroupPrefix + group;

        /// <summary>Every translation row the panel needs, in a stable order:
        /// the group headings, then the commands, then the panel's own
        /// captions.</summary>
        public static IEnumerable<KeyValuePair<string, string[]>> TranslationRows()
        {
            // Each row is id, Russian, English; the value array is always {Russian, English}.
            foreach (var g in GroupNames)
                yield return new KeyValuePair<string, string[]>(GroupPrefix + g[0], new[] { g[1], g[2] });
            foreach (var c in All)
                yield return new KeyValuePair<string, string[]>(c.Key, new[] { c.Russian, c.English });
            foreach (var t in PanelTexts)
                yield return new KeyValuePair<string, string[]>(t[0], new[] { t[1], t[2] });
        }

        /// <summary>
        /// Each call walks every row again.
        /// </summary>
        public static string[] Row(string key)
        {
            foreach (var r in TranslationRows())
                if (string.Equals(r.Key, key, StringComparison.Ordinal)) return r.Value;
            // An unknown key comes back as itself in both languages.
            return new[] { key, key };
        }

        /// <summary>The groups, in panel order.</summary>
        public static readonly string[] Groups =
            { "cut", "store", "station", "build", "land", "home" };
        /// <summary>
        /// Rows are keyed by Groups ids; both lists name the same six groups in the same order and
        /// must change together.
        /// </summary>
        private static readonly string[][] GroupNames =
        {
            new[] { "cut",     "Резка и добыча",   "Cutting and mining" },
            new[] { "store",   "Склад и припасы",  "Storage and supplies" },
            new[] { "station", "Станции и еда",    "Stations and food" },
            new[] { "build",   "Стройка и лагерь", "Building and camp" },
            new[] { "land",    "Земля",            "Ground" },
            new[] { "home",    "Бытовое",          "Everyday" }
        };

        /// <summary>Every command, in panel order.</summary>
        public static readonly UiQuickCommand[] All =
        {
            // --- cut and mine ---------------------------------------------
            C("chop",        "cut", "Срубить дерево",      "Chop trees",
                "сруби {0} дерева", "chop {0} wood", 20),
            C("mine_copper", "cut", "Добыть медь",         "Mine copper",
                "добудь {0} меди", "mine {0} copper", 20),
            C("mine_iron",   "cut", "Добыть железо",       "Mine iron",
                "добудь {0} железа", "mine {0} iron", 20),
            C("fish",        "cut", "Рыбачить",            "Go fishing",
                "порыбачь", "fish"),
            C("fish_stop",   "cut", "Хватит рыбачить",     "Stop fishing",
                "хватит рыбачить", "stop fishing"),
            // --- store and supplies ---------------------------------------
            C("sort_chests",  "store", "Отсортировать сундуки", "Sort the chests",
                "отсортируй сундуки", "sort the chests"),
            C("haul",         "store", "Отнести добычу в сундук", "Carry the load to the chest",
                "отнеси собранное в сундук", "carry the gathered items to the chest"),
            C("chests_status","store", "Что в сундуках",    "What is in the chests",
                "что в сундуках", "what is in the chests"),
            C("hunt_supplies","store", "Припасы на охоту",  "Supplies for a hunt",
                "возьми припасы на охоту", "stock up for the hunt"),
            // --- stations and food ----------------------------------------
            C("smelt_copper", "station", "Расплавить медь",   "Smelt copper",
                "расплавь {0} медной руды", "smelt {0} copper", 40),
            C("smelt_tin",    "station", "Расплавить олово",  "Smelt tin",
                "расплавь {0} оловянной руды", "smelt {0} tin", 40),
            C("smelt_iron",   "station", "Расплавить железо", "Smelt iron",
                "расплавь {0} железного лома", "smelt {0} scrap iron", 40),
            C("smelt_all",    "station", "Расплавить всю руду", "Smelt all ore",
                "расплавь всю руду", "smelt all ore"),
            C("smelt_status", "station", "Что с плавкой",     "Smelting status",
                "что с плавкой", "smelting status"),
            C("cook",         "station", "Приготовить мясо",  "Cook meat",
                "приготовь мясо", "cook meat"),
            C("cook_status",  "station", "Что с готовкой",    "Cooking status",
                "статус готовки", "cooking status"),
            C("brew",         "station", "Сварить мёд",       "Brew mead",
                "свари мед", "brew mead", 0, UiQuickRoute.Brewing),
            C("brew_status",  "station", "Что с варкой",      "Brewing status",
                "статус варки", "brew status", 0, UiQuickRoute.Brewing),
            C("coal",         "station", "Выжечь уголь",      "Burn charcoal",
                "выжги уголь", "burn charcoal"),
            C("coal_status",  "station", "Что с углём",       "Charcoal status",
                "что с углем", "charcoal status"),
            // --- building and camp ----------------------------------------
            C("camp",         "build", "Разбить лагерь",    "Make camp",
                "разбей лагерь", "make camp"),
            C("camp_pack",    "build", "Свернуть лагерь",   "Pack up camp",
                "сворачивай лагерь", "pack up camp"),
            C("camp_status",  "build", "Что с лагерем",     "Camp status",
                "что с лагерем", "camp status"),
            C("shelter",      "build", "Построить навес",   "Build a shelter",
                "построй навес", "build a shelter"),
            C("workshop",     "build", "Построить мастерскую", "Build a workshop",
                "построй мастерскую", "build a workshop"),
            C("build_status", "build", "Что со стройкой",   "Building status",
                "что со стройкой", "building status"),
            // --- land ------------------------------------------------------
            C("till",         "land", "Вспахать участок",   "Till a plot",
                "вспаши участок", "till the plot"),
            C("level",        "land", "Выровнять землю",    "Level the ground",
                "выровняй землю", "level the ground"),
            C("path",         "land", "Проложить дорожку",  "Lay a path to me",
                "проложи дорожку ко мне", "lay a path to me"),
            // --- everyday ---------------------------------------------------
            C("sleep",        "home", "Ложись спать",       "Go to sleep",
                "ложись спать", "go to sleep"),
            C("rest",         "home", "Отдохни",            "Take a rest",
                "отдохни", "take a rest"),
            C("repair_gear",  "home", "Починить снаряжение","Repair gear",
                "почини снаряжение", "repair gear"),
            C("repair_tools", "home", "Починить инструменты","Repair tools",
                "почини инструменты", "repair tools"),
            C("holding",      "home", "Что у тебя в руках", "What do you hold",
                "что у тебя в руках", "what do you hold"),
            C("doing",        "home", "Чем занят",          "What are you doing",
                "чем занят", "what are you doing"),
            C("where",        "home", "Где ты",             "Where are you",
                "где ты", "where are you"),
            C("cancel",       "home", "Отменить задачу",    "Cancel the task",
                "отмени задачу", "cancel the task")
        };

        /// <summary>The commands shown as examples before anyone has spoken.</summary>
        public static readonly string[] ExampleIds =
            { "sort_chests", "smelt_copper", "camp", "till", "fish", "sleep" };

        /// <summary>The panel's own captions: title, explanation, the amount
        /// label and the show/hide control.</summary>
        public static readonly string[][] PanelTexts =
        {
            new[] { "ui.quick.title", "Быстрые команды", "Quick commands" },
            new[] { "ui.quick.hint",
                "Каждая кнопка говорит ту же фразу, что и строка внизу: все "
                    + "права, проверки и отказы те же. Наведи на кнопку, чтобы "
                    + "увидеть фразу.",
                "Each button says the same phrase as the line below: every "
                    + "right, check and refusal is the same. Hover a button "
                    + "to see the phrase." },
            new[] { "ui.quick.amount", "Сколько (для добычи и плавки):", "How many (for mining and smelting):" },
            new[] { "ui.quick.say",    "Скажу: «{0}»",                    "Says: \"{0}\"" },
            new[] { "ui.quick.hide",   "Свернуть ▴",                      "Hide ▴" },
            new[] { "ui.quick.show",   "Показать ▾",                      "Show ▾" },
            new[] { "ui.quick.examples", "Можно сказать, например:",     "You can say, for example:" }
        };

        /// <summary>Reads the typed amount, defaulting DefaultAmount when the
        /// field is empty or holds no usable number. Digits only, at most
        /// three of them, and zero is not a usable number.</summary>
        public static int ParseAmount(string text)
        {
            // Longer input falls back to the default instead of being cut. "1000" gives 10.
            if (text == null || text.Length == 0 || text.Length > MaximumAmountDigits)
                return DefaultAmount;
            int n = 0;
            foreach (char c in text)
            {
                // Any sign, blank or other non-digit gives the default: " 5" gives 10.
                if (c < '0' || c > '9') return DefaultAmount;
                n = n * 10 + (c - '0');
            }
            // "0" and "000" are not usable and give 10.
            return n >= 1 ? n : DefaultAmount;
        }

        /// <summary>Keeps typed digits only, at most MaximumAmountDigits —
        /// what the field holds while the person is still typing.</summary>
        public static string DigitsOnly(string text)
        {
            if (text == null || text.Length == 0) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Non-digits are dropped and only the first three digits kept: "1a2b34" becomes
                // "123".
                if (c >= '0' && c <= '9' && sb.Length < MaximumAmountDigits) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Case-sensitive lookup; returns null for an unknown id.
        /// </summary>
        public static UiQuickCommand Find(string id)
        {
            foreach (var c in All)
                if (string.Equals(c.Id, id, StringComparison.Ordinal)) return c;
            return null;
        }
    }
}
