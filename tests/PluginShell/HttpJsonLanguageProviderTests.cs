/*
 * Checks how HttpJsonLanguageProvider turns a LanguageModuleRequest into a transport request, and
 * how it turns the transport's response into either a reply string or a coded failure. A recording
 * fake transport stands in for the network. The Provider helper fixes the endpoint, model and auth
 * header name, and lets each test choose the wire format, the environment variable name and the
 * function that reads it. Each test then asserts on the returned text, on the headers and body the
 * fake recorded, or on the Code of the thrown LanguageProviderException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginShell
{
    public class HttpJsonLanguageProviderTests
    {
        /// <summary>
        /// Keeps the last request in Sent so tests can inspect its headers and body, and answers
        /// every call with Reply. Reply defaults to status 200, body "{}" and a false third
        /// argument, the flag the response_oversize case sets.
        /// </summary>
        private sealed class Transport : ILanguageTransport
        {
            internal LanguageTransportRequest Sent;
            internal LanguageTransportResponse Reply = new LanguageTransportResponse(200, "{}", false);
            public Task<LanguageTransportResponse> SendAsync(LanguageTransportRequest request, CancellationToken cancellationToken)
            {
                Sent = request;
                return Task.FromResult(Reply);
            }
        }

        /// <summary>
        /// Shared by every test. The contract test expects the third argument embedded unquoted
        /// under "request" and "rules" sent as "system".
        /// </summary>
        private static readonly LanguageModuleRequest Request = new LanguageModuleRequest("req12345", "rules", "{\"player_text\":\"hi\"}", 20);

        /// <summary>
        /// The read function takes the place of the environment lookup: it receives a variable name
        /// and returns the key or null.
        /// </summary>
        private static HttpJsonLanguageProvider Provider(Transport transport, LanguageWireFormat format, string env, Func<string, string> read)
            => new HttpJsonLanguageProvider(new LanguageHttpOptions
            {
                Endpoint = new Uri("https://example.test/lc"), ApiKeyEnvironmentName = env, AuthHeaderName = "Authorization", Model = "m1", Format = format,
            }, transport, read);

        [Fact]
        public async Task ChatServiceReplyIsTheFirstChoicesContent()
        {
            var transport = new Transport { Reply = new LanguageTransportResponse(200,
                "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"{\\\"v\\\":1}\"}}]}", false) };
            // The key comes back as " secret " and the header check expects "Bearer secret", so
            // the provider sends the key trimmed.
            string reply = await Provider(transport, LanguageWireFormat.ChatCompletions, "LC_KEY", name => name == "LC_KEY" ? " secret " : null)
                .RequestAsync(Request, CancellationToken.None);
            Assert.Equal("{\"v\":1}", reply);
            Assert.Contains(new KeyValuePair<string, string>("Authorization", "Bearer secret"), transport.Sent.Headers);
            Assert.Contains("\"model\":\"m1\"", transport.Sent.Body);
            Assert.Contains("\"role\":\"user\"", transport.Sent.Body);
        }

        [Fact]
        public async Task ContractServiceGetsTheRequestObjectAndNoKeyWhenNoneIsNamed()
        {
            var transport = new Transport { Reply = new LanguageTransportResponse(200, "{\"v\":1}", false) };
            // With an empty variable name the read function would answer "never", yet no header is
            // sent, so no key is looked up.
            string reply = await Provider(transport, LanguageWireFormat.Contract, "", name => "never").RequestAsync(Request, CancellationToken.None);
            Assert.Equal("{\"v\":1}", reply);
            Assert.Empty(transport.Sent.Headers);
            Assert.Equal("{\"system\":\"rules\",\"request\":{\"player_text\":\"hi\"}}", transport.Sent.Body);
        }

        /// <summary>
        /// Each row gives status, truncated flag, body, variable name and expected code. A 503
        /// gives http_503, and a truncated 200 gives response_oversize even though its body is
        /// "{}". An empty choices array gives response_shape, and LC_MISSING reads as null, giving
        /// api_key_missing.
        /// </summary>
        [Theory]
        [InlineData(503, false, "{}", "LC_KEY", "http_503")]
        [InlineData(200, true, "{}", "LC_KEY", "response_oversize")]
        [InlineData(200, false, "{\"choices\":[]}", "LC_KEY", "response_shape")]
        [InlineData(200, false, "{}", "LC_MISSING", "api_key_missing")]
        public async Task FailuresEndAsProviderCodes(int status, bool truncated, string body, string env, string code)
        {
            var transport = new Transport { Reply = new LanguageTransportResponse(status, body, truncated) };
            var provider = Provider(transport, LanguageWireFormat.ChatCompletions, env, name => name == "LC_KEY" ? "k" : null);
            var failure = await Assert.ThrowsAsync<LanguageProviderException>(() => provider.RequestAsync(Request, CancellationToken.None));
            Assert.Equal(code, failure.Code);
        }
    }
}
