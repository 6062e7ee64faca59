/*
 * Drives one finite order to cook or brew a quota of an output, one step per call through a port.
 * The constructor validates and copies the order, and computes the quota still missing. In
 * Planning, a step checks the inventory and starts a single producer job through TryBegin. In
 * Waiting, each step reads that job's durable record and moves the confirmed progress forward. A
 * failed check ends in Blocked with a Refusal text, and a lost order scope ends in Cancelled. Once
 * the loop is no longer Open, Step returns the stored state without calling the port.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The constructor requires Target in 1..64, InitiallyHeld in 0..1000000, a non-zero World and
    /// Author, and a non-negative Command.
    /// </summary>
    public sealed class BaseKeepingProductionOrder
    {
        public long World;
        public string Npc = "";
        public long Author;
        public long Command;
        public CookingHomesteadKind Kind;
        public string Output = "";
        public int Target;
        public int InitiallyHeld;
    }

    /// <summary>
    /// Each observation must echo the order's World, Npc, Author and Command and have Current set;
    /// otherwise Step cancels the loop.
    /// </summary>
    public sealed class BaseKeepingProductionObservation
    {
        public long World;
        public string Npc = "";
        public long Author;
        public long Command;
        public bool Current;
        public bool Enabled;
        public bool Right;
        public bool Safe;
        public bool InventoryReady;
        public bool ForeignExecutor;
        public string Input = "";
        public int HeldInput;
        public int ReservedInput;
        public int NativeYield;
    }

    /// <summary>
    /// For a cook order only Cooking may be set, and for a brew order only Brewing.
    /// </summary>
    public sealed class BaseKeepingProductionResult
    {
        public CookingRecord Cooking;
        public BrewingJob Brewing;
        public string Job = "";
        public bool Durable;
    }

    public sealed class BaseKeepingProductionLoop
    {
        private readonly BaseKeepingProductionOrder order;
        /// <summary>
        /// The highest progress confirmed so far. Step rejects any record that reports less.
        /// </summary>
        private int received;
        /// <summary>
        /// Holds the id returned by TryBegin; the later result reads and checks use it.
        /// </summary>
        private string job = "";
        public BaseKeepingProductionState State { get; private set; }
        public int OriginalQuota { get; }
        public int Confirmed { get { return received; } }
        /// <summary>
        /// Counts TryBegin attempts. The Waiting checks accept results only when exactly one call
        /// was made.
        /// </summary>
        public int ModuleCalls { get; private set; }
        public bool Open { get { return State == BaseKeepingProductionState.Planning || State == BaseKeepingProductionState.Waiting; } }
        public BaseKeepingProductionOrder Order
        {
            // A fresh copy is returned on each read, so a port that changes the object cannot
            // alter the loop's own order.
            get { return new BaseKeepingProductionOrder { World = order.World, Npc = order.Npc, Author = order.Author, Command = order.Command, Kind = order.Kind, Output = order.Output, Target = order.Target, InitiallyHeld = order.InitiallyHeld }; }
        }
        public string Refusal { get; private set; } = "";
        public BaseKeepingProductionLoop(BaseKeepingProductionOrder value)
        {
            if (value == null || value.World == 0 || value.Author == 0 || value.Command < 0
                || !CookingRules.Id(value.Npc) || !CookingRules.Id(value.Output)
                || (value.Kind != CookingHomesteadKind.Cook && value.Kind != CookingHomesteadKind.Brew)
                || value.Target < 1 || value.Target > 64
                || value.InitiallyHeld < 0 || value.InitiallyHeld > 1000000)
            {
                throw new ArgumentException("Invalid finite homestead order", "value");
            }
            order = new BaseKeepingProductionOrder { World = value.World, Npc = value.Npc, Author = value.Author, Command = value.Command, Kind = value.Kind, Output = value.Output, Target = value.Target, InitiallyHeld = value.InitiallyHeld };
            // Example: Target 10 with 4 already held gives a quota of 6. With 12 held the quota is
            // 0, the state becomes AlreadySatisfied, and Step never touches the port.
            OriginalQuota = Math.Max(0, order.Target - order.InitiallyHeld);
            if (OriginalQuota == 0)
            {
                State = BaseKeepingProductionState.AlreadySatisfied;
            }
        }
        public BaseKeepingProductionState Step(IBaseKeepingProductionPort port)
        {
            if (port == null)
            {
                throw new ArgumentNullException("port");
            }
            if (!Open)
            {
                return State;
            }
            BaseKeepingProductionObservation value = port.Observe(Order);
            // An order scope that is gone or changed cancels rather than blocks; Cancel records
            // why.
            if (value == null || !value.Current || value.World != order.World || value.Npc != order.Npc || value.Author != order.Author || value.Command != order.Command)
            {
                Cancel();
                return State;
            }
            // Blocked is final, because Open becomes false and later steps return without
            // observing.
            if (!value.Enabled || !value.Right || !value.Safe)
            {
                Refusal = "module, right or safety withdrawn; existing native custody remains with its producer";
                State = BaseKeepingProductionState.Blocked;
                return State;
            }
            if (State == BaseKeepingProductionState.Planning)
            {
                if (!value.InventoryReady || value.ForeignExecutor || !CookingRules.Id(value.Input) || value.HeldInput < 0 || value.ReservedInput < 0
                    || value.NativeYield < 1 || value.NativeYield > 64)
                {
                    Refusal = "unverified/reserved inventory or existing executor custody";
                    State = BaseKeepingProductionState.Blocked;
                    return State;
                }
                // Cook orders need one input per output. Brew orders need the batch count that
                // BrewingRules.Batches gives for the quota and the per-batch yield.
                int required = order.Kind == CookingHomesteadKind.Cook ? OriginalQuota : BrewingRules.Batches(OriginalQuota, value.NativeYield);
                // The subtraction is done in long so large counts cannot overflow. Example: 10
                // held with 4 reserved allows up to 6 required, and 7 blocks.
                if (required < 1 || (long)value.HeldInput - value.ReservedInput < required)
                {
                    Refusal = "missing native input above its protected reserve";
                    State = BaseKeepingProductionState.Blocked;
                    return State;
                }
                // The count rises before the call, so a failed TryBegin still counts, though that
                // path ends in Blocked.
                ModuleCalls++;
                string raw;
                if (!port.TryBegin(order.Kind, order.Output, OriginalQuota, out job, out raw) || !CookingRules.Id(job))
                {
                    Refusal = raw;
                    State = BaseKeepingProductionState.Blocked;
                    return State;
                }
                State = BaseKeepingProductionState.Waiting;
                return State;
            }
            BaseKeepingProductionResult result = port.ReadOwnResult(job);
            // Any result not tied to the single started job, or not durable, blocks the loop.
            if (ModuleCalls != 1 || result == null || result.Job != job || !result.Durable)
            {
                Refusal = "no durable result from the exact invoked module job";
                State = BaseKeepingProductionState.Blocked;
                return State;
            }
            int progress;
            bool terminal;
            if (order.Kind == CookingHomesteadKind.Cook)
            {
                CookingRecord record = result.Cooking;
                if (record == null || !record.Valid || record.World != order.World || record.Npc != order.Npc || record.Commander != order.Author || record.Job != job || record.Output != order.Output || record.Requested != OriginalQuota || result.Brewing != null)
                {
                    Refusal = "foreign or invalid cooking ledger";
                    State = BaseKeepingProductionState.Blocked;
                    return State;
                }
                progress = record.Received;
                // The cooking job is finished only when the record is Done, marked safe to
                // replace, and has received exactly the quota.
                terminal = record.State == CookingState.Done && record.SafeToReplace && progress == OriginalQuota;
                if (record.State == CookingState.Failed || record.State == CookingState.Interrupted)
                {
                    State = BaseKeepingProductionState.Blocked;
                    Refusal = record.Reason.ToString();
                    return State;
                }
            }
            else
            {
                BrewingJob brew = result.Brewing;
                // These checks reject a brewing job for another output or quota, one that received
                // more than its loaded batches can yield, or one that completed more batches than
                // it loaded.
                if (brew == null || !brew.Spec.Valid || brew.Spec.Output != order.Output || brew.Requested != OriginalQuota || result.Cooking != null
                    || brew.Received > brew.Loaded * brew.Spec.Yield || brew.CompletedBatches > brew.Loaded)
                {
                    Refusal = "foreign or inconsistent brewing job";
                    State = BaseKeepingProductionState.Blocked;
                    return State;
                }
                progress = brew.Received;
                // The brewing job is finished only when every batch is loaded and completed,
                // nothing is pending, and the received count equals batches times yield.
                terminal = brew.Phase == BrewingPhase.Done && !brew.Pending && brew.Loaded == brew.Batches && brew.CompletedBatches == brew.Batches && progress == brew.Batches * brew.Spec.Yield;
                if (brew.Phase == BrewingPhase.Blocked)
                {
                    State = BaseKeepingProductionState.Blocked;
                    Refusal = brew.Reason.ToString();
                    return State;
                }
            }
            // The upper bound lets whole-batch yield round past the quota by at most 63. With a
            // quota of 10, progress up to 73 is accepted.
            if (progress < received || progress > OriginalQuota + 64 - 1)
            {
                Refusal = "producer progress regressed or exceeded the original whole native yield";
                State = BaseKeepingProductionState.Blocked;
                return State;
            }
            received = progress;
            // Without a terminal record the state stays Waiting, and the caller must step again.
            if (terminal && received > 0) State = BaseKeepingProductionState.Completed;
            return State;
        }

        /// <summary>
        /// Sets Cancelled from any state, even Completed or Blocked, and replaces the Refusal text.
        /// </summary>
        public void Cancel()
        {
            State = BaseKeepingProductionState.Cancelled;
            Refusal = "order scope ended; no new quota or native replay";
        }
    }

    public static class BaseKeepingHeatCoverage
    {
        public const int MaximumPoints = 8;
        /// <summary>
        /// True only if every point lies within the sphere around center, boundary included. The
        /// list must hold 1 to MaximumPoints (8) points. The radius must be
        /// finite and in (0, 32].
        /// </summary>
        public static bool Covers(IReadOnlyList<CampaignPoint> points, CampaignPoint center, float radius)
        {
            // Bad input gives false instead of an exception, including an unknown center or a
            // non-finite radius.
            if (points == null || points.Count < 1 || points.Count > MaximumPoints || !center.Known || !EconomyRules.Finite(radius) || radius <= 0 || radius > 32)
            {
                return false;
            }
            foreach (CampaignPoint point in points)
            {
                if (!point.Known)
                {
                    return false;
                }
                // The distance is computed in double, and squared lengths are compared, which
                // avoids a square root.
                double dx = point.X - center.X, dy = point.Y - center.Y, dz = point.Z - center.Z;
                if (dx * dx + dy * dy + dz * dz > (double)radius * radius)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
