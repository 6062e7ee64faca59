using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the companion's pack looks like against the next trip's work, as plain numbers.</summary>
public sealed class CampCarryView
{
  public bool Known;
  public bool Limited;
  public float LimitKg;
  public float CapKg;
  public float PackKg;
  public float BillKg;
  public float FirstStageKg;
  public int Paid;
  public int Fit;
  public readonly Dictionary<string, int> Target = new Dictionary<string, int>(System.StringComparer.Ordinal);
}

/// <summary>
/// Trip sizing, so a walk that crosses the world carries a whole stage rather than the first kind of thing.
/// </summary>
public static class CampCarry
{
  /// <summary>Kilograms kept free below the carry limit.</summary>
  public const float Reserve = 20f;

  /// <summary>Where the pack is being sized to: before the limit itself, so the burden stops before the speed does.</summary>
  public const float CapFraction = 0.8f;

  /// <summary>
  /// A limit of 300 gives min(280, 240) = 240; a limit of 60 gives min(40, 48) = 40. The Reserve
  /// governs below 100 kg.
  /// </summary>
  public static float CapOf(float limitKg) => System.Math.Min(limitKg - Reserve, limitKg * CapFraction);

  /// <summary>
  /// The fullest pile the pack has room for, built stage by stage in the order the walk raises them.
  /// The target stops growing at the first stage that would cross the cap.
  /// </summary>
  public static CampCarryView Assess(
    CampRequest request,
    IReadOnlyList<CampPhase> needed)
  {
    CampCarryView view = new CampCarryView();
    // Missing inputs return a view with Known false and every figure at zero.
    if (request == null || needed == null || request.UnitWeightKg == null) return view;

    float limit = request.CarryLimitKg;
    float pack = request.PackWeightKg;
    // The limit must exceed Reserve so the cap stays positive. A negative pack weight is rejected.
    if (!Finite(limit) || limit <= Reserve || !Finite(pack) || pack < 0f) return view;

    view.Known = true;
    view.LimitKg = limit;
    view.CapKg = CapOf(limit);
    view.PackKg = pack;

    /* Running totals over the stages, so each prefix is priced once. */
    Dictionary<string, int> together = new Dictionary<string, int>(System.StringComparer.Ordinal);
    bool contiguous = true;
    bool fitting = true;

    float first = 0f;
    int count = 0;
    foreach (CampPhase phase in needed)
    {
      if (phase == null) continue;
      foreach (System.Collections.Generic.KeyValuePair<string, int> c in phase.Cost)
      {
        int had;
        // Negative costs count as zero, and an item repeated across stages is summed.
        together[c.Key] = (together.TryGetValue(c.Key, out had) ? had : 0) + System.Math.Max(0, c.Value);
      }

      /* What the prefix needs beyond what the companion already has. */
      first = 0f;
      // The shortfall is repriced over the whole prefix each stage. After the loop it holds the
      // shortfall of every stage.
      bool met = true;
      foreach (System.Collections.Generic.KeyValuePair<string, int> c in together)
      {
        int have;
        // An item not held counts as zero.
        request.Materials.TryGetValue(c.Key, out have);
        have = System.Math.Max(0, have);
        // An item of unknown weight adds 0 kg, so it never stops the target from growing.
        if (have < c.Value) { met = false; first += (c.Value - have) * Weight(request, c.Key); }
      }

      count++;
      if (count == 1) view.FirstStageKg = first;
      // Paid counts only the leading stages already covered. It stops at the first stage that is
      // not.
      if (contiguous && met) view.Paid = count; else contiguous = false;

      /* The pack's own load counts as well. */
      bool fits = pack + first <= view.CapKg;
      // Fit and Target only grow while every prefix so far has fitted.
      if (fitting && fits) { view.Fit = count; Snapshot(view, together); }
      else
      {
        /* The first stage is never left out: an empty target would make a nearly full pack
           indistinguishable from one with no pack at all. */
        fitting = false;
        // The first stage is kept in the target even when it overflows the cap.
        if (count == 1) Snapshot(view, together);
      }
    }

    // The bill prices all needed stages, not just the target. Limited means even that whole bill
    // would cross the cap.
    view.BillKg = pack + first;
    view.Limited = view.BillKg > view.CapKg;
    return view;
  }

  private static void Snapshot(CampCarryView view, Dictionary<string, int> together)
  {
    // The target is copied, so later stages added to the running totals never alter it.
    view.Target.Clear();
    foreach (System.Collections.Generic.KeyValuePair<string, int> c in together) view.Target[c.Key] = c.Value;
  }

  /// <summary>A unit's weight, or nothing when the weight is unknown or the lookup fails.</summary>
  private static float Weight(
    CampRequest request, string item)
  {
    float w;
    // A lookup that throws is treated as an unknown weight.
    try { w = request.UnitWeightKg(item); } catch (System.Exception) { return 0f; }
    return Finite(w) && w > 0f ? w : 0f;
  }

  private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
