/*
 * The game view a trade trip runs on: time, command revision and death, readiness and other open
 * orders, pack and chest handling, travel by task id to coordinates, the commander's point, trader
 * presence, trade rights and deals, record saving, ids and text.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ITradeTripPort
    {
        double Now { get; }
        long UtcTicks { get; }
        long CommandRevision { get; }
        bool Dead { get; }

        bool Ready(out string reason);
        bool OtherOrderOpen(out string what);

        int InPack(string item);

        bool BeginChestTake(string item, int units, out string reason);
        bool ChestTakeRunning { get; }
        void CancelChestTake();

        TradeTripTravel Travel(string taskId, float x, float y, float z, out string text);
        void EndTravel(string taskId);
        float DistanceTo(float x, float y, float z);

        bool CommanderPoint(out float x, out float y, out float z);

        bool TraderNear(string trader);

        bool TradeRight(out int budgetLeft, out int coinLimit);
        int SellableUnits(string item);
        bool BeginDeal(TradeTripRecord trip, TradeTripLine line);
        /// <summary>
        /// ReadDeal looks up a deal by request id and reports units, coins and a TradeStop through
        /// out parameters.
        /// </summary>
        TradeTripDeal ReadDeal(string requestId, out int units, out int coins, out TradeStop stop);

        string NewId();
        bool Save(TradeTripRecord trip);
        bool Russian { get; }
        string Text(string key);
        string Name(string id);
    }
}
