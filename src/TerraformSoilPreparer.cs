using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The farm calls this when its soil is unprepared; the work is handed to the
    /// calling companion's terraform component.
    /// </summary>
    internal sealed class TerraformSoilPreparer : IFarmSoilPreparer
    {
        /// <summary>
        /// Replaces whatever preparer CompanionFarm held before, so calling this again simply
        /// installs a fresh instance.
        /// </summary>
        internal static void Install()
        {
            CompanionFarm.SoilPreparer = new TerraformSoilPreparer();
        }

        private static CompanionTerraform? Caller()
        {
            // Works on whichever companion the farm last set as SoilCaller; with no caller there
            // is nothing to prepare with.
            return CompanionFarm.SoilCaller == null ? null : CompanionFarm.SoilCaller.GetComponent<CompanionTerraform>();
        }

        public FarmSoilProgress PrepareSoil(FarmSoilRequest request)
        {
            CompanionTerraform? terraform = Caller();
            // A caller without a terraform component reports Unavailable progress instead of
            // throwing.
            return terraform == null ? FarmSoilProgress.Unavailable() : terraform.PrepareSoilFor(request);
        }

        public void CancelSoil()
        {
            // Does nothing when there is no caller or no terraform component.
            Caller()?.CancelSoilWork();
        }
    }
}
