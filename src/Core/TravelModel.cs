/*
 * Declares the inputs and labels for long travel: why travel is blocked or paused, the facts
 * sampled for a decision, one probe sample of the ground ahead, the overall status, and why a
 * stretch of route was rejected. TravelFacts and TravelProbeSample are plain data. The enums are
 * byte-backed, with None, Unknown or Idle as the zero default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum TravelBlock : byte
    {
        None,
        NoSegment,
        TooManyReplans,
        Timeout,
        Unloaded,
        TooFar,
        Disabled,
        InvalidInput,
        BiomeUnready,
        ThreatAhead,
    }

    /// <summary>
    /// The companion has X, Y and Z, but the player only has X and Z.
    /// </summary>
    public struct TravelFacts
    {
        public float X;
        public float Y;
        public float Z;
        public bool HasPlayer;
        public float PlayerX;
        public float PlayerZ;
        public float MaxPlayerDistance;
        public bool TravelAllowed;
        public bool IsReturn;
        public float DayFraction;
        public bool Storm;
        public int Enemies;
        public bool Overloaded;
        public bool LowFps;
        public TravelPath Path;
        public bool NavigationFailed;
        public int AvoidBiomes;
        public bool Freezing;
    }

    public enum TravelPath : byte
    {
        Unknown,
        Ready,
        NotReady,
    }

    public enum TravelPause : byte
    {
        None,
        KeepAliveOff,
        LowFps,
        Combat,
        Overloaded,
        Storm,
        Night,
        NotLoaded,
        Freezing,
        ThreatAhead,
    }

    public struct TravelProbeSample
    {
        public bool Loaded;
        public bool HasGround;
        public float GroundY;
        /// <summary>
        /// Biome is a plain int here, as AvoidBiomes is in TravelFacts.
        /// </summary>
        public int Biome;
        public bool Hazard;
    }

    public enum TravelStatus : byte
    {
        Idle,
        Moving,
        WarmingUp,
        Paused,
        Arrived,
        Blocked,
        Cancelled,
    }

    public enum TravelStretchReject : byte
    {
        None,
        Unloaded,
        Terrain,
        Biome,
        Threat,
    }
}
