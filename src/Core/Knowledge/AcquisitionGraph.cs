using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
  /// <summary>One way to obtain a node.</summary>
  public sealed class AcquisitionRoute
  {    public AcquisitionRoute( RouteKind kind, string source, string via,
      IEnumerable<RouteRequirement> requirements, IEnumerable<PlaceHint> hints,
             IEnumerable<string> locations, IEnumerable<string> chain,
      DangerLevel danger, double yield, double cost, bool complete,
      bool noKnownPlace, bool inLocation = false )
    {
      Kind = kind;
      Source = source;
      Via = via;
      Requirements = Ro.List( requirements );
      Hints = Ro.List( hints );
      Locations = Ro.List( locations );
      Chain = Ro.List( chain );
      Danger = danger;
      Yield = yield;
      Cost = cost;
      Complete = complete;
      NoKnownPlace = noKnownPlace;
      InLocation = inLocation;
    }

    public RouteKind Kind { get; }

    /// <summary>How the node grows or where it occurs.</summary>
    public string Source { get; }

    /// <summary>The producing piece or creature, when there is one.</summary>
    public string Via { get; }

    public IReadOnlyList<RouteRequirement> Requirements { get; }

    /// <summary>Places where the node may be found.</summary>
    public IReadOnlyList<PlaceHint> Hints { get; }

    /// <summary>Biome names where source data places the node.</summary>
    public IReadOnlyList<string> Locations { get; }

    /// <summary>Piece ids chosen to obtain the node through pieces.</summary>
    public IReadOnlyList<string> Chain { get; }

    public DangerLevel Danger { get; }

    /// <summary>Expected units obtained per repetition of this route.</summary>
    public double Yield { get; }

    /// <summary>Route-local abstract cost; smaller is better.</summary>
    public double Cost { get; }

    public bool Complete { get; }

    /// <summary>No known hint or location to search.</summary>
    public bool NoKnownPlace { get; }

    /// <summary>True when the node is obtained inside a location.</summary>
    public bool InLocation { get; }

    /// <summary>Position of the route among the node's routes.</summary>
    public int Rank { get; internal set; }

    /// <summary>True for location loot and location pickups.</summary>
    public bool OneShot => Kind == RouteKind.LocationLoot || Kind == RouteKind.LocationPickup;

  }

  /// <summary>One node of the acquisition DAG and its ranked routes.</summary>
  public sealed class AcquisitionNode
  {    internal AcquisitionNode( string id, NodeSubject subject, NodeState state )
    {
      Id = id;
      Subject = subject;
      State = state;
    }

    public string Id { get; }
    public NodeSubject Subject { get; }
    public NodeState State { get; internal set; }
    /// <summary>
    /// The prefix keeps an item and a piece with the same id apart in the index, e.g. item "Wood"
    /// becomes "item:Wood". Every subject other than Item gets the "piece:" prefix.
    /// </summary>
    public string Key => ( Subject == NodeSubject.Item ? "item:" : "piece:" ) + Id;

    /// <summary>Routes in Rank order.</summary>
    public IReadOnlyList<AcquisitionRoute> Routes { get; internal set; } = Ro.List<AcquisitionRoute>( null );
    /// <summary>
    /// Starts at positive infinity, so a node with no costed route compares worse than any finite
    /// route cost.
    /// </summary>
    public double Cost { get; internal set; } = double.PositiveInfinity;

    /// <summary>Routes withheld beyond MaximumRoutesPerNode.</summary>
    public int OmittedRoutes { get; internal set; }

    /// <summary>
    /// Relies on Routes being in Rank order so that index 0 is the best route; null when there are
    /// no routes.
    /// </summary>
    public AcquisitionRoute Best => Routes.Count > 0 ? Routes[ 0 ] : null;
    /// <summary>
    /// Only the Resolved state counts, even when routes are present.
    /// </summary>
    public bool Obtainable => State == NodeState.Resolved;
  }

  /// <summary>Resource limits applied to acquisition derivation.</summary>
  public sealed class KnowledgeBudget
  {    public KnowledgeBudget( int maximumNodes = 300, int maximumDepth = 14,
      int maximumRoutesPerNode = 6, int maximumWork = 200000,
      int maximumToolCandidates = 1 )
    {
      // Values are stored unchecked; Valid reports whether they fall within range.
      MaximumNodes = maximumNodes;
      MaximumDepth = maximumDepth;
      MaximumRoutesPerNode = maximumRoutesPerNode;
      MaximumWork = maximumWork;
      MaximumToolCandidates = maximumToolCandidates;
    }

    /// <summary>
    /// Mirrors the constructor defaults, so a change to one should be made to both.
    /// </summary>
    public static readonly KnowledgeBudget Default = new KnowledgeBudget( 300, 14, 6, 200000, 1 );

    public int MaximumNodes { get; }
    public int MaximumDepth { get; }
    public int MaximumRoutesPerNode { get; }
    public int MaximumWork { get; }
    public int MaximumToolCandidates { get; }

    /// <summary>True when every budget is inside the documented range.</summary>
    public bool Valid =>
      MaximumNodes >= 1 && MaximumNodes <= 5000 &&
      MaximumDepth >= 1 && MaximumDepth <= 64 &&
      MaximumRoutesPerNode >= 1 && MaximumRoutesPerNode <= 32 &&
      MaximumWork >= 10 && MaximumWork <= 5000000 &&
      MaximumToolCandidates >= 1 && MaximumToolCandidates <= 16;
  }

  /// <summary>A bounded derivation from root item to source-grounded leaves.</summary>
  public sealed class AcquisitionGraph : KnowledgeResult
  {
    /// <summary>
    /// Keyed by AcquisitionNode.Key, so item and piece lookups share one map.
    /// </summary>
    readonly Dictionary<string, AcquisitionNode> index;

    internal AcquisitionGraph( string root, IReadOnlyList<AcquisitionNode> nodes,
      bool truncated, int work, IEnumerable<string> cycles,
      KnowledgeStatus status, KnowledgeUnknown why, string detail )
    {
      Root = root;
      Nodes = nodes;
      Truncated = truncated;
      WorkUsed = work;
      PrunedCycles = Ro.List( cycles );
      // Ordinal comparison is case-sensitive: "item:wood" and "item:Wood" are different keys.
      index = new Dictionary<string, AcquisitionNode>( StringComparer.Ordinal );
      foreach ( AcquisitionNode node in nodes )
        index[ node.Key ] = node;
      Set( status, why, detail );
    }

    /// <summary>
    /// An empty, untruncated graph with zero work and no pruned cycles; its RootNode is null.
    /// </summary>
    internal static AcquisitionGraph Failed( string root, KnowledgeStatus status,
      KnowledgeUnknown why, string detail ) =>
      new AcquisitionGraph( root, Ro.List<AcquisitionNode>( null ), false, 0, new string[ 0 ],
        status, why, detail );

    /// <summary>Root item id.</summary>
    public string Root { get; }

    /// <summary>All derived nodes, root first.</summary>
    public IReadOnlyList<AcquisitionNode> Nodes { get; }
    public bool Truncated { get; }
    public int WorkUsed { get; }

    /// <summary>Node keys pruned for being ancestors (cycle detection).</summary>
    public IReadOnlyList<string> PrunedCycles { get; }

    public AcquisitionNode RootNode
    {
      get
      {
        AcquisitionNode node;
        // When the root item has no node, the first node is used instead, and null is returned
        // when there are no nodes.
        return index.TryGetValue( "item:" + Root, out node ) ? node : ( Nodes.Count > 0 ? Nodes[ 0 ] : null );
      }
    }

    /// <summary>The node for an item, or null when absent.</summary>
    public AcquisitionNode Item( string id )
    {
      AcquisitionNode node;
      // A null id concatenates to "item:" and simply misses, rather than throwing.
      return index.TryGetValue( "item:" + id, out node ) ? node : null;
    }

    /// <summary>The node for a piece, or null when absent.</summary>
    public AcquisitionNode Piece( string id )
    {
      AcquisitionNode node;
      return index.TryGetValue( "piece:" + id, out node ) ? node : null;
    }

    /// <summary>The node a requirement refers to, when it has one.</summary>
    public AcquisitionNode Node( RouteRequirement r ) =>
      r.Subject == NodeSubject.Item ? Item( r.Id ) : Piece( r.Id );
  }
}
