using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Why this companion's feet stopped. It is kept as plain data so that blocked episodes
    /// can be logged and compared line for line.
    /// </summary>
    public struct MovementBlockedState
    {
        /// <summary>
        /// When false the other fields describe no episode: Describe prints "no block" and
        /// ObstacleAhead is false.
        /// </summary>
        public bool Valid;

        public int Serial;
        public float Time;

        public float NpcX, NpcY, NpcZ;
        public float GoalX, GoalY, GoalZ;
        /// <summary>Where the head pass looked. (0,0) when it wasn't run: an all-zero head is
        /// not a head at the origin.</summary>
        public float HeadX, HeadZ;

        /// <summary>Jump presses this episode, whatever they came to.</summary>
        public int JumpTries;
        public JumpOutcome LastJump;
        /// <summary>Why the last jump didn't, as the caller names the reason; plain ints keep
        /// this DLL free of the controller's own types.</summary>
        public int LastJumpReason;
        public float LastProbeHeight;

        /// <summary>Blocked episodes that began and how many of them ended in a block.</summary>
        public int Episodes;
        public int Blocks;

        public float DistanceToGoal;

        /// <summary>Something stands ahead: the head pass ran and the goal is still more than a
        /// metre away.</summary>
        public bool ObstacleAhead => Valid
            && (HeadX != 0f || HeadZ != 0f)
            && DistanceToGoal > 1f;
    }

    public static class MovementBlockedRules
    {
        /// <summary>Rounded to a tenth of a metre; "?" for NaN or infinity.</summary>
        static string R(float v)
        {
            // A non-finite value still yields a one-token field, so the line keeps its shape and
            // stays comparable.
            if (float.IsNaN(v) || float.IsInfinity(v))
                return "?";
            // Invariant culture keeps the decimal point a dot on every machine, so 12.345 prints
            // "12.3" and 3.0 prints "3".
            return Math.Round(v, 1).ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>The one line the log shows at every episode edge. Positions to a tenth of a
        /// metre and nothing else, so two episodes are comparable line for line.</summary>
        public static string Describe(in MovementBlockedState s)
        {
            if (!s.Valid)
                return "no block";
            // A LastJumpReason of 0 is left off, so a reason appears only when the caller set one.
            return "blocked#" + s.Serial
                + " goal=" + R(s.GoalX) + "/" + R(s.GoalY) + "/" + R(s.GoalZ)
                + " dist=" + R(s.DistanceToGoal)
                + " jumps=" + s.JumpTries
                + " last=" + s.LastJump.ToString()
                + (s.LastJumpReason != 0 ? " reason=" + s.LastJumpReason : "");
        }
    }
}
