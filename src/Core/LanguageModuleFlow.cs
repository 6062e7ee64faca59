/*
 * Sits between the local dialogue parser and an asynchronous language client. Respond first checks
 * the confirmation gate, then submits a request only for a failed "not understood" parse, and
 * returns an immediate local line; the module's answer later arrives in OnCompletion, which checks
 * the situation fence and the request-id ledger, parses and validates the answer, and hands the
 * outcome to the deliverLater callback. The shared state is the dialogue version, which each
 * Respond past the enabled check and each Cancel increments, and the saved local message. A
 * completion is applied only while no later Respond or Cancel has moved the version and the rest
 * of the fence is unchanged.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

// Decides what the local parser hands to the optional language module and
// turns a validated answer into a local reply. Local rules answer first;
// clear local intents never reach the module. The module is asked only
// when the phrase was not understood, and execution of what it proposes
// still goes through the deterministic dialogue intent path, exactly like
// a local intent would.
public sealed class LanguageModuleFlow
{
    /// <summary>
    /// Supplies fences, context, access checks, execution, localized texts and diagnostics.
    /// </summary>
    private readonly ILanguageFlowEnvironment env;
    private readonly LanguageModuleClient client;
    /// <summary>
    /// Monotonic clock in milliseconds, used as the time of gate offers and of confirmation
    /// attempts.
    /// </summary>
    private readonly Func<long> now;
    private readonly bool includeInventory;
    private readonly Action<string> deliver;
    /// <summary>
    /// Holds the proposal awaiting the player's confirmation; OnCompletion fills it for a Confirm
    /// decision and Respond consumes it.
    /// </summary>
    private readonly LanguageConfirmationGate gate = new LanguageConfirmationGate();
    /// <summary>
    /// Records applied request ids, so a second completion carrying the same id is dropped.
    /// </summary>
    private readonly LanguageApplyLedger ledger = new LanguageApplyLedger();
    /// <summary>
    /// Copied into every captured fence; since fence equality includes it, each increment makes
    /// completions of earlier requests stale.
    /// </summary>
    private int version;
    /// <summary>
    /// The local parser's message saved when a request starts, put in front of failure and
    /// rejection replies delivered later; every path that ends or replaces a request clears it.
    /// </summary>
    private string localMessage = "";

    /// <summary>
    /// Every argument except includeInventory is required; a null one throws ArgumentNullException.
    /// </summary>
    public LanguageModuleFlow(ILanguageFlowEnvironment environment, LanguageModuleClient client, Func<long> monotonicMilliseconds, bool includeInventory, Action<string> deliverLater)
    {
        env = environment ?? throw new ArgumentNullException(nameof(environment));
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        now = monotonicMilliseconds ?? throw new ArgumentNullException(nameof(monotonicMilliseconds));
        this.includeInventory = includeInventory;
        deliver = deliverLater ?? throw new ArgumentNullException(nameof(deliverLater));
    }

    public bool HasPendingConfirmation => gate.HasPending;
    public int DialogueVersion => version;

    // Either an immediate local reply, or null when the phrase is left to
    // the local rules alone. When the module was asked, its answer comes
    // later through deliverLater once its completion arrives.
    public string Respond(string text, DialogueParseResult parsed)
    {
        // A disabled client returns null before the version moves, so fences already captured stay
        // current.
        if (!client.Enabled) return null;
        // The version is raised before cancelling so that a completion of the previous request
        // that still arrives no longer matches any new fence.
        version++;
        client.Cancel(this);
        localMessage = "";

        // Captured after the increment, so the fence carries the new version; an invalid fence
        // (zero world, empty NPC id or zero commander) leaves the phrase to local rules.
        var fence = env.CaptureFence(version);
        if (!fence.IsValid) return null;

        // A pending proposal is checked before the parse result; outcomes other than the three
        // handled below fall through to the normal path.
        var confirmation = gate.TryConfirm(text, fence, now(), out var pending, out var confirmReason);
        switch (confirmation)
        {
            case LanguageConfirmationResult.Confirmed:
                // Empty model reply, so the composer returns only the game's execution outcome.
                return ExecuteIntent(pending, "", true);
            case LanguageConfirmationResult.Expired:
                return env.Text("lang.confirm_expired", "Время подтверждения истекло; ничего не выполнено. Повтори поручение.", "The confirmation window expired; nothing was done. Repeat the request.");
            case LanguageConfirmationResult.Stale:
                return env.Text("lang.confirm_stale", "Обстановка изменилась с момента предложения; ничего не выполнено. Повтори поручение.", "The situation changed since the proposal; nothing was done. Repeat the request.");
        }

        // Only a genuine "not understood" outcome is eligible; any other
        // parser failure is a definite refusal and must not be handed to
        // the module.
        if (parsed.Success || !LanguageFreeText.IsUnrecognized(parsed)) return null;

        // A GUID in "N" format is 32 hex characters, inside the 8 to 48 ASCII identifier range
        // TryBuild demands.
        if (!LanguageRequestBuilder.TryBuild(Guid.NewGuid().ToString("N"), text, env.CaptureContext(), includeInventory, out var request, out var buildError) || request == null)
        {
            env.Diagnostic("language-skip", "reason=" + buildError);
            return parsed.Message + " " + Unavailable();
        }

        var submitted = client.TrySubmit(request, fence, this);
        if (!submitted.Started)
        {
            env.Diagnostic("language-skip", "reason=" + submitted.Status + "; retry_ms=" + submitted.RetryAfterMs);
            // Busy gets the busy note; RateLimited and Backoff share the rate-limit note; any
            // other status gets the generic unavailable note.
            string note = submitted.Status == LanguageSubmitStatus.Busy
                ? env.Text("lang.busy", "(Языковой модуль занят предыдущим запросом; ничего не выполнено.)", "(The language module is busy with a previous request; nothing was done.)")
                : (submitted.Status == LanguageSubmitStatus.RateLimited || submitted.Status == LanguageSubmitStatus.Backoff)
                    ? env.Text("lang.rate_limited", "(Языковой модуль временно не используется из-за ограничения частоты; ничего не выполнено.)", "(The language module is paused by its rate limit; nothing was done.)")
                    : Unavailable();
            return parsed.Message + " " + note;
        }

        // Saved only after the request really started, so skipped requests leave no prefix behind.
        localMessage = parsed.Message;
        env.Diagnostic("language-request", "bytes=" + request.Bytes);
        return env.Text("lang.thinking", "Обдумываю фразу с помощью языкового модуля. Пока ничего не выполнено; если ответ не придёт вовремя, останется локальный разбор.", "I am thinking about that phrase with the language module. Nothing has been done yet; if no answer arrives in time, only the local parsing stays.");
    }

    /// <summary>
    /// Runs once per completion; every exit logs a diagnostic, and only the fence and duplicate
    /// exits deliver nothing.
    /// </summary>
    public void OnCompletion(LanguageCompletion completion)
    {
        // Taken and cleared first, so even a stale or duplicate completion cannot leave the
        // message for a later one.
        string prefix = localMessage;
        localMessage = "";
        var fence = env.CaptureFence(version);
        // Equals includes the dialogue version, so any Respond or Cancel after submission makes
        // this completion stale.
        if (!fence.IsValid || !fence.Equals(completion.Fence))
        {
            env.Diagnostic("language-stale", "reason=context");
            return;
        }
        // Checked after the fence but before the status, so a failed completion also uses up its
        // request id.
        if (!ledger.TryMarkApplied(completion.RequestId))
        {
            env.Diagnostic("language-duplicate", "reason=replay");
            return;
        }
        if (completion.Status != LanguageCompletionStatus.Succeeded)
        {
            env.Diagnostic("language-failed", "status=" + completion.Status + "; code=" + completion.FailureCode + "; ms=" + completion.ElapsedMs);
            // TimedOut gets the timeout text; every other unsuccessful status gets the error text
            // carrying the failure code.
            string reason = completion.Status == LanguageCompletionStatus.TimedOut
                ? env.Text("lang.timeout", "Языковой модуль не ответил вовремя; остаётся локальный разбор. Ничего не выполнено.", "The language module did not answer in time; only local parsing stays. Nothing was done.")
                : env.Format("lang.error", "Языковой модуль не смог ответить ({0}); остаётся локальный разбор. Ничего не выполнено.", "The language module could not answer ({0}); only local parsing stays. Nothing was done.", completion.FailureCode);
            deliver(prefix + " " + reason);
            return;
        }
        if (!LanguageModuleResponseParser.TryParse(completion.RawResponse, completion.RequestId, out var response, out var rejection))
        {
            deliver(prefix + " " + RejectedNote(rejection));
            return;
        }
        var decision = LanguageModuleValidator.Decide(response);
        // Rejections log their reason, every other kind logs its risk.
        env.Diagnostic("language-decision", "kind=" + decision.Kind + (decision.Kind == LanguageDecisionKind.Reject ? "; reason=" + decision.Rejection : "; risk=" + decision.Risk));

        string outcome;
        switch (decision.Kind)
        {
            // Reply and Clarify only speak, with the model tag in front; nothing is executed.
            case LanguageDecisionKind.Reply:
            case LanguageDecisionKind.Clarify:
                outcome = LanguageReplyComposer.ModelTag + decision.Reply;
                break;
            case LanguageDecisionKind.Query:
                // Queries still need access; when it is denied, the access reason alone is the
                // reply.
                var access = env.CheckAccess();
                outcome = access.Allowed ? LanguageReplyComposer.Query(decision.Intent.Kind, QuerySnapshot(decision.Intent.Kind)) : access.Reason;
                break;
            case LanguageDecisionKind.Execute:
                // Executes without a player confirmation, yet still through CanExecute and Execute
                // in ExecuteIntent.
                outcome = ExecuteIntent(decision.Intent, decision.Reply, false);
                break;
            case LanguageDecisionKind.Confirm:
                // The proposal is stored with this completion's fence and time, so Respond can
                // later refuse it as expired or stale.
                gate.Offer(decision.Intent, decision.TypedPhrase, completion.RequestId, fence, now());
                outcome = LanguageReplyComposer.ModelTag + decision.Reply + " "
                    + env.Format("lang.confirm_prompt", "Понял это как «{0}». Для этого нужно твоё подтверждение: скажи «да» в течение минуты. Пока ничего не выполнено.", "I understood this as \"{0}\". This needs your confirmation: say \"yes\" within a minute. Nothing has been done yet.", decision.TypedPhrase);
                break;
            // Reject and any other kind end here, with the saved local message in front.
            default:
                outcome = prefix + " " + RejectedNote(decision.Rejection);
                break;
        }
        deliver(outcome);
    }

    // Cancels the running request when the deterministic situation changed
    // while it was waiting.
    public bool CancelIfStale(LanguageContextFence requestFence)
    {
        // Does not touch the version. Returns false when the situation still matches, or when the
        // client reports nothing was cancelled; only a real cancellation clears the saved message.
        var current = env.CaptureFence(version);
        if (current.IsValid && current.Equals(requestFence)) return false;
        if (!client.Cancel(this)) return false;
        localMessage = "";
        env.Diagnostic("language-cancel", "reason=stale");
        return true;
    }

    public void Cancel(string reason)
    {
        // Raising the version and clearing the gate means neither a running request nor a pending
        // proposal can still take effect.
        version++;
        gate.Clear();
        localMessage = "";
        client.Cancel(this);
        // The reason is cut to at most 24 ASCII letters, digits or underscores before logging.
        env.Diagnostic("language-cancel", "reason=" + LanguageText.SafeCode(reason, 24));
    }

    /// <summary>
    /// Access is checked, then CanExecute, then Execute, so nothing runs unless both checks pass; a
    /// failed check returns its text instead of an outcome.
    /// </summary>
    private string ExecuteIntent(DialogueIntent intent, string modelReply, bool confirmedByPlayer)
    {
        var access = env.CheckAccess();
        if (!access.Allowed) return access.Reason;
        if (!env.CanExecute(intent)) return CoreText.Text(DialogueReplyTexts.MutationUnavailable);
        var result = env.Execute(intent);
        env.Diagnostic("language-intent", "kind=" + intent.Kind + "; accepted=" + result.Success + "; confirmed=" + confirmedByPlayer);
        // The composer shows the model phrase only when the execution succeeded.
        return LanguageReplyComposer.Action(modelReply, result);
    }

    private DialogueSnapshot QuerySnapshot(DialogueIntentKind kind)
    {
        var snapshot = env.CaptureSnapshot(kind);
        // Filled so that a Capabilities query appends the module's capability line.
        snapshot.LanguageNote = LanguageCapabilityNote(env);
        return snapshot;
    }

    // Admission line saying that the optional module may interpret
    // phrases the local parser does not understand.
    public static string LanguageCapabilityNote(ILanguageFlowEnvironment environment) =>
        environment.Text("lang.capability_note", " Фразы, которые не разобрал локальный разбор, может истолковать необязательный языковой модуль: он только предлагает намерение, а выполнение идёт через обычные проверки. Бой, движение и выживание от него не зависят.", " Phrases the local parser does not understand may be interpreted by the optional language module: it only proposes an intent and execution goes through the usual checks. Combat, movement and survival do not depend on it.");

    private string Unavailable() =>
        env.Text("lang.unavailable", "(Языковой модуль сейчас недоступен; отвечаю только локальными правилами, ничего не выполнено.)", "(The language module is unavailable; local rules only, nothing was done.)");

    /// <summary>
    /// Logs the rejection on every call, then returns the localized note naming it.
    /// </summary>
    private string RejectedNote(LanguageRejection rejection)
    {
        env.Diagnostic("language-rejected", "reason=" + rejection);
        return env.Format("lang.rejected", "Ответ языкового модуля отклонён проверкой ({0}); остаётся локальный разбор. Ничего не выполнено.", "The language module reply was rejected by validation ({0}); only local parsing stays. Nothing was done.", rejection.ToString());
    }
}
