using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Plan of a field shelter for an undirected sheltering request. It carries the outcome, the
/// design with its site frame, the build cost, what is missing and the shape and coverage figures.
/// </summary>
public sealed class FieldShelterPlan
{
    public FieldShelterOutcome Outcome;
    /// <summary>
    /// Ordinal keys match item names case-sensitively, so "Wood" and "wood" are tallied separately.
    /// </summary>
    public readonly Dictionary<string, int> Cost = new(System.StringComparer.Ordinal);
    public readonly List<ArchMissing> Missing = new();
    public string MissingStation = "";
    public string RejectedBy = "";
    public ArchBlueprint Blueprint;
    public ArchSiteFrame Frame;
    /// <summary>Shape words describing the design.</summary>
    public string Shape = "";
    public int PieceCount;
    public int PoleCount;
    public int RoofCount;
    public int WallCount;
    public int HalfWallCount;
    public int BeamCount;
    public double Cover;
    public bool CoverOk;
    public double MinSupportRatio;
    public int CandidatesGenerated;
    public int CandidatesValidated;
    public bool StationNeedsFire;
    public float ReliefMetres;
    public string Detail = "";

    /// <summary>
    /// Executable needs both the Ready outcome and a blueprint, so a Ready plan without a
    /// design still cannot be built.
    /// </summary>
    public bool Executable => Outcome == FieldShelterOutcome.Ready && Blueprint != null;
    /// <summary>
    /// A design can exist while the outcome blocks execution, so HasDesign may be true when
    /// Executable is false.
    /// </summary>
    public bool HasDesign => Blueprint != null;

    /// <summary>Total build cost in items.</summary>
    public int CostTotal
    {
        // An empty cost sums to zero.
        get { int t = 0; foreach (var kv in Cost) t += kv.Value; return t; }
    }

    /// <summary>The executable world geometry; empty when there is no design.</summary>
    public IReadOnlyList<ArchWorldPiece> WorldPieces()
        => Blueprint != null ? ArchExport.ToWorld(Blueprint, Frame) : new List<ArchWorldPiece>();
}
