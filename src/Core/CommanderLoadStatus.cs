/*
 * Byte-sized result of loading commander data; Default is zero.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CommanderLoadStatus : byte
    {
        Default,
        Loaded,
        Missing,
        Corrupt,
        OwnerMismatch,
        RestoredFromBackup
    }
}
