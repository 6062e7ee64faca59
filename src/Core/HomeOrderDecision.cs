/*
 * Declares the facts, state, verdict, refusal and walk outcome for a home order. The facts carry
 * host, resource, quantity, home presence, chests, distance and reach, and each enum is
 * byte-backed with its zero at NotHome, Ok, None or Walking.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct HomeOrderFacts
    {
        public bool HostSingle;
        public string Resource;
        public int Quantity;
        public bool HomeKnown;
        public bool HomeChest;
        public float HomeDistance;
        public float Reach;
        public bool HereChest;
    }

    public enum HomeOrderState : byte
    {
        NotHome = 0,
        Running = 1,
        Complete = 2,
        Incomplete = 3,
    }

    public enum HomeOrderVerdict : byte
    {
        Ok = 0,
        NoHome = 1,
        InvalidHome = 2,
        TooFar = 3,
        InteriorMismatch = 4,
        NotReady = 5,
    }

    public enum HomeRefusal : byte
    {
        None = 0,
        NotHost = 1,
        NotWood = 2,
        Quantity = 3,
        NoBaseChest = 4,
    }

    public enum HomeWalkOutcome : byte
    {
        Walking = 0,
        Arrived = 1,
        NoPath = 2,
        Stuck = 3,
        TimedOut = 4,
        Danger = 5,
    }
}
