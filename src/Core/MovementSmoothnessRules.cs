/*
 * Turns a finished smoothness report into pass/fail checks and a one-line summary. Judge returns
 * no checks for an invalid report or for one with under 1.5 s of far walking; otherwise it returns
 * a micro-stop check (at most two) and a stall check (at most 2.5 s). Describe formats the same
 * figures.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class MovementSmoothnessRules
{
    public const int MaxMicroStops = 2;
    public const float MinJudgedSeconds = 1.5f;
    public const float MaxStallSeconds = 2.5f;

    public static List<MovementCheck> Judge(in SmoothnessReport r)
    {
        List<MovementCheck> checks = new List<MovementCheck>();
        if (!r.Valid || r.FarMovingSeconds < MinJudgedSeconds)
            return checks;
        // Invariant culture keeps the decimal point fixed in every locale, e.g. 0.4 prints as
        // 0.40.
        string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        checks.Add(new MovementCheck("smooth-walk", r.MicroStops <= MaxMicroStops,
            r.MicroStops + " micro-stop(s) while walking far from the goal (limit " + MaxMicroStops
            + "; deepest dip to " + F(r.DeepestDip) + " of cruise, longest " + F(r.LongestDip)
            + " s, first at " + F(r.FirstDipAt) + " s)"));
        checks.Add(new MovementCheck("no-walk-stall", r.LongestStall <= MaxStallSeconds,
            "longest stand-still while far " + F(r.LongestStall) + " s (limit " + F(MaxStallSeconds) + ")"));
        return checks;
    }

    public static string Describe(in SmoothnessReport r)
    {
        if (!r.Valid)
            return "smooth=n/a";
        string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        return "smooth: microStops=" + r.MicroStops + " dip=" + F(r.DeepestDip) + "x/" + F(r.LongestDip)
            + "s stall=" + F(r.LongestStall) + "s cv=" + F(r.SpeedCv) + " mean=" + F(r.MeanSpeed)
            + "m/s over " + F(r.FarMovingSeconds) + "s";
    }
}
