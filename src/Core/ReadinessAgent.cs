/*
 * Immutable results for a readiness step: one value says whether a start was accepted, refused, or
 * held back until the player is present, and the other carries the status seen when polling a
 * running step. Both are built only through static factories, and each constructor turns a null
 * string into an empty one so readers need no null checks.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Answers whether a step has begun.</summary>
    public readonly struct ReadinessStepStart
    {
        public bool Accepted { get; }
        public bool NeedPresence { get; }
        public string Reference { get; }
        public string Reason { get; }
        /// <summary>
        /// Private, so Started, Refused and Presence are the only ways to build a value;
        /// default(ReadinessStepStart) bypasses it and leaves both strings null.
        /// </summary>
        ReadinessStepStart(bool accepted, bool presence, string reference, string reason)
        {
            Accepted = accepted;
            NeedPresence = presence;
            Reference = reference ?? "";
            Reason = reason ?? "";
        }
        public static ReadinessStepStart Started(string reference) =>
            new ReadinessStepStart(true, false, reference, "");
        public static ReadinessStepStart Refused(string reason) =>
            new ReadinessStepStart(false, false, "", reason);
        /// <summary>Not started: the player's presence is needed first.</summary>
        public static ReadinessStepStart Presence(string reason) =>
            new ReadinessStepStart(false, true, "", reason);
    }

    /// <summary>The wire-independent observation of one running step.</summary>
    public readonly struct ReadinessStepPoll
    {
        public ReadinessStepStatus Status { get; }
        public string Reason { get; }
        ReadinessStepPoll(ReadinessStepStatus status, string reason)
        {
            Status = status;
            Reason = reason ?? "";
        }
        public static ReadinessStepPoll Of(ReadinessStepStatus status, string reason = "") =>
            new ReadinessStepPoll(status, reason);
    }
}
