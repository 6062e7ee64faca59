/*
 * Enumerates Plains site kinds: None at zero, then five named kinds of site.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PlainsSiteKind
    {
        None,
        FulingSite,
        Lox,
        Deathsquito,
        TarPit,
        Outing
    }
}
