/*
 * Three note sources, each pinned to an explicit value: 0, 1 and 2.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum UiNoteSource : byte { Saw = 0, Verified = 1, Told = 2 }
}
