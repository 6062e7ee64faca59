namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a late boss attack does: strikes, shoots, hits an area, spawns a hazard or adds, warps, or only shows.</summary>
    public enum BossLateAttackKind
    {
        Melee,
        Projectile,
        Area,
        Spawn,
        Summon,
        Warp,
        Effect,
        Taunt,
    }
}
