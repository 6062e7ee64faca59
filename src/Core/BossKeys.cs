using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The key names a boss campaign works from, in one place.
    /// </summary>
    public static class BossKeys
    {
        public static string Id(string bossId)
        {
            // A null or empty id gives empty, so the keys built from it read as "boss..altar" and
            // the like.
            if (string.IsNullOrEmpty(bossId))
            {
                return "";
            }

            // Only the first 40 characters are kept, lowercased. Anything but a-z and 0-9 becomes
            // '_', e.g. "Big Troll-2" gives "big_troll_2". Ids that differ only in those
            // characters or past 40 characters map to the same key.
            var chars = new char[Math.Min(40, bossId.Length)];
            for (var i = 0; i < chars.Length; i++)
            {
                var c = char.ToLowerInvariant(bossId[i]);
                chars[i] = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '_';
            }

            return new string(chars);
        }

        /// <summary>That this boss's bell is laid out and found.</summary>
        public static string Altar(string bossId)
        {
            return "boss." + Id(bossId) + ".altar";
        }

        /// <summary>That the companion is at the altar.</summary>
        public static string Present(string bossId)
        {
            return "boss." + Id(bossId) + ".present";
        }

        /// <summary>That this boss is down, our record and no one else's key.</summary>
        public static string Defeated(string bossId)
        {
            return "boss." + Id(bossId) + ".defeated";
        }

        /// <summary>
        /// The key for a location.
        /// </summary>
        public static string Location(string where)
        {
            return "loc." + Id(where);
        }
    }
}
