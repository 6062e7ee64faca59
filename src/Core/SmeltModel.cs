using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One contract-bound smelter conveyor and its permanent material proof.
    ///
    /// The record is the source of truth for identity and totals. Nothing here knows
    /// Unity, a prefab GameObject, or how the game stores queues. Format compatibility
    /// belongs to the durable adapter; this model remains the small final state used at
    /// runtime.
    ///
    /// Invariants after a save/load:
    ///   0 &lt;= Received + Lost &lt;= Loaded
    ///   Lost &lt;= Requested
    ///   only an explicit, open contract may contain a record
    /// If the bound smelter has another in-flight load, the record is held rather than
    /// accepting a second one.
    /// </summary>
    public sealed class SmeltRecord
    {
        // Identity.
        public long World;
        public long Author;
        public long Command;
        public SmeltPhase Phase;
        public SmeltReason Reason;
        public long SmelterUser;
        public uint SmelterId;
        public string Npc = "";
        public string Id = "";
        public float X;
        public float Y;
        public float Z;
        private string note = "";
        public string SmelterPrefab = "";
        public string Ore = "";
        public string Output = "";
        public string Fuel = "";

        // Material totals.
        public int Requested;
        public int Loaded;
        public int FuelLoaded;
        public int Received;
        public int Lost;
        public int Trips;
        public int Pickups;
        public int Attempts;
        /// <summary>
        /// Zero or below means nothing has been loaded yet; loaders store at least 0.001.
        /// </summary>
        public double FirstLoadSeconds;
        public double LastLoadSeconds;
        /// <summary>
        /// This is non-null while a load is in flight, and Load refuses another until Recover
        /// clears it.
        /// </summary>
        public SmeltPending? Pending;

        public string Note
        {
            get => note;
            // The note is clipped to 200 characters, with control characters turned into spaces.
            set => note = SmeltRules.Clip(value, 200);
        }

        public string SmelterKey => $"{SmelterUser}:{SmelterId}";

        /// <summary>
        /// The value is clamped at zero. Example: 10 loaded, 6 received and 1 lost leaves 3
        /// expected.
        /// </summary>
        public int Expected => Math.Max(0, Loaded - Received - Lost);

        public bool Terminal => Phase is SmeltPhase.Done or SmeltPhase.Failed or SmeltPhase.Cancelled;
        public bool Running => Phase is SmeltPhase.Going or SmeltPhase.Waiting or SmeltPhase.Collecting;
        /// <summary>
        /// Suspended counts as open even though it is not running.
        /// </summary>
        public bool Open => Running || Phase == SmeltPhase.Suspended;

        public SmeltRecord Copy()
        {
            // MemberwiseClone shares references, so the journal and its images are copied to keep
            // a restore from aliasing the live operation.
            SmeltRecord copy = (SmeltRecord)MemberwiseClone();
            if (Pending != null)
                copy.Pending = new SmeltPending
                {
                    Operation = Pending.Operation, Phase = Pending.Phase,
                    PlannedOre = Pending.PlannedOre, PlannedFuel = Pending.PlannedFuel,
                    QueuedBefore = Pending.QueuedBefore, RefundOre = Pending.RefundOre,
                    RefundFuel = Pending.RefundFuel, FuelBefore = Pending.FuelBefore,
                    NowSeconds = Pending.NowSeconds,
                    ActorBefore = (byte[])Pending.ActorBefore.Clone(),
                    ActorAfter = (byte[])Pending.ActorAfter.Clone(),
                };
            return copy;
        }
    }

    /// <summary>
    /// The durable journal of one in-flight load: the planned amounts, the smelter state
    /// before it, and the actor images before and after the debit.
    /// </summary>
    public sealed class SmeltPending
    {
        public SmeltPendingPhase Phase;
        public int PlannedOre;
        public int PlannedFuel;
        public int QueuedBefore;
        public int RefundOre;
        public int RefundFuel;
        public float FuelBefore;
        /// <summary>
        /// The port clock when the journal was prepared; Recover measures elapsed work from it.
        /// </summary>
        public double NowSeconds;
        public string Operation = "";
        public byte[] ActorBefore = Array.Empty<byte>();
        public byte[] ActorAfter = Array.Empty<byte>();
    }
}
