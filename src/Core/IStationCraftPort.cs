/*
 * Station crafting in three calls: probe a request, prepare an intent from the request and a
 * quote, then commit that intent for a receipt.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IStationCraftPort
    {
        StationCraftProbe Probe(StationCraftRequest request);
        StationCraftIntent Prepare(StationCraftRequest request, StationCraftQuote quote);
        StationCraftReceipt Commit(StationCraftIntent intent);
    }
}
