/*
 * Enumerates portal kinds; DungeonDoor is zero and the default, World is one.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PortalKind
    {
        DungeonDoor,
        World
    }
}
