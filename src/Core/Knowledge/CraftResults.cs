using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
  /// <summary>One extension that may fit a station.</summary>
  public sealed class StationExtensionOption
  {    public StationExtensionOption( string piece, bool stacks, float maxDistance,
      string buildStation, IEnumerable<KbIngredient> resources )
    {
      this.Piece = piece;
      Stacks = stacks;
      MaxDistance = maxDistance;
      BuildStation = buildStation;
      Resources = Ro.List( resources );
    }

    /// <summary>Extension piece id.</summary>
    public string Piece { get; }
    public bool Stacks { get; }
    public float MaxDistance { get; }

    /// <summary>The station the extension is built at.</summary>
    public string BuildStation { get; }
    public IReadOnlyList<KbIngredient> Resources { get; }
  }

  /// <summary>
  /// The defaults describe an answer without a station: level 0, no roof or fire, and reachable
  /// true. A caller that omits reachable therefore reports the level as reachable.
  /// </summary>
  public sealed class StationRequirementResult : KnowledgeResult
  {    internal StationRequirementResult( KnowledgeStatus status, KnowledgeUnknown why,
      string detail, string subject, string station = "", int level = 0,
      int extensionsNeeded = 0, int maxLevel = 0, bool reachable = true, bool roof = false,
      bool fire = false, IEnumerable<StationExtensionOption> extensions = null,
      IEnumerable<KbIngredient> buildResources = null, string buildStation = "" )
    {
      Set( status, why, detail );
      Subject = subject;
      Station = station;
      // Level, StationMaxLevel and LevelReachable are taken as given; nothing here compares the
      // level with the maximum.
      Level = level;
      ExtensionsNeeded = extensionsNeeded;
      StationMaxLevel = maxLevel;
      LevelReachable = reachable;
      NeedsRoof = roof;
      NeedsFire = fire;
      Extensions = Ro.List( extensions );
      BuildResources = Ro.List( buildResources );
      // Only buildStation has a default of ""; station and subject are stored as passed, including
      // null.
      BuildStation = buildStation;
    }

    /// <summary>Crafted item or built piece queried.</summary>
    public string Subject { get; }

    /// <summary>Required station when one is known.</summary>
    public string Station { get; }
    public int Level { get; }
    public int ExtensionsNeeded { get; }
    public int StationMaxLevel { get; }
    public bool LevelReachable { get; }
    public bool NeedsRoof { get; }
    public bool NeedsFire { get; }

    /// <summary>Extensions that may fit the station, each with its cost.</summary>
    public IReadOnlyList<StationExtensionOption> Extensions { get; }

    /// <summary>The required station's own construction cost.</summary>
    public IReadOnlyList<KbIngredient> BuildResources { get; }

    /// <summary>The station the queried station is itself built at.</summary>
    public string BuildStation { get; }
  }

  /// <summary>
  /// Lists arrive optional, and Skill is coalesced so it is never null.
  /// </summary>
  public sealed class ToolRequirementResult : KnowledgeResult
  {    internal ToolRequirementResult( KnowledgeStatus status, KnowledgeUnknown why,
      string detail, string source, IEnumerable<string> needs = null, int minTier = 0,
      IEnumerable<string> candidates = null, bool noTool = false, string skill = "" )
    {
      Set( status, why, detail );
      Source = source;
      NeedsDamage = Ro.List( needs );
      MinTier = minTier;
      Candidates = Ro.List( candidates );
      NoToolNeeded = noTool;
      // Never null, so callers can test for an empty string to mean that no skill is named.
      Skill = skill ?? "";
    }

    public string Source { get; }

    /// <summary>Ordered required damage-type names, e.g. "Chop", "Pickaxe".</summary>
    public IReadOnlyList<string> NeedsDamage { get; }
    public int MinTier { get; }

    /// <summary>Candidate tool ids.</summary>
    public IReadOnlyList<string> Candidates { get; }

    /// <summary>True when no tool is needed for the source.</summary>
    public bool NoToolNeeded { get; }

    /// <summary>The governing skill display name when one must be used,
    /// e.g. "Pickaxe", "Axe"; empty when no skill is named.</summary>
    public string Skill { get; }
  }

  public sealed class PlacementResult : KnowledgeResult
  {    internal PlacementResult( KnowledgeStatus status, KnowledgeUnknown why, string detail,
      string subject, string subjectKind, IEnumerable<PlaceHint> hints = null )
    {
      Set( status, why, detail );
      Subject = subject;
      SubjectKind = subjectKind;
      Hints = Ro.List( hints );
      // Set for every placement result, whatever hints were supplied.
      RequiresExploration = true;
    }

    public string Subject { get; }

    /// <summary>The kind of subject queried.</summary>
    public string SubjectKind { get; }

    /// <summary>Every reference encoded for the subject.</summary>
    public IReadOnlyList<PlaceHint> Hints { get; }
    public bool RequiresExploration { get; }
  }

  public sealed class BossAltarInfo
  {    public BossAltarInfo( string altar, string offeringItem, int offeringAmount,
      IEnumerable<string> locations, IEnumerable<PlaceHint> hints, string sourceKind = "" )
    {
      Altar = altar;
      OfferingItem = offeringItem;
      OfferingAmount = offeringAmount;
      Locations = Ro.List( locations );
      Hints = Ro.List( hints );
      // Coalesced to "" so callers never see null here; the other strings are stored as passed.
      SourceKind = sourceKind ?? "";
    }

    public string Altar { get; }
    public string OfferingItem { get; }
    public int OfferingAmount { get; }
    public IReadOnlyList<string> Locations { get; }
    public IReadOnlyList<PlaceHint> Hints { get; }

    /// <summary>The kind of source the altar was found in.</summary>
    public string SourceKind { get; }
  }

  /// <summary>
  /// Danger defaults to Unknown and strings to "" when only the boss is known.
  /// </summary>
  public sealed class BossGateResult : KnowledgeResult
  {    internal BossGateResult( KnowledgeStatus status, KnowledgeUnknown why, string detail,
      string boss, IEnumerable<BossAltarInfo> altars = null, IEnumerable<string> drops = null,
      string trophy = "", string defeatKey = "", DangerLevel danger = DangerLevel.Unknown,
      IEnumerable<AcquisitionGraph> offeringRoutes = null )
    {
      Set( status, why, detail );
      Boss = boss;
      Altars = Ro.List( altars );
      Drops = Ro.List( drops );
      Trophy = trophy;
      // The constructor argument defeatKey is exposed as DefeatGlobalKey.
      DefeatGlobalKey = defeatKey;
      Danger = danger;
      OfferingRoutes = Ro.List( offeringRoutes );
    }

    public string Boss { get; }
    public IReadOnlyList<BossAltarInfo> Altars { get; }
    public IReadOnlyList<string> Drops { get; }

    /// <summary>Trophy item id.</summary>
    public string Trophy { get; }

    /// <summary>Global key set when the boss is defeated.</summary>
    public string DefeatGlobalKey { get; }
    public DangerLevel Danger { get; }

    /// <summary>Acquisition graphs for the altar offerings.</summary>
    public IReadOnlyList<AcquisitionGraph> OfferingRoutes { get; }
  }
}
