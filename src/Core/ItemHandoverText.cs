/*
 * Turns handover outcomes into the companion's sentences by formatting HandoverTexts lines through
 * CoreText. Refusal maps a HandoverRefusal to its line, and Moved builds the list of moved items
 * and may append the shortfall tail. Each short helper fills one line, turning counts into text
 * through N.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The companion's words for a give/take order. Numbers are formatted invariantly.</summary>
    public static class ItemHandoverText
    {
        private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

        public static string Busy() => CoreText.Text(HandoverTexts.Busy);

        public static string UnknownItem(string phrase) => CoreText.Format(HandoverTexts.UnknownItem, phrase);

        public static string CompanionHasNone(string phrase) => CoreText.Format(HandoverTexts.CompanionHasNone, phrase);

        public static string PlayerHasNone(string phrase) => CoreText.Format(HandoverTexts.PlayerHasNone, phrase);

        public static string NothingHandedOver() => CoreText.Text(HandoverTexts.Nothing);

        /// <summary>
        /// Each refusal kind has its own line that takes the item's name; None and any unlisted
        /// value fall back to the plain nothing-handed-over line, and the name goes unused.
        /// </summary>
        public static string Refusal(HandoverRefusal refusal, string name)
        {
            switch (refusal)
            {
                case HandoverRefusal.QuestItem: return CoreText.Format(HandoverTexts.QuestItem, name);
                case HandoverRefusal.EquippedInFight: return CoreText.Format(HandoverTexts.EquippedInFight, name);
                case HandoverRefusal.NeededForTask: return CoreText.Format(HandoverTexts.NeededForTask, name);
                case HandoverRefusal.EquippedGear: return CoreText.Format(HandoverTexts.EquippedGear, name);
                case HandoverRefusal.FoodReserve: return CoreText.Format(HandoverTexts.FoodReserve, name);
                default: return NothingHandedOver();
            }
        }

        /// <summary>
        /// What moved, item by item ("Wood ×20, Stone ×5"); with a dictated number that could not
        /// be met, how many there were.
        /// </summary>
        public static string Moved(bool toPlayer, IReadOnlyList<KeyValuePair<string, int>> moved, int requested, int available)
        {
            // A null list reads as empty, which gives "Here you go: ." with a total of 0.
            var list = new StringBuilder();
            int total = 0;
            foreach (var pair in moved ?? new List<KeyValuePair<string, int>>())
            {
                if (list.Length > 0) list.Append(", ");
                list.Append(pair.Key).Append(" ×").Append(N(pair.Value));
                total += pair.Value;
            }
            string line = CoreText.Format(toPlayer ? HandoverTexts.GaveYou : HandoverTexts.TookFromYou, list.ToString());
            // The tail is added only when fewer moved than were asked for and the source held
            // fewer than that. Asking for 30 when Wood ×20 moved and 20 were available gives "Here
            // you go: Wood ×20. You asked for 30; there were only 20." A requested count of 0
            // never exceeds the total.
            if (requested > total && available < requested)
                line += CoreText.Format(HandoverTexts.OnlyHad, N(requested), N(available));
            return line;
        }

        public static string FoodKept(int kept, int reserve) => CoreText.Format(HandoverTexts.FoodKept, N(kept), N(reserve));

        public static string OtherKinds(int units) => CoreText.Format(HandoverTexts.OtherKinds, N(units));

        /// <summary>
        /// The arguments go in planned-units then stack-limit order, though the text names the
        /// limit first; the placeholders, not the argument order, decide where each one lands.
        /// </summary>
        public static string StacksCapped(int planned, int maxStacks) => CoreText.Format(HandoverTexts.StacksCapped, N(planned), N(maxStacks));

        public static string Partial(string dialogue, string failure) => CoreText.Format(HandoverTexts.Partial, dialogue, failure);
    }
}
