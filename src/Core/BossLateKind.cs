namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The late bosses with their own rules.</summary>
    public enum BossLateKind
    {
        None,
        Yagluth,
        Queen,
        Fader,
    }
}
