/*
 * Defines vector and quaternion value types, per-prefab templates and their catalog, the building
 * model and its run options, and the report types. A model holds pieces by id and prefab, and the
 * prefab names a template in the model's catalog. The template supplies role, colliders, cost and
 * the environmental flags. The report holds one StructurePieceResult per piece, plus suggestions,
 * facts, stage results and totals. Lookups by id in both the model and the report are linear and
 * return the first match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// A pure description of a building: plain data, no engine types.
// Coordinates are Y up, yaw in degrees about Y.

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// A mutable value type: copies are independent, so changing a field on a copy leaves the
    /// original alone.
    /// </summary>
    public struct StructureVec3
    {
        public float X;
        public float Y;
        public float Z;

        public StructureVec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Zero and Up build a new value on each read.
        /// </summary>
        public static StructureVec3 Zero { get { return new StructureVec3(0.0f, 0.0f, 0.0f); } }
        public static StructureVec3 Up { get { return new StructureVec3(0.0f, 1.0f, 0.0f); } }

        public static StructureVec3 operator +(StructureVec3 a, StructureVec3 b) { return new StructureVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static StructureVec3 operator -(StructureVec3 a, StructureVec3 b) { return new StructureVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        /// <summary>
        /// Scaling works only with the float on the right; there is no float-times-vector overload.
        /// </summary>
        public static StructureVec3 operator *(StructureVec3 a, float s) { return new StructureVec3(a.X * s, a.Y * s, a.Z * s); }

        public float Dot(StructureVec3 o) { return X * o.X + Y * o.Y + Z * o.Z; }

        /// <summary>
        /// The squares are summed in float and then widened to double for the square root. A NaN in
        /// any component gives NaN.
        /// </summary>
        public float Length
        {
            get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        public static float Distance(StructureVec3 a, StructureVec3 b)
        {
            return (a - b).Length;
        }

        /// <summary>
        /// False if any component is NaN or infinite.
        /// </summary>
        public bool IsFinite
        {
            get { return !float.IsNaN(X) && !float.IsInfinity(X) && !float.IsNaN(Y) && !float.IsInfinity(Y) && !float.IsNaN(Z) && !float.IsInfinity(Z); }
        }

        /// <summary>
        /// Each component is rounded to at most three decimals using the invariant culture, so the
        /// text is the same on every locale. For example, (1.23456, 0, -2) prints as (1.235, 0,
        /// -2).
        /// </summary>
        public override string ToString()
        {
            return "(" + X.ToString("0.###", CultureInfo.InvariantCulture) + ", "
                + Y.ToString("0.###", CultureInfo.InvariantCulture) + ", "
                + Z.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>Unit quaternion.</summary>
    public struct StructureQuat
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        /// <summary>
        /// Does not normalize. Rotate is a pure rotation only for a unit quaternion.
        /// </summary>
        public StructureQuat(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static StructureQuat Identity { get { return new StructureQuat(0.0f, 0.0f, 0.0f, 1.0f); } }

        /// <summary>Builds the rotation from angles in degrees.</summary>
        public static StructureQuat Euler(float pitchX, float yawY, float rollZ)
        {
            // Dividing by 360 instead of 180 converts to radians and halves the angle in one step,
            // because quaternion components use half angles. Yaw 90 gives y = π/4 and the result
            // (0, 0.7071, 0, 0.7071).
            var x = pitchX * Math.PI / 360.0;
            var y = yawY * Math.PI / 360.0;
            var z = rollZ * Math.PI / 360.0;

            var sinX = Math.Sin(x);
            var cosX = Math.Cos(x);
            var sinY = Math.Sin(y);
            var cosY = Math.Cos(y);
            var sinZ = Math.Sin(z);
            var cosZ = Math.Cos(z);

            // These terms equal the product of the yaw, pitch and roll quaternions in that order.
            // Under Rotate, roll is therefore applied first, then pitch, then yaw.
            return new StructureQuat(
                (float)(cosY * sinX * cosZ + sinY * cosX * sinZ),
                (float)(sinY * cosX * cosZ - cosY * sinX * sinZ),
                (float)(cosY * cosX * sinZ - sinY * sinX * cosZ),
                (float)(cosY * cosX * cosZ + sinY * sinX * sinZ));
        }

        public static StructureQuat Yaw(float degrees)
        {
            return Euler(0.0f, degrees, 0.0f);
        }

        /// <summary>
        /// Hamilton product. (a * b).Rotate(v) applies b first, then a.
        /// </summary>
        public static StructureQuat operator *(StructureQuat a, StructureQuat b)
        {
            return new StructureQuat(
                a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        public StructureVec3 Rotate(StructureVec3 v)
        {
            // Standard q * v * q^-1 for a unit quaternion.
            var ax = 2.0f * (Y * v.Z - Z * v.Y);
            var ay = 2.0f * (Z * v.X - X * v.Z);
            var az = 2.0f * (X * v.Y - Y * v.X);

            // With t = 2(q × v) computed above, the result is v + W·t + q × t, which needs no
            // inverse. For example, Yaw(90) turns (1, 0, 0) into (0, 0, -1).
            return new StructureVec3(
                v.X + W * ax + (Y * az - Z * ay),
                v.Y + W * ay + (Z * ax - X * az),
                v.Z + W * az + (X * ay - Y * ax));
        }
    }

    /// <summary>An oriented box, in the local frame of the piece that owns it.</summary>
    public sealed class StructureBox
    {
        public StructureVec3 Center;
        public StructureVec3 Size;
        /// <summary>
        /// Starts at identity because a default struct is all zeros, which is not a unit
        /// quaternion. StructureSolid and StructurePiece do the same.
        /// </summary>
        public StructureQuat Rotation = StructureQuat.Identity;

        public StructureBox()
        {
        }

        /// <summary>
        /// Builds an axis-aligned box; Rotation stays identity.
        /// </summary>
        public StructureBox(float cx, float cy, float cz, float sx, float sy, float sz)
        {
            Center = new StructureVec3(cx, cy, cz);
            Size = new StructureVec3(sx, sy, sz);
        }
    }

    /// <summary>One line of a cost: an item and how many of it.</summary>
    public sealed class StructureCostLine
    {
        public string Item = "";
        public int Amount;

        public StructureCostLine()
        {
        }

        public StructureCostLine(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }
    }

    /// <summary>One kind of building piece.</summary>
    public sealed class StructurePieceTemplate
    {
        /// <summary>
        /// StructureCatalog stores the template under this key, and Add rejects it when empty.
        /// </summary>
        public string Prefab = "";

        public StructureRole Role;
        public StructureMaterial Material;

        public StructureVec3 Footprint;

        /// <summary>
        /// HasWearNTear, Supports, SupportWear and RainWear start true; every other flag starts
        /// false.
        /// </summary>
        public bool HasWearNTear = true;
        public float MaxHealth;
        public bool Supports = true;
        public bool SupportWear = true;
        public bool GroundOnly;
        public bool GroundPiece;
        public bool AllowedInDungeons;

        /// <summary>
        /// The list reference is readonly, but its contents can still be changed.
        /// </summary>
        public readonly List<StructureBox> Colliders = new List<StructureBox>();

        public bool ForceCorrectComCalculation;
        public StructureVec3 ComOffset;
        public float RoofCheckOffset;

        public bool HasRoofCheckPoint;
        public StructureVec3 RoofCheckPoint;
        public bool RainWear = true;
        public float SmokeTestRadius;
        public StructureVec3 SmokePoint;
        public bool Leaky;

        public bool HasBedSpawnPoint;
        public StructureVec3 BedSpawnPoint;

        public float FireCoverCheckOffset;
        public bool FireDisableCoverCheck;
        public float HeatRadius;

        public float Comfort;
        public string ComfortGroup = "";

        public readonly List<StructureCostLine> Cost = new List<StructureCostLine>();
        public bool RequiresRoof;
        public bool RequiresFire;
        public bool NeedsOpenSky;
    }

    /// <summary>Templates keyed by the prefab's own name.</summary>
    public sealed class StructureCatalog : IStructureCatalog
    {
        /// <summary>
        /// Ordinal comparer: prefab names match case-sensitively and without regard to culture.
        /// </summary>
        readonly Dictionary<string, StructurePieceTemplate> items =
            new Dictionary<string, StructurePieceTemplate>(StringComparer.Ordinal);

        public int Count { get { return items.Count; } }

        /// <summary>
        /// Throws on a null template or an empty prefab. A second template with the same prefab
        /// silently replaces the first. Returns the catalog so calls can be chained.
        /// </summary>
        public StructureCatalog Add(StructurePieceTemplate template)
        {
            if (template == null || String.IsNullOrEmpty(template.Prefab))
            {
                throw new ArgumentException("A template needs a prefab name");
            }

            items[template.Prefab] = template;
            return this;
        }

        /// <summary>
        /// A null prefab returns false here instead of reaching the dictionary, which would throw.
        /// </summary>
        public bool TryGet(string prefab, out StructurePieceTemplate template)
        {
            StructurePieceTemplate found;
            if (prefab != null && items.TryGetValue(prefab, out found))
            {
                template = found;
                return true;
            }

            template = null;
            return false;
        }

        /// <summary>
        /// Returns the dictionary's live key collection, so adding to the catalog while enumerating
        /// it throws.
        /// </summary>
        public IEnumerable<string> Prefabs
        {
            get { return items.Keys; }
        }
    }

    /// <summary>Flat ground at one height.</summary>
    public sealed class StructureFlatTerrain : IStructureTerrain
    {
        public float Height;

        public StructureFlatTerrain(float height)
        {
            Height = height;
        }

        /// <summary>
        /// Ignores x and z; every point has the same height.
        /// </summary>
        public float HeightAt(float x, float z)
        {
            return Height;
        }
    }

    /// <summary>Something that is not a piece but still carries weight.</summary>
    public sealed class StructureSolid
    {
        public string Id = "";
        public StructureVec3 Center;
        public StructureVec3 Size;
        public StructureQuat Rotation = StructureQuat.Identity;
    }

    /// <summary>One piece to judge: where it stands, what it is, which way it faces.</summary>
    public sealed class StructurePiece
    {
        public string Id = "";
        public string Prefab = "";
        public StructureVec3 Position;
        public StructureQuat Rotation = StructureQuat.Identity;

        /// <summary>The piece exists as built, not as a candidate of the planner.</summary>
        public bool Existing;

        /// <summary>The piece's own engine reading; NaN when unknown.</summary>
        public float ObservedSupport = float.NaN;
        /// <summary>
        /// Starts at 1, full health.
        /// </summary>
        public float HealthRatio = 1.0f;

        public StructurePiece()
        {
        }

        public StructurePiece(string id, string prefab, StructureVec3 position, StructureQuat rotation)
        {
            Id = id;
            Prefab = prefab;
            Position = position;
            Rotation = rotation;
        }

        /// <summary>
        /// A shallow copy. Every field is a string or a value type, so the copy shares nothing
        /// mutable with the original.
        /// </summary>
        public StructurePiece Clone()
        {
            return (StructurePiece)MemberwiseClone();
        }
    }

    /// <summary>What the surroundings contribute: biome, and how much of the day rain is falling.</summary>
    public sealed class StructureClimate
    {
        public StructureBiome Biome = StructureBiome.Meadows;

        /// <summary>In [0, 1].</summary>
        public float RainFraction = 0.25f;
    }

    /// <summary>A building and its surroundings, as plain data.</summary>
    public sealed class StructureModel
    {
        public readonly List<StructurePiece> Pieces = new List<StructurePiece>();
        public readonly List<StructureSolid> Solids = new List<StructureSolid>();
        /// <summary>
        /// Compares ids ordinally; adding an id that is already present has no effect.
        /// </summary>
        public readonly HashSet<string> GroundedIds = new HashSet<string>(StringComparer.Ordinal);
        public StructureClimate Climate = new StructureClimate();

        public readonly List<StructureVec3> InteriorPoints = new List<StructureVec3>();

        /// <summary>
        /// Terrain starts null unless the constructor is given one, while Catalog starts as an
        /// empty StructureCatalog. The two-argument constructor can set either one to null.
        /// </summary>
        public IStructureTerrain Terrain;
        public IStructureCatalog Catalog = new StructureCatalog();

        public StructureModel()
        {
        }

        public StructureModel(IStructureCatalog catalog, IStructureTerrain terrain)
        {
            Catalog = catalog;
            Terrain = terrain;
        }

        /// <summary>
        /// Checks for neither null nor duplicate ids. Returns the model for chaining.
        /// </summary>
        public StructureModel Add(StructurePiece piece)
        {
            Pieces.Add(piece);
            return this;
        }

        /// <summary>
        /// Returns the first piece with an equal Id, or null.
        /// </summary>
        public StructurePiece Find(string id)
        {
            foreach (var piece in Pieces)
            {
                if (piece.Id == id)
                {
                    return piece;
                }
            }

            return null;
        }
    }

    /// <summary>How a model is run.</summary>
    public sealed class StructureOptions
    {
        /// <summary>Judge the structure as it would be built up element by element as well as whole.</summary>
        public bool CheckEveryStage;

        /// <summary>No piece of the configuration, or of any stage of it, may collapse or tip over.</summary>
        public bool NoBuildingFall;

        public bool Suggest = true;
        public int MaximumSuggestions = 8;

        public bool IncludeRainModel = true;

        public bool IncludeFunctionalFacts = true;

        public bool Greedy = true;
        public int MaximumMilliseconds = 250;

        public float SafetyMargin = 1.3f;
    }

    /// <summary>One piece after the model has run: how much, how close, and who else carries it.</summary>
    public sealed class StructurePieceResult
    {
        public int Index;
        public string Id = "";
        public string Prefab = "";
        public StructureMaterial Material;

        public float Support;
        public float MinSupport;
        public float MaxSupport;
        /// <summary>
        /// Support 12 with minimum 10 gives Margin 2 and Ratio 1.2.
        /// </summary>
        public float Margin
        {
            get { return Support - MinSupport; }
        }

        public float Ratio
        {
            // A zero or negative minimum gives positive infinity instead of dividing by it.
            get { return MinSupport > 0.0f ? Support / MinSupport : float.PositiveInfinity; }
        }

        public readonly List<string> SupportedBy = new List<string>();

        public bool Grounded;
        public StructureVerdict Verdict;
        public StructureReason Reason;
        public string ReasonKey
        {
            get { return StructureTexts.ReasonKey(Reason); }
        }

        public bool HasRoof;
        public bool RainExposed;
        public int Dependents;

        public float SupportColor = -1.0f;

        public int CollapseSweep = -1;

        public bool TerrainContact;
        public bool SolidContact;
    }

    /// <summary>An edit that would help the structure.</summary>
    public sealed class StructureSuggestion
    {
        public StructureSuggestionKind Kind;
        public StructureVec3 Position;
        public float Yaw;
        public string Prefab = "";
        public string ReplacementPrefab = "";

        public float SupportGain;
        public int Priority;

        public string ForPieceId = "";

        public readonly List<StructureCostLine> Cost = new List<StructureCostLine>();

        public string Key
        {
            get { return StructureTexts.SuggestionKey(Kind); }
        }
    }

    /// <summary>One checked fact about the structure or a piece of it.</summary>
    public sealed class StructureFact
    {
        public StructureFactKind Kind;
        public string Key = "";
        public bool Satisfied;
        public float Value;

        /// <summary>The piece the fact belongs to, or empty for the whole structure.</summary>
        public string PieceId = "";
    }

    public sealed class StructureStageResult
    {
        /// <summary>How many pieces of the original list this stage holds.</summary>
        public int PieceCount;
        public StructureVerdict Verdict;

        /// <summary>Index into this configuration's own piece list, or -1.</summary>
        public int FirstFailingIndex = -1;
    }

    public sealed class StructureReport
    {
        public StructureVerdict Verdict;
        public StructureReason FirstFailingReason;
        public string FirstFailingKey
        {
            get { return StructureTexts.ReasonKey(FirstFailingReason); }
        }

        public readonly List<StructurePieceResult> Pieces = new List<StructurePieceResult>();

        /// <summary>Index into Pieces, or -1 for the structure as a whole.</summary>
        public int FirstFailingIndex = -1;
        public string FirstFailingId = "";

        public readonly List<StructureSuggestion> Suggestions = new List<StructureSuggestion>();
        public readonly List<StructureFact> Facts = new List<StructureFact>();
        public readonly List<StructureStageResult> Stages = new List<StructureStageResult>();

        public readonly List<StructureCostLine> TotalCost = new List<StructureCostLine>();

        public float HoursToRainFloor = float.PositiveInfinity;

        public int RoofedPieces;
        public int RainExposedPieces;
        public float RoofCoverage;

        public float SafetyMargin;

        /// <summary>
        /// Unsafe is rejected here as well as Collapses.
        /// </summary>
        public bool Accepted
        {
            get { return Verdict == StructureVerdict.Stable; }
        }

        /// <summary>
        /// Returns the first result with an equal Id, or null. StructureComparer relies on null to
        /// mark a piece Missing.
        /// </summary>
        public StructurePieceResult Result(string id)
        {
            foreach (var piece in Pieces)
            {
                if (piece.Id == id)
                {
                    return piece;
                }
            }

            return null;
        }
    }
}
