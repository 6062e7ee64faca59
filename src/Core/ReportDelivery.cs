namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One spoken report line: the text, the events it told and the question it opened, if any.</summary>
    public sealed class ReportDelivery
    {
        public string Text { get; }
        public int Version { get; }
        public ReportEvent Primary { get; }
        /// <summary>How many events the line told, the primary included.</summary>
        public int Entries { get; }
        /// <summary>Null when the line asks nothing.</summary>
        public ReportQuestion Question { get; }

        public ReportKind TopKind => Primary.Kind;
        public ReportSource TopSource => Primary.Source;

        public ReportDelivery(string text, int version, ReportEvent primary, int entries, ReportQuestion question)
        {
            Text = text ?? "";
            Version = version;
            Primary = primary;
            Entries = entries;
            Question = question;
        }
    }
}
