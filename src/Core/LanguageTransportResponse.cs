namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What came back from one transport POST: the HTTP status, the body text, and whether the body was cut at the byte limit.</summary>
    public sealed class LanguageTransportResponse
    {
        public int StatusCode { get; }
        public string Body { get; }
        public bool Truncated { get; }

        public LanguageTransportResponse(int statusCode, string body, bool truncated)
        {
            StatusCode = statusCode;
            Body = body ?? "";
            Truncated = truncated;
        }

        /// <summary>A 2xx status.</summary>
        public bool Succeeded => StatusCode >= 200 && StatusCode <= 299;
    }
}
