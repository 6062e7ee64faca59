namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The step a late rule asks for: none, close in on the boss, step aside, or run out to a ring around him.</summary>
    public enum BossLateStepKind
    {
        None,
        CloseIn,
        Sidestep,
        Ring,
    }
}
