/*
 * Byte-sized verdict to continue, wait, suspend, or abandon a camp job.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampVerdict : byte
    {
        Continue,
        Wait,
        Suspend,
        Abandon
    }
}
