namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

using System;
using System.Collections.Generic;

// Whether a companion should sit by the home fire in the evening, and on
// which seat. Pure decision, testable outside Unity.
public struct SeatChoice {
    public bool Found;
    public int Id;          // deterministic runtime key
    public float FireDistance;  // metres from the fire to the seat
    public float NpcDistance;   // metres from him to the seat

    public override string ToString() {
        if (!Found) return "no seat";
        return "seat#" + Id + " fire " + FireDistance.ToString("0.0") + " m";
    }
}

public static class SeatRules {
    // When the evening starts wanting a seat; a companion already sitting
    // keeps it a margin longer on either side.
    public const float WindowStart = 0.62f;
    public const float ContinueMargin = 0.02f;

    public const float FireRadiusMetres = 6f;
    public const float PreferredFireMetres = 2.5f;
    public const float MaximumNpcMetres = 30f;

    public static bool Wanted(in SeatWishInput i) {
        // Any missing precondition, or a bed session in progress, rules out the seat.
        if (!i.Enabled || !i.Permitted || !i.IdleRole || !i.HasFire || i.BedSessionHolds) return false;
        // While time is skipping, the day fraction is not used.
        if (i.TimeSkipping || !DailyRoutineRules.ValidFraction(i.DayFraction)) return false;
        var t = i.DayFraction;
        // Hysteresis anchored on the window's own ends.
        var inWindow = i.Sitting
            ? t >= 0.60f && t < 0.74f
            : t >= WindowStart && t < 0.72f;
        // With no bed of his own he may stay at the fire through the night's
        // rest block.
        var continuing = !i.HasOwnBed
                         && (i.Sitting ? DailyRoutineRules.InRestContinue(t) : DailyRoutineRules.InRestStart(t));
        // Either the evening window or, without his own bed, the rest block keeps him seated.
        if (!inWindow && !continuing) return false;
        // Starting needs the commander within 40 m of home and at least 90 s since the last
        // command. Staying allows 70 m, so small moves do not make him stand up and sit down
        // again.
        var limit = i.Sitting ? 70f : 40f;
        if (!DailyRoutineRules.CommanderWithin(i.CommanderDistanceToHome, limit)) return false;
        // A fresh player command keeps him where he was told to be.
        return i.Sitting || i.SecondsSincePlayerCommand >= 90d;
    }

    // Seats near the fire, within reach of the companion.
    public static SeatChoice Choose(IReadOnlyList<SeatCandidate> seats, float fireX, float fireZ, float npcX, float npcZ) {
        var best = default(SeatChoice);
        if (seats == null) return best;
        double bestScore = double.MaxValue;
        foreach (var seat in seats) {
            // Seats in use, reserved or with bad coordinates are skipped. Only seats within 6 m of
            // the fire and 30 m of him compete.
            if (!seat.Valid || seat.InUse || seat.Reserved || !BedSleepRules.Finite(seat.X)
                || !BedSleepRules.Finite(seat.Y) || !BedSleepRules.Finite(seat.Z)) continue;
            var fireD = Distance(seat.X, seat.Z, fireX, fireZ);
            var npcD = Distance(seat.X, seat.Z, npcX, npcZ);
            if (fireD > FireRadiusMetres || npcD > MaximumNpcMetres) continue;
            // Near the fire first (warmth and light), near him second; the
            // smaller score wins, the runtime id breaks a tie.
            var score = Math.Abs(fireD - PreferredFireMetres) + 0.05 * npcD;
            // A seat 2.5 m from the fire and 10 m from him scores 0.5, while one 3.5 m from the
            // fire right beside him scores 1.0, so fire distance dominates. A seat 1 m from the
            // fire starts at 1.5.
            if (score < bestScore - 1e-9
                || (Math.Abs(score - bestScore) <= 1e-9 && seat.Id < best.Id)) {
                bestScore = score;
                best = new SeatChoice { Found = true, Id = seat.Id, FireDistance = (float)fireD, NpcDistance = (float)npcD };
            }
        }
        return best;
    }

    static double Distance(float x, float z, float ox, float oz) {
        double dx = (double)x - ox; double dz = (double)z - oz;
        return Math.Sqrt(dx * dx + dz * dz);
    }
}
