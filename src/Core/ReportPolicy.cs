using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// How often and how much the companion reports on its own. The host sets Enabled, the
    /// minimum interval and the distance from its config, then calls Normalized.
    /// </summary>
    public sealed class ReportPolicy
    {
        public bool Enabled { get; set; } = true;
        /// <summary>Least seconds between two ordinary reports.</summary>
        public float MinIntervalSeconds { get; set; } = 45f;
        /// <summary>Least seconds before an urgent report (priority 80 or more).</summary>
        public float UrgentIntervalSeconds { get; set; } = 10f;
        /// <summary>The commander must be within this many metres to be told anything.</summary>
        public float MaxDistanceMeters { get; set; } = 64f;
        /// <summary>A burst of events is told together once this long passes without a new one.</summary>
        public float SettleSeconds { get; set; } = 2f;
        public int MaxPerMinute { get; set; } = 3;
        public int MaxPending { get; set; } = 8;
        public int MaxChars { get; set; } = 220;
        public float AnswerWindowSeconds { get; set; } = 60f;
        public float SnoozeSeconds { get; set; } = 600f;
        /// <summary>Blocked and NeedsHelp wait this long, so a completion may retire them first.</summary>
        public float BlockHoldSeconds { get; set; } = 5f;

        /// <summary>Pulls every number into its range (NaN takes the default) and returns this policy.</summary>
        public ReportPolicy Normalized()
        {
            MinIntervalSeconds = Clamp(MinIntervalSeconds, 45f, 5f, 600f);
            UrgentIntervalSeconds = Clamp(UrgentIntervalSeconds, 10f, 1f, 120f);
            MaxDistanceMeters = Clamp(MaxDistanceMeters, 64f, 5f, 500f);
            SettleSeconds = Clamp(SettleSeconds, 2f, 0f, 30f);
            AnswerWindowSeconds = Clamp(AnswerWindowSeconds, 60f, 10f, 600f);
            SnoozeSeconds = Clamp(SnoozeSeconds, 600f, 30f, 7200f);
            BlockHoldSeconds = Clamp(BlockHoldSeconds, 5f, 0f, 60f);
            MaxPerMinute = Math.Max(1, Math.Min(20, MaxPerMinute));
            MaxPending = Math.Max(1, Math.Min(64, MaxPending));
            MaxChars = Math.Max(60, Math.Min(500, MaxChars));
            return this;
        }

        private static float Clamp(float value, float fallback, float min, float max) =>
            float.IsNaN(value) ? fallback : Math.Max(min, Math.Min(max, value));

        /// <summary>Higher is told first; 80 and above is urgent.</summary>
        public static int Priority(ReportKind kind)
        {
            switch (kind)
            {
                case ReportKind.Danger: return 100;
                case ReportKind.Death: return 95;
                case ReportKind.Threatened: return 90;
                case ReportKind.NeedsHelp: return 80;
                case ReportKind.Blocked: return 70;
                case ReportKind.Heard: return 60;
                case ReportKind.Found: return 50;
                case ReportKind.Finished: return 40;
                default: return 30;
            }
        }

        /// <summary>How long a queued report stays worth telling.</summary>
        public static double LifetimeSeconds(ReportKind kind)
        {
            switch (kind)
            {
                case ReportKind.Danger:
                case ReportKind.Threatened: return 30d;
                case ReportKind.Heard: return 60d;
                case ReportKind.Milestone: return 120d;
                case ReportKind.Finished: return 180d;
                case ReportKind.Death: return 600d;
                default: return 300d;
            }
        }

        /// <summary>The same report is not told again within this time.</summary>
        public static double DedupeSeconds(ReportKind kind)
        {
            switch (kind)
            {
                case ReportKind.Danger:
                case ReportKind.Threatened: return 60d;
                case ReportKind.Heard: return 120d;
                case ReportKind.Blocked:
                case ReportKind.NeedsHelp: return 300d;
                default: return 600d;
            }
        }
    }
}
