using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The hunter's explored ground: virtual cells of configured meters, each
    /// classified the moment it is first probed, each remembering when it was
    /// last swept, how often prey appeared there, and how often the quarry
    /// died there.
    /// </summary>
    public sealed class HuntSearchMap
    {
        /// <summary>
        /// Keyed by HuntSearchRules.Key of the cell coordinates. It grows only through At, which
        /// stops creating cells at policy.MaxCells.
        /// </summary>
        private readonly Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
        /// <summary>
        /// Holds the newest sightings, at most eight. The oldest is dropped first when a ninth
        /// arrives.
        /// </summary>
        private readonly List<(CampaignPoint Where, double At)> spotted = new List<(CampaignPoint Where, double At)>(8);
        /// <summary>
        /// Reused by every plan and cleared at its start, so only the last plan's candidates are
        /// held.
        /// </summary>
        private readonly List<Cell> candidates = new List<Cell>(64);
        private readonly List<(Cell Cell, float Score)> scored = new List<(Cell Cell, float Score)>(64);
        private HashSet<string> habitatSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HuntSearchPolicy policy = new HuntSearchPolicy();
        /// <summary>
        /// Set by each TryPlan and read by InReach. It stays as the last plan left it.
        /// </summary>
        private bool leash;

        /// <summary>The subject pursued, and the configured habitat word.</summary>
        public string Subject { get; private set; } = "";

        public string Habitat { get; private set; } = "";

        /// <summary>The subject's habitat tier, or -1 for unknown.</summary>
        public int HabitatTier { get; private set; } = -1;

        public CampaignPoint Origin { get; private set; }

        public float Radius { get; private set; }

        public float RespawnSeconds { get; private set; }

        public bool Prepared { get; private set; }

        public int CellCount { get { return cells.Count; } }

        public int Checked { get; private set; }

        public int HabitatCells { get; private set; }

        public int Legs { get; private set; }

        public int SpottedCount { get; private set; }

        public int Kills { get; private set; }

        public int Revisits { get; private set; }

        public int Unreachables { get; private set; }

        public int Probes { get; private set; }

        /// <summary>
        /// The reason given by the last plan, whether a leg was found or not.
        /// </summary>
        public string LastWhy { get; private set; } = "";

        public void Clear()
        {
            cells.Clear();
            spotted.Clear();
            candidates.Clear();
            // Clear leaves the policy and habitat set in place. Prepare replaces both straight
            // after clearing.
            Subject = Habitat = LastWhy = "";
            HabitatTier = -1;
            Origin = new CampaignPoint();
            Radius = RespawnSeconds = 0f;
            Prepared = false;
            Checked = HabitatCells = Legs = SpottedCount = Kills = Revisits = Unreachables = Probes = 0;
        }

        /// <summary>
        /// Sets the search for a subject, keeping everything already learned
        /// when the ground remains the same: the same subject, habitat and
        /// policy near the same origin keeps the map and only updates the
        /// radius, respawn time and tier. Anything else is a new subject, and
        /// an old map must never answer for the new one.
        /// </summary>
        public bool Prepare(string subject, string habitat, CampaignPoint origin, float radius,
            float respawnSeconds, int habitatTier, HuntSearchPolicy searchPolicy)
        {
            if (searchPolicy == null) throw new ArgumentNullException("searchPolicy");
            // The policy must be the same instance, so a new policy object with equal settings
            // still starts a fresh map. An origin that moved no more than one cell width counts as
            // the same: with 32 m cells, a shift of 20 m keeps everything learned.
            bool same = Prepared
                && string.Equals(Subject, subject ?? "", StringComparison.Ordinal)
                && string.Equals(Habitat, habitat ?? "", StringComparison.OrdinalIgnoreCase)
                && Origin.Known && origin.Known
                && Origin.DistanceTo(origin) <= searchPolicy.CellMeters
                && object.ReferenceEquals(policy, searchPolicy);
            if (!same)
            {
                Clear();
                policy = searchPolicy;
                Subject = subject ?? "";
                Habitat = habitat ?? "";
                Origin = origin;
                habitatSet = HuntSearchRules.HabitatSet(Habitat);
            }
            // The radius is never below the policy's minimum, even for zero or negative input.
            Radius = Math.Max(policy.MinRadius, radius);
            RespawnSeconds = Math.Max(0f, respawnSeconds);
            HabitatTier = habitatTier;
            Prepared = true;
            return same;
        }

        private bool InReach(IHuntSearchWorld world, float x, float z)
        {
            // Without the leash every point counts as in reach. With it, a world that throws
            // counts as out of reach.
            if (!leash) return true;
            try { return world.Simulated(x, z); }
            catch (Exception) { return false; }
        }

        private Cell At(int cx, int cz, bool create)
        {
            long key = HuntSearchRules.Key(cx, cz);
            Cell found;
            if (cells.TryGetValue(key, out found)) return found;
            // Once MaxCells cells exist, an unseen cell gets null and every caller skips it.
            if (!create || cells.Count >= policy.MaxCells) return null;
            // Y stays NaN until a probe measures it. Center then falls back to the origin's
            // height.
            found = new Cell { X = cx, Z = cz, Ground = HuntGround.Unknown, Y = float.NaN };
            cells[key] = found;
            return found;
        }

        /// <summary>
        /// The cell index plus half a cell, times the cell size: cell 3 with 32 m cells centers at
        /// 112.
        /// </summary>
        private float CenterX(Cell c) { return (c.X + 0.5f) * policy.CellMeters; }

        private float CenterZ(Cell c) { return (c.Z + 0.5f) * policy.CellMeters; }

        private CampaignPoint Center(Cell c)
        {
            return new CampaignPoint(CenterX(c), float.IsNaN(c.Y) ? Origin.Y : c.Y, CenterZ(c));
        }

        /// <summary>
        /// The hunter stood at <paramref name="at"/> long enough to scan: marks
        /// the ground in sight as checked. Returns how many cells were seen for
        /// the first time.
        /// </summary>
        public int Cover(CampaignPoint at, float meters, double now)
        {
            // Cells are tested by their centers. A cell counts only when its center lies within
            // the scanned circle, even if its edge is in view.
            if (!Prepared || !at.Known || meters <= 0f) return 0;
            int fresh = 0;
            float size = policy.CellMeters;
            int minX = HuntSearchRules.CellOf(at.X - meters, size);
            int maxX = HuntSearchRules.CellOf(at.X + meters, size);
            int minZ = HuntSearchRules.CellOf(at.Z - meters, size);
            int maxZ = HuntSearchRules.CellOf(at.Z + meters, size);
            for (int cx = minX; cx <= maxX; cx++)
            {
                for (int cz = minZ; cz <= maxZ; cz++)
                {
                    float x = (cx + 0.5f) * size - at.X;
                    float z = (cz + 0.5f) * size - at.Z;
                    if (x * x + z * z > meters * meters) continue;
                    Cell c = At(cx, cz, true);
                    if (c == null) continue;
                    // Checked counts each cell once, at its first check.
                    if (c.Checks == 0) { fresh++; Checked++; }
                    if (c.Checks < int.MaxValue) c.Checks++;
                    // A first check never counts as a revisit, since CheckedAt starts at negative
                    // infinity. A later check counts once the respawn time has passed since the
                    // previous one.
                    if (!double.IsNegativeInfinity(c.CheckedAt) && now - c.CheckedAt >= RespawnSeconds)
                    {
                        Revisits++;
                    }
                    c.CheckedAt = now;
                }
            }
            return fresh;
        }

        /// <summary>The hunter saw the subject where they stand: counts it in that cell.</summary>
        public void NoteSeen(CampaignPoint at)
        {
            if (!Prepared || !at.Known) return;
            Cell c = At(HuntSearchRules.CellOf(at.X, policy.CellMeters), HuntSearchRules.CellOf(at.Z, policy.CellMeters), true);
            // Capped at 1000. The revisit score uses at most 5 of it.
            if (c != null && c.Seen < 1000) c.Seen++;
        }

        /// <summary>A kill: counted overall and in the cell it happened in.</summary>
        public void NoteKill(CampaignPoint at)
        {
            if (!Prepared || !at.Known) return;
            // The overall count rises even when the cell table is full and the kill gets no cell.
            Kills++;
            Cell c = At(HuntSearchRules.CellOf(at.X, policy.CellMeters), HuntSearchRules.CellOf(at.Z, policy.CellMeters), true);
            if (c != null && c.Kills < 1000) c.Kills++;
        }

        /// <summary>A spotting made from the road: a place worth walking to, for a while.</summary>
        public void NoteSpotted(CampaignPoint at, double now)
        {
            if (!Prepared || !at.Known) return;
            for (int i = 0; i < spotted.Count; i++)
            {
                // A sighting within 12 m of a remembered one replaces its point and time and does
                // not raise SpottedCount.
                if (spotted[i].Where.DistanceTo(at) < 12f)
                {
                    spotted[i] = (at, now);
                    return;
                }
            }
            if (spotted.Count >= 8) spotted.RemoveAt(0);
            spotted.Add((at, now));
            SpottedCount++;
        }

        /// <summary>The hunter walked there and found nothing: a sighting is not a rule.</summary>
        public void ForgetSpottedNear(CampaignPoint at, float meters)
        {
            // Walking backwards keeps the remaining indices valid while removing.
            for (int i = spotted.Count - 1; i >= 0; i--)
            {
                if (spotted[i].Where.DistanceTo(at) <= meters) spotted.RemoveAt(i);
            }
        }

        /// <summary>How many recent sightings are still fresh enough to walk to.</summary>
        public int SpottedFresh(double now)
        {
            int fresh = 0;
            foreach (var s in spotted)
            {
                if (now - s.At <= policy.SpottedMemorySeconds) fresh++;
            }
            return fresh;
        }

        /// <summary>A leg could not be walked; the cell rests for a while once this happens often enough.</summary>
        public void MarkUnreachable(long cellKey, double now)
        {
            // Counted even when the key names no known cell.
            Unreachables++;
            Cell c;
            if (!cells.TryGetValue(cellKey, out c)) return;
            c.Unreachable++;
            if (c.Unreachable >= policy.MaxUnreachable)
            {
                c.RestUntil = now + policy.UnreachableRestSeconds;
                // The count restarts, so after the rest the cell gets another MaxUnreachable
                // failures before resting again.
                c.Unreachable = 0;
            }
        }

        /// <summary>Leaving a spot counts as having looked around it.</summary>
        public void Leave(CampaignPoint at, double now)
        {
            Cover(at, policy.DwellCoverMeters, now);
        }

        private HuntGround Probe(Cell c, IHuntSearchWorld world)
        {
            // A cell is classified only once. A probe the world could not measure leaves it
            // Unknown for a later try, though it still counts in Probes.
            if (c.Ground != HuntGround.Unknown) return c.Ground;
            Probes++;
            HuntGroundFacts f;
            bool measured;
            try { measured = world.Ground(CenterX(c), CenterZ(c), out f); }
            catch (Exception) { measured = false; f = new HuntGroundFacts(); }
            if (!measured) return HuntGround.Unknown;
            c.Ground = HuntSearchRules.Classify(f, habitatSet, HabitatTier, policy);
            c.Y = f.Y;
            // Counted once per cell, since classification only happens from Unknown.
            if (c.Ground == HuntGround.Habitat) HabitatCells++;
            return c.Ground;
        }

        /// <summary>
        /// Plans the next leg from <paramref name="from"/>: a fresh sighting
        /// first, then unexplored habitat, then habitat due for a revisit, then
        /// a patrol. With <paramref name="simulatedOnly"/>, only ground the game
        /// keeps loaded is considered.
        /// </summary>
        public bool TryPlan(CampaignPoint from, double now, IHuntSearchWorld world, out HuntLeg leg, out string why,
            bool simulatedOnly = false)
        {
            leg = new HuntLeg();
            why = "";
            if (!Prepared || !from.Known || !Origin.Known || world == null)
            {
                why = "the search is not prepared";
                LastWhy = why;
                return false;
            }
            leash = simulatedOnly;

            // A fresh sighting is walked to first; one that cannot be walked
            // to is dropped.
            for (int guard = 0; guard < spotted.Count; guard++)
            {
                // Each pass either returns a leg to the nearest fresh sighting or drops that
                // sighting. Stale sightings are skipped here without being removed.
                int best = -1;
                float bestDistance = float.MaxValue;
                for (int i = 0; i < spotted.Count; i++)
                {
                    if (now - spotted[i].At > policy.SpottedMemorySeconds) continue;
                    float d = from.DistanceTo(spotted[i].Where);
                    if (d < bestDistance) { bestDistance = d; best = i; }
                }
                if (best < 0) break;
                CampaignPoint at = spotted[best].Where;
                string reason;
                // The sighting must lie inside the search circle around the origin, not merely
                // near the hunter.
                if (Origin.DistanceTo(at) <= Radius && InReach(world, at.X, at.Z) && LegAdmissible(from, at, world, out reason))
                {
                    return Finish(HuntLegKind.Spotted, at, HuntSearchRules.Key(
                        HuntSearchRules.CellOf(at.X, policy.CellMeters), HuntSearchRules.CellOf(at.Z, policy.CellMeters)), from, world, out leg, out why);
                }
                spotted.RemoveAt(best);
            }

            // Each new cell is probed once when the planner meets it, up to
            // the probe budget per plan; every candidate is then decided on
            // those remembered facts.
            candidates.Clear();
            float size = policy.CellMeters;
            int fx = HuntSearchRules.CellOf(from.X, size);
            int fz = HuntSearchRules.CellOf(from.Z, size);
            int ox = HuntSearchRules.CellOf(Origin.X, size);
            int oz = HuntSearchRules.CellOf(Origin.Z, size);
            // Ring 0 holds one cell and ring r holds 8r, so rings 0..radius +
            // distance(from, origin) in cells cover every cell the circle
            // around the origin can reach from where the hunter stands.
            int maxRing = (int)Math.Ceiling(Radius / size) + 1 + Math.Max(Math.Abs(fx - ox), Math.Abs(fz - oz));
            // Only first-time probes spend the budget. Cells already classified cost nothing.
            int budget = policy.MaxProbesPerPlan;
            for (int ring = 0; ring <= maxRing; ring++)
            {
                int perimeter = ring == 0 ? 1 : 8 * ring;
                for (int t = 0; t < perimeter; t++)
                {
                    int dx, dz;
                    // Ring r is walked as the bottom row (2r + 1 cells), the top row (2r + 1),
                    // then the left and right columns without their corners (2r - 1 each). That
                    // adds up to 8r, so ring 1 gives 3 + 3 + 1 + 1.
                    if (ring == 0) { dx = 0; dz = 0; }
                    else if (t < 2 * ring + 1) { dx = -ring + t; dz = -ring; }
                    else if (t < 4 * ring + 2) { dx = -ring + (t - 2 * ring - 1); dz = ring; }
                    else if (t < 6 * ring + 1) { dx = -ring; dz = -ring + 1 + (t - 4 * ring - 2); }
                    else { dx = ring; dz = -ring + 1 + (t - 6 * ring - 1); }
                    int cx = fx + dx, cz = fz + dz;
                    float centerX = (cx + 0.5f) * size - Origin.X;
                    float centerZ = (cz + 0.5f) * size - Origin.Z;
                    // The circle is the one around the origin, while the rings spread from the
                    // hunter.
                    if (centerX * centerX + centerZ * centerZ > Radius * Radius) continue;
                    Cell c = At(cx, cz, true);
                    if (c == null) continue;
                    if (c.Ground == HuntGround.Unknown)
                    {
                        // Unknown cells past the budget are skipped for this plan and probed by a
                        // later one.
                        if (budget <= 0) continue;
                        budget--;
                        Probe(c, world);
                    }
                    if (c.Ground != HuntGround.Habitat) continue;
                    if (!InReach(world, CenterX(c), CenterZ(c))) continue;
                    candidates.Add(c);
                }
                // Rings grow outward from the hunter, so stopping once enough unexplored
                // candidates are held keeps the plan near. Rings 0 to 2 are always walked first.
                if (ring >= 2 && CountFrontier(now) >= policy.MaxLegChecks) break;
            }
            if (candidates.Count == 0)
            {
                why = "no " + (Habitat.Length > 0 ? Habitat : "huntable") + " ground known within "
                    + HuntText.F0(Radius) + " m of the search origin"
                    + (leash ? " inside the area the game keeps loaded around the commander (no far-travel right)" : "")
                    + (budget <= 0 ? " (probe budget used, more next time)" : "");
                LastWhy = why;
                return false;
            }

            // Frontier before revisit before patrol: unexplored habitat always wins over ground
            // already checked.
            if (TryTier(HuntLegKind.Frontier, from, now, world, out leg, out why)) return true;
            if (TryTier(HuntLegKind.Revisit, from, now, world, out leg, out why)) return true;
            if (TryTier(HuntLegKind.Patrol, from, now, world, out leg, out why)) return true;
            why = "every hunting ground cell in reach is resting or cannot be walked to now";
            LastWhy = why;
            return false;
        }

        private int CountFrontier(double now)
        {
            int n = 0;
            foreach (Cell c in candidates)
            {
                if (c.Checks == 0 && c.RestUntil <= now) n++;
            }
            return n;
        }

        /// <summary>
        /// One tier of the decision policy: scores every eligible habitat cell
        /// for this kind and tries the best ones first; a cell that cannot be
        /// walked to too often rests for a while.
        /// </summary>
        private bool TryTier(HuntLegKind kind, CampaignPoint from, double now, IHuntSearchWorld world,
            out HuntLeg leg, out string why)
        {
            leg = new HuntLeg();
            why = "";
            scored.Clear();
            bool anyChecked = false;
            foreach (Cell c in candidates)
            {
                // A resting cell is left out of every tier until its rest ends.
                if (c.RestUntil > now) continue;
                CampaignPoint center = Center(c);
                float stepDistance = from.DistanceTo(center);
                float originDistance = Origin.DistanceTo(center);
                // A cell the commander already stands in is not worth a leg
                // for any kind but a frontier one.
                if (stepDistance <= policy.ArriveMeters && kind != HuntLegKind.Frontier) continue;
                switch (kind)
                {
                    case HuntLegKind.Frontier:
                        if (c.Checks > 0) continue;
                        // Near the origin first, kept close: the whole unexplored
                        // habitat gets covered before anything is redone.
                        scored.Add((c, originDistance + 0.6f * stepDistance));
                        break;
                    case HuntLegKind.Revisit:
                        if (c.Checks == 0) continue;
                        if (now - c.CheckedAt < RespawnSeconds) continue;
                        // One sighting and one kill give 3, worth 180 m of walking. The cap of 5
                        // limits the pull to 300 m.
                        float productivity = Math.Min(5, c.Seen + 2 * c.Kills);
                        scored.Add((c, stepDistance - 60f * productivity));
                        break;
                    default:
                        if (c.Checks == 0) continue;
                        anyChecked = true;
                        // A cell checked within the patrol gap is skipped. One checked 600 s ago
                        // and 100 m away scores -300 + 5 = -295.
                        if (now - c.CheckedAt < policy.PatrolGapSeconds) continue;
                        // The least recently checked cell scores lowest.
                        scored.Add((c, (float)(c.CheckedAt - now) * 0.5f + stepDistance * 0.05f));
                        break;
                }
            }
            // When every checked cell is inside the patrol gap, the gap is dropped so a patrol
            // still has somewhere to go.
            if (kind == HuntLegKind.Patrol && scored.Count == 0 && anyChecked)
            {
                foreach (Cell c in candidates)
                {
                    if (c.RestUntil > now || c.Checks == 0) continue;
                    float d = from.DistanceTo(Center(c));
                    if (d <= policy.ArriveMeters) continue;
                    scored.Add((c, (float)(c.CheckedAt - now) * 0.5f + d * 0.05f));
                }
            }
            if (scored.Count == 0) return false;
            // Ascending, so the lowest score is tried first. List.Sort is unstable, so equal
            // scores come in no fixed order.
            scored.Sort(delegate ((Cell Cell, float Score) a, (Cell Cell, float Score) b) { return a.Score.CompareTo(b.Score); });
            // Each admissibility check samples the ground along the way, so at most MaxLegChecks
            // cells are tried per tier.
            int tried = Math.Min(scored.Count, policy.MaxLegChecks);
            string reason = "";
            for (int i = 0; i < tried; i++)
            {
                Cell c = scored[i].Cell;
                CampaignPoint target = Center(c);
                if (!LegAdmissible(from, target, world, out reason))
                {
                    // The same rest rule as MarkUnreachable, though the overall Unreachables count
                    // is left alone here.
                    c.Unreachable++;
                    if (c.Unreachable >= policy.MaxUnreachable)
                    {
                        c.RestUntil = now + policy.UnreachableRestSeconds;
                        c.Unreachable = 0;
                    }
                    continue;
                }
                return Finish(kind, target, HuntSearchRules.Key(c.X, c.Z), from, world, out leg, out why);
            }
            // When every tried cell fails, the reason given is that of the last one rejected.
            why = reason;
            return false;
        }

        /// <summary>
        /// Finishes a planned leg: shortens it to one leg length, records it,
        /// and says what was decided.
        /// </summary>
        private bool Finish(HuntLegKind kind, CampaignPoint target, long cellKey, CampaignPoint from, IHuntSearchWorld world, out HuntLeg leg, out string why)
        {
            float distance = from.DistanceTo(target);
            bool final = distance <= policy.LegMeters;
            CampaignPoint stop = target;
            if (!final)
            {
                // A long leg stops after one leg length; the stop's height is
                // the world's ground there when it can be measured.
                float t = policy.LegMeters / distance;
                float sx = from.X + (target.X - from.X) * t;
                float sz = from.Z + (target.Z - from.Z) * t;
                // The hunter's own height stays when the world cannot measure the stop or throws.
                float sy = from.Y;
                try
                {
                    HuntGroundFacts f;
                    if (world.Ground(sx, sz, out f) && f.Known && !float.IsNaN(f.Y) && !float.IsInfinity(f.Y)) sy = f.Y;
                }
                catch (Exception) { }
                stop = new CampaignPoint(sx, sy, sz);
            }
            // Distance is to the full target, not to the shortened stop.
            leg = new HuntLeg { Kind = kind, Target = stop, Cell = cellKey, Distance = distance, Final = final };
            Legs++;
            switch (kind)
            {
                case HuntLegKind.Spotted: why = "prey spotted " + HuntText.F0(distance) + " m away"; break;
                case HuntLegKind.Frontier: why = "unexplored hunting ground " + HuntText.F0(distance) + " m away"; break;
                case HuntLegKind.Revisit: why = "revisiting ground checked long enough ago for new prey, " + HuntText.F0(distance) + " m away"; break;
                default: why = "patrolling the least recently checked ground, " + HuntText.F0(distance) + " m away"; break;
            }
            LastWhy = why;
            return true;
        }

        /// <summary>Habitat cells that have not been checked yet.</summary>
        public int FrontierLeft()
        {
            int n = 0;
            foreach (Cell c in cells.Values)
            {
                if (c.Ground == HuntGround.Habitat && c.Checks == 0) n++;
            }
            return n;
        }

        /// <summary>
        /// A leg may be walked when both ends mean something known and the
        /// ground on the way is not worse than the hunting ground.
        /// </summary>
        public bool LegAdmissible(CampaignPoint from, CampaignPoint to, IHuntSearchWorld world, out string why)
        {
            why = "";
            float distance = from.DistanceTo(to);
            if (float.IsInfinity(distance) || float.IsNaN(distance))
            {
                why = "unknown position";
                return false;
            }
            // One sample per probe step, with the start excluded and the end included. A 50 m leg
            // with 8 m steps gives 7 samples, and a zero-length leg still samples its end once.
            int samples = Math.Max(1, (int)Math.Ceiling(distance / policy.ProbeStepMeters));
            int strange = 0;
            int seen = 0;
            for (int i = 1; i <= samples; i++)
            {
                float t = (float)i / samples;
                float x = from.X + (to.X - from.X) * t;
                float z = from.Z + (to.Z - from.Z) * t;
                HuntGroundFacts f;
                bool measured;
                try { measured = world.Ground(x, z, out f); }
                catch (Exception) { measured = false; f = new HuntGroundFacts(); }
                // Every attempted sample counts, measured or not.
                Probes++;
                if (!measured) continue;
                seen++;
                HuntGround g = HuntSearchRules.Classify(f, habitatSet, HabitatTier, policy);
                // A single water or forbidden sample refuses the leg at once.
                if (g == HuntGround.Water)
                {
                    why = "water " + HuntText.F1(f.WaterDepth) + " m deep on the way";
                    return false;
                }
                if (g == HuntGround.Forbidden)
                {
                    why = "the way crosses " + (string.IsNullOrEmpty(f.Biome) ? "an unknown biome" : f.Biome) + ", harder than the hunting ground";
                    return false;
                }
                // Only Land counts as foreign. Habitat and other kinds pass.
                if (g == HuntGround.Land) strange++;
            }
            // Unmeasured samples are left out of the fraction, and a way with none measured is
            // admitted. With 3 of 5 measured samples on Land and a limit of 0.5, the fraction 0.6
            // refuses the leg.
            if (seen > 0
                && (float)strange / seen > policy.MaxForeignLegFraction)
            {
                why = "most of the way is outside the hunting ground";
                return false;
            }
            return true;
        }

        public string Describe()
        {
            return "checked " + Checked.ToString(CultureInfo.InvariantCulture)
                + " cells (" + HabitatCells.ToString(CultureInfo.InvariantCulture) + " of hunting ground known, "
                + FrontierLeft().ToString(CultureInfo.InvariantCulture) + " unexplored), legs "
                + Legs.ToString(CultureInfo.InvariantCulture) + ", spotted " + SpottedCount.ToString(CultureInfo.InvariantCulture)
                + ", radius " + HuntText.F0(Radius) + " m";
        }

        /// <summary>
        /// CheckedAt at negative infinity means never checked, and RestUntil at negative infinity
        /// means never rested.
        /// </summary>
        private sealed class Cell
        {
            public int X, Z;
            public HuntGround Ground;
            public float Y;
            public int Checks;
            public int Seen;
            public int Kills;
            public int Unreachable;
            public double CheckedAt = double.NegativeInfinity;
            public double RestUntil = double.NegativeInfinity;
        }
    }
}
