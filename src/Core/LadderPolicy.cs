namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Why the companion will not approach a ladder, or will not stay near one.
    /// </summary>
    public enum LadderRefusal : byte
    {
        /// <summary>
        /// None is 0, so a zeroed refusal means nothing refused.
        /// </summary>
        None = 0,
        BadNumbers,
        /// <summary>The switch is off.</summary>
        Disabled,
        NotFollowing,
        Danger,
        /// <summary>Another action already owns the body.</summary>
        Busy,
        /// <summary>Following has been failing here for a while.</summary>
        Cooldown,
        NotBlocked,
        /// <summary>Spent attempts on this same ladder.</summary>
        Attempts,
        /// <summary>Too far away to count as something in the way.</summary>
        TooFar,
        NotOnTheWay,
        /// <summary>No usable piece outside it to grip.</summary>
        NoLanding,
    }

    /// <summary>
    /// Ladder and target positions are kept as separate floats. Attempts counts tries on the ladder
    /// with this Id, the count the Attempts refusal refers to.
    /// </summary>
    public struct LadderCandidate
    {
        public int Id;
        public int Attempts;
        public float LadderX;
        public float LadderY;
        public float LadderZ;
        public float TargetX;
        public float TargetY;
        public float TargetZ;
        public float UseDistance;
        public bool LandingSafe;
    }

    /// <summary>
    /// A zeroed situation has Enabled and FollowMode false.
    /// </summary>
    public struct LadderSituation
    {
        public bool Enabled;
        public bool FollowMode;
        public bool Danger;
        public bool Busy;
        public bool CooldownActive;
        public float BlockedSeconds;
        public float NpcX;
        public float NpcY;
        public float NpcZ;
        public float GoalX;
        public float GoalY;
        public float GoalZ;
    }

    /// <summary>
    /// Refuse is 0, so a zeroed verdict keeps the companion away from the ladder.
    /// </summary>
    public enum LadderVerdict : byte
    {
        Refuse = 0,
        Approach,
        Use,
    }
}
