/*
 * Declares an int-backed enum of three contexts; Idle is zero and so is the default.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum AutomaticFoodContext
    {
        Idle,
        LocalWork,
        Travel
    }
}
