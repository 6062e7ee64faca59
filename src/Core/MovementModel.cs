/*
 * Declares the plain input and verdict types for crossing terrain on foot: streams to wade or
 * jump, surfaces and slopes, recovery from being stuck, and swimming. Facts structs carry sampled
 * numbers in, and verdict enums name the choice. SwimReach combines a verdict for the way there
 * and one for the way back with the route's swim length and cost. The types hold data only;
 * nothing here computes a decision.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public struct StreamFacts
    {
        public float GapMeters;
        public float MaxDepth;
        public float LandingDy;
        public bool TakeoffSolid;
        public bool LandingSolid;
        public bool LandingSwim;
        public float JumpForce;
        public float JumpSkill01;
        public float Gravity;
        public float RunSpeed;
        public float JumpForward;
        public float RunUpMeters;
        public float Stamina;
        public float MaxStamina;
        public float JumpCost;
        public bool Encumbered;
    }

    /// <summary>
    /// Wade is the zero value, so a default StreamVerdict reads as wade rather than as a refusal.
    /// </summary>
    public enum StreamVerdict
    {
        Wade,
        Jump,
        TooWide,
        NoRunUp,
        Tired,
        Encumbered,
        Unsafe,
        NotFinite,
    }

    /// <summary>
    /// None is the zero value, so an unset stuck step means no recovery move.
    /// </summary>
    public enum StuckStep
    {
        None,
        SideStep,
        Repath,
        AlternateApproach,
        Blocked,
        TurnJump,
    }

    public enum SurfaceKind
    {
        Flat,
        Ramp,
        Stairs,
        Steep,
        Drop,
    }

    public struct TerrainFacts
    {
        public SurfaceKind Surface;
        public bool Descending;
        public float SlopeDegrees;
        public float WadeDepth;
        public float PathWidth;
        public bool Slippery;
        public float Stamina;
        public float MaxStamina;
        public bool SneakWanted;
        public float PlatformDistance;
        public float PlatformSpeed;
    }

    /// <summary>
    /// A default SwimDecision has Verdict None and every stamina figure zero.
    /// </summary>
    public struct SwimDecision
    {
        public SwimVerdict Verdict;
        public float DrainPerSecond;
        public float SwimSeconds;
        public float RequiredStamina;
        public float ReleaseStamina;
    }

    public struct SwimFacts
    {
        public float SwimMeters;
        public float SwimSpeed;
        public float Stamina;
        public float MaxStamina;
        public float SwimDrainPerSecond;
        public bool Encumbered;
        public float EncumberedDrainPerSecond;
        public bool CanSwim;
        public bool Danger;
        public bool SerpentNear;
        public bool OceanBiome;
        public float FloorDepth;
        public float ShoreMeters;
    }

    public struct SwimReach
    {
        public SwimReachKind Kind;
        public SwimReachRefusal Refusal;
        public SwimVerdict There;
        public SwimVerdict Back;
        public float SwimMeters;
        public float Cost;
        public bool WaitsOnBank;
    }

    /// <summary>
    /// The outbound leg gets a full SwimFacts, while the return leg is described only by
    /// ReturnEncumbered.
    /// </summary>
    public struct SwimReachFacts
    {
        public bool DryPath;
        public bool SwimPath;
        public bool SiteInWater;
        public float RouteMeters;
        public SwimFacts There;
        public bool ReturnEncumbered;
    }

    public enum SwimReachKind
    {
        Unknown,
        Dry,
        Swim,
        Refused,
    }

    public enum SwimReachRefusal
    {
        None,
        SiteInWater,
        SwimThere,
        ReturnLoaded,
    }

    /// <summary>
    /// None is zero, so an unfilled SwimReach.There or Back reads as no verdict rather than Swim.
    /// </summary>
    public enum SwimVerdict
    {
        None,
        Swim,
        WaitOnBank,
        TooFar,
        DeepSea,
        Serpent,
        Danger,
        CannotSwim,
        NotFinite,
    }
}
