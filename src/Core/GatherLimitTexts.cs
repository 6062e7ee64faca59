/*
 * A lookup table of paired Russian and English message templates for gather limits, borrowed tools
 * and stone piles. Ru and En resolve a key through a dictionary built once from the array, then
 * fill its placeholders with string.Format under the invariant culture. When a key is unknown,
 * they return the key unchanged. EnoughKey and NameKey map the limit keys "Wood", "Stone" and
 * "Ore" to their message keys, and ReportKey picks the key used when reporting on a prefab. Static
 * fields initialise in textual order, so All must stay above Index, which reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Russian and English texts for gather limits, tool fetching and stone piles,
    /// looked up by key.</summary>
    public static class GatherLimitTexts
    {
        /// <summary>
        /// One message in both languages; its templates use composite-format placeholders such as
        /// {0}, and both variants of a key should expect the same arguments.
        /// </summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Must be unique across All: ToDictionary throws on a duplicate, which fails the type
            /// initializer and makes every member of this class unusable.
            /// </summary>
            public readonly string Key;
            public readonly string Ru;
            public readonly string En;

            public Entry(string key, string ru, string en)
            {
                Key = key;
                Ru = ru;
                En = en;
            }
        }

        /// <summary>
        /// Templates take a fixed number of arguments; for example gather.limit.waiting and
        /// gather.limit.ask each use {0} to {5}. gather.limit.unknownnote and
        /// gather.limit.ask.nobase begin with their own comma or space, so they can be appended
        /// directly after another placeholder.
        /// </summary>
        public static readonly Entry[] All = new Entry[]
        {
            new Entry("gather.limit.enough.wood", "У нас уже достаточно дерева.", "We already have enough wood."),
            new Entry("gather.limit.enough.stone", "У нас уже достаточно камня.", "We already have enough stone."),
            new Entry("gather.limit.enough.ore", "У нас уже достаточно руды.", "We already have enough ore."),
            new Entry("gather.limit.enough.item", "У нас уже достаточно: {0}.", "We already have enough: {0}."),
            new Entry("gather.limit.waiting", "Лимит {0}: {1} из {2} (у меня {3}, в сундуках у дома {4}{5}). Жду, поручение остаётся включённым.", "Limit {0}: {1} of {2} (carrying {3}, in the chests near home {4}{5}). Waiting; the order stays on."),
            new Entry("gather.limit.unknownnote", ", ещё сундуков давно не видела: {0}, их не считаю", ", chests I have not looked into lately: {0}, not counted"),
            new Entry("gather.limit.set", "Хорошо: {0} — не больше {1}. Считаю то, что у меня, и то, что лежит в разрешённых сундуках у дома.", "Fine: {0} - no more than {1}. I count what I carry plus what lies in the permitted chests near home."),
            new Entry("gather.limit.cleared", "Хорошо: лимит на {0} снят.", "Fine: the limit for {0} is lifted."),
            new Entry("gather.limit.badvalue", "Лимит — число от 0 до {0}; 0 снимает лимит. Ничего не изменено.", "A limit is a number from 0 to {0}; 0 lifts the limit. Nothing changed."),
            new Entry("gather.limit.ask", "{0}: у меня {1}, в разрешённых сундуках у дома {2}, всего {3}. {4}{5}", "{0}: I carry {1}, the permitted chests near home hold {2}, {3} in all. {4}{5}"),
            new Entry("gather.limit.ask.limit", "Лимит: {0}.", "Limit: {0}."),
            new Entry("gather.limit.ask.nolimit", "Лимита нет.", "No limit."),
            new Entry("gather.limit.ask.unknown", "Ещё сундуков, в которые давно не заглядывала: {0}; их содержимое не считаю, так что запас не меньше названного.", "Chests I have not looked into lately: {0}; I do not count their content, so the stock is at least the number given."),
            new Entry("gather.limit.ask.nobase", " Дома или базы у меня нет, сундуки не считаю.", " I have no home or base, so I count no chests."),
            new Entry("gather.limit.name.wood", "дерева", "wood"),
            new Entry("gather.limit.name.stone", "камня", "stone"),
            new Entry("gather.limit.name.ore", "руды", "ore"),
            new Entry("toolfetch.walk", "Нужного инструмента нет в рюкзаке; иду к сундуку у дома за {0}.", "I have no suitable tool; heading to the chest near home for {0}."),
            new Entry("toolfetch.advice.chest", "В разрешённом сундуке у дома лежит {0}: скажи «возьми топор из сундука» (или «возьми кирку из сундука»), и я возьму его на время работы.", "A permitted chest near home holds {0}: say \"take an axe from the chest\" (or a pickaxe) and I will borrow it for the job."),
            new Entry("toolfetch.name.axe", "топор", "axe"),
            new Entry("toolfetch.name.pickaxe", "кирка", "pickaxe"),
            new Entry("toolfetch.took", "Взял {0} из сундука на время работы; потом верну.", "Took {0} from the chest for the job; I will put it back."),
            new Entry("toolfetch.return", "Работа закончена: возвращаю {0} в сундук.", "The job is done: putting {0} back into the chest."),
            new Entry("toolfetch.returned", "{0} вернул в сундук.", "{0} is back in the chest."),
            new Entry("toolfetch.return.ask", "Работа закончена, а {0} остаётся у меня: разреши ходки к сундуку или скажи «верни инструмент в сундук».", "The job is done and I still hold {0}: allow trips to the chest or say \"put the tool back\"."),
            new Entry("toolfetch.have", "Нужный инструмент уже у меня в рюкзаке.", "I already carry a suitable tool."),
            new Entry("toolfetch.lost", "Запись о взятом из сундука инструменте повреждена: если он у меня есть, он остаётся у меня.", "The record of the tool taken from a chest is damaged: if I hold it, I keep it."),
            new Entry("toolfetch.return.none", "Нечего возвращать: чужого инструмента из сундука у меня нет.", "Nothing to return: I hold no tool borrowed from a chest."),
            new Entry("toolfetch.return.start", "Несу {0} обратно в сундук.", "Taking {0} back to the chest."),
            new Entry("toolfetch.keep", "Не смог вернуть {0} в сундук ({1}); инструмент остаётся у меня, скажи, если он нужен там.", "I could not put {0} back ({1}); I keep the tool, tell me if it belongs in the chest."),
            new Entry("toolfetch.far", "Нужного инструмента ({0}) у меня нет, а до дома дальше {1} м: за ним не пойду. Скажи, что делать; пока жду рядом.", "I have no suitable tool ({0}) and home is farther than {1} m: I will not go for one. Tell me what to do; waiting nearby."),
            new Entry("toolfetch.nochesttool", "Нужного инструмента ({0}) нет ни у меня, ни в разрешённых сундуках у дома.", "No suitable tool ({0}) with me or in the permitted chests near home."),
            new Entry("toolfetch.nohome", "Нужного инструмента ({0}) у меня нет, а дома или базы нет: не знаю, где его искать.", "I have no suitable tool ({0}) and no home or base to look for one."),
            new Entry("toolfetch.broke.repair", "Инструмент сломался у дома: чиню на станции.", "The tool broke near home: repairing it at a station."),
            new Entry("toolfetch.broke.chest", "Инструмент сломался у дома: беру замену из сундука.", "The tool broke near home: taking a replacement from the chest."),
            new Entry("toolfetch.broke.far", "Инструмент сломался вдали от дома ({0}). Починить или заменить здесь не могу; жду рядом.", "The tool broke far from home ({0}). I cannot repair or replace it here; waiting nearby."),
            new Entry("toolfetch.auto.failed", "Не смог взять {0} из сундука ({1}): без инструмента работать не могу.", "I could not take {0} from the chest ({1}): I cannot work without the tool."),
            new Entry("toolfetch.auto.noreturn", "Инструмент ({0}) есть в сундуке, но вернуть его туда я не смогу (нет права складывать этот предмет): сам за ним не пойду.", "A tool ({0}) lies in a chest, but I could not put it back there (no deposit right for that item): I will not fetch it myself."),
            new Entry("gather.pile.start", "Собираю лишний камень рудника в кучу в стороне ({0} шт.).", "Gathering the surplus stone of the deposit into a pile aside ({0})."),
            new Entry("gather.pile.keep", "Камень в кучу сложить не успел: {0} шт. остаются у меня в рюкзаке (ничего не выброшено и не уничтожено).", "I did not get to pile the stone: {0} stay in my pack (nothing was thrown away or destroyed)."),
            new Entry("gather.pile.dropped", "Камень из рудника сложил кучей рядом ({0} шт.), домой не несу.", "Stone from the deposit is piled nearby ({0}), not carried home."),
            new Entry("gather.junk.status", "Рюкзак полон, сундука нет: оставляю в куче лишнее ({0}). Ничего не уничтожаю.", "My pack is full and there is no chest: leaving the surplus in a pile ({0}). Nothing is destroyed."),
            new Entry("gather.junk.off", "Рюкзак полон и сундука нет, а чистка рюкзака выключена: остановился.", "My pack is full, there is no chest and the junk cleanup is off: I stopped."),
        };

        /// <summary>
        /// Ordinal comparison makes lookups case-sensitive and culture-free, so "Gather.Limit.Set"
        /// does not find "gather.limit.set".
        /// </summary>
        private static readonly Dictionary<string, Entry> Index =
            All.ToDictionary(e => e.Key, StringComparer.Ordinal);

        /// <summary>
        /// Returns the raw, unformatted entry; when the key is unknown it returns false and entry
        /// is default, with all three strings null.
        /// </summary>
        public static bool TryGet(string key, out Entry entry) => Index.TryGetValue(key, out entry);

        /// <summary>The Russian text, formatted; the key itself when unknown.</summary>
        public static string Ru(string key, params object[] args)
        {
            // An unknown key comes back as itself, with args ignored, so a missing text shows up
            // visibly instead of throwing.
            if (!Index.TryGetValue(key, out Entry entry)) return key;
            // Invariant culture keeps numbers such as 12.5 written with a dot on any machine. Too
            // few arguments for the highest placeholder index throw FormatException, extra ones
            // are ignored, and a null args array throws ArgumentNullException.
            return string.Format(CultureInfo.InvariantCulture, entry.Ru, args);
        }

        /// <summary>The English text, formatted; the key itself when unknown.</summary>
        public static string En(string key, params object[] args)
        {
            // Same lookup and formatting as Ru, but on the English column.
            if (!Index.TryGetValue(key, out Entry entry)) return key;
            return string.Format(CultureInfo.InvariantCulture, entry.En, args);
        }

        /// <summary>
        /// Maps a limit key to its "already enough" message. The match is case-sensitive: "wood"
        /// falls through to the generic key.
        /// </summary>
        public static string EnoughKey(string limitKey)
        {
            switch (limitKey)
            {
                // The three specific keys take no arguments, while the default key needs one ({0})
                // naming the item.
                case "Wood": return "gather.limit.enough.wood";
                case "Stone": return "gather.limit.enough.stone";
                case "Ore": return "gather.limit.enough.ore";
                default: return "gather.limit.enough.item";
            }
        }

        /// <summary>
        /// Maps a limit key to the key of its display name; for example "Ore" gives
        /// "gather.limit.name.ore", which Ru turns into "руды".
        /// </summary>
        public static string NameKey(string limitKey)
        {
            switch (limitKey)
            {
                case "Wood": return "gather.limit.name.wood";
                case "Stone": return "gather.limit.name.stone";
                case "Ore": return "gather.limit.name.ore";
                // An empty key passed on to Ru or En is not in Index, so it comes back as "",
                // leaving no visible name. A null limitKey also lands here, since switch on null
                // takes the default branch.
                default: return "";
            }
        }

        /// <summary>The limit key of the prefab's category, or the prefab itself when it has none.</summary>
        public static string ReportKey(string prefab)
        {
            // The category key is preferred whenever it is non-empty; the Length check requires
            // KeyOf to return a non-null string.
            string key = GatherLimitItems.KeyOf(GatherLimitItems.CategoryOf(prefab));
            // For example, if KeyOf yields "Stone" the result is "Stone"; if it yields "", the
            // prefab name itself is used as the report key.
            return key.Length > 0 ? key : prefab;
        }
    }
}
