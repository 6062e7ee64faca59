/*
 * Lets a companion's weather-driven action be prepared once and then confirmed against a native
 * start receipt. TryPrepare checks the contract, evaluates the weather rules and stores the scope,
 * action and time as the single pending attempt. AcceptStartReceipt re-checks all of this against
 * current facts and, on a match, records the scope as last confirmed. Expire drops a pending
 * attempt older than ReceiptTimeout, and Cancel clears it at any time.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

public readonly struct TripWeatherActionScope
{
    public long Command { get; }
    public long Commander { get; }
    public string Npc { get; }
    public long Observation { get; }
    public long PermissionEpoch { get; }
    public long World { get; }

    public TripWeatherActionScope(long world, string npc, long commander, long command, long observation, long permissionEpoch)
    {
        World = world;
        Npc = npc ?? "";
        Commander = commander;
        Command = command;
        Observation = observation;
        PermissionEpoch = permissionEpoch;
    }

    public bool Valid
    {
        get
        {
            // The scope is invalid for a zero world or commander, or a non-positive command,
            // observation or epoch. A companion id that is empty, over 64 characters, or holds
            // control, whitespace, surrogate or format characters is also invalid.
            if (World == 0 || Commander == 0 || Command <= 0 || Observation <= 0 || PermissionEpoch <= 0 || string.IsNullOrEmpty(Npc) || Npc.Length > 64)
                return false;
            foreach (char value in Npc)
                if (char.IsControl(value) || char.IsWhiteSpace(value) || char.IsSurrogate(value) ||
                    char.GetUnicodeCategory(value) == System.Globalization.UnicodeCategory.Format) return false;
            return true;
        }
    }

    public bool Same(TripWeatherActionScope other) =>
        World == other.World && string.Equals(Npc, other.Npc, StringComparison.Ordinal) &&
        Commander == other.Commander && Command == other.Command &&
        Observation == other.Observation && PermissionEpoch == other.PermissionEpoch;
}

/// <summary>
/// Prepared weather requests own the one unconfirmed native Go/Wait attempt.  A confirmed start is
/// tied to the owner, companion, command, observation and permission epoch; a new command therefore
/// has to prove that its newer observation is forward time, not a replay of the earlier attempt.
/// </summary>
public sealed class TripWeatherActionGate
{
    public const double MaximumObservationAge = 3d;
    public const double ReceiptTimeout = 5d;

    private bool pending;
    private TripWeatherActionScope scope;
    private TripWeatherAction action = TripWeatherAction.None;
    private double preparedAt;
    /// <summary>
    /// confirmed and lastConfirmed survive Cancel, so after the first confirmed start every later
    /// TryPrepare is bound to that world, companion and commander.
    /// </summary>
    private bool confirmed;
    private TripWeatherActionScope lastConfirmed;

    public long ConfirmedStarts { get; private set; }
    public int PendingCount => pending ? 1 : 0;

    public bool TryPrepare(
        TripWeatherCatalog catalog,
        TripWeatherFacts facts,
        TripWeatherActionContract contract,
        out TripWeatherAction requested)
    {
        requested = TripWeatherAction.None;
        // After a confirmed start, a new preparation must keep the same world, companion and
        // commander and carry a strictly newer observation. An equal or older observation is
        // refused as a possible replay.
        if (pending || !ContractValid(contract) ||
            (confirmed && (
                lastConfirmed.World != contract.Scope.World ||
                lastConfirmed.Npc != contract.Scope.Npc ||
                lastConfirmed.Commander != contract.Scope.Commander ||
                contract.Scope.Observation <= lastConfirmed.Observation)))
            return false;

        TripWeatherDecision decision = TripWeatherRules.Evaluate(catalog, facts);
        if (decision.Action == TripWeatherAction.None)
            return false;
        // Waiting needs a safe place and any other action needs a verified route; otherwise
        // nothing is prepared.
        if ((decision.Action == TripWeatherAction.Wait && !facts.SafeWaitingPlace) ||
            (decision.Action != TripWeatherAction.Wait && !contract.RouteVerified))
            return false;

        scope = contract.Scope;
        action = decision.Action;
        preparedAt = contract.Now;
        pending = true;
        requested = action;
        return true;
    }

    public bool AcceptStartReceipt(
        TripWeatherCatalog catalog,
        TripWeatherFacts currentFacts,
        TripWeatherActionContract current,
        TripWeatherNativeStartReceipt receipt)
    {
        // The receipt must match the pending scope and action, be observed between preparation and
        // now, and arrive within ReceiptTimeout. Prepared at 10 s, a check at 15 s passes, while
        // one at 15.1 s fails.
        if (!pending || !ContractValid(current) || !scope.Same(current.Scope) || !scope.Same(receipt.Scope) ||
            !receipt.NativeStartObserved || receipt.Action != action ||
            !Finite(receipt.ObservedAt) || receipt.ObservedAt < preparedAt || receipt.ObservedAt > current.Now ||
            current.Now - preparedAt > ReceiptTimeout)
            return false;

        // The weather is evaluated again on current facts. If it now calls for a different action,
        // the receipt is rejected and the attempt stays pending.
        TripWeatherDecision currentDecision = TripWeatherRules.Evaluate(catalog, currentFacts);
        if (currentDecision.Action != action)
            return false;
        if ((action == TripWeatherAction.Wait && !currentFacts.SafeWaitingPlace) ||
            (action != TripWeatherAction.Wait && !current.RouteVerified))
            return false;

        lastConfirmed = scope;
        confirmed = true;
        Cancel();
        if (ConfirmedStarts < long.MaxValue) ConfirmedStarts++;
        return true;
    }

    public bool Expire(double now)
    {
        // Uses the same strict bound as the receipt check: prepared at 10 s, Expire(15) keeps the
        // attempt and Expire(15.1) drops it. A non-finite time, or one before preparedAt, does not
        // expire it.
        if (!pending || !Finite(now) || now < preparedAt || now - preparedAt <= ReceiptTimeout)
            return false;
        Cancel();
        return true;
    }

    public void Cancel()
    {
        pending = false;
        scope = default;
        action = TripWeatherAction.None;
        preparedAt = 0;
    }

    /// <summary>
    /// Every permission flag must hold. Now must be finite, non-negative, not earlier than
    /// ObservedAt, and at most MaximumObservationAge seconds after it.
    /// </summary>
    private static bool ContractValid(TripWeatherActionContract contract) => contract.Enabled &&
        contract.Scope.Valid && contract.OwnerConfirmed && contract.CommanderAuthority &&
        contract.TripRightConfirmed && contract.InventoryReceiptClear && contract.ExecutorReady &&
        Finite(contract.Now) && Finite(contract.ObservedAt) && contract.Now >= 0 && contract.ObservedAt >= 0 &&
        contract.Now >= contract.ObservedAt && contract.Now - contract.ObservedAt <= MaximumObservationAge;

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
