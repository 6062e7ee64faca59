using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Where a boss mechanic puts the follower, pure so it is tested.
    /// </summary>
    public static class BossArena
    {
        /// <summary>
        /// The fraction of the boss-to-commander distance The Front holds at.
        /// </summary>
        public const float FrontCos = 0.5f;

        /// <summary>
        /// Whether a distance from the altar lies past the arena leash.
        /// </summary>
        public static bool OutsideLeash(float distanceFromAltar, BossPolicy policy)
        {
            // Strictly greater, so a body exactly at the leash distance is still inside.
            return distanceFromAltar > policy.ArenaLeash;
        }

        /// <summary>
        /// The point <paramref name="distance"/> along the line from the boss
        /// through this body.
        /// </summary>
        public static CampaignPoint AwayPoint(CampaignPoint self, CampaignPoint boss, float distance)
        {
            if (!self.Known || !boss.Known)
            {
                return CampaignPoint.Unknown;
            }

            var dx = self.X - boss.X;
            var dz = self.Z - boss.Z;
            // Horizontal only; the result keeps self's Y. Example: self at (3, 4), boss at (0, 0),
            // distance 2 gives length 5 and the point (4.2, 5.6).
            var length = (float)Math.Sqrt((dx * dx) + (dz * dz));
            if (length < 0.01f)
            {
                // Beside it, which leaves no direction to go. Any direction is
                // as good as another here.
                dx = 1f;
                // A fixed +X step, so a body standing on the boss still gets a usable point.
                dz = 0f;
                length = 1f;
            }

            return new CampaignPoint(self.X + (dx / length * distance), self.Y, self.Z + (dz / length * distance));
        }

        /// <summary>
        /// A point on the line from <paramref name="from"/> to <paramref name="to"/>,
        /// capped at <paramref name="distance"/> from <paramref name="from"/>.
        /// </summary>
        /// <remarks>
        /// The cap keeps the point no further out than <paramref name="to"/>.
        /// </remarks>
        public static CampaignPoint Toward(CampaignPoint from, CampaignPoint to, float distance)
        {
            if (!from.Known || !to.Known)
            {
                return CampaignPoint.Unknown;
            }

            var dx = to.X - from.X;
            var dz = to.Z - from.Z;
            var length = (float)Math.Sqrt((dx * dx) + (dz * dz));
            if (length < 0.01f)
            {
                // With no direction to step in, from comes back unchanged.
                return from;
            }

            // Example: to is 3 m away and distance is 5, so the step is 3 and the point lands on
            // to's X and Z but keeps from's Y.
            var step = Math.Min(distance, length);
            return new CampaignPoint(from.X + (dx / length * step), from.Y, from.Z + (dz / length * step));
        }

        /// <summary>
        /// Whether this body is behind the boss in the boss-to-commander sense.
        /// </summary>
        /// <remarks>
        /// Measured from the boss on the horizontal plane. An unknown commander
        /// gives false, so this never puts a body behind a commander it has
        /// never placed.
        /// </remarks>
        public static bool BehindBoss(CampaignPoint self, CampaignPoint boss, CampaignPoint commander)
        {
            if (!self.Known || !boss.Known || !commander.Known)
            {
                return false;
            }

            var ax = commander.X - boss.X;
            var az = commander.Z - boss.Z;
            var bx = self.X - boss.X;
            var bz = self.Z - boss.Z;
            var al = (float)Math.Sqrt((ax * ax) + (az * az));
            var bl = (float)Math.Sqrt((bx * bx) + (bz * bz));
            // Too close to the boss for either direction to mean anything, so the answer is false.
            if (al < 1f || bl < 0.5f)
            {
                return false;
            }

            // A cosine under 0.5 means more than 60 degrees off the boss-to-commander line.
            // Example: commander at (10, 0) and self at (0, 10) from the boss give cosine 0, so
            // behind.
            return ((ax * bx) + (az * bz)) / (al * bl) < 0.5f;
        }

        /// <summary>
        /// The point The Front holds: toward the commander at half the distance
        /// the commander is from the boss, at most <paramref name="distance"/>.
        /// </summary>
        public static CampaignPoint FrontPoint(CampaignPoint boss, CampaignPoint commander, float distance)
        {
            if (!boss.Known || !commander.Known)
            {
                return CampaignPoint.Unknown;
            }

            // Example: commander 12 m from the boss with distance 4 gives min(4, 6) = 4; at 6 m it
            // gives 3. Max(0) stops a negative distance from stepping away from the commander.
            return Toward(boss, commander, Math.Max(0f, Math.Min(distance, FrontCos * boss.DistanceTo(commander))));
        }

        /// <summary>
        /// One of the two perpendiculars from the boss to this body, on the side
        /// away from <paramref name="commander"/> when it is known.
        /// </summary>
        /// <remarks>
        /// When the commander is unknown the +90-degrees-CCW perpendicular is
        /// used. Returns <see cref="CampaignPoint.Unknown"/> when this body or the
        /// boss is, or when it is within 0.01 m of the boss horizontally (there
        /// is no direction to step sideways in).
        /// </remarks>
        public static CampaignPoint Sidestep(CampaignPoint self, CampaignPoint boss, CampaignPoint commander, float distance)
        {
            if (!self.Known || !boss.Known)
            {
                return CampaignPoint.Unknown;
            }

            var dx = boss.X - self.X;
            var dz = boss.Z - self.Z;
            var length = (float)Math.Sqrt((dx * dx) + (dz * dz));
            if (length < 0.01f)
            {
                return CampaignPoint.Unknown;
            }

            // +90 degrees of counter-clockwise rotation of (dx, dz).
            var px = -dz / length;
            var pz = dx / length;
            // A positive dot product puts the commander on the chosen side, so the perpendicular
            // is flipped. A dot of exactly 0 keeps the counter-clockwise one.
            if (commander.Known && ((((commander.X - self.X) * px) + ((commander.Z - self.Z) * pz)) > 0f))
            {
                px = -px;
                pz = -pz;
            }

            // Like the other helpers, Y is carried over from self rather than computed.
            return new CampaignPoint(self.X + (px * distance), self.Y, self.Z + (pz * distance));
        }
    }
}
