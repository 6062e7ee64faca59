namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>How far an acquisition graph node was resolved.</summary>
public enum NodeState
{
    Routed,
    Resolved = Routed,
    Obtainable = Routed,
    Partial,
    Incomplete,
    NoRoute,
    UnknownId,
    BudgetCut,
}
