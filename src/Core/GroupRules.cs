using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>A foe as the group rules read it.</summary>
    public struct GroupFoe
    {
        public float X;
        public float Z;
        public FoeState State;
        public bool Melee;
        public bool Harmful;
        public float ViewRange;
        public float HearRange;
        public float RunSpeed;
        public float HazardRadius;

        public GroupFoe(float x, float z, FoeState state, bool melee, bool harmful, float viewRange, float hearRange, float runSpeed, float hazardRadius = 0f)
        {
            X = x;
            Z = z;
            State = state;
            Melee = melee;
            Harmful = harmful;
            ViewRange = viewRange;
            HearRange = hearRange;
            RunSpeed = runSpeed;
            HazardRadius = hazardRadius;
        }
    }

    internal static class GroupMath
    {
        internal static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// Distance is measured in the horizontal X-Z plane; height plays no part.
        /// </summary>
        internal static float Distance(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Nearest distance from a point to the segment from A to B, and the parameter of that
        /// nearest point. Degenerate segments collapse to the plain point distance.
        /// </summary>
        internal static float SegmentDistance(float ax, float az, float bx, float bz, float px, float pz, out float t)
        {
            float sx = bx - ax;
            float sz = bz - az;
            float lengthSquared = sx * sx + sz * sz;
            if (lengthSquared > 1e-6f)
            {
                t = ((px - ax) * sx + (pz - az) * sz) / lengthSquared;
            }
            else
            {
                t = 0f;
            }
            if (t < 0f)
            {
                t = 0f;
            }
            else if (t > 1f)
            {
                t = 1f;
            }
            return Distance(ax + sx * t, az + sz * t, px, pz);
        }
    }

    /// <summary>
    /// The wake rule: whether an idle foe joins a fight going on around a point.
    /// </summary>
    public static class GroupWakeRules
    {
        public const float WalkNoise = 15f;
        public const float RunNoise = 30f;
        public const float AttackNoise = 30f;
        public const float InteriorHearCap = 12f;
        public const float DefaultViewRange = 30f;

        public static float WakeRadius(float viewRange, float hearRange, bool interior)
        {
            // A non-finite or negative range falls back to 30, for hearing as well as for sight.
            float view = GroupMath.Finite(viewRange) && viewRange >= 0f ? viewRange : DefaultViewRange;
            float hear = GroupMath.Finite(hearRange) && hearRange >= 0f ? hearRange : DefaultViewRange;
            if (interior)
            {
                hear = Math.Min(hear, InteriorHearCap);
            }
            // Hearing counts only up to the run noise of 30, and indoors only up to 12, while
            // sight is never capped. For example, view 20 and hear 50 give 30 outdoors and 20
            // indoors.
            return Math.Max(view, Math.Min(hear, RunNoise));
        }

        /// <summary>
        /// True when an idle foe wants to join a pull engaging a group around (<paramref name="x"/>,
        /// <paramref name="z"/>).
        /// </summary>
        public static bool Joins(in GroupFoe foe, float x, float z, bool interior)
        {
            // Only idle foes can be woken; a foe in any other state never counts as joining.
            if (foe.State != FoeState.Idle)
            {
                return false;
            }
            // A non-finite position on either side means no join.
            if (!GroupMath.Finite(foe.X) || !GroupMath.Finite(foe.Z) || !GroupMath.Finite(x) || !GroupMath.Finite(z))
            {
                return false;
            }
            // The boundary is inclusive: a foe exactly at its wake radius joins.
            return GroupMath.Distance(foe.X, foe.Z, x, z) <= WakeRadius(foe.ViewRange, foe.HearRange, interior);
        }

        /// <summary>Harmful foes already engaged, excluding the foe at <paramref name="except"/>.</summary>
        public static int EngagedHarmful(GroupFoe[] foes, int count, int except)
        {
            int engaged = 0;
            if (foes == null)
            {
                return 0;
            }
            // The loop stops at the shorter of count and the array length. An except of -1
            // excludes no foe.
            for (int i = 0; i < count && i < foes.Length; i++)
            {
                if (i == except || foes[i].State != FoeState.Engaged || !foes[i].Harmful)
                {
                    continue;
                }
                engaged++;
            }
            return engaged;
        }
    }

    /// <summary>
    /// The pull pricing: how many idle foes one pull drags in, and whether the pull must be refused.
    /// </summary>
    public static class GroupPullRules
    {
        /// <summary>A pull that would engage this many harmful foes at once is refused.</summary>
        public const int CrowdRetreat = 4;

        /// <summary>Score of a pull that drags no other foe in.</summary>
        public const float IsolatedBonus = 1.5f;

        /// <summary>Score cost per foe pulled in next to the target.</summary>
        public const float JoinerPenalty = 2f;

        /// <summary>
        /// Idle foes one pull drags in: every other foe whose wake covers the spot the puller would
        /// stand at, plus, when this is not the puller's own ranged attack, every one whose wake covers
        /// the target itself.
        /// </summary>
        public static int Joiners(GroupFoe[] foes, int count, int target, float selfX, float selfZ, bool ownRanged, bool interior)
        {
            // A null array or an out-of-range target yields 0 joiners.
            if (foes == null || target < 0 || target >= count || target >= foes.Length)
            {
                return 0;
            }
            int joiners = 0;
            for (int i = 0; i < count && i < foes.Length; i++)
            {
                if (i == target)
                {
                    continue;
                }
                // A foe covered by both wakes counts once. When ownRanged is true, only the
                // puller's own spot counts.
                if (GroupWakeRules.Joins(foes[i], selfX, selfZ, interior)
                    || (!ownRanged && GroupWakeRules.Joins(foes[i], foes[target].X, foes[target].Z, interior)))
                {
                    joiners++;
                }
            }
            return joiners;
        }

        /// <summary>True when the pull is refused: four or more harmful foes would be engaged at once.</summary>
        public static bool Refuse(int engagedHarmful, int joiners, bool targetHarmful)
        {
            // Negative inputs count as 0. Two engaged foes, one joiner and a harmful target make
            // 4, so the pull is refused; with a harmless target the same pull makes 3 and goes
            // ahead.
            int engaged = Math.Max(0, engagedHarmful) + Math.Max(0, joiners) + (targetHarmful ? 1 : 0);
            return engaged >= CrowdRetreat;
        }

        /// <summary>The pull score: isolation wins, every foe pulled in costs.</summary>
        public static float Score(int joiners) => joiners > 0 ? -JoinerPenalty * joiners : IsolatedBonus;
    }

    /// <summary>
    /// The hold rule for an approach: it is held while foes would join at the destination that do not
    /// already join at the current spot, unless the approach is exempt.
    /// </summary>
    public static class GroupChaseRules
    {
        public static int NewJoiners(GroupFoe[] foes, int count, int except, float selfX, float selfZ, float toX, float toZ, bool interior)
        {
            if (foes == null)
            {
                return 0;
            }
            int joiners = 0;
            for (int i = 0; i < count && i < foes.Length; i++)
            {
                if (i == except)
                {
                    continue;
                }
                // A foe already woken at the current spot does not count, because moving does not
                // add it. Only foes newly covered at the destination hold the approach.
                if (GroupWakeRules.Joins(foes[i], toX, toZ, interior) && !GroupWakeRules.Joins(foes[i], selfX, selfZ, interior))
                {
                    joiners++;
                }
            }
            return joiners;
        }

        /// <summary>
        /// An exempt approach is never held, whatever the count.
        /// </summary>
        public static bool Holds(int newJoiners, bool exempt) => !exempt && newJoiners > 0;
    }

    /// <summary>
    /// One candidate standing spot: its position, how many open rays it has, and whether it is usable.
    /// </summary>
    public struct AnchorSpot
    {
        public float X;
        public float Z;
        public int OpenRays;
        public bool Usable;

        public AnchorSpot(float x, float z, int openRays, bool usable)
        {
            X = x;
            Z = z;
            OpenRays = openRays;
            Usable = usable;
        }
    }
}
