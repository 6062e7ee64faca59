using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What one part of a piece needs on top of its placement recipe.</summary>
public sealed class StationMaterialNeed
{
    public string Item = "";
    public int Need;
    public int Have;
    /// <summary>
    /// Never negative: needing 3 and holding 5 leaves 0 missing.
    /// </summary>
    public int Missing => Math.Max(0, this.Need - this.Have);

    public StationMaterialNeed()
    { }

    public StationMaterialNeed(string item, int need, int have)
    {
        // A null item becomes empty so Item is never null.
        this.Item = item ?? "";
        this.Need = need;
        this.Have = have;
    }
}

/// <summary>One placeable part of the plan, in the order it must be built.</summary>
public sealed class StationPlanPart
{
    public int Index;
    public StationPartRole Role;
    /// <summary>
    /// Must be set before Prefab is read, which otherwise throws.
    /// </summary>
    public StationPieceInfo Piece = null!;

    /// <summary>The index of the part this builds ON, or -1 for one standing on the ground.</summary>
    public int ParentIndex = -1;

    /// <summary>Where the part being built on stands, or null for one standing on the ground.</summary>
    public StationStanding? ParentStanding;

    public string Prefab => this.Piece.Prefab;
}

/// <summary>Everything the planner needs to know that is not a piece - the companion's own life.</summary>
public sealed class StationPlanInput
{
    public IStationCatalog Catalog = null!;
    public string Station = "";
    public int Level = 1;
    /// <summary>
    /// Held defaults to nothing held; HasTool and Known have no default and must be set before use.
    /// </summary>
    public Func<string, int> Held = _ => 0;
    public Func<string, bool> HasTool = null!;
    public Func<StationPieceInfo, bool> Known = null!;
    public IReadOnlyList<StationStanding> Standing = [];
    public string Preferred = "";

    /// <summary>The base radius, for reaching the core part.</summary>
    public float BaseRadius;

    /// <summary>Where the hero wants it.  NaN until he has named somewhere.</summary>
    public float AnchorX = float.NaN;
    /// <summary>
    /// Both anchors start as NaN, and NaN never equals itself, so test them with float.IsNaN.
    /// </summary>
    public float AnchorZ = float.NaN;
}

/// <summary>
/// A plan for one station: which piece, which parts, and what materials and
/// tools are still missing.
/// </summary>
public sealed class StationPlan
{
    public StationPlanStatus Status;
    public StationPieceInfo? Target;
    public readonly List<StationPlanPart> Parts = [];
    public readonly List<StationMaterialNeed> Materials = [];
    public readonly List<string> MissingTools = [];

    /// <summary>The level the plan builds to.</summary>
    public int WantedLevel;

    /// <summary>The highest level of the same station already standing, or 0.</summary>
    public int CurrentLevel;

    /// <summary>The station already standing, when AlreadyStanding.</summary>
    public StationStanding? Existing;

    public bool Ready => this.Status == StationPlanStatus.Ready;
    public bool Standing => this.Status == StationPlanStatus.AlreadyStanding;

    /// <summary>True when the companion may go and place it.</summary>
    public bool CanProceed => this.Status is StationPlanStatus.Ready or StationPlanStatus.AlreadyStanding;

    /// <summary>
    /// Shortfalls are summed per item; a surplus of one item never offsets another, so needing 3
    /// with 1 held and needing 2 with 5 held gives 2.
    /// </summary>
    public int MissingUnits => this.Materials.Sum(m => m.Missing);
    /// <summary>
    /// True for a plan with no materials and no tools; any missing tool makes it false even when
    /// every material is held.
    /// </summary>
    public bool MaterialsReady => this.Materials.All(m => m.Missing == 0) && this.MissingTools.Count == 0;
    public int TotalParts => this.Parts.Count;

    /// <summary>A line for the chat: what is still needed or why it cannot be made.</summary>
    public string Reason = "";

    /// <summary>What the plan was asked about.</summary>
    public string Subject = "";
}
