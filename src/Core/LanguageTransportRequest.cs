using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One HTTP POST a language provider hands to its transport: where, what, and how much may come back.</summary>
    public sealed class LanguageTransportRequest
    {
        public Uri Endpoint { get; }
        /// <summary>The JSON body, sent as UTF-8.</summary>
        public string Body { get; }
        public IReadOnlyList<KeyValuePair<string, string>> Headers { get; }
        /// <summary>The transport stops reading past this many bytes and marks the reply truncated.</summary>
        public int MaximumResponseBytes { get; }

        public LanguageTransportRequest(Uri endpoint, string body, IReadOnlyList<KeyValuePair<string, string>> headers, int maximumResponseBytes)
        {
            Endpoint = endpoint;
            Body = body ?? "";
            Headers = headers ?? new KeyValuePair<string, string>[0];
            MaximumResponseBytes = maximumResponseBytes;
        }
    }
}
