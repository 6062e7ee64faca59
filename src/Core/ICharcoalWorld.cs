/*
 * World facts for charcoal making: time, danger and busy flags, held, protected and carried items,
 * kiln lookup by key that also reports the key found, chests for an item, and whether a wood
 * source is known.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface ICharcoalWorld
    {
        double Now { get; }
        bool Danger { get; }
        bool CommanderAvailable { get; }
        bool Busy { get; }
        int Held(string item);
        int Protected(string item);
        GoalCarryFacts Carry(string item);
        bool TryGetKiln(string key, string item, string output, out string foundKey, out CharcoalKilnFacts facts);
        IReadOnlyList<CharcoalChest> Chests(string item);
        bool WoodSourceKnown { get; }
    }
}
