/*
 * Holds the outcome of one portal build request and works out what the portal recipe still needs
 * against what is held, for one end or both. The recipe comes from BossChainCamp.PortalBill, and
 * Missing and Goal both scale it by the end count clamped to one or two.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The outcome of one portal build request.</summary>
    public sealed class PortalBuildDecision
    {
        public PortalBuildVerdict Verdict;
        public PortalBuildRefusal Refusal;
        public PortalEnd End;
        public string Tag = "";
        public string Place = "";
        /// <summary>
        /// Defaults to -1, which is outside any registry index.
        /// </summary>
        public int PairIndex = -1;
        /// <summary>
        /// Keyed with ordinal comparison, the same comparer PortalBuildData.Missing uses for its
        /// result.
        /// </summary>
        public Dictionary<string, int> Missing =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public bool NewPair;
        public bool Temporary;
        public bool TwinLater;
        public bool Unroofed;
        public bool NeedHammer;

        /// <summary>
        /// Only a Build verdict counts as executable, whatever the refusal or other fields hold.
        /// </summary>
        public bool Executable
        {
            get { return Verdict == PortalBuildVerdict.Build; }
        }

        public override string ToString()
        {
            // Diagnostic text: the refusal is appended only when it is not None, and each missing
            // entry prints in KeyValuePair's [key, value] form.
            return Verdict.ToString() +
                (Refusal == PortalBuildRefusal.None ? "" : "/" + Refusal) +
                " end=" + End +
                " tag=" + Tag +
                " pair=" + PairIndex.ToString() +
                (Missing.Count > 0
                    ? " missing=" + string.Join(",", Missing) : "") +
                (NeedHammer ? " hammer" : "");
        }
    }

    /// <summary>
    /// The portal recipe and what a build of one or both ends still lacks.
    /// </summary>
    public static class PortalBuildData
    {
        public const string Piece = "portal_wood";
        public const string Station = "piece_workbench";
        public const string Hammer = "Hammer";

        public static IReadOnlyList<KeyValuePair<string, int>> Bill =>
            BossChainCamp.PortalBill;

        // Prefab ids that cannot pass through a portal.
        public static readonly string[] NonTeleportable =
        {
            "BlackMetal", "BlackMetalScrap", "Bronze", "BronzeScrap",
            "CharredCogwheel", "Copper", "CopperOre", "CopperScrap",
            "DragonEgg", "DvergrNeedle", "Flametal", "FlametalNew",
            "FlametalOre", "FlametalOreNew", "Gold", "GoldOre", "Iron",
            "IronOre", "IronScrap", "Ironpit", "MechanicalSpring", "Silver",
            "SilverOre", "Tin", "TinOre", "chest_hildir1",
            "chest_hildir2", "chest_hildir3"
        };

        private static readonly HashSet<string> Blocked =
            new HashSet<string>(NonTeleportable, StringComparer.Ordinal);

        public static bool Teleportable(string prefab)
        {
            // A null or empty id counts as teleportable, and any other id is blocked only on an
            // exact, case-sensitive match with the list above.
            return string.IsNullOrEmpty(prefab) || !Blocked.Contains(prefab);
        }

        /// <summary>Counts what is lacking for one end or both ends.</summary>
        public static Dictionary<string, int> Missing(
            IReadOnlyDictionary<string, int> held,
            int ends = 1)
        {
            var missing = new Dictionary<string, int>(StringComparer.Ordinal);
            // The end count is clamped to 1..2, so 0 or a negative value prices one end and 3 or
            // more prices two.
            int multiplier = Math.Max(1, Math.Min(2, ends));
            foreach (KeyValuePair<string, int> item in Bill)
            {
                // A null held map counts as holding nothing, and a negative count is treated as
                // zero.
                int have = held != null && held.TryGetValue(item.Key, out int count)
                    ? Math.Max(0, count) : 0;
                // For example, a bill line of 10 with 15 held and two ends gives 20 - 15 = 5
                // lacking. A line that is fully covered is left out, so an empty result means
                // nothing is lacking.
                int lacking = item.Value * multiplier - have;
                if (lacking > 0)
                {
                    missing[item.Key] = lacking;
                }
            }
            return missing;
        }

        public static GoalRequest Goal(int ends = 1)
        {
            int multiplier = Math.Max(1, Math.Min(2, ends));
            var totals = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> item in Bill)
            {
                // Goal asks for the full scaled amounts, whatever is already held.
                totals[item.Key] = item.Value * multiplier;
            }
            return GoalRequest.ForStructure("portal", totals, Station, 1, 0);
        }
    }
}
