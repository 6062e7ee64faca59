/*
 * Maps a wood item id to a hint about where it comes from: a level, a minimum tier, Russian and
 * English text, and the prefab-name prefixes of its sources. TryGet finds an entry by exact id,
 * Matches tests a prefab name against that entry's prefixes, Items lists the ids in table order,
 * and KeyOf builds a translation key for an item. Nothing in this class changes the table after it
 * is built.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class WoodItemSourceRules
    {
        /// <summary>
        /// Holds one table row; the constructor is internal, so rows can be created only inside
        /// this assembly.
        /// </summary>
        public sealed class Hint
        {
            public readonly string Item, Level, RuText, EnText;
            public readonly string[] Prefixes;
            public readonly int MinimumTier;
            internal Hint(string item, string level, int minimumTier,
                string[] prefixes, string ru, string en)
            { Item = item; Level = level; MinimumTier = minimumTier; Prefixes = prefixes; RuText = ru; EnText = en; }
        }

        /// <summary>
        /// Each entry's Level is either tree or log, and prefixes overlap between entries, so a
        /// prefab starting with oak matches both Resin and FineWood.
        /// </summary>
        private static readonly Hint[] Table =
        {
            new Hint("Resin", "tree", 0, new[] { "beech", "firtree", "snowfir", "pinetree", "birch", "oak", "yggashoot" }, "Смолу дают деревья: бук, ель и сосна (любым топором), берёза и дуб (бронзовым и выше); шанс с дерева мал, нужно много деревьев", "Resin comes from trees: beech, fir and pine (any axe), birch and oak (bronze or better); the chance per tree is small, so many trees are needed"),
            new Hint("ElderBark", "log", 2, new[] { "swamptree" }, "Кору древа даёт бревно болотного дерева (нужно сначала повалить дерево, бронзовым топором)", "Bark comes out of the log of a swamp tree (the tree has to be felled first, with a bronze axe)"),
            new Hint("FineWood", "log", 2, new[] { "oak", "birch" }, "Качественную древесину дают половинки брёвен дуба и берёзы (бронзовым топором)", "Fine wood comes from the halves of oak and birch logs (bronze axe)"),
            new Hint("RoundLog", "log", 0, new[] { "pinetree" }, "Цельную (смолистую) древесину дают половинки брёвен сосны Чёрного леса, любым топором; северная сосна её не даёт", "Core wood comes from the halves of Black Forest pine logs, any axe; the northern pine gives none"),
            new Hint("YggdrasilWood", "tree", 4, new[] { "yggashoot" }, "Древесину Иггдрасиля дают побеги Иггдрасиля (топор из чёрного металла)", "Yggdrasil wood comes from yggdrasil shoots (black metal axe)"),
            new Hint("Blackwood", "tree", 0, new[] { "ashlands" }, "Пепельную древесину дают деревья, их брёвна, пни и ветви Пепельных земель (любым топором)", "Ashwood comes from the trees, logs, stumps and branches of the Ashlands (any axe)"),
            new Hint("Frostwood", "log", 0, new[] { "firtree_snow", "firtree_big", "pinetree_snow", "snowfir", "firtree_oldlog_deepnorth" }, "Древесину северной ели дают брёвна северных елей и сосен, их пни и упавшие стволы Глубокого севера (любым топором)", "Frostwood comes from the logs of northern firs and pines, their stumps and the fallen trunks of the Deep North (any axe)")
        };
        public static bool TryGet(string item, out Hint hint)
        {
            hint = null;
            if (string.IsNullOrEmpty(item)) return false;
            // Ids compare ordinally and case-sensitively, so resin finds nothing; a null or empty
            // id returns false and leaves hint null.
            foreach (var h in Table) if (string.Equals(h.Item, item, StringComparison.Ordinal)) { hint = h; return true; }
            return false;
        }

        /// <summary>Does this prefab belong to the source class of the item?
        /// The prefab name is trimmed and lowercased, then compared by prefix
        /// with the item's prefab families, so suffixes and numbers after the
        /// family name still match.</summary>
        public static bool Matches(string item, string prefabName)
        {
            Hint h;
            if (!TryGet(item, out h) || string.IsNullOrEmpty(prefabName)) return false;
            // Only the prefab name is lowercased, and the table's prefixes are already lowercase,
            // so a name such as Pinetree_01 matches pinetree.
            string name = prefabName.Trim().ToLowerInvariant();
            foreach (var p in h.Prefixes)
                if (name.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        public static IReadOnlyList<string> Items()
        {
            // A new list is built on each call, so a caller may change it without touching the
            // table.
            var list = new List<string>(Table.Length);
            foreach (var h in Table) list.Add(h.Item);
            return list;
        }

        /// <summary>
        /// The item is lowercased into the key, so ElderBark gives tree.safety.hint.elderbark; a
        /// null item throws.
        /// </summary>
        public static string KeyOf(string item) => "tree.safety.hint." + item.ToLowerInvariant();
    }
}
