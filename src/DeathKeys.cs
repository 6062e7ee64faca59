using Altarex.Valheim.LivingCompanion.Core.Death;

namespace Altarex.Valheim.LivingCompanion
{
    /// ZDO keys the death recovery uses.
    internal static class DeathKeys
    {
        /// The encoded pending death incident for this body. Owner-replicated
        /// ZDO state, so a later owner can read and update it.
        internal const string PendingZdoKey = "lc_death_incident_v1";
        /// <summary>
        /// These names are stored on the ZDO. Renaming one leaves the values already saved under
        /// the old name unread.
        /// </summary>
        internal const string MissionZdoKey = "lc_death_mission_v1";
        internal const string RetainedKey = "lc_dead_retained";
        internal const string HoldKey = "lc_dead_hold_v1";
        internal const string ArchivedKey = "lc_dead_archived_v1";
        internal const string LedgerPendingKey = "lc_death_ledger_pending";

        /// Death history lives on the COMMANDER's character: one ledger per
        /// (world, commander) in the player's custom data. This only names the
        /// key; the store owns persistence.
        internal const string LedgerCustomPrefix = "altarex.lc.deaths.";

        internal static string LedgerCustomKey(long world)
        {
            // The world id is written as uppercase hex, so world 255 gives "altarex.lc.deaths.FF".
            // The commander is not in the key; the split per commander comes from the data living
            // on his character.
            return LedgerCustomPrefix + world.ToString("X");
        }
    }

    /// The body's side of the pending-death packet: the owner-replicated ZDO.
    /// Tag-less at this layer; the packet format is owned elsewhere.
    internal sealed class ZdoDeathPendingStore : IDeathPendingStore
    {
        private readonly ZNetView view;

        internal ZdoDeathPendingStore(ZNetView view)
        {
            this.view = view;
        }

        public byte[] Read()
        {
            // Reading needs a valid view but not ownership. Null comes back when no packet was
            // ever stored.
            if (view == null || !view.IsValid())
            {
                throw new System.InvalidOperationException("NPC state unavailable");
            }
            return view.GetZDO().GetByteArray(DeathKeys.PendingZdoKey, null);
        }

        public void Write(byte[] packet)
        {
            // Only the owner writes, so two machines never write the packet at the same time.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                throw new System.InvalidOperationException("NPC state is not owned here");
            }
            view.GetZDO().Set(DeathKeys.PendingZdoKey, packet);
        }
    }

    /// One commander's death history, adapted to the game's character save.
    /// This type only knows how to name the key and bind it to the live
    /// commander character.
    internal sealed class ProfileDeathLedgerStore : IDeathLedgerStore
    {
        private readonly long world;
        private readonly long commander;

        internal ProfileDeathLedgerStore(long world, long commander)
        {
            this.world = world;
            this.commander = commander;
        }

        private Player Owner
        {
            get
            {
                Player p = Player.m_localPlayer;
                // This resolves only on the machine whose local player is the commander, and never
                // when world or commander is zero. Elsewhere Available is false and Read and Write
                // throw.
                return world != 0L && commander != 0L && p != null && p.GetPlayerID() == commander
                    ? p : null;
            }
        }

        public bool Available
        {
            get { return Owner != null && Owner.m_customData != null; }
        }

        public byte[] Read()
        {
            Player p = Owner;
            if (p == null) { throw new System.InvalidOperationException("commander character data unavailable"); }
            string text;
            // A missing or null entry means no history, which is not the same as damaged history.
            if (!p.m_customData.TryGetValue(DeathKeys.LedgerCustomKey(world), out text) || text == null)
            {
                return null;
            }
            try
            {
                return System.Convert.FromBase64String(text);
            }
            catch (System.FormatException)
            {
                // Never silently displace a damaged history: hand it over as-is
                // and let the decoder judge it.
                return System.Text.Encoding.UTF8.GetBytes(text);
            }
        }

        public void Write(byte[] packet)
        {
            Player p = Owner;
            if (p == null) { throw new System.InvalidOperationException("commander character data unavailable"); }
            p.m_customData[DeathKeys.LedgerCustomKey(world)] = System.Convert.ToBase64String(packet);
            if (!p.IsDead())
            {
                // The profile is saved right away only while the commander is
                // alive; otherwise the ledger waits for his next save.
                global::Game.instance?.SavePlayerProfile(false, false);
            }
        }

        public void WriteBackup(byte[] damaged)
        {
            Player p = Owner;
            if (p == null) { return; }
            // The backup sits next to the ledger under the same key plus ".bad", e.g.
            // "altarex.lc.deaths.FF.bad".
            string save = DeathKeys.LedgerCustomKey(world) + ".bad";
            // Keep the damaged original exactly once.
            if (!p.m_customData.ContainsKey(save) && damaged.Length <= 65536)
            {
                p.m_customData[save] = System.Convert.ToBase64String(damaged);
            }
        }
    }

    /// Registers the built-in texts of the death, soul and death-name tables
    /// as localization defaults.
    internal static class DeathTranslationDefaults
    {
        internal static void Register()
        {
            // All three tables share the same Entry shape and are registered the same way.
            foreach (DeathTexts.Entry entry in DeathTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
            foreach (DeathTexts.Entry entry in SoulTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
            foreach (DeathTexts.Entry entry in DeathNameTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
