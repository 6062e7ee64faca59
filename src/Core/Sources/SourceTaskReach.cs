using System;

namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>Итог решения о дотягиваемости.</summary>
    public readonly struct TaskReach
    {
        public TaskReach(TaskReachVerdict verdict, float distance, float radius)
        {
            Verdict = verdict;
            Distance = distance;
            Radius = radius;
        }

        public TaskReachVerdict Verdict { get; }

        /// <summary>До ТОЧКИ-ИСТОЧНИКА, не до стояния.</summary>
        public float Distance { get; }

        /// <summary>
        /// Радиус добычи. Задан только для <see cref="TaskReachVerdict.Go"/>; в остальных случаях ноль.
        /// </summary>
        public float Radius { get; }

        public bool Go { get { return Verdict == TaskReachVerdict.Go; } }
    }

    /// <summary>
    /// Дотягиваемость известной точки-источника для добычи: расстояние, риск и радиус работы.
    /// </summary>
    public static class SourceTaskReach
    {
        public const float DefaultRadius = 32f;
        public const float MinimumRadius = 12f;
        public const float MaximumRadius = 64f;

        /// <summary>
        /// Запас за точкой, чтобы радиус добычи надёжно её накрывал.
        /// </summary>
        public const float StandMargin = 6f;

        /// <summary>
        /// Дальше этого точка не накрывается даже наибольшим радиусом с запасом.
        /// </summary>
        public const float MaximumDistance = MaximumRadius - StandMargin;

        /// <summary>
        /// Радиус добычи для точки на <paramref name="distance"/>: не меньше <see cref="DefaultRadius"/>,
        /// иначе расстояние плюс <see cref="StandMargin"/>, округлённое вверх и не больше <see cref="MaximumRadius"/>.
        /// </summary>
        public static float RadiusFor(float distance)
        {
            // A non-finite or negative distance falls back to the default 32 m.
            if (!IsFinite(distance) || distance < 0f) return DefaultRadius;
            if (distance <= DefaultRadius) return DefaultRadius;
            // Beyond DefaultRadius the radius is the distance plus 6, rounded up: 40 m gives 46,
            // 57.3 m gives 64, and 70 m is capped at 64.
            return Math.Min(MaximumRadius, (float)Math.Ceiling(distance + StandMargin));
        }

        /// <summary>
        /// Дотягиваемость одной точки: сначала риск по допуску игрока, затем расстояние.
        /// </summary>
        public static TaskReach Decide(float distance, int riskPoints,
                                       SourceTolerance tolerance = SourceTolerance.Normal)
        {
            if (!IsFinite(distance) || distance < 0f) return new TaskReach(TaskReachVerdict.NoSource, 0f, 0f);
            // Risk is checked before distance, so a point that is both too far and too risky
            // reports Unsafe rather than TooFar.
            if (!ResourceSourceRisk.Tolerates(tolerance, riskPoints)) return new TaskReach(TaskReachVerdict.Unsafe, distance, 0f);
            // MaximumDistance is 64 − 6 = 58 m, so the farthest accepted point still lies 6 m
            // inside the largest radius.
            if (distance > MaximumDistance) return new TaskReach(TaskReachVerdict.TooFar, distance, 0f);
            return new TaskReach(TaskReachVerdict.Go, distance, RadiusFor(distance));
        }

        /// <summary>
        /// По памяти: первый пригодный источник из ранжированных, иначе ближайший отказ с его причиной.
        /// </summary>
        public static TaskReach Decide(SourceQueryResult result, SourceTolerance tolerance = SourceTolerance.Normal)
        {
            // A null result is treated as no memory.
            if (result == null) return new TaskReach(TaskReachVerdict.NoSource, 0f, 0f);

            TaskReach best = new TaskReach(TaskReachVerdict.NoSource, 0f, 0f);
            foreach (SourceCandidate candidate in result.Ranked)
            {
                TaskReach attempt = Decide(candidate.Distance, candidate.RiskPoints, tolerance);
                // The first Go in ranked order is returned at once, even if a refused candidate
                // lies nearer. Among refusals, equal distances keep the earlier one.
                if (attempt.Go) return attempt;

                // Среди отказов запоминается ближайший.
                if (best.Verdict == TaskReachVerdict.NoSource
                    || (attempt.Verdict != TaskReachVerdict.NoSource && attempt.Distance < best.Distance))
                    best = attempt;
            }

            // Если источники отброшены из-за риска, причиной называется опасность, а не отсутствие памяти.
            if (best.Verdict == TaskReachVerdict.NoSource
                && result.ExcludedCount(SourceExclusion.TooRisky) > 0)
            {
                // Distance and radius are zero because no single point is named.
                best = new TaskReach(TaskReachVerdict.Unsafe, 0f, 0f);
            }
            return best;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
