/*
 * Declares an internal phase enum: Idle is zero, Done is 5 and Failed is 6.
 */
namespace Altarex.Valheim.LivingCompanion
{
    internal enum KeepStockPhase : byte
    {
        Idle,
        Supply,
        Craft,
        Cook,
        Deposit,
        Done,
        Failed
    }
}
