/*
 * Scans per-tree refusal kinds in order and picks the first tree with no refusal. When none
 * qualifies, it counts the refusals and lets Finish decide whether to wait or give up. Select also
 * records which refused trees were not yet remembered. SkipSeconds gives a per-kind duration in
 * seconds, zero for kinds it does not list.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

public sealed class TreeSelectionResult
{
    /// <summary>
    /// Index into kinds of the picked tree, or -1 when nothing was chosen.
    /// </summary>
    public int Chosen = -1;
    public int Permanent;
    public int Temporary;
    /// <summary>
    /// Indices of refused candidates that alreadySkipped did not yet mark.
    /// </summary>
    public readonly List<int> NewlyRefused = new();
    public TreeSelectionOutcome Outcome;
}

/// <summary>Picks the first eligible tree and decides whether the refusals mean waiting or stopping.</summary>
public static class TreeSelectionRules
{
    // At most this many candidates are examined in one selection.
    public const int MaximumExamined = 24;

    public static bool IsPermanent(TreeRefusalKind kind) =>
        kind is TreeRefusalKind.Species or TreeRefusalKind.NearBase;

    public static TreeSelectionResult Select(
        IReadOnlyList<TreeRefusalKind> kinds,
        IReadOnlyList<bool>? alreadySkipped,
        int activeBlocks)
    {
        var result = new TreeSelectionResult();
        if (kinds is not { Count: > 0 })
        {
            result.Outcome = TreeSelectionOutcome.NoCandidates;
            return result;
        }

        int count = Math.Min(kinds.Count, MaximumExamined);
        for (int index = 0; index < count; index++)
        {
            // A remembered tree with no refusal is still passed over and counted as temporary,
            // which keeps Finish from returning StopPermanent.
            bool remembered = alreadySkipped != null && index < alreadySkipped.Count && alreadySkipped[index];
            TreeRefusalKind kind = kinds[index];
            if (kind == TreeRefusalKind.None)
            {
                if (remembered)
                    result.Temporary++;
                else
                {
                    result.Chosen = index;
                    result.Outcome = TreeSelectionOutcome.Chosen;
                    return result;
                }
            }
            else
            {
                if (IsPermanent(kind)) result.Permanent++;
                else result.Temporary++;
                if (!remembered) result.NewlyRefused.Add(index);
            }
        }

        result.Outcome = Finish(result.Permanent, result.Temporary, activeBlocks);
        return result;
    }

    public static TreeSelectionOutcome Finish(int permanent, int temporary, int activeBlocks)
    {
        // StopPermanent needs at least one permanent refusal, no temporary one and no active
        // block. For example, (2, 0, 0) gives StopPermanent, while (2, 1, 0) or (0, 0, 0) gives
        // WaitTemporary.
        if (permanent <= 0 || temporary != 0 || activeBlocks != 0)
            return TreeSelectionOutcome.WaitTemporary;
        return TreeSelectionOutcome.StopPermanent;
    }

    public static float SkipSeconds(TreeRefusalKind kind) => kind switch
    {
        TreeRefusalKind.Species => 90f,
        // Placement changes, nearby bases change and cleared supports must all be observed again.
        TreeRefusalKind.NearBase => 30f,
        TreeRefusalKind.NoStand => 20f,
        TreeRefusalKind.Person => 30f,
        _ => 0f,
    };
}
