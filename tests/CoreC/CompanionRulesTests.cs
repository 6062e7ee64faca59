/*
 * Checks the companion's decision rules. Helpers (Stuck, Camp) build a baseline that passes every
 * check, and each theory row changes one or two fields, so the expected reason shows which check
 * fires first when several apply. The rest call pure rules with literal inputs: maintenance
 * timing, stance parsing and stored stance numbers, tactics advice, which modes are kept, and
 * which role a mode needs. The memory journal and the remark engine keep state between calls, so
 * their tests reuse one instance and assert on the order of results.
 */
using System;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreC
{
    public class CompanionRulesTests
    {
        /// <summary>
        /// A follower 30 m away, stuck for 20 s, 120 s after its last catch-up, with a safe point
        /// found: every gate open.
        /// </summary>
        private static CatchUpFacts Stuck() => new CatchUpFacts
        {
            Enabled = true, FollowMode = true, Executor = true, NpcAlive = true, CommanderPresent = true, CommanderAlive = true,
            DistanceToCommander = 30f, StuckSeconds = 20f, SecondsSinceLastCatchUp = 120f, SafePointFound = true, InActiveArea = true,
        };

        [Fact]
        public void StuckFollowerCatchesUp() => Assert.Equal(CatchUpReason.Go, CatchUpRules.Evaluate(Stuck()));

        /// <summary>
        /// Rows that set two conditions fix the order. With the commander visible and no stuck
        /// time, SeesCommander comes before NotStuckLong. Close and visible gives TooClose, so
        /// distance is checked before sight.
        /// </summary>
        [Theory]
        [InlineData("visible", CatchUpReason.SeesCommander)]
        [InlineData("close", CatchUpReason.TooClose)]
        [InlineData("nan", CatchUpReason.NotStuckLong)]
        [InlineData("interior", CatchUpReason.Interior)]
        [InlineData("cooldown", CatchUpReason.Cooldown)]
        public void CatchUpNamesTheEarliestRefusal(string change, CatchUpReason expected)
        {
            var f = Stuck();
            switch (change)
            {
                case "visible": f.CommanderVisible = true; f.StuckSeconds = 0f; break;
                case "close": f.DistanceToCommander = 5f; f.CommanderVisible = true; break;
                case "nan": f.DistanceToCommander = float.NaN; break;
                case "interior": f.CommanderY = 5000f; f.Swimming = true; break;
                // 10 s since the last catch-up, against the baseline's 120 s, is enough for
                // Cooldown.
                case "cooldown": f.SecondsSinceLastCatchUp = 10f; break;
            }
            Assert.Equal(expected, CatchUpRules.Evaluate(f));
        }

        /// <summary>
        /// Building stage with the commander 10 m away on a 50 m leash: nothing calls for a pause.
        /// </summary>
        private static CampJobFacts Camp() => new CampJobFacts
        {
            Stage = CampStage.Building, CommanderPresent = true, CommanderDistance = 10f, Leash = 50f,
        };

        [Fact]
        public void CampJobGoesOnWhileNothingIsWrong() => Assert.Equal(CampVerdict.Continue, CampKeeping.Judge(Camp()).Verdict);

        /// <summary>
        /// Blocks at the maximum together with a threat still gives Abandon, so abandonment comes
        /// before the threat pause. The reason column is compared only when the verdict is Abandon.
        /// </summary>
        [Theory]
        [InlineData("blocks", CampVerdict.Abandon, CampPause.None, CampAbandonReason.Blocks)]
        [InlineData("gather", CampVerdict.Abandon, CampPause.None, CampAbandonReason.TimeBudget)]
        [InlineData("away", CampVerdict.Wait, CampPause.CommanderAway, CampAbandonReason.Blocks)]
        [InlineData("awaylong", CampVerdict.Suspend, CampPause.CommanderAway, CampAbandonReason.Blocks)]
        [InlineData("backinside", CampVerdict.Wait, CampPause.CommanderAway, CampAbandonReason.Blocks)]
        [InlineData("threat", CampVerdict.Wait, CampPause.Threat, CampAbandonReason.Blocks)]
        public void CampJobJudgementFollowsItsOrder(string change, CampVerdict verdict, CampPause pause, CampAbandonReason reason)
        {
            var f = Camp();
            switch (change)
            {
                case "blocks": f.Blocks = CampKeeping.MaximumBlocks; f.Threat = true; break;
                case "gather": f.Stage = CampStage.Gathering; f.GatherSeconds = CampKeeping.MaximumGatherSeconds; break;
                // 60 m is past the 50 m leash, so the job waits with CommanderAway.
                case "away": f.CommanderDistance = 60f; break;
                // Gone for the full AwayWaitSeconds turns the wait into Suspend.
                case "awaylong": f.CommanderPresent = false; f.AwaySeconds = CampKeeping.AwayWaitSeconds; break;
                // Once away, 45 m of a 50 m leash still counts as away (80 %).
                case "backinside": f.WasAway = true; f.CommanderDistance = 45f; break;
                // A threat lasting 10 s makes the job wait rather than abandon it.
                case "threat": f.Threat = true; f.ThreatSeconds = 10; break;
            }
            var j = CampKeeping.Judge(f);
            Assert.Equal((verdict, pause), (j.Verdict, j.Pause));
            if (verdict == CampVerdict.Abandon) Assert.Equal(reason, j.Reason);
        }

        /// <summary>
        /// The first row is the baseline: idle, 10 m from camp, and now at 100 past the due tick of
        /// 10. Each other row breaks one of these (not idle, 80 m away, or now at 5 before the due
        /// tick) and expects None.
        /// </summary>
        [Theory]
        [InlineData(true, 10f, 100L, CampKeepAction.Assess)]
        [InlineData(false, 10f, 100L, CampKeepAction.None)]
        [InlineData(true, 80f, 100L, CampKeepAction.None)]
        [InlineData(true, 10f, 5L, CampKeepAction.None)]
        public void CampMaintenanceIsDueOnlyWhenIdleNearAndTime(bool idle, float distance, long now, CampKeepAction expected)
        {
            var f = new CampKeepFacts
            {
                AutoRepair = true, HaveCamp = true, Idle = idle, CommanderInLeash = true,
                DistanceToCamp = distance, NowTicks = now, NextKeepTicks = 10L,
            };
            Assert.Equal(expected, CampKeeping.MaintenanceDue(f));
        }

        [Fact]
        public void FinishedWorkIsRememberedAsConfirmedWorkOnce()
        {
            // Journal for world 7 and one npc, reused for all three admissions.
            var journal = new CompanionMemoryJournal(7L, "npc");

            Assert.Equal(MemoryEventAdmission.Added, journal.AdmitGameEvent("op-1", MemoryGameEvent.WorkCompleted, 42L, "built a bench", 1000L));
            // The same id with the same content later counts as AlreadyRecorded, not as a second
            // fact.
            Assert.Equal(MemoryEventAdmission.AlreadyRecorded, journal.AdmitGameEvent("op-1", MemoryGameEvent.WorkCompleted, 42L, "built a bench", 2000L));
            // The same id with different text is Rejected, so Single still finds one fact.
            Assert.Equal(MemoryEventAdmission.Rejected, journal.AdmitGameEvent("op-1", MemoryGameEvent.WorkCompleted, 42L, "built a chest", 2000L));
            Assert.Equal(MemoryCategory.WorkConfirmed, journal.Facts.Single().Category);
        }

        [Theory]
        [InlineData(MemorySource.DirectObservation, true)]
        [InlineData(MemorySource.PlayerReport, false)]
        public void OnlyTheCompanionsOwnSightMakesAVisitedPlace(MemorySource source, bool accepted)
        {
            // Wrapped in a Func so Assert.Throws can run the constructor. A PlayerReport source
            // for PlaceVisited is expected to throw ArgumentException.
            Func<MemoryFact> make = () => new MemoryFact("p1", 7L, MemoryCategory.PlaceVisited, source, "the crypt", 1000L);
            if (accepted) Assert.Equal(source, make().Source);
            else Assert.Throws<ArgumentException>(make);
        }

        [Theory]
        [InlineData("be passive", DialogueIntentKind.StancePassive)]
        [InlineData("пожалуйста стреляй из лука", DialogueIntentKind.StanceRanged)]
        public void TypedStanceOrderIsParsed(string text, DialogueIntentKind kind)
        {
            Assert.True(CombatStancePhraseParser.TryParse(text, out var result));
            Assert.Equal(kind, result.Intent.Kind);
        }

        [Theory]
        [InlineData(2, CombatStance.Ranged)]
        [InlineData(5, CombatStance.HoldFire)]
        [InlineData(6, CombatStance.Balanced)]
        [InlineData(-1, CombatStance.Balanced)]
        public void StoredStanceNumberReadsBack(int raw, CombatStance stance) => Assert.Equal(stance, CombatStanceRules.FromInt(raw));

        [Theory]
        [InlineData(true, 2f)]
        [InlineData(false, 6f)]
        public void RangedWeaponKeepsDistanceFromFlyingOrLongReach(bool flying, float reach)
        {
            // All eight damage types are Normal and there is one attack, so only flying and reach
            // differ between rows.
            var profile = new CreatureTacticsProfile
            {
                Id = "Foe", Health = 100f, WalkSpeed = 2f, RunSpeed = 5f, Flying = flying,
                Attacks = new[] { new CreatureTacticsAttack { Kind = "Horizontal", Range = reach, PhysicalDamage = 20f } },
                Resistance = new[] { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit" }.ToDictionary(t => t, _ => "Normal"),
            };
            var advice = CreatureTacticsRules.Recommend(profile, new CreatureTacticsEquipment { HasRangedWeapon = true });
            var eval = new DefenseEvaluation(DefenseChoice.Dodge, true, true, 10f, 10f);
            // With the third argument true, KeepDistance is expected for a flier at 2 m reach and
            // for a walker at 6 m reach; with it false, KeepDistance is expected to be off.
            Assert.True(CreatureTacticsDefenseAdvisor.AdviseDefense(eval, advice, true).KeepDistance);
            Assert.False(CreatureTacticsDefenseAdvisor.AdviseDefense(eval, advice, false).KeepDistance);
        }

        [Theory]
        [InlineData(RoleMissionRules.Follow, true)]
        [InlineData(RoleMissionRules.Retreat, true)]
        [InlineData(RoleMissionRules.Equip, false)]
        [InlineData(RoleMissionRules.Drop, false)]
        [InlineData(11, false)]
        [InlineData(-1, false)]
        public void OnlyLastingModesArePersisted(int mode, bool persisted) => Assert.Equal(persisted, CompanionRules.IsPersistentMode(mode));

        [Theory]
        [InlineData(CommanderRole.Trusted, RoleMissionRules.Follow, true)]
        [InlineData(CommanderRole.Guest, RoleMissionRules.Follow, false)]
        [InlineData(CommanderRole.Trusted, RoleMissionRules.Build, false)]
        [InlineData(CommanderRole.Owner, RoleMissionRules.Build, true)]
        [InlineData(CommanderRole.None, RoleMissionRules.Stay, false)]
        [InlineData(CommanderRole.Owner, 42, true)]
        [InlineData(CommanderRole.Trusted, 42, false)]
        public void CommandsNeedTheRoleTheirClassAsks(CommanderRole role, int mode, bool allowed)
            => Assert.Equal(allowed, CommanderPolicy.AllowsMode(role, mode));

        [Fact]
        public void LowHealthIsRemarkedOnceUntilHealthRecovers()
        {
            // One engine is polled throughout, because it remembers what it has already said.
            var engine = new CompanionRemarkEngine();
            var f = new CompanionRemarkFacts { Alive = true, Deliverable = true, HealthFraction = 0.3f };

            Assert.Equal(CompanionRemarkKind.LowHealth, Assert.Single(engine.Poll(f, 1.0)).Kind);
            // The same low health on the next poll stays silent.
            Assert.Empty(engine.Poll(f, 2.0));
            f.HealthFraction = 0.7f;
            // Rising to 0.7 counts as recovery and arms the remark again, so the drop to 0.2 is
            // remarked.
            engine.Poll(f, 3.0);
            f.HealthFraction = 0.2f;
            Assert.Single(engine.Poll(f, 4.0));
        }

        [Fact]
        public void AmmoRunningOutIsRemarkedOnlyAfterItWasThere()
        {
            var engine = new CompanionRemarkEngine();
            var f = new CompanionRemarkFacts { Alive = true, HealthFraction = 1f, HasRanged = true, Ammo = 0 };
            // Ammo at zero from the start gives no remark.
            Assert.Empty(engine.Poll(f, 1.0));
            f.Ammo = 3;
            Assert.Equal(CompanionRemarkKind.AmmoLow, Assert.Single(engine.Poll(f, 2.0)).Kind);
            f.Ammo = 0;
            // Falling to zero after 3 were seen gives AmmoOut.
            Assert.Equal(CompanionRemarkKind.AmmoOut, Assert.Single(engine.Poll(f, 3.0)).Kind);
        }
    }
}
