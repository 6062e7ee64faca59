/*
 * Declares a facts struct of switches, weights, a deposit fraction and a LogisticsPolicy, plus
 * byte-backed enums for a refusal, a trigger and a wait state.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct AutoUnloadFacts
    {
        public bool LogisticsOn;
        public bool AutoUnloadOn;
        public bool HaulRight;
        public bool Busy;
        public bool CooldownActive;
        public float Weight;
        public float CarryLimit;
        public bool WasOverloaded;
        public bool GatherJobRunning;
        public double DepositFraction;
        public bool JobDone;
        public LogisticsPolicy Policy;
        public bool AtHome;
        public int SurplusGear;
        public bool Occupied;
    }
    /// <summary>
    /// Each of the three enums starts with None at zero, so a default value means no refusal, no
    /// trigger or no wait.
    /// </summary>
    public enum AutoUnloadRefusal : byte
    {
        None,
        Disabled,
        NoRight,
        Busy,
        Cooldown,
        NotNeeded,
        BadInput
    }
    public enum AutoUnloadTrigger : byte
    {
        None,
        Load90,
        Line85,
        JobDone,
        GearSurplus
    }
    public enum AutoUnloadWait : byte
    {
        None,
        NoChest,
        ChestFull
    }
}
