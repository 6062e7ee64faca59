namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Settings change requested by an exposed permission control, described as a dialogue intent.  The struct itself changes nothing.
    /// </summary>
    public readonly struct PermissionAction
    {
        /// <summary>
        /// True for every constructed action; only None, the default value, has it false.
        /// </summary>
        public bool HasIntent { get; }
        public DialogueIntentKind Kind { get; }
        public int Amount { get; }
        public string Resource { get; }

        public PermissionAction(DialogueIntentKind kind, int amount, string resource = "")
        {
            HasIntent = true;
            Kind = kind;
            Amount = amount;
            // A null resource is stored as empty text; None itself still carries a null Resource.
            Resource = resource ?? "";
        }

        public static PermissionAction None { get { return default(PermissionAction); } }

        public override string ToString()
        {
            return HasIntent ? Kind + "/" + Amount + "/" + Resource : "none";
        }
    }
}
