namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>How sure a knowledge answer is.</summary>
public enum KnowledgeStatus
{
    Known,
    Partial,
    Unknown,
    Unavailable,
}
