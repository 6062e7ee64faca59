/*
 * Byte-sized verdict on recovering a cooking operation; Held is zero and the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingRecoveryVerdict : byte
    {
        Held,
        Nothing,
        LoadDone,
        RefuelDone,
        PickupDone,
        LoadLost,
        RefuelLost,
        ReleaseLost
    }
}
