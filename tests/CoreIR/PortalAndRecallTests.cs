/*
 * Checks two sets of travel rules. PortalFollowRules decides, from one snapshot of facts, whether
 * the companion crosses behind its commander, walks to the entry first, waits, defers, cancels or
 * refuses with a reason. LongTripRules and PortalTripPlanner decide whether a long way home may be
 * teleported or taken through a known portal pair. Each test starts from a passing snapshot and
 * changes only its case, so the returned reason shows which gate caught it.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreIR
{
    public class PortalAndRecallTests
    {
        // The commander just stepped through a world portal beside the companion.
        static PortalFollowFacts Beside() => new PortalFollowFacts
        {
            Executor = true, FollowMode = true, CommanderAlive = true, PortalKnown = true, ExitKnown = true,
            Kind = PortalKind.World, NpcToCommanderAtEvent = 3f, EventAge = 0.5f, WindowOpen = true,
            WindowRemaining = 1.4f, NpcToEntry = 1f, ApproachSpeed = 6f, PathExists = true,
            CargoTeleportable = true, BlockingItem = "", ExitLoaded = true, CommanderToExit = 2f,
            SecondsSinceLastTransit = float.PositiveInfinity,
        };

        [Fact]
        public void CompanionFollowsTheCommanderThroughAPortal()
        {
            Assert.Equal(PortalFollowOutcome.Transit, PortalFollowRules.Evaluate(Beside()).Outcome);
        }

        [Fact]
        public void FartherFromTheEntryItWalksThereFirst()
        {
            var f = Beside();
            // At 5 m from the entry instead of 1, the companion must walk there before crossing.
            f.NpcToEntry = 5f;
            Assert.Equal(PortalFollowOutcome.Walk, PortalFollowRules.Evaluate(f).Outcome);
        }

        [Theory]
        [InlineData("world", PortalFollowReason.WorldBlocked)]
        [InlineData("boss", PortalFollowReason.BossBlocked)]
        [InlineData("bossdoor", PortalFollowReason.DoorBlocked)]
        [InlineData("cargo", PortalFollowReason.Cargo)]
        [InlineData("far", PortalFollowReason.WasFar)]
        [InlineData("interval", PortalFollowReason.Interval)]
        [InlineData("nan", PortalFollowReason.InvalidFacts)]
        public void RefusesWhatBlocksTheCrossing(string why, PortalFollowReason expected)
        {
            var f = Beside();
            switch (why)
            {
                case "world": f.WorldBlocksPortals = true; break;
                case "boss": f.BossBlocksPortals = true; break;
                // Under the same boss flag, a dungeon door gives DoorBlocked, not BossBlocked.
                case "bossdoor": f.BossBlocksPortals = true; f.Kind = PortalKind.DungeonDoor; break;
                case "cargo": f.CargoTeleportable = false; f.BlockingItem = "CopperOre"; break;
                // Being 30 m from the commander at the crossing, against 3 m in the base facts, is
                // refused as too far to follow.
                case "far": f.NpcToCommanderAtEvent = 30f; break;
                // A 10 s gap since the last crossing is refused for a world portal, although the
                // door test below accepts it.
                case "interval": f.SecondsSinceLastTransit = 10f; break;
                // A NaN distance fails as InvalidFacts and is never compared.
                case "nan": f.NpcToEntry = float.NaN; break;
            }
            PortalFollowVerdict v = PortalFollowRules.Evaluate(f);
            Assert.Equal(PortalFollowOutcome.Refused, v.Outcome);
            Assert.Equal(expected, v.Reason);
        }

        [Fact]
        public void DungeonDoorsSkipTheCargoAndWorldChecksAndUseTheShortInterval()
        {
            // Only the kind differs from the refusal cases: with a door, non-teleportable cargo, a
            // world block and a 10 s gap all still allow Transit.
            var f = Beside();
            f.Kind = PortalKind.DungeonDoor;
            f.CargoTeleportable = false;
            f.WorldBlocksPortals = true;
            f.SecondsSinceLastTransit = 10f;
            Assert.Equal(PortalFollowOutcome.Transit, PortalFollowRules.Evaluate(f).Outcome);
        }

        [Fact]
        public void ANewCommandCancelsAndDangerOnlyDefers()
        {
            var f = Beside();
            f.Danger = true;
            Assert.Equal(PortalFollowOutcome.Deferred, PortalFollowRules.Evaluate(f).Outcome);
            f.CommandChanged = true;
            // Danger alone only defers. Once the command has changed, the result is Cancelled even
            // with danger still set, so cancelling takes precedence.
            Assert.Equal(PortalFollowOutcome.Cancelled, PortalFollowRules.Evaluate(f).Outcome);
        }

        [Fact]
        public void AnUnloadedExitIsWaitedForThenRefused()
        {
            var f = Beside();
            f.ExitLoaded = false;
            f.ExitMustBeLoaded = true;
            f.ExitWaitSeconds = 3f;
            // At 3 s of ExitWaitSeconds the companion still waits. At 11 s the same facts are
            // refused as ExitNotLoaded.
            Assert.Equal(PortalFollowOutcome.WaitExit, PortalFollowRules.Evaluate(f).Outcome);
            f.ExitWaitSeconds = 11f;
            Assert.Equal(PortalFollowReason.ExitNotLoaded, PortalFollowRules.Evaluate(f).Reason);
        }

        /// <summary>
        /// The cases below sit on either side of these settings: a load of 50 passes and 250 fails,
        /// a 400 m leg passes and 100 m fails, and 60 s since the last recall is too soon.
        /// </summary>
        static LongTripSettings RecallOn() => LongTripSettings.Create(true, true, true, true, 200f, 180d, 150f, 5d);

        static RecallFacts Ready() => new RecallFacts
        {
            CommanderOk = true, Load = 50f, LegMeters = 400f, SecondsSinceLast = 1e9, LandingFound = true, LandingLoaded = true,
        };

        [Fact]
        public void ALongWayHomeMayBeTeleported()
        {
            Assert.Equal(RecallRefusal.None, LongTripRules.Recall(Ready(), RecallOn()));
        }

        [Theory]
        [InlineData("off", RecallRefusal.Off)]
        [InlineData("dead", RecallRefusal.Dead)]
        [InlineData("combat", RecallRefusal.Combat)]
        [InlineData("ship", RecallRefusal.Ship)]
        [InlineData("heavy", RecallRefusal.Overweight)]
        [InlineData("nanload", RecallRefusal.Overweight)]
        [InlineData("short", RecallRefusal.TooShort)]
        [InlineData("soon", RecallRefusal.Cooldown)]
        [InlineData("nolanding", RecallRefusal.NoLanding)]
        public void RecallGatesRefuseInOrder(string why, RecallRefusal expected)
        {
            var f = Ready();
            LongTripSettings s = RecallOn();
            switch (why)
            {
                case "off": s = LongTripSettings.Default; break;
                // Cases that set two faults show the order: dead with combat gives Dead, and
                // combat with a ship gives Combat.
                case "dead": f.Dead = true; f.Combat = true; break;
                case "combat": f.Combat = true; f.OnShip = true; break;
                case "ship": f.OnShip = true; break;
                case "heavy": f.Load = 250f; break;
                // A NaN load is refused as Overweight and does not slip past the weight
                // comparison.
                case "nanload": f.Load = float.NaN; break;
                case "short": f.LegMeters = 100f; break;
                case "soon": f.SecondsSinceLast = 60d; break;
                case "nolanding": f.LandingFound = false; break;
            }
            Assert.Equal(expected, LongTripRules.Recall(f, s));
        }

        // 1000 m from home; a confirmed pair with its entry 30 m away and its exit 20 m from home.
        static PortalTripFacts FarAway() => new PortalTripFacts
        {
            Npc = new PortalPoint(1000f, 30f, 0f), Base = new PortalPoint(0f, 30f, 0f), CargoTeleportable = true,
            BlockingItems = "", SecondsSinceLastTransit = float.PositiveInfinity,
        };

        static PortalTripPair[] Pairs(bool confirmed = true, bool allowsAll = false) => new[]
        {
            new PortalTripPair { Entry = new PortalPoint(970f, 30f, 0f), Exit = new PortalPoint(20f, 30f, 0f), Tag = "home", Confirmed = confirmed, AllowsAllItems = allowsAll },
        };

        [Fact]
        public void AFarCompanionGoesHomeThroughAKnownPortalPair()
        {
            // The entry is 30 m from the companion and the exit 20 m from home. The expected cost
            // of 62 m is far below the 1000 m walk, and 0 is the only pair offered.
            PortalTripChoice c = PortalTripPlanner.BackLeg(Pairs(), FarAway());
            Assert.True(c.ViaPortal);
            Assert.Equal(0, c.Pair);
            Assert.Equal(62f, c.CostMeters, 1);
        }

        [Theory]
        [InlineData("near", PortalTripReason.NotShorter)]
        [InlineData("unconfirmed", PortalTripReason.NoPair)]
        [InlineData("cargo", PortalTripReason.Cargo)]
        [InlineData("boss", PortalTripReason.BossBlocked)]
        [InlineData("soon", PortalTripReason.Interval)]
        public void TheWayHomeIsWalkedWhenThePortalDoesNotServe(string why, PortalTripReason expected)
        {
            var f = FarAway();
            var pairs = Pairs();
            switch (why)
            {
                // At 60 m from home the portal route is not shorter than walking, so the result is
                // NotShorter.
                case "near": f.Npc = new PortalPoint(60f, 30f, 0f); break;
                // An unconfirmed pair is not used at all and reads as NoPair.
                case "unconfirmed": pairs = Pairs(confirmed: false); break;
                case "cargo": f.CargoTeleportable = false; f.BlockingItems = "CopperOre"; break;
                case "boss": f.BossBlocks = true; break;
                case "soon": f.SecondsSinceLastTransit = 5f; break;
            }
            PortalTripChoice c = PortalTripPlanner.BackLeg(pairs, f);
            Assert.False(c.ViaPortal);
            Assert.Equal(expected, c.Reason);
        }

        [Fact]
        public void AnAllowAllPortalCarriesOre()
        {
            var f = FarAway();
            f.CargoTeleportable = false;
            // AllowsAllItems on the pair lets cargo through that is otherwise not teleportable.
            Assert.True(PortalTripPlanner.BackLeg(Pairs(allowsAll: true), f).ViaPortal);
        }
    }
}
