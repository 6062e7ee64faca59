/*
 * Sorts the remembered sources of one resource into a trusted ranking, a verify-first list and an
 * excluded list for a given position and time, and gives an overall verdict. Query walks
 * memory.Sources and builds one SourceCandidate per matching source. ResourceSourceRules supplies
 * distance, decayed confidence, trust, age and compass direction, and ResourceSourceRisk supplies
 * the risk points. Exclusion then decides whether the candidate is dropped, and Score places it.
 * The two kept lists are ordered by Compare and cut to the cap, while the excluded list is ordered
 * by Id only and never cut.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    public static class ResourceSourceQueries
    {
        /// <summary>
        /// Cap on the length of each kept list; the caller's MaxResults is clamped into 1..16.
        /// </summary>
        public const int MaximumResults = 16;

        public static SourceQueryResult Query(ResourceSourceMemory memory, SourceQuery query)
        {
            if (memory == null)
                throw new ArgumentNullException(nameof(memory));
            if (query == null)
                throw new ArgumentNullException(nameof(query));

            var result = new SourceQueryResult { Resource = query.Resource };
            // Bad input returns Unknown before any source is counted or placed, so Considered
            // stays at zero.
            if (!ResourceSourceRules.ValidResource(query.Resource) || !ResourceSourceRules.IsFinite(query.X)
                || !ResourceSourceRules.IsFinite(query.Z) || query.NowTicks < 0L)
            {
                result.Verdict = SourceVerdict.Unknown;
                return result;
            }

            // Clamping examples: MaxResults 0 or a negative value gives 1, and 50 gives 16.
            int maximum = Math.Max(1, Math.Min(MaximumResults, query.MaxResults));
            var context = new SourceRiskContext { Night = query.Night, BadWeather = query.BadWeather, Dangers = query.Dangers };
            long now = query.NowTicks;
            foreach (var source in memory.Sources)
            {
                if (source.Resource != query.Resource)
                    continue;
                result.Considered++;
                float distance = ResourceSourceRules.Distance(source.X, source.Z, query.X, query.Z);
                int confidence = ResourceSourceRules.EffectiveConfidence(source, now);
                int points = ResourceSourceRisk.Points(source, in context, now);
                var trust = ResourceSourceRules.TrustOf(source, now);
                long age = ResourceSourceRules.AgeSeconds(source, now);
                // The caller may demand fresher data than the trust rules do: an otherwise trusted
                // source older than MaxAgeSeconds drops to VerifyFirst. A limit of zero or below
                // turns this check off.
                if (trust == SourceTrust.Trusted && query.MaxAgeSeconds > 0L && age > query.MaxAgeSeconds)
                    trust = SourceTrust.VerifyFirst;
                var candidate = new SourceCandidate
                {
                    Source = source,
                    Distance = distance,
                    Trust = trust,
                    EffectiveConfidence = confidence,
                    AgeSeconds = age,
                    RiskPoints = points,
                    Risk = ResourceSourceRisk.Level(points),
                    DirectionIndex = ResourceSourceRules.DirectionIndex(source.X - query.X, source.Z - query.Z)
                };
                // An excluded candidate is still scored, but its list is ordered by source Id, so
                // its score has no effect on its position.
                candidate.Excluded = Exclusion(source, candidate, query, now);
                candidate.Score = Score(source, candidate);
                if (candidate.Excluded != SourceExclusion.None)
                    result.Excluded.Add(candidate);
                else if (trust == SourceTrust.Trusted)
                    result.Ranked.Add(candidate);
                else
                    result.NeedVerify.Add(candidate);
            }
            result.Ranked.Sort(Compare);
            result.NeedVerify.Sort(Compare);
            result.Excluded.Sort((a, b) => a.Source.Id.CompareTo(b.Source.Id));
            if (result.Ranked.Count > maximum)
                result.Ranked.RemoveRange(maximum, result.Ranked.Count - maximum);
            if (result.NeedVerify.Count > maximum)
                result.NeedVerify.RemoveRange(maximum, result.NeedVerify.Count - maximum);
            // Precedence: any trusted candidate gives Usable, then any verify candidate gives
            // VerifyFirst. If only excluded sources of this resource exist the verdict is
            // NoneUsable, and with none at all it is Unknown.
            result.Verdict = result.Ranked.Count > 0 ? SourceVerdict.Usable
                : result.NeedVerify.Count > 0 ? SourceVerdict.VerifyFirst
                : result.Considered > 0 ? SourceVerdict.NoneUsable : SourceVerdict.Unknown;
            return result;
        }

        /// <summary>
        /// The checks run in this order and the first match wins, so an exhausted source that is
        /// also too far reports Exhausted. The block callback is asked only for sources with an
        /// object id. A negative tool tier on either side, or a MaxDistance of zero or below, skips
        /// that check.
        /// </summary>
        private static SourceExclusion Exclusion(ResourceSource source, SourceCandidate candidate, SourceQuery query, long now)
        {
            if (source.State == SourceState.Exhausted)
                return SourceExclusion.Exhausted;
            if (candidate.Trust == SourceTrust.Untrusted)
                return SourceExclusion.Untrusted;
            if (query.IsBlocked != null && source.HasObjectId && query.IsBlocked(source.Key))
                return SourceExclusion.Blocked;
            if (ResourceSourceRules.ReachBlocked(source, now))
                return SourceExclusion.Unreachable;
            if (query.ToolTier >= 0 && source.RequiredToolTier >= 0 && query.ToolTier < source.RequiredToolTier)
                return SourceExclusion.NeedsBetterTool;
            if (query.MaxDistance > 0.0f && candidate.Distance > query.MaxDistance)
                return SourceExclusion.TooFar;
            if (!ResourceSourceRisk.Tolerates(query.Tolerance, candidate.RiskPoints))
                return SourceExclusion.TooRisky;
            return SourceExclusion.None;
        }

        /// <summary>
        /// Worked example for a trusted, reachable source with effective confidence 70, distance
        /// 52, 30 risk points and 2 yields: 70 − 10 (52/5 truncated) − 10 (30/3) + 10 (2×5) + 8 =
        /// 68. The distance and risk penalties are each capped at 40 and the yield bonus at 20.
        /// Non-trusted candidates lose a further 30.
        /// </summary>
        private static int Score(ResourceSource source, SourceCandidate candidate)
        {
            int score = candidate.EffectiveConfidence;
            score -= Math.Min(40, (int)(candidate.Distance / 5f));
            score -= Math.Min(40, candidate.RiskPoints / 3);
            score += Math.Min(20, source.Yields * 5);
            if (source.Reach == SourceReach.Reachable)
                score += 8;
            if (candidate.Trust != SourceTrust.Trusted)
                score -= 30;
            return score;
        }

        /// <summary>
        /// Orders by higher score first, then shorter distance, then lower source Id, so equal
        /// candidates always sort the same way.
        /// </summary>
        private static int Compare(SourceCandidate first, SourceCandidate second)
        {
            int score = second.Score.CompareTo(first.Score);
            if (score != 0)
                return score;
            int distance = first.Distance.CompareTo(second.Distance);
            if (distance != 0)
                return distance;
            return first.Source.Id.CompareTo(second.Source.Id);
        }
    }
}
