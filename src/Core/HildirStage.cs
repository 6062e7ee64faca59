/*
 * Byte-backed stage list in which Done is 0, so a zeroed stage reads Done rather than MeetHildir.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HildirStage : byte
    {
        Done = 0,
        MeetHildir = 1,
        FindDungeon = 2,
        ClearDungeon = 3,
        CarryChest = 4,
    }
}
