using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Ground level at one height everywhere, never water and never blocked. A request uses it at
    /// height 0 until it is given a real ground.
    /// </summary>
    public sealed class FieldShelterFlatGround : IFieldShelterGround
    {
        public readonly float Height;
        public FieldShelterFlatGround(float height = 0f) { Height = height; }
        public bool TryHeight(float x, float z, out float height) { height = Height; return true; }
        public bool IsWater(float x, float z) { return false; }
        public bool IsBlocked(float x, float z) { return false; }
    }

    public sealed class FieldShelterFuncGround : IFieldShelterGround
    {
        private readonly Func<float, float, float> height;
        private readonly Func<float, float, bool> water;
        private readonly Func<float, float, bool> blocked;
        public FieldShelterFuncGround(Func<float, float, float> height,
            Func<float, float, bool> water = null, Func<float, float, bool> blocked = null)
        { this.height = height; this.water = water; this.blocked = blocked; }
        /// <summary>
        /// A height that is NaN or infinite counts as no ground at that point.
        /// </summary>
        public bool TryHeight(float x, float z, out float h) { h = height(x, z); return !float.IsNaN(h) && !float.IsInfinity(h); }
        /// <summary>
        /// Without a water or blocked test, no point is water or blocked.
        /// </summary>
        public bool IsWater(float x, float z) { return water != null && water(x, z); }
        public bool IsBlocked(float x, float z) { return blocked != null && blocked(x, z); }
    }

    // A building of the camp: what it is, and where it stands relative to the place the camp was
    // set down.
    public sealed class FieldShelterCompanion
    {
        public string Id = "";
        public StructurePieceTemplate Template = new StructurePieceTemplate();
        public float OffsetX, OffsetZ;    // around the place the camp was set down, metres
        public float YawDegrees;
        public bool Covered;               // a roof stands over it
        public double MinCover;            // the least cover that counts as a proper roof over it
    }

    // Where the shelter is put: the workbench keeps its own place and rotation, and every
    // other building is built to match it.
    public sealed class FieldShelterRequest
    {
        public float StationX, StationY, StationZ;
        public float StationYawDegrees;
        public bool HaveNpc;
        public float NpcX, NpcZ;
        public IStructureValidator Validator;
        /// <summary>
        /// Starts null, while the other sets and lists of the request start empty.
        /// </summary>
        public System.Collections.Generic.HashSet<string> KnownPieces;
        public bool BuildRight;
        public bool AlreadyCovered;
        public bool PreferHut;
        // How much of what is under the roof has to be covered.
        public double RequiredCover;
        public bool LockFrame;
        public int LockAxis, LockCross, LockPitch;
        public float LockOriginX, LockOriginZ, LockYawDegrees;
        public bool WideFootprints;
        public bool StationAtCentre;
        public bool RoofOnly;
        public List<FieldShelterCompanion> Companions = new List<FieldShelterCompanion>();
        public StructurePieceTemplate Station = new StructurePieceTemplate();
        public float UseDistance = 2f;
        /// <summary>
        /// NaN by default. Every comparison with NaN is false, so code reading this has to test for
        /// NaN first.
        /// </summary>
        public float WeatherFromDegrees = float.NaN;
        public IArchPieceCatalog Catalog = ArchStockCatalog.Default;
        public IFieldShelterGround Ground = new FieldShelterFlatGround(0f);
        /// <summary>
        /// Item and station ids are matched case-sensitively.
        /// </summary>
        public Dictionary<string, int> Materials = new Dictionary<string, int>(StringComparer.Ordinal);
        public HashSet<string> StationsNearby = new HashSet<string>(StringComparer.Ordinal);
        public bool HammerReady = true;
        public bool AllowWalls = true;
        public int MaximumValidations = 160;

        // The places worth lying down at, relative to the camp.
        public List<FieldShelterRestPoint> RestPoints = new List<FieldShelterRestPoint>();
    }

    public sealed class FieldShelterRestPoint
    {
        public float OffsetX, OffsetZ;
        /// <summary>
        /// Without arguments, the point lies on the place the camp was set down.
        /// </summary>
        public FieldShelterRestPoint() { }
        public FieldShelterRestPoint(float offsetX, float offsetZ) { OffsetX = offsetX; OffsetZ = offsetZ; }
    }
}
