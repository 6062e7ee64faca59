namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The foe a raid takes on next, or why none: Index is -1 when nothing was chosen, and the
    /// Raised, Crowded and TooHeavy counts then tell what the rejected candidates were.
    /// </summary>
    public struct RaidPick
    {
        public RaidPickKind Kind;
        /// <summary>Place of the chosen foe in the list passed in; -1 for none.</summary>
        public int Index;
        public int Id;
        /// <summary>Foes expected to come along with a pull.</summary>
        public int Joiners;
        /// <summary>Damage the pull is expected to cost.</summary>
        public float Damage;
        /// <summary>The chosen foe is asleep.</summary>
        public int Asleep;
        public int Raised;
        public int Crowded;
        public int TooHeavy;
    }
}
