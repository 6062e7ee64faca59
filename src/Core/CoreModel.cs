namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Normal is value 0, the tone of any unset StatusTone.
    /// </summary>
    public enum StatusTone : byte
    {
        Normal,
        Notice,
        Problem,
    }

    /// <summary>Result of one steering update toward a waypoint on the ground.</summary>
    public struct SteerResult
    {
        /// <summary>Desired horizontal direction, unit length or zero.</summary>
        public float DirX;
        /// <summary>
        /// Paired with DirX. The pair is either unit length or both zero, never a partial vector.
        /// </summary>
        public float DirZ;
        /// <summary>Point the companion is actually steering toward (waypoint or corner).</summary>
        public float TargetX;
        /// <summary>
        /// Paired with TargetX. This may be a corner point rather than the waypoint itself.
        /// </summary>
        public float TargetZ;
        /// <summary>Planar remaining distance to the waypoint.</summary>
        public float Remaining;
        /// <summary>Signed perpendicular offset from the route line (left positive).</summary>
        public float OffPath;
        public float TurnAhead;
        /// <summary>Distance to the next waypoint after the current one, or <= 0 when there is none.</summary>
        public float DistanceToCorner;
        /// <summary>The waypoint is effectively reached.</summary>
        public bool Done;
        /// <summary>The end of the path is inside the pursuit distance: slow down there.</summary>
        public bool PathEnded;
    }

    /// <summary>
    /// None is value 0, so an unset result reports no strike at all.
    /// </summary>
    public enum StrikeResult : byte
    {
        None,
        Ground,
        Vein,
        Other,
        Refused,
    }

    /// <summary>
    /// There is no constructor: a default SurveyAction has every flag false, a zero destination and
    /// a null Status.
    /// </summary>
    public struct SurveyAction
    {
        public bool Continue;
        public bool Move;
        public bool RequestPlacePass;
        public bool Changed;
        public bool Arrived;
        public bool Finished;
        public float DestX;
        public float DestY;
        public float DestZ;
        /// <summary>
        /// Null unless assigned, including in a default SurveyAction.
        /// </summary>
        public string Status;
    }

    /// <summary>Where one drop sits as a fraction of the settling timetable.</summary>
    public enum SurveyDwell
    {
        /// <summary>Not long enough yet.</summary>
        Wait,
        /// <summary>Long enough and at least one still-open drop was unchecked for a full normal period.</summary>
        Observed,
        /// <summary>Long enough but nothing new was observed: enough is enough.</summary>
        TimedOut,
    }

    /// <summary>One step's inputs for the mast-survey state machine.</summary>
    public struct SurveyFrame
    {
        /// <summary>Seconds this step covers.</summary>
        public float Dt;
        /// <summary>The companion.</summary>
        public float X;
        /// <summary>
        /// Y is height. HomeDistance is Euclidean and so includes the height difference, unlike a
        /// planar distance.
        /// </summary>
        public float Y;
        public float Z;
        /// <summary>The commander.</summary>
        public float OwnerX;
        public float OwnerY;
        public float OwnerZ;
        /// <summary>The context anchor (hall, last shrine, or latest return context).</summary>
        public float HomeX;
        public float HomeY;
        public float HomeZ;
        /// <summary>Euclidean distance from <see cref="HomeX"/>/<see cref="HomeY"/>/<see cref="HomeZ"/> to companion.</summary>
        public float HomeDistance;
        /// <summary>Seconds since the game started, from the frame's game tick.</summary>
        public float Time;
        /// <summary>Dry ground under the companion right now.</summary>
        public bool Dry;
        /// <summary>
        /// The Home floats cannot signal absence themselves, since zero is a valid position. This
        /// flag says whether they were filled in.
        /// </summary>
        public bool HomeKnown;
        /// <summary>True when the place passes are sampled and probes may be sent.</summary>
        public bool PlacesAvailable;
        /// <summary>Places found during this decision sweep without closing or stopping it.</summary>
        public int PlacePasses;
        /// <summary>The frame's monotonic game tick.</summary>
        public long WorldTicks;
        /// <summary>Vitals and combat sampled by the move frame.</summary>
        public SurveyVitals Vitals;
    }

    /// <summary>What one probe learned about a place, already classified by the pure core.</summary>
    public struct SurveyProbe
    {
        /// <summary>The companion said the place is loaded; an unloaded one is never planned onto.</summary>
        public bool Loaded;
        public bool Dry;
        public bool Steep;
        public bool Interior;
        public bool BiomeAllowed;
        public bool PathAvailable;
        /// <summary>
        /// The sampled ground height. The other probe fields are already reduced to pass or fail.
        /// </summary>
        public float GroundY;
    }

    /// <summary>
    /// Commander is value 0, so an unset return kind heads for the commander.
    /// </summary>
    public enum SurveyReturnKind
    {
        Commander,
        Home,
        Anchor,
    }

    /// <summary>Outcome of looking for the next waypoint to probe.</summary>
    public enum SurveySelection
    {
        /// <summary>A pending waypoint was found; navigate to it.</summary>
        Selected,
        /// <summary>No pending waypoint reachable at all: the survey is done.</summary>
        Exhausted,
        /// <summary>Pending work remains but none is affordable this decision: finish early.</summary>
        Deferred,
        /// <summary>Asked with outbound work details available, but the survey is no longer outbound.</summary>
        NotOutbound,
    }

    /// <summary>
    /// Unloaded, Water, Steep, Interior, Biome and NoPath line up with SurveyProbe's Loaded, Dry,
    /// Steep, Interior, BiomeAllowed and PathAvailable.
    /// </summary>
    public enum SurveySkip : byte
    {
        None,
        Unloaded,
        Water,
        Steep,
        Interior,
        Biome,
        NoPath,
        PathBlocked,
        OwnerRange,
        Budget,
        NotObserved,
    }

    /// <summary>
    /// Outbound is value 0. SurveySelection.NotOutbound is the answer when outbound work is asked
    /// for in any other status.
    /// </summary>
    public enum SurveyStatus : byte
    {
        Outbound,
        Scouting = Outbound,
        Returning,
        Suspended,
        Blocked,
        Done,
    }

    /// <summary>
    /// Threat, LowHealth, LowStamina, Overweight, Freezing, Swimming and OwnerLost line up with the
    /// SurveyVitals fields sampled each frame.
    /// </summary>
    public enum SurveyStop : byte
    {
        None,
        Running = None,
        Completed,
        Threat,
        LowHealth,
        LowStamina,
        Overweight,
        Freezing,
        OwnerLost,
        TimeBudget,
        DistanceBudget,
        RiskBudget,
        Cancelled,
        Interrupted,
        Swimming,
        PathBlocked,
        NoReachablePoint,
        InvalidState,
    }

    /// <summary>
    /// Health is given as a fraction. Carry load comes as two weights, CarryWeight and
    /// MaxCarryWeight, for the reader to compare.
    /// </summary>
    public struct SurveyVitals
    {
        public float HealthFraction;
        public float Stamina;
        public float CarryWeight;
        public float MaxCarryWeight;
        public float OwnerDistance;
        public bool Freezing;
        public bool Swimming;
        public bool ThreatNearby;
        public bool OwnerPresent;
    }

    public enum SurveyWaypointState : byte
    {
        Pending,
        Visited,
        Skipped,
    }

    /// <summary>
    /// The numbers line up with SupplyAction only up to PoisonResist. FireResist is 5 here but
    /// DrinkFireResist is 6 there.
    /// </summary>
    public enum SupplyKind : byte
    {
        None,
        Health,
        Stamina,
        FrostResist,
        PoisonResist,
        FireResist,
    }

    /// <summary>What the inventory has on hand to treat one need.</summary>
    public enum SupplyAction : byte
    {
        None,
        DrinkHealth,
        DrinkStamina,
        DrinkFrostResist,
        DrinkPoisonResist,
        /// <summary>
        /// Flee takes value 5, the same number as SupplyKind.FireResist. Casting a fire need
        /// straight to SupplyAction would give Flee.
        /// </summary>
        Flee,
        DrinkFireResist,
    }

    public delegate string TalkTranslate(string key, string ru, string en);

    public enum TamingStatus : byte
    {
        Wild,
        Hungry,
        Frightened,
        Calm,
        Tamed,
    }

    public enum TargetGatherScope
    {
        Nearby,
        FollowingCommander,
    }

    /// <summary>
    /// Load is value 0, so an unset mode means Load rather than FuelOnly.
    /// </summary>
    public enum TendMode : byte
    {
        Load,
        FuelOnly,
        HotTub,
        MillFeed,
        MillCollect,
    }

    /// <summary>
    /// Units rise in size from Now to Days. Now is value 0.
    /// </summary>
    public enum UiAgeUnit : byte
    {
        Now,
        Minutes,
        Hours,
        Days,
    }
}
