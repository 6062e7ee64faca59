/*
 * Int-backed verdict of harvest selection, with zero meaning Work.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HarvestSelectionVerdict
    {
        Work = 0,
        NothingInArea = 1,
        AllSourcesUnavailable = 2,
        BudgetExhausted = 3,
    }
}
