namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>Why a knowledge answer is not known; None when it is.</summary>
public enum KnowledgeUnknown
{
    None,
    NoKnowledgeBase,
    Loading,
    LoadFailed,
    BuildMismatch,
    NoSourceData,
    NotInBase,
    PartialData,
    NoRoute,
    BudgetExceeded,
    InvalidQuestion,
}
