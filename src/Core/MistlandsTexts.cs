/*
 * Holds the player-facing Mistlands lines as a key table with Russian and English text. Get finds
 * a key by linear scan, and Format fills numbered placeholders with invariant culture. Refusal,
 * TapFail, TryAction, Kit and Cliff map a choice, tap failure, goal step or cliff decision onto a
 * key. Q resolves item ids and wraps them in quotes that differ by language. MountainResourceRow
 * is a separate immutable record of one mountain resource.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The Mistlands player-facing ask, wait, refusal, step and cliff lines, in Russian and English.</summary>
    public static class MistlandsTexts
    {
        /// <summary>
        /// Hands out the backing array as a read-only list; nothing is copied.
        /// </summary>
        public static IReadOnlyList<Row> All() { return Rows; }
        /// <summary>
        /// Linear ordinal scan where the first row with the key wins; english selects En, otherwise
        /// Ru.
        /// </summary>
        public static string Get(string key, bool english)
        {
            foreach (Row r in Rows)
            {
                if (string.Equals(r.Key, key, StringComparison.Ordinal))
                {
                    return english ? r.En : r.Ru;
                }
            }
            return key; // a missing key shows its own name
        }
        /// <summary>
        /// A key with no row returns the key itself, which has no placeholders and so comes back
        /// unchanged.
        /// </summary>
        public static string Format(string key, bool english, params object[] args)
        {
            string pattern = Get(key, english);
            // A pattern that asks for more arguments than were passed throws FormatException; the
            // raw pattern is shown instead.
            try { return string.Format(CultureInfo.InvariantCulture, pattern, args); }
            catch (FormatException) { return pattern; }
        }

        /// <summary>
        /// The resolver may be null or return null or empty, and then the raw id is shown instead
        /// (empty for a null id). English uses straight double quotes and Russian uses guillemets,
        /// so an unresolved "Sap" in English becomes "Sap" in double quotes.
        /// </summary>
        private static string Q(Func<string, string> name, string id, bool english)
        {
            string n = name != null ? (name(id) ?? "") : "";
            if (n.Length == 0)
            {
                n = id ?? "";
            }
            return english ? "\"" + n + "\"" : "«" + n + "»";
        }
        /// <summary>A refusal as the player reads it, naming what is missing.</summary>
        public static string Refusal(MistlandsChoice c, string item, Func<string, string> name, bool english = false)
        {
            // No refusal gives an empty string, so callers can test the length.
            switch (c.Refusal)
            {
                case MistlandsRefusal.None:
                    return "";
                case MistlandsRefusal.NotMistlandsItem:
                    return Format("mistlands.refuse.not_mistlands", english, Q(name, item, english));
                case MistlandsRefusal.NoWispLight:
                    return Format("mistlands.refuse.wisplight", english, Q(name, "Demister", english));
                case MistlandsRefusal.UnknownGear:
                    return Get("mistlands.refuse.unknown_gear", english);
                case MistlandsRefusal.NightOrWounded:
                    return Get("mistlands.wait.night", english);
                case MistlandsRefusal.PickaxeTier:
                    // The tier comes from the chosen way, or GiantRemainsTier (3) when Way is
                    // null; the tool is always the black metal pickaxe.
                    return Format("mistlands.refuse.pickaxe", english,
                        c.Way != null ? c.Way.ToolTier : MistlandsGatherRules.GiantRemainsTier, Q(name, MistlandsGatherRules.BlackMetalPickaxe, english));
                case MistlandsRefusal.AxeTier:
                    // The literal 4 equals YggdrasilAxeTier, and the axe prefab is looked up
                    // through ToolFor.
                    return Format("mistlands.refuse.axe", english, 4, Q(name, MistlandsGatherRules.ToolFor(MistlandsRefusal.AxeTier), english));
                case MistlandsRefusal.NoBuildRight:
                    // The item goes into {0} and the collector into {1}, matching the pattern's
                    // order.
                    return Format("mistlands.refuse.build", english, Q(name, item, english), Q(name, "piece_sapcollector", english));
                case MistlandsRefusal.NoCollectorKit:
                    return Format("mistlands.refuse.kit_plain", english, Q(name, "piece_sapcollector", english));
                case MistlandsRefusal.NoDungeonRight:
                    return Format("mistlands.refuse.dungeon", english, Q(name, item, english));
                case MistlandsRefusal.DvergrWatching:
                    return Get("mistlands.wait.dvergr", english);
                default:
                    // Refusals without a line are shown by their enum name.
                    return c.Refusal.ToString();
            }
        }

        /// <summary>What the collector kit costs, as the player reads it.</summary>
        public static string Kit(IEnumerable<KeyValuePair<string, int>> materials, Func<string, string> name, bool english = false)
        {
            // Skips zero or negative counts. The ids A×10 and B×0 give just "10× " followed by A
            // in quotes, and entries are joined with a comma and space.
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, int> m in materials)
            {
                if (m.Value <= 0)
                {
                    continue;
                }
                lines.Add(m.Value.ToString(CultureInfo.InvariantCulture) + "× " + Q(name, m.Key, english));
            }
            // If no count is positive, the list placeholder is filled with an empty string.
            return Format("mistlands.refuse.kit", english, Q(name, MistlandsGatherRules.SapCollector, english), string.Join(", ", lines));
        }

        /// <summary>Says a routed Mistlands harvest or field build happens at a root, so the
        /// player sees why the companion is at a marked root and not next to the wood.</summary>
        public static bool TryAction(GoalStep s, Func<string, string> name, bool english, string biome, out string text)
        {
            // Text is cleared first, so every false return leaves it empty.
            text = "";
            if (s == null)
            {
                return false;
            }
            // The biome must not be null, since its Length is read; a non-empty biome becomes a
            // suffix such as " (Mistlands)".
            string where = biome.Length > 0 ? " (" + biome + ")" : "";
            // A harvest routed through the sap collector reads as placing it on a root and
            // collecting the amount of the item.
            if (s.Kind == GoalStepKind.Harvest && MistlandsGatherRules.IsFieldDevice(s.Via))
            {
                text = Format("mistlands.step.tap", english, Q(name, s.Via, english), s.Amount.ToString(CultureInfo.InvariantCulture),
                    Q(name, s.Item, english), where);
                return true;
            }
            // Only builds of the collector with Tier above 0 get the root line; other builds
            // return false.
            if (s.Kind == GoalStepKind.Build && MistlandsGatherRules.IsFieldDevice(s.Item) && s.Tier > 0)
            {
                text = Format("mistlands.step.field_build", english, Q(name, s.Item, english), where);
                return true;
            }
            return false;
        }
        /// <summary>Why a tap session ended, as the player reads it.</summary>
        public static string TapFail(SapTapFail fail, Func<string, string> name, bool english = false)
        {
            // Each failure maps to one fixed line. The build and kit cases reuse the refusal
            // patterns, with "Sap" as the item id.
            switch (fail)
            {
                case SapTapFail.NoRoot: return Get("mistlands.tap.no_root", english);
                case SapTapFail.Warded: return Get("mistlands.tap.warded", english);
                case SapTapFail.NotConnected: return Get("mistlands.tap.not_connected", english);
                case SapTapFail.NoWorkbench: return Get("mistlands.tap.no_workbench", english);
                case SapTapFail.TimeBudget: return Get("mistlands.tap.time", english);
                case SapTapFail.NoBuildRight:
                    return Format("mistlands.refuse.build", english, Q(name, "Sap", english), Q(name, MistlandsGatherRules.SapCollector, english));
                case SapTapFail.NoKit:
                    return Format("mistlands.refuse.kit_plain", english, Q(name, MistlandsGatherRules.SapCollector, english));
                default: return fail.ToString();
            }
        }

        /// <summary>The cliff line in the player's language; empty when there is nothing to explain.</summary>
        public static string Cliff(CliffDecision d, bool english = false)
        {
            // A refusal is checked before Why, so it always gets the refuse line whatever its
            // reason.
            if (d.Move == CliffMove.Refuse)
            {
                return Get("mistlands.cliff.refuse", english);
            }
            // Only TooHigh and TooDeep are explained; walks, jumps, drops and Unknown detours give
            // an empty line.
            switch (d.Why)
            {
                case CliffWhy.TooHigh: return Get("mistlands.cliff.too_high", english);
                case CliffWhy.TooDeep: return Get("mistlands.cliff.too_deep", english);
                default: return "";
            }
        }

        /// <summary>
        /// One immutable text row: the key Get matches, plus its Russian and English text.
        /// </summary>
        public readonly struct Row
        {
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;
            public Row(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// Get returns the first row for a key, so a repeated key would hide the later row. Both
        /// languages of a row use the same placeholder numbers, so one argument order fits both.
        /// </summary>
        private static readonly Row[] Rows =
        {
            new Row("mistlands.refuse.not_mistlands", "Для {0} у меня нет способа добычи в Туманных землях.", "I know no Mistlands way to get {0}."),
            new Row("mistlands.refuse.wisplight", "В туман без света не пойду: нужен {0}, надетый или в сумке.", "I will not go into the mist without light: I need {0}, worn or carried."),
            new Row("mistlands.refuse.unknown_gear", "Не могу проверить своё снаряжение, поэтому в туман не иду.", "I cannot check my own gear, so I am not going into the mist."),
            new Row("mistlands.wait.night", "В Туманные земли иду днём и здоровым: подожду.", "I go into the Mistlands by day and in good health: I will wait."),
            new Row("mistlands.refuse.pickaxe", "Останки великанов поддаются только кирке уровня {0} и выше: нужна {1}.", "Giant remains yield only to a pickaxe of tier {0} or better: I need {1}."),
            new Row("mistlands.refuse.axe", "Побеги Иггдрасиля рубит только топор уровня {0}: нужен {1}.", "Yggdrasil shoots yield only to an axe of tier {0}: I need {1}."),
            new Row("mistlands.refuse.build", "{0} добывается только через {1} на древнем корне, а строить мне не разрешено.", "{0} comes only from {1} on an ancient root, and I am not allowed to build."),
            new Row("mistlands.refuse.kit", "Для {0} на древнем корне нужно взять с собой: {1}.", "For {0} on an ancient root I have to bring: {1}."),
            new Row("mistlands.refuse.kit_plain", "Для {0} на древнем корне нужны его материалы и инструмент для стройки.", "For {0} on an ancient root I need its materials and a building tool."),
            new Row("mistlands.refuse.dungeon", "{0} есть только в заражённых шахтах, а в подземелья мне ходить не разрешено.", "{0} is found only in the infested mines, and I am not allowed into dungeons."),
            new Row("mistlands.wait.dvergr", "Двергры рядом: их вещи у них на глазах не ломаю, подожду или поищу в другом месте.", "The dvergr are watching: I will not break their things in front of them; I will wait or look elsewhere."),
            new Row("mistlands.mist.equip", "Перед туманом надеваю {0}.", "Putting on {0} before the mist."),
            new Row("mistlands.step.tap", "ставлю {0} на древний корень и набираю {1}× {2}{3}", "placing {0} on an ancient root and collecting {1}× {2}{3}"),
            new Row("mistlands.step.field_build", "строю {0} у древнего корня{1}", "building {0} at an ancient root{1}"),
            new Row("mistlands.tap.no_root", "Не нашёл древнего корня поблизости.", "I found no ancient root nearby."),
            new Row("mistlands.tap.lead", "Отведи меня к древнему корню в Туманных землях и скажи «продолжай»: там поставлю экстрактор.", "Lead me to an ancient root in the Mistlands and say \"continue\": I will put the extractor there."),
            new Row("mistlands.tap.warded", "Корень под чужим охранным камнем: экстрактор там не мой.", "The root is under someone else's ward: the extractor there is not mine to use."),
            new Row("mistlands.tap.not_connected", "Экстрактор не стоит на корне и живицу не набирает.", "The extractor is not on the root and gathers no sap."),
            new Row("mistlands.tap.no_workbench", "Рядом с корнем нет верстака, а взять его с собой не из чего.", "There is no workbench near the root and nothing to build one with."),
            new Row("mistlands.tap.time", "Время вышло: живица набирается медленнее, чем я могу ждать.", "Time is up: the sap fills more slowly than I can wait."),
            new Row("mistlands.tap.partial", "Набрал {0} из {1}: время вышло, экстрактор оставил на корне.", "Collected {0} of {1}: time ran out; the extractor stays on the root."),
            new Row("mistlands.tap.wait", "Жду живицу у корня: ещё около {0} с.", "Waiting at the root for the sap: about {0} s more."),
            new Row("mistlands.cliff.too_high", "Скала слишком высокая, чтобы запрыгнуть: обхожу.", "The rock is too high to jump: going round."),
            new Row("mistlands.cliff.too_deep", "Слишком высоко прыгать вниз: ищу спуск.", "Too high to jump down: looking for a way down."),
            new Row("mistlands.cliff.refuse", "Здесь не забраться и не обойти: скажи, куда идти.", "I can neither climb nor go round here: tell me where to go."),
        };

    }
    /// <summary>One mountain resource: the item, its source and how it is obtained.</summary>
    public sealed class MountainResourceRow
    {
        public string Item { get; }
        public string Source { get; }
        public MountainMethod Method { get; }
        public int MinToolTier { get; }
        public float Weight { get; }
        public int MaxStack { get; }
        public bool Teleportable { get; }
        public string Finder { get; }
        public double Chance { get; }
        /// <summary>A named place bound to this source; empty when there is none.</summary>
        public string Place { get; }
        /// <summary>
        /// Stores every argument as given, with no checks; tier becomes MinToolTier. Finder, chance
        /// and place default to empty, 1.0 and empty.
        /// </summary>
        public MountainResourceRow(string item, string source, MountainMethod method,
            int tier, float weight, int maxStack, bool teleportable, string finder = "", double chance = 1.0, string place = "")
        {
            Item = item;
            Source = source;
            Method = method;
            MinToolTier = tier;
            Weight = weight;
            MaxStack = maxStack;
            Teleportable = teleportable;
            Finder = finder;
            Chance = chance;
            Place = place;
        }
    }
}
