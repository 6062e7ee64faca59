using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// One route computation: an 8-direction A* over a terrain lattice, filled a few samples and a
/// few expansions at a time. Deterministic, allocation-free after construction: the arrays live
/// here and are reused.
/// </summary>
/// <remarks>
/// Lazy sampling is the point of the design: A* asks for ground only at cells it actually
/// considers, nearly all of them along the straight corridor, so the sampled part of a route
/// is a narrow ribbon and the rest of the grid stays unknown every time. State per cell:
/// flags (sampled / Known / Road / Trodden / Hazard / Guess / Deck) plus ground height, the
/// usual f/g/parent lattice arrays and a status array. An invalid start, or a route with no
/// walkable corridor, reports NoRoute.
/// </remarks>
public sealed class FarRouteSearch
{
    /// <summary>
    /// 128 x 128 = 16384 cells. The arrays are sized for the largest grid, and a smaller plan uses
    /// only the first nx x nz entries.
    /// </summary>
    private const int Cells = FarRouteRules.MaxSide * FarRouteRules.MaxSide;
    private const byte Sampled = 1, KnownBit = 2, RoadBit = 4, TroddenBit = 8, HazardBit = 16, GuessBit = 32, DeckBit = 64;
    private readonly float[] g = new float[Cells];           // best cost so far
    private readonly float[] f = new float[Cells];           // g + heuristic, the priority
    private readonly float[] ground = new float[Cells];      // sampled ground height, NaN when unknown
    private readonly byte[] flags = new byte[Cells];         // sample flags (above)
    private readonly byte[] state = new byte[Cells];         // search status: 0 unseen, 1 open, 2 closed
    private readonly int[] parent = new int[Cells];          // predecessor, -1 for the start
    private readonly int[] heap = new int[Cells];            // binary heap of cell indices by f
    private readonly int[] heapPos = new int[Cells];         // each cell's heap position, for key updates
    private int heapCount;
    private int found = -1;

    private float x0, z0, cell;
    private float startX, startZ, goalX, goalY, goalZ, accept, waterLevel;
    private int nx, nz, startCell, goalCell;
    /// <summary>
    /// Penalties are not touched by Begin, so they carry across re-plans until ClearPenalties.
    /// </summary>
    private readonly float[] penX = new float[FarRouteRules.MaxPenalties];
    private readonly float[] penZ = new float[FarRouteRules.MaxPenalties];
    private readonly float[] penR = new float[FarRouteRules.MaxPenalties];
    private int penCount;

    /// <summary>Present search status (Idle until the first Begin).</summary>
    public FarRouteSearchStatus Status { get; private set; }
    /// <summary>Why the search failed, when it did.</summary>
    public FarRouteFailure Failure { get; private set; }
    /// <summary>True when the wide-fallback corridor was used.</summary>
    public bool Wide { get; private set; }
    /// <summary>Expansions performed so far.</summary>
    public int Expansions { get; private set; }
    /// <summary>Lattice samples taken so far.</summary>
    public int Samples { get; private set; }
    /// <summary>Grid cell size chosen for this plan, in metres.</summary>
    public float CellMeters => cell;
    /// <summary>Grid dimensions.</summary>
    public int Width => nx;
    public int Height => nz;
    /// <summary>Number of waypoints in the finished route.</summary>
    public int WaypointCount { get; private set; }
    /// <summary>Horizontal length of the finished route in metres.</summary>
    public float RouteLength { get; private set; }
    /// <summary>Metres of swim water along the finished route.</summary>
    public float SwimMeters { get; private set; }
    /// <summary>Road-surface samples along the finished route.</summary>
    public int RoadCells { get; private set; }
    /// <summary>Finished waypoint coordinates (valid while Status is Found).</summary>
    public readonly float[] WaypointX = new float[FarRouteRules.MaxWaypoints];
    public readonly float[] WaypointY = new float[FarRouteRules.MaxWaypoints];
    public readonly float[] WaypointZ = new float[FarRouteRules.MaxWaypoints];

    /// <summary>Abandon whatever is running.</summary>
    public void Cancel()
    {
        Status = FarRouteSearchStatus.Idle;
        heapCount = 0;
    }

    /// <summary>Clear the learned-penalty buffer; the next Begin starts with none.</summary>
    public void ClearPenalties() => penCount = 0;

    /// <summary>Record a penalty disc (capacity MaxPenalties, oldest dropped first).</summary>
    public void AddPenalty(float x, float z, float radius)
    {
        if (!FarRouteRules.Finite(x) || !FarRouteRules.Finite(z) || !(radius > 0f)) return;
        if (penCount == FarRouteRules.MaxPenalties)
        {
            // Shifting everything down one slot drops index 0, the oldest disc, and frees the last
            // slot.
            for (int i = 1; i < FarRouteRules.MaxPenalties; i++) { penX[i - 1] = penX[i]; penZ[i - 1] = penZ[i]; penR[i - 1] = penR[i]; }
            penCount--;
        }
        penX[penCount] = x; penZ[penCount] = z; penR[penCount] = radius; penCount++;
    }

    public int Penalties => penCount;

    private bool Penalised(float x, float z)
    {
        for (int i = 0; i < penCount; i++)
            if (FarRouteRules.DistanceXZ(x, z, penX[i], penZ[i]) <= penR[i]) return true;
        return false;
    }

    /// <summary>
    /// Start planning from the companion's position to the goal. The grid covers start and goal
    /// plus a margin (48 m or 40 % of the distance; 96 m or the whole distance when wide), at most
    /// 128 cells a side with the cell coarsened to fit. Returns false (and sets Status NoRoute)
    /// for a non-finite input or a plan longer than 1200 m.
    /// </summary>
    public bool Begin(float sx, float sz, float gx, float gy, float gz, float acceptRadius, float water, bool wide = false)
    {
        // Results are cleared before validation, so a failed Begin never leaves the previous route
        // readable.
        Status = FarRouteSearchStatus.Idle;
        Failure = FarRouteFailure.None;
        Expansions = Samples = 0;
        WaypointCount = 0;
        RouteLength = SwimMeters = 0f; RoadCells = 0;
        found = -1;
        heapCount = 0;
        if (!FarRouteRules.Finite(sx) || !FarRouteRules.Finite(sz) || !FarRouteRules.Finite(gx) || !FarRouteRules.Finite(gz) || !FarRouteRules.Finite(water))
            return Fail(FarRouteFailure.Invalid);
        float dist = FarRouteRules.DistanceXZ(sx, sz, gx, gz);
        if (dist > FarRouteRules.MaxPlanMeters) return Fail(FarRouteFailure.TooFar);
        // A non-finite goal height is stored as NaN, and the goal waypoint then takes its height
        // from the lattice ground instead.
        startX = sx; startZ = sz; goalX = gx; goalY = FarRouteRules.Finite(gy) ? gy : float.NaN; goalZ = gz;
        waterLevel = water;
        // Worked example: a 200 m plan along x gets a margin of max(48, 80) = 80, a span of 360
        // and 4 m cells, so nx = 90. A wide 1200 m plan gets a span of 3600 and 28.5 m cells.
        float extra = wide ? Math.Max(96f, dist) : Math.Max(48f, dist * 0.4f);
        Wide = wide;
        float minX = Math.Min(sx, gx) - extra, maxX = Math.Max(sx, gx) + extra;
        float minZ = Math.Min(sz, gz) - extra, maxZ = Math.Max(sz, gz) + extra;
        float span = Math.Max(maxX - minX, maxZ - minZ);
        // The cell is rounded up to the half metre so the span fits in 128 cells; the Min calls
        // below only catch rounding.
        cell = Math.Max(FarRouteRules.MinCell, (float)Math.Ceiling(span / FarRouteRules.MaxSide * 2f) / 2f);
        nx = Math.Min(FarRouteRules.MaxSide, (int)Math.Ceiling((maxX - minX) / cell));
        nz = Math.Min(FarRouteRules.MaxSide, (int)Math.Ceiling((maxZ - minZ) / cell));
        // Because nx x cell can exceed the span, the grid is centred so the excess is split evenly
        // on both sides.
        x0 = (minX + maxX) * 0.5f - nx * cell * 0.5f;     // centre the grid on the corridor
        z0 = (minZ + maxZ) * 0.5f - nz * cell * 0.5f;
        int n = nx * nz;
        // Only the cells this grid uses are reset. Ground heights are rewritten when a cell is
        // sampled.
        for (int i = 0; i < n; i++) { flags[i] = 0; state[i] = 0; g[i] = float.PositiveInfinity; parent[i] = -1; heapPos[i] = -1; }
        startCell = CellOf(sx, sz); goalCell = CellOf(gx, gz);
        if (startCell < 0 || goalCell < 0) return Fail(FarRouteFailure.Invalid);
        // Half a cell diagonal is about 0.707 cells, so 0.75 cells always puts the goal cell's
        // centre inside the accept radius.
        accept = Math.Max(acceptRadius, cell * 0.75f);
        g[startCell] = 0f; state[startCell] = 1;          // the start can never be re-settled
        Push(startCell, Heuristic(startCell));
        Status = FarRouteSearchStatus.Running;
        return true;
    }

    private bool Fail(FarRouteFailure why)
    {
        Status = FarRouteSearchStatus.NoRoute;
        Failure = why;
        heapCount = 0;
        return false;
    }

    private int CellOf(float x, float z)
    {
        // Floor rather than a cast, so positions left of or below the origin map to -1 and are not
        // truncated into cell 0.
        int cx = (int)Math.Floor((x - x0) / cell), cz = (int)Math.Floor((z - z0) / cell);
        return cx < 0 || cz < 0 || cx >= nx || cz >= nz ? -1 : cz * nx + cx;
    }

    private float CenterX(int c) => x0 + ((c % nx) + 0.5f) * cell;
    private float CenterZ(int c) => z0 + ((c / nx) + 0.5f) * cell;

    /// <summary>Octile distance to the goal, weighted by HeuristicWeight.</summary>
    private float Heuristic(int c)
    {
        float ax = Math.Abs(CenterX(c) - goalX), az = Math.Abs(CenterZ(c) - goalZ);
        // 0.41421357 is sqrt 2 - 1, which gives the octile form. The cheapest step is a trodden
        // road at 0.56 per metre, below the 0.8 weight, so the estimate can exceed the real cost
        // and the first route found need not be the cheapest.
        return (Math.Max(ax, az) + 0.41421357f * Math.Min(ax, az)) * FarRouteRules.HeuristicWeight;
    }

    private void EnsureSample(int c, IFarRouteTerrain terrain)
    {
        if ((flags[c] & Sampled) != 0) return;
        FarRouteSample s = terrain.Sample(CenterX(c), CenterZ(c));
        Samples++;
        byte b = Sampled;
        // Ground that is non-finite is treated as unknown and stored as NaN.
        if (s.Known && FarRouteRules.Finite(s.Ground)) { b |= KnownBit; ground[c] = s.Ground; }
        else ground[c] = float.NaN;
        if (s.Road) b |= RoadBit;
        if (s.Trodden) b |= TroddenBit;
        if (s.Hazard) b |= HazardBit;
        if (s.Guess) b |= GuessBit;
        if (s.Deck) b |= DeckBit;
        flags[c] = b;
    }

    private FarRouteSample Read(int c)
    {
        byte b = flags[c];
        return new FarRouteSample { Known = (b & KnownBit) != 0, Ground = ground[c],
            Road = (b & RoadBit) != 0, Trodden = (b & TroddenBit) != 0, Hazard = (b & HazardBit) != 0,
            Guess = (b & GuessBit) != 0, Deck = (b & DeckBit) != 0 };
    }

    private bool NeedsSamples(int c, out int missing)
    {
        missing = 0;
        int x = c % nx, z = c / nx;
        // Counts the cell itself plus its unsampled in-grid neighbours, at most 9.
        if ((flags[c] & Sampled) == 0) missing++;
        for (int i = 0; i < 8; i++)
        {
            int nx2 = x + Dx[i], nz2 = z + Dz[i];
            if (nx2 >= 0 && nz2 >= 0 && nx2 < nx && nz2 < nz && (flags[nz2 * nx + nx2] & Sampled) == 0) missing++;
        }
        return missing > 0;
    }

    /// <summary>
    /// Cost multiplier of one lattice step; an unknown or hazardous goal cell is still enterable
    /// at a flat factor.
    /// </summary>
    private bool Step(int from, int to, float horizontal, out float factor)
    {
        FarRouteSample a = Read(from), b = Read(to);
        // The goal cell is enterable even with unknown ground or a hazard on it, at a flat 1.5
        // with no slope, water or penalty terms. The && pairs bind before the ||.
        if (to == goalCell && !b.Known || to == goalCell && b.Hazard)
        {
            factor = 1.5f;
            return true;
        }
        if (!FarRouteRules.StepFactor(in a, in b, horizontal, waterLevel, out factor)) return false;
        // A penalty is judged at the destination's centre only.
        if (penCount > 0 && Penalised(CenterX(to), CenterZ(to))) factor *= FarRouteRules.PenaltyFactor;
        return true;
    }

    /// <summary>
    /// Run up to one tick of work: sample each cell's neighbourhood within sampleBudget and expand
    /// up to expansionBudget cells. Returns Running when the tick's budget ran out, Found with
    /// the waypoints, or NoRoute.
    /// </summary>
    public FarRouteSearchStatus Run(IFarRouteTerrain terrain, int sampleBudget, int expansionBudget)
    {
        // Calls after Found, NoRoute or Idle do no work.
        if (Status != FarRouteSearchStatus.Running) return Status;
        if (terrain == null) { Fail(FarRouteFailure.Invalid); return Status; }
        int startSamples = Samples;
        int done = 0;
        while (heapCount > 0)
        {
            // Checked before any sampling, so an expansion budget of zero makes no progress at
            // all.
            if (done >= expansionBudget) return Status;          // budget spent; heap is resumable
            int cur = heap[0];
            // Sample everything needed to evaluate this cell's steps before popping it, so a
            // budget stop never leaves a half-relaxed cell.
            NeedsSamples(cur, out int missing);
            if (missing > 0)
            {
                // The first neighbourhood of a tick is always sampled, even beyond the budget. For
                // example, with a budget of 5 and 9 cells missing the search still advances.
                if (Samples - startSamples + missing > sampleBudget && Samples - startSamples > 0) return Status;
                EnsureNeighbourhood(cur, terrain);
            }
            Pop();
            state[cur] = 2;
            done++;
            Expansions++;
            // The goal is tested when a cell is popped, not when it is pushed.
            if (cur == goalCell || FarRouteRules.DistanceXZ(CenterX(cur), CenterZ(cur), goalX, goalZ) <= accept)
            {
                found = cur;
                if (!Extract(terrain)) return Status;            // SwimTooLong etc.
                Status = FarRouteSearchStatus.Found;
                return Status;
            }
            // Tested after the goal check, so the 14000th expansion can still succeed.
            if (Expansions >= FarRouteRules.MaxExpansions) { Fail(FarRouteFailure.TooLarge); return Status; }
            int cx = cur % nx, cz = cur / nx;
            for (int i = 0; i < 8; i++)
            {
                int nx2 = cx + Dx[i], nz2 = cz + Dz[i];
                if (nx2 < 0 || nz2 < 0 || nx2 >= nx || nz2 >= nz) continue;
                int nb = nz2 * nx + nx2;
                // Closed cells are never reopened; a cheaper path found to one later is ignored.
                if (state[nb] == 2) continue;
                // Directions 0-3 are cardinal; 1.41421356 is the diagonal length in cells.
                float horizontal = i < 4 ? cell : cell * 1.41421356f;
                if (!Step(cur, nb, horizontal, out float cost)) continue;
                float tentative = g[cur] + horizontal * cost;
                if (tentative >= g[nb]) continue;
                g[nb] = tentative;
                parent[nb] = cur;
                float key = tentative + Heuristic(nb);
                if (state[nb] == 1) DecreaseKey(nb, key);
                else { state[nb] = 1; Push(nb, key); }
            }
        }
        // The open set ran dry without a cell inside the accept radius.
        Fail(FarRouteFailure.Enclosed);
        return Status;
    }

    /// <summary>Sample a cell and its neighbours before its steps are evaluated.</summary>
    private void EnsureNeighbourhood(int c, IFarRouteTerrain terrain)
    {
        EnsureSample(c, terrain);
        int x = c % nx, z = c / nx;
        for (int i = 0; i < 8; i++)
        {
            int nx2 = x + Dx[i], nz2 = z + Dz[i];
            if (nx2 >= 0 && nz2 >= 0 && nx2 < nx && nz2 < nz) EnsureSample(nz2 * nx + nx2, terrain);
        }
    }

    /// <summary>
    /// Turn the found cell chain into legs: runs of clear ground up to LegMaxMeters become single
    /// legs, and each break (a line that is not clear, or the leg cap) gets its own waypoint.
    /// </summary>
    private bool Extract(IFarRouteTerrain terrain)
    {
        int len = 0;
        // The parent chain is walked from the goal back to the start, whose parent is -1, into the
        // idle heap array. The reversal then puts it in start-to-goal order.
        for (int b = found; b >= 0 && len < Cells; b = parent[b]) heap[len++] = b;
        for (int i = 0, j = len - 1; i < j; i++, j--) { int t = heap[i]; heap[i] = heap[j]; heap[j] = t; }
        // Once the heap holds the chain this search can no longer resume, so only Found or a
        // failure may follow.
        heapCount = 0;                                  // heap reused as the chain array
        float swim = 0f, swimRun = 0f;
        int road = 0;
        for (int i = 1; i < len; i++)
        {
            int p = heap[i - 1], c = heap[i];
            float h = FarRouteRules.DistanceXZ(CenterX(p), CenterZ(p), CenterX(c), CenterZ(c));
            FarRouteSample s = Read(c);
            // Only consecutive swim metres count; any non-swim cell resets the run. Three diagonal
            // 8 m swim steps, about 33.9 m, fail.
            if (FarRouteRules.Swims(in s, waterLevel)) { swimRun += h; swim += h; if (swimRun > FarRouteRules.MaxSwimStretch) return Fail(FarRouteFailure.SwimTooLong); }
            else swimRun = 0f;
            if (s.Road) road++;
        }
        SwimMeters = swim;
        RoadCells = road;
        int wc = 0;
        float ax = startX, az = startZ, total = 0f;
        // Greedy legs: from the current anchor, extend to the farthest chain cell that stays
        // within 30 m and has a clear straight line.
        for (int i = 0; i < len - 1;)
        {
            int end = i + 1;
            // Starting at 1 means the line tolerance is never below about flat-ground cost.
            float worst = 1f;
            for (int j = i + 1; j < len; j++)
            {
                if (Step(heap[j - 1], heap[j], Math.Max(0.01f, FarRouteRules.DistanceXZ(CenterX(heap[j - 1]), CenterZ(heap[j - 1]), CenterX(heap[j]), CenterZ(heap[j]))), out float sf))
                    worst = Math.Max(worst, sf);
                // The last chain cell is replaced by the exact goal position.
                float ex = j == len - 1 ? goalX : CenterX(heap[j]), ez = j == len - 1 ? goalZ : CenterZ(heap[j]);
                // The straight line may cross cells up to 15 % plus 0.1 above the worst chain
                // step. A worst of 1.75 allows 2.1125.
                if (FarRouteRules.DistanceXZ(ax, az, ex, ez) > FarRouteRules.LegMaxMeters || !LineClear(ax, az, ex, ez, worst * 1.15f + 0.1f))
                    break;
                end = j;
            }
            // Checked before writing, so 64 filled legs with route still left fail instead of
            // overrunning the arrays.
            if (wc == FarRouteRules.MaxWaypoints) return Fail(FarRouteFailure.TooManyLegs);
            bool isGoal = end == len - 1;
            float wx = isGoal ? goalX : CenterX(heap[end]);
            float wz = isGoal ? goalZ : CenterZ(heap[end]);
            // A non-goal waypoint cell was entered through StepFactor, which requires known
            // ground, so its height is finite. Only the goal can be NaN.
            float wy = isGoal && FarRouteRules.Finite(goalY) ? goalY : ground[heap[end]];
            WaypointX[wc] = wx; WaypointY[wc] = wy; WaypointZ[wc] = wz; wc++;
            total += FarRouteRules.DistanceXZ(ax, az, wx, wz);
            ax = wx; az = wz;
            i = end;
        }
        // No legs means the start cell already met the accept test, so the route is one leg to the
        // goal with the straight distance.
        if (wc == 0) { WaypointX[0] = goalX; WaypointY[0] = FarRouteRules.Finite(goalY) ? goalY : ground[found]; WaypointZ[0] = goalZ; wc = 1; total = FarRouteRules.DistanceXZ(startX, startZ, goalX, goalZ); }
        WaypointCount = wc;
        RouteLength = total;
        return true;
    }

    /// <summary>True when every lattice cell crossed between two points is walkable at <= limit per step.</summary>
    private bool LineClear(float ax, float az, float bx, float bz, float limit)
    {
        float len = FarRouteRules.DistanceXZ(ax, az, bx, bz);
        // Samples every half cell, so a 30 m line over 4 m cells takes 15 probes and cannot skip a
        // cell.
        int steps = Math.Max(1, (int)Math.Ceiling(len / (cell * 0.5f)));
        int prev = CellOf(ax, az);
        for (int s = 1; s <= steps; s++)
        {
            float t = s / (float)steps;
            int c = CellOf(ax + (bx - ax) * t, az + (bz - az) * t);
            // A line leaving the grid is never clear.
            if (c < 0) return false;
            if (c == prev) continue;
            if ((flags[c] & Sampled) == 0) return false;          // extraction never overreaches the samples
            if (prev >= 0 && (flags[prev] & Sampled) != 0)
            {
                float h = FarRouteRules.DistanceXZ(CenterX(prev), CenterZ(prev), CenterX(c), CenterZ(c));
                // Step also applies learned penalties, so a straight cut through a penalised disc
                // is refused as well.
                if (!Step(prev, c, Math.Max(0.01f, h), out float f) || f > limit) return false;
            }
            prev = c;
        }
        return true;
    }

    // Min-heap of cell indices on f; heapPos tracks each cell's slot.
    private void Push(int c, float key)
    {
        f[c] = key;
        int i = heapCount++;
        heap[i] = c;
        heapPos[c] = i;
        Up(i);
    }

    private void DecreaseKey(int c, float key)
    {
        f[c] = key;
        Up(heapPos[c]);
    }

    private void Pop()
    {
        int c = heap[0];
        heapPos[c] = -1;
        heapCount--;
        if (heapCount > 0)
        {
            heap[0] = heap[heapCount];
            heapPos[heap[0]] = 0;
            Down(0);
        }
    }

    private void Up(int i)
    {
        int c = heap[i];
        float key = f[c];
        while (i > 0)
        {
            int p = (i - 1) >> 1, pc = heap[p];
            // Equal keys stop the climb, so earlier entries keep priority among ties.
            if (f[pc] <= key) break;
            heap[i] = pc; heapPos[pc] = i; i = p;
        }
        heap[i] = c; heapPos[c] = i;
    }

    private void Down(int i)
    {
        int c = heap[i];
        float key = f[c];
        for (;;)
        {
            int l = 2 * i + 1;
            if (l >= heapCount) break;
            // Picks the smaller child; on a tie it takes the left one.
            int r = l + 1, s = r < heapCount && f[heap[r]] < f[heap[l]] ? r : l;
            if (f[heap[s]] >= key) break;
            heap[i] = heap[s]; heapPos[heap[i]] = i; i = s;
        }
        heap[i] = c; heapPos[c] = i;
    }

    // Eight moves, cardinals first; a fixed order keeps tie-breaking deterministic.
    private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
    private static readonly int[] Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };
}
