using System;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// A death item built from its first inventory entry. The stored fields follow the capture
    /// rules of <see cref="DeathWornCapture.Item"/>: stack 1..65535, quality 1..16, and a
    /// durability percent, or -1 for an item whose maximum durability is not positive.
    /// </summary>
    public sealed class DeathItemLine : DeathItem
    {
        public DeathItemLine(string prefabName, bool equipped, int slot, int stack, int stackPending,
            int quality, float durability, float durabilityMax)
        {
            bool usesDurability = durabilityMax > 0f;
            DeathItem captured = DeathWornCapture.Item(prefabName ?? "", stack, quality, equipped, false,
                usesDurability, durability, durabilityMax);
            Prefab = captured.Prefab;
            Stack = captured.Stack;
            Quality = captured.Quality;
            Equipped = captured.Equipped;
            DurabilityPercent = captured.DurabilityPercent;
            // Units already taken back before the line was written count as recovered.
            Recovered = Math.Min(Stack, Math.Max(0, stack - Math.Max(0, stackPending)));
            slots.Add(new DeathItemSlot(prefabName, equipped, slot, stack, stackPending, quality,
                durability, durabilityMax));
        }
    }
}
