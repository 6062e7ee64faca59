/*
 * Holds the limits and timings for terraform work as constants, along with the enums and spot
 * facts that describe a terraform run and why one is refused. TerraformBudget holds the general
 * area, step, slope, distance and timing limits. TerraformFillBudget holds a second set with a
 * tighter tolerance. The remaining types name operations, outcomes, placement results and tool
 * state. Most time limits are typed double, while distances and ratios are float.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Each Minimum/Default/Maximum triple keeps its default inside its range: area 16 ≤ 144 ≤ 400,
    /// steps 8 ≤ 160 ≤ 400, and slope 0.05 ≤ 0.3 ≤ 0.7. MinimumSide 3 has no maximum counterpart
    /// here.
    /// </summary>
    public static class TerraformBudget
    {
        public const float DefaultMaxArea = 144f;
        public const float MinimumMaxArea = 16f;
        public const float MaximumMaxArea = 400f;
        public const int DefaultMaxSteps = 160;
        public const int MinimumMaxSteps = 8;
        public const int MaximumMaxSteps = 400;
        public const float DefaultSide = 8f;
        public const float MinimumSide = 3f;
        public const float DefaultSlopeLimit = 0.3f;
        public const float MinimumSlopeLimit = 0.05f;
        public const float MaximumSlopeLimit = 0.7f;
        public const float LevelTolerance = 0.25f;
        public const float SmootherReach = 1f;
        public const float SurveySpacing = 1f;
        public const int MaximumSamples = 1600;
        public const int LevelRounds = 3;
        public const float SettleSeconds = 1.6f;
        public const float PlaceReach = 3.4f;
        /// <summary>
        /// PlaceStop 2.2 is shorter than PlaceReach 3.4, just as ReturnStop 2 is shorter than
        /// ReturnArrival 3.
        /// </summary>
        public const float PlaceStop = 2.2f;
        public const float PlaceDelay = 0.45f;
        public const double BaseSeconds = 90d;
        public const double SecondsPerStep = 5d;
        public const double MaximumSeconds = 900d;
        public const double ReturnSeconds = 90d;
        public const double StaminaWaitSeconds = 45d;
        public const double ApproachStallSeconds = 12d;
        public const float ApproachProgressMeters = 0.25f;
        public const float ReturnStop = 2f;
        public const float ReturnArrival = 3f;
        public const int FailureStreak = 4;
        public const float CommanderClearance = 2.6f;
        public const float PieceMargin = 0.6f;
        public const float MaximumPathLength = 40f;
    }

    /// <summary>
    /// Tolerance 0.15 is tighter than TerraformBudget.LevelTolerance 0.25, and the depths rise in
    /// order: Tolerance 0.15 &lt; AcceptDepth 0.3 &lt; RaiseUntilRemaining 0.8.
    /// </summary>
    public static class TerraformFillBudget
    {
        public const float Tolerance = 0.15f;
        public const float AcceptDepth = 0.3f;
        public const float RaiseUntilRemaining = 0.8f;
        public const float CorridorHalfWidth = 1.5f;
        public const float MinRaiseChange = 0.05f;
        public const int MaxRounds = 4;
        public const int LevelSlack = 6;
        public const double BaseSeconds = 60d;
        public const double SecondsPerStroke = 6d;
        public const double MaximumSeconds = 480d;
        public const float StallImprovement = 0.05f;
    }

    public enum TerraformOpKind : byte
    {
        Level,
        Till,
        Path,
        Raise,
    }

    public enum TerraformOutcome : byte
    {
        /// <summary>
        /// Succeeded aliases Complete at 0, while None, declared last, is 6. So
        /// default(TerraformOutcome) is Complete, not None.
        /// </summary>
        Complete,
        Succeeded = Complete,
        Partial,
        Nothing,
        Aborted,
        TimedOut,
        Fault,
        /// <summary>Only a hint to Conclude: the run decides Complete or Nothing by its progress.</summary>
        None,
    }

    public enum TerraformPlaceState : byte
    {
        Placed,
        Refused,
        Fault,
    }

    /// <summary>
    /// None is the zero default. Other members take implicit values in declaration order, so
    /// inserting one renumbers every member after it.
    /// </summary>
    public enum TerraformRefusal : byte
    {
        None,
        NotReady,
        Disabled,
        Danger,
        WrongMode,
        Busy,
        Night,
        NoTool,
        ToolWorn,
        NoStamina,
        NoGround,
        ZoneNotLoaded,
        NoBuild,
        Ward,
        Water,
        Piece,
        Commander,
        TooSteep,
        TooFar,
        NoPath,
        Budget,
        Timeout,
        Interrupted,
        NothingToDo,
        TooLarge,
        Fault,
        NoStone,
        NoStation,
    }

    public struct TerraformSpotFacts
    {
        public bool Ground;
        public bool NoBuild;
        public bool Ward;
        public bool Water;
        public bool Piece;
        public bool Commander;
    }

    public enum TerraformToolState : byte
    {
        Missing,
        Ready,
        Worn,
    }
}
