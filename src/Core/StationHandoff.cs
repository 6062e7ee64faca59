/*
 * Decides whether a recorded station matching one recipe station id can be used from a known
 * point, and picks a spot to walk to beside a station that would pass. Both methods keep only
 * non-null, Valid stations whose StationId matches exactly, ordered by distance to the point and
 * then by ordinal ObjectId, so ties resolve the same way on every call. Roof, fire and smoke
 * readings come from the caller's usability function. Check reports the first failing condition
 * for the nearest match, while WalkTarget skips failing candidates and tries the next nearest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct StationHandoffResult
    {
        public StationHandoffVerdict Verdict { get; }
        public StationStanding Station { get; }
        public int Level { get; }
        /// <summary>
        /// Ready depends only on Verdict; Station and Level still carry the examined station for
        /// non-ready verdicts other than NoStation.
        /// </summary>
        public bool Ready { get { return Verdict == StationHandoffVerdict.Ready; } }

        public StationHandoffResult(StationHandoffVerdict verdict, StationStanding station, int level)
        {
            Verdict = verdict;
            Station = station;
            Level = level;
        }
    }

    // Whether a measured usable station satisfies one exact recipe station.
    public static class StationHandoff
    {
        /// <summary>
        /// Only the nearest matching station is judged: if it fails a check, the verdict names that
        /// failure and no farther station is tried. Checks run in a fixed order (distance, level,
        /// measurement, roof, fire, smoke), so the verdict always names the earliest failure.
        /// </summary>
        public static StationHandoffResult Check(IReadOnlyList<StationStanding> standing, StationPieceInfo piece,
                                                 string stationId, int level, CampaignPoint at,
                                                 Func<StationStanding, StationUsability> usability,
                                                 float reach = 4f)
        {
            if (standing == null || usability == null || !at.Known || string.IsNullOrEmpty(stationId))
                return new StationHandoffResult(StationHandoffVerdict.NoStation, null, 0);
            StationStanding subject = standing
                .Where(s => s != null && s.Valid && s.StationId == stationId)
                .OrderBy(s => s.DistanceTo(at.X, at.Z))
                .ThenBy(s => s.ObjectId, StringComparer.Ordinal)
                .FirstOrDefault();
            if (subject == null)
                return new StationHandoffResult(StationHandoffVerdict.NoStation, null, 0);
            // The comparison is strict, so a station exactly at reach is too far: with the default
            // 4 m, a distance of 4.0 m gives TooFar.
            if (subject.DistanceTo(at.X, at.Z) >= reach)
                return new StationHandoffResult(StationHandoffVerdict.TooFar, subject, subject.Level);
            // A requested level below 1 is treated as 1, so level 0 still needs a station of at
            // least level 1.
            if (subject.Level < Math.Max(1, level))
                return new StationHandoffResult(StationHandoffVerdict.LevelTooLow, subject, subject.Level);
            StationUsability reading = usability(subject);
            if (!reading.Measured)
                return new StationHandoffResult(StationHandoffVerdict.Unmeasured, subject, subject.Level);
            // A null piece skips both the roof and fire checks, but smoke is checked for every
            // piece.
            if (piece != null && (piece.CraftRequiresRoof || piece.SmelterRequiresRoof) && !reading.RoofOk)
                return new StationHandoffResult(StationHandoffVerdict.NeedsRoof, subject, subject.Level);
            if (piece != null && piece.CraftRequiresFire && !reading.FireOk)
                return new StationHandoffResult(StationHandoffVerdict.NeedsFire, subject, subject.Level);
            if (reading.SmokeBlocked)
                return new StationHandoffResult(StationHandoffVerdict.SmokeBlocked, subject, subject.Level);
            return new StationHandoffResult(StationHandoffVerdict.Ready, subject, subject.Level);
        }

        // The reach point that satisfies the exact recipe-station semantics above.
        public static CampaignPoint WalkTarget(IReadOnlyList<StationStanding> standing, StationPieceInfo piece,
                                               string stationId, int level, CampaignPoint from,
                                               Func<StationStanding, StationUsability> usability,
                                               float standOff = 1.5f)
        {
            // Unlike Check, the level filter is applied before ordering, so a lower-level station
            // nearby never hides a qualifying one farther away. Returns Unknown when no candidate
            // passes.
            if (standing == null || usability == null || !from.Known)
                return CampaignPoint.Unknown;
            foreach (StationStanding candidate in standing
                .Where(s => s != null && s.Valid && s.StationId == stationId && s.Level >= Math.Max(1, level))
                .OrderBy(s => s.DistanceTo(from.X, from.Z))
                .ThenBy(s => s.ObjectId, StringComparer.Ordinal))
            {
                StationUsability reading = usability(candidate);
                if (!reading.Measured || reading.SmokeBlocked)
                    continue;
                if (piece != null && (piece.CraftRequiresRoof || piece.SmelterRequiresRoof) && !reading.RoofOk)
                    continue;
                if (piece != null && piece.CraftRequiresFire && !reading.FireOk)
                    continue;
                // The target lies on the line from the station toward the starting point, at
                // standOff or the full distance, whichever is smaller. Example: starting 5 m east
                // with standOff 1.5 gives a point 1.5 m east of the station; starting 1 m away
                // gives the starting point itself.
                float dx = from.X - candidate.X;
                float dz = from.Z - candidate.Z;
                float length = (float)Math.Sqrt(dx * dx + dz * dz);
                // When the start is almost on the station, the direction is undefined, so the
                // target is offset along +X instead of dividing by a near-zero length.
                if (length < 0.01f)
                    return new CampaignPoint(candidate.X + standOff, candidate.Y, candidate.Z);
                float pull = Math.Min(standOff, length);
                return new CampaignPoint(candidate.X + dx / length * pull, candidate.Y,
                                         candidate.Z + dz / length * pull);
            }
            return CampaignPoint.Unknown;
        }
    }
}
