namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What the body reads in one frame while getting back from overboard, in metres, seconds and
    /// stamina points. NpcToHull is 0 while the body touches the hull. NpcToBoardPoint and
    /// BoardRise mean something only while BoardPointAvailable; ShoreDistance is NaN while no
    /// shore is known.
    /// </summary>
    public struct OverboardFrame
    {
        public float Now;
        public bool Executor;
        public bool NpcAlive;
        public bool Cancelled;
        public bool Danger;
        public bool CommanderAlive;
        public bool CommanderOnShip;
        public bool ShipPresent;
        public bool NpcSwimming;
        public bool NpcOnGround;
        public bool NpcStandingOnShip;
        public float ShipSpeed;
        public float NpcToHull;
        public float NpcToBoardPoint;
        public float BoardRise;
        public bool BoardPointAvailable;
        public float Stamina;
        public float MaxStamina;
        public float SwimDrainPerSecond;
        public float JumpStamina;
        public float SwimSpeed;
        public float AssistDx;
        public float AssistDy;
        public float AssistDz;
        public float ShoreDistance;
        public bool OnShore;
        /// <summary>The swim is to a ship the commander brought to hand, not back from a fall.</summary>
        public bool BoardSwim;
        /// <summary>The shore search is still running.</summary>
        public bool ShorePending;
    }
}
