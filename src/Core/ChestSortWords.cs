using System;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Reads chest signs and writes category codes for the chest sort.</summary>
    public static class ChestSortWords
    {
        private static readonly string[] KeepWords = { "keep", "nosort", "не трог", "не сортир" };

        /// <summary>A sign asking that the chest be left alone.</summary>
        public static bool Keep(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string low = text.ToLowerInvariant().Replace('ё', 'е');
            foreach (var word in KeepWords)
                if (low.IndexOf(word, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>The first category a sign names, word by word; None when it names none.</summary>
        public static ChestSortCategory FirstCategory(string text)
        {
            if (string.IsNullOrEmpty(text)) return ChestSortCategory.None;
            var word = new StringBuilder();
            string low = text.ToLowerInvariant().Replace('ё', 'е');
            for (int i = 0; i <= low.Length; i++)
            {
                if (i < low.Length && char.IsLetter(low[i])) { word.Append(low[i]); continue; }
                if (word.Length == 0) continue;
                var category = FromCode(ChestSortPhraseParser.CodeOfWord(word.ToString()));
                if (category != ChestSortCategory.None) return category;
                word.Clear();
            }
            return ChestSortCategory.None;
        }

        /// <summary>The code a category is stored and spoken under: its name.</summary>
        public static string Code(ChestSortCategory category) => category.ToString();

        /// <summary>The category of a code; None for an unknown code.</summary>
        public static ChestSortCategory FromCode(string code)
        {
            if (string.IsNullOrEmpty(code) || !char.IsLetter(code[0])) return ChestSortCategory.None;
            return Enum.TryParse(code, false, out ChestSortCategory category) && Enum.IsDefined(typeof(ChestSortCategory), category)
                ? category : ChestSortCategory.None;
        }
    }
}
