namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One reading of what RaidDefenseRules decides on during a raid on the base. Distances are
    /// flat metres, NaN where unknown; HealthFraction runs from 0 to 1.
    /// </summary>
    public struct RaidFacts
    {
        public CombatStance Stance;
        public RaidPost Post;
        /// <summary>A campaign already owns the fight; the raid rules stay out of it.</summary>
        public bool CampaignOwnsFight;
        /// <summary>Standing on ground: not swimming and not on a ship.</summary>
        public bool Dry;
        public float HealthFraction;
        public bool RaidAtBase;
        public bool HasBase;
        public float BaseDistance;
        /// <summary>The companion may travel on its own (the active-world right).</summary>
        public bool MayTravel;
        public bool CommanderActive;
        public bool CommanderInBase;
        public bool AttackerKnown;
        public bool AttackerInBase;
        public float AttackerDistance;
        public float CommanderToAttacker;
        /// <summary>The companion is pinned to a post (stay or guard) that lies in the base.</summary>
        public bool PostInBase;
        public float PostToAttacker;
        /// <summary>The fight-or-avoid verdict declined this raid.</summary>
        public bool Declined;
        /// <summary>The raiders fly out of melee reach.</summary>
        public bool NeedsRanged;
        public bool HasRanged;
    }
}
