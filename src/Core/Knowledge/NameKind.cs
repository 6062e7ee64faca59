namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public enum NameKind
    {
        None,
        Item,
        Creature,
        Location,
        Piece,
        Set,
        Unknown
    }
}
