/*
 * Reasons a permission is blocked; None is the zero default and the other thirteen members each
 * name one cause.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PermissionBlock
    {
        None,
        NoCommander,
        NetworkGame,
        Far,
        NotReady,
        JournalLocked,
        Dead,
        ModuleMissing,
        StorageFaulted,
        AlreadySet,
        ConfigDisabled,
        NothingToClose,
        PhraseOnly,
        TrustedEntry
    }
}
