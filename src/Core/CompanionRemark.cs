using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // One condition the companion may comment on. Detail is a detail suffix
    // ("", "bolts", etc.) kept as data so the wording comes from the language tables.
    public readonly struct CompanionRemark
    {
        public CompanionRemarkKind Kind { get; }
        public string Detail { get; }
        public int Number { get; }
        // Only for the discovery kinds: which object and where.
        public MapMarkerSubkind Subkind { get; }
        public string Compass { get; }
        public double At { get; }

        /// <summary>
        /// A null detail or compass becomes "", so checks such as Detail == "bolts" never meet
        /// null.
        /// </summary>
        public CompanionRemark(CompanionRemarkKind kind, string detail, int number, double at,
            MapMarkerSubkind subkind = MapMarkerSubkind.None, string compass = "")
        {
            Kind = kind;
            Detail = detail ?? "";
            Number = number;
            At = at;
            Subkind = subkind;
            Compass = compass ?? "";
        }

        /// <summary>
        /// default(CompanionRemark) skips the constructor, so in that value Detail and Compass are
        /// null, not "".
        /// </summary>
        public bool IsNone { get { return Kind == CompanionRemarkKind.None; } }
    }

    // The speaking limits: a minimum gap between remarks and a cap on how many may be
    // spent in a stretch of time.
    public sealed class CompanionRemarkPolicy
    {
        public const float MinimumGap = 5f;
        public const float MaximumGap = 600f;
        public const int MinimumPerWindow = 1;
        public const int MaximumPerWindow = 30;
        /// <summary>
        /// Normalized changes this instance in place and returns it. A non-finite gap becomes 20
        /// and is then clamped to 5..600. A window under 60 or non-finite resets to 600 rather than
        /// to 60, and has no upper bound. MaxPerWindow is clamped to 1..30. For example, gap 2
        /// becomes 5, window 30 becomes 600 and max 0 becomes 1.
        /// </summary>
        public CompanionRemarkPolicy Normalized()
        {
            if (double.IsNaN(MinGapSeconds) || double.IsInfinity(MinGapSeconds))
                MinGapSeconds = 20.0;
            MinGapSeconds = System.Math.Max(5.0, System.Math.Min(600.0, MinGapSeconds));
            if (double.IsNaN(WindowSeconds) || double.IsInfinity(WindowSeconds) || WindowSeconds < 60.0)
                WindowSeconds = 600.0;
            MaxPerWindow = System.Math.Max(MinimumPerWindow, System.Math.Min(MaximumPerWindow, MaxPerWindow));
            return this;
        }

        public double MinGapSeconds = 20.0;
        public double WindowSeconds = 600.0;
        public int MaxPerWindow = 6;
    }
}
