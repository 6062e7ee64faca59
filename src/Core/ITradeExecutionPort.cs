/*
 * A trade is prepared for an operation, applied, and can be rolled back with TryRestoreBefore.
 * Inventory is checked and saved against expected bytes, and a byte-array journal and a receipt
 * string are written and read back.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ITradeExecutionPort
    {
        TradeAuthority Authority { get; }
        bool ForeignInventoryHeld { get; }

        TradeMarket Observe(TradeRequest request);

        bool TryPrepare(TradeRequest request, string operation, out TradePrepared prepared);
        bool InventoryMatches(byte[] expected);
        int Count(string prefab);

        bool TryApply(TradeRequest request, TradePrepared prepared);
        bool TryRestoreBefore(TradePrepared prepared);
        bool SaveInventory(byte[] expected);
        bool SavedInventoryMatches(byte[] expected);

        bool WriteJournal(byte[] bytes);
        byte[] ReadJournal();
        bool WriteReceipt(string operation);
        string ReadReceipt();
    }
}
