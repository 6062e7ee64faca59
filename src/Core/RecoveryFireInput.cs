namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One tick's reading for the rest-fire recovery machine: the clock, the vitals, what threatens,
    /// and how the fire build and its provisioning stand.
    /// </summary>
    public struct RecoveryFireInput
    {
        public double Now;
        public float Health;
        public float Stamina;
        public bool Threat;
        public bool Hazard;
        /// <summary>A fire was asked for and one was found within reach.</summary>
        public bool FireAsked;
        public bool FireFound;
        public RecoveryBuildState BuildState;
        public RecoveryBuildVerdict Verdict;
        public RecoveryProvisionState ProvisionState;
        /// <summary>The player released the companion from waiting.</summary>
        public bool Released;
        /// <summary>NaturalSeconds and PlanSeconds are estimates; without one the natural rest never wins.</summary>
        public bool Estimated;
        public double NaturalSeconds;
        public double PlanSeconds;
    }
}
