namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Результат измерения рассыпанных источников рядом с подопечным.
    /// </summary>
    public readonly struct LooseSourceReading
    {
        /// <summary>
        /// The nearest value is stored as given; Found decides whether it names a source.
        /// </summary>
        public LooseSourceReading(bool measured, bool saturated, float nearest)
        {
            Measured = measured;
            Saturated = saturated;
            Nearest = nearest;
        }

        /// <summary>Измерение выполнено.</summary>
        public bool Measured { get; }

        /// <summary>Обход упёрся в предел числа найденного.</summary>
        public bool Saturated { get; }

        /// <summary>
        /// Метры до ближайшего источника; <see cref="float.NaN"/>, бесконечность или отрицательное — источника нет.
        /// </summary>
        public float Nearest { get; }

        /// <summary>Измерено, и найден хотя бы один источник.</summary>
        public bool Found
        {
            get
            {
                // NaN, infinity and negative values all mean nothing was found. Clear therefore
                // uses NaN, giving Measured true with Found false; Unmeasured uses NaN with
                // Measured false.
                return Measured && !float.IsNaN(Nearest) && !float.IsInfinity(Nearest) && Nearest >= 0f;
            }
        }

        /// <summary>Не измерено.</summary>
        public static LooseSourceReading Unmeasured { get { return new LooseSourceReading(false, false, float.NaN); } }

        /// <summary>Измерено, источников нет.</summary>
        public static LooseSourceReading Clear { get { return new LooseSourceReading(true, false, float.NaN); } }
    }
}
