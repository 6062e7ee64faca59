using System.Collections.Generic;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>The transfer of one kind under way: where it delivers and by which routine.</summary>
    internal static class CompanionTransfer
    {
        private static readonly Dictionary<int, (Vector3 point, string routine)> current = new Dictionary<int, (Vector3, string)>();


        /// <summary>The transfer of this kind under way; false, with no routine, when there is none.</summary>
        internal static bool Read(int kind, out Vector3 point, out string routine)
        {
            bool found = current.TryGetValue(kind, out var t);
            point = found ? t.point : Vector3.zero;
            routine = found ? t.routine : "";
            return found;
        }

        /// <summary>Units of the prefab in the inventory that the transfer under way will deliver.</summary>
        internal static int CountDeliverable(Inventory inventory, string prefab, Vector3 point, int kind, string routine)
        {
            if (inventory == null || string.IsNullOrEmpty(routine) || !current.TryGetValue(kind, out var t) || t.routine != routine) return 0;
            return EconomyInventory.Count(inventory, prefab);
        }
    }
}
