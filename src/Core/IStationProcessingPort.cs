/*
 * Extends ISmeltPort for station processing with gate and busy flags, station facts, held and
 * protected counts, chest lookup, transfers tracked through a processing record, state saving, and
 * drops tracked by a string identity.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IStationProcessingPort : ISmeltPort
    {
        bool Authorized { get; }
        bool Enabled { get; }
        bool SuppliesEnabled { get; }
        bool DeliveryEnabled { get; }
        bool Threat { get; }
        bool Busy { get; }
        bool ForeignBusy { get; }
        StationProcessingGate Gate { get; }
        StationProcessingFacts ReadStation();
        int Held(string item);
        int Protected(string item);
        bool FindChest(string item, bool take, int wanted, out string chest, out int units);
        int ChestUnits(string chest, string item);
        bool QueueTransfer(StationProcessingRecord state);

        /// <summary>
        /// Transfers are queued with a record, read back for that record, and aborted by a task
        /// string.
        /// </summary>
        StationProcessingTransfer ReadTransfer(StationProcessingRecord state);
        void AbortTransfer(string task);

        bool SaveState(StationProcessingRecord state);

        int DropCount(string item);
        SmeltDropFact Drop(int index);
        string DropIdentity(int index);
        StationProcessingDropState DropState(string identity);
    }
}
