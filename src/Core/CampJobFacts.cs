namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One pass of a camp job as CampKeeping.Judge sees it: the commander, threat and progress clocks.</summary>
    public struct CampJobFacts
    {
        public CampStage Stage;
        public bool CommanderPresent;
        public float CommanderDistance;
        public float Leash;
        public bool WasAway;
        public double AwaySeconds;
        public bool Threat;
        public double ThreatSeconds;
        public double SecondsSinceProgress;
        public double SiteDangerSeconds;
        public int Blocks;
        public int Resites;
        public double GatherSeconds;
    }
}
