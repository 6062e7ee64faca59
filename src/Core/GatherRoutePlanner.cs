using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One store of material, reduced to what the routing planner needs: where it is,
    /// how much of it is good, and how long the work at it costs.</summary>
    public readonly struct GatherPoint
    {
        /// <summary>The caller's handle, echoed back in the plan order. Any int.</summary>
        public readonly int Id;
        public readonly double X;
        public readonly double Z;
        /// <summary>Good units here.</summary>
        public readonly double Units;
        /// <summary>What working the point costs in seconds.</summary>
        public readonly double WorkSeconds;

        public GatherPoint(int id, double x, double z, double units, double workSeconds)
        {
            Id = id;
            X = x;
            Z = z;
            Units = units;
            WorkSeconds = workSeconds;
        }

        /// <summary>
        /// Id is not checked. Units must be positive; WorkSeconds rejects only NaN and negatives,
        /// so an infinite work time still counts as valid.
        /// </summary>
        public bool Valid => !double.IsNaN(X) && !double.IsInfinity(X)
            && !double.IsNaN(Z) && !double.IsInfinity(Z)
            && Units > 0 && WorkSeconds >= 0 && !double.IsNaN(WorkSeconds);
    }

    /// <summary>A planned gathering route: point ids in visiting order and what it costs now.</summary>
    public sealed class GatherRoutePlan
    {
        public IReadOnlyList<int> Order { get; }
        /// <summary>Walking metres along the route.</summary>
        public double Metres { get; }
        /// <summary>Estimated seconds: walking plus the working time.</summary>
        public double Seconds { get; }
        /// <summary>Units the route delivers.</summary>
        public double Units { get; }
        /// <summary>Positions merged into clusters.</summary>
        public int Clusters { get; }
        /// <summary>The route's walk divided by that of the nearest-first walk; 1.0 for an empty plan.</summary>
        public double VersusNearestFirst { get; }
        /// <summary>Segments the companion must retrace.</summary>
        public int Backtracks { get; }

        internal GatherRoutePlan(IReadOnlyList<int> order, double metres, double seconds,
            double units, int clusters, double versus, int backtracks)
        {
            Order = order;
            Metres = metres;
            Seconds = seconds;
            Units = units;
            Clusters = clusters;
            VersusNearestFirst = versus;
            Backtracks = backtracks;
        }

        /// <summary>
        /// Each access builds a new instance. The ratio of 1.0 reads as neither better nor worse
        /// than nearest-first.
        /// </summary>
        public static GatherRoutePlan Empty => new GatherRoutePlan(Array.Empty<int>(), 0, 0, 0, 0, 1, 0);
    }
}
