namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the player's reply to a report question came to: the kind, the companion's own reply
    /// (Message), or the intent to run when the answer dispatches one.
    /// </summary>
    public readonly struct ReportAnswer
    {
        public ReportAnswerKind Kind { get; }
        public DialogueIntent Intent { get; }
        public int Version { get; }
        public string Message { get; }

        /// <summary>The text was a reply to a report at all; otherwise it is ordinary chat.</summary>
        public bool Handled => Kind != ReportAnswerKind.NotAReply;
        public bool Dispatches => Kind == ReportAnswerKind.Dispatch;

        public ReportAnswer(ReportAnswerKind kind, DialogueIntent intent, int version, string message)
        {
            Kind = kind;
            Intent = intent;
            Version = version;
            Message = message ?? "";
        }

        public static ReportAnswer Of(ReportAnswerKind kind, string message, int version) =>
            new ReportAnswer(kind, default(DialogueIntent), version, message);
    }
}
