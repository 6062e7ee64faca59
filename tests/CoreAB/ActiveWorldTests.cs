/*
 * Drives ActiveWorldAdmission, ActiveWorldMachine and ActiveWorldTexts with facts built by Ready,
 * where every gate is open, so each test breaks only the conditions it is about. The machine keeps
 * state: successive Evaluate calls with a rising Now move it from Starting to Active, and Running
 * repeats that start-up so that later tests begin from an active trip. The tests then check which
 * admission reason wins when several gates fail, the leash and release distances, degrading after
 * slow frames, and that each reason has an explanation text.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    public class ActiveWorldTests
    {
        /// <summary>
        /// Every flag a trip needs is set, so a test changes only what it means to break; now and
        /// distance feed Now and DistanceToPlayer.
        /// </summary>
        static ActiveWorldFacts Ready(double now = 0, float distance = 100f) => new ActiveWorldFacts
        {
            Now = now, GameSupported = true, IsServer = true, PlayerPresent = true, PlayerAlive = true,
            PlayerIsCommander = true, DistanceToPlayer = distance, GrantStored = true, Task = ActiveWorldTaskKind.Expedition,
            TaskRunning = true, TaskOwnedByCommander = true, TaskNeedsFar = true, NpcAlive = true, NpcExecutor = true,
            HeartbeatFresh = true, HealthFraction = 1f, SmoothedFrameMs = 10f,
        };

        [Fact]
        public void FarTripStartsAndKeepsTheWorldLoaded()
        {
            var settings = new ActiveWorldSettings();
            var m = new ActiveWorldMachine();
            var first = m.Evaluate(Ready(10), settings);
            Assert.Equal(ActiveWorldPhase.Starting, first.Phase);
            Assert.False(first.KeepLoaded);
            var active = m.Evaluate(Ready(11.6), settings);
            Assert.Equal(ActiveWorldPhase.Active, active.Phase);
            Assert.True(active.KeepLoaded);
            Assert.True(active.MayTravelOut);
            Assert.Equal(settings.RingZones, active.RingRadius);
        }

        [Theory]
        [InlineData("faulted", ActiveWorldReason.Faulted)]
        [InlineData("kill", ActiveWorldReason.KillSwitch)]
        [InlineData("peer", ActiveWorldReason.NetworkGame)]
        [InlineData("dead", ActiveWorldReason.PlayerDead)]
        [InlineData("grant", ActiveWorldReason.NoPermission)]
        [InlineData("debug", ActiveWorldReason.DebugTripsDisabled)]
        [InlineData("owner", ActiveWorldReason.TaskNotOwned)]
        public void AdmissionNamesTheGateThatHolds(string broken, ActiveWorldReason expected)
        {
            var f = Ready();
            switch (broken)
            {
                // Where a case also breaks a second gate, the expected reason must win over it, so
                // the assertion proves which reason is reported first, for example Faulted over a
                // kill switch, or KillSwitch over a peer connection.
                case "faulted": f.Faulted = true; f.KillSwitchOff = true; break;
                case "kill": f.KillSwitchOff = true; f.PeerConnections = 1; break;
                case "peer": f.PeerConnections = 1; break;
                case "dead": f.PlayerAlive = false; f.NpcAlive = false; break;
                case "grant": f.GrantStored = false; break;
                case "debug": f.Task = ActiveWorldTaskKind.DebugWalk; break;
                case "owner": f.TaskOwnedByCommander = false; break;
            }
            Assert.Equal(expected, ActiveWorldAdmission.Check(f, new ActiveWorldSettings()));
        }

        [Fact]
        public void DisabledConfigRefusesAndMissingSettingsToo()
        {
            Assert.Equal(ActiveWorldReason.ConfigDisabled, ActiveWorldAdmission.Check(Ready(), new ActiveWorldSettings { Enabled = false }));
            // A null settings object must be treated like a disabled one.
            Assert.Equal(ActiveWorldReason.ConfigDisabled, ActiveWorldAdmission.Check(Ready(), null));
        }

        static ActiveWorldMachine Running(ActiveWorldSettings s)
        {
            var m = new ActiveWorldMachine();
            m.Evaluate(Ready(10), s);
            m.Evaluate(Ready(11.6), s);
            return m;
        }

        [Fact]
        public void PastTheLeashTheCompanionTurnsBackAndPastAQuarterMoreReleases()
        {
            var s = new ActiveWorldSettings { MaxDistanceMeters = 200f };
            var m = Running(s);
            // 220 is past the 200 metre leash but below 250, a quarter more, so the companion
            // turns back instead of releasing.
            var back = m.Evaluate(Ready(12, 220f), s);
            Assert.Equal(ActiveWorldPhase.Returning, back.Phase);
            Assert.True(back.ReturnToCommander);
            Assert.False(back.MayTravelOut);

            // 260 exceeds 250, so the trip ends with TooFar and the world is no longer kept
            // loaded.
            var far = Running(s).Evaluate(Ready(12, 260f), s);
            Assert.Equal(ActiveWorldReason.TooFar, far.Reason);
            Assert.False(far.KeepLoaded);
        }

        [Fact]
        public void SlowFramesDegradeAfterThreeCountedSamples()
        {
            var s = new ActiveWorldSettings();
            var m = Running(s);
            ActiveWorldDecision d = default;
            // Three evaluations with a rising Now and a slow frame time are needed before the
            // machine degrades; the ring radius then drops to 0.
            for (int i = 0; i < 3; i++)
            {
                var f = Ready(12 + i);
                f.SmoothedFrameMs = 40f;   // slower than MinFps 30
                d = m.Evaluate(f, s);
            }
            Assert.Equal(ActiveWorldPhase.Degraded, d.Phase);
            Assert.Equal(ActiveWorldReason.LowFps, d.Reason);
            Assert.Equal(0, d.RingRadius);
        }

        [Fact]
        public void EveryReasonTheMachineGivesHasAnExplanation()
        {
            foreach (ActiveWorldReason r in System.Enum.GetValues(typeof(ActiveWorldReason)))
                if (r != ActiveWorldReason.TaskNotAllowed)
                    Assert.NotEqual("", ActiveWorldTexts.WhyDefault(r, false));
        }
    }
}
