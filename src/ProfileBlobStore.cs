using Altarex.Valheim.LivingCompanion.Core.Death;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Companion persistence inside the commander's PlayerProfile blob: one
    /// base64 string entry per companion, keyed by prefix + the world id in
    /// hex - the same channel Valheim itself uses for character data. Writes
    /// that carry progress schedule Valheim's normal debounced profile save.
    /// </summary>
    internal sealed class ProfileBlobStore : IDeathLedgerStore
    {
        /// <summary>
        /// The world id is appended in hex, so world 255 gives the key "altarex.lc.soul.FF". A
        /// negative id formats as its two's-complement hex digits.
        /// </summary>
        internal const string SoulPrefix = "altarex.lc.soul.";
        internal const string AfterlifePrefix = "altarex.lc.afterlife.";

        private readonly long world;
        private readonly long commander;
        private readonly string prefix;
        // Requests the debounced profile save on writes that carry progress;
        // other rewrites rely on the ordinary session-end save instead.
        private readonly bool saveProfile;

        internal ProfileBlobStore(long world, long commander,
            string prefix, bool saveProfile)
        {
            this.world = world;
            this.commander = commander;
            this.prefix = prefix;
            this.saveProfile = saveProfile;
        }

        internal string Key => prefix + world.ToString("X");

        // Entries live in the commander's profile: the owning Player must
        // still be present in the current world, not just the right id.
        private Player Owner
        {
            get
            {
                Player player = Player.m_localPlayer;
                // A zero world or commander id never resolves to an owner, so Available is false
                // and Read and Write throw.
                if (world == 0L || commander == 0L ||
                    player == null || player.GetPlayerID() != commander)
                {
                    return null;
                }

                return player;
            }
        }

        public bool Available =>
            Owner != null && Owner.m_customData != null;

        public byte[] Read()
        {
            Player player = Owner;
            if (player == null)
            {
                throw new System.InvalidOperationException(
                    "commander character data unavailable");
            }

            // A missing or null entry means nothing has been stored yet. That returns null, unlike
            // a missing owner, which throws.
            if (!player.m_customData.TryGetValue(Key, out string encoded) ||
                encoded == null)
            {
                return null;
            }

            try
            {
                return System.Convert.FromBase64String(encoded);
            }
            catch (System.FormatException)
            {
                // Text that is not base64 comes back as its UTF-8 bytes instead of throwing, so
                // the caller sees the raw entry.
                return System.Text.Encoding.UTF8.GetBytes(encoded);
            }
        }

        public void Write(byte[] packet)
        {
            Player player = Owner;
            if (player == null)
            {
                throw new System.InvalidOperationException(
                    "commander character data unavailable");
            }

            player.m_customData[Key] = System.Convert.ToBase64String(packet);
            // Flush the debounce while the commander is alive so a disconnect
            // cannot roll the entry back.
            if (saveProfile && !player.IsDead())
            {
                Game.instance?.SavePlayerProfile(false, false);
            }
        }

        // One quarantine copy, surviving later overwrites.
        public void WriteBackup(byte[] damaged)
        {
            Player player = Owner;
            if (player == null)
            {
                return;
            }

            // Only the first damaged copy is kept; later ones never replace it. Packets over 64
            // KiB (65536 bytes) are not quarantined at all.
            string key = Key + ".bad";
            if (!player.m_customData.ContainsKey(key) &&
                damaged.Length <= 64 * 1024)
            {
                player.m_customData[key] =
                    System.Convert.ToBase64String(damaged);
            }
        }

        // Per-companion entries in the same custom-data channel; the prefix
        // stays here, where the channel is.
        internal static ProfileBlobStore Soul(
            long world, long commander, bool durable) =>
            new ProfileBlobStore(world, commander, SoulPrefix, durable);

        /// <summary>
        /// Afterlife entries always request the profile save.
        /// </summary>
        internal static ProfileBlobStore Afterlife(
            long world, long commander) =>
            new ProfileBlobStore(world, commander, AfterlifePrefix, true);
    }
}
