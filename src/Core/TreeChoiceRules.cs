using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Снимок выпадения с дерева: только числа.
    /// </summary>
    public readonly struct TreeDropFacts
    {
        /// <summary>Шанс дропа от 0 до 1.</summary>
        public readonly float Chance;
        public readonly int DropMin, DropMax;
        public readonly float ItemWeight, TotalWeight;
        public readonly int StackMin, StackMax;
        public readonly bool OneOfEach;
        public readonly int ItemCount;

        /// <summary>
        /// Сколько раз срабатывает выпадение; округляется вверх, по умолчанию 1.
        /// </summary>
        public readonly float ResourceRate;

        public TreeDropFacts(float chance, int dropMin, int dropMax, float itemWeight, float totalWeight,
            int stackMin, int stackMax, bool oneOfEach, int itemCount, float resourceRate = 1f)
        {
            Chance = chance; DropMin = dropMin; DropMax = dropMax;
            ItemWeight = itemWeight; TotalWeight = totalWeight;
            StackMin = stackMin; StackMax = stackMax;
            OneOfEach = oneOfEach; ItemCount = itemCount;
            ResourceRate = resourceRate;
        }
    }

    /// <summary>Уровень каскада ресурса: ствол раздаётся, из него получается это.</summary>
    public readonly struct TreeChainLevel
    {
        public readonly TreeDropFacts Drop;
        public readonly int Count;
        public TreeChainLevel(TreeDropFacts drop, int count) { Drop = drop; Count = count; }
    }

    /// <summary>
    /// Кандидат на рубку — только числа, без ссылок на дерево.
    /// </summary>
    public readonly struct TreeCandidate
    {
        /// <summary>
        /// Id only breaks ties in Rank. Rank itself returns list indices, not Ids.
        /// </summary>
        public readonly int Id;
        public readonly float Distance;
        public readonly float Yield;
        public readonly float SlopeDegrees;
        public readonly bool Denied;
        public readonly bool NearBase;
        public readonly bool FelledLog;

        public TreeCandidate(int id, float distance, float yield, float slopeDegrees,
            bool denied, bool nearBase, bool felledLog)
        {
            Id = id; Distance = distance; Yield = yield; SlopeDegrees = slopeDegrees;
            Denied = denied; NearBase = nearBase; FelledLog = felledLog;
        }
    }

    /// <summary>
    /// Выбор дерева: математика без движка.
    /// </summary>
    public static class TreeChoiceRules
    {
        /// <summary>Метров пути на один градус крутизны выше порога.</summary>
        public const float SlopeMetresPerDegree = 0.6f;

        /// <summary>Склон не круче этого угла — ничего не добавляем к пути.</summary>
        public const float SlopeThresholdDegrees = 6f;

        /// <summary>
        /// Множитель выгоды для уже поваленного ствола.
        /// </summary>
        public const float FelledLogBonus = 1.6f;

        /// <summary>Ближе этого не считаем — иначе дерево вплотную невообразимо выгодно.</summary>
        public const float DistanceFloor = 2f;

        private static bool Fin(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// Ожидаемое число штук предмета за одно срабатывание выпадения: шанс, среднее число
        /// выпадений, доля предмета по весу (или по числу предметов при OneOfEach), средний стак
        /// и число проходов.
        /// </summary>
        public static float ExpectedUnits(in TreeDropFacts drop)
        {
            // Any missing chance, weight, stack or drop count gives zero. This holds even with
            // OneOfEach, where the weights are otherwise unused.
            if (!Fin(drop.Chance) || drop.Chance <= 0f || drop.DropMax <= 0 || !(drop.ItemWeight > 0f)
                || !(drop.TotalWeight > 0f) || drop.StackMax <= 0)
                return 0f;
            float p = drop.Chance > 1f ? 1f : drop.Chance;
            // Example: chance 0.5, drops 1..3, weight 1 of 2, stack 2..4, rate 1.5 give units 2,
            // share 0.5, mean stack 3 and passes 2, so 0.5·2·0.5·3·2 = 3.
            float units = System.Math.Max(0, drop.DropMin)
                          + System.Math.Max(0, drop.DropMax - System.Math.Max(0, drop.DropMin)) * 0.5f;
            float mean = (System.Math.Max(0, drop.StackMin) + drop.StackMax) * 0.5f;
            float passes = Fin(drop.ResourceRate) && drop.ResourceRate > 0f ? (float)System.Math.Ceiling(drop.ResourceRate) : 1f;
            if (drop.OneOfEach)
            {
                int n = System.Math.Max(1, drop.ItemCount);
                // With OneOfEach, each item drops at most once per trigger. Its share is the drop
                // count over the item count, capped at 1: 2 drops over 5 items is 0.4.
                float frac = System.Math.Min(1f, units / n);
                return p * frac * mean * passes;
            }
            float frac1 = System.Math.Min(1f, drop.ItemWeight / drop.TotalWeight);
            return p * units * frac1 * mean * passes;
        }

        /// <summary>
        /// Ресурс с каскадом: ствол раздаётся, из него получается то, за чем ходят. Число
        /// конечного — сумма по уровням.
        /// </summary>
        public static float ChainYield(IReadOnlyList<TreeChainLevel> levels)
        {
            if (levels == null) return 0f;
            float sum = 0f;
            // A negative level count adds nothing, and a null list gives 0.
            for (int i = 0; i < levels.Count; i++) sum += System.Math.Max(0, levels[i].Count) * ExpectedUnits(levels[i].Drop);
            return sum;
        }

        /// <summary>Склон в метрах пути, выше порога.</summary>
        public static float SlopeCost(float slopeDegrees)
        {
            if (!Fin(slopeDegrees) || slopeDegrees <= SlopeThresholdDegrees) return 0f;
            return (slopeDegrees - SlopeThresholdDegrees) * SlopeMetresPerDegree;
        }

        /// <summary>Выгода одного кандидата: запрещённый, ближний к базе, с нулём выгоды — ноль.</summary>
        public static float Score(in TreeCandidate c)
        {
            if (c.Denied || c.NearBase || !Fin(c.Yield) || c.Yield <= 0f || !Fin(c.Distance) || c.Distance < 0f)
                return 0f;
            // Example: a tree 1 m away on an 11° slope is scored as 2 m plus (11−6)·0.6 = 3 m, a 5
            // m path. Yield 10 scores 2, or 3.2 for a felled log.
            float dd = c.Distance < DistanceFloor ? DistanceFloor : c.Distance;
            float path = dd + SlopeCost(c.SlopeDegrees);
            float units = c.Yield / path;
            return !c.FelledLog ? units : units * FelledLogBonus;
        }

        /// <summary>Порядок номеров по выгоде от большего к меньшему; нулевые не входят. Равное — по близости, затем по Id.</summary>
        public static List<int> Rank(IReadOnlyList<TreeCandidate> candidates)
        {
            var order = new List<int>();
            if (candidates == null) return order;
            // Scores are computed once here so the comparator never rescores.
            var scores = new float[candidates.Count];
            for (int i = 0; i < candidates.Count; i++)
            {
                scores[i] = Score(candidates[i]);
                if (scores[i] > 0f) order.Add(i);
            }
            // Ties compare the raw distance, not the floored one, then Id. Only candidates with
            // equal Id and distance are left in unspecified order, since List.Sort is not stable.
            order.Sort((a, b) =>
            {
                int s = scores[b].CompareTo(scores[a]);
                if (s != 0) return s;
                int d = candidates[a].Distance.CompareTo(candidates[b].Distance);
                return d != 0 ? d : candidates[a].Id.CompareTo(candidates[b].Id);
            });
            return order;
        }

        /// <summary>Ключ сортировки по возрастанию: лучшие первыми, нулевые последними.</summary>
        public static float SortKey(in TreeCandidate c)
        {
            float s = Score(c);
            // Negating puts the highest score first in an ascending sort. Zero scores get a large
            // positive key that sorts after every positive one.
            return s > 0f ? -s : 1.7014117e+38f;
        }
    }
}
