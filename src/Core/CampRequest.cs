using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a camp plan is asked to work with: where, what, with what, and what to avoid.
    /// </summary>
    public sealed class CampRequest
    {
        public float AnchorX, AnchorZ;
        public float SearchRadius = 25f;
        public CampOptions Options = new CampOptions();
        public IArchPieceCatalog Catalog = ArchStockCatalog.Default;

        /// <summary>
        /// By default the ground is flat at height 0, with no water, blocked or buildable checks.
        /// </summary>
        public ICampGround Ground = new CampFlatGround();
        public IStructureValidator Validator;
        public Dictionary<string, int> Materials = new Dictionary<string, int>(StringComparer.Ordinal);
        public HashSet<string> KnownPieces;
        public int MaximumValidations = 60;
        /// <summary>
        /// A literal 60, not tied to CampMemory.DefaultReuseRadius.
        /// </summary>
        public float ReuseRadius = 60f;
        public bool BuildRight;

        public bool HammerReady = true;
        public List<CampDanger> Dangers = new List<CampDanger>();
        // The camp's own workbench, if it has one.
        public bool HaveBench;
        public float BenchX, BenchY, BenchZ, BenchYawDegrees;
        public List<CampRecord> Camps = new List<CampRecord>();
        // Where the weather comes from.
        public float WeatherFromDegrees = float.NaN;

        // Pieces already standing near the site.
        public List<CampStandingPiece> Standing = new List<CampStandingPiece>();
        // Stations already standing near the site.
        public List<string> StandingStations = new List<string>();

        // Sites to keep away from.
        public List<CampDanger> AvoidSites = new List<CampDanger>();
        public bool AllowReuse = true;

        // What the builder can carry and carries now, and the weight of one unit of a material.
        public float CarryLimitKg;
        public float PackWeightKg;
        public Func<string, float> UnitWeightKg;
    }
}
