namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One defensive piece already placed near the site.</summary>
public sealed class BaseFortPiece
{
    public BaseFortKind Kind;
    public float X, Y, Z;            // ground metres
    public float Yaw;                // degrees
    public bool Mine;
    public string Prefab = "";
}

/// <summary>One ward near the site and the radius it protects.</summary>
public sealed class BaseFortWard
{
    public float X, Z;
    public bool Mine;
    /// <summary>
    /// A ward protects 32 m unless set otherwise.
    /// </summary>
    public float Radius = 32f;
}

/// <summary>One work station near the site and its use range.</summary>
public sealed class BaseFortStation
{
    public float X, Z;
    public float Range;              // the station's use range, metres
    public string Prefab = "";
}

/// <summary>A fort request: anchor, style, known pieces and materials,
/// plus the pieces, wards and stations already around the site.</summary>
public sealed class BaseFortRequest
{
    /// <summary>Anchor horizontally.</summary>
    public float AnchorX, AnchorZ;
    public BaseFortStyle Style;
    public System.Collections.Generic.ISet<string> KnownPieces;
    /// <summary>Inventory amounts by item name.</summary>
    public System.Collections.Generic.Dictionary<string, int> Materials;
    public readonly System.Collections.Generic.List<BaseFortPiece> Pieces = new System.Collections.Generic.List<BaseFortPiece>();
    public readonly System.Collections.Generic.List<BaseFortWard> Wards = new System.Collections.Generic.List<BaseFortWard>();
    public readonly System.Collections.Generic.List<BaseFortStation> Stations = new System.Collections.Generic.List<BaseFortStation>();
    /// <summary>Dig the outer ditch.</summary>
    public bool WantDitch;
    /// <summary>Commander position, NaN when unknown.</summary>
    public float CommanderX = float.NaN, CommanderZ = float.NaN;
    /// <summary>Where the wall should break, finite when known.</summary>
    public float GateTowardX = float.NaN, GateTowardZ = float.NaN;
}

/// <summary>One structural piece definition -- pivot, footprint, cost and
/// the station it needs.</summary>
public sealed class BaseFortPieceDef
{
    public readonly string Prefab, Station;
    public readonly ArchRole Role;
    public readonly ArchFamily Family;
    public readonly int SizeXQ, SizeYQ, SizeZQ, PivotXQ, PivotYQ, PivotZQ;
    public readonly ArchCost[] Costs;
    /// <summary>
    /// All sizes and pivots are given in quarters of a metre.
    /// </summary>
    public BaseFortPieceDef(string prefab, ArchRole role, ArchFamily family, int sx, int sy, int sz, int px, int py, int pz, string station, params ArchCost[] costs)
    {
        Prefab = prefab; Role = role; Family = family; SizeXQ = sx; SizeYQ = sy; SizeZQ = sz;
        PivotXQ = px; PivotYQ = py; PivotZQ = pz; Station = station; Costs = costs;
    }
    /// <summary>Width of the piece in metres.</summary>
    public float WidthMetres { get { return SizeXQ * 0.25f; } }
    /// <summary>
    /// The stake wall's pivot of 1 quarter is 0.25 m.
    /// </summary>
    public float PivotYMetres { get { return PivotYQ * 0.25f; } }
    public ArchPieceSpec Spec()
    {
        return new ArchPieceSpec(Prefab, Role, Family, SizeXQ, SizeYQ, SizeZQ, PivotXQ, PivotYQ, PivotZQ, Costs, Station, false, 0, 0, 0, 0);
    }
}

/// <summary>
/// The base-fort piece templates.
/// </summary>
public static class BaseFortCatalog
{
    public const string Workbench = "piece_workbench";
    public const string Stonecutter = "piece_stonecutter";

    /// <summary>
    /// Sizes and pivots are in quarters: 8 × 14 × 2 is 2 m wide, 3.5 m tall and 0.5 m deep.
    /// </summary>
    public static readonly BaseFortPieceDef StakeWall = new BaseFortPieceDef("stake_wall", ArchRole.Fence, ArchFamily.Wood, 8, 14, 2, 4, 1, 1, Workbench, new ArchCost("Wood", 4));
    public static readonly BaseFortPieceDef SharpStakes = new BaseFortPieceDef("piece_sharpstakes", ArchRole.Fence, ArchFamily.CoreWood, 7, 3, 6, 4, 0, 4, Workbench, new ArchCost("Wood", 6), new ArchCost("RoundLog", 4));
    public static readonly BaseFortPieceDef Gate = new BaseFortPieceDef("wood_gate", ArchRole.Gate, ArchFamily.Wood, 8, 12, 2, 4, 4, 1, Workbench, new ArchCost("Wood", 12));
    /// <summary>
    /// 16 × 8 × 4 quarters is 4 m × 2 m × 1 m, with the pivot at its centre.
    /// </summary>
    public static readonly BaseFortPieceDef StoneWall = new BaseFortPieceDef("stone_wall_4x2", ArchRole.BaseWall, ArchFamily.Stone, 16, 8, 4, 8, 4, 2, Stonecutter, new ArchCost("Stone", 6));
    public static readonly BaseFortPieceDef StoneBlock = new BaseFortPieceDef("stone_wall_2x1", ArchRole.BaseWall, ArchFamily.Stone, 8, 4, 4, 4, 2, 2, Stonecutter, new ArchCost("Stone", 4));

    /// <summary>
    /// TryGet scans this array in order and returns the first prefab match.
    /// </summary>
    public static readonly BaseFortPieceDef[] All = new[] { StakeWall, SharpStakes, Gate, StoneWall, StoneBlock };

    public static bool TryGet(string prefab, out BaseFortPieceDef def)
    {
        foreach (BaseFortPieceDef d in All) if (d.Prefab == prefab) { def = d; return true; }
        // On a miss, def is StakeWall rather than null, so the return value is the only sign of
        // failure.
        def = StakeWall; return false;
    }

    /// <summary>Whether a prefab is one of the known fortification pieces.</summary>
    public static bool IsFortification(string prefab)
    {
        // This recognises more prefabs than All defines; only the five in All resolve through
        // TryGet.
        return prefab == "stake_wall"
            || prefab == "piece_sharpstakes"
            || prefab == "piece_stakewall_blackwood" || prefab == "piece_dvergr_stake_wall" || prefab == "piece_dvergr_sharpstakes"
            || prefab == "stone_wall_4x2" || prefab == "stone_wall_2x1" || prefab == "stone_wall_1x1"
            || prefab == "wood_gate" || prefab == "iron_grate" || prefab == "darkwood_gate"
            || prefab == "wood_fence" || prefab == "wood_fence_gate";
    }
}

/// <summary>One piece of a line module.</summary>
public sealed class BaseFortModulePiece
{
    public float Along;              // metres along from the slot border
    public float Up;                 // metres above the ground
    /// <summary>
    /// A module piece defaults to a stake wall.
    /// </summary>
    public BaseFortPieceDef Def = BaseFortCatalog.StakeWall;
}

/// <summary>One wall slot with its outward side, kind, gap case and
/// ground samples.</summary>
public sealed class BaseFortSlot
{
    public int Index, Side;
    public BaseFortSlotKind Kind;
    public BaseFortGap Gap;
    public float LocalX, LocalZ;     // re-centred offsets of the border midpoint
    public float X, Z;               // middle of the border, absolute
    public float Footing;            // ground under the border, metres
    public float Rise;               // ground drop inward of the border, metres
    public readonly System.Collections.Generic.List<BaseFortModulePiece> Pieces = new System.Collections.Generic.List<BaseFortModulePiece>();
}

/// <summary>The planned outer ditch: a chain of terrain points.</summary>
public sealed class BaseFortDitch
{
    public readonly System.Collections.Generic.List<FarmPoint> Points = new System.Collections.Generic.List<FarmPoint>();
    /// <summary>Points that were not carved.</summary>
    public int Skipped;
}

/// <summary>
/// The planned fort: a centre, half extents HalfX and HalfZ in metres, its wall slots, costs,
/// shortfalls and any named refusal.
/// </summary>
public sealed class BaseFortPlan
{
    public BaseFortStyle Style;
    public float CenterX, CenterZ, YawDegrees, HalfX, HalfZ, Module;
    public int BasePieces;
    public readonly System.Collections.Generic.List<BaseFortSlot> Slots = new System.Collections.Generic.List<BaseFortSlot>();
    /// <summary>
    /// Cost and Missing are keyed by item name, compared ordinally.
    /// </summary>
    public readonly System.Collections.Generic.Dictionary<string, int> Cost = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
    public readonly System.Collections.Generic.Dictionary<string, int> Missing = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
    public readonly System.Collections.Generic.Dictionary<BaseFortGap, int> Gaps = new System.Collections.Generic.Dictionary<BaseFortGap, int>();
    public int GateIndex = -1;
    /// <summary>
    /// A GateIndex of -1 or beyond the slot list reads as South; otherwise the slot's Side is cast
    /// straight to ArchSide.
    /// </summary>
    public ArchSide GateSide { get { return GateIndex < 0 || GateIndex >= Slots.Count ? ArchSide.South : (ArchSide)Slots[GateIndex].Side; } }
    public BaseFortDitch Ditch;
    public bool WardBase;
    /// <summary>Named refusal, or None.</summary>
    public BaseFortRefusal Refusal;
    /// <summary>
    /// A plan is usable only when no refusal is named.
    /// </summary>
    public bool Ok { get { return Refusal == BaseFortRefusal.None; } }
    public int WallSlots { get { int n = 0; foreach (BaseFortSlot s in Slots) if (s.Kind == BaseFortSlotKind.Wall) n++; return n; } }
    public int CoveredSlots { get { int n = 0; foreach (BaseFortSlot s in Slots) if (s.Kind == BaseFortSlotKind.Covered) n++; return n; } }
    public int GapSlots { get { int n = 0; foreach (BaseFortSlot s in Slots) if (s.Kind == BaseFortSlotKind.Gap) n++; return n; } }
    /// <summary>
    /// Only wall and gate slots add pieces; modules on covered or gap slots are not counted.
    /// </summary>
    public int PieceCount { get { int n = 0; foreach (BaseFortSlot s in Slots) if (s.Kind == BaseFortSlotKind.Wall || s.Kind == BaseFortSlotKind.Gate) n += s.Pieces.Count; return n; } }
    public float WidthMetres { get { return HalfX * 2f; } }
    public float DepthMetres { get { return HalfZ * 2f; } }
    /// <summary>
    /// This is twice width plus depth: half extents 10 and 6 give 64 m.
    /// </summary>
    public float PerimeterMetres { get { return 4f * (HalfX + HalfZ); } }
    public string Detail = "";
}
