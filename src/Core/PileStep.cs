namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What one tick of the stone-pile errand asks the body to do.</summary>
public enum PileStep : byte
{
    Wait,
    WalkToDrop,
    Pick,
    SkipDrop,
    WalkToSpot,
    Drop,
    Done,
    Fail
}
