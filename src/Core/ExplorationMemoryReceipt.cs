/*
 * Checks that a scouting route physically finished or physically returned after an abort, and
 * turns it into a memory event id and a localized description. EventId is the gate, and
 * Description calls it before formatting anything.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One scouting point with its position and whether the companion reached it.
    /// </summary>
    public sealed class ExplorationWaypoint { public float X, Y, Z; public bool Visited; }
    public static class ExplorationMemoryReceipt
    {
        /// <summary>
        /// Completion requires status Completed, no abort, Next at 5 and all five waypoints
        /// visited. A return requires status Cancelled with Aborted set. Both need a positive
        /// verification time that BuildingMemoryReceipt.ValidTime accepts.
        /// </summary>
        public static bool HasEvidence(ExplorationRoute? route) => route != null && route.OutcomeVerifiedUtcTicks > 0 && BuildingMemoryReceipt.ValidTime(route.OutcomeVerifiedUtcTicks) && ((route.Status == ExplorationStatus.Completed && !route.Aborted && route.Next == 5 && route.Waypoints.Count == 5 && route.Waypoints.TrueForAll(static p => p.Visited)) || (route.Status == ExplorationStatus.Cancelled && route.Aborted));
        public static string EventId(ExplorationRoute route)
        {
            if (route == null || !BuildingPlan.ValidId(route.Id) || !BuildingPlan.ValidId(route.CompanionId) || route.WorldUid == 0L || route.Commander == 0L || !HasEvidence(route)) throw new ArgumentException("No physically verified scout receipt");
            // Completed and returned outcomes for one route get different ids.
            return "scout:" + route.Id + (route.Status == ExplorationStatus.Completed ? ":complete" : ":return");
        }
        public static string Description(ExplorationRoute route)
        {
            // Called only for its checks; an invalid route throws before any text is built.
            EventId(route);
            // An interrupted route reports min(4, Next) outer points; for example, Next 3 gives
            // 3/4.
            string progress = route.Status == ExplorationStatus.Completed ? CoreText.Text(ExplorationReceiptTexts.Completed) : CoreText.Format(ExplorationReceiptTexts.Interrupted, Math.Min(4, route.Next).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Origin coordinates use one decimal place and the time uses the universal sortable
            // "u" format, both with the invariant culture.
            return progress + " " + CoreText.Format(ExplorationReceiptTexts.WithinRadius, route.OriginX.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), route.OriginZ.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)) + ". " + CoreText.Format(ExplorationReceiptTexts.UtcCheck, new DateTime(route.OutcomeVerifiedUtcTicks, DateTimeKind.Utc).ToString("u", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
    public static class ExplorationReceiptTexts
    {
        public static readonly CoreLine Completed = new CoreLine("core.explore.receipt.completed", "Физически посетил четыре внешние точки разведки и вернулся", "I physically visited the four outer scouting points and came back");
        public static readonly CoreLine Interrupted = new CoreLine("core.explore.receipt.interrupted", "После прерывания разведки физически вернулся; подтверждено {0}/4 внешних точек", "After the scouting was interrupted I physically came back; {0}/4 outer points confirmed");
        public static readonly CoreLine WithinRadius = new CoreLine("core.explore.receipt.radius", "в радиус 2 м от исходной точки X/Z {0}/{1}", "within 2 m of the starting point X/Z {0}/{1}");
        public static readonly CoreLine UtcCheck = new CoreLine("core.explore.receipt.utc", "Проверка UTC {0}.", "Checked at UTC {0}.");
        public static readonly CoreLine[] All = CoreText.Collect(typeof(ExplorationReceiptTexts));
    }
}
