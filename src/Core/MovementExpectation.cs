/*
 * Holds movement readings: a timed sample of the NPC's full position, the commander's ground
 * position (X and Z only), stamina, and running and swimming flags. It also holds the speeds,
 * start gap and flags that an expectation is built from. Gait values rise from Sneak 0 to Run 3.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Movement evidence only.
    /// </summary>
    public struct MovementSample
    {
        public float Now;
        public float NpcX;
        public float NpcY;
        public float NpcZ;
        public float CommanderX;
        public float CommanderZ;
        public float Stamina;
        public float MaxStamina;
        public bool Running;
        public bool Swimming;
    }

    public enum MovementGait
    {
        Sneak = 0,
        Walk = 1,
        Jog = 2,
        Run = 3,
    }

    public struct MovementExpectation
    {
        public float StartGap;
        public float JogSpeed;
        public float RunSpeed;
        public bool ObstacleForcesDetour;
        public bool StaminaAvailableAtStart;
        public bool CommanderMovedDuring;
        public float MaxStamina;
    }
}
