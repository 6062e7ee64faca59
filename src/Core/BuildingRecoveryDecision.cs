namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>What a recovered building part needs after a reload or a death.</summary>
public enum BuildingRecoveryDecision
{
    NoChange,
    VerifyExisting,
    ChargeExisting,
    RetryUnpaid,
    ProceedUnpaid,
    BlockAmbiguous,
}
