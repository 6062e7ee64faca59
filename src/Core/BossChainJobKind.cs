namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What job the boss chain runs now.</summary>
public enum BossChainJobKind
{
    None,
    Prep,
    Boss,
}
