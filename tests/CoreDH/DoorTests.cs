/*
 * Tests for door handling: the static door verdict, the stepwise pass session that opens a door,
 * walks through and closes it behind, and the decision made while waiting at a door the commander
 * went through. The pass test drives DoorPassSession like a game loop. It advances Now in 0.1 s
 * steps and flips StateOpen as the door would respond, calling Begin before any Step and feeding
 * frames in time order.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreDH
{
    public class DoorTests
    {
        [Theory]
        [InlineData(false, false, false, false, false, DoorVerdict.NoDoor)]
        [InlineData(true, true, false, false, false, DoorVerdict.AlreadyOpen)]
        [InlineData(true, false, true, false, true, DoorVerdict.WardDenies)]
        [InlineData(true, false, false, true, true, DoorVerdict.NeedsKey)]
        [InlineData(true, false, false, false, true, DoorVerdict.Open)]
        [InlineData(true, false, false, false, false, DoorVerdict.Wait)]
        public void DoorVerdictFollowsItsChecksInOrder(bool present, bool open, bool ward, bool key, bool interactable, DoorVerdict expected)
        {
            // WardKnown mirrors CheckWard and WardAllows is false, so a checked ward always
            // denies. Each later row needs the earlier checks to pass: a present, closed door,
            // then ward before key, then interactability deciding between Open and Wait.
            var f = new DoorFacts
            {
                Present = present, Open = open, CheckWard = ward, WardKnown = ward, WardAllows = false,
                HasKeyItem = key, NpcHasKey = false, Interactable = interactable,
            };
            Assert.Equal(expected, DoorPassRules.Evaluate(f));
        }

        [Fact]
        public void PassageOpensWalksThroughAndClosesBehind()
        {
            var s = new DoorPassSession();
            Assert.True(s.Begin(0f));
            var f = new DoorPassFrame { Now = 0f, Closable = true, NpcPlane = 1f, NpcDistance = 1f, FrontDistance = 0.5f };
            Assert.Equal(DoorPassAction.RequestOpen, s.Step(f).Action);
            f.StateOpen = true;
            // Polls for up to 3 s, until the session reports Passing once the door shows open.
            for (float t = 0.1f; t < 3f && s.Phase != DoorPassPhase.Passing; t += 0.1f) { f.Now = t; s.Step(f); }
            Assert.Equal(DoorPassPhase.Passing, s.Phase);
            // A negative NpcPlane, after the positive starting value, is expected to prompt a
            // close request on the next step.
            f.NpcPlane = -2f;
            f.Now += 0.1f;
            Assert.Equal(DoorPassAction.RequestClose, s.Step(f).Action);
            f.StateOpen = false;
            f.Now += 0.1f;
            s.Step(f);
            Assert.True(s.Closed);
            Assert.Equal(DoorPassPhase.Done, s.Phase);
        }

        [Theory]
        [InlineData(DoorVerdict.NoDoor, 0f, 0f, DoorWaitAction.None)]
        [InlineData(DoorVerdict.Open, 50f, 0f, DoorWaitAction.OpenIt)]
        [InlineData(DoorVerdict.NeedsKey, 10f, 7f, DoorWaitAction.Retry)]
        [InlineData(DoorVerdict.NeedsKey, 10f, 2f, DoorWaitAction.Wait)]
        [InlineData(DoorVerdict.Wait, 45f, 0f, DoorWaitAction.Refuse)]
        public void WaitingAtTheCommandersDoor(DoorVerdict verdict, float waited, float sinceRetry, DoorWaitAction expected)
        {
            var f = new DoorWaitFacts { Verdict = verdict, CommanderBeyond = true, SecondsWaited = waited, SecondsSinceRetry = sinceRetry };
            // NeedsKey retries 7 s after the last retry but waits at 2 s. A Wait verdict is
            // refused after 45 s, and an Open verdict opens the door even after 50 s of waiting.
            Assert.Equal(expected, DoorWaitRules.Decide(in f));
        }
    }
}
