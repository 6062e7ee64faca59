using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The game-state input for a name resolution: the prefab name of something craftable.</summary>
    public sealed class CraftNameEntry
    {
        /// <summary>
        /// This defaults to an empty string rather than null.
        /// </summary>
        public string Prefab = "";
        /// <summary>Localized display name (whatever the game shows).</summary>
        public string Display = "";

        /// <summary>
        /// The parameterless form leaves both names empty.
        /// </summary>
        public CraftNameEntry() { }
        public CraftNameEntry(string prefab, string display) { Prefab = prefab; Display = display; }
    }

    /// <summary>Outcome of matching a player's spoken/written name against known craftable names.</summary>
    public sealed class CraftNameMatch
    {
        /// <summary>
        /// This stays at the enum's default value until it is set.
        /// </summary>
        public CraftNameStatus Status;
        /// <summary>The accepted prefab name.</summary>
        public string Prefab = "";
        /// <summary>The distinct candidates.</summary>
        public List<CraftNameEntry> Options = new List<CraftNameEntry>();
        /// <summary>Number of distinct matches found.</summary>
        public int TotalMatches;
    }
}
