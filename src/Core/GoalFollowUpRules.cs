/*
 * Follows a structure order after it is given. ShouldWatch decides whether to follow it at all,
 * and Design waits while the design is pending, up to a timeout. Gathering checks that the watched
 * gathering task is still the current one and ends by reordering the structure.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class GoalFollowUpRules
    {
        public const double DesignTimeoutSeconds = 60;

        /// <summary>
        /// Only a structure built from scratch, and only when the order was accepted or materials
        /// are still reported missing.
        /// </summary>
        public static bool ShouldWatch(bool orderAccepted, bool fromScratch,
            BuildStructureBlock block = BuildStructureBlock.None, int missing = 0)
            => fromScratch && (orderAccepted || (block == BuildStructureBlock.NeedMaterials && missing > 0));

        public static GoalFollowUpAction Design(BuildStructureState state, string detail, BuildStructureBlock block, int missing, double elapsed)
        {
            // Only the exact detail "planning" counts as still designing. At 61 seconds elapsed
            // this gives Stop.
            if (state == BuildStructureState.Planning && detail == "planning")
                return elapsed > DesignTimeoutSeconds ? GoalFollowUpAction.Stop : GoalFollowUpAction.Wait;
            return block == BuildStructureBlock.NeedMaterials && missing > 0
                ? GoalFollowUpAction.StartGathering : GoalFollowUpAction.Stop;
        }

        public static GoalFollowUpAction Gathering(string watchedId, string currentId, bool open, bool done)
        {
            if (string.IsNullOrEmpty(watchedId)) return GoalFollowUpAction.Stop;
            // A different or missing current id means the watched task was replaced.
            if (!string.Equals(watchedId, currentId ?? "", StringComparison.Ordinal))
                return GoalFollowUpAction.ReportFailed;
            if (open) return GoalFollowUpAction.Wait;
            // Closed but not done is a failure; closed and done leads to ordering the structure
            // again.
            if (!done) return GoalFollowUpAction.ReportFailed;
            return GoalFollowUpAction.ReorderStructure;
        }
    }
}
