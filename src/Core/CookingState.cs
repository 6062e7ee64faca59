/*
 * Starts at one with aliases; zero and two name no member.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public enum CookingState : byte
    {
        Running = 1,
        Active = Running,
        Established = Running,
        Interrupted = 3,
        Failed,
        Done
    }
}
