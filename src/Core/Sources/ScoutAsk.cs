namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Kinds of scout question; LeadMe, the first, is the default.
    /// </summary>
    public enum ScoutAsk
    {
        LeadMe,
        UseSource,
        WhereIs
    }
}
