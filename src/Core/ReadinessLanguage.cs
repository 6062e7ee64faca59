namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The two languages the readiness texts carry; English is 0, the default.</summary>
    public enum ReadinessLanguage : byte { English = 0, Russian }
}
