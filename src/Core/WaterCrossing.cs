/*
 * Declares the input and decision types for crossing water. WaterCrossInput carries distance,
 * speed, stamina and drain rate as floats, and WaterCrossDecision holds a verdict with three float
 * figures.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum WaterCell : byte { Unknown, Water, Shallow, Land, Hazard }

    public enum WaterClass { Dry, Wade, Swim }

    public struct WaterCrossDecision
    {
        public WaterCrossVerdict Verdict;
        public float SwimSeconds;
        public float RequiredStamina;
        public float ReleaseStamina;
    }

    public struct WaterCrossInput
    {
        public float SwimMeters;
        public float SwimSpeed;
        public float Stamina;
        public float MaxStamina;
        public float SwimDrainPerSecond;
    }

    public enum WaterCrossVerdict { NoWater, Swim, WaitForStamina, TooFar, NotFinite }
}
