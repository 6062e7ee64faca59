/*
 * Declares an action enum and a state enum, both byte-backed, with None and Idle as their zero
 * defaults.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum BorrowAction : byte
    {
        None,
        GoToChest,
        TakeNow,
        UseTool,
        ReturnNow,
        GiveUp
    }
    public enum BorrowState : byte
    {
        Idle,
        Walking,
        Taking,
        Using,
        Returning
    }
}
