/*
 * Builds ranked retreat directions and picks a route. Candidates writes unit direction vectors
 * with goal distances into three caller-owned parallel arrays and returns how many it wrote: a
 * well-placed ally first, then the direct away direction, then rotations of it at plus and minus
 * 45 and 80 degrees. Choose prefers the first free corridor by index, then a path, then none.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// Retreat candidates: an ally direction that lies away from the attacker
    /// first, then the straight away vector, then progressively wider sideways
    /// deviations.
    public static class RetreatGoalRules
    {
        /// <summary>
        /// One ally entry, one away entry and four rotations fill this exactly.
        /// </summary>
        public const int MaximumCandidates = 6;
        public const float AwayDistance = 10f;
        public const float SideDistance = 8f;
        public const float WideDistance = 6f;
        public const float MaximumAllyGoal = 14f;

        // x, z and distance need MaximumCandidates entries; otherwise nothing is produced.
        public static int Candidates(
            float awayX,
            float awayZ,
            float allyX,
            float allyZ,
            float allyDistance,
            float[] x,
            float[] z,
            float[] distance)
        {
            // Null or undersized arrays yield 0 and are left unwritten.
            if (x == null || z == null || distance == null ||
                x.Length < MaximumCandidates || z.Length < MaximumCandidates ||
                distance.Length < MaximumCandidates)
            {
                return 0;
            }

            if (!CombatMath.Finite(awayX) || !CombatMath.Finite(awayZ))
            {
                return 0;
            }

            var awayMagnitude = (float)System.Math.Sqrt(awayX * awayX + awayZ * awayZ);
            // An away vector of near-zero length has no direction, so nothing is produced.
            if (awayMagnitude < 0.001f)
            {
                return 0;
            }

            var dirX = awayX / awayMagnitude;
            var dirZ = awayZ / awayMagnitude;
            var count = 0;

            // An ally that clearly lies away from the attacker: go to that
            // companion first instead of drawing an arbitrary circle.
            if (CombatMath.Finite(allyX) && CombatMath.Finite(allyZ) &&
                CombatMath.Finite(allyDistance) && allyDistance >= 6f)
            {
                // Only the ally vector's direction is used; its goal distance is allyDistance
                // capped at 14 m.
                var magnitude = (float)System.Math.Sqrt(allyX * allyX + allyZ * allyZ);
                if (magnitude >= 0.001f)
                {
                    var nx = allyX / magnitude;
                    var nz = allyZ / magnitude;
                    var dot = nx * dirX + nz * dirZ;
                    // The dot of two unit vectors is the cosine of the angle between them, so 0.2
                    // admits allies within about 78 degrees of the away direction.
                    if (dot >= 0.2f)
                    {
                        x[count] = nx;
                        z[count] = nz;
                        distance[count] = System.Math.Min(allyDistance, MaximumAllyGoal);
                        count++;
                    }
                }
            }

            // The exact away vector is highest priority; then progressively wider
            // sideways deviations. The caller checks the destinations.
            x[count] = dirX;
            z[count] = dirZ;
            distance[count] = AwayDistance;
            count++;

            var angles = new[] {
                new[] { 45f, SideDistance }, new[] { -45f, SideDistance },
                new[] { 80f, WideDistance }, new[] { -80f, WideDistance }
            };
            foreach (var item in angles)
            {
                if (count >= MaximumCandidates)
                {
                    break;
                }

                // Rotates the away direction. Example: dir (1, 0) at 45 degrees gives about
                // (0.707, 0.707), at -45 about (0.707, -0.707).
                var radians = item[0] * (float)System.Math.PI / 180f;
                var cos = (float)System.Math.Cos(radians);
                var sin = (float)System.Math.Sin(radians);
                x[count] = dirX * cos - dirZ * sin;
                z[count] = dirX * sin + dirZ * cos;
                distance[count] = item[1];
                count++;
            }

            // 5 without a usable ally, 6 with one; entries past count keep their previous
            // contents.
            return count;
        }
    }

    public static class RetreatRoutePlanner
    {
        /// <summary>
        /// corridorIndex stays -1 unless a corridor is chosen; a null array goes straight to the
        /// path fallback.
        /// </summary>
        public static RetreatRoute Choose(bool[] corridorFree, bool pathAvailable, out int corridorIndex)
        {
            corridorIndex = -1;
            if (corridorFree != null)
            {
                for (var i = 0; i < corridorFree.Length; i++)
                {
                    if (corridorFree[i])
                    {
                        corridorIndex = i;
                        return RetreatRoute.Corridor;
                    }
                }
            }

            return pathAvailable ? RetreatRoute.Path : RetreatRoute.None;
        }
    }
}
