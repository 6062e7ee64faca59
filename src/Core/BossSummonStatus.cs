namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Whether a boss can be summoned from the playbook.</summary>
public enum BossSummonStatus
{
    Unknown,
    Eligible,
    Missing,
    StandLayoutUnknown,
}
