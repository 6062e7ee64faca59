namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>What a boss-fight order strikes at: the boss itself (the default) or one of its summons.</summary>
    public enum BossTarget : byte { Boss, Summon }
}
