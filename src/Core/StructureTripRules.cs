namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What is known about a paused session when deciding whether to fetch materials.</summary>
public readonly struct StructureTripFacts
{
  public readonly bool Open;
  public readonly bool Staged;
  public readonly bool BlockedForMaterials;
  public readonly bool PackPaysNext;
  public readonly bool PackFull;
  public readonly bool Unobtainable;

  public StructureTripFacts(bool open, bool staged, bool blockedForMaterials, bool packPaysNext, bool packFull, bool unobtainable)
  {
    Open = open;
    Staged = staged;
    BlockedForMaterials = blockedForMaterials;
    PackPaysNext = packPaysNext;
    PackFull = packFull;
    Unobtainable = unobtainable;
  }
}

/// <summary>The fetching trip's rules, as pure decisions over plain facts.</summary>
public static class StructureTripRules
{
  /// <summary>Two trips that raise nothing are a fact about the destination, not a bug to work around.</summary>
  public const int MaximumTripsWithoutProgress = 2;

  /// <summary>
  /// MayRetry allows attempts after 0, 1 or 2 refusals.
  /// </summary>
  public const int MaximumRefusals = 3;

  public const int MaximumStaleResumes = 3;

  /// <summary>Two minutes is the point at which another command is excessive.</summary>
  public const double StaleBackoffSeconds = 120.0;

  /// <summary>The cadence for a running session.</summary>
  public const double StepSeconds = 2.0;

  /// <summary>The wait before a retry.</summary>
  public const double RetrySeconds = 20.0;

  /// <summary>What a paused session does with its state, decided purely.</summary>
  public static StructureTripAction Rest(in StructureTripFacts facts, int tripsWithoutProgress, out StructureTripFail why)
  {
    why = StructureTripFail.None;
    // A closed or unstaged session stops with no failure reason.
    if (!facts.Open || !facts.Staged) return StructureTripAction.Stop;
    if (!facts.BlockedForMaterials) return StructureTripAction.Wait;
    // Resume is checked before PackFull, so a full pack that can still pay for the next step goes
    // on building.
    if (facts.PackPaysNext) return StructureTripAction.Resume;
    // Failures are ranked: a full pack, then an unobtainable item, then lack of progress. Only the
    // first that applies is reported.
    if (facts.PackFull) { why = StructureTripFail.PackFull; return StructureTripAction.Fail; }
    if (facts.Unobtainable) { why = StructureTripFail.Unobtainable; return StructureTripAction.Fail; }
    if (tripsWithoutProgress >= MaximumTripsWithoutProgress) { why = StructureTripFail.NoProgress; return StructureTripAction.Fail; }
    return StructureTripAction.StartTrip;
  }

  /// <summary>What gathering does with its watch each step.</summary>
  public static StructureTripAction Gathering(bool sessionOpen, string watchedId, string currentId, bool open, bool done, out StructureTripFail why)
  {
    why = StructureTripFail.None;
    // An empty watch stops quietly; it is not a lost campaign.
    if (!sessionOpen || string.IsNullOrEmpty(watchedId)) return StructureTripAction.Stop;
    // A null current id counts as empty, so any watched id differs from it and the campaign is
    // lost.
    if (!string.Equals(watchedId, currentId ?? "", System.StringComparison.Ordinal))
    { why = StructureTripFail.CampaignLost; return StructureTripAction.Fail; }
    // Open is tested before done, so a campaign still open keeps waiting.
    if (open) return StructureTripAction.Wait;
    if (done) return StructureTripAction.Resume;
    // A campaign that is neither open nor done is treated as lost.
    why = StructureTripFail.CampaignLost;
    return StructureTripAction.Fail;
  }

  /// <summary>Progress at return: the done count compared against the one at the last trip.</summary>
  public static int TripsWithoutProgress(int before, int doneAtLastTrip, int doneNow)
    => doneNow > doneAtLastTrip ? 0 : before + 1;

  /// <summary>Whether another attempt is permitted at all.</summary>
  public static bool MayRetry(int refusals) => refusals >= 0 && refusals < MaximumRefusals;
}
