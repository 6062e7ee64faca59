namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>How a boss playbook entry may be used.</summary>
public enum BossPlaybookStatus
{
    ReferenceOnly,
    Disabled,
    Invalid,
}
