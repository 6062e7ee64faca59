using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The rules of a give/take order between the player's pack and the companion's: which
    /// stacks it picks, how many units, how they split over the stacks, and what the companion
    /// refuses to part with.
    /// </summary>
    public static class ItemHandoverRules
    {
        /// <summary>
        /// Stacks are sorted exact names first. An all order picks every stack; any other picks the
        /// exactly named stacks when there are some (the rest are other kinds), else every stack.
        /// </summary>
        public static bool[] SelectKinds(string quantity, IReadOnlyList<bool> exactStacks, out bool otherKinds)
        {
            int count = exactStacks?.Count ?? 0;
            bool[] picked = new bool[count];
            bool anyExact = false, anyOther = false;
            for (int i = 0; i < count; i++)
            {
                if (exactStacks[i]) anyExact = true; else anyOther = true;
            }
            otherKinds = anyExact && anyOther;
            bool all = quantity == GivePhraseParser.ModeAll;
            for (int i = 0; i < count; i++) picked[i] = all || !anyExact || exactStacks[i];
            return picked;
        }

        /// <summary>
        /// Units the order asks for, never more than are movable: the dictated number, everything,
        /// or, with no quantity named, one stack's worth.
        /// </summary>
        public static int Wanted(string quantity, int amount, int available, int maxStack)
        {
            int have = Math.Max(0, available);
            if (quantity == GivePhraseParser.ModeAll) return have;
            if (quantity == GivePhraseParser.ModeCount) return Math.Min(Math.Max(0, amount), have);
            return Math.Min(Math.Max(1, maxStack), have);
        }

        /// <summary>The wanted units taken from the stacks in order, each up to what it can move.</summary>
        public static int[] Split(int wanted, IReadOnlyList<int> movableByStack)
        {
            int count = movableByStack?.Count ?? 0;
            int[] plan = new int[count];
            int left = Math.Max(0, wanted);
            for (int i = 0; i < count && left > 0; i++)
            {
                plan[i] = Math.Min(left, Math.Max(0, movableByStack[i]));
                left -= plan[i];
            }
            return plan;
        }

        /// <summary>
        /// At most <paramref name="maxStacks"/> stacks move in one order: later planned stacks are
        /// dropped. Shortfall is the units dropped, planned the units still planned.
        /// </summary>
        public static void CapStacks(int[] plan, int maxStacks, out int shortfall, out int planned)
        {
            shortfall = planned = 0;
            if (plan == null) return;
            int used = 0;
            for (int i = 0; i < plan.Length; i++)
            {
                if (plan[i] < 1) continue;
                if (used >= maxStacks)
                {
                    shortfall += plan[i];
                    plan[i] = 0;
                    continue;
                }
                used++;
                planned += plan[i];
            }
        }

        /// <summary>Whether the phrase is the item's own id or display name (any case, ё as е).</summary>
        public static bool IsExactName(string phrase, string prefabName, string displayName)
        {
            string said = Fold(phrase);
            return said.Length > 0 && (said == Fold(prefabName) || said == Fold(displayName));
        }

        /// <summary>
        /// Why the companion keeps a stack: a quest item; something he wears while fighting; his
        /// last usable tool of its kind while on a protected task; worn gear the order neither
        /// named nor pointed at. None when he hands it over.
        /// </summary>
        public static HandoverRefusal CompanionRefusal(bool quest, bool equipped, bool fighting, bool taskMode,
            bool tool, bool usable, int usableOfKind, bool named, bool refinable)
        {
            if (quest) return HandoverRefusal.QuestItem;
            if (equipped && fighting) return HandoverRefusal.EquippedInFight;
            if (tool && usable && taskMode && usableOfKind <= 1) return HandoverRefusal.NeededForTask;
            if (equipped && !named && !refinable) return HandoverRefusal.EquippedGear;
            return HandoverRefusal.None;
        }

        /// <summary>Units of a food stack he may give while keeping his reserve to eat.</summary>
        public static int FoodMovable(int stack, int reserve) => Math.Max(0, stack - Math.Max(0, reserve));

        /// <summary>
        /// An English phrase written the way item ids are: the words joined ("fine wood" to
        /// "finewood"), then without a plural ending. Empty for any other phrase.
        /// </summary>
        public static IReadOnlyList<string> EnglishIdForms(string phrase)
        {
            var forms = new List<string>();
            var joined = new StringBuilder();
            foreach (char c in (phrase ?? "").Trim().ToLowerInvariant())
            {
                if (c >= 'a' && c <= 'z') joined.Append(c);
                else if (c != ' ' && c != '-' && c != '_') return forms;
            }
            string word = joined.ToString();
            if (word.Length < 3) return forms;
            forms.Add(word);
            if (word.EndsWith("es") && word.Length > 4) forms.Add(word.Substring(0, word.Length - 2));
            if (word.EndsWith("s") && !word.EndsWith("ss")) forms.Add(word.Substring(0, word.Length - 1));
            return forms;
        }

        private static string Fold(string text) => (text ?? "").Trim().ToLowerInvariant().Replace('ё', 'е');
    }
}
