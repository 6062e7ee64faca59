/*
 * Produces a fixed, bounded list of candidate building sites, decides when a building plan may
 * move or resume, and writes the Russian messages that report the outcome. Attempt 0 is the
 * requested centre, and each later attempt is one of 8 directions on one of three rings, turned by
 * the given yaw. The callers check terrain themselves. CanReplanAfterCommit and ShouldContinue
 * decide from the plan state whether a move or a resume is allowed. DescribeMoved and
 * DescribeFailure read a BuildingSiteTally and keep their text within 250 characters.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Bounded search for a building site: the requested centre first, then
    /// eight directions at 2, 4 and 6 m.
    /// The candidate pattern is deterministic and does not touch terrain.
    /// </summary>
    public static class BuildingSiteSearch
    {
        public const int Directions = 8;
        public const float ContinuationRadius = 6f;
        public const int TimeBudgetMilliseconds = 80;
        private const int MaximumText = 250;
        private static readonly float[] Radii = { 2f, 4f, 6f };

        /// <summary>
        /// One centre plus 3 rings of 8 directions gives 25 attempts, numbered 0 to 24.
        /// </summary>
        public static int AttemptLimit => 1 + Radii.Length * Directions;
        /// <summary>
        /// The outer ring, 6 m, is the farthest any candidate lies from the centre.
        /// </summary>
        public static float MaximumOffset => Radii[Radii.Length - 1];

        public static float Distance(int attempt)
        {
            if (attempt < 0 || attempt >= AttemptLimit)
                throw new ArgumentException("Invalid bounded building site attempt");
            if (attempt == 0) return 0f;
            // Each block of 8 attempts after the centre shares one ring: attempt 8 gives (8-1)/8 =
            // 0, so 2 m, and attempt 9 gives 8/8 = 1, so 4 m.
            return Radii[(attempt - 1) / Directions];
        }

        public static void Offset(int attempt, float yaw, out float x, out float z)
        {
            if (float.IsNaN(yaw) || float.IsInfinity(yaw))
                throw new ArgumentException("Invalid bounded building site yaw");
            // This call runs before the centre case, so an out-of-range attempt throws even when
            // it would have been the centre.
            float distance = Distance(attempt);
            if (attempt == 0) { x = 0f; z = 0f; return; }
            int direction = (attempt - 1) % Directions;
            // Directions are 45 degrees apart, counted from yaw. Attempt 3 with yaw 10 gives
            // direction 2 and an angle of 100 degrees, so x ≈ -0.35 and z ≈ 1.97 at 2 m.
            double angle = ((direction * 45d + yaw) * Math.PI / 180d);
            x = distance * (float)Math.Cos(angle);
            z = distance * (float)Math.Sin(angle);
        }

        /// <summary>A post-commit site problem may replan only over safe parts.</summary>
        public static bool CanReplanAfterCommit(IEnumerable<BuildingPartStatus> statuses, BuildingSiteRejection kind)
        {
            // A null list, or a rejection that is not a site problem, never permits a replan.
            if (statuses == null || !BuildingSiteReasons.IsSiteProblem(kind)) return false;
            bool actionable = false;
            foreach (BuildingPartStatus status in statuses)
            {
                // One part in any state other than Planned or Existing blocks the replan.
                if (status != BuildingPartStatus.Planned &&
                    status != BuildingPartStatus.Existing) return false;
                actionable = true;
            }
            // An empty list leaves actionable false, so there must be at least one part.
            return actionable;
        }
        /// <summary>
        /// A cancelled plan of the same template and size, with confirmed or
        /// existing parts, within 6 m of the requested place.
        /// </summary>
        public static bool ShouldContinue(
            BuildingPlan previous,
            BuildingTemplate template,
            int width,
            int length,
            float requestedX,
            float requestedZ)
        {
            if (previous == null ||
                previous.Status != BuildingStatus.Cancelled ||
                previous.Template != template ||
                previous.Width != width ||
                previous.Length != length ||
                previous.HasUnresolvedOperations ||
                previous.HasPendingMemory ||
                !BuildingPlan.Finite(requestedX) ||
                !BuildingPlan.Finite(requestedZ))
                return false;
            // At least one part must be Confirmed or Existing, or there is nothing to resume.
            if (!previous.Parts.Exists(p => p.Status == BuildingPartStatus.Confirmed ||
                p.Status == BuildingPartStatus.Existing)) return false;
            float dx = previous.OriginX - requestedX;
            float dz = previous.OriginZ - requestedZ;
            // Squared distances are compared, and the bound itself counts: dx 3 and dz 5 give 34
            // <= 36, so it continues, while dx 4 and dz 5 give 41 and do not.
            return dx * dx + dz * dz <= ContinuationRadius * ContinuationRadius;
        }

        /// <summary>
        /// Tells the player that the requested place was replaced by an
        /// inspected one and asks to confirm the new place.
        /// </summary>
        public static string DescribeMoved(
            float distance, float x, float z, BuildingSiteTally tally, bool afterCommit)
        {
            // The first cause is named only once some candidate has been inspected.
            string reason = tally.Inspected == 0 ? "" :
                " (" + BuildingSiteReasons.Label(tally.First) + ")";
            return Cap((afterCommit ? "Место перестало подходить" : "Запрошенное место не подошло") +
                reason + "; выбран осмотренный участок в " +
                distance.ToString("F1", CultureInfo.InvariantCulture) + " м: " +
                x.ToString("F1", CultureInfo.InvariantCulture) + ", " +
                z.ToString("F1", CultureInfo.InvariantCulture) +
                (afterCommit ? ". Ничего не списано и не поставлено" : "") +
                ". Рельеф не менялся; подтверди новое место через E.");
        }

        /// <summary>"No legal site" with the evidence, never a bare sentence.</summary>
        public static string DescribeFailure(BuildingSiteTally tally)
        {
            string head = "Не найден допустимый участок: осмотрено " +
                tally.Inspected.ToString(CultureInfo.InvariantCulture) +
                " из " + AttemptLimit.ToString(CultureInfo.InvariantCulture) +
                " мест в пределах " + MaximumOffset.ToString("0", CultureInfo.InvariantCulture) + " м" +
                (tally.TimeStopped ? " (осмотр остановлен по времени)" : "");
            string breakdown = tally.Inspected > 0 ? tally.Breakdown() : "";
            // This is the space left for the breakdown after the head, the fixed closing sentence
            // and the 2 characters of ": ".
            int room = MaximumText - head.Length -
                ". Рельеф не менялся, мотыга не использовалась.".Length - 2;
            if (breakdown.Length > room)
            {
                // Searching back from room - 1 for the last ", " cuts the breakdown at a whole
                // entry and leaves space for the ellipsis. If no comma fits, the whole breakdown
                // is dropped.
                int comma = room > 1
                    ? breakdown.LastIndexOf(", ", Math.Max(0, room - 1), StringComparison.Ordinal)
                    : -1;
                breakdown = comma > 0 ? breakdown.Substring(0, comma) + "…" : "";
            }
            return head + (breakdown.Length > 0 ? ": " + breakdown : "") +
                ". Рельеф не менялся, мотыга не использовалась.";
        }

        /// <summary>
        /// Longer text keeps 249 characters plus the ellipsis, so the result is exactly 250
        /// characters.
        /// </summary>
        private static string Cap(string text) =>
            text.Length <= MaximumText ? text : text.Substring(0, 249) + "…";
    }
}
