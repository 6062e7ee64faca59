using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Dialogue
{
    /// <summary>
    /// The language service over HTTP: one JSON POST per request through the transport, and the
    /// model's answer (the reply object of this mod's schema) handed back as raw text for the
    /// response parser. Contract format: the service receives {"system","request"} and answers with
    /// the reply object itself. Chat format: an OpenAI-compatible /chat/completions body, and the
    /// reply object is the first choice's message content. Any failure ends as a
    /// LanguageProviderException with a short code; the key never appears in one.
    /// </summary>
    internal sealed class HttpJsonLanguageProvider : ILanguageModuleProvider
    {
        private readonly LanguageHttpOptions options;
        private readonly ILanguageTransport transport;
        private readonly Func<string, string> readEnvironment;

        internal HttpJsonLanguageProvider(LanguageHttpOptions options, ILanguageTransport transport, Func<string, string> readEnvironment)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            this.readEnvironment = readEnvironment ?? (name => null);
        }

        public string Name => options.Format == LanguageWireFormat.ChatCompletions ? "http-chat" : "http-contract";

        public bool IsEnabled => options.Endpoint != null;

        public async Task<string> RequestAsync(LanguageModuleRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new LanguageProviderException("request_missing");
            if (options.Endpoint == null) throw new LanguageProviderException("endpoint_missing");
            var headers = new List<KeyValuePair<string, string>>();
            string envName = options.ApiKeyEnvironmentName ?? "";
            if (envName.Length > 0)
            {
                // The key is read when the request is made, so a changed variable applies at once.
                string key = readEnvironment(envName);
                if (string.IsNullOrWhiteSpace(key)) throw new LanguageProviderException("api_key_missing");
                key = key.Trim();
                bool bearer = string.Equals(options.AuthHeaderName, "Authorization", StringComparison.OrdinalIgnoreCase);
                headers.Add(new KeyValuePair<string, string>(options.AuthHeaderName, bearer ? "Bearer " + key : key));
            }
            bool chat = options.Format == LanguageWireFormat.ChatCompletions;
            string body = chat ? ChatBody(request) : ContractBody(request);
            // A chat answer wraps the reply object, so it may be larger than the reply itself.
            int limit = chat ? LanguageModuleLimits.MaximumResponseBytes * 4 : LanguageModuleLimits.MaximumResponseBytes;
            LanguageTransportResponse response = await transport.SendAsync(
                new LanguageTransportRequest(options.Endpoint, body, headers, limit), cancellationToken).ConfigureAwait(false);
            if (response == null) throw new LanguageProviderException("response_missing");
            if (!response.Succeeded) throw new LanguageProviderException("http_" + response.StatusCode);
            if (response.Truncated) throw new LanguageProviderException("response_oversize");
            return chat ? ChatContent(response.Body) : response.Body;
        }

        private static string ContractBody(LanguageModuleRequest request)
        {
            return new LanguageJsonWriter()
                .BeginObject()
                .Key("system").String(request.SystemRules)
                .Key("request").Raw(request.UserJson)
                .EndObject()
                .ToString();
        }

        private string ChatBody(LanguageModuleRequest request)
        {
            var json = new LanguageJsonWriter().BeginObject();
            string model = options.Model ?? "";
            if (model.Length > 0) json.Key("model").String(model);
            json.Key("messages").BeginArray()
                .BeginObject().Key("role").String("system").Key("content").String(request.SystemRules).EndObject()
                .BeginObject().Key("role").String("user").Key("content").String(request.UserJson).EndObject()
                .EndArray();
            json.Key("temperature").Integer(0);
            return json.EndObject().ToString();
        }

        /// <summary>choices[0].message.content of a chat completion; anything else is a "response_shape" failure.</summary>
        private static string ChatContent(string body)
        {
            try
            {
                using (JsonDocument document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 16 }))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind == JsonValueKind.Object
                        && root.TryGetProperty("choices", out JsonElement choices)
                        && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0
                        && choices[0].ValueKind == JsonValueKind.Object
                        && choices[0].TryGetProperty("message", out JsonElement message)
                        && message.ValueKind == JsonValueKind.Object
                        && message.TryGetProperty("content", out JsonElement content)
                        && content.ValueKind == JsonValueKind.String)
                    {
                        return content.GetString() ?? "";
                    }
                }
            }
            catch (JsonException) { }
            throw new LanguageProviderException("response_shape");
        }
    }
}
