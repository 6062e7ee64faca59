/*
 * Guarding walks home with the elapsed time and runs readiness steps that are started, polled and
 * aborted by a string reference.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IGuardWorld
    {
        GuardWalk WalkHome(float dt);
        void StopWalking();
        ReadinessStepStart StartStep(PreparationKind kind, int amount, string keep);
        ReadinessStepPoll PollStep(string reference);
        void AbortStep(string reference, string reason);
    }
}
