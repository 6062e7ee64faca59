using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The obstacle ladder for a blocked walk: walk round when the detour is short enough, step
    /// down a safe drop, step over or jump what the jump geometry clears, break a natural rock or
    /// tree with the right tool and the commander's right, build a way over a ledge or fill a
    /// ditch when allowed; else wait, ask the commander, or say what blocks the way and why.
    /// </summary>
    public static class ObstacleLadderRules
    {
        /// <summary>Height (m) up to which a blocker is stepped over rather than jumped.</summary>
        public const float StepHeight = 0.35f;
        public const float DefaultFollowDelay = 20f, MinimumFollowDelay = 5f, MaximumFollowDelay = 300f;
        public const float DefaultDetourBudget = 30f, MinimumDetourBudget = 0f, MaximumDetourBudget = 120f;

        public static float NormalizeFollowDelay(float seconds)
            => float.IsNaN(seconds) ? DefaultFollowDelay : Math.Max(MinimumFollowDelay, Math.Min(MaximumFollowDelay, seconds));

        public static float NormalizeDetourBudget(float metres)
            => float.IsNaN(metres) ? DefaultDetourBudget : Math.Max(MinimumDetourBudget, Math.Min(MaximumDetourBudget, metres));

        /// <summary>Hits to take the blocker apart: its health over the hit damage, rounded up. NaN when either is unusable.</summary>
        public static float EstimateSwings(float health, float damage)
        {
            if (float.IsNaN(health) || float.IsInfinity(health) || float.IsNaN(damage) || float.IsInfinity(damage)
                || health <= 0f || damage <= 0f) return float.NaN;
            return (float)Math.Ceiling(health / damage);
        }

        public static ObstacleDecision Decide(in ObstacleSituation s)
        {
            ObstacleFacts b = s.Blocker;
            if (b.Kind == ObstacleKind.Door) return Make(ObstacleRung.None, ObstacleReason.DoorOwned);
            if (b.Kind == ObstacleKind.Unknown && b.Height <= 0f) return Make(ObstacleRung.None, ObstacleReason.NotAnObstacle);
            if (s.InCombat) return Make(ObstacleRung.Wait, ObstacleReason.InCombat);
            if (s.DetourExists && !float.IsNaN(s.DetourExtraMeters) && s.DetourExtraMeters <= s.DetourBudgetMeters)
                return Make(ObstacleRung.Detour, ObstacleReason.DetourAvailable);
            if (s.DropTaken) return Make(ObstacleRung.Descend, ObstacleReason.None);

            // The jump: its own verdict, then the budget of tries for this goal.
            ObstacleReason jumpWhy = ObstacleReason.None;
            if (!s.EnabledJump) jumpWhy = ObstacleReason.Disabled;
            else if (s.Jump.Ok)
            {
                if (s.JumpTries >= s.JumpTriesMax) jumpWhy = ObstacleReason.JumpBudget;
                else if (b.Height <= StepHeight) return Make(ObstacleRung.StepOver, ObstacleReason.LowStep);
                else return Make(ObstacleRung.Jump, ObstacleReason.JumpOk);
            }
            else jumpWhy = ObstacleJumpRules.ReasonOf(s.Jump.Verdict);

            ObstacleProtection protection = ObstacleProtectionRules.Check(in b, s.ProtectRadius);
            ObstacleDecision d;
            if (protection == ObstacleProtection.None && TryBreak(in s, out d)) return WithJump(d, jumpWhy);

            if (b.Kind == ObstacleKind.Ledge || b.Kind == ObstacleKind.Terrain)
                return WithJump(Way(in s), jumpWhy);
            if (b.Kind == ObstacleKind.Ditch)
                return WithJump(Fill(in s), jumpWhy);

            // Only out of breath: wait for the jump.
            if (jumpWhy == ObstacleReason.JumpTired) return Make(ObstacleRung.Wait, ObstacleReason.JumpTired);
            if (protection != ObstacleProtection.None)
                return WithJump(new ObstacleDecision { Rung = ObstacleRung.Blocked, Reason = ObstacleReason.Protected, Protection = protection }, jumpWhy);
            return WithJump(Make(ObstacleRung.Blocked, jumpWhy != ObstacleReason.None ? jumpWhy : ObstacleReason.ExhaustedLadder), jumpWhy);
        }

        /// <summary>The break rung for an unprotected natural blocker; false when the blocker is not one to break.</summary>
        private static bool TryBreak(in ObstacleSituation s, out ObstacleDecision d)
        {
            d = default;
            ObstacleFacts b = s.Blocker;
            if (!ObstacleProtectionRules.IsNaturalBreakable(b.Kind)) return false;
            if (!s.EnabledBreak) { d = Make(ObstacleRung.Blocked, ObstacleReason.BreakDisabled); return true; }
            if (s.BreakFailedBefore) { d = Make(ObstacleRung.Blocked, ObstacleReason.BreakFailedBefore); return true; }
            if (s.RefusedBefore) { d = Make(ObstacleRung.Blocked, ObstacleReason.Refused); return true; }
            if (s.BreaksThisGoal >= s.BreaksMax) { d = Make(ObstacleRung.Blocked, ObstacleReason.BreakBudget); return true; }
            if (s.ToolBestTier <= 0) { d = Make(ObstacleRung.AskCommander, ObstacleReason.ToolMissing); return true; }
            if (s.ToolBestTier < b.MinToolTier) { d = Make(ObstacleRung.Blocked, ObstacleReason.ToolTierLow); return true; }
            if (!(s.ToolDurabilityLeft > 0f)) { d = Make(ObstacleRung.Blocked, ObstacleReason.ToolWorn); return true; }
            if (!s.RightToBreak) { d = Make(ObstacleRung.AskCommander, ObstacleReason.NoRight); return true; }
            if (s.FollowMode && s.BlockedSeconds < s.FollowBreakDelaySeconds) { d = Make(ObstacleRung.Wait, ObstacleReason.FollowDelay); return true; }
            if (s.OnShipOrInterior) { d = Make(ObstacleRung.Blocked, ObstacleReason.NoSafeStand); return true; }
            if (!s.StaminaForWork) { d = Make(ObstacleRung.Wait, ObstacleReason.StaminaWork); return true; }
            if (!s.FallZoneClear) { d = Make(ObstacleRung.Wait, ObstacleReason.FallZone); return true; }
            if (!s.ExecutorAccepts) { d = Make(ObstacleRung.Blocked, ObstacleReason.BreakUnsupported); return true; }
            d = Make(ObstacleRung.Break, ObstacleReason.None);
            return true;
        }

        private static ObstacleDecision Way(in ObstacleSituation s)
        {
            if (!s.EnabledWay) return Make(ObstacleRung.Blocked, ObstacleReason.WayDisabled);
            if (s.WayFailedBefore) return Make(ObstacleRung.Blocked, ObstacleReason.WayFailedBefore);
            if (s.WaysThisGoal >= s.WaysMax) return Make(ObstacleRung.Blocked, ObstacleReason.WayBudget);
            if (s.Way == WayOutcome.Ready) return Make(ObstacleRung.BuildWay, ObstacleReason.None);
            if (s.Way == WayOutcome.NeedRight) return Make(ObstacleRung.AskCommander, ObstacleReason.NoRight);
            var d = Make(ObstacleRung.Blocked, ObstacleReason.WayRefused);
            d.Detail = (byte)s.Way;
            return d;
        }

        private static ObstacleDecision Fill(in ObstacleSituation s)
        {
            if (s.Terrain == TerrainOutcome.Ready) return Make(ObstacleRung.ReshapeGround, ObstacleReason.None);
            if (s.Terrain == TerrainOutcome.NoRight) return Make(ObstacleRung.AskCommander, ObstacleReason.NoRight);
            var d = Make(ObstacleRung.Blocked, ObstacleReason.TerrainRefused);
            d.Detail = (byte)s.Terrain;
            return d;
        }

        private static ObstacleDecision Make(ObstacleRung rung, ObstacleReason reason)
            => new ObstacleDecision { Rung = rung, Reason = reason };

        private static ObstacleDecision WithJump(ObstacleDecision d, ObstacleReason jumpWhy)
        {
            d.JumpWhy = jumpWhy;
            return d;
        }
    }
}
