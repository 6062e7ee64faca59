/*
 * Chooses how to resume a building part after an interruption. It compares the part's recorded
 * status and before/after inventory hashes with the current inventory hash and the number of
 * matching objects found in the world.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BuildingRecovery
    {
        public static BuildingRecoveryDecision Decide(
            BuildingPartStatus status, string before, string after, string current,
            int physicalMatches)
        {
            // Inputs must be consistent: 0 or 1 physical matches, well-formed hashes and a
            // non-empty current hash. Anything else blocks.
            if (physicalMatches < 0 || physicalMatches > 1 ||
                !BuildingPlan.HashValid(before) || !BuildingPlan.HashValid(after) ||
                !BuildingPlan.HashValid(current) || current.Length != 64)
                return BuildingRecoveryDecision.BlockAmbiguous;
            if (status == BuildingPartStatus.Preview)
            {
                if (physicalMatches != 0)
                    return BuildingRecoveryDecision.BlockAmbiguous;
                return BuildingRecoveryDecision.ProceedUnpaid;
            }
            // Once placement has happened, exactly one matching object must exist to verify; none
            // or any doubt blocks.
            if (status == BuildingPartStatus.Placed ||
                status == BuildingPartStatus.Confirmed ||
                status == BuildingPartStatus.Existing)
            {
                return physicalMatches == 1
                    ? BuildingRecoveryDecision.VerifyExisting
                    : BuildingRecoveryDecision.BlockAmbiguous;
            }
            // Every other status, including Lost, blocks.
            if (status != BuildingPartStatus.Prepared &&
                status != BuildingPartStatus.Paid)
                return BuildingRecoveryDecision.BlockAmbiguous;
            if (before.Length != 64)
                return BuildingRecoveryDecision.BlockAmbiguous;
            // An object exists: an unchanged inventory means it still has to be charged, while an
            // inventory at the after hash means payment already happened.
            if (physicalMatches == 1)
            {
                if (current == before)
                    return BuildingRecoveryDecision.ChargeExisting;
                if (after.Length == 64 && current == after)
                    return BuildingRecoveryDecision.VerifyExisting;
            }
            // Nothing placed, nothing paid and no after hash means the step can be retried without
            // charging.
            if (physicalMatches == 0 && status == BuildingPartStatus.Prepared &&
                current == before && after.Length == 0)
                return BuildingRecoveryDecision.RetryUnpaid;
            return BuildingRecoveryDecision.BlockAmbiguous;
        }
    }
}
