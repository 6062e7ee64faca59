/*
 * Enumerates four kinds of player evidence: correction, request, cancellation and acceptance.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Learning
{
    public enum LearningEvidence
    {
        PlayerCorrection,
        PlayerRequested,
        PlayerCancelled,
        PlayerAccepted
    }
}
