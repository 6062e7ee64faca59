/*
 * Turns a source's surroundings into risk points capped at 200, then maps those points to a level
 * or to a yes or no answer for a tolerance. Points adds up three parts: each listed danger within
 * 45 units, scaled by its weight, nearness and age; the source's own harm record; and flat amounts
 * for night and bad weather.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Composes remembered danger, permanent hostile evidence, night and weather into the 0-200 source risk budget.</summary>
    public static class ResourceSourceRisk
    {
        public const float DangerRadius = 45f;
        public const int ModerateAt = 20;
        public const int HighAt = 50;
        public const int DeadlyAt = 100;
        public const int MaximumPoints = 200;
        public const int NightPoints = 10;
        public const int WeatherPoints = 5;

        /// <summary>
        /// Danger example: weight 80 at 15 units, seen 300 s ago. Proximity is (int)(100 × 0.6667)
        /// = 66, recency is 50, and 80 × 66 × 50 / 10000 adds 26. Weight is capped at 100, so one
        /// fresh danger adds at most 100.
        /// </summary>
        public static int Points(ResourceSource source, in SourceRiskContext context, long nowTicks)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            long weighted = 0;
            if (context.Dangers != null)
            {
                foreach (var danger in context.Dangers)
                {
                    float distance = ResourceSourceRules.Distance(source.X, source.Z, danger.X, danger.Z);
                    if (!ResourceSourceRules.IsFinite(distance) || distance >= DangerRadius || danger.Weight <= 0) continue;
                    int proximity = (int)(100f * (1f - distance / DangerRadius));
                    long age = ResourceSourceRules.AgeSeconds(danger.ObservedTicks, nowTicks);
                    int recency = danger.Permanent || age <= 120 ? DeadlyAt : age <= 900 ? HighAt : 15;
                    weighted += (long)Math.Min(DeadlyAt, danger.Weight) * proximity * recency / 10000;
                }
            }
            if (source.HarmCount > 0)
            {
                // Harm adds 10 per event plus the largest hit in tenths divided by 20, capped at
                // 40, then scales it by age. Example: 2 harms, max 150 tenths, 2 hours ago gives
                // min(40, 27) = 27, at recency 50 it adds 13.
                long evidence = Math.Min(40, 10L * source.HarmCount + source.MaxHarmTenths / ModerateAt);
                long age = ResourceSourceRules.AgeSeconds(source.LastHarmTicks, nowTicks);
                int recency = age <= 3600 ? DeadlyAt : age <= 21600 ? HighAt : ModerateAt;
                weighted += evidence * recency / 100;
            }
            if (context.Night) weighted += NightPoints;
            if (context.BadWeather) weighted += WeatherPoints;
            return (int)Math.Max(0, Math.Min(MaximumPoints, weighted));
        }

        /// <summary>
        /// Below 20 is Low, below 50 is Moderate, and anything else is High; no level is tied to
        /// DeadlyAt.
        /// </summary>
        public static SourceRiskLevel Level(int points) => points < ModerateAt ? SourceRiskLevel.Low : points < HighAt ? SourceRiskLevel.Moderate : SourceRiskLevel.High;

        /// <summary>
        /// Careful accepts fewer than 20 points, Normal fewer than 50, and any other tolerance
        /// fewer than 100.
        /// </summary>
        public static bool Tolerates(SourceTolerance tolerance, int points) => tolerance switch
        {
            SourceTolerance.Careful => points < ModerateAt,
            SourceTolerance.Normal => points < HighAt,
            _ => points < DeadlyAt
        };
    }
}
