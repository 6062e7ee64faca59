namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The shape of a boss danger zone.</summary>
public enum BossZoneShape
{
    None,
    Circle,
    Strip,
}
