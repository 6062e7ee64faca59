using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Craft permits recorded on the board, and how they leave: when the campaign
    /// closes, each recorded permit is revoked.
    /// </summary>
    public static class CampaignCraftPermits
    {
        public const string Prefix = "craftperm.";

        public static string Key(string item) => Prefix + item;

        public static bool Note(CampaignBlackboard board, string item)
        {
            // The item name is stored as the entry's value, and Items reads it back from there.
            return board != null && !string.IsNullOrEmpty(item) && board.Set(Key(item), item, default(CampaignPoint));
        }

        public static bool Forget(CampaignBlackboard board, string item)
        {
            return board != null && !string.IsNullOrEmpty(item) && board.Remove(Key(item));
        }

        /// <summary>The items recorded on the board, without duplicates.</summary>
        public static List<string> Items(CampaignBlackboard board)
        {
            var items = new List<string>();
            if (board == null)
                return items;

            foreach (var entry in board.Entries)
            {
                // Matching is by ordinal prefix. Entries with an empty value are skipped, and
                // repeated values are collapsed.
                if (entry.Key.StartsWith(Prefix, StringComparison.Ordinal)
                    && entry.Value.Length > 0
                    && !items.Contains(entry.Value))
                    items.Add(entry.Value);
            }
            return items;
        }

        /// <summary>
        /// Revoke and forget every recorded permit, returning how many were pulled
        /// back. A revocation that fails leaves its note standing, so the sweep can
        /// try again later.
        /// </summary>
        public static int Sweep(CampaignBlackboard board, Func<string, bool> revoke)
        {
            if (board == null || revoke == null)
                return 0;

            int revoked = 0;
            // Items returns a separate list, so Forget can remove board entries during this loop.
            foreach (string item in Items(board))
            {
                bool done;
                // A revoke that throws counts as failed, and its note stays for a later sweep.
                try { done = revoke(item); }
                catch (Exception) { done = false; }

                // A permit is counted only when both the revoke and the removal of its note
                // succeed.
                if (done && Forget(board, item))
                    ++revoked;
            }
            return revoked;
        }
    }
}
