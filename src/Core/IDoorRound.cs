/*
 * Door handling with a capacity, an Ask within a radius that returns an int, and a Pick for a
 * count.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IDoorRound
    {
        int Capacity { get; }
        int Ask(float radius);
        bool Pick(int count);
    }
}
