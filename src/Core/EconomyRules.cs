/*
 * Runs one station crafting batch for a companion and checks its outcome. A StationCraftExecutor
 * is stepped each frame through an IStationCraftPort: it probes fresh facts, walks to the station,
 * waits out the recipe duration, re-probes, then prepares and commits. StationCraftRules supplies
 * the refusal checks, the time budget and the matching against the knowledge base, and
 * StationCraftConservation checks inventory before and after against the quote. Request, quote,
 * intent and receipt are compared field by field at each handoff. Only a matching commit receipt
 * yields Confirmed; failures after preparation end as Held, not Refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Immutable identity and bounds for one exported station batch.</summary>
public sealed class StationCraftRequest
{
    public readonly long World, Author, Generation;
    public readonly string Actor, Task, Output;

    /// <summary>Complete immutable station-batch identity.</summary>
    public StationCraftRequest(long world, string actor, long author, long generation,
        string task, string output)
    {
        // Null strings become empty, so Valid and Matches can read lengths and compare without
        // null checks; an empty actor or task then fails Valid.
        World = world; Actor = actor ?? ""; Author = author; Generation = generation;
        Task = task ?? ""; Output = output ?? "";
    }

    /// <summary>Nonzero world and owner, positive generation, bounded actor, hex task, and valid output.</summary>
    public bool Valid => World != 0 && Author != 0 && Generation > 0 &&
        Actor.Length is > 0 and <= 128 &&
        Task.Length == 32 && Task.All(Uri.IsHexDigit) && EconomyRules.ChainCraft(Output);
    /// <summary>Whether another immutable request contains the same scope.</summary>
    public bool Matches(StationCraftRequest other) => other != null &&
        World == other.World && Author == other.Author &&
        Generation == other.Generation && Actor == other.Actor &&
        Task == other.Task && Output == other.Output;
}

/// <summary>A finite coordinate supplied by the Valheim port.</summary>
public readonly struct StationCraftPoint
{
    public readonly float X, Y, Z;
    /// <summary>A complete observed coordinate for executor use.</summary>
    public StationCraftPoint(float x, float y, float z) { X = x; Y = y; Z = z; }
    /// <summary>Whether a position is finite for the executor.</summary>
    public bool Finite => EconomyRules.Finite(X) && EconomyRules.Finite(Y) && EconomyRules.Finite(Z);
}

/// <summary>One exact ingredient requirement from the exporter.</summary>
public sealed class StationCraftCost
{
    public readonly string Item;
    public readonly int Amount, Quality;
    /// <summary>One exact recipe ingredient stack.</summary>
    public StationCraftCost(string item, int amount, int quality)
    { Item = item ?? ""; Amount = amount; Quality = quality; }
}

/// <summary>Exported Valheim CraftingStation, Recipe and resource contract.</summary>
public sealed class StationCraftQuote
{
    public readonly string Recipe, Output, Station, StationObject;
    public readonly int OutputAmount, RequiredLevel;
    public readonly float Duration;
    public IReadOnlyList<StationCraftCost> Costs { get; }
    /// <summary>One bounded common contract for all exercised station recipes.</summary>
    public StationCraftQuote(string recipe, string output, string station,
        string stationObject, int outputAmount, int requiredLevel,
        float duration, IEnumerable<StationCraftCost> costs)
    {
        Recipe = recipe ?? "";
        Output = output ?? "";
        Station = station ?? "";
        StationObject = stationObject ?? "";
        OutputAmount = outputAmount;
        RequiredLevel = requiredLevel;
        Duration = duration;
        // Takes at most 33 costs, one more than Valid allows, so an oversized list is detected by
        // the Count check without copying an unbounded sequence.
        Costs = new System.Collections.ObjectModel.ReadOnlyCollection<StationCraftCost>(
            (costs ?? Array.Empty<StationCraftCost>()).Take(33).ToArray());
    }
    /// <summary>Shape and exactly one global+quality requirement per ingredient.</summary>
    public bool Valid => EconomyRules.ChainCraft(Recipe) && EconomyRules.ChainCraft(Output) &&
        (Station.Length == 0 || EconomyRules.ChainCraft(Station)) &&
        (Station.Length == 0
            ? StationObject.Length == 0 && RequiredLevel == 0
            : StationObject.Length is > 0 and <= 128 && RequiredLevel is >= 1 and <= 64) &&
        OutputAmount is >= 1 and <= 65535 && EconomyRules.Finite(Duration) &&
        Duration is >= 0.1f and <= 60f && Costs.Count is >= 1
        and <= 32 &&
        Costs.All(c => c != null && EconomyRules.ChainCraft(c.Item) &&
            c.Amount is >= 1 and <= 65535 && c.Quality is >= 1 and <= 64) &&
        Costs.GroupBy(c => c.Item + ":" + c.Quality).All(g => g.Count() == 1);
    /// <summary>Compare every work field and the parallel ordered costs.</summary>
    public bool SameWork(StationCraftQuote other) => other != null &&
        Recipe == other.Recipe && Output == other.Output && Station == other.Station &&
        StationObject == other.StationObject &&
        OutputAmount == other.OutputAmount && RequiredLevel == other.RequiredLevel &&
        Duration == other.Duration && Costs.Count == other.Costs.Count &&
        Costs.Zip(other.Costs, (a, b) => a.Item == b.Item && a.Amount == b.Amount &&
            a.Quality == b.Quality).All(x => x);
}

/// <summary>Fresh facts and exact reservation acquired through one Valheim port.</summary>
public sealed class StationCraftProbe
{
    /// <summary>
    /// Mutable result of one port probe; Refusal checks its fields in a fixed order, and the
    /// executor reads Quote, Distance, Speed, Reached and Destination only after Refusal returns an
    /// empty string.
    /// </summary>
    public StationCraftRequest Scope;
    public StationCraftQuote Quote;
    public bool Owner, Authorized, InventoryUnlocked, Alive, Safe, RecipeKnown,
        StationKnown, Loaded, Access, Reached, Visible, Roof, Fire, Materials,
        Capacity;
    public int StationLevel;
    public float Weight, Distance, Speed, WeightLimit;
    public StationCraftPoint Destination;
    public string Reason = "";
}

/// <summary>Unit intent and quote captured after complete prepare save readback.</summary>
public sealed class StationCraftIntent
{
    public readonly StationCraftRequest Scope;
    public readonly StationCraftQuote Quote;
    public readonly string Operation;
    public readonly bool PreparedSavedReadback;

    /// <summary>Persisted operation delivered by a prepared executor port.</summary>
    public StationCraftIntent(StationCraftRequest scope, StationCraftQuote quote, string operation,
        bool preparedSavedReadback)
    { Scope = scope; Quote = quote; Operation = operation ?? ""; PreparedSavedReadback = preparedSavedReadback; }
}

/// <summary>Complete product and local-task commit read back by the Valheim port.</summary>
public sealed class StationCraftReceipt
{
    public readonly StationCraftRequest Scope;
    public readonly string Operation, Output;
    public readonly int Units, CompletedBatches;
    public readonly bool InventorySavedReadback, TaskSavedReadback;
    /// <summary>Observed station identity, committed units, and cleanup saves.</summary>
    public StationCraftReceipt(StationCraftRequest scope, string operation, string output,
        int units, int completedBatches, bool inventorySavedReadback, bool taskSavedReadback)
    { Scope = scope; Operation = operation ?? ""; Output = output ?? ""; Units = units;
      CompletedBatches = completedBatches;
      InventorySavedReadback = inventorySavedReadback; TaskSavedReadback = taskSavedReadback; }
}

/// <summary>Status and, only while locomotion wants movement, one bounded point.</summary>
public sealed class StationCraftResult
{
    public readonly StationCraftStep Step;
    public readonly string Reason;
    public readonly StationCraftPoint Destination;
    public readonly StationCraftReceipt Receipt;
    /// <summary>
    /// Only Approaching carries a meaningful Destination; every other step leaves it at the default
    /// point.
    /// </summary>
    public bool WantsMovement => Step == StationCraftStep.Approaching;
    internal StationCraftResult(StationCraftStep step, string reason,
        StationCraftPoint destination = default, StationCraftReceipt receipt = null)
    { Step = step; Reason = reason; Destination = destination; Receipt = receipt; }
}

/// <summary>Confirmation is the commit completion handshake, never an approximation.</summary>
public sealed class StationCraftExecutor
{
    /// <summary>
    /// Fixed for the executor's lifetime; every probe, intent and receipt must match it.
    /// </summary>
    readonly StationCraftRequest request;
    /// <summary>
    /// Quote being crafted against; craftSeconds counts only while this work stays the same.
    /// </summary>
    StationCraftQuote waitingQuote;
    /// <summary>
    /// Once set, every later enabled Step returns it unchanged, so a refused, held or confirmed
    /// batch never runs again.
    /// </summary>
    StationCraftResult terminal;
    /// <summary>
    /// budget starts at the 180 second ceiling and is recomputed from each accepted probe.
    /// </summary>
    float elapsed, craftSeconds, maxDistance, budget = 180f;
    int ticks;

    /// <summary>Begin one exact station request.</summary>
    public StationCraftExecutor(StationCraftRequest request) { this.request = request; }

    /// <summary>Approach, prepare, craft, commit, and confirm in bounded ticks.</summary>
    public StationCraftResult Step(IStationCraftPort port, float dt, bool enabled = false)
    {
        // Disabling drops craft progress but keeps elapsed time, ticks and any terminal result,
        // and its Disabled result is not stored as terminal.
        if (!enabled)
        {
            waitingQuote = null; craftSeconds = 0f;
            return new StationCraftResult(StationCraftStep.Disabled, "disabled",
                default, null);
        }
        if (terminal != null) return terminal;
        // dt must be finite and in 0 to 1 seconds; anything else ends the run as refused input.
        if (!request.Valid || port == null || !EconomyRules.Finite(dt) || dt is < 0 or > 1)
            return End(StationCraftStep.Refused, "input");
        elapsed += dt;
        // Zero-length steps do not advance elapsed time, so they are counted separately and capped
        // at MaximumTicks (1024).
        if (dt <= 0 && ++ticks > StationCraftRules.MaximumTicks ||
            elapsed > budget)
            return End(StationCraftStep.Refused, "budget");
        StationCraftProbe probe;
        try { probe = port.Probe(request); }
        catch (Exception) { return End(StationCraftStep.Refused, "probe"); }
        string refusal = StationCraftRules.Refusal(request, probe);
        if (refusal.Length > 0)
            return End(StationCraftStep.Refused, refusal +
                (string.IsNullOrEmpty(probe?.Reason) ? "" : ": " + probe.Reason));
        StationCraftQuote quote = probe.Quote;
        // maxDistance only grows, so the budget keeps covering the longest distance seen even as
        // the companion closes in.
        if (probe.Distance > maxDistance) maxDistance = probe.Distance;
        budget = StationCraftRules.Budget(maxDistance, probe.Speed, quote.Duration);
        if (elapsed > budget) return End(StationCraftStep.Refused, "budget");
        if (!probe.Reached)
        {
            // Leaving reach restarts the craft timer, so the full duration must elapse again at
            // the station.
            craftSeconds = 0f; waitingQuote = null;
            return new StationCraftResult(StationCraftStep.Approaching, "approach",
                probe.Destination, null);
        }
        // A quote that differs from the last one in any work field restarts the timer; on the
        // first crafting tick waitingQuote is null, so it always starts at zero.
        if (!quote.SameWork(waitingQuote)) { waitingQuote = quote; craftSeconds = 0f; }
        craftSeconds += dt;
        if (craftSeconds < quote.Duration)
            return new StationCraftResult(StationCraftStep.Crafting, "crafting",
                default, null);
        try
        {
            // Re-probes after the wait so the commit rests on current facts; the station must
            // still be reached and offer identical work. The reason is "fresh " followed by the
            // refusal code, which may be empty.
            StationCraftProbe fresh = port.Probe(request);
            refusal = StationCraftRules.Refusal(request, fresh);
            if (refusal.Length > 0 || !fresh.Reached || !quote.SameWork(fresh.Quote))
                return End(StationCraftStep.Refused, "fresh " + refusal);
            // From here failures end as Held, since the port may already have persisted a prepared
            // operation, which must carry a 32-digit hex id and a saved readback.
            StationCraftIntent intent = port.Prepare(request, quote);
            if (intent == null || !request.Matches(intent.Scope) ||
                !quote.SameWork(intent.Quote) || !intent.PreparedSavedReadback ||
                intent.Operation.Length != 32 || !intent.Operation.All(Uri.IsHexDigit))
                return End(StationCraftStep.Held, "prepare readback");
            // Stored before Commit, so any return path after this point, including a receipt that
            // fails the checks below, leaves the run held on commit readback.
            terminal = new StationCraftResult(StationCraftStep.Held,
                "commit readback");
            StationCraftReceipt receipt = port.Commit(intent);
            // The receipt must name the same scope, operation and output, report exactly
            // OutputAmount units and 1 to 10 completed batches, and confirm both inventory and
            // task saves.
            if (receipt == null || !request.Matches(receipt.Scope) ||
                receipt.Operation != intent.Operation || receipt.Output != request.Output ||
                receipt.Units != quote.OutputAmount || receipt.CompletedBatches is < 1 or > 10 ||
                !receipt.InventorySavedReadback || !receipt.TaskSavedReadback)
                return terminal;
            return terminal = new StationCraftResult(StationCraftStep.Confirmed,
                "confirmed", receipt: receipt);
        }
        catch (Exception) { return End(StationCraftStep.Held,
                "port failed; reconciliation required"); }
    }

    /// <summary>
    /// Records the result as terminal and returns it, so later Steps repeat it.
    /// </summary>
    StationCraftResult End(StationCraftStep step, string reason) =>
        terminal = new StationCraftResult(step, reason);
}

public static class StationCraftRules
{
    public const int MaximumCandidates = 64, MaximumInventoryStacks = 512,
        MaximumTicks = 1024;
    public const float MaximumSeconds = 180f, MaximumDistance = 60f,
        MaximumWeight = 300f, MarginSeconds = 15f, DetourFactor = 2f,
        DefaultSpeed = 1.5f, MinimumSpeed = 0.5f;
    /// <summary>Movement, craft-duration, and realtime margin under hard limits.</summary>
    public static float Budget(float distance, float speed, float duration)
    {
        // Invalid or negative distance counts as the 60 metre maximum; speed below 0.5 or invalid
        // uses 1.5, and speed is capped at 20; duration is capped at 60 seconds. Example: distance
        // 30, speed 1.5, duration 5 gives 30 × 2 / 1.5 + 5 + 15 = 60 seconds; distance 60 at speed
        // 0.5 would give 260 and is capped at 180.
        float d = EconomyRules.Finite(distance) && distance >= 0
            ? Math.Min(distance, MaximumDistance) : MaximumDistance;
        float s = EconomyRules.Finite(speed) && speed >= MinimumSpeed
            ? Math.Min(speed, 20f) : DefaultSpeed;
        float duration60 = EconomyRules.Finite(duration) && duration > 0
            ? Math.Min(duration, MaximumDistance) : 0f;
        return Math.Min(MaximumSeconds, d * DetourFactor / s + duration60 +
            MarginSeconds);
    }
    /// <summary>Held may resend only when both completion ports have settled it.</summary>
    public static bool HoldSettled(bool journalPending, bool economyFailed) =>
        !journalPending && !economyFailed;
    /// <summary>Match the exact Recipe, Station and policy evaluated by the exporter.</summary>
    public static bool ExportedRecipe(KnowledgeBase knowledge, string recipe,
        string output, string station, int baseAmount, int requiredLevel, bool alternative)
    {
        // Rejects upgrade-only recipes and any difference in output, base amount, station or
        // single-ingredient mode, as well as recipes with no ingredients or more than 32.
        if (knowledge == null || !knowledge.TryGetRecipe(recipe,
            out KbRecipe found) || found.UpgradeOnly || found.Output != output ||
            found.Amount != baseAmount || found.Station != station ||
            found.OnlyOneIngredient != alternative || found.Ingredients.Count == 0 ||
            found.Ingredients.Count > 32)
            return false;
        // A recipe with no station must require level 0. Otherwise the level must equal the recipe
        // minimum raised to at least 1, and the station must reach it; for example MinStationLevel
        // 0 requires level 1.
        if (station.Length == 0) return requiredLevel == 0;
        return knowledge.TryGetStation(station, out KbStation stationData) &&
            requiredLevel == Math.Max(1, found.MinStationLevel) &&
            stationData.MaxLevel >= requiredLevel;
    }
    /// <summary>Match one base cost or every identity-distinct ordered cost.</summary>
    public static bool ExportedCosts(KnowledgeBase knowledge, StationCraftQuote quote,
        bool alternative)
    {
        if (knowledge == null || quote == null || !quote.Valid ||
            !knowledge.TryGetRecipe(quote.Recipe,
                out KbRecipe recipe)) return false;
        // Alternative mode needs exactly one cost that matches some ingredient's item and amount;
        // quality is not compared here.
        if (alternative)
            return quote.Costs.Count == 1 && recipe.Ingredients.Any(x => x.Item == quote.Costs[0].Item &&
                x.Amount == quote.Costs[0].Amount);
        // Amounts for the same item are summed, so ingredients Wood 2 and Wood 3 expect one cost
        // of Wood 5.
        Dictionary<string, long> wanted = recipe.Ingredients
            .GroupBy(x => x.Item, StringComparer.Ordinal).ToDictionary(g => g.Key,
                g => g.Sum(x => (long)x.Amount), StringComparer.Ordinal);
        return quote.Costs.Count == wanted.Count && quote.Costs.All(x =>
            wanted.TryGetValue(x.Item, out long amount) && amount == x.Amount);
    }
    /// <summary>Base plus per-upgrade additions, inventory Quality and multiplier, plus explicit extra.</summary>
    public static int AlternativeOutput(int baseAmount, int inputQuality,
        float qualityMultiplier, int extra)
    {
        // Any input out of range returns 0, which callers can treat as no valid output; input
        // quality is limited to 1 to 64 by MaximumCandidates.
        if (baseAmount is < 1 or > 65535 || inputQuality is < 1 or > StationCraftRules.MaximumCandidates ||
            !EconomyRules.Finite(qualityMultiplier) || qualityMultiplier < 0 ||
            qualityMultiplier > 65535 || extra is < 0 or > 65535) return 0;
        // Example: base 1, quality 3, multiplier 0.5, extra 2 gives additions 2 × 1 × 0.5 = 1,
        // rounded up to 1, for a total of 1 + 1 + 2 = 4.
        float additions = (inputQuality - 1) * baseAmount * qualityMultiplier;
        if (!EconomyRules.Finite(additions)) return 0;
        double total = baseAmount + Math.Ceiling(additions) + extra;
        return total is >= 1 and <= 65535 ? (int)total : 0;
    }
    /// <summary>Fail-closed world, ownership, custody, survival and recipe authority.</summary>
    public static string Refusal(StationCraftRequest request, StationCraftProbe probe)
    {
        // Checks run in a fixed order and the first failure names the code, so the scope is
        // confirmed before any other probe field is trusted. An empty string means the probe is
        // accepted.
        if (probe == null || !request.Matches(probe.Scope)) return "scope";
        if (!probe.Owner || !probe.Authorized || !probe.Alive) return "authority";
        if (!probe.InventoryUnlocked) return "custody";
        if (!probe.Safe) return "survival";
        // The quote must be present and valid here, since the station usability check below reads
        // its RequiredLevel.
        if (!probe.RecipeKnown || probe.Quote == null || !probe.Quote.Valid ||
            probe.Quote.Output != request.Output) return "recipe";
        if (!probe.StationKnown || !probe.Loaded || !probe.Destination.Finite ||
            !EconomyRules.Finite(probe.Distance) || probe.Distance < 0 ||
            probe.Distance > MaximumDistance) return "station";
        if (!probe.Access) return "ward";
        if (probe.StationLevel < probe.Quote.RequiredLevel || !probe.Roof ||
            !probe.Fire) return "station usability";
        // A missing, non-finite or non-positive limit falls back to 300.
        float weightLimit = EconomyRules.Finite(probe.WeightLimit) &&
            probe.WeightLimit > 0 ? probe.WeightLimit : StationCraftRules.MaximumWeight;
        if (!probe.Materials || !probe.Capacity || !EconomyRules.Finite(probe.Weight) ||
            probe.Weight < 0 || probe.Weight > weightLimit) return "inventory";
        // Visibility is required only once the station is reached, so approaching does not depend
        // on it.
        if (probe.Reached && !probe.Visible) return "visibility";
        return "";
    }
}

public static class StationCraftConservation
{
    /// <summary>Every inventory stack consumed exactly equals the reserved cost.</summary>
    public static bool IsExact(StationCraftQuote quote,
        IEnumerable<StationCraftStack> before, IEnumerable<StationCraftStack> after)
    {
        // Compares the whole inventory before and after, so any change beyond the quote's costs
        // and output fails.
        if (quote == null || !quote.Valid || before == null || after == null)
            return false;
        // Reading at most 513 stacks lets more than 512 be rejected without enumerating an
        // unbounded sequence.
        StationCraftStack[] starting = before.Take(
                StationCraftRules.MaximumInventoryStacks + 1).ToArray();
        StationCraftStack[] finished = after.Take(
                StationCraftRules.MaximumInventoryStacks + 1).ToArray();
        if (starting.Length > StationCraftRules.MaximumInventoryStacks ||
            finished.Length > StationCraftRules.MaximumInventoryStacks ||
            starting.Any(i => !i.Valid) || finished.Any(i => !i.Valid)) return false;
        // Example: before holds item A at quality 1 × 10, the cost is A quality 1 × 4 and the
        // output is B × 1, so the expected totals are A:1 6 and B:1 1, and the after inventory
        // must total exactly those.
        Dictionary<string, long> expected = Totals(starting);
        foreach (StationCraftCost cost in quote.Costs)
        {
            string key = Key(cost.Item, cost.Quality);
            // Each cost must be covered at its exact quality; a shortfall or missing key fails.
            if (!expected.TryGetValue(key, out long available) || available < cost.Amount)
                return false;
            expected[key] = available - cost.Amount;
        }
        // Output is always expected at quality 1.
        string outputKey = Key(quote.Output, 1);
        expected.TryGetValue(outputKey, out long current);
        expected[outputKey] = current + quote.OutputAmount;
        // Zero totals are removed so that a fully consumed item matches its absence in the after
        // inventory.
        foreach (string key in expected.Where(i => i.Value == 0)
            .Select(i => i.Key).ToArray()) expected.Remove(key);
        Dictionary<string, long> observed = Totals(finished);
        return expected.Count == observed.Count && expected.All(i =>
            observed.TryGetValue(i.Key, out long value) && value == i.Value);
    }

    static Dictionary<string, long> Totals(IEnumerable<StationCraftStack> stacks)
    {
        // Sums amounts by item and quality with ordinal keys, so split stacks of the same item
        // compare as one total.
        Dictionary<string, long> totals = new(StringComparer.Ordinal);
        foreach (StationCraftStack stack in stacks)
        {
            string key = Key(stack.Item, stack.Quality);
            totals.TryGetValue(key, out long amount);
            totals[key] = amount + stack.Amount;
        }
        return totals;
    }
    /// <summary>
    /// The quality is formatted with the invariant culture, so keys do not vary with the current
    /// culture.
    /// </summary>
    static string Key(string item, int quality) => item + ":" +
        quality.ToString(CultureInfo.InvariantCulture);
}
