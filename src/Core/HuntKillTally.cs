using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Kill counts and kill goals per prey, kept in the campaign blackboard.
    /// </summary>
    public static class HuntKillTally
    {
        public const string CountPrefix = "hunt.kills.";
        public const string GoalPrefix = "hunt.goal.";
        /// <summary>
        /// Counts and goals live in 0..100000. A stored value outside that range reads as 0.
        /// </summary>
        public const int MaximumCount = 100000;

        public static string CountKey(string subject) { return CountPrefix + Norm(subject); }

        public static string GoalKey(string subject) { return GoalPrefix + Norm(subject); }

        /// <summary>
        /// Reduces the prey name to lower-case letters, digits and underscore,
        /// at most 64 characters, for use in a key. A name with nothing left
        /// is "unknown".
        /// </summary>
        public static string Norm(string subject)
        {
            StringBuilder key = new StringBuilder(32);
            string text = (subject ?? "").ToLowerInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // The 64-character limit applies to kept characters. Everything but ASCII
                // lower-case letters, digits and underscore is dropped, so "Grey Dwarf" becomes
                // "greydwarf" and names differing only in dropped characters share a key.
                if (key.Length >= 64) break;
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_') key.Append(c);
            }
            return key.Length == 0 ? "unknown" : key.ToString();
        }

        public static int Count(CampaignBlackboard board, string subject) { return Read(board, CountKey(subject)); }

        public static int Goal(CampaignBlackboard board, string subject) { return Read(board, GoalKey(subject)); }

        /// <summary>
        /// Sets the kill goal without touching the count, so what was fetched
        /// before still counts.
        /// </summary>
        public static bool SetGoal(CampaignBlackboard board, string subject, int goal)
        {
            // A goal outside 0..MaximumCount is refused and false is returned.
            return board == null || goal < 0 || goal > MaximumCount
                ? false
                : board.Set(GoalKey(subject), goal.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Counts one death for the prey; returns the new count (0 when there is no blackboard).</summary>
        public static int Add(CampaignBlackboard board, string subject)
        {
            int current = Count(board, subject);
            // At the maximum the count stays put. A failed write also returns the old count.
            if (board == null || current >= MaximumCount) return current;
            return board.Set(CountKey(subject), (current + 1).ToString(CultureInfo.InvariantCulture))
                ? current + 1
                : current;
        }

        private static int Read(CampaignBlackboard board, string key)
        {
            CampaignBlackboard.Entry hit;
            if (board == null || !board.TryGet(key, out hit) || hit == null) return 0;
            int n;
            // NumberStyles.None admits neither sign nor whitespace, so "-1" or " 5" reads as 0.
            return int.TryParse(hit.Value, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= 0 && n <= MaximumCount
                ? n
                : 0;
        }
    }

    /// <summary>
    /// The kills whose loot the hunter still owes, and the ground each died on.
    /// </summary>
    /// <remarks>
    /// Stored as flat keys in the blackboard: the point of each kill keyed by
    /// its index, with its items as a comma-separated name list. At most
    /// <see cref="MaximumPlaces"/> are kept.
    /// </remarks>
    public static class HuntOwedLoot
    {
        public const string Prefix = "hunt.owed.";
        public const int MaximumPlaces = 6;

        public static string KeyOf(string subject, int index)
        {
            return Prefix + HuntKillTally.Norm(subject) + "." + index.ToString(CultureInfo.InvariantCulture);
        }

        private static string PrefixOf(string subject) { return Prefix + HuntKillTally.Norm(subject) + "."; }

        /// <summary>
        /// Replaces what is owed from this collection, keeping at most
        /// <see cref="MaximumPlaces"/> and dropping any place without a known
        /// point. Returns how many places were kept.
        /// </summary>
        public static int Keep(CampaignBlackboard board, string subject,
            System.Collections.Generic.IReadOnlyList<CampaignPoint> places, System.Collections.Generic.IReadOnlyList<string[]> items)
        {
            if (board == null || places == null) return 0;
            // Forgetting first removes indices left by a longer earlier list. Places are numbered
            // by kept, not i, so skipped places leave no gap.
            Forget(board, subject);
            int kept = 0;
            for (int i = 0; i < places.Count && kept < MaximumPlaces; i++)
            {
                if (!places[i].Known) continue;
                string[] names = items != null && i < items.Count ? items[i] : null;
                // A failed write stops the loop, and places already written stay.
                if (!board.Set(KeyOf(subject, kept), names != null ? string.Join(",", names) : "", places[i])) break;
                kept++;
            }
            return kept;
        }

        /// <summary>
        /// Reads what is owed, in order, appending to the lists, and forgets
        /// it; returns how many places were read.
        /// </summary>
        public static int Take(CampaignBlackboard board, string subject,
            System.Collections.Generic.List<CampaignPoint> places, System.Collections.Generic.List<string[]> items)
        {
            if (board == null) return 0;
            int read = 0;
            // Every index from 0 to MaximumPlaces - 1 is probed, so a gap does not end the read.
            for (int i = 0; i < MaximumPlaces; i++)
            {
                CampaignBlackboard.Entry hit;
                if (!board.TryGet(KeyOf(subject, i), out hit) || hit == null || !hit.Point.Known) continue;
                places.Add(hit.Point);
                // An empty value gives an empty array, and empty names between commas are dropped.
                items.Add(hit.Value.Length > 0 ? hit.Value.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries) : new string[0]);
                read++;
            }
            // Everything under this prey's prefix is forgotten, including entries skipped above.
            Forget(board, subject);
            return read;
        }

        public static int Count(CampaignBlackboard board)
        {
            // Counts places for every prey, but only those with a known point.
            if (board == null) return 0;
            int n = 0;
            foreach (CampaignBlackboard.Entry entry in board.Entries)
            {
                if (entry.Key.StartsWith(Prefix, System.StringComparison.Ordinal) && entry.Point.Known) n++;
            }
            return n;
        }

        private static void Forget(CampaignBlackboard board, string subject)
        {
            // The trailing dot keeps "deer" from matching the keys of "deer2".
            string head = PrefixOf(subject);
            // Walking backwards keeps the lower indices valid if Remove shrinks Entries.
            for (int i = board.Entries.Count - 1; i >= 0; i--)
            {
                if (board.Entries[i].Key.StartsWith(head, System.StringComparison.Ordinal)) board.Remove(board.Entries[i].Key);
            }
        }
    }
}
