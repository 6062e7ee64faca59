/*
 * Two small byte-backed enums whose zero members are Appeared and Info.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum WorkEventKind : byte { Appeared, Returned, Fixed }

    public enum WorkSeverity : byte { Info, Notice, Problem }
}
