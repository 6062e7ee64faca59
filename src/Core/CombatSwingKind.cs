namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Which swing the companion may make at an enemy in reach, or Refuse when neither is safe; None before a choice.</summary>
    public enum CombatSwingKind
    {
        None,
        Primary,
        Overhead,
        Refuse,
    }
}
