/*
 * Applies a finished scout to source memory and builds the outcome that ResourceSourceText.Outcome
 * turns into a sentence. Fold ignores requests that are not actions and clamps coverage to 0..100.
 * It then counts sources of the resource seen near the anchor since the scout began. For a
 * reverify it decides whether the target was seen again or, with enough coverage, missed. For
 * every action request it records one probe in memory before returning the outcome.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Что можно сказать о проделанном осмотре.</summary>
    public readonly struct ScoutOutcome
    {
        public ScoutOutcome(
            SourceResource resource, ScoutRequestKind kind, float radius,
            int coverage, int found, bool targetConfirmed, bool targetMissed)
        {
            Resource = resource;
            Kind = kind;
            Radius = radius;
            Coverage = coverage;
            Found = found;
            TargetConfirmed = targetConfirmed;
            TargetMissed = targetMissed;
        }

        public SourceResource Resource { get; }
        public ScoutRequestKind Kind { get; }
        public float Radius { get; }
        public int Coverage { get; }
        public int Found { get; }

        /// <summary>Проверка подтвердила известный источник.</summary>
        public bool TargetConfirmed { get; }

        /// <summary>Проверка ничего не нашла: источник помечен.</summary>
        public bool TargetMissed { get; }
    }

    /// <summary>
    /// Перенос итогов осмотра в память: чистое решение, без мира.
    /// </summary>
    public static class SourceScoutFold
    {
        /// <summary>
        /// Покрытие, начиная с которого «ничего не замечено» уже похоже на вывод, а не на случайность.
        /// </summary>
        public const int MissCoverage = 50;

        /// <summary>
        /// <paramref name="startTicks"/> — время начала осмотра: учитывается замеченное после него.
        /// <paramref name="coveragePercent"/> — целая доля осмотренного участка.
        /// </summary>
        public static ScoutOutcome Fold(
            ResourceSourceMemory memory, ScoutRequest request,
            long startTicks, int coveragePercent, long nowTicks)
        {
            if (memory == null) throw new ArgumentNullException("memory");
            if (request == null) throw new ArgumentNullException("request");
            // A non-action request leaves memory untouched and returns an outcome with zero
            // radius, zero counts and no flags.
            if (!request.IsAction)
                return new ScoutOutcome(request.Resource, request.Kind, 0f, 0, 0, false, false);

            int coverage = Math.Max(0, Math.Min(100, coveragePercent));
            // Sources are counted in a disk 24 m wider than the survey radius, so a 40 m survey
            // counts sources within 64 m of the anchor.
            float foundRadius = request.Radius + Math.Min(28f, 24f);
            // A negative start is treated as 0 for this count only.
            int found = memory.CountSeenSince(
                request.Resource, request.AnchorX, request.AnchorZ, foundRadius, Math.Max(0L, startTicks));

            bool targetConfirmed = false, targetMissed = false;
            SourceProbeOrigin origin;
            if (request.Kind == ScoutRequestKind.Reverify && request.TargetSourceId > 0)
            {
                ResourceSource target = memory.Find(request.TargetSourceId);
                if (target != null)
                {
                    // Confirmation needs a sighting at or after the scout's start, a Present
                    // state, and knowledge other than SharedByPlayer.
                    bool seenBack = target.LastSeenTicks >= startTicks
                                 && target.State == SourceState.Present
                                 && target.Knowledge != SourceKnowledge.SharedByPlayer;
                    // Without that sighting, a miss is recorded only when at least MissCoverage
                    // percent was covered and the target is not already Exhausted. At 49% coverage
                    // nothing changes.
                    if (seenBack) targetConfirmed = true;
                    else if (coverage >= MissCoverage && target.State != SourceState.Exhausted)
                    {
                        // Только пустая попытка; прямого «исчерпан» из одного осмотра нет.
                        targetMissed = true;
                        memory.NoteEmptyAttempt(target.Id, nowTicks);
                    }
                }
            }

            origin = request.Kind == ScoutRequestKind.Reverify
                   ? SourceProbeOrigin.Reverify : SourceProbeOrigin.Survey;
            // The probe is recorded for both surveys and reverifies, using the clamped coverage
            // and the count above.
            memory.RecordProbe(
                request.Resource, origin, request.AnchorX, request.AnchorZ,
                request.Radius, coverage, found, nowTicks);

            return new ScoutOutcome(request.Resource, request.Kind, request.Radius,
                                    coverage, found, targetConfirmed, targetMissed);
        }
    }
}
