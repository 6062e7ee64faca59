using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Pure decision helpers for stalking a calm animal. Positions are on the X/Z plane; Y is only
    /// carried through to waypoints.
    /// </summary>
    public static class HuntStalkRules
    {
        /// <summary>
        /// FlightRoom samples five points, so it returns 0 to 5, and HerdLoss counts loss as 5
        /// minus that.
        /// </summary>
        public const int FlightSamples = 5;
        public static bool Applies(in HuntSighting s, HuntRiskClass risk, HuntPolicy policy)
        {
            return policy.CalmHerd && risk == HuntRiskClass.Calm && !s.Aggressive;
        }
        /// <summary>
        /// A NaN speed never counts as bolting, even when the animal is alerted.
        /// </summary>
        public static bool Bolting(in HuntSighting s, float speed, HuntPolicy policy)
        {
            return s.Alerted && !float.IsNaN(speed) && speed >= policy.BoltSpeed;
        }
        /// <summary>
        /// A non-finite or non-positive view range falls back to the policy default.
        /// </summary>
        public static float Sight(in HuntSighting s, HuntPolicy policy)
        {
            return Finite(s.ViewRange) && s.ViewRange > 0f ? s.ViewRange : policy.DefaultSightMeters;
        }
        /// <summary>
        /// The lower bound is exclusive and the upper inclusive. With engageAt 10, sight 20 and
        /// margin 5, the band is (10, 25].
        /// </summary>
        public static bool InStalkBand(float distance, in HuntSighting s, float engageAt, HuntPolicy policy)
        {
            return Finite(distance) && distance > engageAt && distance <= Sight(in s, policy) + policy.StalkMargin;
        }
        /// <summary>
        /// ViewAngle is compared with the angle off the facing, so it acts as a half-angle.
        /// Example: facing (0,1) with the hunter offset (1,1) gives 45°, seen when ViewAngle &gt;=
        /// 45.
        /// </summary>
        public static bool FacesHunter(in HuntSighting s, CampaignPoint self)
        {
            if (!self.Known || !Finite(s.ViewAngle) || s.ViewAngle <= 0f || !Finite(s.FacingX) || !Finite(s.FacingZ)) return false;
            double f = Math.Sqrt(s.FacingX * s.FacingX + s.FacingZ * s.FacingZ);
            // A facing shorter than 0.1 has no usable direction, so it counts as not facing.
            if (f < 0.1) return false;
            double dx = self.X - s.X, dz = self.Z - s.Z;
            double d = Math.Sqrt(dx * dx + dz * dz);
            if (d < 0.01) return true;
            double cos = (s.FacingX * dx + s.FacingZ * dz) / (f * d);
            // The clamp keeps rounding just past ±1 from making Acos return NaN.
            return Math.Acos(Math.Max(-1, Math.Min(1, cos))) * 180.0 / Math.PI <= s.ViewAngle;
        }
        public static bool QuietRun(bool run, float distance, HuntPolicy policy)
        {
            // A NaN distance permits running; it is not read as being inside the quiet radius.
            return run && (!policy.CalmHerd || !Finite(distance) || distance > policy.QuietRadius);
        }
        // Counts the open sample points (of FlightSamples) the animal has when it
        // flees along (awayX, awayZ): half and full flight distance ahead, two
        // side rays, and the spot it stands on.
        public static int FlightRoom(CampaignPoint animal, float awayX, float awayZ, HuntPolicy policy, Func<float, float, bool> inside)
        {
            if (!animal.Known || inside == null) return 0;
            int n = 0;
            if (In(inside, animal.X + awayX * policy.FlightMeters * 0.5f, animal.Z + awayZ * policy.FlightMeters * 0.5f)) n++;
            if (In(inside, animal.X + awayX * policy.FlightMeters, animal.Z + awayZ * policy.FlightMeters)) n++;
            // The two side rays reach 0.8 of the flight distance.
            foreach (float side in new[] { policy.FlightSideDegrees, -policy.FlightSideDegrees })
            {
                Turn(awayX, awayZ, side, out float sx, out float sz);
                if (In(inside, animal.X + sx * policy.FlightMeters * 0.8f, animal.Z + sz * policy.FlightMeters * 0.8f)) n++;
            }
            if (In(inside, animal.X, animal.Z)) n++;
            return n;
        }
        // The side whose away-ray passes the most open ground, so the stand opens
        // in the direction with room both to run into and to be driven toward.
        // Single-watcher form of the herd overload below.
        public static bool TryFlank(CampaignPoint animal, CampaignPoint self, HuntPolicy policy, Func<float, float, bool> inside, out float sideX, out float sideZ)
        {
            return TryFlank(animal, self, null, 0f, policy, inside, out sideX, out sideZ);
        }
        // `mates` carry their positions and, when they can be seen, the face they
        // are watching. The side chosen is the one that costs the herd least.
        // A candidate side is skipped when its stand is not inside, or not walkable
        // when a walkable test is given.
        public static bool TryFlank(CampaignPoint animal, CampaignPoint self, IReadOnlyList<HuntSighting> mates, float standOff, HuntPolicy policy, Func<float, float, bool> inside, out float sideX, out float sideZ, Func<float, float, bool> walkable = null)
        {
            sideX = sideZ = 0f;
            if (!animal.Known || !self.Known || inside == null) return false;
            float ax = self.X - animal.X, az = self.Z - animal.Z;
            float m = (float)Math.Sqrt(ax * ax + az * az);
            if (m < 0.5f) return false;
            float fx = ax / m, fz = az / m;
            // This is the baseline loss from the hunter's current side. Zero means there is
            // nothing to gain, so no flank is proposed.
            int best = HerdLoss(animal, fx, fz, mates, standOff, policy, inside);
            if (best <= 0) return false;
            bool found = false;
            // Candidates run +22.5, -22.5, +45 and on out to 180°. At i = 8, +180 and -180 are the
            // same ray, so only one is tried, which gives 15 candidates.
            for (int i = 1; i <= 8; i++)
            {
                foreach (float sign in new[] { 1f, -1f })
                {
                    if (i == 8 && sign < 0f) continue;
                    Turn(fx, fz, sign * 22.5f * i, out float sx, out float sz);
                    float px = animal.X + sx * policy.FlankRadius, pz = animal.Z + sz * policy.FlankRadius;
                    if (!In(inside, px, pz)) continue;
                    // The stand must be reachable.
                    if (walkable != null && !In(walkable, px, pz)) continue;
                    int loss = HerdLoss(animal, sx, sz, mates, standOff, policy, inside);
                    // Strict less keeps candidate order as the tie-break, so without
                    // mates the selection is exactly the single-watcher rule.
                    if (loss < best) { best = loss; sideX = sx; sideZ = sz; found = true; }
                }
            }
            // True only when some candidate strictly beats the current side.
            return found;
        }
        // Lost open ground when `animal` is flushed away from the direction
        // (sideX, sideZ), self standing at standOff, plus the lost ground of every
        // mate the shot would spook, counted from his position now.
        public static int HerdLoss(CampaignPoint animal, float sideX, float sideZ, IReadOnlyList<HuntSighting> mates, float standOff, HuntPolicy policy, Func<float, float, bool> inside)
        {
            // The animal flees away from the stand, hence the negated side.
            int loss = 5 - FlightRoom(animal, -sideX, -sideZ, policy, inside);
            if (mates == null || !animal.Known) return loss;
            CampaignPoint here = new CampaignPoint(animal.X + sideX * standOff, animal.Y, animal.Z + sideZ * standOff);
            for (int i = 0; i < mates.Count; i++)
            {
                HuntSighting mate = mates[i];
                if (!ShotSpooks(in mate, animal, here, policy)) continue;
                float dx = mate.X - here.X, dz = mate.Z - here.Z;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                // A mate within 0.5 of the stand has no defined away direction and is skipped.
                if (d < 0.5f) continue;
                loss += 5 - FlightRoom(mate.Point, dx / d, dz / d, policy, inside);
            }
            return loss;
        }
        // A mate counts when he is within shot-alert range of the animal and the
        // stand lies within his sight.
        public static bool ShotSpooks(in HuntSighting mate, CampaignPoint animal, CampaignPoint stand, HuntPolicy policy)
        {
            // A mate within 0.05 of the animal is excluded by the d > 0.05 test.
            if (mate.Id == 0 || mate.Dead || mate.Aggressive || !animal.Known || !stand.Known) return false;
            CampaignPoint at = mate.Point;
            float d = at.DistanceTo(animal);
            return d > 0.05f && d <= policy.ShotAlertMeters && at.DistanceTo(stand) <= Sight(in mate, policy) + policy.StalkMargin;
        }
        // Whether a walk from `from` to `to` passes through the animal's sight
        // circle; the nearest point of the segment to the animal decides it.
        public static bool WalkShows(CampaignPoint from, CampaignPoint to, in HuntSighting animal, HuntPolicy policy)
        {
            if (!from.Known || !to.Known) return false;
            CampaignPoint a = animal.Point;
            if (!a.Known) return false;
            float sight = Sight(in animal, policy) + policy.StalkMargin;
            float vx = to.X - from.X, vz = to.Z - from.Z;
            float len2 = vx * vx + vz * vz;
            // This is the projection of the animal onto the walk, clamped to the segment. A
            // zero-length walk uses `from`. Example: from (0,0) to (10,0) with the animal at (5,3)
            // gives f = 0.5 and distance 3.
            float f = len2 < 0.0001f ? 0f : Math.Max(0f, Math.Min(1f, ((a.X - from.X) * vx + (a.Z - from.Z) * vz) / len2));
            float cx = from.X + vx * f - a.X, cz = from.Z + vz * f - a.Z;
            return (float)Math.Sqrt(cx * cx + cz * cz) <= sight;
        }
        // One detour waypoint toward the flank: swing the hunter around before
        // closing, so the close is down the animal's blind axis. Returns true once
        // the hunter has the blind side, which is when the close should begin.
        public static bool FlankStep(CampaignPoint animal, CampaignPoint self, float sideX, float sideZ, float radius, out CampaignPoint waypoint, float maxStepDegrees = 40f, float arriveDegrees = 20f)
        {
            waypoint = animal;
            // Unknown positions report arrival, so the caller proceeds to the close.
            if (!animal.Known || !self.Known) return true;
            // Angles measured clockwise from +Z, so (x,z) = (sin θ, cos θ).
            double curAngle = Math.Atan2(self.X - animal.X, self.Z - animal.Z) * 180.0 / Math.PI;
            double want = Math.Atan2(sideX, sideZ) * 180.0 / Math.PI;
            double delta = want - curAngle;
            while (delta > 180) delta -= 360;
            while (delta < -180) delta += 360;
            bool arrived = Math.Abs(delta) <= arriveDegrees;
            // Each step turns at most maxStepDegrees about the animal at a fixed radius. Example:
            // current 0°, wanted 100° gives a waypoint at 40°.
            double next = arrived ? want : curAngle + Math.Max(-maxStepDegrees, Math.Min(maxStepDegrees, delta));
            double rad = next * Math.PI / 180.0;
            waypoint = new CampaignPoint(animal.X + (float)Math.Sin(rad) * radius, animal.Y, animal.Z + (float)Math.Cos(rad) * radius);
            return arrived;
        }
        /// <summary>
        /// Positive degrees add to the clockwise-from-+Z angle used by FlankStep. Example: (0,1)
        /// turned 90 gives (1,0).
        /// </summary>
        public static void Turn(float x, float z, float degrees, out float outX, out float outZ)
        {
            double a = degrees * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
            outX = (float)(x * c + z * s);
            outZ = (float)(-x * s + z * c);
        }
        private static bool In(Func<float, float, bool> inside, float x, float z)
        {
            // A throwing test counts as outside or not walkable.
            try { return inside(x, z); } catch (Exception) { return false; }
        }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
