/*
 * Maps each campaign right to a stored code with the prefix "camp." and to a short stem, and
 * parses codes back into rights. It also masks the stored bit set. Clean and With cut values to a
 * byte and keep only the bits in All, so bits outside All are dropped when read and are never
 * granted or revoked.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Codes and short stems of the campaign rights, and bit helpers for
    /// the stored set of rights.
    /// </summary>
    public static class CampaignRightCodes
    {
        public const string Prefix = "camp.";
        /// <summary>
        /// All combines the six known rights and serves as the mask for every bit operation here.
        /// </summary>
        public const CampaignRights All = CampaignRights.Autonomy
            | CampaignRights.Boss | CampaignRights.Dungeon | CampaignRights.Build
            | CampaignRights.FarTravel | CampaignRights.Containers;

        public static string Code(CampaignRights right)
        {
            switch (right)
            {
                case CampaignRights.Autonomy: return "camp.autonomy";
                case CampaignRights.Boss: return "camp.boss";
                case CampaignRights.Dungeon: return "camp.dungeon";
                case CampaignRights.Build: return "camp.build";
                case CampaignRights.FarTravel: return "camp.fartravel";
                case CampaignRights.Containers: return "camp.containers";
                // None, combined flags and unknown values get an empty code, so they never parse
                // back.
                default: return "";
            }
        }

        public static bool TryParse(string code, out CampaignRights right)
        {
            right = CampaignRights.None;
            // The prefix check rejects foreign codes cheaply. On any failure, right stays None.
            if (code == null || !code.StartsWith(Prefix, StringComparison.Ordinal)) return false;
            // Only rights listed in Order can be parsed. A right with a code but no entry in Order
            // would never match.
            foreach (CampaignRights candidate in Order)
                if (string.Equals(code, Code(candidate), StringComparison.Ordinal))
                {
                    right = candidate;
                    return true;
                }
            return false;
        }

        /// <summary>Short name of each right.</summary>
        public static string Stem(CampaignRights right)
        {
            switch (right)
            {
                case CampaignRights.Autonomy: return "campauto";
                case CampaignRights.Boss: return "campboss";
                case CampaignRights.Dungeon: return "campdungeon";
                case CampaignRights.Build: return "campbuild";
                case CampaignRights.FarTravel: return "campfar";
                case CampaignRights.Containers: return "campbox";
                // An empty stem marks anything that is not a single known right.
                default: return "";
            }
        }

        /// <summary>A stored value with unknown bits dropped.</summary>
        public static CampaignRights Clean(int stored) => (CampaignRights)((byte)stored & (byte)All);

        /// <summary>
        /// Granting ORs in the masked bits and revoking clears them. Bits of current outside All
        /// are dropped either way.
        /// </summary>
        public static CampaignRights With(CampaignRights current, CampaignRights right, bool grant)
        {
            int bits = (byte)right & (byte)All;
            int cur = (byte)current & (byte)All;
            // Revoking a right that was never held leaves the set unchanged.
            return (CampaignRights)(grant ? cur | bits : cur & ~bits);
        }

        /// <summary>The order in which codes are matched.</summary>
        public static readonly CampaignRights[] Order = new CampaignRights[]
        {
            CampaignRights.Autonomy, CampaignRights.Boss, CampaignRights.Dungeon,
            CampaignRights.Build, CampaignRights.FarTravel, CampaignRights.Containers
        };
    }
}
