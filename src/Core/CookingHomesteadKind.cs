namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Which homestead production a job runs.</summary>
public enum CookingHomesteadKind
{
    None,
    Cook,
    Brew,
}
