namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A language-module reply that passed LanguageModuleResponseParser: every field already
    /// checked for type and range. The intent fields mean something only when HasIntent is set.
    /// </summary>
    public sealed class LanguageModuleResponse
    {
        public string RequestId { get; }
        public string Reply { get; }
        public bool NeedsClarification { get; }
        public string Clarification { get; }
        /// <summary>From 0 to 1.</summary>
        public double Confidence { get; }
        public bool HasIntent { get; }
        /// <summary>The intent's kind as the model sent it: an ASCII identifier, matched against DialogueIntentKind names.</summary>
        public string IntentKind { get; }
        public bool HasAmount { get; }
        public int Amount { get; }
        public string Resource { get; }
        public bool HasRadius { get; }
        public double Radius { get; }

        public LanguageModuleResponse(string requestId, string reply, bool needsClarification, string clarification,
            double confidence, bool hasIntent, string intentKind, bool hasAmount, int amount, string resource,
            bool hasRadius, double radius)
        {
            RequestId = requestId ?? "";
            Reply = reply ?? "";
            NeedsClarification = needsClarification;
            Clarification = clarification ?? "";
            Confidence = confidence;
            HasIntent = hasIntent;
            IntentKind = intentKind ?? "";
            HasAmount = hasAmount;
            Amount = amount;
            Resource = resource ?? "";
            HasRadius = hasRadius;
            Radius = radius;
        }
    }
}
