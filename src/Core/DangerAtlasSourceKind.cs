/*
 * Byte-sized source of a danger entry: location area or event.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum DangerAtlasSourceKind : byte
    {
        LocationArea,
        Event
    }
}
