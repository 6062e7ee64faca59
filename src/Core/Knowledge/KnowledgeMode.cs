namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    /// <summary>
    /// Whether a knowledge base is loaded. A loaded engine reports Full; callers name the same
    /// state Base, ValidatedPack, Ready, Live or Runtime, so those are the same stored value.
    /// </summary>
    public enum KnowledgeMode
    {
        Unavailable,
        Full,
        Base = Full,
        ValidatedPack = Full,
        Ready = Full,
        Live = Full,
        Runtime = Full
    }
}
