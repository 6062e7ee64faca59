using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One ingredient of a station piece.</summary>
public sealed class StationCost
{
    public string Item = "";
    public int Amount;

    public StationCost()
    { }

    public StationCost(string item, int amount)
    {
        this.Item = item ?? "";
        this.Amount = amount;
    }

    /// <summary>
    /// For example, "Wood" with 0 or 1001 is not valid.
    /// </summary>
    public bool Valid => this.Item.Length is > 0 and <= 96 && this.Amount is >= 1 and <= 1000;

    /// <summary>
    /// For example, "Wood" and 5 give "Woodx5".
    /// </summary>
    public override string ToString() => this.Item + "x" + this.Amount.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// The facts about one piece the companion needs to reason about placing
/// it: what it costs and what decides whether it will place.
/// </summary>
public sealed class StationPieceInfo
{
    public string Prefab = "";
    public string DisplayName = "";

    /// <summary>A station's identity across the pieces that make it up.</summary>
    public string StationId = "";

    /// <summary>True for a crafting station or a smelter.</summary>
    public bool IsStation => this.Kind is StationPieceKind.CraftingStation or StationPieceKind.Smelter;

    public StationPieceKind Kind;
    public List<StationCost> Costs = [];

    /// <summary>
    /// The piece must be placed within this range of a station with this
    /// id or it cannot be built at all.
    /// </summary>
    public string RequiresStationId = "";

    public float MaxStationDistance;

    /// <summary>What this piece grafts a new side onto.</summary>
    public string ExtendsStationId = "";

    public float SpaceRequirement;
    public float BlockRadius;
    public bool Stack;
    public float BuildRange;
    public float ExtraRangePerLevel;
    public bool CraftRequiresRoof;
    public bool CraftRequiresFire;
    public bool SmelterRequiresRoof;
    public int BiomeMask;
    public float Radius;
    public bool EmitsFire;
    public string ToolPrefab = "";
    public bool Enabled = true;
    public bool DlcAvailable = true;

    /// <summary>Why the piece may not be built there, in the hero's words.  Empty when it may be.</summary>
    public string PlacementBlocker = "";

    /// <summary>True if the pack says the piece is built at all here.</summary>
    public bool Buildable => this.Enabled && this.DlcAvailable && this.PlacementBlocker.Length == 0 && this.Costs.Count > 0;

    /// <summary>
    /// Whether the piece is fit to keep: a sane prefab name, at most six
    /// valid costs, an extension that names its station and a finite
    /// distance to it, a station that has an id, and sane ranges.
    /// </summary>
    public bool Valid
    {
        get
        {
            const int maximumCosts = 6;
            // An empty cost list passes here; such a piece is valid but never Buildable.
            if (this.Prefab.Length is 0 or > 96 || this.Costs.Count > maximumCosts || !this.Costs.All(c => c is { Valid: true }))
            {
                return false;
            }

            // An extension must name what it extends and give a positive, finite distance to it.
            if (this.Kind == StationPieceKind.Extension
                && (this.ExtendsStationId.Length == 0 || this.MaxStationDistance <= 0 || float.IsNaN(this.MaxStationDistance) || float.IsInfinity(this.MaxStationDistance)))
            {
                return false;
            }

            return (!this.IsStation || this.StationId.Length > 0)
                && this.BuildRange >= 0
                && this.Radius >= 0
                && !float.IsNaN(this.Radius)
                && !float.IsNaN(this.BuildRange)
                && !float.IsInfinity(this.BuildRange);
        }
    }

    /// <summary>The total unit count across the ingredients, for sorting a recipe simplest-first.</summary>
    public int TotalCostUnits => this.Costs.Sum(c => c.Amount);

    public string Label => this.DisplayName.Length > 0 ? this.DisplayName : this.Prefab;
}

/// <summary>The loaded pieces, for deciding what to suggest.</summary>
public interface IStationCatalog
{
    IReadOnlyList<StationPieceInfo> Pieces { get; }

    StationPieceInfo? Find(string prefab);

    /// <summary>
    /// The piece that IS the station with this id - the clay oven for
    /// "sm:clay_oven".
    /// </summary>
    StationPieceInfo? ForStation(string stationId);

    /// <summary>Everything that can be grafted onto the station with this id.</summary>
    IReadOnlyList<StationPieceInfo> ExtensionsOf(string stationId);

    /// <summary>
    /// The piece the hero named: by prefab, or by the station it is.
    ///
    /// An id that names a piece which is not a station answers for nothing.
    /// A bare id is tried as a "cs:" and then as an "sm:" station id, and
    /// last as a station's prefab in any case; two such prefabs are not
    /// picked between.
    /// </summary>
    StationPieceInfo? Resolve(string id);
}

/// <summary>The pieces of a pack, checked and indexed.</summary>
public sealed class StationCatalog : IStationCatalog
{
    /// <summary>
    /// Pieces past this many in prefab order are rejected.
    /// </summary>
    private const int MaximumPieces = 1024;

    private readonly List<StationPieceInfo> pieces = [];
    private readonly Dictionary<string, StationPieceInfo> byPrefab = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StationPieceInfo> byStation = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<StationPieceInfo>> extensions = new(StringComparer.Ordinal);

    public StationCatalog(IEnumerable<StationPieceInfo> source)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Sorting by prefab makes the cap, the duplicate check and the first-station-per-id choice
        // the same whatever order the source comes in; null pieces sort as an empty prefab, and
        // the stable sort keeps source order among equal prefabs.
        foreach (var piece in source.OrderBy(p => p?.Prefab ?? "", StringComparer.Ordinal))
        {
            // Null, invalid, over the cap, or a prefab already taken: each counts once in
            // Rejected.
            if (piece == null || !piece.Valid || this.pieces.Count >= MaximumPieces || this.byPrefab.ContainsKey(piece.Prefab))
            {
                this.Rejected++;
                continue;
            }

            this.pieces.Add(piece);
            this.byPrefab[piece.Prefab] = piece;
            // The first station in prefab order owns its id; later ones stay in Pieces and under
            // their prefab but ForStation never returns them.
            if (piece.IsStation && !this.byStation.ContainsKey(piece.StationId))
            {
                this.byStation[piece.StationId] = piece;
            }

            if (piece.Kind == StationPieceKind.Extension)
            {
                if (!this.extensions.TryGetValue(piece.ExtendsStationId, out var list))
                {
                    this.extensions[piece.ExtendsStationId] = list = [];
                }

                // Each station's extensions stay in prefab order.
                list.Add(piece);
            }
        }
    }

    /// <summary>How many pieces of the source were not taken.</summary>
    public int Rejected { get; private set; }

    public IReadOnlyList<StationPieceInfo> Pieces => this.pieces;

    public StationPieceInfo? Find(string prefab)
    {
        if (prefab == null || !this.byPrefab.TryGetValue(prefab, out var piece))
        {
            return null;
        }

        return piece;
    }

    public StationPieceInfo? ForStation(string stationId)
    {
        if (stationId == null || !this.byStation.TryGetValue(stationId, out var piece))
        {
            return null;
        }

        return piece;
    }

    public IReadOnlyList<StationPieceInfo> ExtensionsOf(string stationId)
    {
        if (stationId == null || !this.extensions.TryGetValue(stationId, out var list))
        {
            // An unknown or null id gives an empty list, never null.
            return Array.Empty<StationPieceInfo>();
        }

        return list;
    }

    public StationPieceInfo? Resolve(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var text = id.Trim();
        // A prefab match is tried before a station id and, if it is not a station, ends the search
        // with null.
        var piece = this.Find(text) ?? this.ForStation(text);
        if (piece != null)
        {
            return piece.IsStation ? piece : null;
        }

        // An id that already carries a prefix skips the prefixed tries.
        if (!text.StartsWith("cs:", StringComparison.Ordinal) && !text.StartsWith("sm:", StringComparison.Ordinal))
        {
            // A "cs:" station wins when both prefixes exist.
            var station = this.ForStation("cs:" + text) ?? this.ForStation("sm:" + text);
            if (station != null)
            {
                return station;
            }
        }

        // Two results are enough to tell a single match from an ambiguous one.
        var matches = this.pieces
            .Where(p => p.IsStation && string.Equals(p.Prefab, text, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToList();
        return matches.Count == 1 ? matches[0] : null;
    }
}
