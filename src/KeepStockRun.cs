/*
 * Drives one keep-stock correction as a small state machine. Begin fixes the item, method, batch
 * count and scope stamps, then hands an ingredient target to AutoWorkSupply. Each Drive call
 * advances Supply, then Craft (an economy chain task) or Cook (the cooking module's autonomous
 * order), then Deposit (a haul task), and the job ends in Done or Failed. The caller must call
 * Drive every tick and act on the movement it returns. The task and revoke fields are shared
 * across phases, and progress is always measured as held product above the count taken at Begin.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

// One keep-stock correction: fetch what is missing, make it (craft on a station or cook), deposit.
internal sealed class KeepStockRun
{
    /// <summary>
    /// Time bound for the Craft phase, measured from phaseStarted by DriveTask; past it the task is
    /// aborted and reported as "TimedOut".
    /// </summary>
    private const float CraftSeconds = 300f;
    /// <summary>
    /// The same kind of bound for the Deposit phase, restarted when the deposit is queued.
    /// </summary>
    private const float DepositSeconds = 180f;
    private readonly CompanionHumanoid body;
    private readonly AutoWorkSupply supply;
    private string item = "";
    private KeepStockMethod method = KeepStockMethod.None;
    private int slot = -1;
    /// <summary>
    /// Batches asked for; after supply it is lowered to the batches the fetched inputs actually
    /// cover.
    /// </summary>
    private int planned;
    /// <summary>
    /// Held product count at Begin; Made and the deposit surplus are counted above it, so stock
    /// already in the pack is neither credited nor deposited.
    /// </summary>
    private int productBefore;
    /// <summary>
    /// Together with author and world, a scope stamp that InScope compares on every Drive; any
    /// difference ends the job.
    /// </summary>
    private long command;
    private long author;
    private long world;
    private float phaseStarted;
    /// <summary>
    /// Inputs of one batch, summed per prefab, so a recipe that lists a prefab twice counts once
    /// with the total.
    /// </summary>
    private readonly Dictionary<string, int> perBatch = new(StringComparer.Ordinal);
    /// <summary>
    /// Pack count of each input at Begin; the supply target and the batch count are judged above
    /// this baseline.
    /// </summary>
    private readonly Dictionary<string, int> kept = new(StringComparer.Ordinal);
    /// <summary>
    /// Id of the live economy task (chain craft or haul deposit); empty when none is live, which is
    /// what Abort and Settle test.
    /// </summary>
    private string task = "";
    /// <summary>
    /// Item whose craft permission was granted for this job and still has to be returned by Settle;
    /// empty when nothing is owed.
    /// </summary>
    private string revoke = "";

    internal string Item => item;

    internal int Slot => slot;

    internal KeepStockPhase Phase { get; private set; }

    internal KeepStockMethod Method => method;

    internal int Made { get; private set; }

    internal int Deposited { get; private set; }

    internal bool Active => Phase != KeepStockPhase.Idle
        && Phase != KeepStockPhase.Done && Phase != KeepStockPhase.Failed;

    internal bool CookRunning =>
        Phase == KeepStockPhase.Cook && body.GetComponent<CompanionCooking>()?.AutonomousJobActive == true;

    internal bool CookReplaced =>
        Phase == KeepStockPhase.Cook && body.GetComponent<CompanionCooking>()?.AutonomousReplaced == true;

    internal string Note { get; private set; } = "";

    internal KeepStockRun(CompanionHumanoid body)
    {
        this.body = body;
        supply = new AutoWorkSupply(body);
    }

    private int Count(string prefab) => EconomyInventory.Count(body.GetInventory(), prefab);

    private int Held(string prefab) => EconomyInventory.CountHeld(body.GetInventory(), prefab);

    /// <summary>
    /// Always cancels any earlier job and resets the counters first, so a refused Begin leaves
    /// Phase as Failed rather than the old phase.
    /// </summary>
    internal bool Begin(KeepStockLine line, KeepStockRecipe recipe, long commandStamp, out string refusal)
    {
        Cancel("a new keep-stock job");
        Settle();
        refusal = "";
        Note = "";
        Made = Deposited = 0;
        perBatch.Clear();
        kept.Clear();
        task = "";
        // Refuses a line that already reports a need, has no batch, or whose recipe makes a
        // different item.
        if (line == null || recipe == null || line.Need != KeepStockNeed.None || line.Batches < 1
            || recipe.Output != line.Item)
        {
            refusal = "no top-up in the last read";
            Phase = KeepStockPhase.Failed;
            return false;
        }
        if (body.GetComponent<CompanionEconomy>() == null)
        {
            refusal = "no economy module";
            Phase = KeepStockPhase.Failed;
            return false;
        }
        item = line.Item;
        method = line.Method;
        slot = line.Slot;
        planned = line.Batches;
        author = body.Commander;
        world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
        command = commandStamp;
        foreach (KeyValuePair<string, int> pair in recipe.Inputs)
        {
            perBatch[pair.Key] = (perBatch.TryGetValue(pair.Key, out int amount) ? amount : 0) + pair.Value;
        }
        Dictionary<string, int> target = new(StringComparer.Ordinal);
        foreach (KeyValuePair<string, int> pair in perBatch)
        {
            kept[pair.Key] = Count(pair.Key);
            // Example: 2 wood per batch, 3 batches and 5 wood in the pack give a target of 5 + 2*3
            // = 11; the long product and the clamp keep large counts from overflowing int.
            target[pair.Key] = (int)Math.Min(int.MaxValue, kept[pair.Key] + (long)pair.Value * planned);
        }
        productBefore = Held(item);
        phaseStarted = Time.time;
        Phase = supply.Begin(target, commandStamp, out refusal)
            ? KeepStockPhase.Supply : KeepStockPhase.Failed;
        // A supply refusal with no text is read as nothing left to fetch.
        if (Phase == KeepStockPhase.Failed && refusal.Length == 0)
        {
            refusal = "nothing to fetch: the pack already holds the inputs, which it never spends";
        }
        return Phase == KeepStockPhase.Supply;
    }

    /// <summary>
    /// The job holds only while this peer owns the companion's network view and the commander,
    /// world and command stamp all match what Begin stored.
    /// </summary>
    private bool InScope(long commandNow)
    {
        ZNetView view = body.GetComponent<ZNetView>();
        return view && view.IsValid() && view.IsOwner() && body.Commander == author
            && ZNet.instance != null && ZNet.instance.GetWorldUID() == world
            && commandNow == command;
    }

    /// <summary>
    /// Records the reason, cancels whatever is live and returns the new phase, so callers can
    /// return it directly.
    /// </summary>
    private KeepStockPhase Fail(string why)
    {
        Note = why;
        Cancel(why);
        Phase = KeepStockPhase.Failed;
        return Phase;
    }

    /// <summary>
    /// Outputs default to standing at the body's position with a stop distance of 2, and only a
    /// moving phase overwrites them; Settle runs first so an owed permission is returned as early
    /// as possible.
    /// </summary>
    internal KeepStockPhase Drive(float dt, long commandNow, Player? commander,
        out bool moves, out Vector3 destination, out float stop, out string status)
    {
        moves = false;
        destination = body.transform.position;
        stop = 2f;
        status = "";
        Settle();
        if (!Active)
        {
            return Phase;
        }
        if (!InScope(commandNow))
        {
            return Fail("the scope of the job ended (a new command, another owner or world)");
        }
        CompanionEconomy? economy = body.GetComponent<CompanionEconomy>();
        if (economy == null)
        {
            return Fail("no economy module");
        }
        switch (Phase)
        {
            case KeepStockPhase.Supply:
            {
                AutoSupplyState state = supply.Drive(dt, commandNow,
                    out moves, out destination, out stop, out status);
                if (state == AutoSupplyState.Running)
                {
                    return Phase;
                }
                // Any non-Running supply state ends the phase; the outcome is judged by what is
                // now in the pack, not by that state.
                moves = false;
                // Count is passed as a delegate so the pack is recounted now against the kept
                // baseline.
                int batches = KeepStockRules.BatchesAfterSupply(perBatch, Count, kept, planned);
                CompanionDiagnostics.Record(body, "keepstock", $"supply {state}: "
                    + $"{supply.Obtained} units taken out of the chests"
                    + (supply.Note.Length > 0 ? $" ({supply.Note})" : "")
                    + $"; batches now {batches} of {planned}");
                if (batches < 1)
                {
                    return Fail("the ingredients did not arrive"
                        + (supply.Note.Length > 0 ? $": {supply.Note}" : ""));
                }
                // Later phases work on the batches that arrived, not on the original plan.
                planned = batches;
                phaseStarted = Time.time;
                return method == KeepStockMethod.Cook ? StartCook(commander) : StartCraft(economy);
            }
            case KeepStockPhase.Craft:
            {
                string result = DriveTask(economy, EconomyTaskKind.Craft, dt, CraftSeconds,
                    out moves, out destination, out stop, out status);
                if (result == null)
                {
                    return Phase;
                }
                // Example: 12 held at Begin and 16 now gives Made 4; a lower count clamps to 0.
                Made = Math.Max(0, Held(item) - productBefore);
                CompanionDiagnostics.Record(body, "keepstock", $"craft {item} ended ({result}): "
                    + $"+{Made} in the pack" + (Note.Length > 0 ? $"; {Note}" : ""));
                task = "";
                // The task is cleared before Settle, because Settle will not revoke the permission
                // while a craft task is live.
                Settle();
                return Made > 0 ? StartDeposit(economy) : Fail(Note.Length > 0 ? Note : "the craft made nothing");
            }
            case KeepStockPhase.Cook:
            {
                CompanionCooking? cooking = body.GetComponent<CompanionCooking>();
                // While the cooking order runs, the phase waits and returns no movement.
                if (cooking != null && cooking.AutonomousJobActive)
                {
                    status = "";
                    return Phase;
                }
                Made = Math.Max(0, Held(item) - productBefore);
                CompanionDiagnostics.Record(body, "keepstock", $"cooking {item} ended: +{Made} in the pack"
                    + $" (the order's own receipts: {(cooking != null ? cooking.AutonomousReceived : 0)})");
                return Made > 0
                    ? StartDeposit(economy) : Fail("the cooking order made nothing");
            }
            case KeepStockPhase.Deposit:
            {
                string result = DriveTask(economy, EconomyTaskKind.Deposit, dt, DepositSeconds,
                    out moves, out destination, out stop, out status);
                if (result == null)
                {
                    return Phase;
                }
                // Deposited is read from the haul task's completed count when the task can still
                // be found.
                if (economy.ChainTryGetTask(task, out EconomyTask view) && view != null)
                {
                    Deposited = Math.Max(0, view.Completed);
                }
                task = "";
                CompanionDiagnostics.Record(body, "keepstock", $"deposit {item} ended ({result}): "
                    + $"{Deposited} of {Made} put into a chest" + (Note.Length > 0 ? $"; {Note}" : ""));
                Phase = KeepStockPhase.Done;
                return Phase;
            }
        }
        return Phase;
    }

    private KeepStockPhase StartCraft(CompanionEconomy economy)
    {
        // The queued craft is clamped to 1..10 batches; for example, 14 planned batches queue 10.
        int count = Math.Max(1, Math.Min(10, planned));
        if (!economy.ChainQueueCraft(item, count, out string result,
                out bool granted, out string reason))
        {
            return Fail("the craft was refused: " + reason);
        }
        task = result;
        // A permission granted just for this task is remembered in revoke, so Settle takes it back
        // once the craft ends.
        if (granted)
        {
            revoke = item;
        }
        Phase = KeepStockPhase.Craft;
        CompanionDiagnostics.Record(body, "keepstock",
            $"craft {item} x{count} queued (the economy's chain craft"
            + (granted ? ", a craft permission for this task" : "") + ")");
        return Phase;
    }

    private KeepStockPhase StartCook(Player? commander)
    {
        CompanionCooking? cooking = body.GetComponent<CompanionCooking>();
        // The cooking module is added on demand only when PermittedFor allows it.
        if (cooking == null && CompanionCooking.PermittedFor(body))
        {
            cooking = body.gameObject.AddComponent<CompanionCooking>();
        }
        // The cook order is clamped to 1..20; for example, 25 planned gives 20.
        int count = Math.Max(1, Math.Min(20, planned));
        string reason = "";
        if (commander == null || cooking == null
            || !cooking.TryBeginAutonomous(commander, item, count, out reason))
        {
            // The reason is picked in order: no module, then no commander, then the cooking
            // module's own refusal.
            return Fail("the cooking order was refused: " + (cooking == null
                ? "no cooking module or no cooking right" : commander == null
                ? "no commander" : reason));
        }
        Phase = KeepStockPhase.Cook;
        CompanionDiagnostics.Record(body, "keepstock",
            $"cooking {item} x{count} started (the ordinary cooking order)");
        return Phase;
    }

    private KeepStockPhase StartDeposit(CompanionEconomy economy)
    {
        // Surplus is the gain since Begin, capped by the Count of the pack; for example, a gain of
        // 4 with Count 3 deposits at most 3.
        int surplus = Math.Min(Math.Max(0, Held(item) - productBefore), Count(item));
        if (surplus < 1)
        {
            Phase = KeepStockPhase.Done;
            return Phase;
        }
        HaulChest? chest = null;
        float best = float.MaxValue;
        // With a base, chests are measured from its centre and only those within 40 units count;
        // without one, the nearest chest to the companion wins, with no limit.
        bool anchor = GatherLimitRuntime.TryBase(body, out Vector3 baseCenter);
        Vector3 from = anchor ? baseCenter : body.transform.position;
        foreach (HaulChest view in economy.HaulObserveChests(new[] { item }))
        {
            if (!view.DepositRight || !view.Usable || !view.Allows(item) || view.FreeFor(item) < 1)
            {
                continue;
            }
            HaulPoint point = economy.HaulChestPoint(view.Key);
            if (!point.Finite)
            {
                continue;
            }
            float dx = point.X - from.x;
            float dz = point.Z - from.z;
            // Horizontal distance on x and z only; height is ignored.
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            if (anchor && distance > 40f)
            {
                continue;
            }
            if (distance < best)
            {
                chest = view;
                best = distance;
            }
        }
        // No fitting chest ends the job as Done, not Failed, and the product stays in the pack.
        if (chest == null)
        {
            Note = "no chest near home takes it now: it stays in the pack (it counts as stock)";
            Phase = KeepStockPhase.Done;
            return Phase;
        }
        // A fresh id for the haul task, kept in task so DriveTask and Abort can find it.
        string result = Guid.NewGuid().ToString("N");
        if (!economy.HaulQueueDeposit(result, chest.Key, item,
                Math.Min(surplus, chest.FreeFor(item)), out string reason))
        {
            Note = "the deposit was refused: " + reason + "; it stays in the pack";
            Phase = KeepStockPhase.Done;
            return Phase;
        }
        task = result;
        phaseStarted = Time.time;
        Phase = KeepStockPhase.Deposit;
        return Phase;
    }

    /// <summary>
    /// Returns null while the task should keep going, or a result word once it ends: "TimedOut",
    /// "Changed", "Completed" or the task's status name. The checks run in order: time bound,
    /// economy busy, task identity, completion, failure; only then does it step the task.
    /// </summary>
    private string DriveTask(CompanionEconomy economy, EconomyTaskKind kind, float dt, float bound,
        out bool moves, out Vector3 destination, out float stop, out string status)
    {
        moves = false;
        destination = body.transform.position;
        stop = economy.InteractionStopDistance;
        status = "";
        if (Time.time - phaseStarted > bound)
        {
            Note = $"the {kind} ran past {bound:0} s";
            Abort(economy);
            return "TimedOut";
        }
        // While the economy is busy or failed, this tick waits without judging the task.
        if (economy.HasPendingOperation || economy.Failed)
        {
            return null;
        }
        // A missing task, or one now with another author, item or kind, counts as changed and is
        // aborted.
        if (!economy.ChainTryGetTask(task, out EconomyTask view) || view == null || view.Author != author
            || view.Item != item || view.Kind != kind)
        {
            Note = $"the {kind} task changed";
            Abort(economy);
            return "Changed";
        }
        if (view.Status == EconomyTaskStatus.Completed)
        {
            return "Completed";
        }
        // System interruptions are not failures; they fall through to the resume below.
        if (view.Terminal || view.Status == EconomyTaskStatus.Blocked
            || (view.Status == EconomyTaskStatus.Interrupted && !view.SystemInterruption))
        {
            Note = view.Reason.Length > 0 ? view.Reason : view.Status.ToString();
            Abort(economy);
            return view.Status.ToString();
        }
        // While another task is the economy's active one, this one waits.
        if (economy.ActiveTask?.Id != task)
        {
            return null;
        }
        economy.ResumeAfterInterruption();
        moves = economy.Evaluate(dt, out destination, out status);
        stop = economy.InteractionStopDistance;
        return null;
    }

    /// <summary>
    /// Phase must still be the task's own phase, because it picks the haul or the chain abort;
    /// after a deposit abort, partial progress is kept in Deposited.
    /// </summary>
    private void Abort(CompanionEconomy economy)
    {
        if (task.Length == 0)
        {
            return;
        }
        if (Phase == KeepStockPhase.Deposit)
        {
            economy.HaulAbort(task, "keep stock: " + Note);
        }
        else
        {
            economy.ChainAbort(task, "keep stock: " + Note);
        }
        if (Phase == KeepStockPhase.Deposit && economy.ChainTryGetTask(task, out EconomyTask view) && view != null)
        {
            Deposited = Math.Max(0, view.Completed);
        }
        task = "";
    }

    /// <summary>
    /// Returns the craft permission once no craft task is live; if the economy is missing or
    /// revoking fails, revoke is kept and retried on the next call.
    /// </summary>
    internal void Settle()
    {
        if (revoke.Length == 0)
        {
            return;
        }
        CompanionEconomy? economy = body.GetComponent<CompanionEconomy>();
        if (economy == null || (task.Length > 0 && Phase == KeepStockPhase.Craft))
        {
            return;
        }
        if (economy.ChainRevokeCraft(revoke))
        {
            revoke = "";
        }
    }

    /// <summary>
    /// Can be called in any phase: it stops supply, aborts a live economy task with why as Note,
    /// interrupts a cooking order and marks an active job Failed; Done and Failed stay as they are.
    /// </summary>
    internal void Cancel(string why)
    {
        supply.Cancel(why);
        CompanionEconomy? economy = body.GetComponent<CompanionEconomy>();
        if (economy != null && task.Length > 0)
        {
            Note = why;
            Abort(economy);
        }
        if (Phase == KeepStockPhase.Cook)
        {
            body.GetComponent<CompanionCooking>()?.InterruptAutonomous();
        }
        if (Active)
        {
            Phase = KeepStockPhase.Failed;
        }
        Settle();
    }
}
