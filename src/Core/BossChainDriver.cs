/*
 * Advances a multi-boss run one decision at a time. The host builds WorldFacts with KnownRecipesOf
 * and FillWorld, asks DecideOrder whether a request becomes a chain, and creates a BossChainRecord
 * with NewRecord. It then calls Step repeatedly. Each Step either watches the campaign the chain
 * started, settles a finished job, sends the companion home, or returns the next prep or boss job
 * to start. The host reports back through Started, StartFailed, Stall and HomeFailed, and the user
 * acts through Resume and Cancel. All run progress lives in the record, and each mutating call
 * refills the Events list, so the host must read it before its next call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The driver holds only options and the event buffer. Job fields, per-boss counters and
    /// handled marks all live in the BossChainRecord passed to each call.
    /// </summary>
    public sealed class BossChainDriver
    {
        public const int MaximumJobsPerStep = 16;
        /// <summary>
        /// Detail written on a PrepSkipped event when a Gear or Table prep campaign reported Done
        /// but the subject is not held afterwards.
        /// </summary>
        public const string NotHeld = "not_held";
        /// <summary>
        /// Returned by PrepPlanRefusal when a prep job's plan still has an unfinished summon or
        /// fight phase.
        /// </summary>
        public const string KillsBoss = "kills_boss";
        /// <summary>
        /// Stored with MarkHandled under the fallen boss's id when a home walk is issued. Describe
        /// reads it together with HomeDoneMark to report the Returning phase.
        /// </summary>
        public const string HomeStartedMark = "home-start";
        /// <summary>
        /// Set once the home walk for a fallen boss is over, was not needed, or failed. After that,
        /// homeStep ignores that boss.
        /// </summary>
        public const string HomeDoneMark = "home";

        private readonly BossChainOptions options;
        /// <summary>
        /// Step, HomeFailed, Started, StartFailed, Stall, Resume and Cancel each clear this list
        /// first. It therefore holds only what the latest of those calls produced. DecideOrder and
        /// Describe leave it untouched.
        /// </summary>
        private readonly List<BossChainEvent> events = new List<BossChainEvent>();

        public BossChainDriver(BossChainOptions options = null)
        {
            // A null argument gets default options, so options is never null inside the driver.
            this.options = options ?? new BossChainOptions();
        }

        public BossChainOptions Options => options;

        public IReadOnlyList<BossChainEvent> Events => events;

        /// <summary>
        /// Builds the set of item names the planner may treat as makeable. Gear pieces qualify only
        /// when they have a non-upgrade recipe and can be traced back to a raw supply. Foods, meads
        /// and resist meads from every step qualify with just a non-upgrade recipe. A null
        /// knowledge base gives an empty set.
        /// </summary>
        public static HashSet<string> KnownRecipesOf(ICampaignKnowledge kb)
        {
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (kb == null) return known;
            // This memo is shared by every gear piece in the call, so each ingredient is resolved
            // at most once. Both true and false results are kept.
            var sourced = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // This marker entry is present whenever knowledge exists, even if no piece qualifies.
            known.Add("?gear-sourced");
            foreach (var piece in BossChainGear.Pieces)
            {
                // Each top-level piece gets a fresh path set, so the cycle check only covers the
                // chain of lookups under that piece.
                if (isCrafted(kb, piece.Item)
                    && isSourced(kb, piece.Item, sourced, new HashSet<string>(StringComparer.OrdinalIgnoreCase)))
                    known.Add(piece.Item);
            }
            foreach (var step in BossChainData.Steps)
            {
                foreach (var food in step.Prep.Foods) addIfCrafted(kb, known, food);
                foreach (var mead in step.Prep.Meads) addIfCrafted(kb, known, mead);
                foreach (var mead in step.Prep.ResistMeads) addIfCrafted(kb, known, mead);
            }
            return known;
        }

        /// <summary>
        /// True only when some recipe that is not an upgrade lists the item itself as its output,
        /// compared case-insensitively. An empty name is never crafted.
        /// </summary>
        private static bool isCrafted(ICampaignKnowledge kb, string item)
        {
            if (string.IsNullOrEmpty(item)) return false;
            foreach (var recipe in kb.Recipes(item))
                if (!recipe.IsUpgrade && string.Equals(recipe.Output, item, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private static void addIfCrafted(ICampaignKnowledge kb, HashSet<string> known, string item)
        {
            // Items already in the set are skipped, so a food shared by several steps is looked up
            // once.
            if (!string.IsNullOrEmpty(item) && !known.Contains(item) && isCrafted(kb, item))
                known.Add(item);
        }

        /// <summary>
        /// Depth-first search for a way to obtain the item. The item counts as sourced through the
        /// first route found: any source that is not a Tap; a Tap whose piece has at least one
        /// input, all of them sourced; a conversion whose input is sourced and whose device, if
        /// fuelled, has sourced fuel; or a non-upgrade recipe whose inputs are all sourced.
        /// </summary>
        private static bool isSourced(ICampaignKnowledge kb, string item, Dictionary<string, bool> sourced, HashSet<string> path)
        {
            if (string.IsNullOrEmpty(item)) return false;
            if (sourced.TryGetValue(item, out var cached)) return cached;
            // An item already on the current path is a cycle. This branch returns false without
            // writing to the memo.
            if (!path.Add(item)) return false;
            var found = false;
            foreach (var source in kb.Sources(item))
            {
                // Any source kind other than Tap is taken as a direct supply and ends the search.
                if (source.Kind != CkSourceKind.Tap) { found = true; break; }
                var piece = kb.Piece(source.Via);
                // A Tap piece with no inputs, or one missing from knowledge, does not count as a
                // supply.
                if (piece != null && piece.Inputs.Count > 0
                    && piece.Inputs.All(input => isSourced(kb, input.Item, sourced, path)))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                foreach (var conversion in kb.Conversions(item))
                {
                    var device = kb.Device(conversion.Device);
                    // A conversion on a fuelled device is skipped unless its fuel is sourced too.
                    // An unknown device gets no fuel check.
                    if (device != null && device.UsesFuel && !isSourced(kb, device.FuelItem, sourced, path)) continue;
                    if (isSourced(kb, conversion.Input, sourced, path)) { found = true; break; }
                }
            }
            if (!found)
            {
                foreach (var recipe in kb.Recipes(item))
                {
                    if (recipe.IsUpgrade) continue;
                    var all = true;
                    // A recipe with no inputs leaves all true, so such a recipe makes its item
                    // sourced.
                    foreach (var input in recipe.Inputs)
                    {
                        if (!isSourced(kb, input.Item, sourced, path)) { all = false; break; }
                    }
                    if (all) { found = true; break; }
                }
            }
            // The item leaves the path before its result is cached, so a sibling branch that
            // reaches the same item gets the memo instead of a false cycle hit.
            path.Remove(item);
            sourced[item] = found;
            return found;
        }

        /// <summary>
        /// Overwrites every collection in WorldFacts from the campaign context, after clearing it.
        /// Both arguments are required; recipes may be null, which leaves KnownRecipes empty.
        /// </summary>
        public static void FillWorld(WorldFacts world, CampaignContext ctx, ISet<string> recipes)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (ctx == null) throw new ArgumentNullException(nameof(ctx));
            world.DefeatedKeys.Clear();
            foreach (var key in ctx.GlobalKeys) world.DefeatedKeys.Add(key);
            world.Inventory.Clear();
            // A key that appears in inventory, machines and chests is written three times. Each
            // write uses the same CountPlannable total, so the last write changes nothing.
            foreach (var kv in ctx.Inventory) world.Inventory[kv.Key] = ctx.CountPlannable(kv.Key);
            foreach (var kv in ctx.InMachines) world.Inventory[kv.Key] = ctx.CountPlannable(kv.Key);
            foreach (var kv in ctx.InChests) world.Inventory[kv.Key] = ctx.CountPlannable(kv.Key);
            world.Equipped.Clear();
            foreach (var item in ctx.Equipped) world.Equipped.Add(item);
            world.KnownAltars.Clear();
            foreach (var place in ctx.KnownPlaces) world.KnownAltars.Add(place);
            foreach (var step in BossChainData.Steps)
            {
                // A boss whose altar has a blackboard entry counts as a known altar under the step
                // id, alongside the context's known place names.
                if (ctx.Board.TryGet(BossKeys.Altar(step.Id), out CampaignBlackboard.Entry entry) && entry != null)
                    world.KnownAltars.Add(step.Id);
            }
            world.ExploredBiomes.Clear();
            foreach (var biome in ctx.ExploredBiomes) world.ExploredBiomes.Add(biome);
            world.KnownRecipes.Clear();
            if (recipes != null)
                foreach (var recipe in recipes) world.KnownRecipes.Add(recipe);
            world.Stations.Clear();
            // Stations with level zero or below are left out, so a missing key and a zero level
            // read the same.
            foreach (var kv in ctx.Stations)
                if (kv.Value > 0) world.Stations[kv.Key] = kv.Value;
            world.AltarMeters.Clear();
            // Distances need a known base; without one, AltarMeters stays empty.
            if (ctx.Base.Known)
            {
                foreach (var step in BossChainData.Steps)
                {
                    // Sources are tried in order: the blackboard entry for the altar's location,
                    // then the blackboard entry for the altar itself, then the context's known
                    // place points. The first with a known point wins; if none has one, the boss
                    // gets no distance.
                    var point = CampaignPoint.Unknown;
                    if (ctx.Board.TryGet(BossKeys.Location(step.Altar.Location), out CampaignBlackboard.Entry located)
                        && located != null && located.Point.Known)
                        point = located.Point;
                    else if (ctx.Board.TryGet(BossKeys.Altar(step.Id), out CampaignBlackboard.Entry altar)
                             && altar != null && altar.Point.Known)
                        point = altar.Point;
                    else if (ctx.KnownPlacePoints.TryGetValue(step.Altar.Location, out var known) && known.Known)
                        point = known;
                    if (point.Known) world.AltarMeters[step.Id] = ctx.Base.DistanceTo(point);
                }
            }
        }

        /// <summary>
        /// Settles an ambiguous Defeat request when exactly one candidate is a boss. The result is
        /// a new Unique BossDefeat resolution with one boss target of amount 1. Any other input,
        /// including one with two boss candidates or none, comes back as the same instance.
        /// </summary>
        public static CampaignResolution PreferBoss(CampaignResolution resolution)
        {
            if (resolution == null || resolution.Status != CampaignResolveStatus.Ambiguous
                || resolution.Packet == null || resolution.Packet.Verb != CampaignVerb.Defeat)
                return resolution;
            CampaignNameEntry boss = null;
            var bosses = 0;
            foreach (var option in resolution.Options)
            {
                if (option.Category == CampaignNameCategory.Boss)
                {
                    bosses++;
                    boss = option;
                }
            }
            if (bosses != 1 || boss == null) return resolution;
            return new CampaignResolution
            {
                Packet = resolution.Packet,
                Status = CampaignResolveStatus.Unique,
                Kind = CampaignKind.BossDefeat,
                Display = boss.Display,
                Options = resolution.Options,
                Targets = { new CampaignTarget { Item = boss.Id, Amount = 1, Kind = CampaignTargetKind.Boss } },
            };
        }

        /// <summary>
        /// Item stands are checked first, so an altar that needs both stands and a dungeon room
        /// reports ItemStands. The room check is an ordinal, case-sensitive prefix match on the
        /// altar path.
        /// </summary>
        public static BossChainStop Unsupported(BossChainStep boss, BossChainOptions options)
        {
            if (boss.Altar.OnStands && !options.ItemStands) return BossChainStop.ItemStands;
            if (boss.Altar.Path.StartsWith("room:", StringComparison.Ordinal) && !options.DungeonAltar)
                return BossChainStop.DungeonAltar;
            return BossChainStop.None;
        }

        /// <summary>
        /// An unknown boss name returns a decision with no Target. With fewer than two bosses
        /// pending, the decision keeps its default Kind. Otherwise the first unsupported pending
        /// boss is recorded as Blocked, and the order is Refused only when that boss is the very
        /// first one. For example, pending A, B, C with B needing disabled item stands gives Chain
        /// with Blocked B: the run can take A and then pause at B.
        /// </summary>
        public BossChainOrderDecision DecideOrder(string bossName, WorldFacts facts)
        {
            var decision = new BossChainOrderDecision();
            var target = BossChainData.Find(bossName);
            if (target == null) return decision;
            decision.Target = target;
            var pending = PendingUpTo(target, facts);
            decision.Pending = pending;
            if (pending.Count < 2) return decision;
            foreach (var pendingBoss in pending)
            {
                var why = Unsupported(pendingBoss, options);
                if (why != BossChainStop.None) { decision.Blocked = pendingBoss; decision.BlockedReason = why; break; }
            }
            decision.Kind = decision.Blocked != null && decision.Blocked == pending[0]
                ? BossChainOrderKind.Refused
                : BossChainOrderKind.Chain;
            return decision;
        }

        /// <summary>
        /// Only a Chain decision with a target is accepted. Total freezes the pending count at this
        /// moment; later progress is reported as Total minus bosses still pending.
        /// </summary>
        public static BossChainRecord NewRecord(BossChainOrderDecision decision, long world, string npc, long owner, int generation, long ticks)
        {
            if (decision == null || decision.Target == null || decision.Kind != BossChainOrderKind.Chain)
                throw new ArgumentException("not a chain decision", nameof(decision));
            return new BossChainRecord
            {
                World = world,
                Npc = npc,
                Owner = owner,
                Target = decision.Target.Id,
                Generation = generation,
                StartedUtcTicks = ticks,
                State = BossChainRunState.Running,
                Total = decision.Pending.Count,
            };
        }

        // A campaign dies with its process. On reload a running record is paused
        // rather than trusted: something fell while the game was closed, or didn't.
        public static void Restored(BossChainRecord rec)
        {
            // Only Running records change. Reload is the stop autoSync looks for when it tries to
            // pick up the same campaign again.
            if (rec.State != BossChainRunState.Running) return;
            rec.State = BossChainRunState.Paused;
            rec.Stop = BossChainStop.Reload;
        }

        /// <summary>
        /// Walks the boss table in order up to and including the target, keeping each boss whose
        /// defeat key is not set. The break assumes Steps is listed in ascending Order. For
        /// example, with A, B, C and target C, if only A is defeated the result is B, C.
        /// </summary>
        public static List<BossChainStep> PendingUpTo(BossChainStep target, WorldFacts facts)
        {
            var pending = new List<BossChainStep>();
            foreach (var step in BossChainData.Steps)
            {
                if (step.Order > target.Order) break;
                if (!facts.Defeated(step.DefeatKey)) pending.Add(step);
            }
            return pending;
        }

        /// <summary>
        /// Each call clears events, then handles at most one branch. Null input does nothing. A
        /// record whose target no longer resolves is cancelled. A paused record only gets a chance
        /// to auto-resume. While a campaign is open, the driver watches it or pauses. With no
        /// campaign open, a leftover job is settled first and then the next action is chosen.
        /// </summary>
        public BossChainAction Step(BossChainRecord rec, BossChainFacts f)
        {
            events.Clear();
            if (rec == null || f == null) return BossChainAction.None;
            var target = TargetOf(rec);
            if (target == null) { rec.State = BossChainRunState.Cancelled; rec.ClearJob(); return BossChainAction.None; }

            if (rec.State == BossChainRunState.Paused) { autoSync(rec, f); return BossChainAction.None; }
            if (rec.State != BossChainRunState.Running) return BossChainAction.None;

            if (f.CampaignOpen)
            {
                // The plan id must be non-empty and match ordinally. Any other open campaign,
                // including one started outside the chain, pauses the run as Foreign.
                if (rec.JobKind != BossChainJobKind.None && rec.JobPlanId.Length > 0
                    && string.Equals(f.CampaignPlanId, rec.JobPlanId, StringComparison.Ordinal))
                    return observe(rec, f);
                // The job fields stay set here. Once that campaign closes and the run resumes,
                // resolveJob still settles the job.
                Pause(rec, BossChainStop.Foreign, rec.JobBoss, target, f.World);
                return BossChainAction.None;
            }

            if (rec.JobKind != BossChainJobKind.None)
            {
                resolveJob(rec, f, target);
                // A boss job that did not end in a kill pauses the record, and choose must not run
                // after that.
                if (rec.State != BossChainRunState.Running) return BossChainAction.None;
            }
            return choose(rec, f, target);
        }

        /// <summary>
        /// Runs while the chain's own campaign is open. For a boss job it counts deaths and, once
        /// the per-boss limit is reached, asks the host to cancel the campaign. For a prep job that
        /// is Blocked or NeedHelp, it asks for a cancel and keeps the block code. The CancelWhy
        /// check makes each request a one-time action rather than one per Step.
        /// </summary>
        private BossChainAction observe(BossChainRecord rec, BossChainFacts f)
        {
            if (rec.JobKind == BossChainJobKind.Boss)
            {
                accountDeaths(rec, f);
                if (rec.Counter(rec.JobBoss).Deaths >= options.MaxDeathsPerBoss && rec.CancelWhy == BossChainCancelWhy.None)
                {
                    rec.CancelWhy = BossChainCancelWhy.Deaths;
                    return new BossChainAction { Kind = BossChainActionKind.CancelCampaign, Reason = "deaths" };
                }
            }
            else if (f.CampaignStatus == CampaignStatus.Blocked || f.CampaignStatus == CampaignStatus.NeedHelp)
            {
                if (rec.CancelWhy == BossChainCancelWhy.None)
                {
                    rec.CancelWhy = BossChainCancelWhy.SkipPrep;
                    // The block is kept as a byte so resolveJob can report it after the campaign
                    // closes; zero there means nothing was kept.
                    rec.JobBlock = (byte)f.CampaignBlock;
                    return new BossChainAction { Kind = BossChainActionKind.CancelCampaign, Reason = "prep blocked" };
                }
            }
            return BossChainAction.None;
        }

        /// <summary>
        /// The campaign's death count is cumulative, and JobDeathsSeen is the part already counted.
        /// Only the increase is added, capped at 255. For example, seen 1 and reported 3 adds 2 and
        /// stores 3; an equal or lower report adds nothing.
        /// </summary>
        private void accountDeaths(BossChainRecord rec, BossChainFacts f)
        {
            if (rec.JobKind != BossChainJobKind.Boss || f.CampaignDeaths <= rec.JobDeathsSeen) return;
            var counters = rec.Counter(rec.JobBoss);
            counters.Deaths = Math.Min(255, counters.Deaths + (f.CampaignDeaths - rec.JobDeathsSeen));
            rec.JobDeathsSeen = f.CampaignDeaths;
            events.Add(new BossChainEvent { Kind = BossChainEventKind.Death, BossId = rec.JobBoss, Done = counters.Deaths });
        }

        /// <summary>
        /// Settles a job whose campaign has closed. A boss job ends with BossDown if the defeat key
        /// is set. Otherwise the run pauses as Deaths if the limit or a deaths cancel was hit,
        /// NotDefeated if the campaign called itself Done, or CampaignEnded. A prep job is marked
        /// handled either way, so nextPrep never retries that subject for this boss.
        /// </summary>
        private void resolveJob(BossChainRecord rec, BossChainFacts f, BossChainStep target)
        {
            var boss = ById(rec.JobBoss);
            if (rec.JobKind == BossChainJobKind.Boss)
            {
                accountDeaths(rec, f);
                // The death verdict and campaign status are captured before the job fields are
                // cleared.
                var tooManyDeaths = rec.CancelWhy == BossChainCancelWhy.Deaths
                                    || rec.Counter(rec.JobBoss).Deaths >= options.MaxDeathsPerBoss;
                var status = f.CampaignStatus;
                rec.ClearJob();
                if (boss != null && f.World.Defeated(boss.DefeatKey))
                {
                    bossDown(rec, boss, target, f.World);
                    return;
                }
                Pause(rec,
                      tooManyDeaths ? BossChainStop.Deaths
                      : status == CampaignStatus.Done ? BossChainStop.NotDefeated
                      : BossChainStop.CampaignEnded,
                      boss?.Id ?? "", target, f.World);
                return;
            }

            var subject = rec.JobSubject;
            var bossId = rec.JobBoss;
            var detail = "";
            var prep = rec.JobPrep;
            var done = f.CampaignStatus == CampaignStatus.Done;
            // Done is not enough for gear and table prep: the item must actually be held, or the
            // job counts as skipped with NotHeld.
            if (done && (prep == BossChainPrepKind.Gear || prep == BossChainPrepKind.Table) && !f.World.Holds(subject))
            {
                done = false;
                detail = NotHeld;
            }
            // A block code kept by observe takes precedence over the one in the current facts.
            var block = rec.JobBlock != 0 ? (CampaignBlock)rec.JobBlock : f.CampaignBlock;
            rec.ClearJob();
            // Handled value 0 records success and 1 records a skip.
            rec.MarkHandled(bossId, subject, (byte)(done ? 0 : 1));
            if (!done) events.Add(skipped(rec, bossId, subject, prep, block, detail, f.World));
        }

        /// <summary>
        /// Builds the PrepSkipped event. For a gear piece it adds any crafting station shortfall.
        /// It also replans with the record's current skips and names the first gear stage for the
        /// same boss in the same slot as Next.
        /// </summary>
        private BossChainEvent skipped(BossChainRecord rec, string bossId, string subject, BossChainPrepKind prep,
                                       CampaignBlock block, string detail, WorldFacts world)
        {
            var ev = new BossChainEvent
            {
                Kind = BossChainEventKind.PrepSkipped, BossId = bossId, Subject = subject,
                Block = block, Detail = detail, Prep = prep,
            };
            var piece = prep == BossChainPrepKind.Gear ? BossChainGear.Find(subject) : null;
            if (piece == null) return ev;
            var have = world.StationLevel(piece.Station);
            if (have < piece.StationLevel)
            {
                ev.Station = piece.Station;
                ev.StationLevel = piece.StationLevel;
                ev.StationHave = have;
            }
            var boss = ById(bossId);
            if (boss != null)
            {
                foreach (var stage in planFor(rec, boss, world).Stages)
                {
                    if (stage.Kind != BossChainStageKind.Gear || !string.Equals(stage.BossId, bossId, StringComparison.Ordinal))
                        continue;
                    var next = BossChainGear.Find(stage.Subject);
                    if (next != null && next.Slot == piece.Slot)
                    {
                        ev.Next = next.Item;
                        break;
                    }
                }
            }
            return ev;
        }

        /// <summary>
        /// GateGear is always on. The planner learns about skipped subjects through the record's
        /// IsSkipped, so each replan reflects the latest marks.
        /// </summary>
        private BossChainPlan planFor(BossChainRecord rec, BossChainStep boss, WorldFacts world)
        {
            return BossChainPlanner.Plan(boss.Id, world, new BossChainPlanOptions
            {
                GateGear = true,
                Skipped = rec.IsSkipped,
                Camp = options.PrepareCamp,
                Portal = options.PreparePortal,
                Home = options.GoHome,
            });
        }

        /// <summary>
        /// Progress is recounted from the world rather than incremented. For example, Total 3 with
        /// one boss still pending gives Done 2, never below zero.
        /// </summary>
        private void bossDown(BossChainRecord rec, BossChainStep boss, BossChainStep target, WorldFacts world)
        {
            var left = PendingUpTo(target, world).Count;
            events.Add(new BossChainEvent
            {
                Kind = BossChainEventKind.BossDown, BossId = boss.Id,
                Done = Math.Max(0, rec.Total - left), Total = rec.Total,
            });
        }

        /// <summary>
        /// Priority order: a home walk after a kill, then completion, then blockers (unsupported
        /// altar, death limit, attempt limit), then waiting out death recovery, then the next prep
        /// job, and finally the boss fight itself.
        /// </summary>
        private BossChainAction choose(BossChainRecord rec, BossChainFacts f, BossChainStep target)
        {
            var pending = PendingUpTo(target, f.World);
            // The home step runs before the empty-pending check, so after the final boss falls the
            // companion still walks home before Finished is reported.
            var home = homeStep(rec, f, target, pending);
            if (home != null) return home;

            if (pending.Count == 0)
            {
                rec.State = BossChainRunState.Done;
                rec.Stop = BossChainStop.None;
                rec.ClearJob();
                events.Add(new BossChainEvent
                {
                    Kind = BossChainEventKind.Finished, BossId = target.Id, Done = rec.Total, Total = rec.Total,
                });
                return BossChainAction.None;
            }

            var boss = pending[0];
            var why = Unsupported(boss, options);
            if (why != BossChainStop.None)
            {
                Pause(rec, why, boss.Id, target, f.World);
                return BossChainAction.None;
            }
            var counters = rec.Counter(boss.Id);
            if (counters.Deaths >= options.MaxDeathsPerBoss)
            {
                Pause(rec, BossChainStop.Deaths, boss.Id, target, f.World);
                return BossChainAction.None;
            }
            if (counters.Attempts >= options.MaxCampaignsPerBoss)
            {
                Pause(rec, BossChainStop.Attempts, boss.Id, target, f.World);
                return BossChainAction.None;
            }
            // Death recovery holds the chain without pausing it; the next Step tries again.
            if (f.DeathRecoveryActive) return BossChainAction.None;

            if (options.PrepareTable) sayPlan(rec, boss, f.World);
            var job = nextPrep(rec, boss, f.World, counters);
            if (job != null) return new BossChainAction { Kind = BossChainActionKind.Start, Job = job };
            // The short-supply notice is given only when no prep job remains, right before the
            // fight starts.
            if (options.PrepareTable) sayShort(rec, boss, f.World);
            return new BossChainAction
            {
                Kind = BossChainActionKind.Start,
                Job = new BossChainJob { Kind = BossChainJobKind.Boss, BossId = boss.Id, Subject = boss.Prefab, Amount = 1 },
            };
        }

        /// <summary>
        /// Returns null once the boss has used its prep budget. Both Started and StartFailed count
        /// against that budget. Otherwise it takes the first planner stage for this boss whose kind
        /// is enabled and whose subject is not handled. If no stage applies, it falls back to the
        /// next table goal. Amounts are at least 1.
        /// </summary>
        private BossChainJob nextPrep(BossChainRecord rec, BossChainStep boss, WorldFacts world, BossChainCounters counters)
        {
            if (counters.PrepStarted >= options.MaxPrepPerBoss) return null;
            var plan = planFor(rec, boss, world);
            // The gear-limit notice is given at most once per boss, before any stage is chosen.
            if (options.PrepareGear) sayGearLimit(rec, boss, plan);
            foreach (var stage in plan.Stages)
            {
                if (!string.Equals(stage.BossId, boss.Id, StringComparison.Ordinal)) continue;
                var prep = prepKindOf(stage.Kind);
                if (prep == BossChainPrepKind.None) continue;
                var subject = stage.Subject;
                if (prep == BossChainPrepKind.Food)
                {
                    subject = "";
                    // A food stage whose subject is empty or already handled is replaced by the
                    // first plannable food for this boss not yet handled. The stage is passed over
                    // when none is left.
                    if (stage.Subject.Length > 0 && !rec.IsHandled(boss.Id, stage.Subject))
                        subject = stage.Subject;
                    else
                    {
                        foreach (var food in BossChainProgression.PlannableOf(boss.Prep.Foods, boss))
                        {
                            if (!rec.IsHandled(boss.Id, food)) { subject = food; break; }
                        }
                    }
                    if (subject.Length == 0) continue;
                }
                else if (rec.IsHandled(boss.Id, subject)) continue;
                return new BossChainJob
                {
                    Kind = BossChainJobKind.Prep, BossId = boss.Id, Subject = subject,
                    Prep = prep, Amount = Math.Max(1, stage.Amount),
                };
            }
            if (options.PrepareTable)
            {
                var goal = BossChainPrepOrder.NextJob(rec, boss, world, options);
                if (goal != null)
                    return new BossChainJob
                    {
                        Kind = BossChainJobKind.Prep, BossId = boss.Id, Subject = goal.Item,
                        Prep = BossChainPrepKind.Table, Amount = Math.Max(1, goal.Units),
                    };
            }
            return null;
        }

        /// <summary>
        /// Announced once per boss, and only for chains of more than one boss. The prep-plan mark
        /// shares the handled-subject store with item names.
        /// </summary>
        private void sayPlan(BossChainRecord rec, BossChainStep boss, WorldFacts world)
        {
            if (rec.Total <= 1 || rec.IsHandled(boss.Id, "prep-plan")) return;
            var goals = BossChainPrepOrder.Plan(boss, world, options);
            if (goals.Count == 0) return;
            rec.MarkHandled(boss.Id, "prep-plan", 0);
            events.Add(new BossChainEvent
            {
                Kind = BossChainEventKind.PrepPlan, BossId = boss.Id,
                Detail = goalList(goals), Prep = BossChainPrepKind.Table,
            });
        }

        private void sayShort(BossChainRecord rec, BossChainStep boss, WorldFacts world)
        {
            if (rec.IsHandled(boss.Id, "prep-short")) return;
            var goals = BossChainPrepOrder.Short(boss, world);
            if (goals.Count == 0) return;
            rec.MarkHandled(boss.Id, "prep-short", 0);
            events.Add(new BossChainEvent
            {
                Kind = BossChainEventKind.PrepShort, BossId = boss.Id,
                Detail = goalList(goals), Prep = BossChainPrepKind.Table,
            });
        }

        /// <summary>
        /// Each goal becomes item*units, joined by commas; for example, goals X with 3 and Y with 1
        /// give X*3,Y*1.
        /// </summary>
        private static string goalList(List<BossPrepGoal> goals)
        {
            var parts = new List<string>();
            foreach (var goal in goals) parts.Add(goal.Item + "*" + goal.Units.ToString());
            return string.Join(",", parts);
        }

        /// <summary>
        /// Reports the first gate or unreachable limit for this boss. Next comes from the first
        /// such limit for the boss that has a non-empty Next, which may be the reported limit
        /// itself. The mark is set before the event, so the notice appears once.
        /// </summary>
        private void sayGearLimit(BossChainRecord rec, BossChainStep boss, BossChainPlan plan)
        {
            if (rec.IsHandled(boss.Id, "gear-limit")) return;
            foreach (var limit in plan.GearLimits)
            {
                if (!string.Equals(limit.BossId, boss.Id, StringComparison.Ordinal) || !speaks(limit)) continue;
                rec.MarkHandled(boss.Id, "gear-limit", 0);
                var next = limit.Next;
                foreach (var other in plan.GearLimits)
                {
                    if (next.Length == 0 && string.Equals(other.BossId, boss.Id, StringComparison.Ordinal) && speaks(other))
                        next = other.Next;
                }
                events.Add(new BossChainEvent
                {
                    Kind = BossChainEventKind.GearLimited, BossId = boss.Id, Subject = limit.Wanted,
                    Other = limit.Gate, Detail = limit.Reason, Next = next, Prep = BossChainPrepKind.Gear,
                });
                return;
            }
        }

        private static bool speaks(BossChainGearLimit limit)
        {
            return limit.Reason == "gate" || limit.Reason == "unreachable";
        }

        /// <summary>
        /// An empty string accepts the plan. A prep job, other than Explore, whose plan still holds
        /// a summon or fight phase that is neither Done nor Skipped is refused with KillsBoss. Null
        /// arguments and boss jobs are always accepted.
        /// </summary>
        public static string PrepPlanRefusal(BossChainJob job, CampaignPlan plan)
        {
            if (job == null || plan == null || job.Kind != BossChainJobKind.Prep || job.Prep == BossChainPrepKind.Explore)
                return "";
            foreach (var phase in plan.Phases)
            {
                if ((phase.Kind == CampaignPhaseKind.SummonBoss || phase.Kind == CampaignPhaseKind.FightBoss)
                    && phase.State != CampaignPhaseState.Done && phase.State != CampaignPhaseState.Skipped)
                    return KillsBoss;
            }
            return "";
        }

        /// <summary>
        /// Maps a planner stage to a prep kind, returning None when the matching option is off.
        /// Mead and ResistMead share the PrepareMeads switch. Table is never produced here; it
        /// comes only from the table fallback.
        /// </summary>
        private BossChainPrepKind prepKindOf(BossChainStageKind kind)
        {
            switch (kind)
            {
                case BossChainStageKind.Food:
                    return options.PrepareFood ? BossChainPrepKind.Food : BossChainPrepKind.None;
                case BossChainStageKind.Mead:
                    return options.PrepareMeads ? BossChainPrepKind.Mead : BossChainPrepKind.None;
                case BossChainStageKind.ResistMead:
                    return options.PrepareMeads ? BossChainPrepKind.ResistMead : BossChainPrepKind.None;
                case BossChainStageKind.Gear:
                    return options.PrepareGear ? BossChainPrepKind.Gear : BossChainPrepKind.None;
                case BossChainStageKind.ExploreBiome:
                    return options.PrepareExplore ? BossChainPrepKind.Explore : BossChainPrepKind.None;
                case BossChainStageKind.CampKit:
                    return options.PrepareCamp ? BossChainPrepKind.CampKit : BossChainPrepKind.None;
                case BossChainStageKind.PortalKit:
                    return options.PreparePortal ? BossChainPrepKind.PortalKit : BossChainPrepKind.None;
                default:
                    return BossChainPrepKind.None;
            }
        }

        /// <summary>
        /// Finds the highest-ordered defeated boss before the first pending one, never past the
        /// target. It returns null when nothing fell since the chain began, meaning Total is not
        /// above the pending count. For example, with A, B, C, target C and Total 3: once A falls,
        /// pending is B, C, and the scan returns A.
        /// </summary>
        private static BossChainStep lastFallen(BossChainRecord rec, BossChainStep target, List<BossChainStep> pending, WorldFacts world)
        {
            if (rec.Total - pending.Count <= 0) return null;
            BossChainStep fallen = null;
            foreach (var step in BossChainData.Steps)
            {
                if (step.Order > target.Order) break;
                if (pending.Count > 0 && step.Order >= pending[0].Order) break;
                if (world.Defeated(step.DefeatKey)) fallen = step;
            }
            return fallen;
        }

        /// <summary>
        /// Each fallen boss gets at most one home walk. If no home is known, the distance is NaN,
        /// or the companion is already near home, the walk is marked done silently. Otherwise the
        /// walk is started once and a GoHome action carries the boss id. Later Steps hold while the
        /// walk is active and then mark it done.
        /// </summary>
        private BossChainAction homeStep(BossChainRecord rec, BossChainFacts f, BossChainStep target, List<BossChainStep> pending)
        {
            if (!options.GoHome) return null;
            var fallen = lastFallen(rec, target, pending, f.World);
            if (fallen == null || rec.IsHandled(fallen.Id, HomeDoneMark)) return null;
            if (!rec.IsHandled(fallen.Id, HomeStartedMark))
            {
                if (!f.HomeKnown || float.IsNaN(f.DistanceFromHome) || f.DistanceFromHome <= options.HomeNearMeters)
                {
                    rec.MarkHandled(fallen.Id, HomeDoneMark, 0);
                    return null;
                }
                // Returning None rather than null stops choose for this Step without marking
                // anything, so the walk is tried again after recovery.
                if (f.DeathRecoveryActive) return BossChainAction.None;
                rec.MarkHandled(fallen.Id, HomeStartedMark, 0);
                events.Add(new BossChainEvent
                {
                    Kind = BossChainEventKind.HomeStarted, BossId = fallen.Id,
                    Done = Math.Max(0, rec.Total - pending.Count), Total = rec.Total,
                });
                return new BossChainAction { Kind = BossChainActionKind.GoHome, Reason = fallen.Id };
            }
            if (f.HomeWalkActive) return BossChainAction.None;
            rec.MarkHandled(fallen.Id, HomeDoneMark, 0);
            return null;
        }

        /// <summary>
        /// Marks the walk done with value 1, so homeStep stops retrying it and the chain moves on
        /// to the next boss.
        /// </summary>
        public void HomeFailed(BossChainRecord rec, string bossId, string detail)
        {
            events.Clear();
            if (rec == null) return;
            rec.MarkHandled(bossId, HomeDoneMark, 1);
            events.Add(new BossChainEvent { Kind = BossChainEventKind.HomeSkipped, BossId = bossId, Detail = detail ?? "" });
        }

        /// <summary>
        /// The host calls this after a campaign has actually started. It copies the job into the
        /// record and resets the per-job trackers. A boss job adds an attempt; any other job adds a
        /// prep start. Both counters are capped at 255.
        /// </summary>
        public void Started(BossChainRecord rec, BossChainJob job, string planId)
        {
            events.Clear();
            rec.JobKind = job.Kind;
            rec.JobBoss = job.BossId;
            rec.JobSubject = job.Subject;
            rec.JobPrep = job.Prep;
            rec.JobAmount = job.Amount;
            rec.JobPlanId = planId ?? "";
            // The new campaign's deaths are measured from zero, so accountDeaths counts them all.
            rec.JobDeathsSeen = 0;
            rec.CancelWhy = BossChainCancelWhy.None;
            rec.JobBlock = 0;
            var counters = rec.Counter(job.BossId);
            if (job.Kind == BossChainJobKind.Boss)
            {
                counters.Attempts = Math.Min(255, counters.Attempts + 1);
                return;
            }
            counters.PrepStarted = Math.Min(255, counters.PrepStarted + 1);
        }

        /// <summary>
        /// A failed prep start still uses up prep budget. A Satisfied code is recorded as success
        /// with no event; any other code is a skip and raises PrepSkipped with the default block. A
        /// failed boss start counts as an attempt and pauses the run with NoPlan.
        /// </summary>
        public void StartFailed(BossChainRecord rec, BossChainJob job, CampaignStartCode code, string detail, BossChainFacts f)
        {
            events.Clear();
            var target = TargetOf(rec);
            if (job.Kind == BossChainJobKind.Prep)
            {
                var satisfied = code == CampaignStartCode.Satisfied;
                rec.Counter(job.BossId).PrepStarted = Math.Min(255, rec.Counter(job.BossId).PrepStarted + 1);
                rec.MarkHandled(job.BossId, job.Subject, (byte)(satisfied ? 0 : 1));
                if (!satisfied)
                    events.Add(skipped(rec, job.BossId, job.Subject, job.Prep, default(CampaignBlock), detail ?? "", f.World));
                return;
            }
            var counters = rec.Counter(job.BossId);
            counters.Attempts = Math.Min(255, counters.Attempts + 1);
            if (target != null) Pause(rec, BossChainStop.NoPlan, job.BossId, target, f.World, detail ?? "");
        }

        /// <summary>
        /// Pauses a running chain with NoPlan. The event names the first pending boss, or the job's
        /// boss when nothing is pending.
        /// </summary>
        public void Stall(BossChainRecord rec, BossChainFacts f, string detail)
        {
            events.Clear();
            if (rec == null || f == null || rec.State != BossChainRunState.Running) return;
            var target = TargetOf(rec);
            if (target == null) return;
            var pending = PendingUpTo(target, f.World);
            Pause(rec, BossChainStop.NoPlan, pending.Count > 0 ? pending[0].Id : rec.JobBoss, target, f.World, detail ?? "");
        }

        /// <summary>
        /// Only a paused record can resume. For stops tied to the current boss's limits or outcome,
        /// that boss's deaths and attempts are zeroed so choose does not pause again at once. Prep
        /// starts are not reset. Other stops, such as Foreign or Reload, resume with counters
        /// unchanged.
        /// </summary>
        public bool Resume(BossChainRecord rec, BossChainFacts f)
        {
            events.Clear();
            if (rec.State != BossChainRunState.Paused) return false;
            var stop = rec.Stop;
            if (stop == BossChainStop.Deaths || stop == BossChainStop.Attempts || stop == BossChainStop.CampaignEnded
                || stop == BossChainStop.NotDefeated || stop == BossChainStop.NoPlan)
            {
                var target = TargetOf(rec);
                var pending = target != null ? PendingUpTo(target, f.World) : new List<BossChainStep>();
                if (pending.Count > 0)
                {
                    var counters = rec.Counter(pending[0].Id);
                    counters.Deaths = 0;
                    counters.Attempts = 0;
                }
            }
            rec.State = BossChainRunState.Running;
            rec.Stop = BossChainStop.None;
            events.Add(new BossChainEvent { Kind = BossChainEventKind.Resumed });
            return true;
        }

        /// <summary>
        /// True only for an item-stand or dungeon pause whose first pending boss is still
        /// unsupported under the current options. In that case choose would pause again with the
        /// same reason right after a Resume.
        /// </summary>
        public bool ResumeWouldStandStill(BossChainRecord rec, BossChainFacts f)
        {
            if (rec == null || f == null || rec.State != BossChainRunState.Paused) return false;
            if (rec.Stop != BossChainStop.ItemStands && rec.Stop != BossChainStop.DungeonAltar) return false;
            var target = TargetOf(rec);
            if (target == null) return false;
            var pending = PendingUpTo(target, f.World);
            return pending.Count > 0 && Unsupported(pending[0], options) != BossChainStop.None;
        }

        public void Cancel(BossChainRecord rec, BossChainFacts f)
        {
            events.Clear();
            if (!rec.Active) return;
            var target = TargetOf(rec);
            // Progress is measured before the state changes, so the Cancelled event reports how
            // many bosses fell.
            var left = target != null ? PendingUpTo(target, f.World).Count : 0;
            rec.State = BossChainRunState.Cancelled;
            rec.Stop = BossChainStop.None;
            rec.ClearJob();
            events.Add(new BossChainEvent
            {
                Kind = BossChainEventKind.Cancelled, BossId = rec.Target,
                Done = Math.Max(0, rec.Total - left), Total = rec.Total,
            });
        }

        // The Bosses panel's one-glance reading of this run: the bar counts
        // down the table to the target, the phase names what the run is doing
        // right now, and Position says which boss of how many is in hand.
        public BossChainView Describe(BossChainRecord rec, BossChainFacts f)
        {
            var view = new BossChainView
            {
                State = rec.State, Stop = rec.Stop, Target = rec.Target, Total = rec.Total,
            };
            var target = TargetOf(rec);
            if (target == null) return view;
            var pending = PendingUpTo(target, f.World);
            // Done is clamped to the range 0 to Total, and Position is Done plus 1, clamped to 1
            // through Total. For example, Total 3 with one pending gives Done 2 and Position 3;
            // with none pending, Done 3 and Position stays 3.
            view.Done = Math.Max(0, Math.Min(rec.Total, rec.Total - pending.Count));
            view.Position = Math.Max(1, Math.Min(Math.Max(1, rec.Total), view.Done + 1));
            if (rec.State == BossChainRunState.Done)
            {
                view.Phase = BossChainPhase.Done;
                return view;
            }
            if (options.GoHome && rec.State == BossChainRunState.Running)
            {
                var fallen = lastFallen(rec, target, pending, f.World);
                // A walk that started but is not marked done shows as Returning. The boss shown is
                // the next pending one, or the fallen one once none remain.
                if (fallen != null && rec.IsHandled(fallen.Id, HomeStartedMark) && !rec.IsHandled(fallen.Id, HomeDoneMark))
                {
                    view.Phase = BossChainPhase.Returning;
                    view.Boss = pending.Count > 0 ? pending[0].Id : fallen.Id;
                    return view;
                }
            }
            if (pending.Count == 0)
            {
                view.Phase = BossChainPhase.Between;
                return view;
            }
            // The boss of the job in flight takes precedence when it still resolves; otherwise the
            // first pending boss is shown.
            var boss = rec.JobBoss.Length <= 0 ? pending[0] : ById(rec.JobBoss) ?? pending[0];
            view.Boss = boss.Id;
            if (rec.State == BossChainRunState.Paused)
            {
                view.Phase = BossChainPhase.Stopped;
                return view;
            }
            if (rec.JobKind == BossChainJobKind.Boss)
            {
                view.Phase = BossChainPhase.Boss;
                return view;
            }
            // Lists the current job's prep kind first, then each enabled stage kind for this boss
            // that still has unhandled work, each kind once. Food counts while any plannable food
            // is unhandled. Table is added if a table goal remains.
            var prep = new List<BossChainPrepKind>();
            if (rec.JobKind == BossChainJobKind.Prep && rec.JobPrep != BossChainPrepKind.None)
                prep.Add(rec.JobPrep);
            foreach (var stage in planFor(rec, boss, f.World).Stages)
            {
                if (!string.Equals(stage.BossId, boss.Id, StringComparison.Ordinal)) continue;
                var kind = prepKindOf(stage.Kind);
                if (kind == BossChainPrepKind.None || prep.Contains(kind)) continue;
                if (kind != BossChainPrepKind.Food && rec.IsHandled(boss.Id, stage.Subject)) continue;
                if (kind == BossChainPrepKind.Food
                    && BossChainProgression.PlannableOf(boss.Prep.Foods, boss).All(food => rec.IsHandled(boss.Id, food)))
                    continue;
                prep.Add(kind);
            }
            if (options.PrepareTable && !prep.Contains(BossChainPrepKind.Table)
                && BossChainPrepOrder.NextJob(rec, boss, f.World, options) != null)
                prep.Add(BossChainPrepKind.Table);
            view.Prep = prep;
            // A prep job in flight shows as Preparing even when no further kinds are left.
            view.Phase = prep.Count > 0 || rec.JobKind == BossChainJobKind.Prep ? BossChainPhase.Preparing : BossChainPhase.Between;
            return view;
        }

        /// <summary>
        /// Resumes a reload pause with no counter reset, but only when the same plan is still open
        /// and Running. The next Step then watches that campaign as usual.
        /// </summary>
        private void autoSync(BossChainRecord rec, BossChainFacts f)
        {
            if (rec.Stop != BossChainStop.Reload || !f.CampaignOpen || rec.JobPlanId.Length == 0) return;
            if (!string.Equals(f.CampaignPlanId, rec.JobPlanId, StringComparison.Ordinal)
                || f.CampaignStatus != CampaignStatus.Running)
                return;
            rec.State = BossChainRunState.Running;
            rec.Stop = BossChainStop.None;
            events.Add(new BossChainEvent { Kind = BossChainEventKind.Resumed });
        }

        /// <summary>
        /// A Foreign pause keeps CancelWhy and JobBlock, so a cancel already requested and its
        /// block code survive until the job is settled. Every other stop clears them. Job fields
        /// are left for resolveJob.
        /// </summary>
        private void Pause(BossChainRecord rec, BossChainStop stop, string bossId, BossChainStep target, WorldFacts world, string detail = "")
        {
            rec.State = BossChainRunState.Paused;
            rec.Stop = stop;
            if (stop != BossChainStop.Foreign)
            {
                rec.CancelWhy = BossChainCancelWhy.None;
                rec.JobBlock = 0;
            }
            var left = PendingUpTo(target, world).Count;
            events.Add(new BossChainEvent
            {
                Kind = BossChainEventKind.Stopped, BossId = bossId, Stop = stop, Detail = detail,
                Done = Math.Max(0, rec.Total - left), Total = rec.Total,
            });
        }

        private static BossChainStep TargetOf(BossChainRecord rec)
        {
            return ById(rec.Target);
        }

        /// <summary>
        /// Matches the id ordinally and case-sensitively against the boss table. Null, empty or
        /// unknown ids give null.
        /// </summary>
        public static BossChainStep ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var step in BossChainData.Steps)
                if (string.Equals(step.Id, id, StringComparison.Ordinal))
                    return step;
            return null;
        }
    }
}
