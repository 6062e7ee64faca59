/*
 * Gives attack timing by creature, item and secondary flag through a Try lookup, plus the shortest
 * and mean windup per creature as plain floats.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IAttackTimingSource
    {
        bool TryGet(string creature, string item, bool secondary, out AttackTiming timing);

        float ShortestWindup(string creature);

        float MeanWindup(string creature);
    }
}
