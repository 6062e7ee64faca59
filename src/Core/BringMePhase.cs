namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The phase of an errand: fetch from the chests, return, hand over, done.</summary>
public enum BringMePhase
{
    Fetch,
    Return,
    Handover,
    Done,
}
