/*
 * Byte-sized class of a command; Movement is zero, so it is the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CommandClass : byte
    {
        Movement,
        Task,
        Property,
        Dangerous,
        Unknown,
        Talk,
        PrivateInfo,
        Permission
    }
}
