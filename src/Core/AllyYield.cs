/*
 * Declares two data structs without methods. One is a decision made of a yield flag, a
 * YieldTrigger and a YieldBlock. The other is a facts record of distances, speeds, state flags,
 * seconds since the last yield and a yield count.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct AllyYieldDecision
    {
        public bool Yield;
        public YieldTrigger Trigger;
        public YieldBlock Block;
    }
    public struct AllyYieldFacts
    {
        public float CommanderDistance;
        public float ClosingSpeed;
        public float CommanderSpeed;
        public float LateralOffset;
        public bool InDoorway;
        public bool CompanionApproaching;
        public bool Idle;
        public bool Combat;
        public bool Threat;
        public bool WorkAtSource;
        public bool ConversationOpen;
        public bool Busy;
        public float SecondsSinceLastYield;
        public int YieldsInWindow;
    }
}
