/*
 * Turns a finished MovementReport and a MovementExpectation describing the run's setup into a list
 * of named pass/fail checks, each carrying a human-readable detail. Judge decides which checks
 * apply: those that assume a still commander are skipped when the commander moved, and the running
 * and hold-band checks need enough seconds in their zone first. AllPassed reduces the list to one
 * verdict, and Describe flattens the report and the failed checks into a single log line.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Named pass/fail checks over a MovementReport plus the environment the probe ran in. Every
    // threshold is a named constant, so a run can be debugged from the print below instead of
    // re-deriving why it failed.
    public readonly struct MovementCheck
    {
        public readonly string Name;
        public readonly bool Passed;
        /// <summary>
        /// Free text that Describe appends after the check name, only for failed checks.
        /// </summary>
        public readonly string Detail;

        public MovementCheck(string name, bool passed, string detail)
        {
            Name = name;
            Passed = passed;
            Detail = detail;
        }
    }

    public static class MovementVerdictRules
    {
        /// <summary>
        /// Seconds added on top of the jog-time estimate in the catch-up-time check.
        /// </summary>
        public const float CatchUpGrace = 4.0f;
        /// <summary>
        /// Running must cover at least 40 percent of the far seconds and at most 5 percent of the
        /// near-still seconds.
        /// </summary>
        public const float MinFarRunFraction = 0.40f;
        public const float MaxNearRunFraction = 0.05f;
        // The probe enforces the native stamina floor and keeps slack only for the frame it
        // samples between two native updates.
        public const float StaminaFloorSlack = 0.6f;
        public const int MaxReversals = 2;
        public const float MaxFlipsPerSecondInBand = 0.35f;
        public const int MaxStopStarts = 3;
        public const float MaxStuckSeconds = 2.5f;
        /// <summary>
        /// Upper bounds on travelled over straight-line distance; the looser one applies when the
        /// expectation says an obstacle forces a detour.
        /// </summary>
        public const float MaxEfficiencyOpen = 1.35f;
        public const float MaxEfficiencyDetour = 1.9f;
        public const float MinApproachDistance = 1.6f;
        /// <summary>
        /// The final commander distance must fall inside 1.8 to 3.3 m, both ends inclusive.
        /// </summary>
        public const float MaxFinalDistance = 3.3f;
        public const float MinFinalDistance = 1.8f;
        /// <summary>
        /// Hold-band stability passes if either the distance spread stays within 0.45 m or the
        /// companion walks at most 0.6 m per second while settled in the band.
        /// </summary>
        public const float MaxHoldBandSpread = 0.45f;
        public const float MaxHoldBandPathSeconds = 0.6f;

        /// <summary>
        /// Six checks are always added: teleport, stamina floor, reversals, stop-starts, stuck time
        /// and path efficiency. The others are added only when their precondition holds, so a
        /// skipped check neither passes nor fails.
        /// </summary>
        public static List<MovementCheck> Judge(in MovementReport r, in MovementExpectation e)
        {
            List<MovementCheck> checks = new List<MovementCheck>();
            // Two decimals with the invariant culture, so the detail text uses a dot separator on
            // any locale.
            string F(float v) { return v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); }

            checks.Add(new MovementCheck(
                "no-teleport",
                !r.Teleported,
                "maxStep " + F(r.MaxStep) + " m in " + F(r.MaxStepSeconds) + " s, max speed "
                + F(r.MaxSpeed) + " m/s (limit " + F(MovementMetrics.TeleportSpeed) + ")"));

            // Catch-up is the time a jogging companion needs to close the straight-line gap to its
            // hold band, plus a fixed grace. A companion that is already close starts counting
            // from zero.
            float gap = Math.Max(0f, e.StartGap - (MovementMetrics.FarDistance - 5.5f));
            // The gap is the start gap minus 3 m (FarDistance minus 5.5), floored at zero. A jog
            // speed of 0.5 m/s or less falls back to 4. Example: a 15 m start at 4 m/s gives 12 /
            // 4 + 4 = 7 s.
            float jog = e.JogSpeed > 0.5f ? e.JogSpeed : 4f;
            float catchUpLimit = gap / jog + CatchUpGrace;
            // The metrics keep FirstHoldSeconds at -1 until a sample lands in the band. A run that
            // never reached the band therefore fails here instead of passing with a zero time.
            bool reached = r.FirstHoldSeconds >= 0f;
            if (!e.CommanderMovedDuring)
            {
                checks.Add(new MovementCheck(
                    "catch-up-time",
                    reached && r.FirstHoldSeconds <= catchUpLimit,
                    "reached the hold band after " + F(r.FirstHoldSeconds) + " s (limit " + F(catchUpLimit)
                    + " s for " + F(e.StartGap) + " m at jog " + F(jog) + " m/s)"));
            }

            // Skipped when stamina was unavailable at the start or the companion spent a second or
            // less at far distance.
            if (e.StaminaAvailableAtStart && r.FarSeconds > 1f)
            {
                checks.Add(new MovementCheck(
                    "runs-when-far",
                    r.FarRunFraction >= MinFarRunFraction,
                    "run fraction " + F(r.FarRunFraction) + " over " + F(r.FarSeconds) + " s at >= "
                    + F(MovementMetrics.FarDistance) + " m (needs >= " + F(MinFarRunFraction) + ")"));
            }

            if (!e.CommanderMovedDuring && r.NearStillSeconds > 1f)
            {
                checks.Add(new MovementCheck(
                    "walks-when-near",
                    r.NearRunFraction <= MaxNearRunFraction,
                    "run fraction " + F(r.NearRunFraction) + " over " + F(r.NearStillSeconds) + " s inside "
                    + F(MovementMetrics.NearDistance) + " m (limit " + F(MaxNearRunFraction) + ")"));
            }

            // The floor is 20 percent of max stamina, never below 8, and an unset max counts as
            // 100. Example: a max of 30 gives 6, which is raised to 8, so min stamina must be at
            // least 7.4.
            float staminaFloor = Math.Max(8f, (e.MaxStamina > 0f ? e.MaxStamina : 100f) * 0.2f);
            checks.Add(new MovementCheck(
                "stamina-floor",
                r.MinStamina >= staminaFloor - StaminaFloorSlack,
                "min stamina " + F(r.MinStamina) + " (native floor " + F(staminaFloor) + ")"));

            checks.Add(new MovementCheck(
                "no-reversals",
                r.Reversals <= MaxReversals,
                r.Reversals + " direction reversal(s) (limit " + MaxReversals + ")"));

            checks.Add(new MovementCheck(
                "no-stop-start",
                r.StopStarts <= MaxStopStarts,
                r.StopStarts + " stop-start cycle(s) away from the commander (limit " + MaxStopStarts + ")"));

            checks.Add(new MovementCheck(
                "stuck-time",
                r.LongestStuck <= MaxStuckSeconds,
                "longest stand-still " + F(r.LongestStuck) + " s while far from the commander (limit " + F(MaxStuckSeconds) + ")"));

            float maxEfficiency = e.ObstacleForcesDetour ? MaxEfficiencyDetour : MaxEfficiencyOpen;
            checks.Add(new MovementCheck(
                "path-efficiency",
                r.PathEfficiency <= maxEfficiency,
                "travelled/straight " + F(r.PathEfficiency) + " (limit " + F(maxEfficiency) + ")"));

            // Both distance checks assume a still commander. A closest approach under 1.6 m counts
            // as overshooting.
            if (!e.CommanderMovedDuring)
            {
                checks.Add(new MovementCheck(
                    "no-overshoot",
                    r.MinCommanderDistance >= MinApproachDistance,
                    "closest approach " + F(r.MinCommanderDistance) + " m (never nearer than "
                    + F(MinApproachDistance) + ")"));

                checks.Add(new MovementCheck(
                    "final-distance",
                    r.FinalCommanderDistance <= MaxFinalDistance && r.FinalCommanderDistance >= MinFinalDistance,
                    "final distance " + F(r.FinalCommanderDistance) + " m (band " + F(MinFinalDistance) + ".." + F(MaxFinalDistance) + ")"));
            }

            // Requiring over 2 s in the band also keeps the path-per-second division below away
            // from zero.
            if (!e.CommanderMovedDuring && r.HoldBandSeconds > 2f)
            {
                checks.Add(new MovementCheck(
                    "hold-band-stable",
                    r.HoldBandMax - r.HoldBandMin <= MaxHoldBandSpread
                    || r.HoldBandPath / r.HoldBandSeconds <= MaxHoldBandPathSeconds,
                    "distance spread " + F(r.HoldBandMax - r.HoldBandMin) + " m, walked " + F(r.HoldBandPath)
                    + " m in " + F(r.HoldBandSeconds) + " s in the band"));

                checks.Add(new MovementCheck(
                    "hold-band-no-jitter",
                    r.HeadingFlipsPerSecondInBand <= MaxFlipsPerSecondInBand,
                    F(r.HeadingFlipsPerSecondInBand) + " heading flips/s in the band (limit " + F(MaxFlipsPerSecondInBand) + ")"));
            }

            return checks;
        }

        /// <summary>
        /// An empty list returns false, so having no checks does not count as a pass.
        /// </summary>
        public static bool AllPassed(IReadOnlyList<MovementCheck> checks)
        {
            for (int i = 0; i < checks.Count; i++)
            {
                if (!checks[i].Passed) { return false; }
            }
            return checks.Count > 0;
        }

        /// <summary>
        /// Builds one line from the report's headline figures. A " | FAIL name: detail" segment
        /// follows for each failed check, in list order; passing checks add nothing.
        /// </summary>
        public static string Describe(in MovementReport r, IReadOnlyList<MovementCheck> checks)
        {
            string F(float v) { return v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); }
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            b.Append("t=").Append(F(r.Seconds)).Append("s travelled=").Append(F(r.Travelled))
             .Append("m straight=").Append(F(r.Straight)).Append("m eff=").Append(F(r.PathEfficiency))
             .Append(" maxStep=").Append(F(r.MaxStep)).Append("m run=").Append(F(r.RunSeconds))
             .Append("s farRun=").Append(F(r.FarRunFraction)).Append(" nearRun=").Append(F(r.NearRunFraction))
             .Append(" sp=").Append(F(r.MinStamina)).Append("..").Append(F(r.MaxStaminaSeen))
             .Append(" runs=").Append(r.RunStarts).Append(" reversals=").Append(r.Reversals)
             .Append(" stopStart=").Append(r.StopStarts).Append(" stuck=").Append(F(r.LongestStuck))
             .Append("s closest=").Append(F(r.MinCommanderDistance)).Append("m final=")
             .Append(F(r.FinalCommanderDistance)).Append('m');
            for (int i = 0; i < checks.Count; i++)
            {
                if (!checks[i].Passed)
                {
                    b.Append(" | FAIL ").Append(checks[i].Name).Append(": ").Append(checks[i].Detail);
                }
            }
            return b.ToString();
        }
    }
}
