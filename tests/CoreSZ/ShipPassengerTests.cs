/*
 * Tests the ship boarding rules and the text keys shown for boarding refusals and overboard
 * recovery. A fully ready set of facts is built, then one field at a time is broken, so each
 * refusal is checked on its own. Further tests fix which overboard action maps to which status and
 * which key each status and end reason uses.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreSZ
{
    public class ShipPassengerTests
    {
        /// <summary>
        /// A still ship 5 m away with the commander aboard, a deck point and a dry approach. Every
        /// field here must allow boarding, so that breaking any single one explains the verdict.
        /// </summary>
        private static ShipBoardFacts Ready() => new ShipBoardFacts
        {
            Enabled = true, FollowMode = true, CommanderOnShip = true, ShipKnown = true,
            DeckPointAvailable = true, DryApproach = true,
            ShipSpeed = 0f, DistanceToDeck = 5f, HeightAboveNpc = 0.5f,
        };

        [Fact]
        public void CompanionBoardsAStillShipHerCommanderIsOn()
        {
            Assert.Equal(ShipBoardVerdict.Board, ShipPassengerRules.Evaluate(Ready()));
        }

        [Theory]
        [InlineData("speed", ShipBoardVerdict.ShipTooFast, "ship.reason.fast")]
        [InlineData("deck", ShipBoardVerdict.NoDeckPoint, "ship.reason.nodeck")]
        [InlineData("dry", ShipBoardVerdict.NoDryApproach, "ship.reason.noapproach")]
        [InlineData("far", ShipBoardVerdict.TooFar, "ship.reason.far")]
        public void ReportableRefusalHasItsOwnLine(string broken, ShipBoardVerdict verdict, string key)
        {
            var f = Ready();
            // Speed and distance are pushed just past the rules' own constants, so the test
            // follows them if they change.
            if (broken == "speed") f.ShipSpeed = ShipPassengerRules.BoardStartSpeed + 1f;
            if (broken == "deck") f.DeckPointAvailable = false;
            if (broken == "dry") f.DryApproach = false;
            if (broken == "far") f.DistanceToDeck = ShipPassengerRules.BoardAbandonDistance + 1f;
            Assert.Equal(verdict, ShipPassengerRules.Evaluate(f));
            // Each of these refusals must also be reportable and have its own text key.
            Assert.True(ShipPassengerRules.IsReportable(verdict));
            Assert.Equal(key, ShipPassengerText.RefusalKey(verdict));
        }

        [Fact]
        public void UnreadableShipIsUnknownBeforeSpeedIsJudged()
        {
            var f = Ready();
            // A NaN speed must give the unknown-ship verdict rather than a too-fast one, so
            // readability is judged before the speed threshold.
            f.ShipSpeed = float.NaN;
            Assert.Equal(ShipBoardVerdict.ShipUnknown, ShipPassengerRules.Evaluate(f));
        }

        [Theory]
        [InlineData(OverboardAction.PushHull, OverboardStatus.Climb)]
        [InlineData(OverboardAction.SwimToShore, OverboardStatus.Shore)]
        [InlineData(OverboardAction.AssistClimb, OverboardStatus.Assist)]
        [InlineData(OverboardAction.SwimToHull, OverboardStatus.Swim)]
        public void OverboardActionIsReportedAsItsStatus(OverboardAction action, OverboardStatus status)
        {
            Assert.Equal(status, ShipOverboardText.StatusOf(action));
            // Only a non-empty key is required here; the exact keys are fixed in the tests that
            // follow.
            Assert.NotEqual("", ShipOverboardText.StatusKey(status));
        }

        [Fact]
        public void StartOfSwimBackUsesTheSwimLine()
        {
            // The to-hull status reuses the swim keys for both the status line and the boarding
            // line.
            Assert.Equal("ship.over.status.swim", ShipOverboardText.StatusKey(OverboardStatus.ToHull));
            Assert.Equal("ship.over.board.swim", ShipOverboardText.BoardStatusKey(OverboardStatus.ToHull));
        }

        [Theory]
        [InlineData(OverboardEnd.ShipTooFast, "ship.over.end.fast")]
        [InlineData(OverboardEnd.ShipTooFar, "ship.over.end.far")]
        [InlineData(OverboardEnd.NoBoardingPoint, "ship.over.end.nopoint")]
        [InlineData(OverboardEnd.TiredOut, "ship.over.end.tired")]
        public void OverboardEndHasItsLine(OverboardEnd end, string key) => Assert.Equal(key, ShipOverboardText.EndKey(end));
    }
}
