namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>What a scouting request asks for.</summary>
    public enum ScoutRequestKind : byte
    {
        None = 0,
        Survey,
        Reverify,
        AskPlayer
    }
}
