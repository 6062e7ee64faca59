using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// What the companion is to build and where, stated as data. The anchor is where the fire sits.
/// </summary>
public sealed class CampfireRequest
{
  public float AnchorX;
  public float AnchorZ;
  /// <summary>
  /// The site search reaches 12 units from the anchor unless it is set otherwise.
  /// </summary>
  public float SearchRadius = 12f;
  public IArchPieceCatalog Catalog = ArchStockCatalog.Default;
  /// <summary>
  /// By default the ground is flat, at height 0.
  /// </summary>
  public ICampGround Ground = new CampFlatGround(0f, null, null, null, null);

  public bool BuildRight;

  /// <summary>Whether rain falls on a seat under open sky.</summary>
  public bool RainOnOpenSky;

  /// <summary>Known piece prefabs, so a plan keeps to what is available.</summary>
  public System.Collections.Generic.HashSet<string> KnownPieces;
  /// <summary>
  /// The danger lists start empty and not null, so they can be added to without a check.
  /// </summary>
  public System.Collections.Generic.List<CampDanger> Dangers = new System.Collections.Generic.List<CampDanger>();
  public System.Collections.Generic.List<CampDanger> KeepOut = new System.Collections.Generic.List<CampDanger>();

  /// <summary>What the companion is carrying.</summary>
  public System.Collections.Generic.Dictionary<string, int> Materials = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

  /// <summary>Whether a Hammer is in the pack or the kit—without it every piece is unplaceable, and saying so is better than queueing them all.</summary>
  public bool HammerReady = true;
}

/// <summary>
/// The result. When blocked, <see cref="Missing"/> says exactly what is lacking, in the same shape the
/// construction plan uses.
/// </summary>
public sealed class CampfirePlan
{
  public CampOutcome Outcome;
  /// <summary>
  /// Detail defaults to empty, so callers can read it without a null check.
  /// </summary>
  public string Detail = "";
  public CampSite Site;
  public readonly Dictionary<string, int> Cost = new Dictionary<string, int>(System.StringComparer.Ordinal);
  public readonly List<ArchMissing> Missing = new List<ArchMissing>();
  public CampPhase Phase;
  /// <summary>
  /// A plan is executable only when it is Ready and also carries a phase to build.
  /// </summary>
  public bool Executable => Outcome == CampOutcome.Ready && Phase != null;
  public int CandidatesTried;
  public bool RainRefused;
}
