/*
 * Covers the companion's book of observed places and the parsing and gating of map-marker and
 * pointed orders. Sightings are recorded, merged by position, ranked by source and encoded. The
 * book and the codec must be given the same number. The gate's result says whether a refusal is
 * silent and which message key it uses.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreIR
{
    public class PlacesAndOrdersTests
    {
        /// <summary>
        /// Ten million ticks make one second, matching the 100-nanosecond tick of TimeSpan and
        /// DateTime.
        /// </summary>
        const long Second = 10000000L;

        static PlaceSighting Flint(float x, ObservedPlaceCondition condition = ObservedPlaceCondition.Present) => new PlaceSighting
        {
            Kind = ObservedPlaceKind.Flint, Detail = "", X = x, Y = 30f, Z = 100f, Quantity = 2,
            Condition = condition, Loaded = true, Visible = true,
        };

        [Fact]
        public void ASeenPlaceIsRememberedAndSurvivesTheJournal()
        {
            var book = new ObservedPlaceBook(7);
            Assert.Equal(ObservedPlaceChange.Added, book.Record(Flint(10f), ObservedPlaceSource.ObservedByNpc, 80, 5 * Second, out ObservedPlace place));
            Assert.True(place.Valid);

            byte[] blob = ObservedPlaceCodec.Encode(book);
            // TryDecode gets the same 7 the book was made with, and its error text becomes the
            // assertion message if decoding fails.
            Assert.True(ObservedPlaceCodec.TryDecode(blob, 7, out ObservedPlaceBook back, out string error), error);
            Assert.Equal(1, back.Count);
            Assert.Equal(ObservedPlaceKind.Flint, back.Places[0].Kind);
            Assert.Equal(ObservedPlaceCondition.Present, back.Places[0].Condition);
        }

        [Fact]
        public void ASecondSightingRefreshesTheSamePlace()
        {
            var book = new ObservedPlaceBook(7);
            book.Record(Flint(10f), ObservedPlaceSource.ObservedByNpc, 80, 5 * Second, out _);
            // A sighting 0.2 m from the first counts as the same place. The book still holds one
            // entry, Observations becomes 2 and the last time moves to 9 s.
            ObservedPlaceChange change = book.Record(Flint(10.2f), ObservedPlaceSource.ObservedByNpc, 70, 9 * Second, out ObservedPlace place);
            Assert.NotEqual(ObservedPlaceChange.Added, change);
            Assert.Equal(1, book.Count);
            Assert.Equal(2, place.Observations);
            Assert.Equal(9 * Second, place.LastObservedTicks);
        }

        [Fact]
        public void APlayerReportNeverOverridesWhatTheCompanionSaw()
        {
            var book = new ObservedPlaceBook(7);
            book.Record(Flint(10f), ObservedPlaceSource.ObservedByNpc, 80, 5 * Second, out _);
            // A player report of the same spot returns Unchanged and keeps ObservedByNpc, so what
            // the companion saw outranks what it is told.
            Assert.Equal(ObservedPlaceChange.Unchanged, book.Record(Flint(10f), ObservedPlaceSource.GivenByPlayer, 60, 6 * Second, out ObservedPlace place));
            Assert.Equal(ObservedPlaceSource.ObservedByNpc, place.Source);
        }

        [Theory]
        [InlineData(ObservedPlaceCondition.Gone)]
        [InlineData((ObservedPlaceCondition)9)]
        public void SightingsOfGoneOrUnknownConditionAreRejected(ObservedPlaceCondition condition)
        {
            var book = new ObservedPlaceBook(7);
            // Both Gone and the undefined value 9 are Rejected and add no entry.
            Assert.Equal(ObservedPlaceChange.Rejected, book.Record(Flint(10f, condition), ObservedPlaceSource.ObservedByNpc, 80, Second, out _));
            Assert.Equal(0, book.Count);
        }

        [Fact]
        public void CampIsTheLastValidKind()
        {
            Assert.True(ObservedPlaceRules.ValidKind(ObservedPlaceKind.Camp));
            Assert.False(ObservedPlaceRules.ValidKind(ObservedPlaceKind.None));
            // One past Camp is computed through a byte cast, and that value fails just as None
            // does.
            Assert.False(ObservedPlaceRules.ValidKind((ObservedPlaceKind)((byte)ObservedPlaceKind.Camp + 1)));
        }

        [Theory]
        [InlineData("отмечай на карте", DialogueIntentKind.MapMarkersOn)]
        [InlineData("«не ставь метки»", DialogueIntentKind.MapMarkersOff)]
        [InlineData("what did you mark on the map?", DialogueIntentKind.MapMarkerStatus)]
        public void MapMarkerOrdersAreParsed(string typed, DialogueIntentKind kind)
        {
            // Russian and English phrasings both parse, and a phrase wrapped in guillemets still
            // matches. The order's kind is read from result.Intent.
            Assert.True(MapMarkerPhraseParser.TryParse(typed, out DialogueParseResult result));
            Assert.Equal(kind, result.Intent.Kind);
        }

        [Theory]
        [InlineData("отмечай на карте.")]
        [InlineData("собери дерево")]
        [InlineData("")]
        public void OtherLinesAreLeftToTheOtherParsers(string typed)
        {
            // A trailing period, an unrelated harvest order and an empty line all return false,
            // which leaves the line to other parsers.
            Assert.False(MapMarkerPhraseParser.TryParse(typed, out _));
        }

        static PointGateFacts Aiming() => new PointGateFacts
        {
            Enabled = true, HasAim = true, AimDistance = 20f, MaxDistance = 60f, NetworkSolo = true, NpcFound = true,
            DistanceToNpc = 2f, Commander = 5, ObservedPlayer = 5, Owner = true, MemoryReady = true, ClearSight = true,
            Alive = true, ValidState = true,
        };

        [Fact]
        public void ThePointedOrderOfTheCommanderIsLetThrough()
        {
            Assert.True(PointCommandGate.CheckAim(Aiming()).Allowed);
        }

        [Theory]
        [InlineData("dialogue", true, "")]
        [InlineData("nonpc", false, "pointcmd.refuse.no_npc")]
        [InlineData("stranger", false, "cmd.denied.none")]
        [InlineData("toofar", false, "pointcmd.refuse.nothing")]
        public void PointedOrdersAreRefusedOrIgnored(string why, bool silent, string key)
        {
            var f = Aiming();
            switch (why)
            {
                // This case also clears NpcFound, yet it expects a silent refusal with an empty
                // key, so an open dialogue takes precedence over a missing companion. Observer 6
                // differs from commander 5, and an aim of 90 m exceeds MaxDistance 60.
                case "dialogue": f.DialogueOpen = true; f.NpcFound = false; break;
                case "nonpc": f.NpcFound = false; break;
                case "stranger": f.ObservedPlayer = 6; break;
                case "toofar": f.AimDistance = 90f; break;
            }
            PointGateResult r = PointCommandGate.CheckAim(f);
            Assert.False(r.Allowed);
            Assert.Equal(silent, r.Silent);
            Assert.Equal(key, r.RefusalKey);
        }
    }
}
