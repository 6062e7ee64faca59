namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One reading of what LongTripGates.Recall checks before a teleport home. Load is carried
    /// weight, LegMeters the distance still to the base, SecondsSinceLast the time since the last
    /// recall.
    /// </summary>
    public struct RecallFacts
    {
        public bool Combat;
        public bool Danger;
        public bool Swimming;
        public bool OnShip;
        public bool Interior;
        public bool Dead;
        public bool CommanderOk;
        public float Load;
        public float LegMeters;
        public double SecondsSinceLast;
        public bool LandingFound;
        public bool LandingLoaded;
    }
}
