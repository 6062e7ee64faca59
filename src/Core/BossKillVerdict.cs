namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Whether the boss is known to be dead.</summary>
public enum BossKillVerdict
{
    Alive,
    Unconfirmed,
    Defeated,
}
