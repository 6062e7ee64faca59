namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A planned counter-attack window, in seconds from now. Valid is false when a timing was
    /// missing; Why then says which.
    /// </summary>
    public struct PunishWindow
    {
        public bool Valid;
        /// <summary>The earliest the opponent may start its next attack.</summary>
        public float NextStart;
        /// <summary>The earliest its next hit lands.</summary>
        public float EarliestHit;
        /// <summary>The last moment the companion must be ready to roll.</summary>
        public float Deadline;
        public float FirstSwingIn;
        public int Swings;
        public float LastSwingEnd;
        public bool ArrivesInTime;
        public string Why;
    }
}
