namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One attack a creature can make: the weapon it carries, which of its two powers, and the
    /// loadout slot and spawn group the weapon came from.
    /// </summary>
    public sealed class AtlasMobAttack
    {
        public readonly AtlasCreature Creature;
        public readonly AtlasItem Item;
        public readonly AtlasAttack Attack;
        public readonly bool Secondary;
        public readonly AtlasLoadoutSlot Slot;
        public readonly string Group;

        public AtlasMobAttack(AtlasCreature creature, AtlasItem item, AtlasAttack attack, bool secondary, AtlasLoadoutSlot slot, string group)
        {
            Creature = creature;
            Item = item;
            Attack = attack;
            Secondary = secondary;
            Slot = slot;
            Group = group ?? "";
        }
    }
}
