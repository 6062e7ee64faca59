/*
 * Maps tree prefab names to a species and a part of the tree, and turns that into axe requirements
 * and short Russian or English phrases. Prefab lookups go through Clean and the Prefabs catalog.
 * Species data comes from a linear search of Kinds. The phrase builders (NeedAxe, AxeFor,
 * WhoGives) combine ForWhat, Info and AxeName. Axe tiers index three parallel arrays. ItemOfPhrase
 * maps a player's free wording to an item name by comparing stem sets against the Aliases table.
 * All tables are static and filled once, so every method reads them and none writes them.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Immutable per-species record: display names, the axe tier needed to cut the standing tree,
    /// and the item names the species yields.
    /// </summary>
    public sealed class TreeKindInfo
    {
        /// <summary>
        /// Key used by Info to find this record. Each TreeKind appears at most once in Kinds, so
        /// the key is unique there.
        /// </summary>
        public readonly TreeKind Kind;

        /// <summary>Имя, как его говорят: «берёза».</summary>
        public readonly string Ru;

        /// <summary>То же имя в родительном падеже.</summary>
        public readonly string RuGenitive;
        /// <summary>
        /// English display name, inserted after "for the " in ForWhat and so written in lower case.
        /// </summary>
        public readonly string En;

        /// <summary>Минимальный уровень топора для стоячего дерева.</summary>
        public readonly int StandingTier;

        /// <summary>Что из этого дают (имена предметов).</summary>
        public readonly string[] Products;

        /// <summary>
        /// Only code in this assembly can construct a record. The products array is stored as
        /// given, so it is shared with the caller.
        /// </summary>
        internal TreeKindInfo(TreeKind kind, string ru, string ruGenitive, string en, int tier, string[] products)
        {
            Kind = kind; Ru = ru; RuGenitive = ruGenitive; En = en; StandingTier = tier; Products = products;
        }
    }

    /// <summary>
    /// Что есть какое дерево: по префабу — вид и часть, какой топор нужен и кто что даёт.
    /// </summary>
    public static class TreeKindRules
    {
        /// <summary>
        /// Order matters: KindsYielding returns kinds in this order, and WhoGives lists names in
        /// it. For "Wood", all eleven kinds are returned, starting with beech.
        /// </summary>
        private static readonly TreeKindInfo[] Kinds =
        {
            new TreeKindInfo(TreeKind.Beech, "бук", "бука", "beech", 0,
                new[] { "Wood", "Resin", "BeechSeeds", "Feathers" }),
            new TreeKindInfo(TreeKind.Fir, "ель", "ели", "fir", 0,
                new[] { "Wood", "FirCone", "Resin", "Feathers" }),
            new TreeKindInfo(TreeKind.Pine, "сосна", "сосны", "pine", 0,
                new[] { "RoundLog", "Wood", "Resin", "PineCone", "Feathers" }),
            new TreeKindInfo(TreeKind.Deadwood, "пень", "пня", "stump", 0,
                new[] { "Wood", "Frostwood" }),
            new TreeKindInfo(TreeKind.Birch, "берёза", "берёзы", "birch", 2,
                new[] { "FineWood", "Wood", "Resin", "BirchSeeds", "Feathers" }),
            new TreeKindInfo(TreeKind.Oak, "дуб", "дуба", "oak", 2,
                new[] { "FineWood", "Wood", "Resin", "Acorn", "Feathers" }),
            new TreeKindInfo(TreeKind.Swamp, "болотное дерево", "болотного дерева", "swamp tree", 2,
                new[] { "ElderBark", "Wood" }),
            new TreeKindInfo(TreeKind.Yggdrasil, "побег Иггдрасиля", "побега Иггдрасиля", "Yggdrasil shoot", 4,
                new[] { "YggdrasilWood", "Wood", "Resin", "Feathers" }),
            new TreeKindInfo(TreeKind.Ashlands, "пепельное дерево", "пепельного дерева", "Ashlands tree", 0,
                new[] { "Blackwood", "CharcoalResin", "Wood" }),
            new TreeKindInfo(TreeKind.NorthFir, "северная ель", "северной ели", "northern fir", 0,
                new[] { "Frostwood", "Wood", "FirConeFrost", "FirCone", "Resin", "Feathers" }),
            new TreeKindInfo(TreeKind.NorthPine, "северная сосна", "северной сосны", "northern pine", 0,
                new[] { "Frostwood", "Wood", "Resin", "PineCone", "Feathers" }),
        };

        /// <summary>
        /// Keys are exact prefab names. Each maps to a (kind, part) pair, with the kind as Key and
        /// the part as Value, as read back in TryPrefab.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<TreeKind, TreePart>> Prefabs = Build();

        /// <summary>Префаб топора по уровню; пустая строка — уровня нет.</summary>
        private static readonly string[] AxeByTier =
            { "AxeStone", "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal", "", "AxeGold" };

        /// <summary>
        /// Parallel to AxeByTier and AxeEn by index. All three have seven entries, so one tier
        /// indexes all of them.
        /// </summary>
        private static readonly string[] AxeRu =
        {
            "каменный топор", "кремнёвый топор", "бронзовый топор", "железный топор",
            "топор из чёрного металла", "", "нордский топор"
        };

        /// <summary>
        /// The empty entry keeps the same index as the empty prefab and Russian name. AxeName
        /// treats it as "no name" and falls back to a generic phrase.
        /// </summary>
        private static readonly string[] AxeEn =
            { "stone axe", "flint axe", "bronze axe", "iron axe", "black metal axe", "", "Nordic axe" };

        /// <summary>Как игроки называют древесину → имя предмета.</summary>
        private static readonly KeyValuePair<string, string>[] Aliases =
        {
            new KeyValuePair<string, string>("смолистая древесина", "RoundLog"),
            new KeyValuePair<string, string>("смолистое дерево", "RoundLog"),
            new KeyValuePair<string, string>("сердцевина", "RoundLog"),
            new KeyValuePair<string, string>("сосновая древесина", "RoundLog"),
            new KeyValuePair<string, string>("core wood", "RoundLog"),
            new KeyValuePair<string, string>("мелкая древесина", "FineWood"),
            new KeyValuePair<string, string>("тонкая древесина", "FineWood"),
            new KeyValuePair<string, string>("хорошая древесина", "FineWood"),
            new KeyValuePair<string, string>("березовая древесина", "FineWood"),
            new KeyValuePair<string, string>("дубовая древесина", "FineWood"),
            new KeyValuePair<string, string>("fine wood", "FineWood"),
            new KeyValuePair<string, string>("кора", "ElderBark"),
            new KeyValuePair<string, string>("древесная кора", "ElderBark"),
            new KeyValuePair<string, string>("болотная кора", "ElderBark"),
            new KeyValuePair<string, string>("elder bark", "ElderBark"),
            new KeyValuePair<string, string>("черное дерево", "Blackwood"),
            new KeyValuePair<string, string>("черная древесина", "Blackwood"),
            new KeyValuePair<string, string>("пепельное дерево", "Blackwood"),
            new KeyValuePair<string, string>("ясень", "Blackwood"),
            new KeyValuePair<string, string>("ashwood", "Blackwood"),
            new KeyValuePair<string, string>("северная древесина", "Frostwood"),
            new KeyValuePair<string, string>("ледяная древесина", "Frostwood"),
            new KeyValuePair<string, string>("мерзлая древесина", "Frostwood"),
            new KeyValuePair<string, string>("иггдрасиль", "YggdrasilWood"),
            new KeyValuePair<string, string>("yggdrasil wood", "YggdrasilWood"),
            new KeyValuePair<string, string>("еловые шишки", "FirCone"),
            new KeyValuePair<string, string>("северные шишки", "FirConeFrost"),
        };

        /// <summary>Каталог: префаб → вид дерева и его часть.</summary>
        private static Dictionary<string, KeyValuePair<TreeKind, TreePart>> Build()
        {
            // The comparison is ordinal and case-sensitive, so "FirTree_big" and a lower-case
            // spelling would be different keys. Prefab names must match exactly after Clean.
            var m = new Dictionary<string, KeyValuePair<TreeKind, TreePart>>(StringComparer.Ordinal);
            // Assigning through the indexer means a name registered twice keeps its last kind and
            // part instead of throwing.
            void Add(TreeKind kind, TreePart part, params string[] names)
            {
                foreach (string n in names) m[n] = new KeyValuePair<TreeKind, TreePart>(kind, part);
            }

            // Species differ in which parts they register. For example, swamp trees have no half
            // log or sapling, and deadwood has only stumps and a small branch.
            Add(TreeKind.Beech, TreePart.Standing, "Beech1");
            Add(TreeKind.Beech, TreePart.Small, "Beech_small1", "Beech_small2");
            Add(TreeKind.Beech, TreePart.Log, "beech_log");
            Add(TreeKind.Beech, TreePart.HalfLog, "beech_log_half");
            Add(TreeKind.Beech, TreePart.Stump, "Beech_Stub");
            Add(TreeKind.Beech, TreePart.Sapling, "Beech_Sapling");

            Add(TreeKind.Birch, TreePart.Standing, "Birch1", "Birch1_aut", "Birch2", "Birch2_aut");
            Add(TreeKind.Birch, TreePart.Log, "Birch_log");
            Add(TreeKind.Birch, TreePart.HalfLog, "Birch_log_half");
            Add(TreeKind.Birch, TreePart.Stump, "BirchStub");
            Add(TreeKind.Birch, TreePart.Sapling, "Birch_Sapling");

            Add(TreeKind.Oak, TreePart.Standing, "Oak1");
            Add(TreeKind.Oak, TreePart.Log, "Oak_log");
            Add(TreeKind.Oak, TreePart.HalfLog, "Oak_log_half");
            Add(TreeKind.Oak, TreePart.Stump, "OakStub");
            Add(TreeKind.Oak, TreePart.Sapling, "Oak_Sapling");

            Add(TreeKind.Fir, TreePart.Standing, "FirTree");
            Add(TreeKind.Fir, TreePart.Small, "FirTree_small", "FirTree_small_dead");
            Add(TreeKind.Fir, TreePart.Log, "FirTree_log");
            Add(TreeKind.Fir, TreePart.HalfLog, "FirTree_log_half");
            Add(TreeKind.Fir, TreePart.Stump, "FirTree_Stub");
            Add(TreeKind.Fir, TreePart.Sapling, "FirTree_Sapling");
            Add(TreeKind.Fir, TreePart.OldLog, "FirTree_oldLog");

            Add(TreeKind.Pine, TreePart.Standing, "Pinetree_01", "PineTree");
            Add(TreeKind.Pine, TreePart.Log, "PineTree_log", "PineTree_logOLD");
            Add(TreeKind.Pine, TreePart.HalfLog, "PineTree_log_half", "PineTree_log_halfOLD");
            Add(TreeKind.Pine, TreePart.Stump, "Pinetree_01_Stub");
            Add(TreeKind.Pine, TreePart.Sapling, "PineTree_Sapling");

            // "FirTree_big" counts as a northern fir, not as a Fir, so its axe tier and product
            // list come from the NorthFir record.
            Add(TreeKind.NorthFir, TreePart.Standing, "SnowFirTree", "SnowFirTree 2", "FirTree_big");
            Add(TreeKind.NorthFir, TreePart.Small, "SnowFirTree_small");
            Add(TreeKind.NorthFir, TreePart.Log, "FirTree_Snow_log", "FirTree_Big_log");
            Add(TreeKind.NorthFir, TreePart.HalfLog, "FirTree_Snow_log_half", "FirTree_big_log_half");
            Add(TreeKind.NorthFir, TreePart.Stump, "FirTree_Snow_Stub", "FirTree_Big_plantable_Stub");
            Add(TreeKind.NorthFir, TreePart.Sapling, "FirTree_big_Sapling");
            Add(TreeKind.NorthFir, TreePart.OldLog, "FirTree_oldLog_deepnorth");

            // The dead snow pine is registered as Standing, so it gets the standing-tree wording
            // and tier.
            Add(TreeKind.NorthPine, TreePart.Standing, "Pinetree_Snow", "Pinetree_Snow_dead");
            Add(TreeKind.NorthPine, TreePart.Log, "PineTree_Snow_log", "PineTree_Snow_log_XL");
            Add(TreeKind.NorthPine, TreePart.HalfLog,
                "PineTree_Snow_log_half", "PineTree_Snow_log_XL_half", "PineTree_Snow_log_half_frost_troll");
            Add(TreeKind.NorthPine, TreePart.Stump, "Pinetree_Snow_Stub");

            Add(TreeKind.Swamp, TreePart.Standing, "SwampTree1");
            Add(TreeKind.Swamp, TreePart.Log, "SwampTree1_log");
            Add(TreeKind.Swamp, TreePart.Stump, "SwampTree1_Stub");

            Add(TreeKind.Yggdrasil, TreePart.Standing, "YggaShoot1", "YggaShoot2", "YggaShoot3");
            Add(TreeKind.Yggdrasil, TreePart.Small, "YggaShoot_small1");
            Add(TreeKind.Yggdrasil, TreePart.Log, "yggashoot_log");
            Add(TreeKind.Yggdrasil, TreePart.HalfLog, "yggashoot_log_half");
            Add(TreeKind.Yggdrasil, TreePart.Stump, "ShootStump");

            Add(TreeKind.Ashlands, TreePart.Standing,
                "AshlandsTree1", "AshlandsTree3", "AshlandsTree4", "AshlandsTree5", "AshlandsTree6", "AshlandsTree6_big");
            Add(TreeKind.Ashlands, TreePart.Small, "AshlandsBranch1", "AshlandsBranch2", "AshlandsBranch3", "AshlandsBush1");
            Add(TreeKind.Ashlands, TreePart.Log, "AshlandsTreeLog1", "AshlandsTreeLog2");
            Add(TreeKind.Ashlands, TreePart.HalfLog, "AshlandsTreeLogHalf1", "AshlandsTreeLogHalf2");
            Add(TreeKind.Ashlands, TreePart.Stump, "AshlandsTreeStump1", "AshlandsTreeStump2", "AshlandsTreeStump3");

            // Every deadwood prefab falls under one kind. ForWhat therefore describes all of them
            // as a stump without naming a species.
            Add(TreeKind.Deadwood, TreePart.Stump, "stubbe", "stubbe_deepnorth", "StumpLog", "StumpHole", "StumpHut");
            Add(TreeKind.Deadwood, TreePart.Small, "BigBranch");
            return m;
        }

        /// <summary>Все известные префабы.</summary>
        public static IReadOnlyCollection<string> KnownPrefabs => Prefabs.Keys;

        /// <summary>Все виды деревьев.</summary>
        public static IReadOnlyList<TreeKindInfo> All => Array.AsReadOnly(Kinds);

        /// <summary>Имя префаба без пробелов по краям и без «(Clone)».</summary>
        private static string Clean(string prefab)
        {
            // A null or empty name becomes "". That is not a catalog key, so TryPrefab returns
            // false.
            if (string.IsNullOrEmpty(prefab)) return "";
            string s = prefab.Trim();
            // Only a "(Clone)" after the first character is cut. Example: "  Birch2 (Clone) "
            // trims to "Birch2 (Clone)", finds the suffix at index 7, and ends as "Birch2". Inner
            // spaces such as in "SnowFirTree 2" are kept.
            int i = s.IndexOf("(Clone)", StringComparison.Ordinal);
            if (i > 0) s = s.Substring(0, i).TrimEnd();
            return s;
        }

        /// <summary>Вид и часть дерева по префабу; false, если префаб не из каталога.</summary>
        public static bool TryPrefab(string prefab, out TreeKind kind, out TreePart part)
        {
            // Both outputs are reset before the lookup, so a miss reports None/None rather than
            // leaving stale values.
            kind = TreeKind.None;
            part = TreePart.None;
            if (!Prefabs.TryGetValue(Clean(prefab), out var entry)) return false;
            kind = entry.Key;
            part = entry.Value;
            return true;
        }

        /// <summary>
        /// Same lookup as TryPrefab with the part dropped. Unknown prefabs give TreeKind.None.
        /// </summary>
        public static TreeKind KindOf(string prefab)
        {
            return TryPrefab(prefab, out var kind, out _) ? kind : TreeKind.None;
        }

        /// <summary>
        /// Linear scan over Kinds. It returns null for any kind without a record, such as
        /// TreeKind.None.
        /// </summary>
        public static TreeKindInfo Info(TreeKind kind)
        {
            foreach (var info in Kinds)
                if (info.Kind == kind) return info;
            return null;
        }

        /// <summary>Виды деревьев, из которых выпадает предмет.</summary>
        public static IReadOnlyList<TreeKind> KindsYielding(string item)
        {
            // A fresh list is built on each call, so callers may keep or change it.
            var kinds = new List<TreeKind>();
            // An empty or null item returns an empty list.
            if (string.IsNullOrEmpty(item)) return kinds;
            // Array.IndexOf matches item names exactly and case-sensitively. "FineWood" gives
            // Birch then Oak; "fine wood" gives nothing.
            foreach (var info in Kinds)
                if (Array.IndexOf(info.Products, item) >= 0) kinds.Add(info.Kind);
            return kinds;
        }

        /// <summary>
        /// Out-of-range tiers return "", the same value as the empty slot, so callers cannot tell
        /// the two apart.
        /// </summary>
        public static string AxePrefab(int tier)
        {
            if (tier < 0 || tier >= AxeByTier.Length) return "";
            return AxeByTier[tier];
        }

        /// <summary>
        /// Example: tier 3 gives "iron axe" or "железный топор". Tier 5 (empty slot) and tier 9
        /// (out of range) both give the generic "axe of tier N" or "топор уровня N".
        /// </summary>
        public static string AxeName(int tier, bool english)
        {
            if (tier >= 0 && tier < AxeRu.Length && AxeRu[tier].Length > 0)
                return english ? AxeEn[tier] : AxeRu[tier];
            return english ? "axe of tier " + tier : "топор уровня " + tier;
        }

        /// <summary>«для бревна берёзы» / «for the birch log» — для чего нужен топор.</summary>
        private static string ForWhat(string prefab, bool english)
        {
            // An unknown prefab yields "", and the callers then leave out the "for what" part.
            if (!TryPrefab(prefab, out var kind, out var part)) return "";
            var info = Info(kind);
            if (info == null) return "";
            // Deadwood is checked before the part, so every deadwood prefab reads "for the stump"
            // whatever its registered part.
            if (kind == TreeKind.Deadwood)
                return english ? "for the stump" : "для пня";
            switch (part)
            {
                // All three log parts share the log wording. Example: "Birch_log_half" gives "для
                // бревна берёзы" or "for the birch log".
                case TreePart.Log:
                case TreePart.HalfLog:
                case TreePart.OldLog:
                    return english ? "for the " + info.En + " log" : "для бревна " + info.RuGenitive;
                case TreePart.Stump:
                    return english ? "for the " + info.En + " stump" : "для пня " + info.RuGenitive;
                // Standing, Small and Sapling all fall here and name only the species, e.g. "for
                // the oak".
                default:
                    return english ? "for the " + info.En : "для " + info.RuGenitive;
            }
        }

        /// <summary>Сообщение о нехватке топора, по-русски и по-английски.</summary>
        public static string NeedAxe(string prefab, int tier)
        {
            // The Russian and English descriptions are built separately so one message can carry
            // both.
            string ru = ForWhat(prefab, false);
            string en = ForWhat(prefab, true);
            string axeEn = AxeName(tier, true);
            // The article depends only on the first letter of the English axe name. "iron axe" and
            // the fallback "axe of tier 5" take "an"; "Nordic axe" takes "a".
            string article = axeEn.Length > 0 && "aeiouAEIOU".IndexOf(axeEn[0]) >= 0 ? "an " : "a ";
            // Example ("Oak1", 2): "Нужен бронзовый топор для дуба (need a bronze axe for the oak,
            // tier 2)". For an unknown prefab, both "for what" parts are omitted.
            return "Нужен " + AxeName(tier, false) + (ru.Length > 0 ? " " + ru : "")
                   + " (need " + article + axeEn + (en.Length > 0 ? " " + en : "") + ", tier " + tier + ")";
        }

        /// <summary>
        /// Russian only. It returns "" when the prefab is unknown, rather than naming an axe with
        /// no object.
        /// </summary>
        public static string AxeFor(string prefab, int tier)
        {
            string ru = ForWhat(prefab, false);
            return ru.Length == 0 ? "" : AxeName(tier, false) + " " + ru;
        }

        /// <summary>Какие деревья дают предмет и какой топор для них нужен.</summary>
        public static string WhoGives(string item, string itemDisplay)
        {
            // Kinds come back in Kinds order, which fixes the order of names in the message.
            var kinds = KindsYielding(item);
            if (kinds.Count == 0) return "";
            var names = new List<string>();
            // Starts at int.MaxValue so the first non-deadwood kind sets the minimum. Only kinds
            // that reach the Add below lower it.
            int tier = int.MaxValue;
            foreach (var kind in kinds)
            {
                var info = Info(kind);
                // Deadwood is skipped both as a name and for the tier. For "Frostwood" the list is
                // "северная ель и северная сосна" with tier 0, giving "каменный топор".
                if (kind == TreeKind.Deadwood) continue;
                names.Add(info.Ru);
                tier = Math.Min(tier, info.StandingTier);
            }
            // If deadwood is the only source, no names remain, and "" is returned instead of a
            // message with an int.MaxValue tier.
            if (names.Count == 0) return "";
            // All names but the last are joined with commas, and the last is joined with «и».
            // Example: three names give "бук, ель и сосна".
            string list = names.Count == 1
                ? names[0]
                : string.Join(", ", names.GetRange(0, names.Count - 1)) + " и " + names[names.Count - 1];
            // A null itemDisplay falls back to the raw item name inside the quotes.
            return "«" + (itemDisplay ?? item) + "» дают: " + list + " (нужен " + AxeName(tier, false) + " или лучше)";
        }

        /// <summary>Предмет по фразе игрока через словарь названий; пусто, если не узнали.</summary>
        public static string ItemOfPhrase(string phrase)
        {
            // Null, empty or whitespace phrases return "" without stemming.
            if (string.IsNullOrWhiteSpace(phrase)) return "";
            HashSet<string> stems = CraftNameResolver.StemSet(phrase);
            // Phrases with no stems, or with more than four, are rejected. No alias in the table
            // has more than three words.
            if (stems.Count == 0 || stems.Count > 4) return "";
            // Matching uses set equality, so word order and repeated words in the phrase do not
            // matter. The first alias in table order whose stem set matches wins.
            foreach (var alias in Aliases)
                if (CraftNameResolver.StemSet(alias.Key).SetEquals(stems)) return alias.Value;
            return "";
        }
    }
}
