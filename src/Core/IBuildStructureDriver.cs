/*
 * Drives a structure build: Begin, Tick and Status return progress, Cancel takes a reason, and
 * IsSafeToLeave is a flag.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public interface IBuildStructureDriver
    {
        BuildStructureProgress Begin(BuildStructureRequest request);
        BuildStructureProgress Tick(float dt);
        BuildStructureProgress Status();
        void Cancel(string reason);
        bool IsSafeToLeave { get; }
    }
}
