/*
 * Plain mutable struct of flags and measures describing the companion, its commander and their
 * surroundings at one moment. Because it is a value type, each reader gets its own copy, and a
 * default instance has every flag false and every number zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One look at the follow situation, read by CatchUpRules.Evaluate.</summary>
    public struct CatchUpFacts
    {
        public bool Enabled;
        public bool FollowMode;
        public bool Executor;
        public bool NpcAlive;
        public bool CommanderPresent;
        public bool CommanderAlive;
        public bool CommanderTeleporting;
        public bool CommanderVisible;
        public bool Danger;
        public bool OnShip;
        public bool Swimming;
        public bool SafePointFound;
        public bool InActiveArea;
        public float NpcY;
        public float CommanderY;
        public float DistanceToCommander;
        public float StuckSeconds;
        public float SecondsSinceLastCatchUp;
    }
}
