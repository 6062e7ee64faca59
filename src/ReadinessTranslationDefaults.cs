using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// The readiness vocabulary's catalogue, handed to the game's localizer at
    /// plugin load, after which readiness texts resolve through it.
    internal static class ReadinessTranslationDefaults
    {
        internal static void Register()
        {
            foreach (ReadinessTexts.Entry entry in ReadinessTexts.Entries)
            {
                CompanionLocalization.RegisterDefaults(
                    entry.Key, entry.Russian, entry.English);
            }

            // The resolver is set only after every default is registered. From then on, readiness
            // texts go through the game's localizer, with the built-in Russian and English as
            // fallbacks.
            ReadinessTexts.Resolver = (key, russian, english) =>
                CompanionLocalization.Text(key, russian, english);
        }
    }
}
