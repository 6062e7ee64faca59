/*
 * Carries one guard-tick result as an immutable value built only through four factories: Walking
 * reports progress toward a target, Waiting and Home report a distance with no target, and Failed
 * reports a reason.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One answer per guard tick while returning or waiting for a home: still travelling, waiting in range, or stopped for an honest reason.</summary>
    public readonly struct GuardWalk
    {
        public bool Arrived { get; }
        public bool Moving { get; }
        public float Distance { get; }
        public CampaignPoint Target { get; }
        public string Failure { get; }

        private GuardWalk(bool arrived, bool moving, float distance, CampaignPoint target, string failure)
        {
            Arrived = arrived;
            Moving = moving;
            Distance = distance;
            Target = target;
            Failure = failure ?? "";
        }

        public static GuardWalk Walking(float distance, CampaignPoint target) => new GuardWalk(false, true, distance, target, "");
        public static GuardWalk Waiting(float distance) => new GuardWalk(false, false, distance, CampaignPoint.Unknown, "");
        public static GuardWalk Home(float distance) => new GuardWalk(true, false, distance, CampaignPoint.Unknown, "");
        /// <summary>
        /// A failure has no meaningful distance, so it carries NaN, and a null or empty reason
        /// becomes the default text.
        /// </summary>
        public static GuardWalk Failed(string reason) => new GuardWalk(false, false, float.NaN, CampaignPoint.Unknown, string.IsNullOrEmpty(reason) ? "no way home" : reason);
    }
}
