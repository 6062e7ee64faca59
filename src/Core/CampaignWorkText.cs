using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a presentation line is laid into before it leaves the companion.</summary>
    internal static class CampaignWorkText
    {
        /// <summary>
        /// The text for a report key: the given template's, else the catalogue's English text, else the key.
        /// </summary>
        internal static string Template(Func<string, string> template, string key)
        {
            if (template != null)
            {
                try
                {
                    string text = template(key);
                    // A null or empty template result falls through to the catalogue.
                    if (!string.IsNullOrEmpty(text))
                        return text;
                }
                catch (Exception) { /* A broken template falls back to the catalogue. */ }
            }

            // An unknown key is returned as the text itself.
            return CampaignTexts.TryGet(key, out CampaignTexts.Entry catalog) ? catalog.En : key;
        }

        /// <summary>The template with its arguments laid in; a broken format returns the bare template.</summary>
        internal static string Format(Func<string, string> template, string key, params object[] args)
        {
            string text = Template(template, key);
            // The invariant culture keeps numbers the same for every player locale: 1.5 is always
            // written "1.5".
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>The presentation length limit, whatever laid the line out.</summary>
        internal static string Clip(string text) { return text.Length <= 160 ? text : text.Substring(0, 160); }
    }
}
