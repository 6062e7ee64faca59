namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>How close one structure is to the fight deciding what happens to it.</summary>
    public enum StructureUrgency : byte
    {
        /// <summary>
        /// None is value 0. The rest run from farthest to closest: Targeting, Closing, Hitting.
        /// </summary>
        None,
        Targeting,
        Closing,
        Hitting,
    }

    /// <summary>Everything a damage decision needs, sampled first and reasoned with second.</summary>
    public struct StructureEngageFacts
    {
        public CombatStance Stance;
        public RaidPost Post;

        /// <summary>The campaign has claimed this subject's fight; a second policy must not.</summary>
        public bool CampaignOwnsFight;
        public bool IsBoss;
        public bool Unwinnable;
        public StructureUrgency Urgency;

        public float Distance;

        /// <summary>
        /// TargetInBase and PostInBase refer to the base that HasBase reports. When it is false,
        /// they have nothing to refer to.
        /// </summary>
        public bool HasBase;
        public bool TargetInBase;
        public bool PostInBase;

        /// <summary>
        /// CommanderToTarget has no validity of its own. CommanderActive says whether there is a
        /// commander to measure from.
        /// </summary>
        public bool CommanderActive;
        public float CommanderToTarget;
    }
}
