using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>One stack the companion carried when she died, and how much of it came back.</summary>
    public class DeathItem
    {
        public string Prefab = "";
        public int Stack;
        public int Quality;
        /// <summary>Worn on the body at death rather than carried in the pack.</summary>
        public bool Equipped;
        /// <summary>0..100, or -1 for an item that does not use durability.</summary>
        public int DurabilityPercent = -1;
        /// <summary>Units of the stack picked up again since the death.</summary>
        public int Recovered;

        /// <summary>Units still lying at the drop site; never below zero.</summary>
        public int Remaining => System.Math.Max(0, Stack - Recovered);

        /// <summary>The inventory entries merged into this line at capture; empty on a decoded item.</summary>
        protected readonly List<DeathItemSlot> slots = new List<DeathItemSlot>();

        public IReadOnlyList<DeathItemSlot> Slots => slots;

        /// <summary>
        /// Merges one more inventory entry of the same kind: its units join the stack (capped at
        /// 65535, the most a record holds) and it becomes the next slot of the line.
        /// </summary>
        public void Add(int stack)
        {
            if (stack < 1)
                return;
            Stack = System.Math.Min(ushort.MaxValue, Stack + stack);
            if (slots.Count > 0)
            {
                DeathItemSlot first = slots[0];
                slots.Add(new DeathItemSlot(first.PrefabName, first.Equipped, slots.Count, stack, stack,
                    first.Quality, first.Durability, first.DurabilityMax));
            }
        }
    }
}
