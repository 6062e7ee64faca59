/*
 * Tests for the death-incident code: the binary codec, the recovery ledger, the attempt list,
 * matching items found near the drop, worn-item capture, route planning for a recovery trip, and
 * saving the companion's soul record. Incident() builds one full incident for world 11 and
 * commander 22: 30 Wood and one SwordIron dropped, a troll killer and one hit event. Earlier()
 * reuses it as a drowning at another place with a new id. The numbers 11 and 22 recur as the
 * identity that the codec, ledger and soul store are asked to match. MemoryStore keeps a single
 * packet in a field so that SoulKeeper can save and load within a test.
 */
using Altarex.Valheim.LivingCompanion.Core.Death;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreDH
{
    public class DeathTests
    {
        static DeathIncident Incident()
        {
            var i = new DeathIncident
            {
                Id = DeathIncident.NewId(), WorldUid = 11, Commander = 22, X = 5, Y = 30, Z = -5,
                DropX = 5, DropZ = -5, DropRadius = 2, DroppedStacks = 2, DropWorldTicks = 1000,
                Phase = DeathPhase.ItemsDropped,
                Lethal = new DeathDamageSource { Kind = DeathSourceKind.Creature, Name = "Troll", Damage = 80, DistanceMeters = 2, SecondsBeforeDeath = 0 },
                Killer = new DeathKiller { Prefab = "Troll", Name = "Troll", HasPosition = true, X = 7, Z = -4 },
            };
            i.Items.Add(new DeathItem { Prefab = "Wood", Stack = 30, Quality = 1 });
            i.Items.Add(new DeathItem { Prefab = "SwordIron", Stack = 1, Quality = 2, Equipped = true, DurabilityPercent = 40 });
            i.Threats.Add(new DeathThreat { Name = "Troll", DistanceMeters = 2, X = 7, Z = -4 });
            i.Events.Add(new DeathEvent { SecondsBeforeDeath = 1, Kind = DeathEventKind.HitTaken, Text = "Troll: 80 (HP 0)" });
            return i;
        }

        [Fact]
        public void DeathRecordSurvivesSavingAndRefusesTampering()
        {
            byte[] bytes = DeathIncidentCodec.Encode(Incident());
            Assert.True(DeathIncidentCodec.TryDecode(bytes, 11, 22, out DeathIncident back, out string reason), reason);
            Assert.Equal(2, back.Items.Count);
            Assert.Equal("Troll", back.Killer.Name);
            Assert.Equal(DeathEventKind.HitTaken, back.Events[0].Kind);
            // RemainingUnits of 31 is the two stacks summed: 30 Wood plus 1 SwordIron.
            Assert.Equal(31, back.RemainingUnits);

            // Asking for commander 99 instead of 22 is refused with the reason "identity".
            Assert.False(DeathIncidentCodec.TryDecode(bytes, 11, 99, out _, out reason));
            Assert.Equal("identity", reason);
            // Flipping one bit of the packet makes the overload without identity arguments fail
            // with "checksum".
            bytes[10] ^= 1;
            Assert.False(DeathIncidentCodec.TryDecode(bytes, out _, out reason));
            Assert.Equal("checksum", reason);
        }

        [Fact]
        public void RecoveredUnitsCloseTheIncidentOnlyWhenNothingIsLeft()
        {
            var ledger = new DeathLedger(11, 22);
            DeathIncident incident = Incident();
            Assert.Equal(DeathLedgerChange.Added, ledger.Add(incident));
            // Recovering 20 of the 30 Wood returns 20 and leaves the incident Partial and still
            // open.
            Assert.Equal(20, ledger.NoteRecovered(incident.Id, "Wood", 20));
            Assert.Equal(DeathIncidentStatus.Partial, ledger.Find(incident.Id).Status);
            Assert.True(ledger.Find(incident.Id).IsOpen);
            // Asking for 50 more Wood returns only the 10 still missing, so recovery is capped at
            // what was lost.
            Assert.Equal(10, ledger.NoteRecovered(incident.Id, "Wood", 50));
            // The single SwordIron brings the remainder to zero, which turns the status to
            // Recovered and closes the incident.
            Assert.Equal(1, ledger.NoteRecovered(incident.Id, "SwordIron", 1));
            Assert.Equal(DeathIncidentStatus.Recovered, ledger.Find(incident.Id).Status);
            Assert.False(ledger.Find(incident.Id).IsOpen);
        }

        [Fact]
        public void FullAttemptListDropsTheOldestThatDidNotEndInDeath()
        {
            DeathIncident incident = Incident();
            // Fills the list to MaximumAttempts, with attempt 1 ending in death and all the others
            // aborted.
            for (int n = 1; n <= DeathIncident.MaximumAttempts; n++)
                Assert.True(incident.AddAttempt(new DeathRecoveryAttempt { Number = n, Outcome = n == 1 ? DeathAttemptOutcome.Died : DeathAttemptOutcome.Aborted }));
            // Adding a further attempt still succeeds. Attempt 2, the oldest that did not end in
            // death, is dropped while the fatal attempt 1 is kept. The eight expected numbers
            // imply that MaximumAttempts is 8.
            Assert.True(incident.AddAttempt(new DeathRecoveryAttempt { Number = 9, Outcome = DeathAttemptOutcome.Started }));
            Assert.Equal(new[] { 1, 3, 4, 5, 6, 7, 8, 9 }, incident.Attempts.ConvertAll(a => a.Number));
        }

        [Theory]
        [InlineData("Wood", 30, 5f, 1000L, true)]
        [InlineData("Wood", 31, 5f, 1000L, false)]
        [InlineData("Wood", 10, 11f, 1000L, false)]
        [InlineData("Stone", 1, 1f, 1000L, false)]
        public void ItemNearTheDropMatchesOnlyWhatWasLost(string prefab, int stack, float distance, long ticks, bool expected)
        {
            // Wood up to the lost 30 within 5 m matches. 31 exceeds what was lost, 11 m is too
            // far, and Stone was never in the incident.
            Assert.Equal(expected, DeathItemMatcher.Matches(Incident(), prefab, stack, ticks, distance, out _));
        }

        [Fact]
        public void WornItemRecordsItsDurability()
        {
            DeathItem item = DeathWornCapture.Item("SwordIron", 1, 2, true, false, true, 75f, 200f);
            // 75 of 200 durability is 37.5 %, expected as 38.
            Assert.Equal(38, item.DurabilityPercent);
            // The Wood call, with every flag false and no durability, records -1.
            Assert.Equal(-1, DeathWornCapture.Item("Wood", 5, 1, false, false, false, 0f, 0f).DurabilityPercent);
        }

        static DeathIncident Earlier(float x, float z)
        {
            var i = Incident();
            i.Id = DeathIncident.NewId();
            i.X = x; i.Z = z;
            i.Killer = null;
            i.Lethal = new DeathDamageSource { Kind = DeathSourceKind.Drowning, Name = "Water" };
            return i;
        }

        /// <summary>
        /// The trip starts 70 m along Z from the drop at (5, -5), with the site loaded and no
        /// current threats. Others lists earlier incidents for the planner to weigh.
        /// </summary>
        static DeathRecoveryFacts Facts(DeathIncident incident, params DeathIncident[] others) => new DeathRecoveryFacts
        {
            Incident = incident, StartX = 5, StartZ = -75, StartY = 30, SiteLoaded = true, ThreatsNow = 0, Others = others,
        };

        [Fact]
        public void RecoveryHoldsForABossKillerUnlessTheCommanderComes()
        {
            DeathIncident incident = Incident();
            incident.Killer.Boss = true;
            // A boss killer is expected to guard the route and require an escort, with the refusal
            // key death.rec.boss.
            DeathRecoveryPlan alone = DeathRecoveryPlanner.Plan(Facts(incident));
            Assert.True(alone.KillerGuard);
            Assert.True(alone.NeedsEscort);
            Assert.Equal("death.rec.boss", alone.RefusalKey);
        }

        [Fact]
        public void RecoveryRouteBendsAroundAnEarlierDeath()
        {
            DeathIncident incident = Incident();
            incident.Killer = null;
            incident.Lethal = new DeathDamageSource { Kind = DeathSourceKind.Fall, Name = "Fall" };
            // The earlier death at (5, -40) lies on the straight line between the start and the
            // drop, so the route must bend through a waypoint at least 20 m off that line in X.
            DeathRecoveryPlan plan = DeathRecoveryPlanner.Plan(Facts(incident, Earlier(5, -40)));
            Assert.True(plan.Allowed);
            Assert.True(plan.AvoidedHotspot);
            Assert.Equal(1, plan.HotspotDeaths);
            Assert.True(plan.HasWaypoint);
            Assert.True(System.Math.Abs(plan.WaypointX - 5f) >= 20f);

            // A death far away at (200, 200) leaves the route untouched, neither avoided nor
            // passed through.
            DeathRecoveryPlan clear = DeathRecoveryPlanner.Plan(Facts(incident, Earlier(200, 200)));
            Assert.False(clear.AvoidedHotspot || clear.ThroughHotspot);
        }

        /// <summary>
        /// Available is always true and WriteBackup discards the damaged packet, so only the main
        /// packet is ever read back.
        /// </summary>
        sealed class MemoryStore : IDeathLedgerStore
        {
            byte[] bytes;
            public bool Available => true;
            public byte[] Read() => bytes;
            public void Write(byte[] packet) => bytes = packet;
            public void WriteBackup(byte[] damaged) { }
        }

        [Fact]
        public void ARenamedGoalIsSavedAgain()
        {
            var store = new MemoryStore();
            var soul = new SoulRecord { WorldUid = 11, Commander = 22, NpcId = DeathIncident.NewId(), Name = "Ada", GoalMode = 1, GoalLabel = "copper" };
            Assert.Equal(SoulSaveStatus.Saved, SoulKeeper.Save(store, soul, out string reason));
            // Changing only the goal label must still count as a change: the second save reports
            // Saved, and loading returns "tin".
            soul.GoalLabel = "tin";
            Assert.Equal(SoulSaveStatus.Saved, SoulKeeper.Save(store, soul, out reason));
            Assert.Equal("tin", SoulKeeper.Load(store, 11, 22).Record.GoalLabel);
        }
    }
}
