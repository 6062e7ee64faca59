using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Whether the tier-0 chain can speak about a source.
    /// </summary>
    public readonly struct ChainSourceDecision
    {
        public ChainSourceDecision(
            ProgressionSourceStatus status,
            ChainSourceEvidence evidence,
            float radius,
            LooseSourceResult inside,
            LooseSourceResult beyond,
            bool remembered)
        {
            Status = status;
            Evidence = evidence;
            Radius = radius;
            Inside = inside;
            Beyond = beyond;
            Remembered = remembered;
        }

        public ProgressionSourceStatus Status { get; }
        public ChainSourceEvidence Evidence { get; }

        /// <summary>Metres to ask about.</summary>
        public float Radius { get; }

        /// <summary>The search within the default range.</summary>
        public LooseSourceResult Inside { get; }

        /// <summary>
        /// Nothing unless the search beyond the default range actually ran.
        /// </summary>
        public LooseSourceResult Beyond { get; }

        /// <summary>
        /// Can be true only on the tool, inside and remembered paths; the later paths are reached
        /// only when nothing was remembered.
        /// </summary>
        public bool Remembered { get; }

        public bool Known => Status == ProgressionSourceStatus.Known;

        public string Describe()
        {
            return "status=" + Status + "; evidence=" + Evidence + "; radius="
                + Radius.ToString("0", CultureInfo.InvariantCulture) + "; memory="
                + (Remembered ? "reach" : "none") + "; inside(" + Inside.Describe()
                + "); beyond(" + Beyond.Describe() + ")";
        }
    }

    /// <summary>
    /// Decides from the available evidence whether a source is known and at
    /// what radius to ask about it.
    /// </summary>
    public static class ChainSourceRules
    {
        public const float DefaultMeters = 32f;

        /// <summary>Stop at the source, not directly on it.</summary>
        public const float StandMargin = 6f;

        public const float MaximumRadius = 64f;

        /// <summary>Outer edge of the search beyond the default range.</summary>
        public const float FarthestMeters = 58f;

        /// <summary>
        /// Radius covering a source at the given distance plus the stand-off,
        /// never below the default and never above MaximumRadius.
        /// </summary>
        public static float RadiusFor(float distance)
        {
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f)
            {
                return DefaultMeters;
            }
            if (distance <= DefaultMeters)
            {
                return DefaultMeters;
            }
            // A source at 40 m gives ceil(46) = 46; at 32.5 m it gives 39; at 59 m, 65 is capped
            // to 64.
            return Math.Min(MaximumRadius, (float)Math.Ceiling(distance + StandMargin));
        }

        /// <summary>
        /// A tool source nearby wins, then a loose source inside the default range,
        /// then a remembered go-ahead, then a loose source beyond the default range.
        /// An inconclusive inside search still counts as known; otherwise the
        /// source is unknown.
        /// </summary>
        public static ChainSourceDecision Decide(
            IChainSourceEvidence evidence, bool rememberedGo, float rememberedRadius)
        {
            if (evidence == null) throw new ArgumentNullException("evidence");

            LooseSourceResult none = LooseSourceResult.Nothing;

            // Checked before any loose search, so Inside and Beyond stay Nothing on this path.
            if (evidence.ToolSourceNearby())
            {
                return new ChainSourceDecision(ProgressionSourceStatus.Known,
                    ChainSourceEvidence.ToolRoute, DefaultMeters, none, none, rememberedGo);
            }

            // Runs even when a go-ahead is remembered, so the remembered answer still carries this
            // sweep's result.
            LooseSourceResult inside = evidence.Loose(0f, DefaultMeters);
            if (inside.Found)
            {
                return new ChainSourceDecision(ProgressionSourceStatus.Known,
                    ChainSourceEvidence.LooseInside, RadiusFor(inside.Distance),
                    inside, none, rememberedGo);
            }

            if (rememberedGo)
            {
                // For example, 20 becomes 32, 100 becomes 64 and 45 stays; NaN or infinity gives
                // 32.
                float radius = (float.IsNaN(rememberedRadius) || float.IsInfinity(rememberedRadius))
                    ? DefaultMeters : Math.Max(DefaultMeters, Math.Min(MaximumRadius, rememberedRadius));
                return new ChainSourceDecision(ProgressionSourceStatus.Known,
                    ChainSourceEvidence.Remembered, radius, inside, none, true);
            }

            // Covers 32 to 58 m, and runs only when nothing was remembered.
            LooseSourceResult beyond = evidence.Loose(DefaultMeters, FarthestMeters);
            if (beyond.Found)
            {
                return new ChainSourceDecision(ProgressionSourceStatus.Known,
                    ChainSourceEvidence.LooseBeyond, RadiusFor(beyond.Distance),
                    inside, beyond, false);
            }

            // Only the inside verdict counts here. An inconclusive beyond search after a clean
            // inside search still ends as Unknown.
            if (inside.Verdict == LooseSourceVerdict.Inconclusive)
            {
                return new ChainSourceDecision(ProgressionSourceStatus.Known,
                    ChainSourceEvidence.Unresolved, DefaultMeters, inside, beyond, false);
            }

            // Nothing found in either range.
            return new ChainSourceDecision(ProgressionSourceStatus.Unknown,
                ChainSourceEvidence.None, DefaultMeters, inside, beyond, false);
        }
    }
}
