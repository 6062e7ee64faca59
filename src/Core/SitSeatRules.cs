/*
 * Describes seat candidates found around a companion and picks one to sit on. Usable rejects
 * occupied, failed, unreadable, distant and fire-adjacent seats, Score ranks the remaining ones,
 * and Choose scans the first CandidateBudget entries for the best index. ApproachPoint gives a
 * spot one metre beside or in front of the chosen seat. Finite and Forward also serve the other
 * rule classes.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct SitSeatCandidate
    {
        public long Id { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float YawDegrees { get; }
        public float UseDistance { get; }
        public bool Occupied { get; }
        public int Comfort { get; }
        public SitSeatKind Kind { get; }
        public float FireDistance { get; }

        /// <summary>
        /// A NaN fire distance, the default, disables both the too-close-to-fire rejection and the
        /// fire bonus.
        /// </summary>
        public SitSeatCandidate(long id, float x, float y, float z, float yaw, float useDistance, bool occupied,
            int comfort, SitSeatKind kind, float fireDistance = float.NaN)
        {
            Id = id;
            X = x;
            Y = y;
            Z = z;
            YawDegrees = yaw;
            UseDistance = useDistance;
            Occupied = occupied;
            Comfort = comfort;
            Kind = kind;
            FireDistance = fireDistance;
        }
    }

    /// <summary>
    /// Выбор сиденья: годность, оценка по расстоянию, уюту, виду сиденья и близости огня,
    /// точка подхода сбоку или спереди.
    /// </summary>
    public static class SitSeatRules
    {
        public const int ColliderBudget = 48;
        public const int CandidateBudget = 8;
        public const int PathBudget = 2;
        public const float ScanRadius = 14f;
        public const float MaximumFromReference = 12f;
        public const float MaximumFromBody = 16f;
        public const float SideOffset = 1f;
        public const float ArrivalDistance = 0.6f;
        public const float StickyBonus = 4f;
        public const float UnreachableSeconds = 90f;
        public const float FireBonusMetres = 4.5f;
        public const float FireBonus = 3f;
        public const float MinimumFireMetres = 1.2f;

        public static readonly SitApproachSide[] SidesInOrder = new SitApproachSide[]
        {
            SitApproachSide.Right, SitApproachSide.Left, SitApproachSide.Front,
        };

        public static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static SitSeatKind KindOf(string name)
        {
            // Matches substrings case-insensitively in a fixed order, so the first hit wins: a
            // name containing both throne and bench is a Throne. A null or empty name gives Other.
            if (string.IsNullOrEmpty(name)) { return SitSeatKind.Other; }
            string lower = name.ToLowerInvariant();
            if (lower.Contains("throne")) { return SitSeatKind.Throne; }
            if (lower.Contains("bench")) { return SitSeatKind.Bench; }
            if (lower.Contains("stool")) { return SitSeatKind.Stool; }
            if (lower.Contains("chair")) { return SitSeatKind.Chair; }
            return SitSeatKind.Other;
        }

        public static void Forward(float yawDegrees, out float x, out float z)
        {
            // Yaw 0 points along +Z as (0, 1); yaw 90 points along +X as (1, 0).
            double a = yawDegrees * Math.PI / 180.0;
            x = (float)Math.Sin(a);
            z = (float)Math.Cos(a);
        }

        public static void ApproachPoint(in SitSeatCandidate seat, out float x, out float z, out float faceYaw)
        {
            ApproachPoint(in seat, default(SitApproachSide), out x, out z, out faceYaw);
        }

        public static void ApproachPoint(in SitSeatCandidate seat, SitApproachSide side, out float x, out float z, out float faceYaw)
        {
            float forwardX; float forwardZ;
            Forward(seat.YawDegrees, out forwardX, out forwardZ);
            float rightX = forwardZ;
            float rightZ = -forwardX;
            // Front steps forward, Left steps against the right vector, and every other side steps
            // right, each by SideOffset. Example: a seat at X 5, Z 5 with yaw 0 gives (6, 5) on
            // the right and (5, 6) in front. Height is not returned, and the facing is the seat's
            // own yaw.
            float offsetX = side == SitApproachSide.Front ? forwardX
                : side == SitApproachSide.Left ? -rightX : rightX;
            float offsetZ = side == SitApproachSide.Front ? forwardZ
                : side == SitApproachSide.Left ? -rightZ : rightZ;
            x = seat.X + offsetX * SideOffset;
            z = seat.Z + offsetZ * SideOffset;
            faceYaw = seat.YawDegrees;
        }

        public static float Horizontal(float ax, float az, float bx, float bz)
        {
            // Ignores height and measures on the ground plane only.
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static bool Usable(in SitSeatCandidate seat, float refX, float refZ, bool hasReference,
            float bodyX, float bodyZ, bool failed)
        {
            // Use distance is not checked here. The body limit of 16 m always applies, the
            // reference limit of 12 m only when a reference exists, and a fire closer than 1.2 m
            // rejects the seat.
            if (seat.Occupied || failed || !Finite(seat.X) || !Finite(seat.Y) || !Finite(seat.Z) || !Finite(seat.YawDegrees))
            {
                return false;
            }
            if (Horizontal(seat.X, seat.Z, bodyX, bodyZ) > MaximumFromBody) { return false; }
            if (hasReference && Horizontal(seat.X, seat.Z, refX, refZ) > MaximumFromReference) { return false; }
            if (Finite(seat.FireDistance) && seat.FireDistance < MinimumFireMetres) { return false; }
            return true;
        }

        public static float Score(in SitSeatCandidate seat, float refX, float refZ, bool hasReference,
            float bodyX, float bodyZ, bool sticky)
        {
            // Distance comes from the reference when there is one, else from the body. Comfort
            // weighs 1.5 per point, any kind other than the enum default adds 2, a throne then
            // loses 1, a fire within 4.5 m adds 3 and the sticky seat adds 4. Example: 3 m away,
            // comfort 2, a non-default non-throne kind, fire at 4 m: -3 + 3 + 2 + 3 = 5.
            float distance = hasReference
                ? Horizontal(seat.X, seat.Z, refX, refZ)
                : Horizontal(seat.X, seat.Z, bodyX, bodyZ);
            float score = -distance + seat.Comfort * 1.5f + (seat.Kind == default(SitSeatKind) ? 0f : 2f);
            if (seat.Kind == SitSeatKind.Throne) { score -= 1f; }
            if (Finite(seat.FireDistance) && seat.FireDistance <= FireBonusMetres) { score += FireBonus; }
            if (sticky) { score += StickyBonus; }
            return score;
        }

        /// <summary>Индекс лучшего годного сиденья среди первых CandidateBudget; при равенстве - меньший Id; -1, если нет.</summary>
        public static int Choose(IReadOnlyList<SitSeatCandidate> seats, float refX, float refZ, bool hasReference,
            float bodyX, float bodyZ, long stickyId, Func<long, bool> failed)
        {
            int best = -1;
            float bestScore = float.NegativeInfinity;
            // Entries past the eighth are never considered. A null failed callback marks no seat
            // as failed.
            for (int i = 0; i < seats.Count && i < CandidateBudget; i++)
            {
                SitSeatCandidate seat = seats[i];
                if (!Usable(in seat, refX, refZ, hasReference, bodyX, bodyZ, failed != null && failed(seat.Id)))
                {
                    continue;
                }
                float score = Score(in seat, refX, refZ, hasReference, bodyX, bodyZ, seat.Id == stickyId);
                // A NaN score never compares better, so such a seat is never picked. The best >= 0
                // guard keeps seats[best] from being read before any seat is chosen.
                bool better = score > bestScore
                    || (score == bestScore && best >= 0 && seat.Id < seats[best].Id);
                if (!better) { continue; }
                best = i;
                bestScore = score;
            }
            return best;
        }
    }
}
