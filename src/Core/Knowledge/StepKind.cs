namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public enum StepKind
    {
        Enter,
        Craft,
        Smelt,
        Build,
        Hunt,
        SummonBoss,
        Trade,
        Farm,
        Gather,
        Convert
    }
}
