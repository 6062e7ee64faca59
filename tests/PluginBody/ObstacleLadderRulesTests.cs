/*
 * Checks ObstacleLadderRules.Decide, which chooses a way past a blocker among detour, step over,
 * jump and break, or else asks, waits or stays blocked. Each answer comes with a reason, a detail
 * byte and the jump's own reason. Rock builds a situation where breaking is what is left, and each
 * case changes one fact to reach another rung. EstimateSwings gives the swings needed to break a
 * blocker.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class ObstacleLadderRulesTests
    {
        // A rock 1.5 m high far from any building, that the jump cannot clear, with a good pickaxe.
        private static ObstacleSituation Rock() => new ObstacleSituation
        {
            Blocker = new ObstacleFacts { Kind = ObstacleKind.Rock, Height = 1.5f, MinToolTier = 1, NearBuiltMeters = 50f },
            EnabledJump = true, EnabledBreak = true, RightToBreak = true, ProtectRadius = 10f,
            DetourBudgetMeters = 30f, JumpTriesMax = 2, BreaksMax = 2, ToolBestTier = 2, ToolDurabilityLeft = 50f,
            StaminaForWork = true, FallZoneClear = true, ExecutorAccepts = true, FollowBreakDelaySeconds = 20f,
            BlockedSeconds = 30f, Jump = new ObstacleJumpPlan { Verdict = ObstacleJumpVerdict.TooHigh },
        };

        /// <summary>
        /// Baseline breaks: the jump is TooHigh, no detour exists, the rock is 50 m from building
        /// against a 10 m protect radius, and tool tier 2 meets the required 1.
        /// </summary>
        [Theory]
        [InlineData("plain", ObstacleRung.Break, ObstacleReason.None)]
        [InlineData("detour", ObstacleRung.Detour, ObstacleReason.DetourAvailable)]
        [InlineData("jump", ObstacleRung.Jump, ObstacleReason.JumpOk)]
        [InlineData("step", ObstacleRung.StepOver, ObstacleReason.LowStep)]
        [InlineData("noright", ObstacleRung.AskCommander, ObstacleReason.NoRight)]
        [InlineData("weak", ObstacleRung.Blocked, ObstacleReason.ToolTierLow)]
        [InlineData("following", ObstacleRung.Wait, ObstacleReason.FollowDelay)]
        [InlineData("nearbase", ObstacleRung.Blocked, ObstacleReason.Protected)]
        [InlineData("combat", ObstacleRung.Wait, ObstacleReason.InCombat)]
        public void LadderClimbsFromTheCheapestWayPast(string what, ObstacleRung rung, ObstacleReason reason)
        {
            ObstacleSituation s = Rock();
            switch (what)
            {
                case "detour": s.DetourExists = true; s.DetourExtraMeters = 12f; break;
                case "jump": s.Jump.Verdict = ObstacleJumpVerdict.Ok; break;
                // With a working jump, a 0.3 m blocker counts as a low step rather than a jump.
                case "step": s.Jump.Verdict = ObstacleJumpVerdict.Ok; s.Blocker.Height = 0.3f; break;
                case "noright": s.RightToBreak = false; break;
                // Tier 3 is required, but the best tool is tier 2.
                case "weak": s.Blocker.MinToolTier = 3; break;
                // In follow mode, being blocked for 5 s is under the 20 s follow delay, so it
                // waits.
                case "following": s.FollowMode = true; s.BlockedSeconds = 5f; break;
                // 4 m lies inside the 10 m protect radius, so breaking is refused as Protected.
                case "nearbase": s.Blocker.NearBuiltMeters = 4f; break;
                case "combat": s.InCombat = true; break;
            }
            ObstacleDecision d = ObstacleLadderRules.Decide(in s);
            Assert.Equal(rung, d.Rung);
            Assert.Equal(reason, d.Reason);
        }

        [Fact]
        public void RefusedWayOverALedgeCarriesItsOutcomeAndTheJumpsReason()
        {
            ObstacleSituation s = Rock();
            s.Blocker.Kind = ObstacleKind.Ledge;
            // Building a way over the ledge needs materials, so the answer is blocked. The
            // WayOutcome travels in Detail, and the jump's TooHigh is kept in JumpWhy.
            s.EnabledWay = true; s.WaysMax = 1; s.Way = WayOutcome.NeedMaterials;
            ObstacleDecision d = ObstacleLadderRules.Decide(in s);
            Assert.Equal(ObstacleRung.Blocked, d.Rung);
            Assert.Equal(ObstacleReason.WayRefused, d.Reason);
            Assert.Equal((byte)WayOutcome.NeedMaterials, d.Detail);
            Assert.Equal(ObstacleReason.JumpTooHigh, d.JumpWhy);
        }

        [Theory]
        [InlineData(100f, 30f, 4f)]
        [InlineData(100f, 0f, float.NaN)]
        public void SwingsAreHealthOverDamageRoundedUp(float health, float damage, float swings)
            => Assert.Equal(swings, ObstacleLadderRules.EstimateSwings(health, damage));
    }
}
