namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What a late boss's gate judges before the fight: the companion's weapons and ammunition,
    /// whether she is in a dungeon, the other threats against the allowance, the queen's keys held,
    /// and the distance to the altar (NaN when the altar is unknown).
    /// </summary>
    public struct BossLateArenaFacts
    {
        public bool HasMelee;
        public bool HasBow;
        public int Ammo;
        public bool InDungeon;
        public int OtherThreats;
        public int MaxOtherThreats;
        public int QueenKeys;
        public float AltarDistance;
    }
}
