namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// RequestedMeters and MaxDistance are both distances. TripSeconds is a double, like the second
    /// constants in LongTripBudget.
    /// </summary>
    public struct LongTripOrderFacts
    {
        public bool FarLoopOn;
        public bool TripsOn;
        public bool HostSingle;
        public bool RightGranted;
        /// <summary>A recall station exists and none is forgotten or abandoned.</summary>
        public bool BaseChestKnown;
        public bool NightNow;
        public bool LowFps;
        public float RequestedMeters;
        public float MaxDistance;
        public double TripSeconds;
    }

    /// <summary>
    /// ToSite and ToBase use NaN to mean there is none. Every &lt; or &gt; test against NaN is
    /// false, so check float.IsNaN before treating either as a distance.
    /// </summary>
    public struct LongTripLegFacts
    {
        public GoalPhase Phase;
        public bool PortionArmed;
        public bool Searching;
        /// <summary>A ledger answer asked for the base chest and none arrived yet.</summary>
        public bool Recalling;
        public int Carried;
        /// <summary>Metres to the mission's searching anchor; NaN when there is none.</summary>
        public float ToSite;
        /// <summary>Metres to the base chest; NaN when not yet recalled.</summary>
        public float ToBase;
    }

    /// <summary>
    /// A zeroed stop has TripsOn, RightGranted, CommanderPresent and CommanderAlive all false.
    /// </summary>
    public struct LongTripStopFacts
    {
        public bool TripsOn;
        public bool RightGranted;
        public bool NightStop;
        public bool CommanderPresent;
        public bool CommanderAlive;
        public bool LowFps;
        public bool WasNight;
        public float DayFraction;
        public float PlayerToSite;
        public float MaxDistance;
    }
}
