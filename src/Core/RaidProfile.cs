namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Профиль рейда: вид набега, характер удара, нужда в дальнем бою и его предпочтение,
    /// опасность и текст тактики.
    /// </summary>
    public readonly struct RaidProfile
    {
        public RaidKind Kind { get; }
        public RaidStrike Strike { get; }
        public bool NeedsRanged { get; }
        public bool PreferRanged { get; }
        public bool Dangerous { get; }
        public string Tactic { get; }

        public RaidProfile(
            RaidKind kind,
            RaidStrike strike,
            bool needsRanged,
            bool preferRanged,
            bool dangerous,
            string tactic)
        {
            Kind = kind;
            Strike = strike;
            NeedsRanged = needsRanged;
            // A profile that needs ranged combat always prefers it, so PreferRanged is true
            // whenever NeedsRanged is, whatever was passed.
            PreferRanged = preferRanged || needsRanged;
            Dangerous = dangerous;
            // A null tactic is stored as an empty string, so Tactic is never null.
            Tactic = tactic ?? "";
        }
    }
}
