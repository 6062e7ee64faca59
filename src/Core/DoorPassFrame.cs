namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One tick's sensed facts for a door passage. Planes are signed distances to the door plane
    /// (positive on the near side); distances are flat, in meters.
    /// </summary>
    public struct DoorPassFrame
    {
        public float Now;
        public bool Closable;
        public bool StateOpen;
        public bool Threat;
        public float NpcPlane;
        public float NpcLateral;
        public float NpcDistance;
        public float FrontDistance;
        public bool CommanderPresent;
        public float CommanderPlane;
        public float CommanderDistance;
        public bool OccupantNearDoor;
    }
}
