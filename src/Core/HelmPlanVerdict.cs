/*
 * Byte-backed result of planning a helm route: Ok at 0, and seven other values such as
 * StartNotWater and NoRoute.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum HelmPlanVerdict : byte
    {
        Ok = 0,
        InvalidInput = 1,
        StartNotWater = 2,
        GoalNotWater = 3,
        NoRoute = 4,
        BudgetExceeded = 5,
        TooLong = 6,
        UnknownWater = 7,
    }
}
