namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public enum NameStatus
    {
        None,
        Unresolved,
        Ambiguous,
        Unique
    }
}
