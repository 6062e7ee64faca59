using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Result of looking for loose wood sources around a point.
    /// Distance is the nearest source found, or NaN when none was found.
    /// </summary>
    public readonly struct LooseSourceResult
    {
        public LooseSourceResult(
            LooseSourceVerdict verdict,
            float distance,
            int queries,
            int saturatedReads,
            int unresolvedCells,
            int unloadedReads,
            bool budgetExhausted)
        {
            Verdict = verdict;
            Distance = distance;
            Queries = queries;
            SaturatedReads = saturatedReads;
            UnresolvedCells = unresolvedCells;
            UnloadedReads = unloadedReads;
            BudgetExhausted = budgetExhausted;
        }

        public LooseSourceVerdict Verdict { get; }
        public float Distance { get; }
        public int Queries { get; }
        public int SaturatedReads { get; }
        /// <summary>
        /// Counted per quarter that stayed saturated, so one root cell can add up to four.
        /// </summary>
        public int UnresolvedCells { get; }
        /// <summary>
        /// Reads of an unloaded area; these are also counted in Queries.
        /// </summary>
        public int UnloadedReads { get; }
        public bool BudgetExhausted { get; }

        /// <summary>
        /// Distance holds a number only when this is true; otherwise it is NaN.
        /// </summary>
        public bool Found => Verdict == LooseSourceVerdict.Found;

        /// <summary>An empty result made without any read.</summary>
        public static LooseSourceResult Nothing
        {
            get
            {
                return new LooseSourceResult(
                    LooseSourceVerdict.None, float.NaN, 0, 0, 0, 0, false);
            }
        }

        /// <summary>
        /// Invariant culture keeps the text the same in every locale, e.g. "Found 12.3 m q=5
        /// saturated=1 unresolved=0 unloaded=0". The distance appears only when Found.
        /// </summary>
        public string Describe()
        {
            return Verdict.ToString()
                + (Found ? " " + Distance.ToString("0.0", CultureInfo.InvariantCulture) + " m" : "")
                + " q=" + Queries.ToString(CultureInfo.InvariantCulture)
                + " saturated=" + SaturatedReads.ToString(CultureInfo.InvariantCulture)
                + " unresolved=" + UnresolvedCells.ToString(CultureInfo.InvariantCulture)
                + " unloaded=" + UnloadedReads.ToString(CultureInfo.InvariantCulture)
                + (BudgetExhausted ? " budget" : "");
        }
    }

    /// <summary>
    /// Finds the nearest loose wood source with small reads.
    ///
    /// Instead of one large read, the ring is covered by a grid of equal cells,
    /// read nearest first. A saturated cell is split once into four smaller
    /// reads; if those are still saturated, the cell is counted as unresolved.
    /// The number of reads per sweep is capped.
    ///
    /// Cells are sampled at their centre, so a source at a seam between cells
    /// can be missed; the grid overlap makes that unlikely, not impossible.
    /// </summary>
    public static class LooseSourceSweep
    {
        public const float CellRadius = 10f;

        /// <summary>
        /// Half the diagonal of a 14 m square is just under 10 m, so cells of
        /// CellRadius at this spacing cover the grid without gaps.
        /// </summary>
        public const float CellSpacing = 14f;

        /// <summary>One level of subdivision only, no matter how hard a cell saturates.</summary>
        public const float SplitRadius = 7.5f;

        /// <summary>
        /// Quarter centres sit at (±5, ±5) from the cell centre. The worst-covered edge point of
        /// the parent, such as (10, 0), is √50 ≈ 7.07 m from the nearest quarter centre, which is
        /// inside SplitRadius, so the quarters cover the whole parent circle.
        /// </summary>
        public const float SplitOffset = 5f;

        /// <summary>Total reads per sweep, root plus one subdivision level.</summary>
        public const int MaximumQueries = 96;

        /// <summary>
        /// Reads at most MaximumQueries times. A null world throws. Non-finite input, an end at or
        /// below zero, or an end not beyond the start returns Nothing without any read.
        /// </summary>
        public static LooseSourceResult Run(ILooseSourceWorld world, float originX, float originZ,
                                            float fromMeters, float toMeters)
        {
            if (world == null) throw new ArgumentNullException("world");
            if (!Finite(originX) || !Finite(originZ) || !Finite(fromMeters)
                || !Finite(toMeters) || toMeters <= 0f || toMeters <= fromMeters)
            {
                return LooseSourceResult.Nothing;
            }
            // A negative start counts as starting at the origin, so it also gets the direct-read
            // shortcut.
            fromMeters = Math.Max(0f, fromMeters);

            Pass pass = new Pass { World = world, OriginX = originX, OriginZ = originZ,
                                   To = toMeters, Best = float.NaN };

            // A range starting at the origin is settled by one direct read when
            // that read finds a source or is not saturated.
            if (fromMeters <= 0f)
            {
                // This read spends one query of the budget, leaving 95 for the grid when the read
                // is saturated or unloaded and the sweep falls through.
                LooseSourceReading near = pass.Read(originX, originZ, toMeters);
                if (near.Found || (near.Measured && !near.Saturated))
                {
                    return pass.Result();
                }
            }

            pass.Cells(fromMeters);
            return pass.Result();
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private sealed class Pass
        {
            public ILooseSourceWorld World;
            public float OriginX, OriginZ, To, Best;
            public int Queries, Saturated, Unresolved, Unloaded;
            public bool Budget;

            public LooseSourceReading Read(float x, float z, float radius)
            {
                // Counted before the call, so unloaded reads spend budget too.
                Queries++;
                LooseSourceReading reading = World.Read(x, z, radius, OriginX, OriginZ);
                if (!reading.Measured)
                {
                    Unloaded++;
                    return reading;
                }
                if (reading.Saturated) Saturated++;
                // Sources beyond To are ignored, but the start of the range is not checked. A cell
                // overlapping the inner part can therefore report a source nearer than fromMeters.
                if (reading.Found && reading.Nearest <= To
                    && (float.IsNaN(Best) || reading.Nearest < Best))
                {
                    Best = reading.Nearest;
                }
                return reading;
            }

            public void Cells(float from)
            {
                // The outermost ring of cells that can still touch the requested range.
                int ring = (int)Math.Ceiling((To + CellRadius) / CellSpacing);
                // With To = 32 the ring is ceil(42 / 14) = 3, a 7×7 grid of 49 positions before
                // filtering. With To = 58 it is 5, giving 121.
                List<Cell> candidates = new List<Cell>();
                for (int i = -ring; i <= ring; i++)
                {
                    for (int j = -ring; j <= ring; j++)
                    {
                        float dx = i * CellSpacing;
                        float dz = j * CellSpacing;
                        float dist = (float)Math.Sqrt(dx * dx + dz * dz);
                        // The cell lies wholly outside the range. With To = 32, a cell centred 42
                        // m away (near edge at 32 m) is dropped.
                        if (dist - CellRadius >= To) continue;
                        // Entirely inside the part of the range that is not asked about.
                        if (dist + CellRadius <= from) continue;
                        // With from = 32, a cell 14 m out (far edge 24 m) was skipped, while one
                        // 28 m out (far edge 38 m) is kept.
                        candidates.Add(new Cell
                        {
                            X = OriginX + dx,
                            Z = OriginZ + dz,
                            Distance = dist
                        });
                    }
                }

                // Nearest first gives the running best the strongest opportunity to prune.
                candidates.Sort(delegate(Cell a, Cell b)
                {
                    if (a.Distance != b.Distance) return a.Distance.CompareTo(b.Distance);
                    // A total order keeps the result independent of sort stability.
                    if (a.X != b.X) return a.X.CompareTo(b.X);
                    return a.Z.CompareTo(b.Z);
                });

                // Candidates are in ascending distance, so once a cell's near edge is no closer
                // than Best, every later cell is no closer either and the loop can stop.
                foreach (Cell candidate in candidates)
                {
                    // Provably no closer than the one already found.
                    if (!float.IsNaN(Best) && candidate.Distance - CellRadius >= Best) break;
                    // Checked again inside ReadCell, since one split cell can cost five reads.
                    if (Queries >= LooseSourceSweep.MaximumQueries)
                    {
                        Budget = true;
                        break;
                    }
                    ReadCell(candidate.X, candidate.Z, CellRadius, 0);
                    if (Budget) break;
                }
            }

            private void ReadCell(float x, float z, float radius, int depth)
            {
                if (Queries >= LooseSourceSweep.MaximumQueries)
                {
                    Budget = true;
                    return;
                }
                LooseSourceReading reading = Read(x, z, radius);
                // Only a measured, saturated reading that found nothing is split; a saturated read
                // that found a source has already set Best.
                if (!reading.Measured || !reading.Saturated || reading.Found) return;
                if (depth >= 1)
                {
                    // Quarters were still full. Say so rather than splitting forever
                    // or pretending the area was proven empty.
                    Unresolved++;
                    return;
                }
                float sub = LooseSourceSweep.SplitRadius;
                float off = LooseSourceSweep.SplitOffset;
                // Each quarter is one read at depth 1 and never splits further.
                ReadCell(x - off, z - off, sub, depth + 1);
                ReadCell(x + off, z - off, sub, depth + 1);
                ReadCell(x - off, z + off, sub, depth + 1);
                ReadCell(x + off, z + off, sub, depth + 1);
            }

            public LooseSourceResult Result()
            {
                // A found source wins even when the budget ran out or quarters stayed unresolved;
                // those counts are still reported.
                if (!float.IsNaN(Best))
                {
                    return new LooseSourceResult(LooseSourceVerdict.Found, Best,
                        Queries, Saturated, Unresolved, Unloaded, Budget);
                }
                // Unloaded reads alone do not make the answer inconclusive; only the budget or
                // unresolved quarters do.
                bool incomplete = Budget || Unresolved > 0;
                return new LooseSourceResult(
                    incomplete ? LooseSourceVerdict.Inconclusive : LooseSourceVerdict.None,
                    float.NaN, Queries, Saturated, Unresolved, Unloaded, Budget);
            }
        }

        private struct Cell
        {
            public float X, Z, Distance;
        }
    }
}
