using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One run of a staged build: the pieces it places, what they cost, and what must be fetched for them.
    /// </summary>
    public sealed class ArchTrip
    {
        public int Number;
        public int Built;              // pieces placed before this trip
        public int First;              // the trip's first piece
        public int Count;              // pieces the trip places
        public readonly Dictionary<string, int> Cost = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, int> Fetch = new Dictionary<string, int>(StringComparer.Ordinal);
        public float FetchKg;          // weight of what is fetched
        public float PackBeforeKg;
        public float PackAfterKg;

        /// <summary>The cost of each material this run still has to fetch.</summary>
        public Dictionary<string, int> Bill()
        {
            var bill = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> c in Fetch)
            {
                int cost;
                // The bill holds the full cost of each material with a positive fetch. With cost
                // wood 10 and fetch wood 4, the bill has wood 10; a fetch of 0 leaves the item
                // out.
                if (c.Value > 0 && Cost.TryGetValue(c.Key, out cost)) bill[c.Key] = cost;
            }
            return bill;
        }
    }

    /// <summary>The whole departure: the next run to fetch (if any) and every run after it.</summary>
    public sealed class ArchStagePlan
    {
        public bool Known;       // enough pieces were priced to batch
        public bool Staged;      // more than one run is needed
        public bool Complete;    // nothing left to build
        public bool PackFull;
        public bool Unobtainable; // the next run names an item no station can make
        public int LeadingPaid;
        public float LimitKg;
        public float CapKg;
        public float PackKg;
        public float DesignKg;
        public float FetchKg;    // the next trip's weight
        public int Pieces;       // pieces left to place
        /// <summary>
        /// Trips counts every stage, including the next one.
        /// </summary>
        public int Trips { get { return Stages.Count; } }
        public ArchTrip Next { get { return Stages.Count > 0 ? Stages[0] : null; } }
        /// <summary>
        /// A run is paid for only once the batch is known, and either leading pieces are paid or
        /// nothing is left to place.
        /// </summary>
        public bool PaysNext { get { return Known && (LeadingPaid > 0 || Pieces == 0); } }
        public string Why = "";
        public readonly List<ArchTrip> Stages = new List<ArchTrip>();
    }
}
