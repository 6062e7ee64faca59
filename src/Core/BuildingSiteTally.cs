using System;
using System.Linq;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Counts, per rejection cause, the candidates one ground search
    /// examined, and keeps the first cause as "nearest problem".
    /// </summary>
    public sealed class BuildingSiteTally
    {
        /// <summary>
        /// One slot per enum value, indexed by (int)kind, so the cause values must run from 0
        /// without gaps.
        /// </summary>
        private readonly int[] counts = new int[Enum.GetValues(typeof(BuildingSiteRejection)).Length];

        public int Inspected { get; private set; }
        public bool TimeStopped { get; set; }

        /// <summary>The cause of the first inspected candidate; None until one is recorded.</summary>
        public BuildingSiteRejection First { get; private set; }
        public string FirstReason { get; private set; } = "";

        public void Add(string reason)
        {
            BuildingSiteRejection kind = BuildingSiteReasons.Classify(reason);
            // An unrecognised reason counts as Other, so the None slot always stays at zero and
            // every inspection lands in a bucket Breakdown shows.
            if (kind == BuildingSiteRejection.None) kind = BuildingSiteRejection.Other;
            // Only the first call sets First and FirstReason; a null reason is kept as empty text.
            if (Inspected == 0)
            {
                First = kind;
                FirstReason = reason ?? "";
            }
            Inspected++;
            counts[(int)kind]++;
        }

        public int Count(BuildingSiteRejection kind) => counts[(int)kind];

        /// <summary>Each cause with its count, in cause order.</summary>
        public string Breakdown()
        {
            StringBuilder sb = new StringBuilder();
            foreach (BuildingSiteRejection kind in Enum.GetValues(typeof(BuildingSiteRejection)))
            {
                if (kind == BuildingSiteRejection.None || counts[(int)kind] == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(BuildingSiteReasons.Label(kind)).Append(' ')
                    .Append(counts[(int)kind].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }
}
