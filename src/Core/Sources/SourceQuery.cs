/*
 * Defines the input and output of a source search. SourceQuery carries the resource, position,
 * time, limits, conditions, an optional danger list and a block check. SourceCandidate holds one
 * source with its distance, score, trust, risk and exclusion reason. SourceQueryResult groups
 * candidates into ranked, need-verify and excluded lists.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    public sealed class SourceQuery
    {
        public SourceResource Resource;
        public float X, Z;
        public long NowTicks;
        public long MaxAgeSeconds;
        public float MaxDistance;
        public int ToolTier = -1;
        public SourceTolerance Tolerance = SourceTolerance.Normal;
        public bool Night, BadWeather;
        /// <summary>
        /// Defaults: ToolTier -1, Normal tolerance, and up to 5 results.
        /// </summary>
        public int MaxResults = 5;
        public IReadOnlyList<SourceDanger> Dangers;
        public Func<HarvestSourceKey, bool> IsBlocked;
    }

    public sealed class SourceCandidate
    {
        public ResourceSource Source { get; internal set; }
        public float Distance { get; internal set; }
        public int Score { get; internal set; }
        public SourceTrust Trust { get; internal set; }
        public int EffectiveConfidence { get; internal set; }
        public long AgeSeconds { get; internal set; }
        public int RiskPoints { get; internal set; }
        public SourceRiskLevel Risk { get; internal set; }
        public SourceExclusion Excluded { get; internal set; }
        public int DirectionIndex { get; internal set; }
    }

    public sealed class SourceQueryResult
    {
        public SourceResource Resource { get; internal set; }
        public SourceVerdict Verdict { get; internal set; }
        public int Considered { get; internal set; }
        public List<SourceCandidate> Ranked { get; } = new();
        public List<SourceCandidate> NeedVerify { get; } = new();
        public List<SourceCandidate> Excluded { get; } = new();
        /// <summary>
        /// Both take the first list entry, so whatever fills the lists sets the order; each returns
        /// null when its list is empty.
        /// </summary>
        public SourceCandidate Best => Ranked.Count > 0 ? Ranked[0] : null;
        public SourceCandidate BestToVerify => NeedVerify.Count > 0 ? NeedVerify[0] : null;
        /// <summary>
        /// Counts only the Excluded list.
        /// </summary>
        public int ExcludedCount(SourceExclusion reason)
        {
            int count = 0;
            foreach (var candidate in Excluded) if (candidate.Excluded == reason) count++;
            return count;
        }
    }
}
