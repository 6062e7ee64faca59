/*
 * Lets the game ask an injected language provider for text while keeping at most one request
 * alive, bounded by time, start rate and size, and then controls what may be applied.
 * LanguageModuleClient.TrySubmit starts a request after checks on enablement, busy state, the
 * interval or backoff window, starts per minute and request size, and the caller then polls Pump
 * until it yields a LanguageCompletion carrying the request id, fence and owner given at submit.
 * Cancel or a timeout detaches a running task instead of waiting for it, and submits report Busy
 * until that detached task completes. A proposed intent can be held in LanguageConfirmationGate
 * until a confirmation reply arrives, and LanguageApplyLedger refuses request ids it has recently
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class LanguageProviderException : Exception
    {
        public string Code { get; }

        /// <summary>
        /// The code is passed through LanguageText.SafeCode with a limit of 40 for both the message
        /// and Code, and Code falls back to "provider_error" when that leaves nothing; Pump reports
        /// Code as the completion's failure code.
        /// </summary>
        public LanguageProviderException(string code)
            : base("language provider failure: " + LanguageText.SafeCode(code, 40))
        {
            Code = LanguageText.SafeCode(code, 40);
            if (Code.Length == 0) Code = "provider_error";
        }
    }

    /// <summary>Disabled provider. It never starts a worker or model and can never complete.</summary>
    public sealed class NullLanguageModuleProvider : ILanguageModuleProvider
    {
        /// <summary>
        /// IsEnabled is false, so LanguageModuleClient.Enabled is false and TrySubmit returns
        /// Disabled before RequestAsync could be reached; that is why RequestAsync may simply
        /// throw.
        /// </summary>
        public static readonly NullLanguageModuleProvider Instance = new NullLanguageModuleProvider();
        private NullLanguageModuleProvider() { }
        public string Name => "none";
        public bool IsEnabled => false;
        public Task<string> RequestAsync(LanguageModuleRequest request, CancellationToken cancellationToken)
        {
            throw new InvalidOperationException("The null language provider is never asked.");
        }
    }

    /// <summary>Deterministic provider for tests. No model, network or worker thread.</summary>
    public sealed class FakeLanguageModuleProvider : ILanguageModuleProvider
    {
        /// <summary>
        /// Open requests in arrival order; CompleteNext and FailNext resolve the oldest one that is
        /// still unfinished.
        /// </summary>
        private readonly List<TaskCompletionSource<string>> pending = new List<TaskCompletionSource<string>>();
        public bool IsEnabled { get; set; } = true;
        public string Name => "fake";
        public List<LanguageModuleRequest> Requests { get; } = new List<LanguageModuleRequest>();
        public Func<LanguageModuleRequest, string> Handler { get; set; }
        public int CancelledCount { get; private set; }

        public Task<string> RequestAsync(LanguageModuleRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            // With a Handler the task is already complete and nothing is added to pending, so
            // CompleteNext and FailNext find nothing to resolve.
            if (Handler != null) return Task.FromResult(Handler(request));
            var source = new TaskCompletionSource<string>();
            // CancelledCount grows only when this callback is the one that ends the task, so a
            // request already completed or failed is not counted.
            cancellationToken.Register(() => { if (source.TrySetCanceled()) CancelledCount++; });
            pending.Add(source);
            return source.Task;
        }

        /// <summary>
        /// True only when an open request existed and this call gave it the response.
        /// </summary>
        public bool CompleteNext(string response)
        {
            TaskCompletionSource<string> source;
            return Take(out source) && source.TrySetResult(response);
        }

        public bool FailNext(Exception exception)
        {
            TaskCompletionSource<string> source;
            return Take(out source) && source.TrySetException(exception);
        }

        /// <summary>
        /// Pops from the front and drops entries that already finished, for example by
        /// cancellation: with pending [A cancelled, B open], A is discarded and B is returned; an
        /// empty or fully finished list gives false.
        /// </summary>
        private bool Take(out TaskCompletionSource<string> source)
        {
            source = null;
            while (pending.Count != 0)
            {
                source = pending[0];
                pending.RemoveAt(0);
                if (!source.Task.IsCompleted) return true;
            }
            return false;
        }
    }

    public sealed class LanguageModuleOptions
    {
        public bool Enabled { get; set; }
        public int TimeoutMs { get; set; } = 8000;
        public int MinimumIntervalMs { get; set; } = 3000;
        public int MaximumRequestsPerMinute { get; set; } = 10;
        public int MaximumRequestBytes { get; set; } = 8192;
        public int MaximumResponseBytes { get; set; } = 4096;
        public bool UseWorkerThread { get; set; } = true;

        /// <summary>
        /// Returns a clamped copy; the client calls this in its constructor, so later edits to the
        /// caller's object do not reach it. For example TimeoutMs 100 becomes 250 and
        /// MaximumRequestsPerMinute 0 becomes 1.
        /// </summary>
        public LanguageModuleOptions Normalized()
        {
            return new LanguageModuleOptions
            {
                Enabled = Enabled,
                UseWorkerThread = UseWorkerThread,
                TimeoutMs = Math.Max(250, Math.Min(30000, TimeoutMs)),
                MinimumIntervalMs = Math.Max(0, Math.Min(60000, MinimumIntervalMs)),
                MaximumRequestsPerMinute = Math.Max(1, Math.Min(60, MaximumRequestsPerMinute)),
                MaximumRequestBytes = Math.Max(256, Math.Min(8192, MaximumRequestBytes)),
                MaximumResponseBytes = Math.Max(256, Math.Min(4096, MaximumResponseBytes))
            };
        }
    }

    public readonly struct LanguageSubmitResult
    {
        public LanguageSubmitStatus Status { get; }
        public int RetryAfterMs { get; }
        public bool Started { get { return Status == LanguageSubmitStatus.Started; } }
        public LanguageSubmitResult(LanguageSubmitStatus status, int retryAfterMs)
        {
            Status = status;
            // A negative wait is reported as 0.
            RetryAfterMs = Math.Max(0, retryAfterMs);
        }
    }

    public sealed class LanguageCompletion
    {
        public LanguageCompletionStatus Status { get; }
        public string RawResponse { get; }
        public string FailureCode { get; }
        public string RequestId { get; }
        public LanguageContextFence Fence { get; }
        public object Owner { get; }
        public long ElapsedMs { get; }
        /// <summary>
        /// Internal, so outside this assembly completions come only from the client's Pump.
        /// </summary>
        internal LanguageCompletion(LanguageCompletionStatus status, string raw, string failureCode, string requestId,
            LanguageContextFence fence, object owner, long elapsedMs)
        {
            Status = status;
            RawResponse = raw;
            FailureCode = failureCode;
            RequestId = requestId;
            Fence = fence;
            Owner = owner;
            ElapsedMs = elapsedMs;
        }
    }

    /// <summary>
    /// Bounded single-request coordinator over an injected provider. Cancellation is cooperative: a late result
    /// is consumed and discarded, never applied. Timeout never uses a hard thread abort.
    /// </summary>
    public sealed class LanguageModuleClient
    {
        private readonly ILanguageModuleProvider provider;
        private readonly LanguageModuleOptions options;
        private readonly Func<long> clock;
        /// <summary>
        /// Start times of recent requests, oldest first; TrySubmit drops those older than 60
        /// seconds and uses the count for the per-minute limit.
        /// </summary>
        private readonly Queue<long> starts = new Queue<long>();
        private Task<string> task;
        private CancellationTokenSource source;
        /// <summary>
        /// A task detached by Cancel or timeout, kept with its token source until it completes so
        /// its fault can be observed and the source disposed.
        /// </summary>
        private Task abandonedTask;
        private CancellationTokenSource abandonedSource;
        private string requestId = "";
        private long startedAt;
        private long deadline;
        /// <summary>
        /// Earliest clock value at which the next start is allowed; raised both by the minimum
        /// interval after each start and by the failure backoff.
        /// </summary>
        private long blockedUntil;
        private int failures;
        private LanguageContextFence fence;
        private object owner;

        /// <summary>
        /// All deadlines, intervals and ages compare values from monotonicMilliseconds, so it must
        /// not go backwards.
        /// </summary>
        public LanguageModuleClient(ILanguageModuleProvider provider, LanguageModuleOptions options, Func<long> monotonicMilliseconds)
        {
            this.provider = provider ?? throw new ArgumentNullException(nameof(provider));
            this.options = (options ?? throw new ArgumentNullException(nameof(options))).Normalized();
            clock = monotonicMilliseconds ?? throw new ArgumentNullException(nameof(monotonicMilliseconds));
        }

        public bool Enabled { get { return options.Enabled && provider.IsEnabled; } }
        public string ProviderName { get { return provider.Name; } }
        public bool InFlight { get { return task != null; } }
        public int StartedCount { get; private set; }
        public int CancelledCount { get; private set; }
        /// <summary>A provider may throw only while honoring cancellation; that stays non-fatal here.</summary>
        public int CancellationCallbackFailures { get; private set; }
        public int ConsecutiveFailures { get { return failures; } }

        public LanguageSubmitResult TrySubmit(LanguageModuleRequest request, LanguageContextFence requestFence, object requestOwner)
        {
            long now = clock();
            // Runs first so that an abandoned task that has since completed no longer makes this
            // submit report Busy.
            ReleaseAbandoned();
            if (!Enabled || request == null) return new LanguageSubmitResult(LanguageSubmitStatus.Disabled, 0);
            if (task != null || abandonedTask != null) return new LanguageSubmitResult(LanguageSubmitStatus.Busy, 0);
            // With no recorded failures the block can only be the start interval, otherwise it is
            // backoff; the remaining wait is capped to fit an int.
            if (now < blockedUntil)
                return new LanguageSubmitResult(failures == 0 ? LanguageSubmitStatus.IntervalBlocked : LanguageSubmitStatus.Backoff, (int)Math.Min(int.MaxValue, blockedUntil - now));
            while (starts.Count != 0 && now - starts.Peek() >= 60000) starts.Dequeue();
            // Example: limit 10, oldest of ten starts at 1000, now 30000: RetryAfterMs is 1000 +
            // 60000 − 30000 = 31000.
            if (starts.Count >= options.MaximumRequestsPerMinute)
                return new LanguageSubmitResult(LanguageSubmitStatus.RateLimited, (int)Math.Min(int.MaxValue, starts.Peek() + 60000 - now));
            if (request.Bytes > options.MaximumRequestBytes) return new LanguageSubmitResult(LanguageSubmitStatus.Oversize, 0);
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            Task<string> started;
            try
            {
                var token = tokenSource.Token;
                var target = provider;
                // On the worker path Task.Run unwraps the provider's task into one Task<string>,
                // and a token cancelled before the delegate runs cancels it without calling the
                // provider.
                started = options.UseWorkerThread ? Task.Run(() => target.RequestAsync(request, token), token) : provider.RequestAsync(request, token);
                if (started == null) throw new InvalidOperationException();
            }
            catch (Exception)
            {
                // A synchronous throw or a null task counts toward backoff but not toward starts
                // or StartedCount.
                tokenSource.Dispose();
                RegisterFailure(now);
                return new LanguageSubmitResult(LanguageSubmitStatus.ProviderError, 0);
            }
            task = started;
            source = tokenSource;
            requestId = request.RequestId;
            fence = requestFence;
            owner = requestOwner;
            startedAt = now;
            deadline = now + options.TimeoutMs;
            StartedCount++;
            starts.Enqueue(now);
            // Math.Max keeps a longer backoff window already in force.
            blockedUntil = Math.Max(blockedUntil, now + options.MinimumIntervalMs);
            return new LanguageSubmitResult(LanguageSubmitStatus.Started, 0);
        }

        /// <summary>The one unfinished request, if any. Both outputs are empty when none is in flight.</summary>
        public bool TryGetInFlight(out object requestOwner, out LanguageContextFence requestFence)
        {
            requestOwner = task == null ? null : owner;
            requestFence = task == null ? default(LanguageContextFence) : fence;
            return task != null;
        }

        /// <summary>
        /// Returns true exactly once per request, either with its final result or with a timeout,
        /// and then clears the request so the next submit can start.
        /// </summary>
        public bool Pump(out LanguageCompletion completion)
        {
            completion = null;
            long now = clock();
            ReleaseAbandoned();
            Task<string> finished = task;
            if (finished == null) return false;
            long elapsed = Math.Max(0, now - startedAt);
            if (finished.IsCompleted)
            {
                if (finished.Status == TaskStatus.RanToCompletion)
                {
                    string raw = finished.Result ?? "";
                    // Character length is checked first because each character is at least one
                    // UTF-8 byte, so a string longer than the limit in characters is surely over
                    // it in bytes.
                    if (raw.Length > options.MaximumResponseBytes || System.Text.Encoding.UTF8.GetByteCount(raw) > options.MaximumResponseBytes)
                    {
                        completion = Make(LanguageCompletionStatus.Oversize, "", "response_oversize", elapsed);
                        RegisterFailure(now);
                    }
                    else
                    {
                        completion = Make(LanguageCompletionStatus.Succeeded, raw, "", elapsed);
                        // Success resets the failure count, so later blocks come only from the
                        // minimum interval.
                        failures = 0;
                    }
                }
                else
                {
                    string code = "provider_error";
                    if (finished.IsCanceled) code = "cancelled";
                    else if (finished.Exception != null)
                    {
                        Exception cause = finished.Exception.GetBaseException();
                        // A LanguageProviderException keeps its own code; any other exception
                        // becomes "transport_" followed by its type name.
                        code = cause is LanguageProviderException providerFailure ? providerFailure.Code : "transport_" + LanguageText.SafeCode(cause.GetType().Name, 40);
                    }
                    completion = Make(LanguageCompletionStatus.Failed, "", code, elapsed);
                    RegisterFailure(now);
                }
                // The task is complete, so Finish disposes its token source now instead of
                // abandoning it.
                Finish(false);
                return true;
            }
            // The deadline is checked only when the task has not completed, so a result that is
            // already there wins over a late poll.
            if (now >= deadline)
            {
                // Ownership is released at once. A non-cooperative task may finish later, but cannot apply.
                completion = Make(LanguageCompletionStatus.TimedOut, "", "timeout", elapsed);
                RegisterFailure(now);
                Finish(true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null owner cancels whatever is in flight; otherwise the owner must be the same
        /// reference given at submit. No completion follows and no failure or backoff is recorded.
        /// </summary>
        public bool Cancel(object requestOwner)
        {
            if (task == null || (requestOwner != null && !object.ReferenceEquals(requestOwner, owner))) return false;
            CancelledCount++;
            Finish(true);
            return true;
        }

        private LanguageCompletion Make(LanguageCompletionStatus status, string raw, string code, long elapsed)
        {
            return new LanguageCompletion(status, raw, code, requestId, fence, owner, elapsed);
        }

        /// <summary>
        /// Per-request state is cleared before the task is handled, so InFlight and TryGetInFlight
        /// report nothing even while an abandoned task keeps running.
        /// </summary>
        private void Finish(bool abandon)
        {
            Task<string> finished = task;
            CancellationTokenSource finishedSource = source;
            task = null;
            source = null;
            owner = null;
            requestId = "";
            fence = default(LanguageContextFence);
            if (finished == null) return;
            // An already finished task must never keep the client busy. A running one is used no longer.
            if (abandon && !finished.IsCompleted)
            {
                abandonedTask = finished;
                abandonedSource = finishedSource;
                // Cancelling runs registered callbacks synchronously, and a throwing callback
                // surfaces here as an AggregateException.
                try { finishedSource?.Cancel(); }
                catch (ObjectDisposedException) { }
                // A cancellation callback that throws is counted, not fatal.
                catch (AggregateException) { CancellationCallbackFailures++; }
            }
            else
            {
                ObserveFault(finished);
                finishedSource?.Dispose();
            }
        }

        private void ReleaseAbandoned()
        {
            Task abandoned = abandonedTask;
            if (abandoned == null || !abandoned.IsCompleted) return;
            ObserveFault(abandoned);
            abandonedSource?.Dispose();
            abandonedTask = null;
            abandonedSource = null;
        }

        /// <summary>
        /// Reading Exception on a faulted task marks it observed, so it is not reported later as an
        /// unobserved task exception.
        /// </summary>
        private static void ObserveFault(Task finished)
        {
            if (finished.IsFaulted) GC.KeepAlive(finished.Exception);
        }

        private void RegisterFailure(long now)
        {
            failures++;
            // Backoff doubles from 5 seconds: failures 1, 2, 3 and 4 give 5000, 10000, 20000 and
            // 40000 ms, and the fifth would give 80000, capped at 60000; the shift stops at 4.
            long backoff = Math.Min(60000, 5000L << Math.Min(failures - 1, 4));
            blockedUntil = Math.Max(blockedUntil, now + backoff);
        }
    }

    /// <summary>
    /// Holds one proposed intent until the player confirms it with an exact phrase, in the same situation,
    /// within 60 seconds. Any other reply declines it.
    /// </summary>
    public sealed class LanguageConfirmationGate
    {
        /// <summary>
        /// Matched after normalization, so entries are lowercase and written with "е" rather than
        /// "ё".
        /// </summary>
        private static readonly HashSet<string> Words = new HashSet<string>(StringComparer.Ordinal)
            { "да", "подтверждаю", "подтверждаю это", "да подтверждаю", "yes", "confirm", "y" };
        private bool pending;
        private DialogueIntent intent;
        private string phrase = "";
        private string requestId = "";
        private LanguageContextFence fence;
        private long offeredAt;

        public bool HasPending { get { return pending; } }
        public string PendingPhrase { get { return pending ? phrase : ""; } }

        public static bool IsConfirmationText(string text)
        {
            // Overlong or control-character text is rejected before normalizing. Example: "  Да! "
            // trims to "Да!", lowercases to "да!", loses the trailing "!" and matches.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 40) return false;
            foreach (char c in text) if (char.IsControl(c)) return false;
            string normalized = text.Trim().ToLowerInvariant().Replace('ё', 'е').TrimEnd('.', '!', ' ');
            return Words.Contains(normalized);
        }

        /// <summary>
        /// Replaces any intent already pending without reporting it and restarts the 60-second
        /// window.
        /// </summary>
        public void Offer(DialogueIntent proposed, string typedPhrase, string offeredRequestId, LanguageContextFence offeredFence, long nowMs)
        {
            intent = proposed;
            phrase = typedPhrase ?? "";
            requestId = offeredRequestId ?? "";
            fence = offeredFence;
            offeredAt = nowMs;
            pending = true;
        }

        public void Clear()
        {
            pending = false;
            intent = default(DialogueIntent);
            phrase = "";
            requestId = "";
            fence = default(LanguageContextFence);
        }

        /// <summary>
        /// Any reply that is not a confirmation declines and clears the offer. A confirmation also
        /// clears it, then expiry is checked before the situation, so an offer at 1000 confirmed at
        /// 62000 (age 61000) is Expired even if stale; a negative age also counts as expired.
        /// </summary>
        public LanguageConfirmationResult TryConfirm(string playerText, LanguageContextFence current, long nowMs,
            out DialogueIntent confirmed, out string confirmedRequestId)
        {
            confirmed = default(DialogueIntent);
            confirmedRequestId = "";
            if (!pending) return LanguageConfirmationResult.None;
            if (!IsConfirmationText(playerText)) { Clear(); return LanguageConfirmationResult.Declined; }
            long ageMs = nowMs - offeredAt;
            bool expired = ageMs < 0 || ageMs > 60000;
            bool stale = !fence.SameSituation(current);
            DialogueIntent stored = intent;
            string storedId = requestId;
            Clear();
            if (expired) return LanguageConfirmationResult.Expired;
            if (stale) return LanguageConfirmationResult.Stale;
            confirmed = stored;
            confirmedRequestId = storedId;
            return LanguageConfirmationResult.Confirmed;
        }
    }

    /// <summary>Remembers the most recent applied request ids so none is applied twice.</summary>
    public sealed class LanguageApplyLedger
    {
        private readonly Queue<string> order = new Queue<string>();
        private readonly HashSet<string> applied = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// After 33 distinct ids the oldest is evicted and would be accepted again.
        /// </summary>
        private const int Capacity = 32;

        public bool TryMarkApplied(string requestId)
        {
            // Null or empty ids are never recorded, and an id already present returns false
            // without changing the order.
            if (string.IsNullOrEmpty(requestId) || !applied.Add(requestId)) return false;
            order.Enqueue(requestId);
            while (order.Count > Capacity) applied.Remove(order.Dequeue());
            return true;
        }

        public bool WasApplied(string requestId) { return !string.IsNullOrEmpty(requestId) && applied.Contains(requestId); }
    }

    public static class LanguageFreeText
    {
        /// <summary>
        /// True for a failed parse whose message is the parser's own not-understood text.
        /// </summary>
        public static bool IsUnrecognized(DialogueParseResult parsed)
        {
            // Requires both a failed parse and a non-null message that
            // DialogueParserTexts.IsNotUnderstood accepts; other failures are not counted as
            // unrecognized.
            return !parsed.Success && parsed.Message != null && DialogueParserTexts.IsNotUnderstood(parsed.Message);
        }
    }
}
