/*
 * Both enums are byte-backed; defaulted, they read as Unavailable and CoreProjection.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Brief
{
    public enum BriefAvailability : byte { Unavailable, Available, IdentityMismatch }

    public enum BriefProof : byte
    {
        CoreProjection,
        VerifiedGameResult,
        DirectObservation,
        ObservedPlayerBehaviour,
        PlayerCorrection,
        GameDataEstimate,
        PlayerReport,
        GameDataFact
    }
}
