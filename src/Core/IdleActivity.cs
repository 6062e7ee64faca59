/*
 * Lists the idle activities, stored in one byte, with None as the zero value.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum IdleActivity : byte
    {
        None,
        Sit,
        Look,
        Chat
    }
}
