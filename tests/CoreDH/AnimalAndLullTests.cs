/*
 * Tests for the husbandry and idle-fishing rule classes: butchering choices, breeding caps, the
 * feeding job's next step, when an idle companion should fish, and what it does with a catch.
 * Lull() returns facts that the tests expect to allow fishing, so each case changes only what it
 * checks. The lull theory derives its variants with with expressions, leaving the baseline's
 * values untouched.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreDH
{
    public class AnimalAndLullTests
    {
        /// <summary>
        /// Ids run from 1 to n in list order. Each prefab carries the "(Clone)" suffix, while the
        /// species passed to the rules is the plain name "Boar".
        /// </summary>
        static List<AnimalReading> Boars(int n)
        {
            var list = new List<AnimalReading>();
            for (int i = 1; i <= n; i++) list.Add(new AnimalReading(i, "Boar(Clone)", 0, 0, tamed: true, hungry: false));
            return list;
        }

        [Fact]
        public void ButcherOrderKeepsABreedingPair()
        {
            // Asking for 4 of 5 boars takes only 3, the first three ids, because 2 are kept.
            ButcherPlan plan = ButcherRules.Choose(Boars(5), "Boar", ButcherMode.Count, 4, null, hasKnife: true, explicitOrder: true);
            Assert.Equal(ButcherRefusal.None, plan.Refusal);
            Assert.Equal(new List<long> { 1, 2, 3 }, plan.Victims);
            Assert.Equal(2, plan.Kept);
        }

        [Theory]
        [InlineData(2, ButcherMode.Count, true, true, ButcherRefusal.KeepPair)]
        [InlineData(5, ButcherMode.Count, false, true, ButcherRefusal.NoKnife)]
        [InlineData(5, ButcherMode.Count, true, false, ButcherRefusal.NotExplicit)]
        [InlineData(0, ButcherMode.All, true, true, ButcherRefusal.NoneEligible)]
        public void ButcherOrderRefusesWithAReason(int boars, ButcherMode mode, bool knife, bool explicitOrder, ButcherRefusal why)
        {
            // Every refusal must leave Victims empty. With only 2 boars, even a single kill is
            // refused as KeepPair.
            ButcherPlan plan = ButcherRules.Choose(Boars(boars), "Boar", mode, 1, null, knife, explicitOrder);
            Assert.Equal(why, plan.Refusal);
            Assert.Empty(plan.Victims);
        }

        [Theory]
        [InlineData(3, 1, 6, 0, BreedVerdict.Open)]
        [InlineData(4, 2, 6, 0, BreedVerdict.OwnerCap)]
        [InlineData(3, 1, 6, 4, BreedVerdict.StockCap)]
        public void PenRoomDecidesBreeding(int adults, int young, int cap, int stockMax, BreedVerdict expected)
        {
            // 3 adults plus 1 young under a cap of 6 is open, while 4 plus 2 reaches 6 and hits
            // OwnerCap. A stock maximum of 4 against the same 3 plus 1 gives StockCap, and a stock
            // maximum of 0 imposes no stock cap in these rows.
            BreedVerdict v = BreedingRules.Verdict(adults, young, cap, stockMax);
            Assert.Equal(expected, v);
            // Feeding stays allowed for every verdict except OwnerCap, including StockCap.
            Assert.Equal(expected != BreedVerdict.OwnerCap, BreedingRules.FeedAllowed(v));
        }

        [Fact]
        public void FeedJobFetchesFoodWhenItsFirstAnimalIsNoLongerHungry()
        {
            var line = new FeedLine(HusbandryCatalog.ByPrefab("Boar"), "Raspberry");
            line.Animals.AddRange(new long[] { 1, 2 });
            var plan = new FeedPlan();
            plan.Lines.Add(line);
            HusbandryJob job = HusbandryJob.Feed(plan, 0);
            var boars = new Dictionary<long, AnimalReading>
            {
                [1] = new AnimalReading(1, "Boar(Clone)", 0, 0, tamed: true, hungry: false),
                [2] = new AnimalReading(2, "Boar(Clone)", 0, 0, tamed: true, hungry: true),
            };
            // Animal 1 heads the feed line but is not hungry while animal 2 is, and the first step
            // at Now = 1 is expected to be FetchFood.
            Assert.Equal(HusbandryActionKind.FetchFood, job.Step(new HusbandryView { Now = 1, Animals = boars }).Kind);
        }

        /// <summary>
        /// Idle for 90 s with full stamina, 5 bait, a fish stock of 2, water nearby and the
        /// commander close.
        /// </summary>
        static FishingLullFacts Lull() => new FishingLullFacts
        {
            Enabled = true, Granted = true, IdleSeconds = 90, CommanderNear = true, RodReady = true,
            Bait = 5, StaminaFraction = 1, FishStock = 2, WaterNear = true,
        };

        [Fact]
        public void IdleCompanionNearWaterGoesFishing()
        {
            Assert.Equal(FishingLullVerdict.Fish, FishingLullRules.Decide(Lull()));
            Assert.Equal(3, FishingLullRules.CatchGoal(4, 10, 3, 10));
        }

        [Theory]
        [InlineData("threat", FishingLullVerdict.Danger)]
        [InlineData("idle", FishingLullVerdict.NotIdle)]
        [InlineData("bait", FishingLullVerdict.NoBait)]
        [InlineData("stamina", FishingLullVerdict.LowStamina)]
        [InlineData("stock", FishingLullVerdict.StockFull)]
        public void LullRefusesWithTheFirstFailingCheck(string change, FishingLullVerdict expected)
        {
            FishingLullFacts f = Lull();
            // Where possible, each variant also breaks a later check. A threat with no bait still
            // gives Danger, and no bait with 0.1 stamina still gives NoBait. NaN idle time and NaN
            // stamina fail their checks rather than pass, and a stock of -1 gives StockFull.
            f = change switch
            {
                "threat" => f with { Threat = true, Bait = 0 },
                "idle" => f with { IdleSeconds = double.NaN },
                "bait" => f with { Bait = 0, StaminaFraction = 0.1 },
                "stamina" => f with { StaminaFraction = double.NaN },
                _ => f with { FishStock = -1 },
            };
            Assert.Equal(expected, FishingLullRules.Decide(f));
        }

        [Theory]
        [InlineData(8, false, true, FishingCatchUse.Store)]
        [InlineData(1, true, true, FishingCatchUse.Store)]
        [InlineData(2, false, true, FishingCatchUse.Cook)]
        [InlineData(2, false, false, FishingCatchUse.KeepFishing)]
        public void CatchIsStoredCookedOrKept(int inPack, bool overweight, bool cooking, FishingCatchUse expected)
        {
            // 8 fish in the pack are stored even without overweight, and overweight forces storing
            // at 1 fish. With 2 fish, whether cooking is on decides between Cook and KeepFishing.
            Assert.Equal(expected, FishingLullRules.AfterCatch(inPack, overweight, cooking, 0, 5));
        }
    }
}
