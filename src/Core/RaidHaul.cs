/*
 * Weighs a cargo of item ids and counts and lists the items that block the portal. Both Of
 * overloads end in the one that takes an item lookup, and Trips and Summary read the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a raid brings home. Weight decides how many trips, and whether the portal takes
    /// everything is whether one item may not go through it.
    /// </summary>
    public sealed class RaidHaul
    {
        public float Kilograms;
        public readonly List<string> Blocking = new List<string>();
        public bool PortalBlocked => Blocking.Count > 0;

        public int Trips(float carryLimit)
        {
            if (carryLimit <= 0) return 0;
            // The count rounds up: 130 kg with a limit of 50 gives 2.6, so 3 trips.
            return Kilograms <= 0 ? 0 : (int)Math.Ceiling(Kilograms / carryLimit);
        }

        public static RaidHaul Of(IEnumerable<KeyValuePair<string, int>> cargo, Func<string, (float Weight, bool Teleportable)?> item)
        {
            var h = new RaidHaul();
            if (cargo == null || item == null) return h;
            // Ordinal ordering keeps the Blocking list in the same order for the same cargo.
            foreach (var p in System.Linq.Enumerable.OrderBy(cargo, q => q.Key, StringComparer.Ordinal))
            {
                if (p.Value <= 0 || string.IsNullOrEmpty(p.Key)) continue;
                var known = item(p.Key);
                // Items the lookup does not know add neither weight nor a block.
                if (known == null) continue;
                // A negative weight counts as zero.
                h.Kilograms += Math.Max(0f, known.Value.Weight) * p.Value;
                // Each non-teleportable id is listed once.
                if (!known.Value.Teleportable && !h.Blocking.Contains(p.Key)) h.Blocking.Add(p.Key);
            }
            return h;
        }

        public static RaidHaul Of(IEnumerable<KeyValuePair<string, int>> cargo, Knowledge.KnowledgeBase kb)
            => Of(cargo, id =>
            {
                Knowledge.KbItem k;
                // Without a knowledge base or a known item, the lookup returns null, so the item
                // is skipped.
                if (kb == null || !kb.TryGetItem(id, out k) || k == null) return null;
                return (k.Weight, k.Teleportable);
            });

        /// <summary>
        /// Weight is rounded to whole kilograms with the invariant culture.
        /// </summary>
        public string Summary() => Kilograms.ToString("0", CultureInfo.InvariantCulture) + " kg" +
            (PortalBlocked ? ", no portal: " + string.Join(", ", Blocking) : "");
    }
}
