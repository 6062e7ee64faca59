using System;

namespace Altarex.Valheim.LivingCompanion.Core;

// Validation of the configured endpoint and of the names that point at
// secrets: a secret is referenced through an environment variable name,
// and a value that looks like the secret itself is refused as a name.
public static class LanguageEndpointPolicy
{
    public const int MaximumUrlCharacters = 256;

    /// <summary>
    /// Checks run on the trimmed text, so surrounding whitespace passes while inner whitespace or
    /// controls fail, and the 256 limit applies after trimming. Only https without user info, query
    /// or fragment is accepted.
    /// </summary>
    public static bool TryValidate(string text, out Uri endpoint, out string reason)
    {
        endpoint = null;
        reason = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            reason = "empty";
            return false;
        }
        string trimmed = text.Trim();
        if (trimmed.Length > MaximumUrlCharacters)
        {
            reason = "too_long";
            return false;
        }
        foreach (char c in trimmed)
        {
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                reason = "invalid_characters";
                return false;
            }
        }
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri candidate) || candidate == null)
        {
            reason = "not_absolute";
            return false;
        }
        if (candidate.Scheme != Uri.UriSchemeHttps)
        {
            reason = "scheme";
            return false;
        }
        if (string.IsNullOrEmpty(candidate.Host))
        {
            reason = "host";
            return false;
        }
        if (!string.IsNullOrEmpty(candidate.UserInfo))
        {
            reason = "userinfo";
            return false;
        }
        if (!string.IsNullOrEmpty(candidate.Query))
        {
            reason = "query";
            return false;
        }
        if (!string.IsNullOrEmpty(candidate.Fragment))
        {
            reason = "fragment";
            return false;
        }
        endpoint = candidate;
        return true;
    }

    public static bool IsValidEnvironmentName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 64) return false;
        if (!(name[0] >= 'A' && name[0] <= 'Z' || name[0] >= 'a' && name[0] <= 'z' || name[0] == '_')) return false;
        foreach (char c in name)
        {
            if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_')) return false;
        }
        // Names of 41 to 64 characters always fail here, so 40 is the effective limit. Example:
        // SKY_API_TOKEN_FOR_PROD_ENV has 26 characters and starts with sk, so it is refused.
        return !LooksLikeKey(name);
    }

    // A configured value that comes out long, or that reads like the
    // credential itself, is probably the pasted secret instead of a
    // variable name; environment variable names are short and ordinary.
    private static bool LooksLikeKey(string name) =>
        name.Length > 40 || name.StartsWith("sk", StringComparison.OrdinalIgnoreCase) && name.Length > 24;

    public static bool IsValidHeaderName(string name)
    {
        // Only letters, digits and hyphen are allowed, up to 40 characters.
        if (string.IsNullOrEmpty(name) || name.Length > 40) return false;
        foreach (char c in name)
        {
            if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-')) return false;
        }
        return true;
    }

    // Punctuation in model names (tags such as "name:latest") is limited
    // to the characters such names actually use.
    public static bool IsValidModelName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 64) return false;
        foreach (char c in name)
        {
            if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_' || c == '.' || c == ':' || c == '/')) return false;
        }
        return true;
    }
}

// Masks a secret in text: its Bearer form, the plain value and its
// URL-escaped form.
public static class LanguageSecretRedactor
{
    public const string Mask = "***";

    public static string Redact(string text, string secret)
    {
        if (string.IsNullOrEmpty(text)) return "";
        string result = text;
        // A secret shorter than 4 characters is not masked at all. Matching is case-sensitive.
        if (string.IsNullOrEmpty(secret) || secret.Length < 4) return result;
        result = result.Replace("Bearer " + secret, "Bearer " + Mask);
        result = result.Replace(secret, Mask);
        string escaped = Uri.EscapeDataString(secret);
        // This runs after the plain replacement and catches the secret where it appears
        // URL-encoded.
        if (escaped != secret) result = result.Replace(escaped, Mask);
        return result;
    }
}
