namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public enum KnowledgeMode
    {
        Unavailable,
        Base,
        ValidatedPack,
        Full
    }
}
