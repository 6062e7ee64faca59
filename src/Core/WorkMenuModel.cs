/*
 * Declares a path probe delegate that takes a three-float position, and two small enums.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public delegate bool WorkPathProbe(float x, float y, float z);

    public enum WorkTargetKind : byte { Chest, Fire, Machine }

    public enum WorkTaskKind { ReadyGather, ToolHarvest }
}
