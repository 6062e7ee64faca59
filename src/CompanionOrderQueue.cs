/*
 * Runs a multi-step spoken order for a companion, one step at a time. Route decides what a chat
 * message means for the queue. While a queue is pending, single orders are passed through, used to
 * stop the queue, or refused with a busy reply. A message that doesn't parse as a single order is
 * tried as a compound order, which Begin loads and whose first step it runs at once. Update then
 * polls on the owning peer and starts each waiting step once the commander is near. Observe
 * reports whether the running step's work has finished, and CompoundOrderQueueRules decides
 * whether to wait, advance or stop.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed class CompanionOrderQueue : MonoBehaviour
{
    /// <summary>
    /// Update adds up deltaTime until it reaches this value, so the queue checks run at most about
    /// twice a second.
    /// </summary>
    private const float CheckSeconds = 0.5f;
    /// <summary>
    /// Present also needs a clear line of sight, so being within this distance alone is not enough.
    /// </summary>
    private const float PresenceMetres = 3f;

    private CompanionHumanoid body;
    private ZNetView view;
    /// <summary>
    /// Each step's intent is passed through this callback, and the Success of its result decides
    /// whether the queue continues.
    /// </summary>
    private Func<DialogueIntent, DialogueExecutionResult> execute;
    /// <summary>
    /// Player ID taken at load. Update drops the queue if the body's commander changes, and Tell
    /// messages only this player.
    /// </summary>
    private long commander;
    private int index;
    /// <summary>
    /// False means Update is still waiting for the commander to be present before running
    /// steps[index] through RunCurrent.
    /// </summary>
    private bool started;
    /// <summary>
    /// Set once the step's work has been seen running, so the rules can tell a step that never
    /// started from one that has finished.
    /// </summary>
    private bool observed;
    /// <summary>
    /// For gathering steps, a quota of zero counts as finished only after a non-zero quota was
    /// seen, so a zero reported before the work begins is not read as done.
    /// </summary>
    private bool sawOpenQuota;
    private bool waitNoticeGiven;
    private float stepStart;
    private float progressStart;
    private float timer;
    /// <summary>
    /// Last value read from lc_last_command; any change means a command was issued since then.
    /// </summary>
    private long seenNonce;
    /// <summary>
    /// Step kind and companion mode captured when the step started, handed to IsForeignCommand to
    /// judge a later command.
    /// </summary>
    private DialogueIntentKind watchKind;
    private int watchMode;
    private readonly List<DialogueIntent> steps = new List<DialogueIntent>();
    private readonly List<string> texts = new List<string>();
    /// <summary>
    /// Starting at -1 makes the first gathered count always register as progress and reset
    /// progressStart.
    /// </summary>
    private int lastConfirmed = -1;

    internal bool Pending => steps.Count > 0;

    // A compound request is executed in its original order. Every later action is
    // checked against a barrier observed only after that action was accepted, so a
    // failed or interrupted action leads to aborting instead of acting on stale state.
    internal static string Route(CompanionHumanoid body, string text, DialogueParseResult parsed,
        Func<DialogueIntent, DialogueExecutionResult> execute)
    {
        var component = body.GetComponent<CompanionOrderQueue>();
        var occupied = component != null && component.Pending;

        // A null return leaves the message to the caller's normal handling.
        if (parsed.Success)
        {
            if (!occupied) return null;

            var kind = parsed.Intent.Kind;
            // A stop order clears the queue only when the commander is present, and the order
            // itself still passes through.
            if (CompoundOrderQueueRules.IsStopOrder(kind))
            {
                if (component.Present()) component.Reset(null);
                return null;
            }
            if (CompoundOrderQueueRules.IsReadOnlyWhileQueued(kind)) return null;
            if (kind == DialogueIntentKind.Resume) return null;
            return component.BusyReply();
        }

        // Text that isn't a compound order returns null, a malformed one returns its parse
        // message, and a valid one is refused while another queue is running.
        var sequence = CompoundOrderParser.Parse(text);
        if (!sequence.IsSequence) return null;
        if (!sequence.Success) return sequence.Message;
        if (occupied) return component.BusyReply();
        return Begin(body, sequence, execute);
    }

    /// <summary>
    /// Drops the queue without any message to the player.
    /// </summary>
    internal static void Clear(CompanionHumanoid body)
    {
        var component = body.GetComponent<CompanionOrderQueue>();
        if (component != null) component.Reset(null);
    }

    private static string Begin(CompanionHumanoid body, CompoundOrderResult sequence,
        Func<DialogueIntent, DialogueExecutionResult> execute)
    {
        // Reuses an existing component, so repeated compound orders on one body share a single
        // queue.
        var component = body.GetComponent<CompanionOrderQueue>()
            ?? body.gameObject.AddComponent<CompanionOrderQueue>();
        component.Load(body, sequence, execute);

        // The first step runs at once, without the presence check Update applies to later steps.
        // If it is rejected, the queue is cleared and nothing else starts.
        var first = component.RunCurrent();
        if (!first.Success)
        {
            component.Reset(null);
            return PluginText.F("queue.the_remaining_parts_were_not_started", first.Message);
        }
        // The first step's own message is appended with a leading space, but only when it isn't
        // blank.
        return PluginText.F("queue.understood_i_will_do_it_in_order",
            component.PlanText(), string.IsNullOrWhiteSpace(first.Message) ? "" : " " + first.Message);
    }

    private void Load(CompanionHumanoid owner, CompoundOrderResult sequence,
        Func<DialogueIntent, DialogueExecutionResult> run)
    {
        body = owner;
        // view must be set before ReadNonce below, or the nonce baseline would read as 0.
        view = owner.GetComponent<ZNetView>();
        execute = run;
        commander = owner.Commander;
        steps.Clear();
        texts.Clear();
        steps.AddRange(sequence.Steps);
        texts.AddRange(sequence.Texts);
        index = 0;
        started = false;
        observed = false;
        sawOpenQuota = false;
        waitNoticeGiven = false;
        timer = 0f;
        lastConfirmed = -1;
        seenNonce = ReadNonce();
        // Takes steps[0] here, which assumes the parsed sequence has at least one step.
        watchKind = steps[0].Kind;
        watchMode = (int)owner.Mode;
    }

    private void Reset(string note)
    {
        if (!string.IsNullOrEmpty(note)) Tell(note);
        // Emptying steps makes Pending false, which stops Update and frees Route to accept new
        // orders.
        steps.Clear();
        texts.Clear();
        index = 0;
        started = false;
        observed = false;
        sawOpenQuota = false;
        waitNoticeGiven = false;
    }

    private DialogueExecutionResult RunCurrent()
    {
        var result = execute(steps[index]);
        // On failure no step state changes, and the caller decides whether to clear the queue.
        if (!result.Success) return result;

        started = true;
        observed = false;
        sawOpenQuota = false;
        waitNoticeGiven = false;
        stepStart = Time.time;
        progressStart = stepStart;
        lastConfirmed = -1;
        // The baseline is taken after execute returns, so a command value written during the
        // step's own execution is not later seen as a new command.
        seenNonce = ReadNonce();
        watchKind = steps[index].Kind;
        watchMode = (int)body.Mode;
        Tell(PluginText.F("queue.starting", index + 1, Label(index)));
        return result;
    }

    private void Update()
    {
        if (!Pending) return;
        timer += Time.deltaTime;
        if (timer < CheckSeconds) return;
        timer = 0f;

        // Only the ZDO owner drives the queue; other peers keep their state but do nothing.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        if (body.IsDead())
        {
            Reset(PluginText.T("queue.the_character_died_the_queue_was_cleared"));
            return;
        }
        if (body.Commander != commander)
        {
            // Quietly drop a queue whose commander changed; keeping the old queue would
            // act on the next owner's companion.
            Reset(null);
            return;
        }
        // A new command while a queued step is still running is a user interruption.
        if (ForeignCommandSeen()) return;

        if (!started)
        {
            if (!Present())
            {
                if (!waitNoticeGiven)
                {
                    waitNoticeGiven = true;
                    Tell(PluginText.F("queue.waiting_for_you_nearby_to_start", index + 1, Label(index)));
                }
                return;
            }
            // With three steps, the run at index 2 is followed at once by Reset(null). The last
            // step is therefore never watched to completion and gets no done message.
            var first = RunCurrent();
            if (!first.Success)
            {
                Reset(PluginText.F("queue.step_was_not_accepted_the_remaining_parts_were",
                    index + 1, first.Message));
            }
            else if (index == steps.Count - 1) Reset(null);
            return;
        }

        // Observe can itself call Reset, which is why Pending is checked again right after.
        var progressAvailable = Observe(out var reportedProgress, out var sinceProgress);
        if (!Pending) return; // the step itself cancelled the queue (home failure, stale target)
        // Decide receives the time since the step started and, for gathering steps, the time since
        // the gathered count last changed.
        var decision = CompoundOrderQueueRules.Decide(progressAvailable, observed,
            Time.time - stepStart, reportedProgress, sinceProgress);
        switch (decision)
        {
            case CompoundQueueDecision.Wait:
                return;
            case CompoundQueueDecision.Advance:
                Tell(PluginText.F("queue.done", index + 1, Label(index)));
                // The next step is not run here; it starts on a later tick once the commander is
                // present.
                index++;
                started = false;
                observed = false;
                sawOpenQuota = false;
                waitNoticeGiven = false;
                return;
            case CompoundQueueDecision.StallNotStarted:
                Reset(PluginText.F("queue.step_did_not_start_the_queue_is_stopped", index + 1, Label(index)));
                return;
            case CompoundQueueDecision.StallNoProgress:
                Reset(PluginText.F("queue.step_is_not_progressing_the_queue_is_stopped", index + 1, Label(index)));
                return;
            default:
                return;
        }
    }

    // Every step, regardless of the component that runs it, leaves one observable
    // condition. A step counts as running once its work is seen and as finished once
    // that work has ended.
    private bool Observe(out bool progressTracked, out float secondsSinceProgress)
    {
        progressTracked = false;
        secondsSinceProgress = 0f;
        var locked = body.InventoryMutationLocked;

        switch (steps[index].Kind)
        {
            case DialogueIntentKind.ReturnHome:
                // Arriving near home finishes the step. Otherwise a zero lc_homewalk means no home
                // walk is active, so the queue stops.
                if (NearHome()) return true;
                observed = true;
                if (view.GetZDO().GetLong("lc_homewalk", 0L) == 0L)
                {
                    Reset(PluginText.F("queue.step_i_did_not_get_home_so_the_queue_is_stopped", index + 1, Label(index)));
                    return false;
                }
                return false;

            case DialogueIntentKind.Scout:
            case DialogueIntentKind.Survey:
                // Scouting counts as finished once its task was seen active and is no longer
                // active, and inventory mutations are not locked.
                var probing = body.GetComponent<CompanionScout>()?.HasActiveTask ?? false;
                if (probing) observed = true;
                return observed && !probing && !locked;

            case DialogueIntentKind.GoalLoopOrder:
                var loop = body.GetComponent<CompanionGoalLoop>();
                var ledger = loop?.Current;
                var looping = loop?.Open == true;
                var homeOrder = ledger != null
                    ? (body.GetComponent<CompanionLongTrip>()?.HomeOrder(ledger) ?? HomeOrderState.NotHome)
                    : HomeOrderState.NotHome;
                var homing = homeOrder == HomeOrderState.Running;
                if (looping || homing) observed = true;
                // A goal pass counts as done only when the ledger is in the Done phase and any
                // home order is not Incomplete. GoalStep maps this to waiting, not done (which
                // resets the queue), or finished.
                var passDone = ledger != null && ledger.Phase == GoalPhase.Done
                    && homeOrder != HomeOrderState.Incomplete;
                var decision = CompoundOrderQueueRules.GoalStep(observed, looping, homing, locked, passDone);
                if (decision == CompoundOrderQueueRules.GoalStepState.Waiting) return false;
                if (decision == CompoundOrderQueueRules.GoalStepState.NotDone)
                {
                    Reset(PluginText.F("queue.step_was_not_finished_the_target_was_cancelled", index + 1, Label(index)));
                    return false;
                }
                return true;

            default:
                // If the quota reads 5 and gathered goes 0, then 2, then 4, each change restarts
                // progressStart. The step finishes when the quota reads 0 and inventory is
                // unlocked. Without progress data, the idle time keeps counting from the step's
                // start.
                progressTracked = true;
                var foraging = body.GetComponent<CompanionForaging>();
                int gathered = 0, quota = 0;
                bool tracked = foraging != null && foraging.TryGetProgress(out gathered,
                    out quota, out _, out _);
                if (tracked)
                {
                    observed = true;
                    if (quota > 0) sawOpenQuota = true;
                    if (gathered != lastConfirmed)
                    {
                        lastConfirmed = gathered;
                        progressStart = Time.time;
                    }
                }
                secondsSinceProgress = Time.time - progressStart;
                return tracked && sawOpenQuota && quota == 0 && !locked;
        }
    }

    private bool Present()
    {
        var player = Player.m_localPlayer;
        // The check is made on the local client and only when the local player is the commander.
        // The linecast between the two center points must hit nothing on the listed layers.
        if (player == null || player.GetPlayerID() != commander) return false;
        if (Vector3.Distance(body.transform.position, player.transform.position) > PresenceMetres)
            return false;
        return !Physics.Linecast(player.GetCenterPoint(), body.GetCenterPoint(), LayerMask.GetMask("Default", "terrain", "piece", "static_solid"));
    }

    private bool NearHome()
    {
        var zdo = view.GetZDO();
        // With no stored home, the step is never treated as arrived. Horizontal distance and
        // height difference are judged separately by HomeRules.Arrived.
        if (!zdo.GetBool("lc_has_home", false)) return false;
        var position = body.transform.position;
        var home = zdo.GetVec3("lc_home", position);
        var delta = position - home;
        return HomeRules.Arrived(new Vector2(delta.x, delta.z).magnitude, delta.y);
    }

    private long ReadNonce()
    {
        // A missing or invalid view reads as 0, the same as no command recorded.
        return view != null && view.IsValid() ? view.GetZDO().GetLong("lc_last_command", 0L) : 0L;
    }

    // A nonce that matches the end of a home walk or one of the companion's own commands
    // is passed on as such, so the rules can tell it apart from a new user command.
    private bool ForeignCommandSeen()
    {
        var nonce = ReadNonce();
        if (nonce == seenNonce) return false;
        // The baseline is updated before judging, so each new nonce is judged exactly once.
        seenNonce = nonce;
        // A zero nonce is never treated as the end of a home walk or as one of the companion's own
        // commands.
        var symphonyTransition = nonce != 0L
            && (nonce == body.HomeWalkEndNonce || body.IsOwnCommand(nonce));
        if (!CompoundOrderQueueRules.IsForeignCommand(watchKind, (int)body.Mode, watchMode, symphonyTransition))
            return false;
        Reset(PluginText.T("queue.you_gave_another_command_the_task_queue_was"));
        return true;
    }

    private string Label(int i)
    {
        var text = texts[i];
        // Only the first character is upper-cased, and an empty text stays empty.
        return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }

    private string PlanText()
    {
        var parts = new System.Collections.Generic.List<string>(steps.Count);
        for (var i = 0; i < steps.Count; i++) parts.Add((i + 1) + ") " + Label(i));
        return string.Join(", ", parts);
    }

    private string BusyReply()
    {
        // Shows the current step as a 1-based position out of the total step count.
        return PluginText.F("queue.first_i_will_finish_the_task_step_of_say_cancel", index + 1, steps.Count, Label(index));
    }

    private void Tell(string text)
    {
        var player = Player.m_localPlayer;
        // A commander of 0 means no recipient, and empty text is dropped.
        if (player != null && commander != 0 && player.GetPlayerID() == commander && text.Length > 0)
            player.Message(MessageHud.MessageType.TopLeft, text);
    }
}
