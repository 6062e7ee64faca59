/*
 * Byte-sized cooking homestead status; Invalid is zero, so a default status reads Invalid.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingHomesteadStatus : byte
    {
        Invalid,
        Disabled,
        UnknownFacts,
        ExistingExecutorCustody,
        Blocked,
        NeedsPreparation,
        Complete,
        Ready
    }
}
