using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Правила для людей возле рубки: кто стоит под деревом или в конусе падения, сколько ждать
    /// и когда сдаться. Чистая математика без движка.
    /// </summary>
    public static class TreeCharacterRules
    {
        /// <summary>Радиус человека как препятствия.</summary>
        public const float PersonRadius = 0.6f;

        /// <summary>Радиус круга под самим деревом.</summary>
        public const float UnderTreeRadius = 1f;

        /// <summary>Столько ждём, прежде чем перейти на другое место, если оно есть.</summary>
        public const float RepositionAfterSeconds = 4f;

        /// <summary>Дольше этого не ждём — сдаёмся.</summary>
        public const float WaitSeconds = 20f;

        public const float SkipSeconds = 30f;

        public const float WatchMargin = 3f;

        /// <summary>Половина угла конуса падения для человека.</summary>
        public const float PersonHalfAngleDegrees = 45f;

        public const float BlowHoldSeconds = 1.5f;

        public const float NoteCooldownSeconds = 12f;

        private static bool Fin(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>Попадает ли точка в круг под деревом.</summary>
        public static bool Under(float stumpX, float stumpZ, float x, float z)
        {
            // A non-finite coordinate counts as outside the circle, so it never marks the spot as
            // occupied.
            if (!Fin(stumpX) || !Fin(stumpZ) || !Fin(x) || !Fin(z))
                return false;
            float ex = x - stumpX, ez = z - stumpZ;
            float limit = UnderTreeRadius;
            return ex * ex + ez * ez <= limit * limit;
        }

        /// <summary>
        /// Индекс первого, кто стоит под деревом или в конусе падения. <paramref name="x"/> и
        /// <paramref name="z"/> — позиции людей в одном порядке.
        /// Возвращает индекс или -1, если все свободны.
        /// </summary>
        public static int FirstInZone(float stumpX, float stumpZ, float dirX, float dirZ,
            float length, IReadOnlyList<float> x, IReadOnlyList<float> z)
        {
            if (x == null || z == null) return -1;
            // With lists of unequal length, only the common prefix is checked. People whose
            // positions are non-finite are skipped, not treated as blocking.
            int n = Math.Min(x.Count, z.Count);
            for (int i = 0; i < n; i++)
            {
                if (!Fin(x[i]) || !Fin(z[i])) continue;
                if (Under(stumpX, stumpZ, x[i], z[i])
                    || TreeSafetyRules.InFallCone(stumpX, stumpZ, dirX, dirZ, length,
                        x[i], z[i], PersonRadius, PersonHalfAngleDegrees))
                    return i;
            }
            return -1;
        }

        /// <summary>Что делать, когда занято: перейти на другое место, когда можно, подождать, затем сдаться.</summary>
        public static TreeCharacterDecision Decide(bool occupied, float waited, bool alternativeStandExists)
        {
            if (!occupied) return TreeCharacterDecision.Proceed;
            if (!Fin(waited) || waited < 0f) waited = 0f;
            // Reposition is checked before GiveUp. While an alternative stand exists, the result
            // stays Reposition even past WaitSeconds, and GiveUp comes only when none exists.
            if (alternativeStandExists && waited >= RepositionAfterSeconds)
                return TreeCharacterDecision.Reposition;
            if (waited >= WaitSeconds) return TreeCharacterDecision.GiveUp;
            return TreeCharacterDecision.Wait;
        }

        /// <summary>Копит время занятости; пока никто — с нуля (только непрерывное ожидание считается).</summary>
        public static float Waited(float waited, bool occupied, float dt)
        {
            // A free zone or an invalid dt resets the count, so waiting must be continuous. Each
            // call adds at most 0.25 s: three 1 s frames give 0.75 s.
            if (!occupied || !Fin(dt) || dt < 0f) return 0f;
            return waited + (dt > 0.25f ? 0.25f : dt); // долгий кадр не раздувает ожидание
        }
    }
}
