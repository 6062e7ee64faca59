/*
 * Tests the bring-me errand from end to end. The phrase parser turns a spoken order into a
 * handover intent, the rules gate the request and plan which chests to draw from, and the session
 * steps through fetching, walking back and handing over. Plans either refuse with one reason and
 * no legs, or list legs in visiting order. The session shares a ledger with the caller, so
 * NoteTaken and NoteHand must be called between ticks for it to advance.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreAB
{
    public class BringMeTests
    {
        /// <summary>
        /// The rows below read 50 as the stack size and 2 as the unit weight of this exact Wood
        /// candidate.
        /// </summary>
        static BringMeCandidate Wood(bool exact = true) => new BringMeCandidate("Wood", "Wood", exact, 50, 2f, 150);
        static BringMeChest Chest(string key, float distance, int wood, int reserve = 0, bool verified = true)
            => new BringMeChest(key, distance, reserve, verified, new Dictionary<string, int> { ["Wood"] = wood });

        [Fact]
        public void SpokenOrderBecomesAHandoverRequest()
        {
            // The amount 5 becomes Amount, and the item phrase is packed with mode n into
            // Resource, which TryUnpack splits back.
            Assert.True(BringMePhraseParser.TryParse("принеси 5 дерева из сундука", true, out DialogueParseResult r));
            Assert.True(r.Success);
            Assert.Equal(DialogueIntentKind.ItemHandover, r.Intent.Kind);
            Assert.Equal(5, r.Intent.Amount);
            Assert.True(BringMePhraseParser.TryUnpack(r.Intent.Resource, out string mode, out string phrase));
            Assert.Equal("n", mode);
            Assert.Equal("дерева", phrase);
        }

        [Fact]
        public void PlanTakesFromNearestChestsAboveTheirReserve()
        {
            // The near chest holds 12 with a reserve of 2, so 10 can leave it. The other 10 of the
            // 20 come from the far chest, and the near chest is visited first.
            var plan = BringMeRules.Plan("n", 20, new[] { Wood() },
                new[] { Chest("far", 30f, 100), Chest("near", 5f, 12, reserve: 2) }, 1000f);
            Assert.Equal(BringMeRefusal.None, plan.Refusal);
            Assert.Equal(20, plan.Planned);
            Assert.Equal(new[] { "near", "far" }, new[] { plan.Legs[0].Chest, plan.Legs[1].Chest });
            Assert.Equal(10, plan.Legs[0].Units);
            Assert.Equal(BringMeShort.None, plan.Short);
        }

        /// <summary>
        /// The rows fix the order Off, NoCommander, Danger, TooFar, Busy, NotReady, each also
        /// setting later faults to show the earlier one wins. Against the 60 given, 500 and NaN are
        /// too far and 10 is not.
        /// </summary>
        [Theory]
        [InlineData(false, true, false, 10f, false, true, BringMeRefusal.Off)]
        [InlineData(true, false, true, 10f, true, true, BringMeRefusal.NoCommander)]
        [InlineData(true, true, true, 500f, true, false, BringMeRefusal.Danger)]
        [InlineData(true, true, false, 500f, true, false, BringMeRefusal.TooFar)]
        [InlineData(true, true, false, float.NaN, false, true, BringMeRefusal.TooFar)]
        [InlineData(true, true, false, 10f, true, false, BringMeRefusal.Busy)]
        [InlineData(true, true, false, 10f, false, false, BringMeRefusal.NotReady)]
        [InlineData(true, true, false, 10f, false, true, BringMeRefusal.None)]
        public void GateGivesTheFirstRefusalInHearingOrder(bool enabled, bool local, bool danger, float distance,
            bool busy, bool ready, BringMeRefusal expected)
        {
            var f = new BringMeGateFacts(enabled, local, danger, busy, ready, distance, 60f);
            Assert.Equal(expected, BringMeRules.Gate(f));
        }

        /// <summary>
        /// A chest at 60 is out of reach while 10 is in. Mode one with no amount asks how many, and
        /// room 1 cannot fit a unit weighing 2.
        /// </summary>
        [Theory]
        [InlineData("n", 5, 60f, 100, 1000f, BringMeRefusal.NoChests)]      // chest beyond reach
        [InlineData("n", 5, 10f, 0, 1000f, BringMeRefusal.NotInChests)]
        [InlineData("one", 0, 10f, 100, 1000f, BringMeRefusal.HowMany)]     // stackable, no amount named
        [InlineData("n", 5, 10f, 100, 1f, BringMeRefusal.NoRoom)]           // one unit weighs 2
        public void PlanRefusesWhatCannotBeBrought(string mode, int spoken, float distance, int held, float room,
            BringMeRefusal expected)
        {
            var plan = BringMeRules.Plan(mode, spoken, new[] { Wood() }, new[] { Chest("c", distance, held) }, room);
            Assert.Equal(expected, plan.Refusal);
            Assert.Empty(plan.Legs);
        }

        /// <summary>
        /// In row one, 12 held of 20 is short on stock. In row two, room 16 over weight 2 fits 8,
        /// short on capacity. In row three, all 500 are cut to 150.
        /// </summary>
        [Theory]
        [InlineData("n", 20, 12, 1000f, 12, BringMeShort.Stock)]
        [InlineData("n", 20, 50, 16f, 8, BringMeShort.Capacity)]
        [InlineData("all", 0, 500, 1000f, 150, BringMeShort.Capacity)]     // room for three stacks of 50
        public void ShortPlanSaysWhetherStockOrCapacityCutIt(string mode, int spoken, int held, float room,
            int planned, BringMeShort cut)
        {
            var plan = BringMeRules.Plan(mode, spoken, new[] { Wood() }, new[] { Chest("c", 5f, held) }, room);
            Assert.Equal(planned, plan.Planned);
            Assert.Equal(cut, plan.Short);
        }

        [Fact]
        public void ExactNameWinsOverBetterStockedNearMatch()
        {
            // The chest has 3 Wood but 90 FineWood, and FineWood is listed first but not exact.
            // Wood is still expected for an order of 2.
            var chests = new[] { new BringMeChest("c", 5f, 0, true,
                new Dictionary<string, int> { ["Wood"] = 3, ["FineWood"] = 90 }) };
            var plan = BringMeRules.Plan("n", 2, new[] { new BringMeCandidate("FineWood", "Fine wood", false, 50, 2f, 3), Wood() },
                chests, 1000f);
            Assert.Equal("Wood", plan.Prefab);
        }

        /// <summary>
        /// The third BringMeTick argument is always false in these tests.
        /// </summary>
        static BringMeTick T(float now, bool fetchOver = false, bool inHand = false, float distance = 5f,
            bool newCommand = false, bool danger = false)
            => new BringMeTick(now, newCommand, false, distance, danger, fetchOver, inHand);

        [Fact]
        public void ErrandFetchesReturnsAndHandsOver()
        {
            // The ledger expects 10 units, and the session starts at time 0.
            var s = new BringMeSession(new BringMeLedger(10), 0f, 60f);
            Assert.Equal(BringMeStep.Fetch, s.Tick(T(1f)).Step);
            // Units taken go into the shared ledger between ticks, and Walk follows only once the
            // fetch is reported over.
            Assert.True(s.Ledger.NoteTaken(10));
            Assert.Equal(BringMeStep.Walk, s.Tick(T(2f, fetchOver: true)).Step);
            Assert.Equal(BringMeStep.Hand, s.Tick(T(3f, inHand: true)).Step);
            // Handing all 10 fills the ledger, so the next tick ends as Delivered.
            Assert.True(s.NoteHand(10));
            var end = s.Tick(T(4f, inHand: true));
            Assert.Equal(BringMeStep.End, end.Step);
            Assert.Equal(BringMeEnd.Delivered, end.End);
        }

        /// <summary>
        /// Each row is one tick on a fresh session. At 421 nothing was taken either, yet TimedOut
        /// is expected, so the time-out is checked before NothingTaken, which ends the errand at
        /// 241.
        /// </summary>
        [Theory]
        [InlineData(true, false, 5f, 10f, BringMeEnd.NewOrder)]
        [InlineData(false, false, 90f, 10f, BringMeEnd.CommanderFar)]
        [InlineData(false, true, 5f, 10f, BringMeEnd.Danger)]
        [InlineData(false, false, 5f, 241f, BringMeEnd.NothingTaken)]
        [InlineData(false, false, 5f, 421f, BringMeEnd.TimedOut)]
        public void ErrandEndsForTheFirstReasonThatHolds(bool newCommand, bool danger, float distance, float now,
            BringMeEnd expected)
        {
            var s = new BringMeSession(new BringMeLedger(10), 0f, 60f);
            var d = s.Tick(T(now, distance: distance, newCommand: newCommand, danger: danger));
            Assert.Equal(expected, d.End);
            Assert.Equal(BringMePhase.Done, s.Phase);
        }

        [Fact]
        public void HandoverThatKeepsFailingKeepsTheItemsInPack()
        {
            var s = new BringMeSession(new BringMeLedger(4), 0f, 60f);
            // All four units are taken, then four zero-unit handovers fail in a row, and the
            // errand ends keeping the items.
            s.Ledger.NoteTaken(4);
            s.Tick(T(1f, fetchOver: true, inHand: true));
            for (int i = 0; i < 4; i++) s.NoteHand(0);
            Assert.Equal(BringMeEnd.KeptInPack, s.Tick(T(2f, inHand: true)).End);
        }
    }
}
