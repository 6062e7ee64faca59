using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One material in a candidate: how many the build needs versus what is to hand.</summary>
    public sealed class ArchMissing
    {
        public string Item = "";
        public int Need;
        public int Have;
        /// <summary>
        /// Clamped at zero: Need 10 with Have 14 lacks 0, Need 10 with Have 4 lacks 6.
        /// </summary>
        public int Lack => Math.Max(0, Need - Have);
    }

    /// <summary>Everything an arch run is allowed to consider, gathered once per trigger.</summary>
    public sealed class ArchRequest
    {
        public ArchKind Kind;
        public int WidthMetres;
        public int DepthMetres;
        public ArchSide Entrance;
        public StructureOptions StructureOptions;
        /// <summary>
        /// int.MaxValue leaves the height effectively uncapped.
        /// </summary>
        public int MaxHeightQ = int.MaxValue;
        public int Announced;
        public bool AllowStationPrelude = true;
        public IArchPieceCatalog Catalog = ArchStockCatalog.Default;

        public IArchTerrain Terrain = new ArchFlatTerrain(0);

        /// <summary>Terrain per attempt; when null every attempt draws <see cref="Terrain"/>.</summary>
        public Func<ArchSpec, IArchTerrain> TerrainFor;
        public ArchBudget Budget = new ArchBudget();
        public IStructureValidator Validator;

        public string StylePreference = "";
        public int Seed;

        public int Candidates = 14;
        public bool CanReinforce = true;
        public string[] Extras = new string[0];
    }

    /// <summary>One candidate at one width (and optionally one scale), whether it was usable or not.</summary>
    public sealed class ArchCandidate
    {
        public ArchBlueprint Blueprint;
        public ArchSpec Spec = new ArchSpec();
        public ArchFacts Facts;
        public ArchStructuralResult Structure;
        public ArchScore Score = new ArchScore();

        public readonly List<ArchMissing> Materials = new List<ArchMissing>();
        public readonly List<string> MissingStations = new List<string>();
        public readonly List<string> UnknownPieces = new List<string>();

        /// <summary>Materials the game will never hand over no matter how much the pouch holds.</summary>
        public readonly List<string> Unobtainable = new List<string>();
        public ArchFailure Failure;

        /// <summary>Why a candidate failed, when it did.</summary>
        public string FailureDetail = "";
        public int Order;
        public bool Obtainable => Unobtainable.Count == 0;

        /// <summary>
        /// An empty Materials list passes, since All is true on an empty sequence.
        /// </summary>
        public bool Affordable => Materials.All(m => m.Lack == 0)
                                  && MissingStations.Count == 0
                                  && UnknownPieces.Count == 0;

        /// <summary>
        /// A missing or unavailable structural result counts as stable, so unchecked candidates are
        /// not rejected for it.
        /// </summary>
        public bool Stable => Structure == null || !Structure.Available || Structure.Stable;

        /// <summary>
        /// Usable ignores Affordable and Obtainable, so a usable candidate may still lack materials
        /// or stations.
        /// </summary>
        public bool Usable => Blueprint != null && Facts != null && Facts.Valid && Stable;

        public double Beauty;

        public int Reinforcements => Structure?.Reinforcements ?? 0;
    }

    /// <summary>The plan: a real build when one fits, otherwise the way the request failed.</summary>
    public sealed class ArchPlan
    {
        public ArchOutcome Outcome;
        public ArchCandidate Best;
        public readonly List<ArchCandidate> Candidates = new List<ArchCandidate>();
        public string Detail = "";
        public readonly List<string> Unobtainable = new List<string>();
        public string Trace = "";

        public ArchFailure DominantFailure;

        public bool SizeAdjusted;

        public int RequestedWidthMetres;
        public int RequestedDepthMetres;

        /// <summary>
        /// Only materials still short on the best candidate; an empty list when there is no best.
        /// </summary>
        public IReadOnlyList<ArchMissing> NeedMaterials =>
            Best?.Materials.Where(m => m.Lack > 0).ToList()
            ?? (IReadOnlyList<ArchMissing>)new List<ArchMissing>();

        /// <summary>
        /// Counts only unusable candidates; usable ones that cannot be afforded are not included.
        /// </summary>
        public int RejectedCount => Candidates.Count(c => !c.Usable);

        public bool Staged;

        public ArchStagePlan Stages;
    }
}
