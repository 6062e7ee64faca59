/*
 * Byte-sized reason a camp job stops for a while; None is the zero default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CampPause : byte
    {
        None,
        Blocked,
        Threat,
        CommanderAway,
        NoTool,
        NothingFound,
        NoRoom,
        Busy,
        RightGone,
        Reload
    }
}
