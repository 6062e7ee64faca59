/*
 * Byte-sized kind of collect job; Collect is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CollectKind : byte
    {
        Collect,
        Tap,
        Feathers,
        Loose,
        Eggs,
        Hive
    }
}
