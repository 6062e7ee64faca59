using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Seeds the Core-owned lines under their own keys, and gives Core
    /// a function to draw its strings through our dictionary.
    /// </summary>
    internal static class CoreRootTranslationDefaults
    {
        internal static void Register()
        {
            foreach (CoreLine line in CoreRootCatalog.All())
            {
                CompanionLocalization.RegisterDefaults(line.Key, line.Ru, line.En);
            }
            // The hook is set only after every Core line is registered, so Core's first lookup
            // already finds its texts.
            CoreText.Translate = CompanionLocalization.Text;
        }
    }
}
