// Stand-in for the game: Localization, turns $tokens into text; the stand-in knows words the host adds and strips the $ of the rest.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance = new Localization();
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string text) => m_translations[key] = text;
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Groups[1].Value);
    }
}
