namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a load at the furnace came to: its status, the reason, how much ore and fuel went
    /// in and how much of each was handed back.
    /// </summary>
    public readonly struct SmeltLoadOutcome
    {
        /// <summary>
        /// Ok needs Status at its default value and Ore above zero, so a load that put in only fuel
        /// is not Ok.
        /// </summary>
        public SmeltLoadStatus Status { get; }
        public SmeltReason Reason { get; }
        public int Ore { get; }
        public int Fuel { get; }
        public int RefundedOre { get; }
        public int RefundedFuel { get; }

        public SmeltLoadOutcome(SmeltLoadStatus status, SmeltReason reason, int ore = 0, int fuel = 0,
            int refundedOre = 0, int refundedFuel = 0)
        {
            Status = status;
            Reason = reason;
            Ore = ore;
            Fuel = fuel;
            RefundedOre = refundedOre;
            RefundedFuel = refundedFuel;
        }

        /// <summary>Whether the load went through with some ore in it.</summary>
        public bool Ok => Status == default(SmeltLoadStatus) && Ore > 0;
    }
}
