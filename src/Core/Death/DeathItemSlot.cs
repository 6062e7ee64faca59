namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// One inventory entry as it stood at the death. Entries of the same prefab, quality and
    /// durability merge into one <see cref="DeathItemLine"/>, each keeping its own slot.
    /// </summary>
    public readonly struct DeathItemSlot
    {
        public string PrefabName { get; }
        public bool Equipped { get; }
        /// <summary>Position of the entry within its line, from 0.</summary>
        public int Slot { get; }
        public int Stack { get; }
        /// <summary>Units of the entry not yet picked up again.</summary>
        public int StackPending { get; }
        public int Quality { get; }
        public float Durability { get; }
        public float DurabilityMax { get; }

        public DeathItemSlot(string prefabName, bool equipped, int slot, int stack, int stackPending,
            int quality, float durability, float durabilityMax)
        {
            PrefabName = prefabName ?? "";
            Equipped = equipped;
            Slot = slot;
            Stack = stack;
            StackPending = stackPending;
            Quality = quality;
            Durability = durability;
            DurabilityMax = durabilityMax;
        }
    }
}
