namespace Altarex.Valheim.LivingCompanion.Core {
    public static class MovementIdleRules {
        /// Standing still this long before the NPC looks back at the commander. After that it turns
        /// at most once per BetweenTurnsSeconds.
        public const float SettleSeconds = 1f;
        public const float BetweenTurnsSeconds = 2.5f;
        /// <summary>
        /// The companion must have settled, and 2.5 s must have passed since the previous turn.
        /// </summary>
        public static bool ShouldTurn(float currentHeading, float towardCommander,
            float idleSeconds, float sinceLastTurn) {
            return MovementHeadingRules.IdleTurnWanted(currentHeading, towardCommander,
                idleSeconds, SettleSeconds) && sinceLastTurn >= BetweenTurnsSeconds;
        }
        public static float Heading(float currentHeading, float towardCommander, float dt, bool conversation) {
            // Conversation uses the higher rate of 200 against 150, passed as the step rate.
            return MovementHeadingRules.Step(currentHeading, towardCommander, dt,
                conversation ? 200f : 150f);
        }
    }
}
