/*
 * Holds what a structure request and its progress report carry, and turns a requester's words into
 * structure kinds, sizes and allowed materials. BuildStructureKinds.TryParse cleans up a kind word
 * and looks it up in a fixed table of English and Russian words, and Id maps a kind back to one
 * word. TrySize reads a "width x depth" text into two whole metre counts. BuildMaterials tests
 * item names against a fixed set of ordinary materials. BuildStructureProgress.Of fills a report
 * from a state, a block reason, a detail text and optional counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a caller fills in to ask for a structure. Kind starts as "house" and the other strings
    /// and Extras start empty, but Materials has no default and stays null unless it is set.
    /// </summary>
    public sealed class BuildStructureRequest
    {
        public string Kind = "house";
        public int WidthMetres;
        public int DepthMetres;
        public bool ConsentGranted;
        public bool AllowContainers;
        public Dictionary<string, int> Materials;
        public string Site = "";
        public string Style = "";
        public string[] Extras = new string[0];
        public string CampaignId = "";
    }

    /// <summary>
    /// A snapshot of one build: state, block reason, pieces done out of total, stage and texts.
    /// Fraction, Completed, Finished and Retryable are computed from these fields each time they
    /// are read.
    /// </summary>
    public sealed class BuildStructureProgress
    {
        public BuildStructureState State;
        public BuildStructureBlock Block;
        public int Done;
        public int Total;
        public ArchStage Stage;
        /// <summary>
        /// Done over Total, capped at 1, and 0 when Total is zero or negative. For example, 3 of 12
        /// gives 0.25 and 15 of 12 gives 1. A negative Done is not raised to zero.
        /// </summary>
        public float Fraction { get { return Total > 0 ? Math.Min(1f, (float)Done / Total) : 0f; } }
        public bool Completed { get { return State == BuildStructureState.Completed; } }
        /// <summary>
        /// A cancelled build counts as Finished but not as Completed.
        /// </summary>
        public bool Finished { get { return State == BuildStructureState.Completed || State == BuildStructureState.Cancelled; } }
        /// <summary>
        /// Looks only at Block, never at State. Busy, interrupted and unsafe blocks count as
        /// retryable, and any other block value does not.
        /// </summary>
        public bool Retryable { get { return Block == BuildStructureBlock.Busy || Block == BuildStructureBlock.Interrupted || Block == BuildStructureBlock.Unsafe; } }
        public string StructureId = "";
        public string Detail = "";
        public string PlayerText = "";
        public string Question = "";
        /// <summary>
        /// Readonly only fixes the list reference; callers add the missing materials to this same
        /// list.
        /// </summary>
        public readonly List<ArchMissing> NeedMaterials = new List<ArchMissing>();
        /// <summary>
        /// Done and total default to zero, so Fraction reads 0 unless a total is given. A null
        /// detail is stored as "".
        /// </summary>
        public static BuildStructureProgress Of(BuildStructureState state, BuildStructureBlock block,
                                                string detail, int done = 0, int total = 0)
        {
            return new BuildStructureProgress
            {
                State = state,
                Block = block,
                Detail = detail ?? "",
                Done = done,
                Total = total
            };
        }
    }

    /// <summary>The ordinary building materials a structure contract may name.</summary>
    public static class BuildMaterials
    {
        /// <summary>
        /// MaximumCostLines and MaximumAmount are limits offered to callers; Allowed does not apply
        /// them.
        /// </summary>
        public const int MaximumCostLines = 4;
        public const int MaximumAmount = 100;

        /// <summary>
        /// Ordinal comparison makes names case-sensitive: "Wood" is allowed and "wood" is not.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Ordinary = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {"Wood", "FineWood", "RoundLog", "Stone", "Flint", "Resin", "Coal",
            "Copper", "Tin", "Bronze", "Iron", "BronzeNails", "IronNails",
            "DeerHide", "LeatherScraps"};

        /// <summary>
        /// A null name is refused rather than passed to the set.
        /// </summary>
        public static bool Allowed(string item) { return item != null && Ordinary.Contains(item); }
    }

    /// <summary>The structure kinds, named as a requester names them'the shapes the compiler knows how to lay out.</summary>
    public static class BuildStructureKinds
    {
        // The words a requester may use for each kind, in English and Russian.
        private static readonly Dictionary<string, ArchKind> Map = new Dictionary<string, ArchKind>(StringComparer.Ordinal)
        {
            ["house"] = ArchKind.SmallHouse, ["small_house"] = ArchKind.SmallHouse, ["smallhouse"] = ArchKind.SmallHouse,
            ["home"] = ArchKind.SmallHouse, ["base"] = ArchKind.SmallHouse, ["дом"] = ArchKind.SmallHouse,
            ["hall"] = ArchKind.Hall, ["longhouse"] = ArchKind.Hall, ["long_house"] = ArchKind.Hall,
            ["длинный_дом"] = ArchKind.Hall,
            ["workshop"] = ArchKind.Workshop, ["мастерская"] = ArchKind.Workshop,
            ["storehouse"] = ArchKind.Storehouse, ["warehouse"] = ArchKind.Storehouse, ["storage"] = ArchKind.Storehouse,
            ["склад"] = ArchKind.Storehouse,
            ["shelter"] = ArchKind.Shelter, ["canopy"] = ArchKind.Shelter, ["навес"] = ArchKind.Shelter,
            ["tower"] = ArchKind.Tower, ["watchtower"] = ArchKind.Tower, ["башня"] = ArchKind.Tower,
            ["fence"] = ArchKind.Fence, ["wall"] = ArchKind.Fence, ["enclosure"] = ArchKind.Fence,
            ["ограда"] = ArchKind.Fence,
            ["path"] = ArchKind.Path, ["road"] = ArchKind.Path, ["дорожка"] = ArchKind.Path,
            ["dock"] = ArchKind.Dock, ["pier"] = ArchKind.Dock, ["причал"] = ArchKind.Dock
        };

        /// <summary>
        /// Lower-cases the word and turns spaces and hyphens into underscores before the lookup, so
        /// " Long-House " becomes "long_house" and maps to Hall. The table is ordinal, so this
        /// clean-up is the only thing that lets case differences match.
        /// </summary>
        public static bool TryParse(string id, out ArchKind kind)
        {
            // A blank id leaves kind as SmallHouse, but after a failed lookup TryGetValue sets it
            // to the enum's default. Callers must go by the return value, not by kind.
            kind = ArchKind.SmallHouse;
            if (string.IsNullOrWhiteSpace(id)) return false;
            string key = id.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
            return Map.TryGetValue(key, out kind);
        }

        /// <summary>The id a kind goes by: the first word in its list.</summary>
        public static string Id(ArchKind kind)
        {
            // Any value without its own case, including an undefined enum value, gets "dock".
            switch (kind)
            {
                case ArchKind.SmallHouse: return "house";
                case ArchKind.Hall: return "hall";
                case ArchKind.Workshop: return "workshop";
                case ArchKind.Storehouse: return "storehouse";
                case ArchKind.Shelter: return "shelter";
                case ArchKind.Tower: return "tower";
                case ArchKind.Fence: return "fence";
                case ArchKind.Path: return "path";
                default: return "dock";
            }
        }

        /// <summary>The id of every kind.</summary>
        public static IReadOnlyList<string> Ids { get; } = new[]
        { "house", "hall", "workshop", "storehouse", "shelter", "tower", "fence", "path", "dock" };

        /// <summary>A requested size: '<width>x<depth>' in metres, both small and both whole. Anything else is a
        /// refusal of the size, never a bundle and never a guess.</summary>
        public static bool TrySize(string text, out int width, out int depth)
        {
            // Both outputs start at zero, but a false return can still leave a parsed width or
            // out-of-range numbers in them.
            width = depth = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // The word separators are replaced before the spaces are stripped, because they need
            // their surrounding spaces to match. For example, "6 By 8" becomes "6 by 8" and then
            // "6x8", and "10 × 12" becomes "10x12".
            string s = text.Trim().ToLowerInvariant().Replace('×', 'x').Replace(" на ", "x").Replace(" by ", "x").Replace(" ", "");
            int split = s.IndexOf('x');
            // Refuses when there is no 'x' (index −1), when the 'x' comes first, or when there is
            // more than one, as in "6x8x2".
            if (split < 1 || split != s.LastIndexOf('x')) return false;
            // NumberStyles.None accepts digits only, so "-6x8", "6.5x8" and a value too large for
            // an int all fail.
            if (!int.TryParse(s.Substring(0, split), NumberStyles.None, CultureInfo.InvariantCulture, out width) ||
                !int.TryParse(s.Substring(split + 1), NumberStyles.None, CultureInfo.InvariantCulture, out depth))
                return false;
            // Both sides must lie in 2..24 inclusive, so "1x8" and "25x3" are refused.
            return width >= 2 && width <= 24 && depth >= 2 && depth <= 24;
        }
    }
}
