/*
 * Turns Russian item, material, creature, boss, biome and station words into English tokens.
 * Translation tries an exact word first, then a stem of at least five characters built from the
 * same word table. Helpers also classify stems as set words, tokens as fillers, and stems as
 * armour slots. All tables are static and built once in the class initializer.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    internal static class KnowledgeVocabulary
    {
        /// <summary>
        /// Words must stay declared before Stems: static initializers run in text order, and
        /// BuildStems reads Words, so swapping them would make BuildStems enumerate a null
        /// dictionary and throw.
        /// </summary>
        private static readonly Dictionary<string, string> Words = Build();
        private static readonly Dictionary<string, string> Stems = BuildStems();
        /// <summary>
        /// These entries are checked against stems, which is why partial forms such as "брон" and
        /// "доспех" appear next to whole English words.
        /// </summary>
        private static readonly HashSet<string> SetWords = new HashSet<string>(StringComparer.Ordinal)
        { "сет", "комплект", "набор", "set", "armor", "armour", "gear", "kit", "outfit", "брон", "доспех", "обмундирован", "экипировк" };
        /// <summary>
        /// Tokens in this set carry no item meaning, for example "слиток" or "items", and are
        /// matched as whole tokens with ordinal comparison.
        /// </summary>
        private static readonly HashSet<string> Fillers = new HashSet<string>(StringComparer.Ordinal)
        { "слиток", "слитки", "слитков", "слитка", "слитку", "ingot", "ingots", "bar", "bars", "штука", "штуки", "штук", "предмет", "предметы", "вещь",
            "вещи", "item", "items", "thing", "things", "one", "some", "any", "мне", "нам", "такой" };

        private static Dictionary<string, string> BuildStems()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> p in Words)
            {
                string stem = CraftNameResolver.Stem(p.Key);
                // Stems shorter than five characters are skipped to keep short stems from matching
                // unrelated words. When two words share a stem, the entry the dictionary
                // enumerates first keeps it.
                if (stem.Length >= 5 && !map.ContainsKey(stem)) map[stem] = p.Value;
            }
            return map;
        }

        /// <summary>
        /// Later calls overwrite earlier keys. "древний" and "древнего" appear under both ancient
        /// and elder, so both end up mapped to "elder", while "древнее" stays "ancient".
        /// </summary>
        private static Dictionary<string, string> Build()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            Add("bronze", new[] { "бронза", "бронзовый", "бронзовая", "бронзовое", "бронзовые", "бронзы", "бронзу", "бронзовых" }, map);
            Add("iron", new[] { "железо", "железный", "железная", "железное", "железные", "железа" }, map);
            Add("copper", new[] { "медь", "медный", "медная", "медное", "медные", "меди", "медной", "медную", "медного", "медному", "медным", "медных", "медью" }, map);
            Add("tin", new[] { "олово", "оловянный", "оловянная", "олова", "оловянное" }, map);
            Add("silver", new[] { "серебро", "серебряный", "серебряная", "серебра" }, map);
            Add("leather", new[] { "кожа", "кожаный", "кожаная", "кожаное", "кожаные", "кожи" }, map);
            Add("troll", new[] { "тролль", "троллий", "троллиный", "тролля" }, map);
            Add("wolf", new[] { "волк", "волчий", "волчья", "волка" }, map);
            Add("wood", new[] { "дерево", "древесина", "древесину", "дерева", "деревянный", "бревно", "бревна", "бревен" }, map);
            Add("stone", new[] { "камень", "камня", "каменный", "камни", "камней" }, map);
            Add("coal", new[] { "уголь", "угля", "угольный" }, map);
            Add("charcoal", new[] { "древесный" }, map);
            Add("flint", new[] { "кремень", "кремня", "кремнёвый", "кремневый" }, map);
            Add("resin", new[] { "смола", "смолу", "смолы" }, map);
            Add("bark", new[] { "кора", "кору", "коры", "коре" }, map);
            Add("antler", new[] { "рог", "рога", "рогов", "рогатый" }, map);
            Add("hard", new[] { "твердый", "твёрдый", "твердые", "твердого" }, map);
            Add("hide", new[] { "шкура", "шкуру", "шкуры", "шкур" }, map);
            Add("scraps", new[] { "обрезки", "обрезков", "лоскуты" }, map);
            Add("ore", new[] { "руда", "руду", "руды" }, map);
            Add("core", new[] { "ядро", "ядра", "ядер" }, map);
            Add("trophy", new[] { "трофей", "трофея", "трофеи" }, map);
            Add("bone", new[] { "кость", "кости", "костей" }, map);
            Add("withered", new[] { "иссохший", "иссохшие", "иссохшая" }, map);
            Add("ancient", new[] { "древний", "древнее", "древнего" }, map);
            Add("seed", new[] { "семя", "семена", "семян" }, map);
            Add("pickaxe", new[] { "кирка", "кирку", "кирки", "кирок" }, map);
            Add("axe", new[] { "топор", "топора", "топоры" }, map);
            Add("hammer", new[] { "молот", "молоток", "молотка" }, map);
            Add("bow", new[] { "лук", "лука" }, map);
            Add("shield", new[] { "щит", "щита" }, map);
            Add("helmet", new[] { "шлем", "шлема", "шапка" }, map);
            Add("deer", new[] { "олень", "оленя", "оленьи", "оленьего", "олени" }, map);
            Add("boar", new[] { "кабан", "кабана", "кабаны" }, map);
            Add("surtling", new[] { "суртлинг", "суртлинга", "суртлинги", "суртлингов", "суртлинге" }, map);
            Add("draugr", new[] { "драугр", "драугра", "драугры" }, map);
            Add("eikthyr", new[] { "эйктюр", "эйктюра", "эйктир", "эйктира" }, map);
            Add("bonemass", new[] { "бонемасс", "бонемасса", "боунмасс", "масса", "массу", "массы", "костяная масса", "костяную массу" }, map);
            Add("elder", new[] { "старейшина", "старейшину", "древний", "древнего", "древнему" }, map);
            Add("moder", new[] { "модер", "модера", "модеру", "модеры" }, map);
            Add("yagluth", new[] { "яглут", "яглута", "яглуту" }, map);
            Add("queen", new[] { "королева", "королеву", "королевы" }, map);
            Add("fader", new[] { "прародитель", "прародителя", "прародителю", "фейдер", "фейдера" }, map);
            Add("crypt", new[] { "склеп", "склепа", "склепы", "крипта", "крипту", "крипты", "склепе" }, map);
            Add("sunken", new[] { "затонувший", "затонувшие", "затонувшего" }, map);
            Add("burning", new[] { "горящий", "горящие", "горящего" }, map);
            Add("forest", new[] { "лес", "леса" }, map);
            Add("black", new[] { "черный", "чёрный", "черного", "чёрного" }, map);
            Add("swamp", new[] { "болото", "болота", "болоте" }, map);
            Add("meadows", new[] { "луг", "луга", "луговой" }, map);
            Add("mountain", new[] { "гора", "горы", "горах" }, map);
            Add("plains", new[] { "равнины", "равнина", "равнинах" }, map);
            Add("forge", new[] { "кузница", "кузню", "кузни", "кузнице" }, map);
            Add("workbench", new[] { "верстак", "верстака", "верстаке" }, map);
            Add("smelter", new[] { "плавильня", "плавильню", "плавильни", "плавильне" }, map);
            Add("kiln", new[] { "печь", "печи", "печку" }, map);
            return map;
        }

        private static void Add(string english, string[] russian, Dictionary<string, string> into)
        {
            // Keys are stored with ё replaced by е, so "твёрдый" is stored as "твердый". A token
            // that still contains ё can only match through the stem path.
            foreach (string word in russian) into[word.Replace('ё', 'е')] = english;
        }

        internal static bool IsSetWord(string stem) { return SetWords.Contains(stem); }
        internal static bool IsFiller(string token) { return Fillers.Contains(token); }

        // Explicit slot words only — "броня" names no slot, so no helm is invented for it.
        internal static string SlotOf(string stem)
        {
            // Matching is exact on the stem, so callers must pass a stemmed word. Anything not
            // listed gives an empty string, which means no slot.
            switch (stem)
            {
                case "кирас": case "куртк": case "туник": case "chest": case "tunic": case "нагрудник": case "cuirass": case "breastplate": case "chestplate": return "Chest";
                case "понож": case "pants": case "greaves": case "штан": case "legs": case "ног": case "leggings": return "Legs";
                case "капюшон": case "шлем": case "шапк": case "helm": case "hood": case "helmet": return "Helmet";
                default: return "";
            }
        }

        /// <summary>
        /// Returns the English word for one token, or an empty string when neither lookup hits;
        /// "меди", for example, returns "copper" directly. The five-character stem threshold
        /// matches the one BuildStems used.
        /// </summary>
        internal static string English(string token)
        {
            string direct;
            if (Words.TryGetValue(token, out direct)) return direct;
            string stem = CraftNameResolver.Stem(token);
            string mapped;
            return stem.Length >= 5 && Stems.TryGetValue(stem, out mapped) ? mapped : "";
        }

        /// <summary>
        /// Unknown tokens are kept as spoken and known ones are replaced. If the tokens are
        /// "медный" and "щит", the result is "copper shield". If no token is known the result is an
        /// empty string rather than the original text, so callers can tell that nothing was
        /// translated.
        /// </summary>
        internal static string Translate(string spoken)
        {
            var tokens = CraftNameResolver.Tokens(spoken);
            bool any = false;
            var parts = new List<string>(tokens.Count);
            foreach (string token in tokens)
            {
                string english = English(token);
                if (english.Length > 0) { any = true; parts.Add(english); } else parts.Add(token);
            }
            return any ? string.Join(" ", parts) : "";
        }
    }
}
