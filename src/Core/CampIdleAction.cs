/*
 * Byte-sized choice of what to do while idle: nothing, suspend, or tell.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampIdleAction : byte
    {
        None,
        Suspend,
        Tell
    }
}
