/*
 * Checks how the companion builds portals. PortalBuildRules.Decide turns PortalBuildFacts and the
 * pair registry into a verdict, and Record writes a placed portal into PortalPairRegistry, where a
 * field portal opens a pair that a later home portal completes. Between those two steps, PairToAsk
 * together with MarkAsked or Decline controls when the companion proposes the home twin.
 * ChooseDismantle picks only portals held in the registry, and PortalSiteRules ranks candidate
 * sites on rings around an anchor.
 */
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginMZ
{
    public class PortalBuildTests
    {
        /// <summary>
        /// Held copies the bill, so the materials are just sufficient; the default homeMeters of
        /// 500 puts the companion away from base.
        /// </summary>
        static PortalBuildFacts Facts(PortalBuildMode mode, float homeMeters = 500f, string name = "") => new PortalBuildFacts
        {
            Mode = mode, SpokenName = name, PlaceWord = "forest", Ready = true, BuildRight = true, RecipeKnown = true,
            HammerReady = true, HomeKnown = true, HomeMeters = homeMeters, WorkbenchInRange = true, SiteFound = true,
            Held = PortalBuildData.Bill.ToDictionary(p => p.Key, p => p.Value), WorldTags = new List<string>()
        };

        /// <summary>
        /// Every placement is recorded at point (1, 2, 3) at time 100, and Record's result tells
        /// whether the registry accepted it.
        /// </summary>
        static bool Place(PortalPairRegistry registry, in PortalBuildFacts facts, string id, out PortalBuildDecision d)
        {
            d = PortalBuildRules.Decide(in facts, registry);
            return PortalBuildRules.Record(registry, d, id, new PortalPoint(1, 2, 3), 100.0);
        }

        [Fact]
        public void FieldPortalThenTwinAtBaseAfterTheAsk()
        {
            var registry = new PortalPairRegistry();
            Assert.True(Place(registry, Facts(PortalBuildMode.BuildHere), "1:1", out PortalBuildDecision field));
            Assert.Equal((PortalBuildVerdict.Build, PortalEnd.Field, "forest", true), (field.Verdict, field.End, field.Tag, field.NewPair));

            // No ask is offered away from base. At base the open pair 0 is offered, and after
            // MarkAsked at 200 it is not offered again by 300.
            Assert.Equal(-1, PortalBuildRules.PairToAsk(registry, atBase: false, true, true, 200.0));
            int ask = PortalBuildRules.PairToAsk(registry, atBase: true, true, true, 200.0);
            Assert.Equal(0, ask);
            PortalBuildRules.MarkAsked(registry, ask, 200.0);
            Assert.Equal(-1, PortalBuildRules.PairToAsk(registry, true, true, true, 300.0));

            // 10 m from home counts as at base, so the site is a hub. The home portal takes the
            // field portal's tag, closes pair 0 instead of opening a new pair, and is reported
            // unroofed.
            PortalBuildFacts yes = Facts(PortalBuildMode.HomeYes, homeMeters: 10f);
            Assert.Equal(PortalSiteKind.Hub, PortalBuildRules.SiteKind(yes.Mode, PortalBuildRules.AtBase(true, 10f)));
            Assert.True(Place(registry, yes, "2:1", out PortalBuildDecision home));
            Assert.Equal((PortalEnd.Home, "forest", false, true), (home.End, home.Tag, home.NewPair, home.Unroofed));
            Assert.True(registry[0].Complete);
        }

        [Fact]
        public void NoAnswerDeclinesAndAsksNoMore()
        {
            var registry = new PortalPairRegistry();
            Place(registry, Facts(PortalBuildMode.BuildHere), "1:1", out _);
            // HomeNo at base refers to the open pair and is declined. After Decline the pair is
            // never asked about, even at time 99999, and a second no has nothing to confirm.
            PortalBuildDecision no = PortalBuildRules.Decide(Facts(PortalBuildMode.HomeNo, 10f), registry);
            Assert.Equal(PortalBuildVerdict.Decline, no.Verdict);
            PortalBuildRules.Decline(registry, no.PairIndex, 50.0);
            Assert.Equal(-1, PortalBuildRules.PairToAsk(registry, true, true, true, 99999.0));
            Assert.Equal(PortalBuildRefusal.NothingToConfirm, PortalBuildRules.Decide(Facts(PortalBuildMode.HomeNo, 10f), registry).Refusal);
        }

        [Fact]
        public void MissingMaterialsOrHammerGatherFirst()
        {
            PortalBuildFacts facts = Facts(PortalBuildMode.BuildHere);
            // With nothing held and no hammer the verdict is Gather, listing every bill entry as
            // missing.
            facts.Held = new Dictionary<string, int>(); facts.HammerReady = false;
            PortalBuildDecision d = PortalBuildRules.Decide(in facts, new PortalPairRegistry());
            Assert.Equal(PortalBuildVerdict.Gather, d.Verdict);
            Assert.True(d.NeedHammer);
            Assert.Equal(PortalBuildData.Bill.Count, d.Missing.Count);
        }

        [Theory]
        [InlineData("ready", PortalBuildRefusal.NotReady)]
        [InlineData("right", PortalBuildRefusal.NoRight)]
        [InlineData("ship", PortalBuildRefusal.OnShip)]
        [InlineData("site", PortalBuildRefusal.NoSite)]
        [InlineData("home-at-base", PortalBuildRefusal.AlreadyHome)]
        [InlineData("yes-away", PortalBuildRefusal.NotAtBase)]
        [InlineData("yes-nothing", PortalBuildRefusal.NothingToConfirm)]
        public void RefusalsNameTheirCause(string fault, PortalBuildRefusal expected)
        {
            var registry = new PortalPairRegistry();
            if (fault == "yes-away") Place(registry, Facts(PortalBuildMode.BuildHere), "1:1", out _);
            // Only the named fault is set: BuildHome 5 m from home for home-at-base, HomeYes 500 m
            // away with an open pair for yes-away, HomeYes at base with no pair for yes-nothing,
            // and BuildHere otherwise.
            PortalBuildFacts facts = Facts(fault == "home-at-base" ? PortalBuildMode.BuildHome
                : fault.StartsWith("yes") ? PortalBuildMode.HomeYes : PortalBuildMode.BuildHere,
                homeMeters: fault == "home-at-base" || fault == "yes-nothing" ? 5f : 500f);
            facts.Ready = fault != "ready"; facts.BuildRight = fault != "right";
            facts.OnShip = fault == "ship"; facts.SiteFound = fault != "site";
            PortalBuildDecision d = PortalBuildRules.Decide(in facts, registry);
            Assert.Equal((PortalBuildVerdict.Refuse, expected), (d.Verdict, d.Refusal));
            Assert.False(d.Executable);
        }

        [Fact]
        public void TakenTagsAreNumbered()
        {
            var registry = new PortalPairRegistry();
            PortalBuildFacts facts = Facts(PortalBuildMode.BuildHere);
            // The world already uses Forest, so the companion's forest tags are numbered from 2,
            // and the next build takes 3.
            facts.WorldTags = new List<string> { "Forest" };
            Place(registry, facts, "1:1", out PortalBuildDecision first);
            Place(registry, facts, "1:2", out PortalBuildDecision second);
            Assert.Equal(("forest 2", "forest 3"), (first.Tag, second.Tag));
        }

        [Theory]
        [InlineData("", false, 3f, PortalBuildRefusal.None)]
        [InlineData("", false, 20f, PortalBuildRefusal.NoPortalNear)]
        [InlineData("forest", false, 20f, PortalBuildRefusal.None)]
        [InlineData("north", false, 3f, PortalBuildRefusal.NotOurs)]
        [InlineData("lake", false, 3f, PortalBuildRefusal.TagUnknown)]
        [InlineData("forest", false, 500f, PortalBuildRefusal.TooFar)]
        public void DismantleTakesOnlyOurOwnPortal(string name, bool temporary, float away, PortalBuildRefusal expected)
        {
            var registry = new PortalPairRegistry();
            Place(registry, Facts(PortalBuildMode.BuildHere), "1:1", out _);
            // The recorded portal sits at (1, 2, 3) and the query point is moved away along x.
            // With no name, only a portal within reach counts: 3 m yes, 20 m no. A named portal is
            // found at 20 m but not at 500 m; north is a world tag that the registry does not own,
            // and lake is not a known tag.
            PortalBuildRefusal refusal = PortalBuildRules.ChooseDismantle(registry, new PortalPoint(1 + away, 2, 3), name, temporary,
                hasBuild: true, new List<string> { "forest", "north" }, unrecordedNear: false, out int index, out PortalEnd end);
            Assert.Equal(expected, refusal);
            // On success pair 0's field end is chosen; on any refusal the outputs are -1 and None.
            Assert.Equal(expected == PortalBuildRefusal.None ? (0, PortalEnd.Field) : (-1, PortalEnd.None), (index, end));
        }

        [Fact]
        public void SitePickPrefersRoofAtTheHubAndNamesTheBlocker()
        {
            var anchor = new PortalPoint(0, 0, 0);
            // There are twelve candidates per hub ring. All pass every check and only candidate 30
            // is roofed, so the hub pick takes it while a non-hub pick takes the first, 0.
            List<PortalSiteCandidate> ring = PortalSiteRules.Ring(anchor, PortalSiteRules.HubRings, 12);
            Assert.Equal(PortalSiteRules.HubRings.Length * 12, ring.Count);
            for (int i = 0; i < ring.Count; i++)
            {
                PortalSiteCandidate c = ring[i];
                c.Clear = c.Dry = c.Level = c.WardOk = c.WorkbenchInRange = true; c.Buildable = true;
                c.Roofed = i == 30;
                ring[i] = c;
            }
            Assert.Equal(30, PortalSiteRules.Pick(ring, anchor, 14f, hub: true));
            Assert.Equal(0, PortalSiteRules.Pick(ring, anchor, 14f, hub: false));
            // With the ward check failing everywhere, no site is picked and Blocker names Ward as
            // the cause.
            for (int i = 0; i < ring.Count; i++) { PortalSiteCandidate c = ring[i]; c.WardOk = false; ring[i] = c; }
            Assert.Equal(-1, PortalSiteRules.Pick(ring, anchor, 14f, hub: true));
            Assert.Equal(PortalBuildRefusal.Ward, PortalSiteRules.Blocker(ring));
        }
    }
}
