using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// What the companion shows and says, built from what was planned rather than written by hand. A five-piece hut
/// must not read like a longhouse because someone changed a count. Every sentence is composed from translation
/// keys, the blueprint, its facts and the structural result, so it can say <i>why</i> and not only <i>how many</i>:
/// which foundation, whether there is a fire or a bed, how you get in, and whether it will stand up. The wording
/// must never promise something the blueprint failed to deliver.
/// </summary>
public static class ArchExplain
{
  /// <summary>
  /// Formats with the invariant culture so numbers inside translated templates never take the
  /// player's decimal comma. A template that names more placeholders than the arguments given
  /// throws a FormatException.
  /// </summary>
  private static string F(System.Func<string, string> t, string key, params object[] args)
    => string.Format(CultureInfo.InvariantCulture, t(key), args);

  /// <summary>Metres with one place, no more—the plan is on a grid and 7.5 m is honest where 7.5123 is not.</summary>
  private static string N(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

  /// <summary>"Bread 2, Flax 4"—dictionary order is no order at all, and an ingredient list that reorders itself reads as a bug.</summary>
  public static string Materials(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, int>> items, System.Func<string, string> name)
    => string.Join(", ",
      items.Where(i => i.Value > 0).OrderBy(i => i.Key, System.StringComparer.Ordinal)
        .Select(i => (name == null ? i.Key : name(i.Key)) + " " + i.Value.ToString(CultureInfo.InvariantCulture)));

  /// <summary>The order of magnitude of a job, not a promise of one—about six seconds per piece.</summary>
  public static int EstimatedMinutes(int pieces)
    => System.Math.Max(1, (int)System.Math.Ceiling(pieces * 6.0 / 60.0));

  /// <summary>
  /// The key is built from the name ByName returns, not from the raw value stored in the spec.
  /// </summary>
  public static string Palette(ArchSpec spec, System.Func<string, string> t)
    => t("arch.palette." + ArchPalette.ByName(spec.Palette).Name);

  /// <summary>
  /// The sentence that makes the shape real to someone reading a chat log. It names what was built and what
  /// is inside it, so the same words carry a small hut, a longhouse and a tower.
  /// </summary>
  public static string Describe(ArchBlueprint bp, ArchFacts facts, ArchStructuralResult structure, System.Func<string, string> t)
  {
    ArchSpec sp = bp.Spec;
    // Axis and Cross are doubled to get metres. For example, Axis 3.75 gives a width of 7.5 m.
    double width = sp.Axis * 2, depth = sp.Cross * 2;
    string foundation = Foundation(bp, t);
    string roof = sp.Roof == ArchRoofMode.None ? t("arch.roof.none")
      : F(t, sp.Roof == ArchRoofMode.Gable ? "arch.roof.gable" : "arch.roof.hip", sp.Pitch);

    // The shorter side is always given first, so "7.5 by 10" reads the same whichever axis is
    // longer.
    StringBuilder sb = new StringBuilder(F(t, "arch.explain.main",
      t(ArchTexts.KindKey(sp.Kind, true)), N(System.Math.Min(width, depth)), N(System.Math.Max(width, depth)),
      Palette(sp, t), foundation, roof));

    // Any shape that is neither Block nor L takes the "t" key.
    if (sp.Shape != ArchShape.Rect)
      sb.Append(F(t, "arch.explain.shape", t("arch.shape." + (sp.Shape == ArchShape.L ? "l" : "t"))));

    // Style returns either nothing or text with a leading space, so it can be appended directly.
    sb.Append(Style(bp, t));

    /* Openings are stated, because they are the first thing anyone asks about a hut: where is the door. */
    if (facts.WallEdges > 0 && sp.Kind != ArchKind.Tower)
    {
      // "Centred" is only said when there is at least one door. Otherwise the slot gets an empty
      // string so the template still formats.
      sb.Append(F(t, "arch.explain.openings",
        facts.Windows, facts.Doors, facts.EntranceCentred && facts.Doors > 0 ? t("arch.explain.centred") : ""));
    }

    System.Collections.Generic.List<string> interior = InteriorItems(bp, t);
    if (interior.Count > 0) sb.Append(F(t, "arch.explain.interior", string.Join(", ", interior)));

    System.Collections.Generic.List<string> exterior = ExteriorItems(bp, t);
    if (exterior.Count > 0) sb.Append(F(t, "arch.explain.exterior", string.Join(", ", exterior)));

    /* A workbench that nothing covers is the difference between a building and a shed, and the sentence is the
       first place the player hears about it. */
    ArchPiece wb = bp.Pieces.FirstOrDefault(p => p.Group == "station");
    // Only the first piece in the "station" group is described.
    if (wb != null)
      sb.Append(t(StationStandsInside(bp, wb) ? "arch.explain.station_inside" : "arch.explain.station"));
    // Without a usable structural result, the text gives the preliminary note instead of
    // reinforcements or stability.
    if (structure != null && structure.Available)
    {
      // Only uncovered workbenches are reported, with one sentence each. Other station roles are
      // passed over here.
      foreach (ArchStationRoof s in structure.StationRoofs.Where(r => !r.Satisfied && r.Role == ArchRole.Workbench))
        sb.Append(F(t, "arch.explain.station_open", StationReason(s.Reason, s.Cover, t)));
      if (structure.Reinforcements > 0)
        sb.Append(F(t, "arch.explain.reinforced", structure.Reinforcements));
      if (structure.Stable)
        sb.Append(F(t, "arch.explain.structure_ok", N(System.Math.Round(System.Math.Min(structure.MinRatio, 99), 1))));
    }
    else
      sb.Append(t("arch.explain.structure_prelim"));

    return sb.ToString();
  }

  /// <summary>A sentence naming the look and what it carries, empty for the default that needs no description.</summary>
  public static string Style(ArchBlueprint bp, System.Func<string, string> t)
  {
    // Only the Nordic style has a sentence. Every other style returns the empty string.
    if (bp.Spec.Style != ArchStyle.Nordic) return "";
    StringBuilder sb = new StringBuilder(" ").Append(t("arch.style.nordic"));
    /* The smoke hole and the overhang are the difference between a house and a barn, and both were already in
       the plan as pieces—naming them costs nothing. */
    int vents = bp.Pieces.Count(p => p.Group == "vent" && p.Role == ArchRole.RoofRidge);
    // Only vent pieces placed in the ridge role count as smoke holes.
    if (vents > 0) sb.Append(' ').Append(F(t, "arch.style.vent", vents));
    if (bp.Pieces.Any(p => p.Group == "roof.rake"))
      sb.Append(' ').Append(F(t, "arch.style.overhang", N(2)));
    return sb.ToString();
  }

  /// <summary>Whether a piece's cell is indoors in *this* blueprint—stating that a station stands inside is true of where it was put, never what it was.</summary>
  public static bool StationStandsInside(ArchBlueprint bp, ArchPiece station)
  {
    // The box centre in grid units is divided by 8 to find its cell. Box 16..23 gives centre 19,
    // which is cell 2. Negative centres are rejected because integer division would round them
    // into cell 0.
    int cx = (station.Box.X0 + station.Box.X1) / 2, cz = (station.Box.Z0 + station.Box.Z1) / 2;
    return cx >= 0 && cz >= 0 && bp.HasCell(cx / 8, cz / 8);
  }

  /// <summary>
  /// The sentence for one reason a station is not covered: no roof at all, or a roof that covers only part of it.
  /// </summary>
  public static string StationReason(string reason, double cover, System.Func<string, string> t)
    => reason == "no_roof" ? t("arch.station.no_roof") : F(t, "arch.station.exposed", System.Math.Round(cover * 100));

  /// <summary>Whether a station counts as covered, and if not, why.</summary>
  public static string StationVerdict(bool underRoof, double cover, double minCover, System.Func<string, string> t)
    => underRoof && cover >= minCover ? t("arch.explain.station_ok")
      : F(t, "arch.explain.station_roofless", StationReason(underRoof ? "exposed" : "no_roof", cover, t));

  /// <summary>A stone base by its tallest stack, piles by their count, or flat ground.</summary>
  private static string Foundation(ArchBlueprint bp, System.Func<string, string> t)
  {
    // A stone base takes precedence. When base walls exist, piles are never mentioned.
    int piles = bp.Pieces.Count(p => p.Group == "pile");
    if (bp.Pieces.Count(p => p.Role == ArchRole.BaseWall) > 0)
    {
      // Base walls are grouped by their first slot, using the key B*1000+C, so a group is one
      // stack. B 2 with C 5 gives key 2005. Pieces without slots all share key 0.
      int tallest = bp.Pieces.Where(p => p.Role == ArchRole.BaseWall)
        .GroupBy(p => p.Slots.Length != 0 ? p.Slots[0].B * 1000 + p.Slots[0].C : 0)
        .Select(g => g.Count()).DefaultIfEmpty(1).Max();
      return F(t, "arch.found.stone", N(System.Math.Max(1, tallest)));
    }
    if (piles > 0) return F(t, "arch.found.piles", piles);
    return t("arch.found.flat");
  }

  private static System.Collections.Generic.List<string> InteriorItems(ArchBlueprint bp, System.Func<string, string> t)
  {
    System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
    // Fire pits and hearths merge into one "fire" item. Only chests and banners carry a count; the
    // rest are stated by presence alone.
    if (bp.CountRole(ArchRole.Bed) > 0) items.Add(t("arch.int.bed"));
    if (bp.CountRole(ArchRole.FirePit) + bp.CountRole(ArchRole.Hearth) > 0) items.Add(t("arch.int.fire"));
    if (bp.CountRole(ArchRole.Workbench) > 0) items.Add(t("arch.int.workbench"));
    if (bp.CountRole(ArchRole.Forge) > 0) items.Add(t("arch.int.forge"));
    int chests = bp.CountRole(ArchRole.Chest);
    if (chests > 0) items.Add(F(t, "arch.int.chest", chests));
    if (bp.CountRole(ArchRole.Table) > 0) items.Add(t("arch.int.table"));
    if (bp.CountRole(ArchRole.Bench) > 0) items.Add(t("arch.int.bench"));
    if (bp.CountRole(ArchRole.Ladder) > 0) items.Add(t("arch.int.ladder"));
    if (bp.CountRole(ArchRole.Rug) > 0) items.Add(t("arch.int.rug"));
    int banners = bp.CountRole(ArchRole.Banner);
    if (banners > 0) items.Add(F(t, "arch.int.banner", banners));
    return items;
  }

  private static System.Collections.Generic.List<string> ExteriorItems(ArchBlueprint bp, System.Func<string, string> t)
  {
    System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
    if (bp.CountRole(ArchRole.Torch) > 0) items.Add(t("arch.ext.torch"));
    if (bp.Pieces.Any(p => p.Group == "path")) items.Add(t("arch.ext.path"));
    if (bp.CountRole(ArchRole.Gate) > 0) items.Add(t("arch.ext.gate"));
    int stairs = bp.CountRole(ArchRole.Stair);
    // Stairs reuse the foundation steps key.
    if (stairs > 0) items.Add(F(t, "arch.found.steps", stairs));
    return items;
  }

  /// <summary>The proposal for a plan: why nothing can be built, what is missing, or the description, cost and score of the best candidate.</summary>
  public static string Proposal(ArchPlan plan, System.Func<string, string> t, System.Func<string, string> itemName = null)
  {
    ArchCandidate best = plan.Best;
    // Failure outcomes return before the best candidate's blueprint or facts are touched.
    switch (plan.Outcome)
    {
      case ArchOutcome.NothingToBuild:
        return t("arch.out.nothing");
      case ArchOutcome.NoPieces:
        return F(t, "arch.out.no_pieces", plan.Detail);
      case ArchOutcome.NoSite:
        return F(t, "arch.out.no_site", F(t, ArchTexts.FailKey(plan.DominantFailure), plan.Detail));
      case ArchOutcome.NoStableDesign:
        // For an unstable design, the fallback order is: the best candidate's first failing
        // prefab, then Detail, then the generic invalid text.
        return F(t, "arch.out.no_stable", best == null
          ? (plan.Detail.Length > 0 ? plan.Detail : t("arch.fail.invalid"))
          : (best.Structure != null && best.Structure.FirstFailingPrefab.Length > 0 ? best.Structure.FirstFailingPrefab : plan.Detail));
    }

    // Any other outcome still needs a complete candidate, or nothing is described.
    if (best == null || best.Blueprint == null || best.Facts == null) return t("arch.out.nothing");

    StringBuilder sb = new StringBuilder();
    string kind = t(ArchTexts.KindKey(best.Spec.Kind, true));
    // A missing station ends the proposal before any description or cost is given.
    if (plan.Outcome == ArchOutcome.NeedStation)
      return F(t, "arch.out.need_station", itemName == null
        ? string.Join(", ", best.MissingStations)
        : string.Join(", ", best.MissingStations.Select(itemName)));
    if (best.UnknownPieces.Count > 0)
      return F(t, "arch.out.unknown_pieces", string.Join(", ", best.UnknownPieces.Take(6)));

    // The requested width is set against Cross*2 and the depth against Axis*2. TrimStart drops the
    // template's leading space because this text opens the proposal.
    if (plan.SizeAdjusted && plan.RequestedWidthMetres > 0)
      sb.Append(F(t, "arch.explain.size_adjusted", plan.RequestedWidthMetres, plan.RequestedDepthMetres,
        N(best.Spec.Cross * 2), N(best.Spec.Axis * 2)).TrimStart()).Append(' ');
    sb.Append(Describe(best.Blueprint, best.Facts, best.Structure, t));
    sb.Append(F(t, "arch.explain.work", best.Blueprint.Pieces.Count, EstimatedMinutes(best.Blueprint.Pieces.Count)));
    sb.Append(F(t, "arch.explain.cost", Materials(best.Blueprint.Cost(), itemName)));

    // A plan that lacks materials returns before staging, score and the confirm prompt. The
    // shortfall leads, followed by the trimmed description.
    if (plan.Outcome == ArchOutcome.NeedMaterials)
    {
      string line = F(t, "arch.out.need_materials", kind,
        Materials(plan.NeedMaterials.Select(m => new System.Collections.Generic.KeyValuePair<string, int>(m.Item, m.Lack)), itemName));
      // The unreachable list is the subset of the shortfall whose items are marked unobtainable.
      System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> unreachable = plan.NeedMaterials
        .Where(m => plan.Unobtainable.Contains(m.Item))
        .Select(m => new System.Collections.Generic.KeyValuePair<string, int>(m.Item, m.Lack)).ToList();
      if (unreachable.Count > 0) line = line + " " + F(t, "arch.out.unreachable", Materials(unreachable, itemName));
      return line + " " + sb.ToString().Trim();
    }

    if (plan.Staged && plan.Stages != null)
      sb.Append(F(t, "arch.explain.staged", N(System.Math.Round((double)plan.Stages.DesignKg)),
        N(System.Math.Round((double)plan.Stages.CapKg)), System.Math.Max(1, plan.Stages.Trips)));
    else
      sb.Append(t("arch.explain.cost_ok"));

    sb.Append(F(t, "arch.explain.score", System.Math.Round(best.Score.Total), System.Math.Round(best.Score.Symmetry * 100),
      System.Math.Round(best.Score.Proportion * 100), System.Math.Round(best.Score.Weather * 100), System.Math.Round(best.Score.Function * 100)));
    sb.Append(Extremes(best.Score, t));
    // The comparison is only mentioned when more than one candidate was weighed.
    if (plan.Candidates.Count > 1)
      sb.Append(F(t, "arch.explain.compared", plan.Candidates.Count, plan.RejectedCount));
    sb.Append(t("arch.explain.confirm"));
    return sb.ToString();
  }

  /// <summary>The strongest score term, and the weakest when it is clearly weak; a preliminary structure term is left out.</summary>
  public static string Extremes(ArchScore score, System.Func<string, string> t)
  {
    double[] terms = score.Terms;
    string[] names = ArchScore.TermNames;
    int strongest = -1, weakest = -1;
    // Terms and TermNames are read as parallel arrays by the same index.
    for (int i = 0; i < terms.Length; i++)
    {
      if (names[i] == "structure" && score.StructurePreliminary) continue;
      // A strict comparison keeps the first term on ties.
      if (strongest < 0 || terms[i] > terms[strongest]) strongest = i;
      if (weakest < 0 || terms[i] < terms[weakest]) weakest = i;
    }
    // This happens when every term was skipped, for example when only a preliminary structure term
    // exists.
    if (strongest < 0) return "";
    StringBuilder sb = new StringBuilder(F(t, "arch.explain.strong",
      t("arch.term." + names[strongest]), System.Math.Round(terms[strongest] * 100)));
    // The weak term is only named below 0.8. Terms 0.9 and 0.6 give "strong 90, weak 60"; 0.9 and
    // 0.85 give only the strong one.
    if (weakest != strongest && terms[weakest] < 0.8)
      sb.Append(F(t, "arch.explain.weak", t("arch.term." + names[weakest]), System.Math.Round(terms[weakest] * 100)));
    return sb.ToString();
  }

  /// <summary>Every status of a build session, decided in one place rather than at every call site.</summary>
  public static string Status(BuildSession s, System.Func<string, string> t, System.Func<string, string> itemName = null,
    int trip = 0, bool gathering = false, string bill = "")
  {
    // A null session and an idle session read the same.
    if (s == null || s.Phase == BuildSessionPhase.Idle) return t("arch.status.none");
    string kind = t(ArchTexts.KindKey(s.Spec.Kind, false));
    // The denominator is at least 1, so an empty session shows 0% instead of dividing by zero. 21
    // of 49 gives 43%.
    int done = s.Done, denom = s.Total, pct = (int)System.Math.Round(100.0 * done / System.Math.Max(1, denom));
    /* The trip line replaces the verb while a trip is under way, but only while building or while blocked and
       gathering. Verifying and pausing have their own wording. */
    if (trip > 0 && (s.Phase == BuildSessionPhase.Building || (s.Phase == BuildSessionPhase.Blocked && gathering)))
      return TripLine(s, trip, gathering, bill, t);
    return s.Phase switch
    {
      BuildSessionPhase.Proposed => F(t, "arch.status.proposed", kind),
      BuildSessionPhase.Building => F(t, "arch.status.line", kind, done, denom, pct, t(ArchTexts.StageKey(s.CurrentStage))),
      BuildSessionPhase.Verifying => F(t, "arch.status.verify", kind, System.Math.Min(denom, s.SweepIndex), denom),
      BuildSessionPhase.Paused => F(t, "arch.status.paused", kind, ReasonText(s, t), done, denom),
      BuildSessionPhase.Blocked => F(t, "arch.status.blocked", kind, ReasonText(s, t), done, denom),
      BuildSessionPhase.Completed => F(t, "arch.status.done", kind, denom),
      _ => F(t, "arch.status.cancelled", kind, done)
    };
  }

  /// <summary>The reason a session stopped. A block with no reason says it was interrupted; one with a reason says what is true.</summary>
  private static string ReasonText(BuildSession s, System.Func<string, string> t)
  {
    // Reason is read by Length, so it must never be null.
    return s.Reason.Length > 0 ? s.Reason : t("arch.block.interrupted");
  }

  /// <summary>The line while a trip is under way: gathering with its bill, or simply on the trip.</summary>
  public static string TripLine(BuildSession s, int trip, bool gathering, string bill, System.Func<string, string> t)
  {
    return gathering ? F(t, "arch.status.trip_gather", s.Done, s.Total, trip, bill) : F(t, "arch.status.trip", s.Done, s.Total, trip);
  }

  /// <summary>The line that sends a trip off, with the bill it goes to fetch.</summary>
  public static string TripGo(int trip, string bill, System.Func<string, string> t)
  {
    return F(t, "arch.trip.go", trip, bill);
  }

  /// <summary>The line for a trip's return, with the progress so far.</summary>
  public static string TripBack(int trip, int done, int total, System.Func<string, string> t)
  {
    return F(t, "arch.trip.back", trip, done, total);
  }

  /// <summary>
  /// Why a campaign stopped for good, in the player's own terms: the pack is full, a material cannot be had,
  /// trips made no progress, the work was refused, or the campaign itself was lost. Each names what is true.
  /// </summary>
  public static string TripFailed(int trip, StructureTripFail why, string detail, float packKg, float limitKg,
    int done, int total, System.Func<string, string> t)
  {
    string reason = why switch
    {
      StructureTripFail.PackFull => F(t, "arch.trip.why_pack_full", N(System.Math.Round((double)packKg)), N(System.Math.Round((double)limitKg))),
      StructureTripFail.Unobtainable => F(t, "arch.trip.why_unobtainable", detail),
      StructureTripFail.NoProgress => t("arch.trip.why_no_progress"),
      StructureTripFail.Refused => F(t, "arch.trip.why_refused", detail),
      _ => t("arch.trip.why_campaign")
    };
    return F(t, "arch.trip.failed", trip, reason, done, total);
  }

  /// <summary>"Nordic hall: 21/49."</summary>
  public static string Activity(BuildSession s, System.Func<string, string> t)
    => F(t, "arch.status.activity", t(ArchTexts.KindKey(s.Spec.Kind, false)), s.Done, s.Total);

  /// <summary>The line that opens the construction flow: what is to be built and how big it is.</summary>
  public static string Started(BuildSession s, System.Func<string, string> t)
  {
    double w = s.Spec.Axis * 2, d = s.Spec.Cross * 2;
    // Uses the same shorter-side-first order as Describe, so both lines quote the same size.
    return F(t, "arch.out.started", t(ArchTexts.KindKey(s.Spec.Kind, true)), N(System.Math.Min(w, d)), N(System.Math.Max(w, d)), s.Total);
  }

  public static string BlockText(string key, System.Func<string, string> t, params object[] args)
    => F(t, key, args);
}
