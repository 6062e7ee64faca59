/*
 * Enumerates preparation kinds; None is zero, then nine kinds from Repair to Chain.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum PreparationKind
    {
        None,
        Repair,
        Ask,
        Deposit,
        WaitDaylight,
        WaitWeather,
        Equip,
        Eat,
        Rest,
        Chain
    }
}
