/*
 * Keeps a signed running count of units per prefab name for each Inventory object, so credits and
 * debts net out. Entries are held weakly, so a tally goes away when its Inventory is
 * garbage-collected.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Units of each prefab credited to (or, negative, owed from) an inventory's load.</summary>
    internal static class CompanionLoadBank
    {
        private static readonly ConditionalWeakTable<Inventory, Dictionary<string, int>> banks = new ConditionalWeakTable<Inventory, Dictionary<string, int>>();

        internal static void Credit(Inventory inventory, string prefab, int units)
        {
            if (inventory == null || string.IsNullOrEmpty(prefab) || units == 0) return;
            var bank = banks.GetOrCreateValue(inventory);
            // The new units are added to any existing count, so debits and credits net out:
            // crediting -2 and then 5 leaves 3. Null, empty or zero input returns early at the
            // line above, so it never creates an empty bank.
            bank[prefab] = (bank.TryGetValue(prefab, out int had) ? had : 0) + units;
        }
    }
}
