using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // A floor cell the structure was laid on, in world coordinates.
    public readonly struct StructureTile
    {
        public readonly float X;
        public readonly float Z;
        public readonly float YawDegrees;
        public StructureTile(float x, float z, float yawDegrees)
        {
            X = x; Z = z; YawDegrees = yawDegrees;
        }
    }
    public static class StructureFootprint
    {
        // A cell is a square two metres to a side, so a point within one metre of
        // its centre along both of its axes is on it.
        public const float HalfMetres = 1f;
        public const float MarginMetres = 0.35f;
        // Where the structure stands, taken from its pieces.
        public static List<StructureTile> TilesOf(BuildSession session)
        {
            var o = new List<StructureTile>();
            if (session == null || session.Pieces.Count == 0) return o;
            // Without a ground-stage pole, beam or base pillar there is no footprint.
            bool raised = false;
            foreach (var p in session.Pieces)
                if (p.Stage == ArchStage.Foundation && (p.Role == ArchRole.Pole || p.Role == ArchRole.Beam || p.Role == ArchRole.BasePillar)) { raised = true; break; }
            if (!raised) return o;
            // Every floor piece marks the square it was laid on.
            for (int i = 0; i < session.Pieces.Count; i++)
            {
                BuildSessionPiece p = session.Pieces[i];
                if (p.Role != ArchRole.Floor || p.Stage != ArchStage.Floors) continue;
                ArchWorldPiece w = BuildSessionRules.World(session, i);
                // Pieces whose world position comes back NaN are skipped rather than added as
                // tiles.
                if (float.IsNaN(w.X) || float.IsNaN(w.Z) || float.IsNaN(w.Yaw)) continue;
                o.Add(new StructureTile(w.X, w.Z, w.Yaw));
            }
            return o;
        }
        public static bool Contains(IReadOnlyList<StructureTile> tiles, float x, float z)
        {
            return Contains(tiles, x, z, MarginMetres);
        }
        public static bool Contains(IReadOnlyList<StructureTile> tiles, float x, float z, float margin)
        {
            if (tiles == null || float.IsNaN(x) || float.IsNaN(z)) return false;
            // A NaN or negative margin counts as zero. With the default 0.35 m, a point up to 1.35
            // m from a tile centre on both axes is inside.
            double h = HalfMetres + Math.Max(0f, float.IsNaN(margin) ? 0f : margin);
            for (int i = 0; i < tiles.Count; i++)
            {
                StructureTile t = tiles[i];
                double rad = t.YawDegrees * Math.PI / 180.0;
                double c = Math.Cos(rad);
                double s = Math.Sin(rad);
                double dx = x - t.X;
                double dz = z - t.Z;
                // Into the square's own axes, where it is two metres a side.
                double a = dx * c - dz * s;
                double b = dx * s + dz * c;
                // The edge counts as inside.
                if (Math.Abs(a) <= h && Math.Abs(b) <= h) return true;
            }
            return false;
        }
    }
    // One part of a batch: the station it needs, the station it provides, and
    // whether it is standing work that is skipped when cutting.
    public readonly struct StationBatchPart
    {
        public readonly string Needs;
        public readonly string Provides;
        public readonly bool Standing;
        public StationBatchPart(string needs, string provides, bool standing)
        {
            Needs = needs ?? ""; Provides = provides ?? ""; Standing = standing;
        }
    }
    // Where the batch has to be cut. Keep is how many parts stay, and Missing names
    // the station the next part needs.
    public readonly struct StationCut
    {
        public readonly StationCutKind Kind;
        public readonly int Keep;
        public readonly string Missing;
        public StationCut(StationCutKind kind, int keep, string missing)
        {
            Kind = kind; Keep = keep; Missing = missing ?? "";
        }
        /// <summary>
        /// True only when the very first kept position already needs a station nothing in the batch
        /// provides.
        /// </summary>
        public bool NeedsOtherSource { get { return Kind == StationCutKind.CutNoProvider && Keep == 0; } }
    }
    public readonly struct StationSpot
    {
        public readonly float X;
        public readonly float Z;
        public readonly float YawDegrees;
        public readonly float RingMeters;
        public StationSpot(float x, float z, float yawDegrees, float ringMeters)
        {
            X = x; Z = z; YawDegrees = yawDegrees; RingMeters = ringMeters;
        }
    }
    public readonly struct StationPoint
    {
        public readonly float X;
        public readonly float Z;
        public StationPoint(float x, float z)
        {
            X = x; Z = z;
        }
    }
    public static class StructureStationRules
    {
        public const float SpotClearanceMeters = 3f;
        // Rings of spots start at, step by and end at these distances.
        public const float SpotFirstRingMeters = 3f;
        public const float SpotRingStepMeters = 2f;
        public const float SpotLastRingMeters = 13f;
        public const int SpotAngles = 16;
        public const int MaximumOwnStations = 2;
        /// <summary>
        /// Walks parts in order, skipping standing ones. The first part needing a station cuts the
        /// batch there: CutAtProvider if an earlier non-standing part provides that station, else
        /// CutNoProvider. Keep is that part's index.
        /// </summary>
        public static StationCut Cut(IReadOnlyList<StationBatchPart> parts)
        {
            // A null batch is Clear with nothing kept.
            if (parts == null) return new StationCut(StationCutKind.Clear, 0, "");
            HashSet<string> made = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < parts.Count; i++)
            {
                StationBatchPart e = parts[i];
                if (e.Standing) continue;
                if (e.Needs.Length > 0)
                    return new StationCut(made.Contains(e.Needs) ? StationCutKind.CutAtProvider : StationCutKind.CutNoProvider, i, e.Needs);
                if (e.Provides.Length > 0) made.Add(e.Provides);
            }
            return new StationCut(StationCutKind.Clear, parts.Count, "");
        }
        // Spots on rings around the near point, innermost ring first, that keep clear
        // of every design point. Within a ring the spots nearest the body come first,
        // then by yaw, so the walk is deterministic.
        public static List<StationSpot> Spots(float nearX, float nearZ, IReadOnlyList<StationPoint> design, float bodyX, float bodyZ)
        {
            var spots = new List<StationSpot>();
            // Non-finite coordinates or a null design give no spots. An empty design leaves every
            // spot free.
            if (!Finite(nearX) || !Finite(nearZ) || !Finite(bodyX) || !Finite(bodyZ) || design == null) return spots;
            float clear2 = SpotClearanceMeters * SpotClearanceMeters;
            // Rings at 3, 5, 7, 9, 11 and 13 m, with 16 angles each, give at most 96 spots. The
            // 0.001 tolerance keeps the last ring despite float accumulation.
            for (float ring = SpotFirstRingMeters; ring <= SpotLastRingMeters + 0.001f; ring += SpotRingStepMeters)
            {
                var inRing = new List<StationSpot>();
                for (int a = 0; a < SpotAngles; a++)
                {
                    // Angle 0 points along +Z, with steps of 22.5°.
                    double angle = a * (Math.PI * 2.0 / SpotAngles);
                    float x = nearX + (float)(Math.Sin(angle) * ring);
                    float z = nearZ + (float)(Math.Cos(angle) * ring);
                    bool free = true;
                    for (int i = 0; i < design.Count && free; i++)
                    {
                        float dx = design[i].X - x;
                        float dz = design[i].Z - z;
                        // Only points strictly closer than 3 m block a spot. Exactly 3 m is free.
                        if (dx * dx + dz * dz < clear2) free = false;
                    }
                    if (!free) continue;
                    // The spot faces the near point.
                    float yaw = (float)(Math.Atan2(nearX - x, nearZ - z) * 180.0 / Math.PI);
                    inRing.Add(new StationSpot(x, z, (yaw % 360f + 360f) % 360f, ring));
                }
                // Sorting happens within a ring only, so an outer spot never comes before an inner
                // one, even if it is nearer the body.
                inRing.Sort((a, b) => {
                    float da = Dist2(a.X, a.Z, bodyX, bodyZ);
                    float db = Dist2(b.X, b.Z, bodyX, bodyZ);
                    int c2 = da.CompareTo(db);
                    return c2 != 0 ? c2 : a.YawDegrees.CompareTo(b.YawDegrees);
                });
                spots.AddRange(inRing);
            }
            return spots;
        }
        static float Dist2(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx; float dz = az - bz; return dx * dx + dz * dz;
        }
        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
    // What the scan found, taken once and judged without touching the world.
    public readonly struct StructureRecheckFacts
    {
        public readonly string SessionId;
        public readonly StructureBlockCause Cause;
        public readonly bool Blocked;
        public readonly bool Staged;
        public readonly bool CauseGone;
        public readonly bool CanAct;
        public readonly int Done;
        public StructureRecheckFacts(string sessionId, StructureBlockCause cause, bool blocked, bool staged, bool causeGone, bool canAct, int done)
        {
            SessionId = sessionId ?? ""; Cause = cause; Blocked = blocked; Staged = staged; CauseGone = causeGone; CanAct = canAct; Done = done;
        }
    }
}
