/*
 * Declares a probe delegate that returns a bool and a height through an out float, and a four-way
 * approach verdict.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public delegate bool WorkStandProbe(float x, float z, out float y);

    public enum WorkApproachVerdict : byte { Walk, Arrived, Sidestep, GiveUp }
}
