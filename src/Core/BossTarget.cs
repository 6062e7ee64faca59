namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What the companion strikes in a boss fight: the boss, or a summoned add.</summary>
public enum BossTarget
{
    Boss,
    Summon,
}
