namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One step of a rock break: what the body does this frame, and, when Step is Fail, why the
    /// break ended. A zeroed decision is Walk with no failure.
    /// </summary>
    public struct RockDecision
    {
        public RockStep Step;
        public RockFail Fail;

        public static RockDecision Of(RockStep step) => new RockDecision { Step = step, Fail = RockFail.None };
        public static RockDecision Failed(RockFail fail) => new RockDecision { Step = RockStep.Fail, Fail = fail };

        public override string ToString() => Step == RockStep.Fail ? "Fail:" + Fail : Step.ToString();
    }
}
