namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Краткая аренда разрешения удерживать огонь по одной цели: действует, пока та же цель
    /// подтверждается до истечения срока; другие цели игнорируются.
    /// </summary>
    public sealed class HoldFireLease
    {
        /// <summary>
        /// Each Grant restarts the full lease, so it runs out unless renewed within this time.
        /// </summary>
        public const double Seconds = 2.0;

        /// <summary>Удержание снимается, если доля здоровья цели ниже этой.</summary>
        public const float DangerHealth = 0.5f;

        /// <summary>Идентификатор удерживаемой сейчас цели: ноль, пока никто не удерживается.</summary>
        public long Target { get; private set; }

        /// <summary>Режим, зафиксированный для этой аренды.</summary>
        public HoldFireMode Mode { get; private set; }

        /// <summary>Время истечения текущей аренды.</summary>
        public double Until { get; private set; } = double.NegativeInfinity;

        public void Grant(long target, HoldFireMode mode, double now)
        {
            // An invalid grant revokes any existing lease instead of leaving it running.
            if (target == 0 || mode == HoldFireMode.None || double.IsNaN(now) || double.IsInfinity(now))
            {
                Revoke();
                return;
            }
            Target = target;
            Mode = mode;
            // A grant replaces the previous target and mode. For example, now = 10 holds until 12.
            Until = now + Seconds;
        }

        public void Revoke()
        {
            // Target 0 never matches, because Verdict rejects candidate 0.
            Target = 0;
            Mode = HoldFireMode.None;
            // Negative infinity keeps Active false for any finite time.
            Until = double.NegativeInfinity;
        }

        /// <summary>Активна, пока есть цель, режим задан и срок не истёк.</summary>
        public bool Active(double now) => Target != 0 && Mode != HoldFireMode.None && now <= Until;

        /// <summary>
        /// Текущий режим для <paramref name="candidate"/>: нет аренды, не та цель, истёкший срок
        /// или цель в опасности дают <see cref="HoldFireMode.None"/>.
        /// <paramref name="healthFraction"/>: доля здоровья цели; NaN — отказ в удержании.
        /// </summary>
        public HoldFireMode Verdict(long candidate, double now, float healthFraction) =>
            candidate != 0 && candidate == Target && Active(now) && !InDanger(healthFraction)
                ? Mode : HoldFireMode.None;

        /// <summary>Опасность: неизвестная доля здоровья или ниже <see cref="DangerHealth"/>.</summary>
        public static bool InDanger(float healthFraction) =>
            float.IsNaN(healthFraction) || healthFraction < DangerHealth;
    }
}
