/*
 * Enumerates learning admission results; Rejected is zero and therefore the default value.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Learning
{
    public enum LearningAdmission
    {
        Rejected,
        Duplicate,
        PreservedCorrection,
        Recorded
    }
}
