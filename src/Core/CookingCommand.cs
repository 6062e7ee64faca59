namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A cooking order as spoken: what kind of order it is, its target and
    /// how many units it asks for.
    /// </summary>
    public readonly struct CookingCommand
    {
        public CookingCommandKind Kind { get; }

        /// <summary>
        /// The spoken word, folded. For <see cref="CookingCommandKind.Cook"/> this
        /// is the item; for the other kinds it is the spoken container.
        /// </summary>
        public string Target { get; }

        public int Units { get; }
        public bool Valid { get; }

        public CookingCommand(CookingCommandKind kind, string target = "", int units = 1, bool valid = true)
        {
            Kind = kind;
            Target = target ?? "";
            Units = units;
            // Only kinds whose byte value is 0 to 2 are valid. Cook also needs a target of 1 to
            // 128 characters and 1 to 64 units; the other kinds skip those checks. Passing valid
            // as false keeps it false.
            Valid = valid && (byte)kind <= 2
                && (kind != CookingCommandKind.Cook
                    || (Target.Length > 0 && Target.Length <= 128 && units >= 1 && units <= 64));
        }
    }
}
