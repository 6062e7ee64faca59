namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How a progression goal's quantity is counted.</summary>
public enum ProgressionQuantityMode
{
    NewUnits,
    TargetStock,
    MaintainStock,
    ExactDelta,
    Craft,
    Produce,
    Deliver,
}
