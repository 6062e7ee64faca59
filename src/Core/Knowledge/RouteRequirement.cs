using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
  /// <summary>One requirement on a route. AcquisitionGraph.Node gives the
  /// node the requirement refers to.</summary>
  public sealed class RouteRequirement
  {    public RequirementKind Kind { get; }
    public string Id { get; }
    public int Amount { get; }

    /// <summary>Station level, 0 when not a station requirement.</summary>
    public int Level { get; }

    /// <summary>Alternatives for the requirement.</summary>
    public IReadOnlyList<string> Candidates { get; }

    /// <summary>True when this requirement's node is an ancestor on the
    /// path being expanded.</summary>
    public bool Cyclic { get; }

    /// <summary>True when the requirement's node was not resolved.</summary>
    public bool Unresolved { get; }

    /// <summary>The alternative committed to, empty when none.</summary>
    public string Chosen { get; }

    /// <summary>
    /// Amount defaults to 1 and Level to 0. Subject maps every kind other than Station, Build and
    /// StationExtension to Item, even kinds that HasNode rejects, so check HasNode before calling
    /// AcquisitionGraph.Node.
    /// </summary>
    public RouteRequirement( RequirementKind kind, string id, int amount = 1, int level = 0,
      IEnumerable<string> candidates = null, bool cyclic = false, bool unresolved = false,
      string chosen = "" )
    {
      Kind = kind;
      Id = id;
      Amount = amount;
      Level = level;
      Candidates = Ro.List( candidates );
      Cyclic = cyclic;
      Unresolved = unresolved;
      // Never null, so an empty string is the only way to say that no alternative was committed.
      Chosen = chosen ?? "";
    }

    /// <summary>What a path through AcquisitionGraph must end at: pieces for
    /// stations, building pieces and extensions, items otherwise.</summary>
    public NodeSubject Subject =>
      Kind == RequirementKind.Station || Kind == RequirementKind.Build
        || Kind == RequirementKind.StationExtension
        ? NodeSubject.Piece : NodeSubject.Item;

    /// <summary>True when the requirement names something expansion can
    /// derive further: an ingredient, fuel, an offering, a station, a build
    /// piece or a station extension.</summary>
    public bool HasNode => Kind == RequirementKind.Ingredient
      || Kind == RequirementKind.Fuel
      || Kind == RequirementKind.Offering
      || Kind == RequirementKind.Station
      || Kind == RequirementKind.Build
      || Kind == RequirementKind.StationExtension;
  }
}
