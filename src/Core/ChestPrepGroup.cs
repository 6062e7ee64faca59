/*
 * Byte-sized group of prepared chest supplies; Food is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum ChestPrepGroup : byte
    {
        Food,
        Health,
        Ammo,
        HealthMead,
        Arrows
    }
}
