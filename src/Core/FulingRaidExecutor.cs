/*
 * Runs a fuling-village raid as a stage machine that the campaign drives with Begin and then
 * repeated Tick calls. TryVillage may first pick and remember a site, which Begin reuses when the
 * same phase follows. Each Tick reads the body, refreshes the foe picture, lets FulingRaidRules
 * decide whether to go on, retreat or stop, and then runs the handler for the current Stage.
 * Handlers move between Approach, Scout, Fight, Retreat, Rest, Loot and Haul through Enter, and
 * they end the phase through Finish, which stores a terminal progress that every later Tick
 * returns unchanged. All actions and observations go through the IFulingRaidWorld passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The fuling village raid. Walk to a known fuling village and look before going in. Pull one foe
    /// at a time under a short engagement permit, retreat on harm and rest between pulls. Then loot the
    /// fallen and the chests and walk the loot home on foot.
    /// </summary>
    /// <remarks>
    /// The phase ends when the loot is carried home or when a stop ends it, and that stop is spoken.
    /// </remarks>
    public sealed class FulingRaidExecutor : IFulingVillageRaid, ICampaignPhaseExecutor
    {
        public CampaignPhaseKind Kind { get { return CampaignPhaseKind.HuntCreature; } }
        public FulingRaidStage Stage { get; private set; }
        public bool Active { get { return begun && !terminal.HasValue; } }
        public string Location { get { return site.Location ?? ""; } }
        public string StatusLine { get { return lastLine; } }
        /// <summary>
        /// Sums the five per-role slots of the kills array, which Observe fills by the FulingRole
        /// of each foe it sees die.
        /// </summary>
        public int Kills { get { return kills[0] + kills[1] + kills[2] + kills[3] + kills[4]; } }
        public int KillsOf(FulingRole role) { return kills[(int)role]; }
        public int ChestsOpened { get { return chestsOpened; } }
        public int Retreats { get { return retreats; } }
        public int Target { get { return target; } }
        public RaidLiveView LiveView { get { return live; } }
        /// <summary>
        /// Counts only what was added to the phase item since Begin, never below zero. With 7 at
        /// Begin and 4 now, Gained is 0, not -3.
        /// </summary>
        public int Gained { get { return Math.Max(0, world.Count(item) - startCount); } }
        public int ScrapTaken { get { return scrapTaken; } }

        public FulingRaidExecutor(IFulingRaidWorld world,
            Func<string, string, string, string> translate = null,
            Func<string, string> name = null,
            FulingRaidRunPolicy policy = null)
        {
            // The world is the only way the executor acts or observes, so it is required.
            // Translate, name and policy may be null, and a missing policy falls back to its
            // defaults.
            if (world == null) throw new ArgumentNullException("world");
            this.world = world;
            this.translate = translate;
            this.name = name;
            this.policy = policy ?? new FulingRaidRunPolicy();
        }

        /// <summary>
        /// Whether an orc village site is recallable and eligible for this phase. Does not claim the phase.
        /// </summary>
        /// <remarks>
        /// The chosen site is remembered as pending so that a following Begin for the same phase uses it.
        /// </remarks>
        public bool TryVillage(CampaignPhase phase, CampaignContext context, out string location)
        {
            // Location starts as "" so every false return leaves a defined out value.
            location = "";
            if (phase == null || context == null) return false;
            if (phase.Kind != CampaignPhaseKind.HuntCreature || !PlainsCreatureTable.IsFuling(phase.Primary)) return false;
            KnowledgeBase kbase = context.KnowledgeAs<IGameKnowledge>()?.Base;
            if (kbase == null) return false;
            if (!TrySite(context, kbase, out RaidSite best)) return false;
            // The pending triple is kept across Reset, so a Begin for a phase with the same Key
            // reuses this site without searching again.
            pendingKey = Key(phase);
            pendingSite = best;
            pendingLocation = best.Location;
            location = best.Location;
            return true;
        }

        /// <summary>
        /// Builds the identity that TryVillage and Begin compare. Index 2 and amount 30 give "2|" +
        /// Primary + "|" + Item + "|30", so a phase with another amount or item never picks up a
        /// pending site meant for a different one.
        /// </summary>
        static string Key(CampaignPhase phase)
        {
            return phase.Index.ToString(CultureInfo.InvariantCulture) + "|" + phase.Primary + "|" + phase.Item +
                   "|" + phase.Amount.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Whether a known location id is a fuling village. Cached.</summary>
        bool IsSite(KnowledgeBase knowledge, string location)
        {
            // An empty id is never a site and is not cached.
            if (string.IsNullOrEmpty(location)) return false;
            if (!siteCache.TryGetValue(location, out bool cached))
            {
                cached = FulingVillageModel.FromKnowledge(knowledge, location).IsFulingSite;
                // The cache stops growing at 256 entries. Ids seen after that are judged again on
                // every call instead of being stored.
                if (siteCache.Count < 256) siteCache[location] = cached;
            }
            return cached;
        }

        /// <summary>
        /// One known fuling village, local and within budget: a village whose chests hold black metal scrap
        /// wins, then the nearest.
        /// </summary>
        bool TrySite(CampaignContext ctx, KnowledgeBase knowledge, out RaidSite best)
        {
            // The shared sites list is refilled on each call. If the world throws, the search goes
            // on with only the blackboard entries.
            best = default(RaidSite);
            sites.Clear();
            try { world.KnownSites(sites); }
            catch (Exception) { sites.Clear(); }
            // Locations remembered on the blackboard join the sites the world knows.
            foreach (CampaignBlackboard.Entry entry in ctx.Board.Entries)
            {
                // Only known points stored under "loc." keys count, and blackboard entries are
                // added only while fewer than 64 sites are listed.
                if (!entry.Key.StartsWith("loc.", StringComparison.Ordinal) || !entry.Point.Known || sites.Count >= 64) continue;
                // Strips the four-character "loc." prefix. The rest is compared with each
                // knowledge location id after CampaignBoardKeys.Normalize, and the first match
                // supplies the real id.
                string boardKey = entry.Key.Substring(4);
                foreach (KbLocation location in knowledge.Locations)
                {
                    if (CampaignBoardKeys.Normalize(location.Id) != boardKey) continue;
                    sites.Add(new RaidSite { Location = location.Id, Point = entry.Point });
                    break;
                }
            }
            // Distances are measured from home when home is known, otherwise from the companion's
            // current position.
            CampaignPoint origin = ctx.Base.Known ? ctx.Base : ctx.Position;
            // The distance budget applies only when a positive MaxDistanceFromBase is set and home
            // is known. Otherwise every site passes.
            float budget = ctx.Budget != null && ctx.Budget.MaxDistanceFromBase > 0f && ctx.Base.Known
                ? ctx.Budget.MaxDistanceFromBase : float.PositiveInfinity;
            bool chosen = false;
            int bestTry = int.MaxValue;
            float bestDistance = float.PositiveInfinity;
            foreach (RaidSite candidate in sites)
            {
                RaidSite site = candidate;
                if (!site.Point.Known || !IsSite(knowledge, site.Location)) continue;
                if (ctx.Base.Known && site.Point.DistanceTo(ctx.Base) > budget) continue;
                // A site ranks 0 when its knowledge lists a chest whose table contains black metal
                // scrap, else 1. The lower rank wins before distance, so a scrap site 300 m away
                // beats a plain site 100 m away.
                int proven = FulingVillageModel.FromKnowledge(knowledge, site.Location).Loot.Exists(
                    (VillageLoot l) => l.Kind == VillageLootKind.Chest && l.Table.Contains("BlackMetalScrap")) ? 0 : 1;
                // Without a known origin every distance is 0, so among equal ranks the first
                // listed site is kept.
                float distance = origin.Known ? site.Point.DistanceTo(origin) : 0f;
                if (!chosen || proven < bestTry || (proven == bestTry && distance < bestDistance))
                {
                    best = site;
                    bestTry = proven;
                    bestDistance = distance;
                    chosen = true;
                }
            }
            return chosen;
        }

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            // Each Begin starts from a clean state. Only the pending site and the site cache
            // survive Reset.
            Reset();
            // begun is set before the checks below, so a Begin that fails is still seen as begun,
            // and its stored terminal result is what later Ticks return.
            begun = true;
            if (phase == null || context == null)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent,
                    "raid begun without a phase or a context"));
            if (phase.Kind != Kind)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent,
                    "raid executor got phase kind " + phase.Kind));
            this.phase = phase;
            this.context = context;
            kb = context.KnowledgeAs<IGameKnowledge>()?.Base;
            if (kb == null)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge,
                    "no knowledge base: the village cannot be judged"));
            // Reuses the site from TryVillage only when the phase key matches and the pending site
            // has a known point. Otherwise it searches again.
            if (pendingKey == Key(phase) && pendingLocation.Length > 0 && pendingSite.Point.Known)
            {
                site = pendingSite;
            }
            else if (!TrySite(context, kb, out site))
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation,
                    "no known fuling village"));
            }
            model = FulingVillageModel.FromKnowledge(kb, site.Location);
            if (!model.IsFulingSite)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge,
                    site.Location + " is no fuling site"));
            // A positive, finite site radius is clamped into the policy's MinRadius to MaxRadius
            // range. Anything else takes DefaultRadius.
            radius = site.Radius > 0f && PlainsCombatMath.Finite(site.Radius)
                ? Math.Max(policy.MinRadius, Math.Min(policy.MaxRadius, site.Radius)) : policy.DefaultRadius;
            fit = FulingRaidSelf.From(context, 60f);
            // When the blackboard holds a kill goal for the primary creature, ordered is true, and
            // it is passed to FulingRaidLive.Choose on every pick.
            ordered = HuntKillTally.Goal(context.Board, phase.Primary) > 0;
            // An empty phase item falls back to black metal scrap, and Gained, Complete and the
            // chest take all count this item.
            item = phase.Item.Length > 0 ? phase.Item : "BlackMetalScrap";
            wanted.Add(item);
            foreach (CampaignNeed need in phase.Wants)
                if (need != null && need.Id.Length > 0 && !wanted.Contains(need.Id)) wanted.Add(need.Id);
            // Scrap is always in the wanted list, so drops and chests of scrap are taken even when
            // the phase asks for something else.
            if (!wanted.Contains("BlackMetalScrap")) wanted.Add("BlackMetalScrap");
            // Extras are the wanted ids other than the main item, and TakeFromChest receives them
            // as secondary items.
            foreach (string id in wanted) if (id != item) extras.Add(id);
            // Amount is held between 1 and 100000, so Fraction never divides by zero. An amount of
            // 0 becomes 1 and 250000 becomes 100000.
            amount = Math.Max(1, Math.Min(100000, phase.Amount));
            baseDone = Math.Max(0, Math.Min(100000, phase.AmountDone));
            // Baseline for Gained. Items the companion already carries at Begin do not count as
            // raid loot.
            startCount = world.Count(item);
            deathsAtBegin = context.DeathCount;
            if (baseDone >= amount)
                return Finish(CampaignPhaseProgress.Done(
                    "already confirmed " + baseDone + "/" + amount + " " + item, baseDone));
            // Night blocks a start away from home. At home the raid may begin, and the live rules
            // judge night later.
            if (context.IsNight && !fit.AtHome)
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Night,
                    "no village raid at night: waiting for dawn", true));
            }
            RaidSelf self = world.Self();
            // The approach target is a point on the village edge seen from the body, or from the
            // context position when the body reading is invalid. It does not aim at the centre.
            edge = FulingRaidLive.EdgePoint(site.Point, self.Valid ? self.Point : context.Position, radius, policy.EdgeMeters, 0f);
            Enter(FulingRaidStage.Approach, Say("plains.raid.approach", Name(site.Location)));
            return Running("approach " + site.Location + " " + site.Point);
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            // LastTickAt is updated even after the phase has ended.
            double now = world.Now;
            LastTickAt = now;
            // Once Finish has run, every Tick returns the same stored result and acts no more.
            if (terminal.HasValue) return terminal.Value;
            if (!begun || context == null || phase == null || model == null)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent,
                    "raid ticked before begin", true));
            RaidSelf self = world.Self();
            if (!self.Valid) return Running("waiting for the body");
            // Deaths count those since Begin plus one when the body is dead right now.
            int deaths = Math.Max(0, context.DeathCount - deathsAtBegin) + (self.Dead ? 1 : 0);
            // The foe picture is refreshed at most once per ObserveInterval, and never while
            // hauling.
            if (Stage != FulingRaidStage.Haul && now - observedAt >= policy.ObserveInterval) Observe(self, now);
            // A companion carrying the loot home is done with the village: only a death still stops the haul.
            FulingRaidRules.LiveVerdict verdict = FulingRaidRules.During(LiveFit(self, false),
                FulingRaidLive.LiveFacts(live, self, context.IsNight, deaths), out FulingRaidReason reason);
            // During the haul every verdict except a stop for deaths becomes Continue, so neither
            // night, a retreat nor another stop turns the companion back.
            if (Stage == FulingRaidStage.Haul && (verdict != FulingRaidRules.LiveVerdict.Stop || reason != FulingRaidReason.Deaths))
                verdict = FulingRaidRules.LiveVerdict.Continue;
            if (verdict == FulingRaidRules.LiveVerdict.Stop)
            {
                if (reason == FulingRaidReason.Deaths)
                {
                    // A death releases the permit, retreat and movement before the phase fails.
                    Release();
                    return Finish(CampaignPhaseProgress.Failed(CampaignBlock.Dead,
                        "the companion died in the raid of " + site.Location, false, Fraction(), DoneNow()));
                }
                return Leave(reason, self, now);
            }
            // A Retreat verdict switches the stage here, so the switch below runs RetreatStep on
            // the same tick.
            if (verdict == FulingRaidRules.LiveVerdict.Retreat && Stage != FulingRaidStage.Retreat)
                EnterRetreat(reason, self, now);
            switch (Stage)
            {
                case FulingRaidStage.Approach: return Approach(self, now);
                case FulingRaidStage.Scout: return Scout(self, now);
                case FulingRaidStage.Fight: return Fight(self, now);
                case FulingRaidStage.Retreat: return RetreatStep(self, now);
                case FulingRaidStage.Rest: return Rest(self, now);
                case FulingRaidStage.Loot: return Loot(self, now);
                case FulingRaidStage.Haul: return Haul(self, now);
                default: return Running("raid " + Stage);
            }
        }

        public void Cancel(string reason)
        {
            // Release only runs for a phase still in progress. A finished phase has already
            // released in its own path or needs none.
            if (begun && !terminal.HasValue) Release();
            begun = false;
            Stage = FulingRaidStage.Idle;
        }

        public bool IsSafeToLeave()
        {
            // The phase may be left any time it is inactive, or outside Fight and Retreat while no
            // foe is engaged.
            return !Active || (Stage != FulingRaidStage.Fight && Stage != FulingRaidStage.Retreat && live.Engaged == 0);
        }

        CampaignPhaseProgress Approach(RaidSelf self, double now)
        {
            // Being engaged on the way drops the approach and fights at once.
            if (live.Engaged > 0)
            {
                world.StopMoving();
                Enter(FulingRaidStage.Fight, Say("plains.raid.fight", Kills, live.Engaged));
                return Running("attacked on the way: fighting");
            }
            float edgeDistance = self.Point.DistanceTo(edge);
            float atDistance = self.Point.DistanceTo(site.Point);
            // Arrival is reaching within ArriveMeters of the edge point, or coming within the
            // radius plus half of EdgeMeters of the centre from any side.
            if (edgeDistance <= policy.ArriveMeters || atDistance <= radius + policy.EdgeMeters * 0.5f)
            {
                world.StopMoving();
                Enter(FulingRaidStage.Scout, Say("plains.raid.scout.look", Name(site.Location)));
                return Running("at the edge of " + site.Location);
            }
            // Stuck arms its deadline on the first call after each Enter, because Enter sets the
            // deadline to 0.
            if (Stuck(edgeDistance, now))
            {
                Release();
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoWorkableRoute,
                    "no way to the fuling village " + site.Location + " (" + Math.Round(edgeDistance) + " m left)",
                    true, Fraction(), DoneNow()));
            }
            // No move order is given while the body is defending. Running is asked for only when
            // far away and the stamina ratio is above ResumeStamina.
            if (!self.Defending)
                world.MoveTo(edge, policy.ArriveMeters * 0.5f, edgeDistance > policy.RunMeters && self.StaminaRatio > policy.ResumeStamina);
            return Running("walking to " + site.Location + ": " + Math.Round(edgeDistance) + " m");
        }

        CampaignPhaseProgress Scout(RaidSelf self, double now)
        {
            world.StopMoving();
            // The companion stands still for ScoutSeconds after entering Scout, giving Observe
            // time to read the village.
            if (now - stageAt < policy.ScoutSeconds) return Running("looking at " + site.Location);
            // LiveFit with full set judges the village as if at full health, so a wounded
            // companion is not turned away only by its current health.
            FulingRaidReason reason = FulingRaidLive.Fit(live, LiveFit(self, true));
            if (reason != FulingRaidReason.None) { return Leave(reason, self, now); }
            Say("plains.raid.scout", live.Fighters, live.Archers, live.Berserkers, live.Shamans, live.Starred);
            if (live.OverTemplate > 0) Say("plains.raid.over", live.OverTemplate);
            // Say has just set lastLine, and passing that same string makes Enter skip showing it
            // a second time.
            Enter(FulingRaidStage.Fight, lastLine);
            return Fight(self, now);
        }

        CampaignPhaseProgress Fight(RaidSelf self, double now)
        {
            // A non-zero target means a permitted foe is already being fought, and this block
            // keeps or drops that fight before a new pick.
            if (target != 0)
            {
                // Observe sets targetKilled. The permit is then withdrawn and the code goes on to
                // pick the next foe on this tick.
                if (targetKilled)
                {
                    world.RevokePermit();
                    target = 0;
                    targetKilled = false;
                }
                else
                {
                    int targetIndex = IndexOf(target);
                    // seenTargetAt only advances while the target is in the foe list, so a target
                    // absent for more than LostSeconds is given up.
                    if (targetIndex >= 0) seenTargetAt = now;
                    if (targetIndex < 0 && now - seenTargetAt > policy.LostSeconds)
                    {
                        world.RevokePermit();
                        target = 0;
                    }
                    else
                    {
                        // A single pull that lasts longer than MaxFightSeconds counts as too
                        // strong and becomes a retreat.
                        if (now - fightSince > policy.MaxFightSeconds)
                        {
                            EnterRetreat(FulingRaidReason.PullTooStrong, self, now);
                            return Running("the fight did not end: retreating");
                        }
                        // The permit is renewed every PermitRenewSeconds with a fresh lease, so it
                        // stays alive only while this code keeps ticking.
                        if (now - permitAt >= policy.PermitRenewSeconds)
                        {
                            world.Permit(target, policy.PermitLeaseSeconds);
                            permitAt = now;
                        }
                        // The body only closes in while the target has not yet aggroed. Once it
                        // has, the movement is left alone. It stops at 80% of the engage range of
                        // its weapon, the bow range when it holds a bow with arrows.
                        if (targetIndex >= 0 && foes[targetIndex].State != FoeState.Aggro && !self.Defending)
                        {
                            float engage = self.HasBow && self.Ammo > 0 ? policy.BowEngageMeters : policy.MeleeEngageMeters;
                            if (foes[targetIndex].Distance > engage)
                                world.MoveTo(foes[targetIndex].Point, engage * 0.8f, false);
                            else world.StopMoving();
                        }
                        return Running("fighting " + (targetIndex >= 0 ? foes[targetIndex].Prefab : "?") + " (" + Kills + " down)", Fraction());
                    }
                }
            }
            // Between pulls, low health or stamina below half of ResumeStamina sends the companion
            // to rest, but only when nothing is engaged.
            if (live.Engaged == 0 && (self.HealthRatio < policy.ResumeHealth || self.StaminaRatio < policy.ResumeStamina * 0.5f))
            {
                world.StopMoving();
                Enter(FulingRaidStage.Rest, Say("plains.raid.rest", Pct(self.HealthRatio)));
                return Running("resting between pulls");
            }
            // A bow counts for pulling only with at least 20 arrows, stricter than the
            // at-least-one-arrow rule used for the engage range.
            RaidPick pick = FulingRaidLive.Choose(village, self.X, self.Z, self.HasBow && self.Ammo >= 20,
                LiveFit(self, false), ordered, kb);
            if (pick.Kind != RaidPickKind.None)
            {
                RaidFoe chosen = village[pick.Index];
                // A refused permit leaves the target unset, and the pick is tried again on the
                // next tick.
                if (!world.Permit(chosen.Id, policy.PermitLeaseSeconds))
                    return Running("the target cannot be taken now");
                target = chosen.Id;
                targetKilled = false;
                fightSince = now;
                permitAt = now;
                seenTargetAt = now;
                if (pick.Kind == RaidPickKind.Pull)
                    Say("plains.raid.pull", Name(chosen.Prefab), pick.Joiners);
                else Say("plains.raid.fight", Kills, live.Engaged);
                return Running((pick.Kind == RaidPickKind.Pull ? "pulling " : "fighting ") + chosen.Prefab +
                    " (+" + pick.Joiners + ")", Fraction());
            }
            // The village counts as cleared when no harmful foe is left, or when the only harmful
            // ones are raised archers and the companion cannot shoot back.
            if (live.Harmful == 0 || (live.Harmful == live.RaisedArchers && (!self.HasBow || self.Ammo <= 0)))
            {
                if (live.Harmful > 0) Say("plains.warn.archers");
                Enter(FulingRaidStage.Loot, Say("plains.raid.loot", ChestCount()));
                return Running("village cleared: looting");
            }
            // While foes are engaged but none can be picked, the stage holds and movement is left
            // alone.
            if (live.Engaged > 0) return Running("holding: the stack fights what is on me");
            // When the only pulls were too heavy, the companion rests to FullHealth instead of
            // ResumeHealth, and the restFull flag tells Rest which of the two limits to use.
            if (pick.TooHeavy > 0 && self.HealthRatio < policy.FullHealth)
            {
                world.StopMoving();
                restFull = true;
                Enter(FulingRaidStage.Rest, Say("plains.raid.rest", Pct(self.HealthRatio)));
                return Running("resting to full health before a heavy pull");
            }
            // Each failed search for a pull moves the edge point round by RepositionDegrees. After
            // MaxRepositions the raid gives up with PullTooStrong.
            if (++repositions <= policy.MaxRepositions)
            {
                edge = FulingRaidLive.EdgePoint(site.Point, self.Point, radius, policy.EdgeMeters, policy.RepositionDegrees);
                Enter(FulingRaidStage.Approach, Say("plains.raid.reposition", pick.Crowded + pick.TooHeavy));
                return Running("no single pull from here: moving round the village");
            }
            return Leave(FulingRaidReason.PullTooStrong, self, now,
                Say("plains.raid.nopull", Math.Max(1, pick.Crowded + pick.TooHeavy)));
        }

        CampaignPhaseProgress RetreatStep(RaidSelf self, double now)
        {
            float atDistance = self.Point.DistanceTo(site.Point);
            // The retreat request is renewed on every tick while foes are engaged, since it is
            // leased for only RetreatLeaseSeconds.
            if (live.Engaged > 0) world.RequestRetreat(policy.RetreatLeaseSeconds);
            // The retreat ends once the companion is free of foes and at least radius plus
            // EdgeMeters from the centre, or after RetreatSeconds have passed in any case.
            if ((live.Engaged == 0 && atDistance >= radius + policy.EdgeMeters) || now - stageAt > policy.RetreatSeconds)
            {
                world.ClearRetreat();
                world.StopMoving();
                Enter(FulingRaidStage.Rest, Say("plains.raid.rest", Pct(self.HealthRatio)));
                return Running("out of the village: resting");
            }
            if (!self.Defending) world.MoveTo(retreatPoint, policy.ArriveMeters, true);
            return Running("retreating from " + site.Location);
        }

        CampaignPhaseProgress Rest(RaidSelf self, double now)
        {
            // Foes reaching the resting companion turn the rest into a fight on the same tick.
            if (live.Engaged > 0)
            {
                Enter(FulingRaidStage.Fight, Say("plains.raid.fight", Kills, live.Engaged));
                return Fight(self, now);
            }
            world.StopMoving();
            if (self.HealthRatio >= (restFull ? policy.FullHealth : policy.ResumeHealth) && self.StaminaRatio >= policy.ResumeStamina)
            {
                restFull = false;
                // Going back is allowed only while retreats do not exceed MaxRetreats. With a
                // maximum of 3, the fourth retreat ends the raid after its rest.
                if (retreats > policy.MaxRetreats)
                    return Leave(FulingRaidReason.PullTooStrong, self, now,
                        Say("plains.raid.tired", retreats));
                // The new edge point is taken from where the companion rested, with no rotation,
                // so the next approach starts from the side it is on.
                edge = FulingRaidLive.EdgePoint(site.Point, self.Point, radius, policy.EdgeMeters, 0f);
                Enter(FulingRaidStage.Approach, Say("plains.raid.approach", Name(site.Location)));
                return Running("rested: back to the village");
            }
            // A rest longer than RestMaxSeconds that does not reach the needed health blocks the
            // phase and releases the world state.
            if (now - stageAt > policy.RestMaxSeconds)
            {
                Release();
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NotReady,
                    "health " + Pct(self.HealthRatio) + "% after " + policy.RestMaxSeconds +
                    " s of rest: food or healing first", true, Fraction(), DoneNow()));
            }
            return Running("resting before the next pull (" + Pct(self.HealthRatio) + "%)");
        }

        CampaignPhaseProgress Loot(RaidSelf self, double now)
        {
            if (live.Engaged > 0)
            {
                world.StopMoving();
                Enter(FulingRaidStage.Fight, Say("plains.raid.fight", Kills, live.Engaged));
                return Fight(self, now);
            }
            // Looting has one overall time limit, LootSeconds, counted from entering Loot. After
            // that, or when the pack is full, the haul starts.
            if (now - stageAt > policy.LootSeconds) return StartHaul(self, now);
            if (Full(self)) return StartHaul(self, now);
            // Kill points are handled in order, and killPointIndex moves on only when a point
            // shows no wanted drop that may still be tried.
            while (killPointIndex < killPoints.Count)
            {
                // No drop search starts until DropSettleSeconds after the last kill, so drops that
                // have not appeared yet are not missed.
                if (now - lastKillAt < policy.DropSettleSeconds) return Running("waiting for the fallen to drop their loot");
                drops.Clear();
                world.ObserveDrops(killPoints[killPointIndex], policy.DropRadius, drops);
                int nearest = -1;
                float nearestDistance = float.PositiveInfinity;
                for (int i = 0; i < drops.Count; i++)
                {
                    HuntDropSighting sighting = drops[i];
                    if (!sighting.Valid || !wanted.Contains(sighting.Item)) continue;
                    // Each drop id is tried at most DropAttempts times, so a pile that will not be
                    // picked up cannot hold the loop forever.
                    if (dropTries.TryGetValue(sighting.Id, out int tries) && tries >= policy.DropAttempts) continue;
                    if (sighting.Distance < nearestDistance) { nearest = i; nearestDistance = sighting.Distance; }
                }
                if (nearest < 0)
                {
                    killPointIndex++;
                    continue;
                }
                HuntDropSighting pile = drops[nearest];
                if (pile.Distance > policy.PickupReach)
                {
                    world.MoveTo(pile.Point, policy.PickupReach * 0.5f, false);
                    return Running("walking to " + pile.Item);
                }
                world.StopMoving();
                HuntPickupResult attempt = world.Pickup(pile.Id);
                // No room in the pack ends looting at once and starts the haul.
                if (attempt.NoRoom) return StartHaul(self, now);
                if (attempt.Attempted)
                    dropTries[pile.Id] = (dropTries.TryGetValue(pile.Id, out int before) ? before : 0) + 1;
                // Only accepted pickups of scrap add to ScrapTaken, by the rise in count. A pickup
                // taking the count from 4 to 9 adds 5.
                if (attempt.Accepted && attempt.After > attempt.Before && attempt.Item == "BlackMetalScrap")
                    scrapTaken += attempt.After - attempt.Before;
                return Running("picking up " + pile.Item);
            }
            // Without the right to open containers the companion goes home with what it picked up.
            if (context == null || !context.Has(CampaignRights.Containers))
            {
                chestRefused = true;
                return StartHaul(self, now);
            }
            // A chestId of 0 means no chest is being worked on. Enter also sets it to 0 when
            // entering Loot.
            if (chestId == 0)
            {
                chests.Clear();
                world.ObserveChests(site.Point, radius + policy.EdgeMeters, ChestPrefabs(), chests);
                int chosen = -1;
                float best = float.PositiveInfinity;
                for (int i = 0; i < chests.Count; i++)
                {
                    RaidChest candidate = chests[i];
                    if (handledChests.Contains(candidate.Id) || !candidate.Takeable) continue;
                    // Empty chests get 1000 added to their score, so any non-empty chest under
                    // 1000 m farther away is chosen first.
                    float score = candidate.Distance + (candidate.Empty ? 1000f : 0f);
                    if (score < best) { chosen = i; best = score; }
                }
                if (chosen < 0) return StartHaul(self, now);
                // When even the best choice is empty, every observed chest is marked handled and
                // the haul starts.
                if (chests[chosen].Empty)
                {
                    foreach (RaidChest taken in chests) handledChests.Add(taken.Id);
                    return StartHaul(self, now);
                }
                chestId = chests[chosen].Id;
                chestSince = now;
                chestCounted = false;
            }
            int current = -1;
            for (int i = 0; i < chests.Count; i++) if (chests[i].Id == chestId) { current = i; break; }
            // The chest is dropped when it is no longer observed or when ChestSeconds pass without
            // loot. Loot sets chestSince again and so extends the time.
            if (current < 0 || now - chestSince > policy.ChestSeconds)
            {
                handledChests.Add(chestId);
                chestId = 0;
                return Running("chest given up");
            }
            RaidChest target = chests[current];
            float toChest = self.Point.DistanceTo(target.Point);
            if (toChest > policy.ChestReach)
            {
                world.MoveTo(target.Point, policy.ChestReach * 0.6f, false);
                return Running("walking to a chest (" + Math.Round(toChest) + " m)");
            }
            world.StopMoving();
            DungeonTakeResult attemptChest = world.TakeFromChest(chestId, item, extras);
            // An attempt not made yet means the chest is still opening. The stage waits without
            // counting it.
            if (!attemptChest.Attempted)
            {
                return Running("opening a chest");
            }
            string what = string.IsNullOrEmpty(attemptChest.Taken) ? item : attemptChest.Taken;
            if (attemptChest.After > attemptChest.Before)
            {
                if (what == "BlackMetalScrap") scrapTaken += attemptChest.After - attemptChest.Before;
                // chestCounted makes each chest add at most one to ChestsOpened, however many
                // takes it gives.
                if (!chestCounted)
                {
                    chestsOpened++;
                    chestCounted = true;
                }
                chestSince = now;
            }
            // The chest is finished when it is depleted, when the take could not be verified, or
            // when the count did not rise.
            if (attemptChest.Depleted || (!attemptChest.Verified || attemptChest.After <= attemptChest.Before))
            {
                // A verified take that gained nothing from a chest that is not depleted sets
                // chestRefused, and StartHaul then speaks the chest-rights line.
                if (!attemptChest.Depleted && attemptChest.After <= attemptChest.Before && attemptChest.Verified)
                    chestRefused = true;
                if (attemptChest.Depleted && !chestCounted) { chestsOpened++; chestCounted = true; }
                handledChests.Add(chestId);
                chestId = 0;
                // After each finished chest a fresh body reading is checked for a full pack before
                // the next chest is chosen.
                if (Full(world.Self())) return StartHaul(self, now);
            }
            return Running("looting chests (" + chestsOpened + ")");
        }

        CampaignPhaseProgress StartHaul(RaidSelf self, double now)
        {
            world.StopMoving();
            List<KeyValuePair<string, int>> carried = new List<KeyValuePair<string, int>>();
            // The haul summary lists every wanted id the companion holds, not only what the raid
            // added.
            foreach (string id in wanted)
            {
                int count = world.Count(id);
                if (count > 0) carried.Add(new KeyValuePair<string, int>(id, count));
            }
            RaidHaul haul = RaidHaul.Of(carried, kb);
            string said = PlainsTexts.Haul(haul, translate, name);
            if (chestRefused) Say("plains.raid.chestright");
            // The text built by PlainsTexts.Haul becomes the status when it is not empty.
            // Otherwise the generic home line is said.
            Enter(FulingRaidStage.Haul, said.Length > 0 ? Show(said) : Say("plains.raid.home"));
            return Running("hauling home on foot: " + haul.Summary());
        }

        CampaignPhaseProgress Haul(RaidSelf self, double now)
        {
            // With no known home the raid completes on the spot, and the loot stays in the pack.
            if (context == null || !context.Base.Known) return Complete("no home known: the loot stays with me");
            float distance = self.Point.DistanceTo(context.Base);
            if (distance <= policy.HomeArriveMeters) return Complete("home");
            // Stuck was set up for this stage by the Enter in StartHaul, so the haul gets its own
            // deadline from the first distance seen.
            if (Stuck(distance, now))
            {
                Release();
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoWorkableRoute,
                    "stuck on the way home from " + site.Location + " (" + Math.Round(distance) + " m left)",
                    true, Fraction(), DoneNow()));
            }
            if (!self.Defending) world.MoveTo(context.Base, policy.HomeArriveMeters * 0.6f, distance > policy.RunMeters && self.StaminaRatio > policy.ResumeStamina);
            return Running("carrying the loot home on foot: " + Math.Round(distance) + " m", Fraction());
        }

        CampaignPhaseProgress Complete(string where)
        {
            Release();
            int gained = Gained;
            // Progress is the count already done at Begin plus what was gained, up to 100000.
            int done = Math.Min(100000, baseDone + gained);
            int carried = world.Count(item);
            // The report is said in any case, and only the short path below sends it on in the
            // result.
            string report = Say("plains.raid.report", Kills, kills[(int)FulingRole.Berserker],
                kills[(int)FulingRole.Shaman], kills[(int)FulingRole.Archer], chestsOpened, gained, Name(item));
            Stage = FulingRaidStage.Finished;
            // Either enough done in total or enough carried right now completes the phase.
            // Otherwise it ends with NeedHelp and the numbers.
            if (done >= amount || carried >= amount)
                return Finish(CampaignPhaseProgress.Done(Clip("raid of " + site.Location + ": " + Kills +
                    " kills, " + chestsOpened + " chests, +" + gained + " " + item + ", " + where, 160), done));
            string said = Say("plains.raid.short", done, amount, Name(item));
            return Finish(CampaignPhaseProgress.NeedHelp(Clip(said, 200), Clip("raid of " + site.Location +
                " gave " + done + "/" + amount + " " + item + "; " + report, 160), Fraction(), done));
        }

        CampaignPhaseProgress Leave(FulingRaidReason reason, RaidSelf self, double now, string said = "")
        {
            world.RevokePermit();
            target = 0;
            // Night leads to a haul when loot was gained and the companion is not already hauling.
            // Without loot it blocks for night.
            if (reason == FulingRaidReason.Night)
            {
                if (Gained > 0 && Stage != FulingRaidStage.Haul)
                {
                    // Night with loot in the pack: carry it home instead of waiting at the village.
                    Say("plains.wait.night");
                    return StartHaul(self, now);
                }
                Release();
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Night,
                    Clip("night at " + site.Location + ": " + Say("plains.wait.night"), 160),
                    true, Fraction(), DoneNow()));
            }
            // An explicit sentence wins. Otherwise HeavyHit names the heaviest hitter, its hit and
            // the current health, and every other reason uses the no-weapon refusal line.
            string sentence = said.Length > 0 ? said
                : reason == FulingRaidReason.HeavyHit
                    ? Say("plains.raid.stop.heavy", Name(live.Heaviest.Length > 0 ? live.Heaviest : "GoblinBrute"),
                        N(live.HeaviestHit), N(self.MaxHealth * self.HealthRatio))
                    : Say("plains.raid.refuse.noweapon");
            // With loot in hand the raid switches to the haul and keeps running instead of ending.
            // The sentence built above is then not used.
            if (Gained > 0)
            {
                StartHaul(self, now);
                return Running("leaving the village with the loot: " + reason);
            }
            Release();
            return Finish(CampaignPhaseProgress.NeedHelp(Clip(sentence, 200),
                Clip("raid of " + site.Location + " stopped: " + reason, 160), Fraction(), DoneNow()));
        }

        void EnterRetreat(FulingRaidReason reason, RaidSelf self, double now)
        {
            // The permit is withdrawn first, so the leased retreat, not the fight with the target,
            // drives the body.
            world.RevokePermit();
            target = 0;
            world.RequestRetreat(policy.RetreatLeaseSeconds);
            // Every retreat adds one to the count that Rest compares with MaxRetreats.
            retreats++;
            // The retreat point lies RetreatMeters beyond the usual edge distance, on the
            // companion's side of the village.
            retreatPoint = FulingRaidLive.EdgePoint(site.Point, self.Point, radius, policy.EdgeMeters + policy.RetreatMeters, 0f);
            Enter(FulingRaidStage.Retreat,
                reason == FulingRaidReason.LowHealth ? Say("plains.raid.retreat.health", Pct(self.HealthRatio))
                : reason == FulingRaidReason.PullTooStrong && live.Engaged >= 4 ? Say("plains.raid.retreat.crowd", live.Engaged)
                : Say("plains.raid.retreat.other"));
        }

        void Observe(RaidSelf self, double now)
        {
            observedAt = now;
            foes.Clear();
            village.Clear();
            // Foes are looked for 15 m beyond the radius plus edge margin. A throwing world leaves
            // an empty list for this pass.
            try { world.ObserveFoes(site.Point, radius + policy.EdgeMeters + 15f, foes); }
            catch (Exception) { foes.Clear(); }
            foreach (RaidFoe f in foes)
                if (f.Valid && (f.State == FoeState.Aggro || f.Point.DistanceTo(site.Point) <= radius + 5f)) village.Add(f);
            live = FulingRaidLive.Read(model, village, self.Armor, kb);
            foreach (RaidFoe f in village)
                if (f.Harmful && !seen.ContainsKey(f.Id) && seen.Count < 256) seen[f.Id] = f.Role;
            scratch.Clear();
            foreach (KeyValuePair<int, FulingRole> entry in seen)
            {
                // Each tracked foe is checked for death. A kill counts once, because the id is
                // removed afterward.
                if (world.Killed(entry.Key, out CampaignPoint killAt))
                {
                    kills[(int)entry.Value]++;
                    // Kill points are stored only when known, up to 64, and Loot searches them for
                    // drops.
                    if (killAt.Known && killPoints.Count < 64) killPoints.Add(killAt);
                    lastKillAt = now;
                    if (entry.Key == target) targetKilled = true;
                    scratch.Add(entry.Key);
                    continue;
                }
                if (IndexOf(entry.Key) >= 0) { missingSince.Remove(entry.Key); continue; }
                // A tracked foe missing from the list starts a timer. After twice LostSeconds it
                // is dropped without counting as a kill.
                if (!missingSince.TryGetValue(entry.Key, out double since)) missingSince[entry.Key] = now;
                else if (now - since > policy.LostSeconds * 2f) scratch.Add(entry.Key);
            }
            // Removal is done after the loop, because the dictionary being iterated cannot change
            // during the loop.
            foreach (int dead in scratch) { seen.Remove(dead); missingSince.Remove(dead); }
        }

        int IndexOf(int id)
        {
            // Looks in the full foes list, not only the village view, so a target that has
            // wandered out of the village still counts as seen.
            for (int i = 0; i < foes.Count; i++) if (foes[i].Id == id) return i;
            return -1;
        }

        FulingRaidSelf LiveFit(RaidSelf self, bool full = false)
        {
            // Combines live body values with gear facts taken once at Begin. A held bow counts as
            // tier 1 at least.
            return new FulingRaidSelf
            {
                MaxHealth = self.MaxHealth, HealthRatio = full ? 1f : self.HealthRatio, Armor = self.Armor,
                WeaponTier = fit.WeaponTier, BowTier = self.HasBow ? Math.Max(1, fit.BowTier) : 0, Arrows = self.Ammo, HasShield = fit.HasShield,
                Fed = fit.Fed, Night = context != null && context.IsNight, Deaths = fit.Deaths,
                SafetyLevel = fit.SafetyLevel,
            };
        }

        IReadOnlyCollection<string> ChestPrefabs()
        {
            // Gathers the distinct chest prefab refs named in the village model. ObserveChests
            // searches only for these.
            List<string> prefabs = new List<string>(2);
            if (model != null)
            {
                foreach (VillageLoot entry in model.Loot)
                {
                    if (entry.Kind != VillageLootKind.Chest || entry.Ref.Length == 0) continue;
                    if (!prefabs.Contains(entry.Ref)) prefabs.Add(entry.Ref);
                }
            }
            return prefabs;
        }

        int ChestCount()
        {
            return model != null ? model.Chests : 0;
        }

        static bool Full(RaidSelf self)
        {
            // The pack counts as full at 98% of carry weight or when no slot is free.
            return self.WeightRatio >= 0.98f || self.FreeSlots <= 0;
        }

        bool Stuck(float distance, double now)
        {
            if (deadline <= 0d)
            {
                // The walk deadline is the travel time at WalkSpeed plus a grace, held between
                // MinWalkSeconds and MaxWalkSeconds. With a speed of 5 and a grace of 20, 100 m
                // gives 40 s before that clamp.
                deadline = now + Math.Max(policy.MinWalkSeconds, Math.Min(policy.MaxWalkSeconds,
                    distance / Math.Max(0.1f, policy.WalkSpeed) + policy.ApproachGraceSeconds));
                progressAt = now;
                progressDistance = distance;
            }
            // Only getting more than StuckMeters closer counts as progress, so going back and
            // forth in place still runs out StuckSeconds.
            if (distance < progressDistance - policy.StuckMeters)
            {
                progressDistance = distance;
                progressAt = now;
            }
            return now > deadline || now - progressAt > policy.StuckSeconds;
        }

        void Enter(FulingRaidStage stage, string line)
        {
            Stage = stage;
            stageAt = world.Now;
            // Clearing deadline and progressDistance makes the next Stuck call arm a new timer for
            // this stage.
            deadline = 0d;
            progressDistance = float.PositiveInfinity;
            // Entering Loot starts the drop search again at the first kill point and with no chest
            // chosen.
            if (stage == FulingRaidStage.Loot) { killPointIndex = 0; chestId = 0; }
            // A line that is the same string instance as the one just shown is not sent again.
            if (line.Length > 0 && !ReferenceEquals(line, lastLine))
                Show(line);
        }

        string Show(string line)
        {
            lastLine = line;
            // A status sink that throws is ignored, and the line is still kept as lastLine.
            try { world.Status(line); }
            catch (Exception) { }
            return line;
        }

        string Say(string key, params object[] args)
        {
            return Show(PlainsTexts.Format(translate, key, args));
        }

        string Name(string id)
        {
            // Without a name function, or for an empty id, the id itself is returned, or "" when
            // it is null.
            return name != null && !string.IsNullOrEmpty(id) ? name(id) : id ?? "";
        }

        int DoneNow()
        {
            return Math.Min(100000, baseDone + Gained);
        }

        float Fraction()
        {
            // Progress fraction capped at 1. With 3 done at Begin, 2 gained and an amount of 10 it
            // is 0.5.
            return amount > 0 ? Math.Min(1f, (float)DoneNow() / amount) : 0f;
        }

        CampaignPhaseProgress Running(string detail, float fraction = -1f)
        {
            // A negative fraction means none was given, so the computed one is used.
            return CampaignPhaseProgress.Running(Clip(detail),
                fraction < 0f ? Fraction() : fraction, DoneNow());
        }

        CampaignPhaseProgress Finish(CampaignPhaseProgress progress)
        {
            // Storing the result is what makes Active false and makes later Ticks return it.
            terminal = progress;
            if (Stage != FulingRaidStage.Finished) Stage = FulingRaidStage.Finished;
            return progress;
        }

        void Release()
        {
            try
            {
                // Clean-up on every exit. A world error here is swallowed so the ending still
                // completes, and the target is cleared after it.
                world.RevokePermit();
                world.ClearRetreat();
                world.StopMoving();
            }
            catch (Exception) { }
            target = 0;
        }

        void Reset()
        {
            terminal = null;
            context = null;
            phase = null;
            kb = null;
            model = null;
            fit = new FulingRaidSelf();
            site = default(RaidSite);
            item = "";
            lastLine = "";
            // Sets every counter and id to zero. Zero stands for no target and no chest.
            amount = baseDone = startCount = deathsAtBegin = target = retreats = repositions = killPointIndex = chestsOpened = scrapTaken = chestId = 0;
            begun = ordered = chestRefused = chestCounted = targetKilled = restFull = false;
            // Negative infinity makes the first Tick observe at once and lets looting start
            // without waiting for a kill.
            observedAt = double.NegativeInfinity;
            stageAt = deadline = progressAt = fightSince = permitAt = seenTargetAt = chestSince = 0d;
            lastKillAt = double.NegativeInfinity;
            radius = 0f;
            progressDistance = float.PositiveInfinity;
            edge = retreatPoint = CampaignPoint.Unknown;
            live = new RaidLiveView();
            Array.Clear(kills, 0, kills.Length);
            foes.Clear();
            village.Clear();
            chests.Clear();
            drops.Clear();
            killPoints.Clear();
            handledChests.Clear();
            dropTries.Clear();
            wanted.Clear();
            extras.Clear();
            seen.Clear();
            missingSince.Clear();
            Stage = FulingRaidStage.Idle;
        }

        static string Pct(float ratio)
        {
            if (!PlainsCombatMath.Finite(ratio)) return "?";
            // Clamps to 0..1 before rounding. 0.456 gives "46", 1.3 gives "100", and NaN gives
            // "?".
            return Math.Round(Math.Max(0f, Math.Min(1f, ratio)) * 100f).ToString("0", CultureInfo.InvariantCulture);
        }

        static string N(float v)
        {
            return PlainsCombatMath.Finite(v) ? Math.Round(v).ToString("0", CultureInfo.InvariantCulture) : "?";
        }

        /// <summary>
        /// Cuts text to the limit without marking it. A 200-character line with the default limit
        /// keeps its first 160 characters.
        /// </summary>
        static string Clip(string text, int limit = 160) { return text != null && text.Length > limit ? text.Substring(0, limit) : text ?? ""; }

        /// <summary>
        /// NaN until the first Tick.
        /// </summary>
        public double LastTickAt { get; private set; } = double.NaN;

        readonly IFulingRaidWorld world;
        readonly Func<string, string, string, string> translate;
        readonly Func<string, string> name;
        readonly FulingRaidRunPolicy policy;
        CampaignContext context;
        CampaignPhase phase;
        KnowledgeBase kb;
        FulingVillageModel model;
        /// <summary>
        /// Null while the phase runs. Once set it is the final result.
        /// </summary>
        CampaignPhaseProgress? terminal;
        /// <summary>
        /// pendingSite is written by TryVillage and is not cleared by Reset.
        /// </summary>
        RaidSite site, pendingSite;
        int amount, baseDone, startCount, deathsAtBegin, target, retreats, repositions, killPointIndex, chestsOpened, scrapTaken, chestId;
        bool begun, ordered, chestRefused, chestCounted, targetKilled, restFull;
        double stageAt, deadline, progressAt, fightSince, permitAt, seenTargetAt, chestSince;
        float radius;
        CampaignPoint edge, retreatPoint;
        readonly List<RaidFoe> foes = new List<RaidFoe>(32);
        readonly List<RaidFoe> village = new List<RaidFoe>(32);
        readonly List<RaidChest> chests = new List<RaidChest>(16);
        readonly List<HuntDropSighting> drops = new List<HuntDropSighting>(16);
        readonly List<RaidSite> sites = new List<RaidSite>(16);
        readonly List<CampaignPoint> killPoints = new List<CampaignPoint>(32);
        /// <summary>
        /// Chest ids that will not be chosen again during this raid.
        /// </summary>
        readonly HashSet<int> handledChests = new HashSet<int>();
        /// <summary>
        /// Number of pickup attempts per drop id, compared with DropAttempts.
        /// </summary>
        readonly Dictionary<int, int> dropTries = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by location id with ordinal comparison, and kept for the life of the executor.
        /// </summary>
        readonly Dictionary<string, bool> siteCache = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// wanted holds the main item first, then the phase wants, then scrap. extras is the same
        /// list without the main item.
        /// </summary>
        readonly List<string> wanted = new List<string>(4);
        readonly List<string> extras = new List<string>(4);
        /// <summary>
        /// One slot per FulingRole value, indexed by the role cast to int.
        /// </summary>
        readonly int[] kills = new int[5];
        /// <summary>
        /// Harmful foes being watched for a kill, mapped to the role used to count the kill.
        /// </summary>
        readonly Dictionary<int, FulingRole> seen = new Dictionary<int, FulingRole>();
        /// <summary>
        /// When each tracked foe was first missed, used to drop foes lost for good.
        /// </summary>
        readonly Dictionary<int, double> missingSince = new Dictionary<int, double>();
        /// <summary>
        /// Ids removed from seen after each Observe pass. It is reused so each pass creates no new
        /// list.
        /// </summary>
        readonly List<int> scratch = new List<int>(16);
        FulingRaidSelf fit = new FulingRaidSelf();
        /// <summary>
        /// pendingKey and pendingLocation keep TryVillage's choice until a Begin for the same key.
        /// </summary>
        string pendingKey = "", pendingLocation = "", item = "", lastLine = "";
        double observedAt = double.NegativeInfinity, lastKillAt = double.NegativeInfinity;
        float progressDistance = float.PositiveInfinity;
        RaidLiveView live = new RaidLiveView();
    }
}
