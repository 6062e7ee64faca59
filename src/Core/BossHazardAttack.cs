namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One attack a boss or his escort carries, read from the atlas: the item and animation, the
    /// projectile it fires, its shape, its reach and the AI's band and interval, the damage
    /// multiplier and the damage by type.
    /// </summary>
    public struct BossHazardAttack
    {
        public string Item;
        public string Animation;
        public string Projectile;
        public bool IsProjectile;
        public bool IsArea;
        public bool IsMelee;
        public float AttackRange;
        public float AiRange;
        public float AiRangeMin;
        public float AiInterval;
        public float Multiplier;
        public float Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit;

        /// <summary>The multiplier, with an unset one (0 or less) counting as 1.</summary>
        public float Factor => Multiplier > 0f ? Multiplier : 1f;

        /// <summary>What the attack deals to characters: every type but chop and pickaxe, multiplied.</summary>
        public float ToCharacters => (Blunt + Slash + Pierce + Fire + Frost + Lightning + Poison + Spirit) * Factor;

        /// <summary>The poison it deals, multiplied.</summary>
        public float PoisonPart => Poison * Factor;
    }
}
