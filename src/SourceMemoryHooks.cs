/*
 * Forwards events and queries from other code to the owner's CompanionSourceMemory component. Each
 * call catches any exception and records it with a short tag and the exception type name. It then
 * returns a neutral value: null, default, an empty string, or Unavailable. An owner without the
 * component makes event calls do nothing and makes queries return their empty result.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Altarex.Valheim.LivingCompanion.Core.Sources;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// Native-read event boundary. Failures here may cost this companion's
/// long-term note; they never replace native place or target truth.
/// </summary>
internal static class SourceMemoryHooks
{
    /// <summary>
    /// The Component null check is Unity's, so a destroyed owner also counts as having no memory.
    /// </summary>
    private static CompanionSourceMemory Of(Component owner) =>
        owner == null ? null : owner.GetComponent<CompanionSourceMemory>();

    private static void Fail(Component owner, string what, Exception ex)
    {
        // A failure while logging is swallowed too, so none of the callers' catch blocks can
        // throw.
        try { CompanionDiagnostics.Record(owner.GetComponent<CompanionHumanoid>(), "srcmem-error", what + " " + ex.GetType().Name); }
        catch (Exception) { /* keep the companion alive while logging is unavailable */ }
    }

    internal static void FlushForUnload(Component owner)
    {
        try { Of(owner)?.FlushForUnload(); } catch (Exception ex) { Fail(owner, "unload", ex); }
    }

    internal static void PlacesObserved(Component owner, ObservedPlaceBook book)
    {
        // Null inputs return before the component is looked up.
        if (book == null) { return; }
        try { Of(owner)?.OnPlacesObserved(book); } catch (Exception ex) { Fail(owner, "places", ex); }
    }

    internal static void HarvestTarget(Component owner, NativeHarvestTarget target)
    {
        if (target == null) { return; }
        try { Of(owner)?.NoteHarvestTarget(target); } catch (Exception ex) { Fail(owner, "target", ex); }
    }

    internal static void HarvestReached(Component owner)
    {
        try { Of(owner)?.NoteHarvestReached(); } catch (Exception ex) { Fail(owner, "reached", ex); }
    }

    internal static void HarvestBlocked(Component owner, HarvestBlockReason reason)
    {
        try { Of(owner)?.NoteHarvestBlocked(reason); } catch (Exception ex) { Fail(owner, "blocked", ex); }
    }

    internal static void HarvestYield(Component owner)
    {
        try { Of(owner)?.NoteHarvestYield(); } catch (Exception ex) { Fail(owner, "yield", ex); }
    }

    internal static void HarvestScanEmpty(Component owner, string prefab, Vector3 anchor, float radius, string status)
    {
        try { Of(owner)?.NoteHarvestScanEmpty(prefab, anchor, radius, status); } catch (Exception ex) { Fail(owner, "scan", ex); }
    }

    internal static void Damaged(Component owner, float damage)
    {
        try { Of(owner)?.NoteDamage(damage); } catch (Exception ex) { Fail(owner, "damage", ex); }
    }

    internal static void SurveyFinished(Component owner, SurveyPlan plan)
    {
        if (plan == null) { return; }
        try { Of(owner)?.FoldSurvey(plan); } catch (Exception ex) { Fail(owner, "survey", ex); }
    }

    internal static string ChainAdvice(Component owner, string item)
    {
        try { return Of(owner)?.AdviseForChain(item); } catch (Exception ex) { Fail(owner, "advice", ex); return null; }
    }

    internal static TaskReach ChainReach(Component owner, string item)
    {
        try
        {
            var memory = Of(owner);
            // A missing component gives the default TaskReach.
            return memory == null ? default : memory.ReachForChain(item);
        }
        catch (Exception ex) { Fail(owner, "reach", ex); return default; }
    }

    internal static HuntScoutRefusal HuntAreaScout(Component owner, bool permitted)
    {
        try
        {
            var memory = Of(owner);
            // NoMemory means there is no component, while Unavailable means the memory threw.
            return memory == null ? HuntScoutRefusal.NoMemory : memory.RequestAreaScout(permitted);
        }
        catch (Exception ex) { Fail(owner, "hunt-area", ex); return HuntScoutRefusal.Unavailable; }
    }

    internal static string ScoutHint(Component owner, string item)
    {
        try { return Of(owner)?.HintFor(item); } catch (Exception ex) { Fail(owner, "hint", ex); return null; }
    }

    internal static string Summary(Component owner)
    {
        // Returns an empty string rather than null, both when memory is missing and when it fails.
        try { return Of(owner)?.SummaryLine() ?? ""; } catch (Exception ex) { Fail(owner, "summary", ex); return ""; }
    }
}
