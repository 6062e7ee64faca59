/*
 * Declares a facts struct of tries, timings and a distance, and a step enum whose zero member,
 * Wait, is the default. The distance and second fields carry no range limit in their types.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct AxeFacts
    {
        public bool UsableAxe;
        public bool ErrandRunning;
        public int Tries;
        public double SecondsSinceTry;
        public bool Walking;
        public float DistanceToTarget;
        public double WalkSeconds;
        public double WalkBudgetSeconds;
    }
    public enum AxeStep : byte
    {
        Wait,
        Resume,
        AskHere,
        Walk,
        AskAtTarget,
        GiveUp
    }
}
