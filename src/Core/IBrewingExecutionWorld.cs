/*
 * Brewing's world view: observe, save and clear a stage string, run native load, tap and pickup
 * steps that return receipts, and hold with a reason; TapNative takes an observation made before
 * the tap.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IBrewingExecutionWorld
    {
        BrewingObservation Observe();
        bool SaveStage(string stage);
        bool ClearStage();
        BrewingLoadReceipt LoadNative();
        BrewingTapReceipt TapNative(BrewingObservation before);
        BrewingPickupReceipt PickupNative();
        void Hold(string reason);
    }
}
