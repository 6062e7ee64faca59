/*
 * Byte-backed results of ownership transfer steps; Ok is zero and the default, and every other
 * member names a failure.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum OwnershipTransferStatus : byte
    {
        Ok,
        NoOffer,
        AlreadyPending,
        NotOwner,
        NotRecipient,
        WrongNonce,
        NonceReused,
        Expired,
        SelfTransfer,
        InvalidTarget,
        InvalidTime,
        OwnerNotConfirmed,
        AlreadyConfirmed,
        StaleGeneration,
        Unsafe
    }
}
