/*
 * Defines the limits, settings and value types for an exploration mission bounded around a base.
 * Static rules check numeric ranges, positions, ids and ticks. Options are checked once in the
 * constructor and cannot change afterwards. Cells map horizontal positions onto a square grid.
 * Facts, observations and receipts carry world, npc, commander and command identity together with
 * tick stamps. Decisions describe advice only and never carry permission.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core.Exploration
{
    public static class ExplorationIslandRules
    {
        /// <summary>
        /// Caps on the number of cells, visited cells and findings; the codec uses these to bound
        /// the counts it reads.
        /// </summary>
        public const int MaximumCells = 512, MaximumVisited = 512, MaximumFindings = 128;
        public const long MaximumTick = 3155378975999999999L;
        /// <summary>
        /// Bounds are inclusive, so Range(300, 8, 300) is true. NaN and infinities always fail,
        /// whatever the bounds.
        /// </summary>
        public static bool Range(double value, double min, double max) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max; }
        /// <summary>
        /// Each axis must lie within plus or minus 50000 inclusive; callers that only care about
        /// horizontal position pass 0 for y.
        /// </summary>
        public static bool Position(double x, double y, double z) { return Range(x, -50000, 50000) && Range(y, -50000, 50000) && Range(z, -50000, 50000); }
        /// <summary>
        /// Accepts 1 to 64 characters, each in the printable ASCII span '!' through '~'. Spaces,
        /// control characters and non-ASCII characters are rejected.
        /// </summary>
        public static bool Id(string value) { if (string.IsNullOrEmpty(value) || value.Length > 64) return false; foreach (char c in value) if (c < '!' || c > '~') return false; return true; }
        /// <summary>
        /// Plain Euclidean distance; passing 0 for both y arguments, as the codec does, gives
        /// horizontal distance only.
        /// </summary>
        public static double Distance(double x, double y, double z, double a, double b, double c) { double dx = x - a, dy = y - b, dz = z - c; return Math.Sqrt(dx * dx + dy * dy + dz * dz); }
        /// <summary>
        /// Saturating increment: long.MaxValue stays long.MaxValue instead of wrapping to a
        /// negative value.
        /// </summary>
        internal static long Add(long value) { return value == long.MaxValue ? value : value + 1; }
        /// <summary>
        /// A tick is valid from 0 up to MaximumTick inclusive.
        /// </summary>
        internal static bool Tick(long value) { return value >= 0 && value <= MaximumTick; }
    }

    public sealed class ExplorationIslandOptions
    {
        /// <summary>
        /// Every bound is checked before any property is set, so an instance never holds
        /// out-of-range values. The return reserve is limited to the smaller of 300 and maxSeconds,
        /// so with maxSeconds 20 a reserve of 25 throws. The ArgumentException thrown here is one
        /// of the types TryDecode catches.
        /// </summary>
        public ExplorationIslandOptions(bool enabled = false, double maxRadius = 300, double cellMeters = 32, double maxSeconds = 1800, double maxDistance = 3000, double maxSlopeDegrees = 35, double dangerBufferMeters = 30, double perceptionMeters = 16, double returnReserveSeconds = 30)
        {
            if (!ExplorationIslandRules.Range(maxRadius, 8, 300) || !ExplorationIslandRules.Range(cellMeters, 16, 64) || !ExplorationIslandRules.Range(maxSeconds, 1, 3600) ||
                !ExplorationIslandRules.Range(maxDistance, 1, 10000) || !ExplorationIslandRules.Range(maxSlopeDegrees, 0, 60) || !ExplorationIslandRules.Range(dangerBufferMeters, 0, 64) ||
                !ExplorationIslandRules.Range(perceptionMeters, 1, 32) || !ExplorationIslandRules.Range(returnReserveSeconds, 0, Math.Min(300, maxSeconds))) throw new ArgumentException("Invalid bounded exploration options");
            Enabled = enabled; MaxRadius = maxRadius; CellMeters = cellMeters; MaxSeconds = maxSeconds; MaxDistance = maxDistance; MaxSlopeDegrees = maxSlopeDegrees; DangerBufferMeters = dangerBufferMeters; PerceptionMeters = perceptionMeters; ReturnReserveSeconds = returnReserveSeconds;
        }
        public bool Enabled { get; } public double MaxRadius { get; } public double CellMeters { get; } public double MaxSeconds { get; } public double MaxDistance { get; } public double MaxSlopeDegrees { get; }
        public double DangerBufferMeters { get; } public double PerceptionMeters { get; } public double ReturnReserveSeconds { get; }
    }

    /// <summary>
    /// Equality compares both coordinates. Ordering is by X, then by Z, which is the canonical
    /// order the codec demands for stored cells.
    /// </summary>
    public readonly struct ExplorationCell : IEquatable<ExplorationCell>, IComparable<ExplorationCell>
    {
        public ExplorationCell(int x, int z) { X = x; Z = z; }
        public int X { get; } public int Z { get; }
        public bool Equals(ExplorationCell other) { return X == other.X && Z == other.Z; }
        public override bool Equals(object obj) { return obj is ExplorationCell other && Equals(other); }
        /// <summary>
        /// unchecked keeps the multiply from throwing when the project is built with overflow
        /// checking on.
        /// </summary>
        public override int GetHashCode() { return unchecked(X * 397 ^ Z); }
        public int CompareTo(ExplorationCell other) { int c = X.CompareTo(other.X); return c == 0 ? Z.CompareTo(other.Z) : c; }
        /// <summary>
        /// Only x and z are used, with y checked as 0. Floor sends negative coordinates to the cell
        /// below zero: x = -1 with 32 m cells gives -1, and x = 31.9 gives 0. With positions
        /// limited to 50000 and cells at least 16 m, indices stay within plus or minus 3125, so the
        /// checked casts cannot overflow.
        /// </summary>
        public static ExplorationCell At(double x, double z, double meters) { if (!ExplorationIslandRules.Position(x, 0, z) || !ExplorationIslandRules.Range(meters, 16, 64)) throw new ArgumentException("Invalid cell position"); return new ExplorationCell(checked((int)Math.Floor(x / meters)), checked((int)Math.Floor(z / meters))); }
    }

    /// <summary>
    /// Terrain sample for one cell, with loaded defaulting to true and the flags defaulting to
    /// false.
    /// </summary>
    public readonly struct ExplorationCellFact
    {
        public ExplorationCellFact(long worldUid, ExplorationCell cell, long ticks, double height, double slope, bool loaded = true, bool water = false, bool danger = false, uint observedBiome = 0)
        { WorldUid = worldUid; Cell = cell; ObservedTicks = ticks; Height = height; SlopeDegrees = slope; Loaded = loaded; Water = water; Danger = danger; ObservedBiome = observedBiome; }
        public long WorldUid { get; } public ExplorationCell Cell { get; } public long ObservedTicks { get; } public double Height { get; } public double SlopeDegrees { get; }
        public bool Loaded { get; } public bool Water { get; } public bool Danger { get; } public uint ObservedBiome { get; }
    }

    /// <summary>
    /// Snapshot from one tick. Its world, npc, commander and command fields carry the same mission
    /// identity that the codec compares on decode.
    /// </summary>
    public readonly struct ExplorationObservation
    {
        public ExplorationObservation(long world, string npc, long commander, string command, long ticks, double x, double y, double z, bool positionConfirmed = true, bool threat = false, bool hungry = false, bool overweight = false, bool night = false, bool newCommand = false, bool baseChanged = false)
        { WorldUid = world; NpcId = npc; Commander = commander; CommandId = command; NowTicks = ticks; X = x; Y = y; Z = z; PositionConfirmed = positionConfirmed; Threat = threat; Hungry = hungry; Overweight = overweight; Night = night; NewCommand = newCommand; BaseChanged = baseChanged; }
        public long WorldUid { get; } public string NpcId { get; } public long Commander { get; } public string CommandId { get; } public long NowTicks { get; } public double X { get; } public double Y { get; } public double Z { get; }
        public bool PositionConfirmed { get; } public bool Threat { get; } public bool Hungry { get; } public bool Overweight { get; } public bool Night { get; } public bool NewCommand { get; } public bool BaseChanged { get; }
    }

    public readonly struct ExplorationFindingReceipt
    {
        public ExplorationFindingReceipt(long world, string npc, long commander, string command, int placeId, long ticks, bool loaded, bool visible)
        { WorldUid = world; NpcId = npc; Commander = commander; CommandId = command; PlaceId = placeId; ObservedTicks = ticks; Loaded = loaded; Visible = visible; }
        public long WorldUid { get; } public string NpcId { get; } public long Commander { get; } public string CommandId { get; } public int PlaceId { get; } public long ObservedTicks { get; } public bool Loaded { get; } public bool Visible { get; }
    }

    /// <summary>
    /// The constructor is internal, so findings are created only inside this assembly, for example
    /// by the codec when it rebuilds them from a blob.
    /// </summary>
    public sealed class ExplorationFinding
    {
        internal ExplorationFinding(int id, ObservedPlaceKind kind, string detail, float x, float y, float z, long ticks, bool fresh)
        { PlaceId = id; Kind = kind; Detail = detail; X = x; Y = y; Z = z; ObservedTicks = ticks; NewlyObserved = fresh; }
        public int PlaceId { get; } public ObservedPlaceKind Kind { get; } public string Detail { get; } public float X { get; } public float Y { get; } public float Z { get; }
        public long ObservedTicks { get; } public bool NewlyObserved { get; }
    }

    public readonly struct ExplorationIslandDecision
    {
        internal ExplorationIslandDecision(ExplorationIslandDecisionKind kind, ExplorationIslandReason reason, ExplorationCell cell, double x, double y, double z) { Kind = kind; Reason = reason; Cell = cell; X = x; Y = y; Z = z; }
        public ExplorationIslandDecisionKind Kind { get; } public ExplorationIslandReason Reason { get; } public ExplorationCell Cell { get; } public double X { get; } public double Y { get; } public double Z { get; }
        /// <summary>
        /// These two properties are constant for every decision kind: each decision is advice and
        /// none grants permission.
        /// </summary>
        public bool IsAdviceOnly { get { return true; } }
        public bool GrantsPermission { get { return false; } }
        /// <summary>
        /// Only walk and return advice need a fresh loaded probe, and corridor proof follows
        /// exactly the same rule.
        /// </summary>
        public bool RequiresFreshLoadedProbe { get { return Kind == ExplorationIslandDecisionKind.WalkAdvice || Kind == ExplorationIslandDecisionKind.ReturnAdvice; } }
        public bool RequiresRuntimeCorridorProof { get { return RequiresFreshLoadedProbe; } }
    }
}
