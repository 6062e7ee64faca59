using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Why the ladder may or may not be climbed. Everything here decides and
    /// measures; none of it touches the world, the clock, or the NPC.
    /// </summary>
    public enum LadderVerdict
    {
        /// <summary>
        /// The default value, so an unset verdict refuses; the reason comes back separately as a
        /// LadderRefusal.
        /// </summary>
        Refuse = 0,
        /// <summary>Walk towards the ladder.</summary>
        Approach = 1,
        /// <summary>Close enough: climb.</summary>
        Use = 2
    }

    public enum LadderRefusal
    {
        /// <summary>
        /// This remains the reason only when Decide returns Approach or Use.
        /// </summary>
        None = 0,
        /// <summary>
        /// A NaN or infinite coordinate or blocked time, or a use distance that is not above zero.
        /// </summary>
        BadNumbers,
        /// <summary>[Movement] LadderClimb = false.</summary>
        Disabled,
        /// <summary>Not following.</summary>
        NotFollowing,
        Danger,
        Busy,
        /// <summary>Still cooling down after the last ladder.</summary>
        Cooldown,
        /// <summary>The movement is not blocked long enough yet.</summary>
        NotBlocked,
        /// <summary>This ladder was already tried twice.</summary>
        Attempts,
        /// <summary>
        /// The ladder's horizontal distance from the NPC exceeds SearchMeters.
        /// </summary>
        TooFar,
        /// <summary>The ladder does not lead towards the goal's height.</summary>
        NotOnTheWay,
        /// <summary>The landing is not solid, dry and free.</summary>
        NoLanding
    }

    /// <summary>
    /// An NPC stopped in front of a cliff that has a ladder on it should climb it,
    /// not sit there.
    /// Only on a follow, only when the movement has frozen, and only a ladder
    /// that makes progress towards the goal and whose top has a place to stand.
    /// </summary>
    public static class LadderRules
    {
        public const float MinBlockedSeconds = 3f;

        /// <summary>The ladder's top has to differ from the NPC's feet by at least this much height.</summary>
        public const float MinRiseMeters = 1.2f;

        /// <summary>
        /// Measured on X and Z only, so a ladder straight above the NPC counts as near whatever its
        /// height.
        /// </summary>
        public const float SearchMeters = 24f;
        /// <summary>
        /// Horizontal distance from the ladder's top to the goal.
        /// </summary>
        public const float GoalReachMeters = 14f;

        /// <summary>The top has to bring the NPC closer to the goal's height by more than this.</summary>
        public const float HeightSlackMeters = 0.75f;

        /// <summary>Close enough to climb within this fraction of the use distance.</summary>
        public const float UseFraction = 0.9f;
        /// <summary>
        /// StopMin is both the floor of StopDistance and the factor it applies to the use distance.
        /// </summary>
        public const float StopMin = 0.6f;
        public const float StopMax = 1.4f;

        /// <summary>
        /// Measured in three dimensions, height included.
        /// </summary>
        public const float ArrivalMeters = 1.5f;
        public const float CooldownSeconds = 30f;

        public const float ApproachSeconds = 14f;

        /// <summary>How long a block still counts as recent.</summary>
        public const float BlockedMemorySeconds = 6f;

        /// <summary>
        /// Decide refuses a ladder, and Choose skips it, once its attempts reach this.
        /// </summary>
        public const int MaxAttemptsPerLadder = 2;

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// Horizontal distance on X and Z; for example (0, 0) to (3, 4) gives 5.
        /// </summary>
        private static float Flat(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static float Solid(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = ax - bx, dy = ay - by, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static bool FiniteSituation(in LadderSituation s)
        {
            return Finite(s.NpcX) && Finite(s.NpcY) && Finite(s.NpcZ) && Finite(s.GoalX) && Finite(s.GoalY)
                && Finite(s.GoalZ) && Finite(s.BlockedSeconds);
        }

        public static bool FiniteCandidate(in LadderCandidate c)
        {
            return Finite(c.LadderX) && Finite(c.LadderY) && Finite(c.LadderZ) && Finite(c.TargetX)
                && Finite(c.TargetY) && Finite(c.TargetZ) && Finite(c.UseDistance) && c.UseDistance > 0f;
        }

        /// <summary>
        /// There must be a real rise to cover, and the top must do its share of the
        /// getting to where the player wants the NPC — not be a ledge in the middle
        /// of a slope, which an NPC would climb only to slide straight back down.
        /// </summary>
        public static bool OnTheWay(in LadderSituation s, in LadderCandidate c)
        {
            if (!FiniteSituation(in s) || !FiniteCandidate(in c)) return false;
            // The rise counts in either direction, so a ladder leading down qualifies too. An NPC
            // at 10 m with the top at 11 m has a 1 m rise and is refused.
            if (Math.Abs(c.TargetY - s.NpcY) < MinRiseMeters) return false;
            // Worked example: NPC at 0 m, goal at 10 m. A top at 8 m gives 2 + 0.75 < 10 and
            // passes. A top at 19 m still passes, but one at 20 m gives 10.75, not below 10, and
            // is refused.
            if (!(Math.Abs(s.GoalY - c.TargetY) + HeightSlackMeters < Math.Abs(s.GoalY - s.NpcY)))
            {
                return false;
            }
            // A ladder whose top lands many metres from where the player wants the
            // NPC is not on the way even if the height matches more or less: the NPC
            // would stay blocked up there.
            return Flat(c.TargetX, c.TargetZ, s.GoalX, s.GoalZ) <= GoalReachMeters;
        }

        /// <summary>
        /// The single decision. Order is the contract: numbers, then permission, then
        /// the situation, then safety, then progress, then the use at the end.
        /// </summary>
        public static LadderVerdict Decide(in LadderSituation s, in LadderCandidate c, out LadderRefusal why)
        {
            why = LadderRefusal.None;
            // Numbers come first so no later comparison ever sees NaN.
            if (!FiniteSituation(in s) || !FiniteCandidate(in c)) { why = LadderRefusal.BadNumbers; return LadderVerdict.Refuse; }
            if (!s.Enabled) { why = LadderRefusal.Disabled; return LadderVerdict.Refuse; }
            if (!s.FollowMode) { why = LadderRefusal.NotFollowing; return LadderVerdict.Refuse; }
            if (s.Danger) { why = LadderRefusal.Danger; return LadderVerdict.Refuse; }
            if (s.Busy) { why = LadderRefusal.Busy; return LadderVerdict.Refuse; }
            if (s.CooldownActive) { why = LadderRefusal.Cooldown; return LadderVerdict.Refuse; }
            if (s.BlockedSeconds < MinBlockedSeconds) { why = LadderRefusal.NotBlocked; return LadderVerdict.Refuse; }
            if (c.Attempts >= MaxAttemptsPerLadder) { why = LadderRefusal.Attempts; return LadderVerdict.Refuse; }
            if (Flat(s.NpcX, s.NpcZ, c.LadderX, c.LadderZ) > SearchMeters) { why = LadderRefusal.TooFar; return LadderVerdict.Refuse; }
            // Choose applies only the attempts, distance and on-the-way filters. The situation
            // gates and the landing are checked only here, so a chosen ladder can still be
            // refused.
            if (!OnTheWay(in s, in c)) { why = LadderRefusal.NotOnTheWay; return LadderVerdict.Refuse; }
            if (!c.LandingSafe) { why = LadderRefusal.NoLanding; return LadderVerdict.Refuse; }

            // Three-dimensional distance against 90% of the use distance: a use distance of 2 m
            // climbs within 1.8 m.
            return Solid(s.NpcX, s.NpcY, s.NpcZ, c.LadderX, c.LadderY, c.LadderZ) <= c.UseDistance * UseFraction
                ? LadderVerdict.Use
                : LadderVerdict.Approach;
        }

        /// <summary>
        /// Among those on the way: the nearest first, then the one tried least, then
        /// the lowest id so two snapshots of the same world agree.
        /// </summary>
        public static int Choose(in LadderSituation s, IReadOnlyList<LadderCandidate> candidates)
        {
            // A null or empty list gives -1, as does a list where nothing passes.
            if (candidates == null) return -1;
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                LadderCandidate c = candidates[i];
                if (c.Attempts >= MaxAttemptsPerLadder) continue;
                if (!OnTheWay(in s, in c)) continue;
                float d = Flat(s.NpcX, s.NpcZ, c.LadderX, c.LadderZ);
                if (d > SearchMeters) continue;

                bool better = best < 0;
                if (!better)
                {
                    // Distances within a millimetre count as a tie and fall through to attempts,
                    // then id.
                    if (d < bestDist - 0.001f) better = true;
                    else if (Math.Abs(d - bestDist) <= 0.001f)
                    {
                        if (c.Attempts < candidates[best].Attempts) better = true;
                        else if (c.Attempts == candidates[best].Attempts && c.Id < candidates[best].Id) better = true;
                    }
                }
                if (better)
                {
                    best = i;
                    bestDist = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Worked examples: use distance 2 gives 1.2; 0.5 gives 0.3, raised to 0.6; 3 gives 1.8,
        /// capped at 1.4. A non-finite or non-positive distance gives 0.6.
        /// </summary>
        public static float StopDistance(float useDistance)
        {
            if (!Finite(useDistance) || useDistance <= 0f) return StopMin;
            return Math.Max(StopMin, Math.Min(StopMax, useDistance * StopMin));
        }

        /// <summary>
        /// The target is not checked here, but a non-finite target yields a NaN distance, which
        /// compares false, so it never counts as arrived.
        /// </summary>
        public static bool Arrived(float npcX, float npcY, float npcZ, float targetX, float targetY, float targetZ)
        {
            return Finite(npcX) && Finite(npcY) && Finite(npcZ)
                && Solid(npcX, npcY, npcZ, targetX, targetY, targetZ) <= ArrivalMeters;
        }

        /// <summary>
        /// A block stamped after now, as after a clock reset, is not recent. A block at 10 s stays
        /// recent through 16 s but not at 16.1 s.
        /// </summary>
        public static bool BlockedRecently(float now, float blockedAt)
        {
            return Finite(now) && Finite(blockedAt) && now - blockedAt >= 0f && now - blockedAt <= BlockedMemorySeconds;
        }

        public static string RefusalText(LadderRefusal why)
        {
            switch (why)
            {
                case LadderRefusal.BadNumbers: return "unreadable numbers";
                case LadderRefusal.Disabled: return "[Movement] LadderClimb is off";
                case LadderRefusal.NotFollowing: return "only while following";
                case LadderRefusal.Danger: return "danger nearby";
                case LadderRefusal.Busy: return "the body is busy (attack, block, dodge, swim, ship, inventory journal)";
                case LadderRefusal.Cooldown: return "cooldown after the last ladder";
                case LadderRefusal.NotBlocked: return "the movement is not blocked long enough";
                case LadderRefusal.Attempts: return "this ladder was tried twice already";
                case LadderRefusal.TooFar: return "the ladder is too far";
                case LadderRefusal.NotOnTheWay: return "the ladder does not lead towards the goal";
                case LadderRefusal.NoLanding: return "the landing is not solid, dry and free";
                // None and any unknown value give an empty text.
                default: return "";
            }
        }
    }
}
