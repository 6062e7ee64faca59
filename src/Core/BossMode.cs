namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The mode of the boss fight director.</summary>
public enum BossMode
{
    Prepare,
    Approach,
    Engage,
    Heal,
    Disengage,
    Abort,
    Victory,
}
