/*
 * Runs one BuildStation campaign phase as a tick-driven state machine over an IStationWorld,
 * moving through the stages Idle, Recover, Build, Verify and Ended. Begin resolves the requested
 * station and level. It then resumes a persisted journal that still has unresolved parts, or plans
 * from the pieces already standing and saves a fresh journal before anything is spent. Each Tick
 * works on the first part that does not stand yet: it finds a site, walks there, checks working
 * conditions, then moves the part through prepared, paid and placed, saving between steps, and
 * finally confirms it after a settle delay. Once every part stands, the game's own level count and
 * usability measurement decide between Done and a blocked result. Material, tool and condition
 * needs are published on the context's board.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Builds a station or smelter up to a wanted level from the game's own data. There is no list of stations
    /// here: the target is resolved from the catalogue, built from the materials the NPC carries, and confirmed
    /// by the game's own level count - or not confirmed at all, in which case nothing is counted.
    /// </summary>
    public sealed class StationBuildExecutor : ICampaignPhaseExecutor
    {
        /// <summary>
        /// Reach threshold. Recovery treats the body as arrived within ReachMeters + 0.5 (3.5 m),
        /// while building needs ReachMeters - 0.4 (2.6 m).
        /// </summary>
        public const float ReachMeters = 3.0f;
        /// <summary>
        /// On open ground the walk targets a point this far short of the site, on the NPC's side;
        /// it is also the stop distance for that walk.
        /// </summary>
        public const float StopMeters = 1.9f;
        /// <summary>
        /// A new best distance counts as progress only when it is at least this much closer than
        /// the previous best.
        /// </summary>
        public const float ApproachProgressMeters = 0.4f;
        /// <summary>
        /// Seconds of frame time without progress before Approach gives up on the current part.
        /// </summary>
        public const float ApproachStallSeconds = 8.0f;
        /// <summary>
        /// Radius around an extension's parent station in which houses are collected for indoor
        /// site candidates.
        /// </summary>
        public const float HouseSearchRadius = 40.0f;
        /// <summary>
        /// A point more than this height above the ground beside it is treated as on a house floor.
        /// The body counts as off that floor when its height differs by more than 1.5 times this
        /// value (0.9 m).
        /// </summary>
        public const float FloorLiftMeters = 0.6f;
        public const float FloorStopMeters = 1.2f;
        /// <summary>
        /// Delay between placing a piece and verifying it, so the game's support check has run
        /// first.
        /// </summary>
        public const float SettleSeconds = 2.5f;
        /// <summary>
        /// Grace window, measured from verifyStarted, for the game to count the level or measure
        /// usability before the phase gives up.
        /// </summary>
        public const float VerifySeconds = 6.0f;
        /// <summary>
        /// Limit for waiting on stamina. Stance and busy waits use the shorter limit below, and
        /// both share waitStarted.
        /// </summary>
        public const float StaminaWaitSeconds = 45.0f;
        public const float StanceWaitSeconds = 10.0f;
        /// <summary>
        /// Re-sites allowed per BeginBuilding. The check is ++resites &gt; MaximumResites, so the
        /// fourth re-site stops the phase.
        /// </summary>
        public const int MaximumResites = 3;
        /// <summary>
        /// Distance in the XZ plane within which a candidate counts as the same ground as an
        /// earlier failed site.
        /// </summary>
        public const float FailedSiteRadius = 1.5f;
        /// <summary>
        /// How long a failing inventory save is retried before building stops. Nothing has been
        /// spent while this wait runs.
        /// </summary>
        public const double SaveWaitSeconds = 20.0;

        /// <summary>
        /// Idle means Begin has not run or has only held. Ended is terminal until the next Begin,
        /// and Tick then just returns the cached last result.
        /// </summary>
        private enum Stage : byte { Idle, Recover, Build, Verify, Ended }

        private readonly IStationWorld world;
        private CampaignContext context;
        private Stage stage = Stage.Idle;
        /// <summary>
        /// Cached result of the most recent step. Tick returns it unchanged once the stage is
        /// Ended.
        /// </summary>
        private CampaignPhaseProgress last = CampaignPhaseProgress.Running("idle", 0);
        private StationJournal journal;
        private StationPlan plan;
        /// <summary>
        /// The standing station to verify when the plan found the level already built; only
        /// TickVerify reads it, and only when no journal is kept.
        /// </summary>
        private StationStanding finishing;
        private StationSiteSearch search;
        private StationSiteRequest searchRequest;
        /// <summary>
        /// Index of the part the current site search belongs to; -1 means no search is in progress.
        /// </summary>
        private int searchPart = -1;
        private int resites;
        /// <summary>
        /// Highest level seen on the game's standing station during this run. RefreshLevel only
        /// ever raises it, and LevelDone clamps it for reporting.
        /// </summary>
        private int knownLevel;
        private bool cancelled;
        /// <summary>
        /// World time of the latest placement or settled payment. 0 means none, and ConfirmPlaced
        /// measures SettleSeconds from it.
        /// </summary>
        private double placedAt;
        private double verifyStarted;
        /// <summary>
        /// Start of the current stance or stamina wait; 0 means no wait is running.
        /// </summary>
        private double waitStarted;
        private double saveFailedSince;
        private float stall;
        private float bestDistance = float.PositiveInfinity;
        /// <summary>
        /// Part index that bestDistance and stall belong to; int.MinValue means no approach is
        /// being tracked.
        /// </summary>
        private int stallKey = int.MinValue;
        /// <summary>
        /// Board keys this executor set itself, so ClearNeeds removes only those and leaves other
        /// keys alone.
        /// </summary>
        private readonly List<string> publishedNeeds = new List<string>();
        /// <summary>
        /// XZ positions whose working conditions failed this run. The site inspector marks
        /// candidates near them as overlapping.
        /// </summary>
        private readonly List<CampaignPoint> failedSites = new List<CampaignPoint>();
        private string wantedStation = "";
        private string preferred = "";
        /// <summary>
        /// Target level, clamped to 1..8 in Begin and raised to at least 2 when an extension was
        /// named.
        /// </summary>
        private int wantedLevel = 1;

        public StationBuildExecutor(IStationWorld world)
        {
            this.world = world ?? throw new ArgumentNullException(nameof(world));
        }

        public CampaignPhaseKind Kind => CampaignPhaseKind.BuildStation;
        /// <summary>
        /// The movement or idle instruction for the body. Almost every step replaces it, and an
        /// idle order carries the status text.
        /// </summary>
        public StationOrder Order { get; private set; } = StationOrder.Idle("");
        public string PlayerText { get; private set; } = "";
        public IReadOnlyList<StationMaterialNeed> Needs { get; private set; } = Array.Empty<StationMaterialNeed>();
        public StationJournal Journal => journal;
        public StationPlan Plan => plan;
        public CampaignPhaseProgress Last => last;
        /// <summary>
        /// True while a Recover, Build or Verify stage is pending.
        /// </summary>
        public bool Active => stage != Stage.Idle && stage != Stage.Ended;

        /// <summary>
        /// Starts a phase from scratch. Every early exit returns a result immediately, and only the
        /// Recover and Build paths leave work for Tick.
        /// </summary>
        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            if (phase == null) throw new ArgumentNullException(nameof(phase));
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Reset runs before the context is replaced, so needs published by a previous run are
            // removed from that run's board.
            Reset();
            this.context = context;
            if (phase.Kind != CampaignPhaseKind.BuildStation)
                return End(CampaignPhaseProgress.Failed(CampaignBlock.Unsupported, "not a BuildStation phase", false), "");

            wantedStation = phase.Primary;
            preferred = "";
            // Clamps the requested amount to a level between 1 and 8; for example 0 becomes 1 and
            // 12 becomes 8.
            wantedLevel = phase.Amount < 1 ? 1 : (phase.Amount > 8 ? 8 : phase.Amount);
            if (wantedStation.Length == 0)
                return End(CampaignPhaseProgress.Blocked(CampaignBlock.UnknownItem, "no station named", false), "");
            StationPieceInfo named = world.Catalog.Find(wantedStation);
            if (named != null && named.Kind == StationPieceKind.Extension)
            {
                /* An extension is a preference, not a station: the request becomes its station, at level 2 at
                   least, with the extension preferred. */
                preferred = named.Prefab;
                if (wantedLevel < 2) wantedLevel = 2;
                // The phase's Where value names the parent station only when it resolves to a
                // station. Otherwise the extension's own ExtendsStationId is used.
                wantedStation = phase.Where.Length > 0 && Resolve(phase.Where) != null ? phase.Where : named.ExtendsStationId;
            }
            // Hold does not change the stage, and here it is still Idle after Reset, so later
            // Ticks report "not started" until Begin runs again.
            if (!context.ExecutorLeaseHeld || !world.Owned)
                return Hold(CampaignBlock.ExecutorBusy, "not the owner of the body", true, "station.block.owner");
            if (context.Dead)
                return End(CampaignPhaseProgress.Failed(CampaignBlock.Dead, "the NPC is dead", false), "");

            // A journal with unresolved parts is reconciled before any planning, because the plan
            // must see the world as recovery leaves it.
            StationJournal restored = world.LoadJournal();
            if (restored != null && restored.HasUnresolved)
            {
                journal = restored;
                stage = Stage.Recover;
                return Running(Text("station.st.recover", Label(restored.TargetPrefab)));
            }
            return PlanAndStart(restored);
        }

        /// <summary>
        /// Plans from the pieces standing around the base, or around the NPC when there is no base.
        /// It then resumes the restored journal, finishes an already standing station, or saves a
        /// new journal and starts building. Begin calls it directly, and TickRecover calls it once
        /// recovery is complete.
        /// </summary>
        private CampaignPhaseProgress PlanAndStart(StationJournal restored)
        {
            CampaignContext view = context;
            CampaignPoint baseAt = view.Base;
            // The standing scan covers 60 m around this point.
            CampaignPoint around = baseAt.Known ? baseAt : world.Position;
            IReadOnlyList<StationStanding> standing = world.Standing(around, 60.0f);

            StationPlanInput input = new StationPlanInput
            {
                Catalog = world.Catalog,
                Station = wantedStation,
                Level = wantedLevel,
                Standing = standing,
                Held = world.Held,
                HasTool = world.ToolReady,
                Known = world.PieceKnown,
                Preferred = preferred,
                AnchorX = baseAt.Known ? baseAt.X : float.NaN,
                AnchorZ = baseAt.Known ? baseAt.Z : float.NaN,
                BaseRadius = 24.0f,
            };
            plan = StationPlanner.Plan(input);
            knownLevel = plan.CurrentLevel;

            /* Continue an interrupted build instead of planning over it - but only when the plan from the
               standing pieces agrees that the remaining parts are still wanted. */
            if (restored != null && !restored.IsTerminal && restored.Parts.Any(p => !p.Standing)
                && plan.Status == StationPlanStatus.Ready && Matches(restored))
            {
                journal = restored;
                // A resumed journal that had been blocked becomes active again, with its old
                // reason cleared.
                if (journal.Status == StationJournalStatus.Blocked) { journal.Status = StationJournalStatus.Active; journal.SetReason(""); }
                return BeginBuilding();
            }

            // Every status except Ready ends the phase here. Among these, only
            // ExtensionNeedsStation is reported as retryable.
            switch (plan.Status)
            {
                case StationPlanStatus.AlreadyStanding:
                    // The restored journal is kept only when all its parts stand and it matches
                    // this request, so Finish can mark it Completed. Otherwise the journal stays
                    // null and TickVerify falls back to finishing.
                    if (restored != null && !restored.IsTerminal && restored.AllStanding && Matches(restored)) journal = restored;
                    return BeginFinish(plan.Existing);
                case StationPlanStatus.UnknownStation:
                    return End(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge, Clip("no buildable piece carries station " + wantedStation), false),
                        Text("station.block.unknown", wantedStation));
                case StationPlanStatus.NotAStation:
                    return End(CampaignPhaseProgress.Blocked(CampaignBlock.UnknownItem, Clip(wantedStation + " is not a station"), false),
                        Text("station.block.notstation", wantedStation));
                case StationPlanStatus.InvalidLevel:
                    return End(CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported, "station level out of bounds", false),
                        Text("station.block.level_invalid", wantedStation, wantedLevel));
                case StationPlanStatus.LevelUnreachable:
                    return End(CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported, Clip(plan.Reason), false),
                        Text("station.block.level_unreachable", Label(plan.Target.Prefab), wantedLevel));
                case StationPlanStatus.Unavailable:
                    return End(CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported, Clip(plan.Subject + ": " + plan.Reason), false),
                        Text("station.block.unavailable", Label(plan.Subject)));
                case StationPlanStatus.PrerequisiteUnknown:
                case StationPlanStatus.PrerequisiteCycle:
                    return End(CampaignPhaseProgress.Blocked(CampaignBlock.DependencyCycle, Clip(plan.Reason), false),
                        Text("station.block.prerequisite", plan.Subject));
                case StationPlanStatus.ExtensionMismatch:
                    return End(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, Clip(plan.Reason), false),
                        Text("station.block.mismatch", Label(plan.Subject), Label(plan.Target.Prefab)));
                case StationPlanStatus.ExtensionNeedsStation:
                    return End(CampaignPhaseProgress.Blocked(CampaignBlock.MissingStation, Clip(plan.Reason), true),
                        Text("station.block.extstation", Label(plan.Target.Prefab), Label(StationNameOf(plan.Subject))));
                case StationPlanStatus.TooManyParts:
                    return End(CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported, Clip(plan.Reason), false),
                        Text("station.block.toomany", Label(plan.Target.Prefab), 8));
                case StationPlanStatus.PieceNotKnown:
                    string unknown = Text("station.block.pieceunknown", Label(plan.Subject));
                    return End(CampaignPhaseProgress.NeedHelp(unknown, Clip("commander does not know piece " + plan.Subject)), unknown);
            }

            // The Build right is checked only after planning, so the refusal can name the target
            // prefab and level. An already standing station finishes without it.
            if (!context.Has(CampaignRights.Build))
            {
                string off = Text("station.block.permission", Label(plan.Target.Prefab), wantedLevel);
                return End(new CampaignPhaseProgress(CampaignPhaseState.Blocked, "building stations is not allowed (Build right is off)", 0,
                    CampaignBlock.PermissionOff, false, off, 0), off);
            }

            // The journal stores this anchor, and every later site search and standing lookup is
            // measured from it.
            CampaignPoint anchor = baseAt;
            if (!anchor.Known)
            {
                string needBase = Text("station.block.nobase", Label(plan.Target.Prefab));
                return End(CampaignPhaseProgress.NeedHelp(needBase, "no base anchor to build around"), needBase);
            }
            // A budget of 0 or less means no distance limit.
            if (context.Budget.MaxDistanceFromBase > 0.0f && context.DistanceFromBase > context.Budget.MaxDistanceFromBase)
                return End(CampaignPhaseProgress.Blocked(CampaignBlock.TooFar, "beyond the base distance budget", true),
                    Text("station.block.toofar"));

            StationJournal created;
            try
            {
                // FromPlan can reject the plan with an ArgumentException; that becomes a
                // non-retryable Failed result before anything is saved or spent.
                created = StationJournal.FromPlan(plan, world.NpcId, world.WorldUid, world.Commander, anchor.X, anchor.Y, anchor.Z);
            }
            catch (ArgumentException error)
            {
                return End(CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, Clip("the journal cannot be created: " + error.Message), false),
                    Text("station.block.notsaved"));
            }
            // The journal is saved before any material is spent, so a restart always finds the
            // operation it belongs to.
            if (!world.SaveJournal(created))
                return End(CampaignPhaseProgress.Failed(CampaignBlock.Unverified, "the station journal could not be saved; nothing was spent", true),
                    Text("station.block.notsaved"));
            journal = created;
            return BeginBuilding();
        }

        /* A journal belongs to one target, level and scope; resuming it under another request would finish the
           wrong thing. */
        private bool Matches(StationJournal j)
        {
            // A smelter journal is compared at level 1 whatever level was asked; a smelter request
            // for level 3, for example, matches a journal with WantedLevel 1.
            StationPieceInfo target = Resolve(wantedStation);
            if (target == null) return false;
            int asked = target.Kind == StationPieceKind.Smelter ? 1 : wantedLevel;
            return j.StationId == target.StationId && j.TargetPrefab == target.Prefab && j.WantedLevel == asked;
        }

        /// <summary>
        /// Resolves a concrete prefab at its exact identity first, then by station id.
        /// </summary>
        private StationPieceInfo Resolve(string id)
        {
            // With the full StationCatalog its own Resolve is used. Otherwise the id is tried as a
            // prefab, then as a station id as given and with each of two prefixes. Only a result
            // that is a station is returned.
            IStationCatalog catalog = world.Catalog;
            StationCatalog full = catalog as StationCatalog;
            if (full != null) return full.Resolve(id);
            StationPieceInfo standing = catalog.Find(id) ?? catalog.ForStation(id) ?? catalog.ForStation("cs:" + id) ?? catalog.ForStation("sm:" + id);
            return standing != null && standing.IsStation ? standing : null;
        }

        private CampaignPhaseProgress BeginBuilding()
        {
            // Clears the search and approach state while the journal's part statuses keep the real
            // progress, so building can restart at any part.
            stage = Stage.Build;
            search = null;
            searchPart = -1;
            resites = 0;
            stall = 0.0f;
            bestDistance = float.PositiveInfinity;
            stallKey = int.MinValue;
            waitStarted = 0;
            // With materials planned, the status lists each item as held/needed with held capped
            // at the need. For example, 14 wood against a need of 10 shows "Wood 10/10".
            return Running(plan != null && plan.Materials.Count > 0
                ? Text("station.st.need", NeedTarget(), NeedList(plan.Materials))
                : Text("station.st.scan"),
                fraction: Fraction(), done: LevelDone());
        }

        private static string NeedList(IReadOnlyList<StationMaterialNeed> materials)
        {
            return string.Join(", ", materials.Select(m => m.Item + " "
                + Math.Min(m.Have, m.Need).ToString(CultureInfo.InvariantCulture) + "/" + m.Need.ToString(CultureInfo.InvariantCulture)));
        }

        private string NeedTarget()
        {
            if (plan == null) return Label(wantedStation);
            List<StationPlanPart> parts = plan.Parts;
            // A one-part plan is named after that part's prefab; otherwise the target prefab is
            // used, or the requested station when there is no target.
            return parts.Count == 1 ? Label(parts[0].Prefab) : Label(plan.Target != null ? plan.Target.Prefab : wantedStation);
        }

        /// <summary>The prefab a planner subject names; the station id itself when it is unknown in this client.</summary>
        private string StationNameOf(string stationId)
        {
            StationPieceInfo info = world.Catalog.ForStation(stationId);
            return info != null ? info.Prefab : stationId;
        }

        private CampaignPhaseProgress BeginFinish(StationStanding standing)
        {
            // Used only when the plan says the level already stands. The verify clock starts here,
            // so the usability measurement gets its grace window.
            finishing = standing;
            stage = Stage.Verify;
            verifyStarted = world.NowSeconds;
            return TickVerify();
        }

        /// <summary>
        /// Checks run in a fixed order: cancelled, not started, ended, ownership, death, time
        /// budget, then danger. Only after all of them does the current stage advance by one step.
        /// </summary>
        public CampaignPhaseProgress Tick(float dt)
        {
            if (cancelled) return last = CampaignPhaseProgress.Blocked(CampaignBlock.Other, "cancelled", true, Fraction(), LevelDone());
            if (stage == Stage.Idle) return last = CampaignPhaseProgress.Blocked(CampaignBlock.Other, "not started", true);
            if (stage == Stage.Ended) return last;

            CampaignContext view = context;
            // A frame time that is NaN, infinite, negative or over 5 s counts as 0, so a hitch
            // neither trips the stall timer nor inflates Elapsed.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0.0f || dt > 5.0f) dt = 0.0f;
            // Losing the body holds without ending the stage, so a later Tick resumes once the
            // lease and ownership return.
            if (!view.ExecutorLeaseHeld || !world.Owned)
                return Hold(CampaignBlock.ExecutorBusy, "not the owner of the body", true, "station.block.owner");
            if (view.Dead) return End(CampaignPhaseProgress.Failed(CampaignBlock.Dead, "the NPC died", false, Fraction(), LevelDone()), "");
            // Elapsed is capped at 1e9 seconds so it cannot grow without bound.
            if (journal != null) journal.Elapsed = Math.Min(1e9f, journal.Elapsed + dt);
            if (view.Budget.SecondsLeft <= 0.0) return Hold(CampaignBlock.BudgetTime, "the phase time budget is spent", true, "station.block.budget");
            // While there is danger the phase keeps reporting Running with an idle order and
            // leaves the stage untouched.
            if (view.ThreatNear || view.InCombat || view.Hazard || view.Freezing)
            {
                Order = StationOrder.Idle(Text("station.st.danger"));
                return last = CampaignPhaseProgress.Running("danger near: building waits", Fraction(), LevelDone());
            }

            // An InvalidOperationException from any stage ends the phase as a non-retryable
            // inconsistency; other exceptions propagate to the caller.
            try
            {
                switch (stage)
                {
                    case Stage.Recover: return TickRecover();
                    case Stage.Verify: return TickVerify();
                    default: return TickBuild(dt);
                }
            }
            catch (InvalidOperationException error)
            {
                return Stop(CampaignBlock.Inconsistent, "operation stopped: " + error.Message, false, "station.block.operation", error.Message);
            }
        }

        /// <summary>
        /// Finishes an operation a restart interrupted, step by step and only on evidence: a persisted after-marker
        /// is trusted when the world and inventory agree, an ambiguous world result is never guessed, and an
        /// unpaid intent is retried rather than declared lost.
        /// </summary>
        private CampaignPhaseProgress TickRecover()
        {
            StationJournal j = journal;
            // Parts are reconciled in journal order, one decision per tick.
            int index = j.Parts.FindIndex(p => p.Unresolved);
            if (index < 0)
            {
                StationJournal ready = j;
                // The journal is dropped and passed to PlanAndStart as the restored one, so it can
                // be resumed only if the new plan still matches it.
                journal = null;
                /* The plan is rebuilt from the world the recovery just changed. */
                return PlanAndStart(ready);
            }
            StationJournalPart part = j.Parts[index];
            CampaignPoint site = new CampaignPoint(part.X, part.Y, part.Z);
            CampaignPoint at = world.Position;
            // Pieces are counted only from within 3.5 m of the site and on the same floor as it.
            if (at.DistanceTo(site) > ReachMeters + 0.5f || OffFloor(site))
            {
                Order = WalkTo(site, Text("station.st.recover", Label(part.Prefab)));
                return last = CampaignPhaseProgress.Running("returning to reconcile an unfinished piece", Fraction(), LevelDone());
            }
            string operationId = j.OperationId(index);
            string objectId;
            // Looks up pieces tagged with this part's operation id at the part's XZ position and
            // returns the object id of one that was found.
            int found = world.CountOperationPieces(operationId, part.X, part.Z, out objectId);
            string current = world.InventoryHash();
            // A part recorded as placed, with an object id, no piece found and the inventory
            // exactly as it was after payment, was paid and placed and is now gone. It is marked
            // Lost and is neither rebuilt nor refunded.
            if (part.Status == BuildingPartStatus.Placed && found == 0 && !string.IsNullOrEmpty(part.ObjectId) && current == part.AfterInventoryHash)
            {
                part.Status = BuildingPartStatus.Lost;
                j.Status = StationJournalStatus.Blocked;
                j.SetReason("a paid and recorded piece is gone");
                j.Record("lost " + operationId);
                world.SaveJournal(j);
                return Stop(CampaignBlock.Inconsistent, "a paid and placed piece is missing; not repeated, not refunded",
                    false, "station.block.lost", Label(part.Prefab));
            }

            switch (StationRecovery.Decide(part, current, found))
            {
                // The part goes back to Planned with both hashes cleared. The stage stays Recover,
                // so the next tick looks for the next unresolved part.
                case BuildingRecoveryDecision.RetryUnpaid:
                    part.Status = BuildingPartStatus.Planned;
                    part.BeforeInventoryHash = "";
                    part.AfterInventoryHash = "";
                    j.Record("unpaid intent recovered " + operationId);
                    world.SaveJournal(j);
                    return Running(Text("station.st.recover", Label(part.Prefab)), Fraction(), LevelDone());
                // A late payment needs the part sited, its tool equipped and working conditions
                // met. The conditions wait has no timer of its own and is bounded only by the
                // phase time budget checked in Tick.
                case BuildingRecoveryDecision.ChargeExisting:
                    /* Placed, but the payment was not recorded: the world count is the truth. */
                    if (!part.Sited || !world.EquipTool(part.ToolPrefab)) return MissingTool(part);
                    if (world.CheckWorking(part) != StationWork.Ok)
                    {
                        Order = StationOrder.Idle(Text("station.st.stance"));
                        return last = CampaignPhaseProgress.Running("waiting for working conditions to settle an unpaid piece", Fraction(), LevelDone());
                    }
                    if (!world.Charge(part)) return Stop(CampaignBlock.Inconsistent, "the late payment was refused", false, "station.block.operation", "payment");
                    // The post-payment hash is taken after the charge, so a later recovery
                    // compares against the settled inventory.
                    part.AfterInventoryHash = world.InventoryHash();
                    part.Status = BuildingPartStatus.Placed;
                    part.ObjectId = objectId;
                    // The settle delay restarts now, so ConfirmPlaced waits the full
                    // SettleSeconds.
                    placedAt = world.NowSeconds;
                    // The inventory is saved first and the journal second, and both must succeed.
                    // A second journal save below then stores the log entry.
                    if (!world.SaveInventory() || !world.SaveJournal(j))
                        return Stop(CampaignBlock.Unverified, "the settled payment was not saved", false, "station.block.notsaved");
                    j.Record("recovered physical " + operationId);
                    world.SaveJournal(j);
                    return Running(Text("station.st.settle", Label(part.Prefab)), Fraction(), LevelDone());
                case BuildingRecoveryDecision.VerifyExisting:
                    part.Status = BuildingPartStatus.Placed;
                    if (objectId.Length > 0) part.ObjectId = objectId;
                    // When nothing was placed in this run, placedAt is backdated by SettleSeconds
                    // so ConfirmPlaced verifies right away; an earlier placement time is kept.
                    if (placedAt <= 0) placedAt = world.NowSeconds - SettleSeconds;
                    j.Record("recovered existing " + operationId);
                    world.SaveJournal(j);
                    return ConfirmPlaced(j, index);
                default:
                    // Any other decision means no evidence either way. The journal is blocked and
                    // nothing is recreated or refunded.
                    j.Status = StationJournalStatus.Blocked;
                    j.SetReason("unresolved operation without evidence");
                    world.SaveJournal(j);
                    return Stop(CampaignBlock.Inconsistent, "materials may be spent but no confirmed piece; not recreated, not refunded",
                        false, "station.block.ambiguous", Label(part.Prefab));
            }
        }

        /// <summary>
        /// Takes one step on the first part that does not stand yet. The gates run in order: verify
        /// when none is left, the lost, placed and unresolved states, siting, adoption, materials,
        /// tool, approach, working conditions, and finally the prepare, pay and place sequence.
        /// </summary>
        private CampaignPhaseProgress TickBuild(float dt)
        {
            StationJournal j = journal;
            int index = j.Parts.FindIndex(p => !p.Standing);
            // No open part is left, so the verify clock starts and verification runs in this same
            // tick.
            if (index < 0)
            {
                stage = Stage.Verify;
                verifyStarted = world.NowSeconds;
                return TickVerify();
            }
            StationJournalPart part = j.Parts[index];
            if (part.Status == BuildingPartStatus.Lost)
                return Stop(CampaignBlock.Inconsistent, "a paid and placed piece is missing; not repeated, not refunded",
                    false, "station.block.lost", Label(part.Prefab));
            // A placement made in this run settles and is confirmed here before anything else is
            // built.
            if (part.Status == BuildingPartStatus.Placed && placedAt > 0)
                return ConfirmPlaced(j, index);
            if (part.Unresolved)
            {
                stage = Stage.Recover;
                return TickRecover();
            }

            if (!part.Sited) return TickSite(index, part);

            /* A piece that already stands at the site is adopted rather than built again and paid a second time. */
            string found = world.FindAdoptable(part);
            // An adopted piece costs nothing, and the part counts as standing from now on.
            if (found.Length > 0)
            {
                part.Status = BuildingPartStatus.Existing;
                part.ObjectId = found;
                j.Record("adopted standing piece " + j.OperationId(index) + " " + found + "; nothing spent");
                if (!world.SaveJournal(j)) return Stop(CampaignBlock.Unverified, "the journal was not saved", false, "station.block.notsaved");
                RefreshLevel(j);
                return Running(Text("station.st.adopted", Label(part.Prefab)), Fraction(), LevelDone());
            }

            // Compares each cost of this part with the held amount, negative holdings counted as
            // 0, and keeps only items still missing.
            List<StationMaterialNeed> missing = part.Costs.Select(c => new StationMaterialNeed(c.Item, c.Amount, Math.Max(0, world.Held(c.Item)))).Where(n => n.Missing > 0).ToList();
            // Missing materials end the phase, reported as retryable, with the whole build's needs
            // published.
            if (missing.Count > 0) return MissingMaterials(index, missing);
            // All materials are held, so needs published earlier are withdrawn.
            ClearNeeds();
            if (!world.ToolReady(part.ToolPrefab)) return MissingTool(part);

            CampaignPoint site = new CampaignPoint(part.X, part.Y, part.Z);
            CampaignPoint at = world.Position;
            float distance = at.DistanceTo(site);
            // Until the body is within 2.6 m and on the site's floor, this tick only walks.
            if (distance > ReachMeters - 0.4f || OffFloor(site))
            {
                // Approach returns a result only when the walk has stalled; otherwise the walk
                // order below is issued.
                CampaignPhaseProgress? stalled = Approach(distance, index, dt);
                if (stalled != null) return stalled.Value;
                Order = WalkTo(site, Text("station.st.go", Label(part.Prefab), distance.ToString("0", CultureInfo.InvariantCulture)));
                return last = CampaignPhaseProgress.Running("walking to the site of " + part.Prefab, Fraction(), LevelDone());
            }
            // In reach, so stall tracking is cleared and the next part's approach starts fresh.
            stall = 0;
            bestDistance = float.PositiveInfinity;
            stallKey = int.MinValue;

            StationWork work = world.CheckWorking(part);
            switch (work)
            {
                case StationWork.TooFar:
                    Order = WalkTo(site, Text("station.st.go", Label(part.Prefab), distance.ToString("0", CultureInfo.InvariantCulture)));
                    return last = CampaignPhaseProgress.Running("closing in", Fraction(), LevelDone());
                case StationWork.Stance:
                // Stance and busy wait up to StanceWaitSeconds and stamina up to
                // StaminaWaitSeconds before stopping. waitStarted is shared by both.
                case StationWork.Busy:
                    return Wait("station.st.stance", StanceWaitSeconds, CampaignBlock.Unsafe, "no stable stance to build", "station.block.stance");
                case StationWork.NoStamina:
                    return Wait("station.st.stamina", StaminaWaitSeconds, CampaignBlock.NotReady, "not enough stamina to build", "station.block.stamina");
                case StationWork.NoTool:
                    return MissingTool(part);
                case StationWork.NoMaterials:
                    List<StationMaterialNeed> lacking = part.Costs.Select(c => new StationMaterialNeed(c.Item, c.Amount, Math.Max(0, world.Held(c.Item)))).Where(n => n.Missing > 0).ToList();
                    // When the game reports missing materials but every cost is held, the first
                    // cost is named with nothing held so the message still lists an item.
                    if (lacking.Count == 0) lacking.Add(new StationMaterialNeed(part.Costs[0].Item, part.Costs[0].Amount, 0));
                    return MissingMaterials(index, lacking);
                case StationWork.Quote:
                    return Stop(CampaignBlock.Inconsistent, "the game's recipe no longer matches the planned quote",
                        false, "station.block.quote", Label(part.Prefab));
                case StationWork.NotVisible:
                case StationWork.Permission:
                // These failures belong to the ground rather than to the NPC, so the part is moved
                // to a new site.
                case StationWork.StationRange:
                    return Resite(index, part, work);
                case StationWork.Ok:
                    break;
                default:
                    // Any unlisted result is handled like a recipe mismatch, but by re-siting
                    // instead of stopping.
                    return Resite(index, part, StationWork.Quote);
            }

            // Conditions are met, so any running stance or stamina wait ends.
            waitStarted = 0;
            if (!world.EquipTool(part.ToolPrefab)) return MissingTool(part);
            // The inventory must save before anything is prepared. A failing save is retried each
            // tick for up to SaveWaitSeconds, with nothing spent meanwhile.
            if (!world.SaveInventory())
            {
                if (saveFailedSince <= 0) saveFailedSince = world.NowSeconds;
                if (world.NowSeconds - saveFailedSince > SaveWaitSeconds)
                {
                    saveFailedSince = 0;
                    return Stop(CampaignBlock.Unverified, "the NPC state cannot be saved; nothing was spent", true, "station.block.notsaved");
                }
                Order = StationOrder.Idle(Text("station.block.notsaved"));
                return last = CampaignPhaseProgress.Running("state not saved; nothing spent", Fraction(), LevelDone());
            }
            saveFailedSince = 0;
            // The before hash and the Prepared status are written to the journal before payment. A
            // restart in the middle therefore finds Prepared with a hash to compare against the
            // live inventory.
            part.BeforeInventoryHash = world.InventoryHash();
            part.Status = BuildingPartStatus.Prepared;
            j.Record("prepared " + j.OperationId(index));
            // When this save fails, the part is reverted in memory to Planned and the phase stops
            // before any payment.
            if (!world.SaveJournal(j)) { part.Status = BuildingPartStatus.Planned; part.BeforeInventoryHash = ""; return Stop(CampaignBlock.Unverified, "the journal was not saved; nothing spent", true, "station.block.notsaved"); }
            // A refused charge leaves the already saved Prepared status in place, for recovery to
            // settle later.
            if (!world.Charge(part)) return Stop(CampaignBlock.Inconsistent, "payment refused; the part stays prepared for reconciliation", false, "station.block.operation", "payment");
            part.AfterInventoryHash = world.InventoryHash();
            part.Status = BuildingPartStatus.Paid;
            // An inventory hash that did not change shows the charge took nothing, so the part
            // returns to Prepared and the phase stops.
            if (part.AfterInventoryHash == part.BeforeInventoryHash)
            {
                part.Status = BuildingPartStatus.Prepared;
                part.AfterInventoryHash = "";
                return Stop(CampaignBlock.Inconsistent, "payment left the inventory unchanged", false, "station.block.operation", "payment");
            }
            // Paid is stored only after the inventory save. Placement is never attempted unless
            // both saves succeed.
            if (!world.SaveInventory() || !world.SaveJournal(j))
                return Stop(CampaignBlock.Unverified, "the payment was not confirmed by the saved inventory; the piece was not created", false, "station.block.notsaved");
            j.Record("paid " + j.OperationId(index));

            // The piece is placed under the same operation id that CountOperationPieces searches
            // for during recovery. An empty object id means placement failed.
            string placed = world.PlaceNative(part, j.OperationId(index));
            if (placed.Length == 0)
            {
                // The journal keeps the part as Paid with both hashes, so recovery can reconcile
                // it.
                world.SaveJournal(j);
                return Stop(CampaignBlock.Inconsistent, "placement failed after payment; the journal keeps the operation", false, "station.block.operation", "placement");
            }
            part.ObjectId = placed;
            part.Status = BuildingPartStatus.Placed;
            // Starts the settle delay that ConfirmPlaced waits out on the following ticks.
            placedAt = world.NowSeconds;
            j.Record("placed " + j.OperationId(index) + " " + placed);
            if (!world.SaveJournal(j)) return Stop(CampaignBlock.Unverified, "the placement was not saved", false, "station.block.notsaved");
            return Running(Text("station.st.settle", Label(part.Prefab)), Fraction(), LevelDone());
        }

        /// <summary>
        /// Waits SettleSeconds after placedAt before asking the world to verify the piece; placed
        /// at 100.0, for example, it verifies at 102.5 or later. A failed verification marks the
        /// part Lost and blocks the journal.
        /// </summary>
        private CampaignPhaseProgress ConfirmPlaced(StationJournal j, int index)
        {
            StationJournalPart part = j.Parts[index];
            if (world.NowSeconds - placedAt < SettleSeconds)
            {
                Order = StationOrder.Idle(Text("station.st.settle", Label(part.Prefab)));
                return last = CampaignPhaseProgress.Running("waiting for the support check", Fraction(), LevelDone());
            }
            string why;
            if (!world.VerifyPiece(part, out why))
            {
                part.Status = BuildingPartStatus.Lost;
                j.Status = StationJournalStatus.Blocked;
                j.SetReason(why);
                j.Record("lost " + j.OperationId(index));
                world.SaveJournal(j);
                return Stop(CampaignBlock.Inconsistent, Clip("a paid piece failed verification: " + why),
                    false, "station.block.lost", Label(part.Prefab));
            }
            part.Status = BuildingPartStatus.Confirmed;
            // Stamps the confirmation with the real UTC clock rather than world time.
            part.ConfirmedUtcTicks = DateTime.UtcNow.Ticks;
            j.Record("confirmed " + j.OperationId(index));
            if (!world.SaveJournal(j)) return Stop(CampaignBlock.Unverified, "the confirmation was not saved", false, "station.block.notsaved");
            // Each confirmed piece may have raised the station's level, so the reported level is
            // refreshed.
            RefreshLevel(j);
            return Running(Text("station.st.built", Label(part.Prefab), j.StandingCount, j.Parts.Count), Fraction(), LevelDone());
        }

        /// <summary>
        /// Searches for a site in slices of 8 candidates per tick. A new search starts whenever the
        /// part index changes or no search is held.
        /// </summary>
        private CampaignPhaseProgress TickSite(int index, StationJournalPart part)
        {
            StationJournal j = journal;
            if (searchPart != index || search == null || searchRequest == null)
            {
                string refusal;
                // A refusal, such as a piece missing from the catalogue or an extension whose
                // station does not stand yet, stops the phase as non-retryable.
                searchRequest = BuildRequest(index, part, out refusal);
                if (searchRequest == null)
                    return Stop(CampaignBlock.Inconsistent, refusal, false, "station.block.parent", Label(part.Prefab));
                search = new StationSiteSearch(searchRequest);
                searchPart = index;
            }
            StationSiteRequest request = searchRequest;
            StationSiteSearch running = search;
            // Each candidate is inspected by the world and then checked against this run's failed
            // sites.
            bool settled = running.Step(candidate =>
            {
                StationSiteFacts facts = world.Inspect(request, candidate);
                /* A site a working-conditions check rejected never counts as free again this run - otherwise
                   re-siting walks straight back to the ground that just failed. */
                foreach (CampaignPoint failed in failedSites)
                    if (failed.DistanceTo(new CampaignPoint(candidate.X, 0, candidate.Z)) < FailedSiteRadius)
                    { facts.Overlap = true; break; }
                return facts;
            }, 8);
            // The search is not finished yet; the status shows the cursor out of the total.
            if (!settled)
            {
                Order = StationOrder.Idle(Text("station.st.site", Label(part.Prefab), running.Cursor, running.Total));
                return last = CampaignPhaseProgress.Running("looking for a site for " + part.Prefab, Fraction(), LevelDone());
            }
            // With nothing admissible, the journal is blocked with the tally's breakdown and the
            // phase ends asking for help, not retryable.
            if (running.Best == null)
            {
                string breakdown = running.Tally.Breakdown();
                string msg = Text("station.block.site", Label(part.Prefab), running.Tally.Inspected,
                    breakdown.Length > 0 ? breakdown : "-");
                j.Status = StationJournalStatus.Blocked;
                j.SetReason("no admissible site: " + breakdown);
                world.SaveJournal(j);
                search = null;
                searchPart = -1;
                return End(new CampaignPhaseProgress(CampaignPhaseState.Blocked, Clip("no admissible site for " + part.Prefab + ": " + breakdown), Fraction(),
                    CampaignBlock.NeedHelp, false, msg, LevelDone()), msg);
            }
            StationCandidate bestCandidate = running.Best.Candidate;
            part.Sited = true;
            part.X = bestCandidate.X;
            part.Z = bestCandidate.Z;
            // The site's height comes from the world's surface height at the chosen XZ, not from
            // the candidate itself.
            part.Y = world.SurfaceHeight(bestCandidate.X, bestCandidate.Z);
            part.Yaw = bestCandidate.Yaw;
            // A site without roof or fire is still used, and the journal note records the lack.
            string note = running.Best.Verdict.NeedsRoof ? "; no roof here yet" : running.Best.Verdict.NeedsFire ? "; no fire here yet" : "";
            j.Record("sited " + j.OperationId(index) + " at " + bestCandidate.X.ToString("0.0", CultureInfo.InvariantCulture) + "," + bestCandidate.Z.ToString("0.0", CultureInfo.InvariantCulture)
                + " (" + running.Tally.Inspected.ToString(CultureInfo.InvariantCulture) + " inspected)" + note);
            // The search and approach state is cleared, so the walk to the new site is measured
            // from scratch.
            search = null;
            searchPart = -1;
            stall = 0;
            bestDistance = float.PositiveInfinity;
            stallKey = int.MinValue;
            // Sited is reverted in memory when the save fails, so the site is not taken as
            // persisted.
            if (!world.SaveJournal(j)) { part.Sited = false; return Stop(CampaignBlock.Unverified, "the journal was not saved", false, "station.block.notsaved"); }
            return Running(Text("station.st.sited", Label(part.Prefab), bestCandidate.Distance.ToString("0", CultureInfo.InvariantCulture)), Fraction(), LevelDone());
        }

        /// <summary>
        /// Builds the site request for one part. The anchor distance defaults to 24 m, and a base
        /// budget clamps it to between 6 and 24 m; a budget of 4 gives 6 and a budget of 10 gives
        /// 10. The yaw bias grows by 15 per part index.
        /// </summary>
        private StationSiteRequest BuildRequest(int index, StationJournalPart part, out string refusal)
        {
            refusal = "";
            StationJournal j = journal;
            StationPieceInfo piece = world.Catalog.Find(part.Prefab);
            if (piece == null)
            {
                refusal = "the piece " + part.Prefab + " is no longer in the game's tables";
                return null;
            }
            StationSiteRequest request = new StationSiteRequest { Piece = piece, YawBias = 15 * index };
            float bound = 24.0f;
            CampaignBudgetView budget = context.Budget;
            if (budget.MaxDistanceFromBase > 0.0f) bound = Math.Max(6.0f, Math.Min(bound, budget.MaxDistanceFromBase));
            request.MaxDistanceFromAnchor = bound;
            // An extension is sited around its parent station, within the piece's
            // MaxStationDistance but at least 2 m, and approached from the journal anchor. Cover
            // is preferred when the station's crafting needs a roof, and house interiors within 40
            // m of the parent are offered as preferred candidates.
            if (part.Role == StationPartRole.Extension)
            {
                CampaignPoint? parent = ParentPose(j, part);
                if (parent == null) { refusal = "the station of an extension does not stand yet"; return null; }
                request.Role = StationSiteRole.Extension;
                request.AnchorX = parent.Value.X;
                request.AnchorZ = parent.Value.Z;
                request.MaxDistanceFromAnchor = Math.Max(2.0f, piece.MaxStationDistance);
                request.ApproachX = j.AnchorX;
                request.ApproachZ = j.AnchorZ;
                StationPieceInfo station = world.Catalog.ForStation(j.StationId);
                request.PreferCover = station != null && station.CraftRequiresRoof;
                request.Preferred = StationFloors.InteriorCandidates(world.Houses(parent.Value, HouseSearchRadius), request);
            }
            else
            {
                // Other parts are sited around the journal's anchor, within the bound set above.
                request.Role = StationSiteRole.Anchored;
                request.AnchorX = j.AnchorX;
                request.AnchorZ = j.AnchorZ;
            }
            return request;
        }

        /// <summary>
        /// A parent inside the journal counts only once it stands and has been sited; until then
        /// the result is null and BuildRequest refuses.
        /// </summary>
        private CampaignPoint? ParentPose(StationJournal j, StationJournalPart part)
        {
            if (part.ParentIndex >= 0)
            {
                StationJournalPart parent = j.Parts[part.ParentIndex];
                return parent.Standing && parent.Sited ? (CampaignPoint?)new CampaignPoint(parent.X, parent.Y, parent.Z) : null;
            }
            /* The standing station an extension is extending. */
            StationStanding standing = BestStanding(new CampaignPoint(j.AnchorX, j.AnchorY, j.AnchorZ), j.StationId);
            return standing != null ? (CampaignPoint?)new CampaignPoint(standing.X, standing.Y, standing.Z) : null;
        }

        /// <summary>
        /// Each call counts toward MaximumResites. The failed ground is recorded by XZ only, and
        /// the part loses its site and object id so the next tick searches again.
        /// </summary>
        private CampaignPhaseProgress Resite(int index, StationJournalPart part, StationWork work)
        {
            StationJournal j = journal;
            if (++resites > MaximumResites)
                return Stop(CampaignBlock.Unsafe, "the working conditions at the chosen sites keep failing (" + work + ")",
                    false, "station.block.resite", Label(part.Prefab));
            /* This very ground just rejected a part, so the next search must not walk straight back onto it. */
            failedSites.Add(new CampaignPoint(part.X, 0, part.Z));
            part.Sited = false;
            part.ObjectId = "";
            search = null;
            searchPart = -1;
            j.Record("re-sited " + j.OperationId(index) + " after " + work);
            world.SaveJournal(j);
            return Running(Text("station.st.resite", Label(part.Prefab)), Fraction(), LevelDone());
        }

        /// <summary>
        /// Placed parts are confirmed first and unfinished parts send the stage back to Build. Only
        /// when everything stands does the game's level count decide the outcome.
        /// </summary>
        private CampaignPhaseProgress TickVerify()
        {
            StationJournal j = journal;
            if (j == null)
            {
                // No journal means the plan found the level already standing, so only usability is
                // checked.
                if (finishing != null) return Finish(finishing, null);
                return End(CampaignPhaseProgress.Failed(CampaignBlock.Unverified, "no station to verify", false), "");
            }
            int settling = j.Parts.FindIndex(p => p.Status == BuildingPartStatus.Placed);
            if (settling >= 0) return ConfirmPlaced(j, settling);
            if (j.Parts.Any(p => !p.Standing))
            {
                stage = Stage.Build;
                return TickBuild(0);
            }
            CampaignPoint anchor = new CampaignPoint(j.AnchorX, j.AnchorY, j.AnchorZ);
            StationStanding standing = BestStanding(anchor, j.StationId);
            // The game may need a moment to count a new level, so a short level is tolerated for
            // VerifySeconds from verifyStarted. If verification started at 40.0, for example, the
            // level mismatch stops the phase at 46.0 or later.
            if (standing == null || standing.Level < j.WantedLevel)
            {
                if (world.NowSeconds - verifyStarted < VerifySeconds)
                {
                    Order = StationOrder.Idle(Text("station.st.verify", Label(j.TargetPrefab), standing != null ? standing.Level : 0, j.WantedLevel));
                    // While waiting, the reported level is the game's current count rather than
                    // the clamped knownLevel.
                    return last = CampaignPhaseProgress.Running("waiting for the game to count the level", Fraction(), standing != null ? standing.Level : 0);
                }
                j.Status = StationJournalStatus.Blocked;
                j.SetReason("level "
                    + (standing != null ? standing.Level : 0).ToString(CultureInfo.InvariantCulture) + " of " + j.WantedLevel.ToString(CultureInfo.InvariantCulture));
                world.SaveJournal(j);
                return Stop(CampaignBlock.LevelMismatch, "the game reports level "
                    + (standing != null ? standing.Level : 0).ToString(CultureInfo.InvariantCulture) + " but " + j.WantedLevel.ToString(CultureInfo.InvariantCulture) + " was built for",
                    false, "station.block.level_counted", Label(j.TargetPrefab), standing != null ? standing.Level : 0, j.WantedLevel);
            }
            return Finish(standing, j);
        }

        /// <summary>
        /// Scans 60 m around the anchor and lets the planner pick this station within 24 m of it.
        /// </summary>
        private StationStanding BestStanding(CampaignPoint anchor, string stationId)
        {
            return StationPlanner.PickStanding(world.Standing(anchor, 60.0f), stationId, anchor.X, anchor.Z, 24.0f);
        }

        private void RefreshLevel(StationJournal j)
        {
            StationStanding best = BestStanding(new CampaignPoint(j.AnchorX, j.AnchorY, j.AnchorZ), j.StationId);
            // The level only rises here, so a station the scan missed once does not lower the
            // reported progress.
            if (best != null) knownLevel = Math.Max(knownLevel, best.Level);
        }

        /// <summary>
        /// Ends the phase from the standing station. It waits for a usability measurement, picks
        /// the first unmet need in the order roof, fire, smoke, publishes the level, and then ends
        /// either blocked on that need or Done.
        /// </summary>
        private CampaignPhaseProgress Finish(StationStanding standing, StationJournal j)
        {
            CampaignContext view = context;
            // Roof and fire rules come from the catalogue entry for the standing station's id,
            // falling back to the requested station.
            StationPieceInfo requested = world.Catalog.ForStation(standing.StationId) ?? Resolve(wantedStation);
            /* A fire or a roof is asked about whenever the station's lineage is known - not only when one was
               just built. */
            StationUsability usability = world.Usability(standing);
            string where = Label((requested != null ? requested.Prefab : null) ?? standing.Prefab);
            if (!usability.Measured)
            {
                // The measurement shares the verify grace window, which started when the Verify
                // stage was entered.
                if (world.NowSeconds - verifyStarted < VerifySeconds)
                {
                    Order = StationOrder.Idle(Text("station.st.verify", where, standing.Level, wantedLevel));
                    return last = CampaignPhaseProgress.Running("measuring whether the station is usable", Fraction(), Math.Min(standing.Level, wantedLevel));
                }
                return Stop(CampaignBlock.Unverified, "could not measure whether the station is usable",
                    true, "station.block.unmeasured", where);
            }
            bool needsRoof = requested != null && (requested.CraftRequiresRoof || requested.SmelterRequiresRoof);
            bool needsFire = requested != null && requested.CraftRequiresFire;
            // Only one need is reported at a time, in the order roof, fire, smoke. Smoke is
            // reported whenever it blocks, without any catalogue rule.
            string lacking = needsRoof && !usability.RoofOk ? "roof"
                : needsFire && !usability.FireOk ? "fire"
                : usability.SmokeBlocked ? "smoke" : "";
            string name = standing.Prefab.ToLowerInvariant();
            // The station's level is published even when a need blocks the phase.
            Publish(standing);
            if (lacking.Length > 0)
            {
                string need = Text(lacking == "roof" ? "station.block.roof" : lacking == "fire" ? "station.block.fire" : "station.block.smoke",
                    where, standing.Level);
                // The build itself is complete, so the journal is marked Completed even though the
                // station cannot be used yet.
                if (j != null && j.AllStanding) { j.Status = StationJournalStatus.Completed; j.SetReason("built; " + lacking + " missing"); world.SaveJournal(j); }
                // The need key combines "need.", the missing thing and the lowercased prefab,
                // positioned at the station.
                context.Board.Set("need." + lacking + "." + name, "station=" + standing.Prefab, new CampaignPoint(standing.X, standing.Y, standing.Z));
                return End(new CampaignPhaseProgress(CampaignPhaseState.Blocked, Clip("station " + standing.Prefab + " stands at level "
                    + standing.Level.ToString(CultureInfo.InvariantCulture) + " but needs " + lacking),
                    1.0f, CampaignBlock.NeedHelp, false, need, Math.Min(standing.Level, wantedLevel)), need);
            }
            if (j != null && j.AllStanding) { j.Status = StationJournalStatus.Completed; j.SetReason(""); j.Record("completed: level " + standing.Level.ToString(CultureInfo.InvariantCulture)); world.SaveJournal(j); }
            // Need keys from an earlier unusable finish of this station are withdrawn now that it
            // is usable.
            foreach (string key in new[] { "roof", "fire", "smoke" }) context.Board.Remove("need." + key + "." + name);
            ClearNeeds();
            string done = Text("station.done", where, standing.Level);
            Order = StationOrder.Idle(done);
            PlayerText = done;
            stage = Stage.Ended;
            // The reported level is capped at the wanted level; a station standing at level 4 when
            // 3 was wanted reports 3.
            return last = CampaignPhaseProgress.Done(Clip("station " + standing.Prefab + " stands at level " + standing.Level.ToString(CultureInfo.InvariantCulture)),
                Math.Min(standing.Level, wantedLevel));
        }

        private void Publish(StationStanding standing)
        {
            // The value is "L" followed by the level, for example "L2", under the lowercased
            // prefab's key.
            context.Board.Set("station." + standing.Prefab.ToLowerInvariant(), "L" + standing.Level.ToString(CultureInfo.InvariantCulture),
                new CampaignPoint(standing.X, standing.Y, standing.Z));
        }

        /// <summary>
        /// Sums the costs of every open part, not only the current one, sorted by item. For
        /// example, Wood 10 for one part plus Wood 4 and Stone 6 for another gives Stone 6 and Wood
        /// 14, compared with what is held. The phase then ends, reported as retryable.
        /// </summary>
        private CampaignPhaseProgress MissingMaterials(int index, List<StationMaterialNeed> lacking)
        {
            StationJournal j = journal;
            StationJournalPart part = j.Parts[index];
            /* The whole build's list, not only the current part's. */
            SortedDictionary<string, int> totals = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (StationJournalPart open in j.Parts.Where(p => !p.Standing && !p.Unresolved))
                foreach (StationCost cost in open.Costs)
                    totals[cost.Item] = (totals.TryGetValue(cost.Item, out int have) ? have : 0) + cost.Amount;
            List<StationMaterialNeed> whole = totals.Select(pair => new StationMaterialNeed(pair.Key, pair.Value, Math.Max(0, world.Held(pair.Key))))
                .Where(n => n.Missing > 0).ToList();
            // When the totals show nothing missing, the current part's own shortfall is reported
            // instead.
            if (whole.Count == 0) whole = lacking;
            DeclareNeeds(whole);
            // The "x" list goes into the progress detail, and the "×" list goes into the player
            // message.
            string list = string.Join(", ", whole.Select(n => n.Missing.ToString(CultureInfo.InvariantCulture) + "x " + n.Item));
            string msg = Text("station.block.materials", Label(part.Prefab), string.Join(", ", whole.Select(n => n.Missing.ToString(CultureInfo.InvariantCulture) + "× " + n.Item)));
            Order = StationOrder.Idle(msg);
            PlayerText = msg;
            stage = Stage.Ended;
            return last = CampaignPhaseProgress.Blocked(CampaignBlock.MissingMaterial, Clip("missing " + list), true, Fraction(), LevelDone());
        }

        private CampaignPhaseProgress MissingTool(StationJournalPart part)
        {
            // A named tool is also published as a need for one such tool, without a position.
            if (part.ToolPrefab.Length > 0) context.Board.Set("need." + part.ToolPrefab.ToLowerInvariant(), part.ToolPrefab + "=1", default(CampaignPoint));
            // When the part names no tool, the player message falls back to Hammer.
            return Stop(CampaignBlock.MissingTool, "no usable build tool " + (part.ToolPrefab.Length > 0 ? part.ToolPrefab : "for the piece"), true,
                "station.block.tool", part.ToolPrefab.Length > 0 ? part.ToolPrefab : "Hammer");
        }

        /// <summary>
        /// One shared timer serves every wait kind. Started at 50.0 with a 45 s limit, for example,
        /// it stops the phase at 95.0 or later, reported as retryable, and clears the timer.
        /// </summary>
        private CampaignPhaseProgress Wait(string key, double seconds, CampaignBlock after, string detail, string blockKey)
        {
            if (waitStarted <= 0) waitStarted = world.NowSeconds;
            if (world.NowSeconds - waitStarted > seconds)
            {
                waitStarted = 0;
                return Stop(after, detail, true, blockKey);
            }
            Order = StationOrder.Idle(Text(key));
            return last = CampaignPhaseProgress.Running(detail + ": waiting", Fraction(), LevelDone());
        }

        /// <summary>
        /// Ends the stage, unlike Hold, and keeps the player text and the idle order in step with
        /// it.
        /// </summary>
        private CampaignPhaseProgress Stop(CampaignBlock block, string detail, bool retryable, string key, params object[] keyValues)
        {
            string wire = Text(key, keyValues);
            Order = StationOrder.Idle(wire);
            PlayerText = wire;
            stage = Stage.Ended;
            return last = CampaignPhaseProgress.Blocked(block, Clip(detail), retryable, Fraction(), LevelDone());
        }

        /// <summary>
        /// Reports a block without changing the stage, so a later Tick can continue.
        /// </summary>
        private CampaignPhaseProgress Hold(CampaignBlock block, string detail, bool retryable, string key)
        {
            string wire = Text(key);
            Order = StationOrder.Idle(wire);
            PlayerText = wire;
            return last = CampaignPhaseProgress.Blocked(block, Clip(detail), retryable, Fraction(), LevelDone());
        }

        private CampaignPhaseProgress End(CampaignPhaseProgress progress, string playerText)
        {
            stage = Stage.Ended;
            PlayerText = playerText;
            Order = StationOrder.Idle(playerText);
            return last = progress;
        }

        /// <summary>
        /// Does not change the stage; the full status goes into the order and a clipped copy into
        /// the progress.
        /// </summary>
        private CampaignPhaseProgress Running(string status, float fraction = 0, int done = 0)
        {
            Order = StationOrder.Idle(status);
            return last = CampaignPhaseProgress.Running(Clip(status), fraction, done);
        }

        private void DeclareNeeds(IReadOnlyList<StationMaterialNeed> needs)
        {
            ClearNeeds();
            // Keeps a copy of the list for the Needs property.
            Needs = needs.ToList();
            foreach (StationMaterialNeed need in needs)
            {
                string key = "need." + need.Item.ToLowerInvariant();
                // A key is remembered only when the board accepted it, so ClearNeeds never removes
                // a key it did not set.
                if (context.Board.Set(key, need.Item + "=" + need.Missing.ToString(CultureInfo.InvariantCulture), default(CampaignPoint)))
                    publishedNeeds.Add(key);
            }
        }

        private void ClearNeeds()
        {
            // The context is null on the first Reset, before any Begin.
            if (context != null) foreach (string key in publishedNeeds) context.Board.Remove(key);
            publishedNeeds.Clear();
            Needs = Array.Empty<StationMaterialNeed>();
        }

        /* The walk is bounded by measured progress, not wall-clock time: an NPC slowed for a while keeps walking,
           one that stops getting closer does not. It restarts at every new target. */
        private CampaignPhaseProgress? Approach(float distance, int key, float dt)
        {
            // The part index is the stall key, so switching to another part restarts the
            // measurement.
            if (key != stallKey)
            {
                stallKey = key;
                bestDistance = float.PositiveInfinity;
                stall = 0.0f;
            }
            // With a best of 10.0 m, for example, 9.6 m or closer counts as progress, while 9.7 m
            // adds dt to the stall.
            if (distance <= bestDistance - ApproachProgressMeters)
            {
                bestDistance = distance;
                stall = 0.0f;
            }
            else if ((stall += dt) >= ApproachStallSeconds)
            {
                // A part that was never prepared gets a new site; any other part stops the phase,
                // reported as retryable.
                StationJournalPart part = journal.Parts[key];
                if (part.Status == BuildingPartStatus.Planned)
                    return Resite(key, part, StationWork.TooFar);
                return Stop(CampaignBlock.Unsafe, "no progress towards the site", true, "station.block.stalled", Label(part.Prefab));
            }
            return null;
        }

        /* Inside a house the floor stands above the ground beside it; a point lifted more than a step above the
           ground is taken to be on a floor. */
        private bool OnHouseFloor(CampaignPoint point)
        {
            // For example, a point at height 12.0 over ground at 11.2 is 0.8 above it, which is
            // more than 0.6, so it counts as a floor.
            return point.Known && point.Y - world.GroundHeight(point.X, point.Z) > FloorLiftMeters;
        }

        /* Only an indoor point compares heights: a body on another level than its target has not arrived. */
        private bool OffFloor(CampaignPoint point)
        {
            CampaignPoint at = world.Position;
            // With a floor target at height 12.0, a body at 11.0 differs by 1.0, which is more
            // than 0.9, so it has not arrived.
            return at.Known && OnHouseFloor(point) && Math.Abs(at.Y - point.Y) > FloorLiftMeters * 1.5f;
        }

        private StationOrder WalkTo(CampaignPoint point, string status)
        {
            /* On the ground the walk stops short of the site, on the side the NPC comes from. */
            if (!OnHouseFloor(point)) return new StationOrder(true, Standoff(point), StopMeters, status);
            /* On a floor the walk targets the point itself with a shorter stop distance. */
            return new StationOrder(true, point, FloorStopMeters, status);
        }

        /// <summary>
        /// Returns the point StopMeters from the target in the XZ plane, toward the NPC, at the
        /// target's height. With the NPC at X 10 and the target at X 0, for example, it gives X
        /// 1.9. When either position is unknown or they coincide, the target itself is returned.
        /// </summary>
        private CampaignPoint Standoff(CampaignPoint target)
        {
            CampaignPoint at = world.Position;
            if (!at.Known || !target.Known) return target;
            float dx = at.X - target.X;
            float dz = at.Z - target.Z;
            float distance = (float)Math.Sqrt(dx * dx + dz * dz);
            if (distance < 0.01f) return target;
            return new CampaignPoint(target.X + dx / distance * StopMeters, target.Y, target.Z + dz / distance * StopMeters);
        }

        private float Fraction()
        {
            StationJournal j = journal;
            if (j == null || j.Parts.Count == 0) return 0;
            // The share of parts standing, capped at 1; 2 of 3 gives about 0.67, and no journal or
            // no parts gives 0.
            return Math.Min(1.0f, (float)j.StandingCount / j.Parts.Count);
        }

        private int LevelDone()
        {
            // knownLevel clamped to between 0 and the wanted level.
            return Math.Min(wantedLevel, Math.Max(0, knownLevel));
        }

        /// <summary>
        /// The cancelled flag makes every later Tick return a blocked result. The journal and
        /// published needs are left as they are.
        /// </summary>
        public void Cancel(string reason)
        {
            cancelled = true;
            search = null;
            searchPart = -1;
            stage = Stage.Ended;
            Order = StationOrder.Idle("");
            last = CampaignPhaseProgress.Blocked(CampaignBlock.Other, Clip("cancelled: " + reason), true, Fraction(), LevelDone());
        }

        public bool IsSafeToLeave()
        {
            // Leaving is unsafe only while the journal holds an operation whose outcome is still
            // unresolved.
            return journal == null || !journal.HasUnresolved;
        }

        /// <summary>
        /// Restores every field to its initial value and withdraws published needs; Begin calls it
        /// first.
        /// </summary>
        private void Reset()
        {
            ClearNeeds();
            failedSites.Clear();
            stage = Stage.Idle;
            journal = null;
            plan = null;
            finishing = null;
            search = null;
            searchRequest = null;
            searchPart = -1;
            resites = 0;
            knownLevel = 0;
            cancelled = false;
            waitStarted = 0;
            placedAt = 0;
            verifyStarted = 0;
            saveFailedSince = 0;
            stall = 0;
            bestDistance = float.PositiveInfinity;
            stallKey = int.MinValue;
            Order = StationOrder.Idle("");
            PlayerText = "";
            last = CampaignPhaseProgress.Running("idle", 0);
        }

        private string Text(string key, params object[] args)
        {
            return world.Text(key, args);
        }

        /// <summary>The prefab's own label from the live catalogue; the prefab itself when the piece is unknown in this client.</summary>
        private string Label(string prefab)
        {
            // Falls back to the prefab string when the catalogue does not know it.
            StationPieceInfo piece = world.Catalog.Find(prefab);
            return piece != null ? piece.Label : prefab;
        }

        private static string Clip(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Text over 160 characters keeps its first 159 and gains an ellipsis, so it is exactly
            // 160 long.
            return text.Length <= 160 ? text : text.Substring(0, 159) + "…";
        }
    }
}
