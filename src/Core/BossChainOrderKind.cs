namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What kind of boss chain order was given.</summary>
public enum BossChainOrderKind
{
    Chain,
    BuildChain,
    World,
    Refused,
}
