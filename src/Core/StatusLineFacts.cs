namespace Altarex.Valheim.LivingCompanion.Core
{
    // Every fact the status line may use, gathered by the caller. Plain values,
    // so the whole decision is testable.
    public sealed class StatusLineFacts
    {
        /// <summary>
        /// Fields left unset keep their defaults of false, zero or the enum's zero value. The
        /// caller must set every fact it knows.
        /// </summary>
        public bool Dead;
        public bool Sleeping;
        public ActivityReason Reason;
        public bool Stuck;
        public bool RoleIdle;
        // Defaults to NaN: unknown unless the caller states one.
        public float CommanderDistance = float.NaN;
        /// <summary>
        /// Activity and Executor start as empty strings rather than null.
        /// </summary>
        public string Activity = "";
        public string Executor = "";
        public bool AutoEnabled;
        public bool SessionActive;
        public AutoWorkKind SessionKind;
        public AutoWorkKind SessionThen;
        public bool HaveDecision;
        public AutoWorkKind DecisionKind;
        public AutoWorkReason DecisionReason;
        public bool FactsKnown;
        public bool FactsFull;
        public AutoWorkFacts Facts;
        public float IdleSeconds;
        public float SecondsSinceCommand;
        public float CooldownLeft;
    }
}
