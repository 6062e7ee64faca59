namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The moment a report would be spoken: who can hear it and whether now is a good time.</summary>
    public readonly struct ReportContext
    {
        public bool Alive { get; }
        /// <summary>The local player is alive and is the companion's commander.</summary>
        public bool CommanderPresent { get; }
        public bool InCombat { get; }
        public bool ConversationOpen { get; }
        /// <summary>Metres to the commander; infinite when not present.</summary>
        public double DistanceMeters { get; }

        public ReportContext(bool alive, bool commanderPresent, bool inCombat, bool conversationOpen, double distanceMeters)
        {
            Alive = alive;
            CommanderPresent = commanderPresent;
            InCombat = inCombat;
            ConversationOpen = conversationOpen;
            DistanceMeters = distanceMeters;
        }

        /// <summary>
        /// Spoken only to a present commander within the policy's distance, never mid-fight or over
        /// an open conversation. A NaN distance counts as out of reach.
        /// </summary>
        public bool CanSpeak(ReportPolicy policy) =>
            policy != null && Alive && CommanderPresent && !InCombat && !ConversationOpen
            && DistanceMeters <= policy.MaxDistanceMeters;
    }
}
