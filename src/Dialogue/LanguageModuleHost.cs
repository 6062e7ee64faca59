/*
 * Turns configuration into an optional language-module client and relays that client's work to the
 * dialogue code. Initialize binds every setting, then builds the HTTP provider and client only
 * when the module is enabled and the endpoint, key-variable, header and model checks all pass;
 * every early return leaves no client. Pump, Cancel and Shutdown read the static client into a
 * local, catch any exception and route problems through one throttled reporter. The HTTP transport
 * posts JSON, caps the response size and decodes strict UTF-8. The two small classes register
 * default texts for localization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Dialogue
{
    /// <summary>
    /// All state is static, so there is one module per process. Initialize replaces it and Shutdown
    /// clears it.
    /// </summary>
    internal static class LanguageModuleHost
    {
        /// <summary>
        /// The stopwatch starts once, on first use of the class. Its elapsed milliseconds are the
        /// single time base for Now, the client's rate limits and failure throttling.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static LanguageModuleClient client;
        private static bool includeInventory = true;
        private static ManualLogSource log;
        /// <summary>
        /// This is the earliest clock time at which ReportFailure may record again. The value zero
        /// lets the first failure through.
        /// </summary>
        private static long nextFailureLogMs;
        /// <summary>
        /// Holds the last seen value of the client's CancellationCallbackFailures counter. A change
        /// in that value, not its size, triggers one report.
        /// </summary>
        private static int observedCancellationFailures;
        internal static LanguageModuleClient Client { get { return client; } }
        /// <summary>
        /// Active is false both when no client was built and when one exists but is disabled.
        /// </summary>
        internal static bool Active { get { return client != null && client.Enabled; } }
        internal static bool IncludeInventory { get { return includeInventory; } }

        /// <summary>
        /// Milliseconds since Clock started, not wall time.
        /// </summary>
        internal static long Now { get { return Clock.ElapsedMilliseconds; } }

        internal static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            // Shutdown clears any previous client first. A repeated Initialize therefore starts
            // with no client, and every early return below leaves the module off.
            Shutdown();
            log = logger;
            nextFailureLogMs = 0;
            observedCancellationFailures = 0;
            try
            {
                // Every entry is bound before the Enabled check, so all settings are written to
                // the config file even while the module is off.
                ConfigEntry<bool> enabled = config.Bind("LanguageModule", "Enabled", false,
                    "Optional language module for free-form phrases the local parser does not understand. "
                    + "OFF by default. When ON, that phrase, a bounded snapshot (mode, status, HP/SP, inventory summary, last replies) "
                    + "and the list of allowed intents are sent to Endpoint. No coordinates, world/save/NPC ids, player names or keys are sent. "
                    + "Typed commands, combat, navigation and survival never wait for it, and a reply can only propose an intent that passes the usual checks.");
                ConfigEntry<string> endpointEntry = config.Bind("LanguageModule", "Endpoint", "",
                    "HTTPS URL of the language service, including local servers. No credentials, query string or fragment.");
                ConfigEntry<string> keyEnv = config.Bind("LanguageModule", "ApiKeyEnvVar", "",
                    "NAME of the environment variable that holds the API key. Never put the key itself here or in any config file. Empty = send no key (a local server).");
                ConfigEntry<string> authEntry = config.Bind("LanguageModule", "AuthHeader", "Authorization",
                    "Header that carries the key. Authorization sends 'Bearer <key>'; any other name sends the raw key.");
                ConfigEntry<string> formatEntry = config.Bind("LanguageModule", "Format", "contract",
                    new ConfigDescription("contract = the service implements this mod's JSON contract; chat = OpenAI-compatible /chat/completions.",
                        new AcceptableValueList<string>("contract", "chat")));
                ConfigEntry<string> modelEntry = config.Bind("LanguageModule", "Model", "", "Model name for the chat format (optional).");
                // Seconds here become milliseconds below, so the allowed range of 1 to 30 gives a
                // TimeoutMs of 1000 to 30000.
                ConfigEntry<int> timeout = config.Bind("LanguageModule", "TimeoutSeconds", 8,
                    new ConfigDescription("Time budget for one request, seconds. After it the local reply is used.",
                        new AcceptableValueRange<int>(1, 30)));
                ConfigEntry<int> interval = config.Bind("LanguageModule", "MinIntervalSeconds", 3,
                    new ConfigDescription("Minimum pause between requests, seconds.", new AcceptableValueRange<int>(1, 60)));
                ConfigEntry<int> perMinute = config.Bind("LanguageModule", "MaxRequestsPerMinute", 10,
                    new ConfigDescription("Request rate limit.", new AcceptableValueRange<int>(1, 60)));
                // The value is read once at setup, so a later change to this entry takes effect
                // only when Initialize runs again.
                includeInventory = config.Bind("LanguageModule", "SendInventorySummary", true,
                    "Include a short inventory summary (item names and counts) in the snapshot.").Value;

                // Off is the default. Returning here leaves client null and Active false.
                if (!enabled.Value) return;

                Uri endpoint;
                string refusal;
                // The endpoint must pass the policy and also come back non-null. The policy's
                // refusal text is copied into the warning.
                if (!LanguageEndpointPolicy.TryValidate(endpointEntry.Value, out endpoint, out refusal) || endpoint == null)
                {
                    logger.LogWarning("Language module stays off: Endpoint refused (" + refusal + ").");
                    return;
                }
                // An empty name after trimming means no key is sent; any other name must be a
                // valid variable name. The warning does not echo the configured value.
                string envName = (keyEnv.Value ?? "").Trim();
                if (envName.Length != 0 && !LanguageEndpointPolicy.IsValidEnvironmentName(envName))
                {
                    logger.LogWarning("Language module stays off: ApiKeyEnvVar must be the NAME of an environment variable. The configured text is not shown.");
                    return;
                }
                // The value is trimmed before validation, and a null entry becomes an empty string
                // first.
                string authHeader = (authEntry.Value ?? "").Trim();
                if (!LanguageEndpointPolicy.IsValidHeaderName(authHeader))
                {
                    logger.LogWarning("Language module stays off: AuthHeader is not a valid header name.");
                    return;
                }
                string model = (modelEntry.Value ?? "").Trim();
                if (model.Length != 0 && !LanguageEndpointPolicy.IsValidModelName(model))
                {
                    logger.LogWarning("Language module stays off: Model name has invalid characters.");
                    return;
                }
                // Any value other than chat selects the contract format. The AcceptableValueList
                // on the entry limits it to these two.
                LanguageWireFormat format = formatEntry.Value == "chat" ? LanguageWireFormat.ChatCompletions : LanguageWireFormat.Contract;
                // The provider receives the variable name, not the key. The delegate reads the
                // environment only when the provider calls it, so the key itself never passes
                // through the config.
                HttpJsonLanguageProvider provider = new HttpJsonLanguageProvider(new LanguageHttpOptions
                {
                    Endpoint = endpoint,
                    ApiKeyEnvironmentName = envName,
                    AuthHeaderName = authHeader,
                    Model = model,
                    Format = format
                }, CreateTransport(),
                    delegate(string name) { return Environment.GetEnvironmentVariable(name); });
                // The interval is converted the same way as the timeout, so 3 seconds becomes 3000
                // ms. The clock delegate gives the client the same Stopwatch time base as Now.
                client = new LanguageModuleClient(provider, new LanguageModuleOptions
                {
                    Enabled = true,
                    TimeoutMs = timeout.Value * 1000,
                    MinimumIntervalMs = interval.Value * 1000,
                    MaximumRequestsPerMinute = perMinute.Value
                }, delegate { return Clock.ElapsedMilliseconds; });
                // Only the endpoint's host is logged, not the full URL.
                logger.LogInfo("Language module ENABLED by config: unrecognized free-form phrases and a bounded state snapshot go to host " + endpoint.Host + ". Local commands, combat, navigation and survival do not use it. Not verified in game.");
            }
            catch (Exception ex)
            {
                // Any exception thrown during setup leaves the module off.
                client = null;
                logger.LogWarning("Language module stays off after a setup error: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// NoInlining keeps the transport's construction in its own method. A load failure of the
        /// HTTP types then surfaces when this call is made inside Initialize's try block, not when
        /// Initialize itself is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ILanguageTransport CreateTransport()
        {
            return new HttpClientLanguageTransport();
        }

        /// <summary>
        /// Pump is called repeatedly. Each call first lets the in-flight request's owning flow
        /// judge its fence, then takes at most one completion and hands it to the flow that owns
        /// it.
        /// </summary>
        internal static void Pump()
        {
            // The client is read once into a local, so a Shutdown or Initialize reached from the
            // callbacks below cannot swap the client out during this call.
            LanguageModuleClient current = client;
            if (current == null) return;
            try
            {
                object owner;
                LanguageContextFence fence;
                if (current.TryGetInFlight(out owner, out fence))
                {
                    LanguageModuleFlow flow = owner as LanguageModuleFlow;
                    if (flow != null) flow.CancelIfStale(fence);
                }
                ReportCancellationFailures(current);
                LanguageCompletion completion;
                if (!current.Pump(out completion) || completion == null) return;
                // The counter is checked again after the client's Pump, so a change during that
                // call is reported in the same tick.
                ReportCancellationFailures(current);
                // An owner that is not a LanguageModuleFlow receives nothing, and its completion
                // is dropped here.
                LanguageModuleFlow target = completion.Owner as LanguageModuleFlow;
                if (target != null) target.OnCompletion(completion);
            }
            catch (Exception ex)
            {
                // The exception type name becomes part of the code, for example
                // delivery_InvalidOperationException. The message is not recorded.
                ReportFailure("delivery_" + ex.GetType().Name);
            }
        }

        internal static void Cancel(object owner)
        {
            LanguageModuleClient current = client;
            try
            {
                // When there is no client, Cancel does nothing.
                if (current != null) current.Cancel(owner);
                if (current != null) ReportCancellationFailures(current);
            }
            catch (Exception ex)
            {
                ReportFailure("cancel_" + ex.GetType().Name);
            }
        }

        internal static void Shutdown()
        {
            // The field is cleared before cancelling, so any later Pump or Active read sees no
            // client even if Cancel throws.
            LanguageModuleClient current = client;
            client = null;
            try
            {
                if (current != null) current.Cancel(null);
                if (current != null) ReportCancellationFailures(current);
            }
            catch (Exception ex) { ReportFailure("shutdown_" + ex.GetType().Name); }
        }

        /// <summary>
        /// Example: with 0 observed and the client now reporting 3, one report is made and 3 is
        /// stored, so those three failures are never reported again.
        /// </summary>
        private static void ReportCancellationFailures(LanguageModuleClient current)
        {
            if (current.CancellationCallbackFailures == observedCancellationFailures) return;
            observedCancellationFailures = current.CancellationCallbackFailures;
            ReportFailure("cancellation_callback");
        }

        private static void ReportFailure(string code)
        {
            // At most one failure is recorded per 5000 ms. A failure at 1200 ms is recorded and
            // moves the next slot to 6200 ms; failures before then are dropped from both
            // diagnostics and the log.
            long now = Clock.ElapsedMilliseconds;
            if (now < nextFailureLogMs) return;
            nextFailureLogMs = now + 5000;
            CompanionDiagnostics.RecordSession("language-error", code);
            // A logger that throws is discarded for good, and later failures still reach the
            // session diagnostics.
            try { if (log != null) log.LogWarning("Language module failure: " + code); }
            catch (Exception) { log = null; }
        }
    }

    internal sealed class HttpClientLanguageTransport : ILanguageTransport
    {
        /// <summary>
        /// One client is shared by all requests. Its handler does not follow redirects, so a 3xx
        /// status is returned below as a non-success response with empty text.
        /// </summary>
        private static readonly HttpClient Http = CreateClient();

        private static HttpClient CreateClient()
        {
            HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            /// The request budget comes from the caller's cancellation token.
            http.Timeout = Timeout.InfiniteTimeSpan;
            return http;
        }

        /// <summary>
        /// A header the request refuses, or a body that is not valid UTF-8, raises
        /// LanguageProviderException. A non-2xx status returns the status with empty text instead
        /// of throwing.
        /// </summary>
        public async Task<LanguageTransportResponse> SendAsync(LanguageTransportRequest request, CancellationToken cancellationToken)
        {
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, request.Endpoint))
            {
                // The body is encoded as UTF-8 without a byte-order mark.
                message.Content = new StringContent(request.Body, new UTF8Encoding(false), "application/json");
                foreach (KeyValuePair<string, string> header in request.Headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        throw new LanguageProviderException("header_refused");
                }
                // ResponseHeadersRead returns once the headers arrive. The status can be checked
                // first, and the body is then streamed under the size cap instead of being
                // buffered whole.
                using (HttpResponseMessage response = await Http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    int status = (int)response.StatusCode;
                    if (status < 200 || status > 299)
                        return new LanguageTransportResponse(status, "", false);
                    using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (MemoryStream memory = new MemoryStream())
                    {
                        byte[] buffer = new byte[4096];
                        bool truncated = false;
                        int read;
                        // Each read also honours the caller's token, so the time budget covers
                        // reading the body, not only waiting for the headers.
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            /// Past the response limit only the part that still fits is kept.
                            long room = request.MaximumResponseBytes - memory.Length;
                            // Example: with a limit of 10000, 8192 bytes kept and a read of 4096,
                            // room is 1808. Those 1808 bytes are written, truncated is set and
                            // reading stops.
                            if (read > room)
                            {
                                // When room is zero or below, the limit was already reached and
                                // nothing more is written.
                                if (room > 0L) memory.Write(buffer, 0, (int)room);
                                truncated = true;
                                break;
                            }
                            memory.Write(buffer, 0, read);
                        }
                        string text;
                        try
                        {
                            // The second argument makes the decoder throw on invalid bytes instead
                            // of substituting them. A cut in the middle of a multi-byte character
                            // at the size cap also fails here.
                            text = new UTF8Encoding(false, true).GetString(memory.ToArray());
                        }
                        catch (ArgumentException)
                        {
                            throw new LanguageProviderException("response_encoding");
                        }
                        // The truncated flag travels with the text so the caller can tell a
                        // cut-off body from a complete one.
                        return new LanguageTransportResponse(status, text, truncated);
                    }
                }
            }
        }
    }

    internal static class LanguageModuleTranslationDefaults
    {
        /// <summary>
        /// Registers a Russian and an English fallback text for each key. The {0} placeholders are
        /// filled by whoever formats the text.
        /// </summary>
        internal static void Register()
        {
            CompanionLocalization.RegisterDefaults("lang.thinking",
                "Обдумываю фразу с помощью языкового модуля. Пока ничего не выполнено; если ответ не придёт вовремя, останется локальный разбор.",
                "I am thinking about that phrase with the language module. Nothing has been done yet; if no answer arrives in time, only the local parsing stays.");
            CompanionLocalization.RegisterDefaults("lang.busy",
                "(Языковой модуль занят предыдущим запросом; ничего не выполнено.)",
                "(The language module is busy with a previous request; nothing was done.)");
            CompanionLocalization.RegisterDefaults("lang.rate_limited",
                "(Языковой модуль временно не используется из-за ограничения частоты; ничего не выполнено.)",
                "(The language module is paused by its rate limit; nothing was done.)");
            CompanionLocalization.RegisterDefaults("lang.unavailable",
                "(Языковой модуль сейчас недоступен; отвечаю только локальными правилами, ничего не выполнено.)",
                "(The language module is unavailable; local rules only, nothing was done.)");
            CompanionLocalization.RegisterDefaults("lang.timeout",
                "Языковой модуль не ответил вовремя; остаётся локальный разбор. Ничего не выполнено.",
                "The language module did not answer in time; only local parsing stays. Nothing was done.");
            CompanionLocalization.RegisterDefaults("lang.error",
                "Языковой модуль не смог ответить ({0}); остаётся локальный разбор. Ничего не выполнено.",
                "The language module could not answer ({0}); only local parsing stays. Nothing was done.");
            CompanionLocalization.RegisterDefaults("lang.rejected",
                "Ответ языкового модуля отклонён проверкой ({0}); остаётся локальный разбор. Ничего не выполнено.",
                "The language module reply was rejected by validation ({0}); only local parsing stays. Nothing was done.");
            CompanionLocalization.RegisterDefaults("lang.confirm_prompt",
                "Понял это как «{0}». Для этого нужно твоё подтверждение: скажи «да» в течение минуты. Пока ничего не выполнено.",
                "I understood this as \"{0}\". This needs your confirmation: say \"yes\" within a minute. Nothing has been done yet.");
            CompanionLocalization.RegisterDefaults("lang.confirm_expired",
                "Время подтверждения истекло; ничего не выполнено. Повтори поручение.",
                "The confirmation window expired; nothing was done. Repeat the request.");
            CompanionLocalization.RegisterDefaults("lang.confirm_stale",
                "Обстановка изменилась с момента предложения; ничего не выполнено. Повтори поручение.",
                "The situation changed since the proposal; nothing was done. Repeat the request.");
            // This text starts with a space so it can be appended directly after another reply.
            CompanionLocalization.RegisterDefaults("lang.capability_note",
                " Фразы, которые не разобрал локальный разбор, может истолковать необязательный языковой модуль: он только предлагает намерение, а выполнение идёт через обычные проверки. Бой, движение и выживание от него не зависят.",
                " Phrases the local parser does not understand may be interpreted by the optional language module: it only proposes an intent and execution goes through the usual checks. Combat, movement and survival do not depend on it.");
        }
    }

    internal static class ReportsTranslationDefaults
    {
        internal static void Register()
        {
            // Copies every entry of ProactiveReportTexts.All into the same default table, in the
            // list's order.
            foreach (ProactiveReportTexts.Entry item in ProactiveReportTexts.All)
                CompanionLocalization.RegisterDefaults(item.Key, item.Ru, item.En);
        }
    }
}
