/*
 * Byte-sized kind of source; Pickable is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CkSourceKind : byte
    {
        Pickable,
        Harvest,
        Creature,
        Tap,
        Loot,
        Gather,
        Felled,
        Recipe
    }
}
