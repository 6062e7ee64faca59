/*
 * Decides whether a companion should swerve around its commander standing in its path, and where
 * to step. Decide works on the ground plane. It rejects cases where the commander is behind,
 * beyond the look-ahead, clear of the lane, or at or past the goal. Otherwise it picks a side and
 * returns a tangent waypoint. The caller passes the returned Side back as heldSide, which widens
 * the lane so the swerve holds. Other retries the pass on the opposite side.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Deflect false means no swerve; when deflecting, Side is +1 or -1 and X,Z is the ground point
    /// to walk to.
    /// </summary>
    public readonly struct CommanderPass
    {
        public bool Deflect { get; }
        public int Side { get; }
        public float X { get; }
        public float Z { get; }

        public CommanderPass(bool deflect, int side, float x, float z)
        {
            Deflect = deflect; Side = side; X = x; Z = z;
        }

        public static CommanderPass None => new CommanderPass(false, 0, 0f, 0f);
    }

    public static class CommanderPassRules
    {
        public const float BodyRadius = 0.49f;
        public const float PassClearance = 1.35f;
        public const float LookAheadMeters = 3.0f;
        public const float GoalNearCommander = 1.8f;
        public const float MaxHeightDifference = 1.8f;
        /// <summary>Extra lateral room a held side keeps before the pass is released.</summary>
        public const float LaneReleaseMeters = 0.5f;
        public const float InsideStepMeters = 0.6f;
        public const float SideMemorySeconds = 1.0f;
        public const float RecheckSeconds = 0.3f;

        static bool Finite(float value)
            => !float.IsNaN(value) && !float.IsInfinity(value);

        public static CommanderPass Decide(float x, float z, float dirX, float dirZ,
            float commanderX, float commanderZ, float goalX, float goalZ, int heldSide)
        {
            if (!Finite(x) || !Finite(z) || !Finite(dirX) || !Finite(dirZ)
                || !Finite(commanderX) || !Finite(commanderZ) || !Finite(goalX) || !Finite(goalZ))
                return CommanderPass.None;

            float dirLen = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
            if (dirLen < 0.0001f) return CommanderPass.None;
            float unitX = dirX / dirLen, unitZ = dirZ / dirLen;

            float toCommanderX = commanderX - x;
            float toCommanderZ = commanderZ - z;
            // Commander behind or at my foot is never a pass situation.
            float forward = toCommanderX * unitX + toCommanderZ * unitZ;
            if (forward <= 0f || forward > LookAheadMeters)
                return CommanderPass.None;
            // This is the commander's signed offset off the walking line. The side chosen below
            // takes the opposite sign, so the companion swerves away from the side he stands on.
            float lateral = toCommanderX * -unitZ + toCommanderZ * unitX;
            bool held = heldSide != 0;
            // The lane is 1.35 m wide, or 1.85 m while a side is held, so a swerve already under
            // way is not dropped at the first edge.
            if (Math.Abs(lateral) >= (held ? PassClearance + LaneReleaseMeters : PassClearance))
                return CommanderPass.None;

            // A goal at or short of the commander along the walk needs no pass.
            float goalDot = (goalX - x) * unitX + (goalZ - z) * unitZ;
            if (goalDot <= forward) return CommanderPass.None;

            float goalToCommanderX = goalX - commanderX;
            float goalToCommanderZ = goalZ - commanderZ;
            if (goalToCommanderX * goalToCommanderX + goalToCommanderZ * goalToCommanderZ
                < GoalNearCommander * GoalNearCommander)
                return CommanderPass.None;

            int side;
            if (held) side = heldSide > 0 ? 1 : -1;
            else if (lateral > 0f) side = -1;
            else if (lateral < 0f) side = 1;
            else
            {
                // When the commander is dead on the line, the pass follows the sign of the goal's
                // lateral offset, with zero counting as +1.
                float gl = (goalX - x) * -unitZ + (goalZ - z) * unitX;
                side = gl >= 0f ? 1 : -1;
            }

            float distance = (float)Math.Sqrt(toCommanderX * toCommanderX + toCommanderZ * toCommanderZ);
            if (distance < 0.001f) return CommanderPass.None;
            float unitToCommanderX = toCommanderX / distance;
            float unitToCommanderZ = toCommanderZ / distance;
            float perpendicularX = -unitToCommanderZ * side;
            float perpendicularZ = unitToCommanderX * side;

            // Inside the clearance circle no tangent exists, so the waypoint is a 0.6 m sideways
            // step.
            if (distance <= PassClearance)
                return new CommanderPass(true, side,
                    x + perpendicularX * InsideStepMeters,
                    z + perpendicularZ * InsideStepMeters);

            // This is PassClearance squared. At 3 m the tangent length is sqrt(9 - 1.8225) ≈ 2.68
            // m.
            const float tangentOffset = 1.8225f; // 1.35 * 1.35
            float tangentDistance = (float)Math.Sqrt(distance * distance - tangentOffset);
            float tangentCos = PassClearance / distance;
            // The direction weights the unit vector to the commander by sin and the side
            // perpendicular by cos = 1.35/distance. At 3 m that is 0.893 and 0.45, about 26.7
            // degrees off the commander.
            float tangentSin = (float)Math.Sqrt(Math.Max(0f, 1f - tangentCos * tangentCos));
            return new CommanderPass(true, side,
                x + (unitToCommanderX * tangentSin + perpendicularX * tangentCos) * tangentDistance,
                z + (unitToCommanderZ * tangentSin + perpendicularZ * tangentCos) * tangentDistance);
        }

        /// <summary>
        /// Re-runs Decide with the opposite side held, so the widened lane applies; a
        /// non-deflecting pass stays None.
        /// </summary>
        public static CommanderPass Other(in CommanderPass pass, float x, float z, float dirX, float dirZ,
            float commanderX, float commanderZ, float goalX, float goalZ)
        {
            if (!pass.Deflect) return CommanderPass.None;
            return Decide(x, z, dirX, dirZ, commanderX, commanderZ, goalX, goalZ, -pass.Side);
        }
    }
}
