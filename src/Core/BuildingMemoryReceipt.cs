/*
 * Formats and checks the memory receipts for a building plan: one receipt per physically verified
 * part and one for the finished plan. Each describe method first runs its Id method for the plan's
 * identity checks and ignores the result. It then requires physical evidence before building a
 * human-readable sentence that ends with the UTC verification time. The Has*Evidence predicates
 * read only fields of BuildingPlan and BuildingPart, so callers can test readiness before asking
 * for a description, which otherwise throws.
 */
using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class BuildingMemoryReceipt
    {
        /// <summary>
        /// Keeps ticks inside the DateTime range, so the later new DateTime(ticks) in Time cannot
        /// throw for a value that passed here.
        /// </summary>
        public static bool ValidTime(long value) =>
            value >= 0 && value <= DateTime.MaxValue.Ticks;

        /// <summary>
        /// The flag passed to MemoryFact.ValidateText is true only when there is no receipt time.
        /// Even so, the next check rejects any non-empty description without a receipt, so zero
        /// ticks pairs only with an empty description.
        /// </summary>
        public static void ValidateDescription(long ticks, string description)
        {
            MemoryFact.ValidateText(description, 384, ticks == 0);
            if (ticks == 0 && description.Length != 0)
                throw new ArgumentException(
                    "Description without physical evidence receipt");
        }

        /// <summary>
        /// Counts as evidence only for a part that ended Confirmed or Lost. The part also needs a
        /// valid confirmation time, an object id, a 64-character after-inventory hash, positive
        /// wood and a resource name.
        /// </summary>
        public static bool HasPartEvidence(BuildingPart part) =>
            part != null && part.ConfirmedUtcTicks > 0 &&
            ValidTime(part.ConfirmedUtcTicks) &&
            (part.Status == BuildingPartStatus.Confirmed ||
             part.Status == BuildingPartStatus.Lost) &&
            part.ObjectId.Length > 0 && part.AfterInventoryHash.Length == 64 &&
            part.WoodAmount > 0 && part.ResourceName.Length > 0;

        /// <summary>
        /// Every part must be either Confirmed with full part evidence or Existing, and at least
        /// one must be Confirmed. A plan made only of Existing parts, or one holding any Lost part,
        /// is therefore not completion evidence.
        /// </summary>
        public static bool HasCompletionEvidence(BuildingPlan plan) =>
            plan != null && plan.CompletedUtcTicks > 0 &&
            ValidTime(plan.CompletedUtcTicks) &&
            plan.Status == BuildingStatus.Completed && plan.Parts.Count > 0 &&
            plan.Parts.Exists(p => p.Status == BuildingPartStatus.Confirmed) &&
            plan.Parts.TrueForAll(p => (p.Status == BuildingPartStatus.Confirmed &&
                                        HasPartEvidence(p)) ||
                                       p.Status == BuildingPartStatus.Existing);

        /// <summary>
        /// Throws on bad identity before the range check. Index 0 of plan "abc…" gives
        /// "build:abc…/0" through OperationId.
        /// </summary>
        public static string PartId(BuildingPlan plan, int index)
        {
            Identity(plan);
            if (index < 0 || index >= plan.Parts.Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            return "build:" + plan.OperationId(index);
        }

        public static string CompletionId(BuildingPlan plan)
        {
            Identity(plan);
            return "build:" + plan.Id + ":complete";
        }

        public static string PartDescription(BuildingPlan plan, int index)
        {
            // Called only for its identity and index checks; the id itself is not needed here.
            PartId(plan, index);
            BuildingPart part = plan.Parts[index];
            if (!HasPartEvidence(part))
                throw new ArgumentException("No physically verified part receipt");
            string kind = plan.Template == BuildingTemplate.Platform
                ? "настила "
                : (plan.Template == BuildingTemplate.Chest
                    ? "временного сундука "
                    : (plan.Template == BuildingTemplate.Structure
                        ? "постройки "
                        : "ограды "));
            // The part number is one-based, so index 1 of a six-part plan prints as "2/6".
            return "Подтвердил часть " + kind + (index + 1).ToString(
                CultureInfo.InvariantCulture) + "/" + plan.Parts.Count.ToString(
                CultureInfo.InvariantCulture) + ": проверил положение, " +
                   "целостность и опору. Проверка UTC " +
                   Time(part.ConfirmedUtcTicks) + ".";
        }

        public static string CompletionDescription(BuildingPlan plan)
        {
            CompletionId(plan);
            if (!HasCompletionEvidence(plan))
                throw new ArgumentException("No physically verified completion receipt");
            // Unknown templates fall through to the fence wording, matching the last branch of the
            // chain.
            string kind = plan.Template == BuildingTemplate.Platform
                ? "деревянного настила"
                : (plan.Template == BuildingTemplate.Chest
                    ? "временного деревянного сундука"
                    : (plan.Template == BuildingTemplate.Structure
                        ? "очередной партии частей постройки"
                        : "короткой ограды"));
            // The built/existing breakdown is appended only when some parts were already standing,
            // e.g. "(построил сам 4, уже стояло 2)" for 4 Confirmed and 2 Existing.
            return "Подтвердил завершение " + kind + ": все " +
                   plan.Parts.Count.ToString(CultureInfo.InvariantCulture) +
                   " частей существуют и имеют опору" + (plan.ExistingCount == 0
                       ? ""
                       : " (построил сам " + plan.BuiltCount.ToString(
                             CultureInfo.InvariantCulture) + ", уже стояло " +
                         plan.ExistingCount.ToString(CultureInfo.InvariantCulture) + ")") +
                   ". Проверка UTC " + Time(plan.CompletedUtcTicks) + ".";
        }

        /// <summary>
        /// Provenance rule for every receipt: both ids must be 32-character "N" GUIDs, and the
        /// world and commander must be non-zero.
        /// </summary>
        private static void Identity(BuildingPlan plan)
        {
            if (plan == null || !BuildingPlan.ValidId(plan.Id) ||
                !BuildingPlan.ValidId(plan.CompanionId) || plan.WorldUid == 0 ||
                plan.Commander == 0)
                throw new ArgumentException("Invalid building memory provenance");
        }

        /// <summary>
        /// The "u" pattern yields a sortable universal time ending in Z. Ticks are trusted to have
        /// passed ValidTime through the evidence checks.
        /// </summary>
        private static string Time(long ticks) =>
            new DateTime(ticks, DateTimeKind.Utc).ToString(
                "u", CultureInfo.InvariantCulture);
    }
}
