using System;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    // Runtime defaults for station and smelt-chain captions. A translation
    // pack may override any key with its own localization file.
    internal static class StationTranslationDefaults
    {
        internal static void Register()
        {
            foreach (var entry in SmeltChainTexts.Everything())
            {
                // Each key is registered with both its Russian and its English default.
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }

    // Formats station and smelt-chain captions. Keys live in
    // StationTexts and SmeltChainTexts.
    internal static class StationLocalizer
    {
        /// <summary>
        /// An unknown key comes back as the key itself. StationTexts is looked up before
        /// SmeltChainTexts, so a key present in both uses the StationTexts entry.
        /// </summary>
        internal static string Text(string key, params object[] args)
        {
            StationTexts.Entry entry;
            if (!StationTexts.TryGet(key, out entry) && !SmeltChainTexts.TryGet(key, out entry))
            {
                return key;
            }
            var pattern = CompanionLocalization.Text(key, entry.Ru, entry.En);
            try
            {
                // Invariant culture keeps numbers such as 1.5 the same in every locale. Null args
                // format as none.
                return string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    pattern, args ?? Array.Empty<object>());
            }
            catch (FormatException)
            {
                // A pattern that asks for more arguments than were given is shown unformatted
                // rather than throwing.
                return pattern;
            }
        }
    }
}
