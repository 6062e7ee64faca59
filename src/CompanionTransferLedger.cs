namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Kinds of transfer the companion keeps a ledger of.</summary>
    internal static class CompanionTransferLedger
    {
        /// <summary>Fuel carried from the pack to a station.</summary>
        internal const int FuelKindId = 1;
    }
}
