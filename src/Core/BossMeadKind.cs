namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Which mead a boss fight calls for.</summary>
public enum BossMeadKind
{
    Health,
    PoisonResist,
    FrostResist,
    FireResist,
}
