namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Kinds of scout request; None is the zero default.
    /// </summary>
    public enum ScoutRequestKind
    {
        None,
        Survey,
        Reverify,
        AskPlayer
    }
}
