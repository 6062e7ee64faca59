using System;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion.Dialogue
{
    /// <summary>
    /// Where and how the language service is asked: the endpoint, the NAME of the environment
    /// variable holding the key (never the key), the header that carries it, the model for the chat
    /// format, and the wire format.
    /// </summary>
    internal sealed class LanguageHttpOptions
    {
        internal Uri Endpoint { get; set; }
        internal string ApiKeyEnvironmentName { get; set; } = "";
        internal string AuthHeaderName { get; set; } = "Authorization";
        internal string Model { get; set; } = "";
        internal LanguageWireFormat Format { get; set; } = LanguageWireFormat.Contract;
    }
}
