namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public enum NameStatus
    {
        Unresolved,
        None = Unresolved,
        Ambiguous,
        Unique
    }
}
