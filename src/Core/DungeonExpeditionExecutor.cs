/*
 * Drives one dungeon-trip campaign phase for a body. Begin checks the phase, rights, lease and
 * budget, then either restores a stored record whose plan key matches or builds a fresh spec from
 * the blackboard, the knowledge base and the body's memory. Each Tick refills one reused
 * observation from the world and the context, steps the pure machine once, carries out its command
 * through the world, and saves the record when the stage changes, an outcome arrives, or
 * SaveSeconds pass. A result from Finish is latched, so later ticks return it unchanged.
 * HasLatchedRetreat, LatchedRetreatIdle and TryBeginSafetyRetreat let a body pick up a stored,
 * unfinished, latched retreat with re-entries set to zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>The body-side driver of the bounded dungeon trip. It owns no game
    /// reference: a body installs an <see cref="IDungeonWorld"/> that turns the
    /// pure machine's commands into input and observations into data.</summary>
    /// <remarks>
    /// Campaign status and report lines are how the player hears what the
    /// companion is doing, so every fixed line the companion might speak is
    /// resolved through the injected translator, which defaults to the English
    /// text. DungeonTexts still picks WHICH line from the machine's enum; only
    /// its wording is localizable.
    /// </remarks>
    public sealed class DungeonExpeditionExecutor : ICampaignPhaseExecutor
    {
        /// <summary>
        /// Seconds of context time between routine saves. Tick and Save also save sooner when the
        /// stage changed or an outcome made the state dirty.
        /// </summary>
        public const double SaveSeconds = 4.0;
        /// <summary>
        /// Number of consecutive loot ticks in which world.Take reports no attempt before an empty,
        /// unverified result is sent to the machine so it can move on.
        /// </summary>
        public const int TakeSkipLimit = 40;
        private readonly IDungeonWorld world;
        /// <summary>
        /// Called with a text key, a second string and the English text. The default returns the
        /// third argument unchanged.
        /// </summary>
        private readonly Func<string, string, string, string> translate;
        /// <summary>
        /// When the knowledge base has no loot sources for the place, true lets the trip search any
        /// container and false blocks the phase.
        /// </summary>
        private readonly bool allowBlindContainers;
        private CampaignContext context;
        private DungeonExpedition machine;
        /// <summary>
        /// Holds the latched result from Finish. Once it has a value, Tick returns it unchanged
        /// until Reset clears it.
        /// </summary>
        private CampaignPhaseProgress? terminal;
        /// <summary>
        /// baseDone is what was confirmed before this trip and amount is the whole phase target.
        /// The machine counts only its own confirmations, so totals add baseDone to them.
        /// </summary>
        private int baseDone, amount;
        private double lastSave, lastSeconds;
        /// <summary>
        /// Stage at the last successful save. A difference forces the next save.
        /// </summary>
        private DungeonStage savedStage;
        private int takeSkips;
        /// <summary>
        /// Accumulated dt while mining commands report no attempt. At 8 seconds a failed mine
        /// result is reported.
        /// </summary>
        private float mineWait;
        /// <summary>
        /// dirty is set whenever a world outcome is fed to the machine and forces the next save.
        /// begun is set by a successful start or resume and cleared by Cancel and Reset.
        /// </summary>
        private bool dirty, begun;
        /// <summary>
        /// Bytes of this executor's last successful write. LatchedRetreatIdle treats an identical
        /// stored record as its own.
        /// </summary>
        private byte[] lastWritten;
        /// <summary>
        /// Reused for every tick. It is cleared and reset to neutral defaults before the world
        /// fills it.
        /// </summary>
        private readonly DungeonObservation obs = new DungeonObservation();
        private string planKey = "", display = "", subject = "", item = "";
        public const double ForeignDriverQuietSeconds = 10.0;
        /// <summary>
        /// The stored foreign record last seen and the time it was first seen in that form. The
        /// clock restarts whenever the bytes change.
        /// </summary>
        private byte[] quietBytes;
        private double quietSince = double.NaN;
        /// <summary>
        /// Together with shownAt at negative infinity, the elapsed-time test in ShowStatus fails on
        /// the first call, so the first status is always sent.
        /// </summary>
        private DungeonStatus shownStatus = (DungeonStatus)255;
        private double shownAt = double.NegativeInfinity;

        /// <summary>
        /// The world is required. The translator and the blind-container switch are optional.
        /// </summary>
        public DungeonExpeditionExecutor(IDungeonWorld world, Func<string, string, string, string> translate = null,
            bool allowBlindContainers = true)
        {
            this.world = world ?? throw new ArgumentNullException(nameof(world));
            this.translate = translate ?? ((key, ru, en) => en);
            this.allowBlindContainers = allowBlindContainers;
        }
        public CampaignPhaseKind Kind => CampaignPhaseKind.DungeonExpedition;
        public DungeonExpedition Machine => machine;
        public string PlaceName => display;
        /// <summary>
        /// True from a successful start until a result is latched.
        /// </summary>
        public bool Active => begun && !terminal.HasValue;
        public bool Stranded => machine != null && machine.Stranded;
        /// <summary>True while an in-trip retreat is latched on an unfinished
        /// machine.</summary>
        public bool SafetyRetreatPending => machine != null && !machine.Terminal && machine.RetreatLatched;
        /// <summary>
        /// Set when a trip was restored from a stored record rather than built new.
        /// </summary>
        public bool Resumed { get; private set; }

        /// <summary>Stable key: phase position, kind, place, item, target. The
        /// installed reader reimplements exactly this byte for byte.</summary>
        public static string PlanKey(CampaignPhase phase)
        {
            // For example, index 2, primary "Crypt", item "Iron" and amount 10 give
            // "dungeon|2|Crypt|Iron|10" before shortening. ParseIndex reads field 1 back, and
            // stored records resume only on an exact match.
            return ShortKey("dungeon|" + phase.Index + "|" + phase.Primary + "|" + phase.Item + "|" + phase.Amount);
        }

        /// <summary>Keys stored in the blackboard and the record header are capped at
        /// 80 characters, so a long place name would orphan the record. The same
        /// transform runs in the installed reader.</summary>
        internal static string ShortKey(string key)
        {
            // Keys of 80 characters or fewer pass through unchanged. Longer keys keep their first
            // 64 characters, then "#" and an 8-digit hex 32-bit FNV-1a hash of every UTF-16 char,
            // giving 73 characters. The uint multiply wraps on overflow.
            if (key.Length <= 80) return key;
            uint hash = 2166136261u;
            foreach (char c in key) { hash ^= c; hash *= 16777619u; }
            return key.Substring(0, 64) + "#" + hash.ToString("x8");
        }

        /// <summary>
        /// Precedence, highest first: the entry-safety reason while at Approach, then a known
        /// safety status key, then the normal trip line. The result is empty until a machine
        /// exists.
        /// </summary>
        public string StatusLine(Func<string, string, string, string> tr = null)
        {
            if (machine == null) return "";
            // Safety's entry gate owns the perception: while the gate is
            // closed at the cave and the reason is already plain, the phase
            // line must say THAT.
            if (obs.SafetyEnabled && machine.Stage == DungeonStage.Approach
                && !obs.EntrySafetyReady && obs.EntrySafetyDetail.Length > 0)
            {
                return obs.EntrySafetyDetail;
            }
            // A known safety status dominates the normal trip narrative.
            if (obs.SafetyEnabled && global::LivingCompanion.Core.DungeonRiskSafetyTexts.Defaults.TryGetValue(
                obs.SafetyStatusKey, out string[] leaving))
            {
                // The stored pair supplies the second and third translator arguments. The default
                // translator returns the second element of the pair.
                return (tr ?? translate)(obs.SafetyStatusKey, leaving[0], leaving[1]);
            }
            // Progress is shown phase-wide. For example, baseDone 3 and 2 confirmed by the machine
            // against amount 10 passes 5 of 10.
            return DungeonTexts.Status(machine.Status, display.Length > 0 ? display : subject, item,
                baseDone + machine.AmountConfirmed, amount, tr ?? translate);
        }
        public string ReportLine(Func<string, string, string, string> tr = null)
        {
            if (machine == null) return "";
            // inside is false for the five listed stages and true for every other stage. It only
            // selects wording in DungeonTexts.Report.
            bool inside = machine.Stage != DungeonStage.Retreat && machine.Stage != DungeonStage.ExitCrossing &&
                machine.Stage != DungeonStage.Explore && machine.Stage != DungeonStage.Loot && machine.Stage != DungeonStage.Crossing;
            // The wanted count here is the trip's own share, amount minus baseDone clamped at 0.
            // It is set against AmountConfirmed rather than against the phase total.
            string line = DungeonTexts.Report(machine.Stop, inside, display.Length > 0 ? display : subject, item,
                machine.AmountConfirmed, Math.Max(0, amount - baseDone), machine.Ledger.Lost, machine.Ledger.Unexplained,
                tr ?? translate);
            string extras = DungeonTexts.ExtrasText(machine.ExtrasLine(), tr ?? translate);
            // Extras are joined with one space only when they produce text.
            return extras.Length != 0 ? line + " " + extras : line;
        }

        /// <summary>
        /// Reset runs first so no state from a previous trip leaks in. Every early exit goes
        /// through Finish, which latches the result and tries a save that does nothing while no
        /// machine exists.
        /// </summary>
        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext ctx)
        {
            Reset();
            if (phase == null || ctx == null)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, "dungeon begin without phase or context", false, 0f, 0));
            if (phase.Kind != CampaignPhaseKind.DungeonExpedition)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, "dungeon executor got phase kind " + phase.Kind, false, 0f, 0));
            context = ctx;
            subject = phase.Primary;
            item = phase.Item ?? "";
            // Clamps the phase counts into 1..100000 and 0..100000. An amount of 0 becomes 1.
            amount = Math.Max(1, Math.Min(100000, phase.Amount));
            baseDone = Math.Max(0, Math.Min(100000, phase.AmountDone));
            if (subject.Length == 0) return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge, "dungeon phase names no place", false, 0f, 0));
            if (item.Length == 0) return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge, "dungeon phase names no wanted item", false, 0f, 0));
            // A goal already met finishes as Done without reading the world.
            if (baseDone >= amount) return Finish(CampaignPhaseProgress.Done("already confirmed " + baseDone + "/" + amount + " " + item, baseDone));
            if (!ctx.Has(CampaignRights.Autonomy))
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.PermissionOff, "autonomy is off", false, 0f, baseDone));
            if (!ctx.Has(CampaignRights.Dungeon))
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.PermissionOff, "entering dungeons is not allowed", false, 0f, baseDone));
            if (!ctx.ExecutorLeaseHeld)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy, "another executor owns the body", true, 0f, baseDone));
            if (ctx.Dead) return Finish(CampaignPhaseProgress.Failed(CampaignBlock.Dead, "died before the trip", true, 0f, baseDone));
            // Risk levels are compared by their byte values.
            if ((byte)phase.Risk > (byte)ctx.Budget.RiskCeiling)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.BudgetRisk,
                    "the trip is " + phase.Risk + " risk, the allowed ceiling is " + ctx.Budget.RiskCeiling, false, 0f, baseDone));
            // The world must be readable before any record is read or any spec is built.
            if (!world.Ready) return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified, "body state not readable", true, 0f, baseDone));
            display = subject;
            planKey = PlanKey(phase);
            byte[] bytes = world.ReadRecord();
            // Decoding checks the stored bytes against this world, NPC and owner.
            var load = DungeonCodec.Decode(bytes, world.WorldId, world.NpcId, world.Owner);
            if (load.Status == DungeonLoadStatus.Corrupt || load.Status == DungeonLoadStatus.Unsupported || load.Status == DungeonLoadStatus.Foreign)
            {
                // A corrupt, unsupported or foreign record is backed up before a new trip's save
                // can replace it.
                if (bytes != null) world.BackupRecord(bytes);
            }
            // The sweep flag and the wanted item ids are applied to the spec on both the resume
            // path and the fresh path.
            bool sweep = DungeonProfiles.IsSweep(phase.Subjects);
            var wanted = new List<string>();
            foreach (CampaignNeed need in phase.Wants)
                if (need != null && need.Kind == CampaignNeedKind.Item && need.Id.Length > 0)
                    wanted.Add(need.Id);
            // Resumes only a usable record with the same plan key and a stage that is not
            // terminal.
            if (load.Usable && load.Record != null && load.Record.PlanId == planKey
                && !IsTerminal(load.Record.Snapshot.Stage))
            {
                DungeonRecord record = load.Record;
                DungeonProfiles.Apply(record.Spec, sweep, wanted);
                machine = DungeonExpedition.Restore(record.Spec, record.Snapshot);
                // Counters come from the snapshot, and the amount never drops below the stored
                // one. No save happens here; the next due Tick writes the record.
                baseDone = record.Snapshot.BaseDone;
                amount = Math.Max(amount, record.Snapshot.Amount);
                display = record.Spec.Display.Length > 0 ? record.Spec.Display : subject;
                Resumed = true;
                begun = true;
                lastSeconds = ctx.NowSeconds;
                savedStage = machine.Stage;
                return Running();
            }
            // Needed is at least 1, because baseDone is below amount at this point.
            var spec = new DungeonSpec { Location = subject, Display = subject, Item = item, Needed = amount - baseDone };
            // The blackboard's known location of the place answers first;
            // otherwise the body's remembered entrance is used.
            CampaignBlackboard board = ctx.Board;
            IGameKnowledge knowledge = ctx.KnowledgeAs<IGameKnowledge>();
            List<string> aliases = knowledge != null && knowledge.Base != null
                ? DungeonKnowledgeAdapter.NamesOf(knowledge.Base, subject) : new List<string>();
            // A known blackboard location wins. Otherwise the body's remembered entrance is looked
            // up, with the knowledge-base aliases as extra names.
            if (board.TryGet(CampaignBoardKeys.Location(subject), out CampaignBlackboard.Entry located) && located != null && located.Point.Known)
                spec.Entrance = new DungeonPoint(located.Point.X, located.Point.Y, located.Point.Z);
            else { if (world.TryRememberedEntrance(subject, aliases, out DungeonPoint remembered)) spec.Entrance = remembered; }
            if (knowledge != null && knowledge.Base != null && DungeonKnowledgeAdapter.TryLootSources(knowledge.Base, subject, item, out DungeonLootSources sources, out string placeName))
            {
                // The base knows where the item is recorded: that settles the
                // sources. The blind fallback searches any container instead.
                spec.Sources = sources;
                spec.Display = placeName;
                this.display = placeName;
                // Aliases reach the spec only on this branch.
                spec.Aliases.AddRange(aliases);
            }
            else if (allowBlindContainers)
                spec.Sources.AnyContainer = true;
            else
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge,
                    "the knowledge base says nothing about " + subject, false, 0f, baseDone));
            // Still unknown when neither the blackboard nor the body's memory gave a point.
            if (!spec.Entrance.Finite)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnownLocation, "no known entrance of " + subject + ": it has to be found first", false, 0f, baseDone));
            spec.Base = ctx.Base.Known ? new DungeonPoint(ctx.Base.X, ctx.Base.Y, ctx.Base.Z) : DungeonPoint.Unknown;
            if (ctx.Budget.MaxDistanceFromBase > 0f && ctx.Base.Known &&
                ctx.Base.DistanceTo(new CampaignPoint(spec.Entrance.X, spec.Entrance.Y, spec.Entrance.Z)) > ctx.Budget.MaxDistanceFromBase)
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.TooFar, "the entrance is beyond the allowed distance from the base", false, 0f, baseDone));
            // NaN seconds becomes 0, and infinite seconds falls back to the spec's default
            // MaxSeconds.
            double budget = double.IsNaN(ctx.Budget.SecondsLeft) ? 0.0 : ctx.Budget.SecondsLeft;
            if (double.IsPositiveInfinity(budget)) budget = spec.MaxSeconds;
            // Takes the smallest of the budget, 6 hours and the phase budget (or the default),
            // then raises it to at least 60. For example, 1800 left with a phase budget of 900
            // gives 900, and a NaN budget gives 60.
            spec.MaxSeconds = Math.Max(60.0, Math.Min(Math.Min(budget, 6.0 * 3600.0), phase.BudgetSeconds > 0 ? phase.BudgetSeconds : spec.MaxSeconds));
            // Interior time never exceeds the whole trip time.
            spec.MaxInteriorSeconds = Math.Min(spec.MaxSeconds, spec.MaxInteriorSeconds);
            // For example, a phase MaxDistance of 5 gives 40, which is raised to 60, and the cap
            // becomes the smaller of 60 and the current limit.
            if (phase.MaxDistance > 0f) spec.MaxInteriorMeters = Math.Min(spec.MaxInteriorMeters, Math.Max(60f, phase.MaxDistance * 8f));
            spec.RiskCeiling = (byte)ctx.Budget.RiskCeiling;
            DungeonProfiles.Apply(spec, sweep, wanted);
            if (!spec.Valid(out string reason))
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorRefused, "the trip is not valid: " + reason, false, 0f, baseDone));
            // The machine starts from the count of the item the body already holds.
            machine = new DungeonExpedition(spec, world.Held(item));
            machine.SetPhaseCounters(baseDone, amount);
            begun = true;
            lastSeconds = ctx.NowSeconds;
            // The first save is forced. On failure, Finish still sees the machine and tries the
            // save again; the machine is then dropped, so StatusLine returns empty text.
            if (!Save(force: true))
            {
                var refused = Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified, "the trip record could not be saved", true, 0f, baseDone));
                machine = null;
                return refused;
            }
            return Running();
        }

        /// <summary>Whether this body still owns an unfinished trip whose
        /// latched in-trip retreat must resume on its own.</summary>
        public bool HasLatchedRetreat()
        {
            // While a trip runs, the live machine answers. Otherwise the stored record is decoded.
            if (Active) return SafetyRetreatPending;
            if (!world.Ready) return false;
            DungeonLoad load = DungeonCodec.Decode(world.ReadRecord(), world.WorldId, world.NpcId, world.Owner);
            return load.Usable && load.Record != null && load.Record.Snapshot.RetreatLatched
                && !IsTerminal(load.Record.Snapshot.Stage);
        }

        /// <summary>True when an <see cref="HasLatchedRetreat"/> record is really
        /// abandoned and its driver may clear it. Ours is always in progress
        /// (Active). A record this executor did not write is disturbed only
        /// after staying byte-identical for ForeignDriverQuietSeconds.</summary>
        public bool LatchedRetreatIdle(double nowSeconds)
        {
            // Our own running trip counts as in progress.
            if (Active) return true;
            byte[] bytes = world.ReadRecord();
            if (bytes == null || double.IsNaN(nowSeconds))
            {
                // With no record or no valid time, the quiet watch restarts.
                quietBytes = null;
                quietSince = double.NaN;
                return false;
            }
            // A record identical to our last write is ours and counts as idle at once.
            if (lastWritten != null && DungeonCodec.Same(bytes, lastWritten)) return true;
            // A first sighting or changed bytes restart the clock. For example, bytes first seen
            // at 100 are still false at 105 and true from 110 on if unchanged.
            if (quietBytes == null || double.IsNaN(quietSince)
                || !DungeonCodec.Same(bytes, quietBytes))
            {
                quietBytes = bytes;
                quietSince = nowSeconds;
                return false;
            }
            return nowSeconds - quietSince >= ForeignDriverQuietSeconds;
        }

        /// <summary>Resumes a latched in-trip safety retreat from the saved
        /// record's spec, with no re-entries allowed. False when the record is
        /// missing, corrupt, foreign, terminal, or carries no latch.</summary>
        public bool TryBeginSafetyRetreat(CampaignContext ctx)
        {
            // Refuses when a trip is already active, so a running trip is never overwritten.
            if (ctx == null || !ctx.ExecutorLeaseHeld || ctx.Dead || !world.Ready || Active) return false;
            DungeonLoad load = DungeonCodec.Decode(world.ReadRecord(), world.WorldId, world.NpcId, world.Owner);
            if (!load.Usable || load.Record == null || !load.Record.Snapshot.RetreatLatched
                || IsTerminal(load.Record.Snapshot.Stage)) return false;
            DungeonRecord record = load.Record;
            Reset();
            context = ctx;
            planKey = record.PlanId;
            subject = record.Spec.Location;
            item = record.Spec.Item;
            display = record.Spec.Display.Length > 0 ? record.Spec.Display : subject;
            baseDone = record.Snapshot.BaseDone;
            // The amount is the larger of baseDone plus the spec's need and the stored amount.
            amount = Math.Max(baseDone + record.Spec.Needed, record.Snapshot.Amount);
            // Profiles are applied with no sweep and no wanted list. Zero re-entries means the
            // retreat cannot lead back inside. No save happens until Tick.
            DungeonProfiles.Apply(record.Spec, false, null);
            record.Spec.MaxReentries = 0;
            machine = DungeonExpedition.Restore(record.Spec, record.Snapshot);
            Resumed = true;
            begun = true;
            lastSeconds = ctx.NowSeconds;
            savedStage = machine.Stage;
            return true;
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            // A latched result is returned again without touching the world.
            if (terminal.HasValue) return terminal.Value;
            if (!begun || machine == null || context == null)
                return CampaignPhaseProgress.Blocked(CampaignBlock.Other, "dungeon tick before begin", true, 0f, 0);
            // Negative or NaN dt becomes 0, so timers never run backward.
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            obs.Sense.Clear();
            // Defaults are neutral (full health, executor held, nav ready, no danger), so a field
            // the world leaves unset cannot trigger a stop.
            ResetObservation();
            var request = new DungeonObserveRequest
            {
                Dt = dt,
                Now = context.NowSeconds,
                Spec = machine.Spec,
                Stage = machine.Stage,
                CrossingToken = machine.CrossingToken,
                Entry = machine.Entry,
            };
            obs.Dt = dt;
            obs.Now = context.NowSeconds;
            // The request carries the stage, crossing token and entry, so the world knows what the
            // machine expects to sense.
            world.Observe(obs, in request);
            // Interior sensing never sees the blackboard; when the body is not
            // inside, the known night / weather still answer for the world.
            if (!obs.InInterior)
            {
                obs.Night |= context.IsNight;
                obs.BadWeather |= context.Weather == CampaignWeather.Storm ||
                    context.Weather == CampaignWeather.Snow || context.Freezing;
                obs.Danger |= context.ThreatNear || context.Hazard;
            }
            // A revoked right is reported to the machine.
            if (!context.Has(CampaignRights.Autonomy) || !context.Has(CampaignRights.Dungeon))
                obs.NoRight = true;
            // The containers right is checked only when safety is enabled.
            if (obs.SafetyEnabled && !context.Has(CampaignRights.Containers))
                obs.ContainerRight = false;
            if (!context.ExecutorLeaseHeld) obs.Executor = false;
            // Exactly one machine step and one command per tick.
            DungeonCommand command = machine.Step(obs);
            Execute(command, dt);
            // Save repeats this test on its own, so calling it when nothing is due writes nothing.
            if (machine.Stage != savedStage || dirty || context.NowSeconds - lastSave >= SaveSeconds) Save(false);
            lastSeconds = context.NowSeconds;
            // A finished machine is latched through Finish, which also writes the end hints.
            if (machine.Terminal) return Finish(Terminal());
            ShowStatus();
            return Running();
        }

        /// <summary>Player-facing phase narration: the pure machine's enum
        /// speaks for the body instead of "It is working".</summary>
        private void ShowStatus()
        {
            if (machine == null || context == null) return;
            // The same status is resent at most once per 2 seconds. A changed status is sent at
            // once.
            if (machine.Status == shownStatus && context.NowSeconds - shownAt < 2.0) return;
            shownStatus = machine.Status;
            shownAt = context.NowSeconds;
            world.Status(StatusLine());
        }

        // ------------------------------------------------------------------ world side

        private void ResetObservation()
        {
            obs.Position = DungeonPoint.Unknown;
            obs.InInterior = false; obs.Dead = false;
            // Eight free slots is the assumed default when the world does not report capacity.
            obs.Health = 1f; obs.Stamina = 1f; obs.Weight = 0f; obs.FreeSlots = 8;
            obs.InCombat = false; obs.Danger = false; obs.DamageSince = 0f;
            obs.TargetHeld = 0; obs.Executor = true; obs.Night = false; obs.BadWeather = false;
            obs.EntranceResolved = false; obs.EntranceDoor = DungeonPoint.Unknown;
            obs.EntranceStandKnown = false; obs.EntranceStand = DungeonPoint.Unknown; obs.EntranceTargetKnown = false;
            obs.ExitResolved = false; obs.ExitDoor = DungeonPoint.Unknown; obs.ExitTargetKnown = false;
            obs.TargetAreaReady = false; obs.BossLock = false;
            obs.SecondsSinceTransit = float.PositiveInfinity; obs.Transit = DungeonTransit.None;
            obs.PathBlocked = false; obs.DoorRefusal = ""; obs.NoRight = false;
            obs.PathCost = null; obs.NavReady = true;
            obs.EntranceKeyMissing = "";
            obs.SafetyEnabled = obs.EntrySafetyReady = obs.ContainerRight = false;
            obs.EntrySafetyDetail = obs.SafetyStatusKey = "";
            obs.CommanderKnown = obs.CommanderAlive = obs.CommanderInInterior = false; obs.CommanderPoint = DungeonPoint.Unknown;
        }

        /// <summary>
        /// Maps one machine command onto world calls and feeds outcomes back. Walking resets both
        /// the loot-skip and mining counters.
        /// </summary>
        private void Execute(in DungeonCommand command, float dt)
        {
            switch (command.Kind)
            {
                case DungeonCommandKind.Walk:
                    if (command.ResetNav) world.ResetNavigation();
                    world.Walk(in command, dt); takeSkips = 0; mineWait = 0f; break;
                case DungeonCommandKind.Cross: {
                    DungeonCrossAttempt attempt = world.Cross(in command);
                    // The committed flag, reason and token go back to the machine, and the state
                    // is marked for saving.
                    machine.OnCrossResult(attempt.Committed, attempt.Reason, attempt.Token);
                    dirty = true; takeSkips = 0; break;
                }
                case DungeonCommandKind.Pickup:
                case DungeonCommandKind.Interact:
                case DungeonCommandKind.OpenContainer: {
                    // The body is held still on every loot tick, whether or not the take happens.
                    world.Hold();
                    // An item named in the command overrides the phase item.
                    string wanted = string.IsNullOrEmpty(command.Item) ? item : command.Item;
                    DungeonTakeResult take = world.Take(in command, wanted);
                    if (take.Attempted)
                    {
                        machine.OnLootResult(command.ObjectKey, take.Before, take.After, take.Verified, take.Depleted,
                            string.IsNullOrEmpty(take.Taken) ? wanted : take.Taken);
                        dirty = true; takeSkips = 0;
                    }
                    else if (++takeSkips >= TakeSkipLimit)
                    {
                        machine.OnLootResult(command.ObjectKey, 0, 0, false, false, null);
                        dirty = true; takeSkips = 0;
                    }
                    break;
                }
                case DungeonCommandKind.Mine: {
                    takeSkips = 0;
                    DungeonTakeResult mined = world.Take(in command, string.IsNullOrEmpty(command.Item) ? item : command.Item);
                    if (mined.Attempted) { machine.OnMineResult(command.ObjectKey, mined.Verified); mineWait = 0f; dirty = true; }
                    else if ((mineWait += dt) >= 8f) { machine.OnMineResult(command.ObjectKey, false); mineWait = 0f; dirty = true; }
                    break;
                }
                // Any other command holds the body still.
                default: world.Hold(); break;
            }
        }

        public void Cancel(string reason)
        {
            // An unfinished machine is suspended and force-saved so a later Begin with the same
            // plan key can resume it. No result is latched.
            if (machine != null && !machine.Terminal) { machine.Suspend(); Save(true); }
            world.Hold();
            begun = false;
            takeSkips = 0;
        }

        /// <summary>
        /// With no machine or a finished one, leaving is allowed. Otherwise the machine decides,
        /// given the last combat reading.
        /// </summary>
        public bool IsSafeToLeave() { return machine == null || machine.Terminal || machine.SafeToLeave(obs.InCombat); }

        /// <summary>
        /// Total is capped at 100000. Fraction is capped at 1; for example, 3 plus 2 of 10 gives
        /// 0.5.
        /// </summary>
        private int Total() { return Math.Min(100000, baseDone + (machine?.AmountConfirmed ?? 0)); }
        private float Fraction() { return amount > 0 ? Math.Min(1f, Total() / (float)amount) : 0f; }
        private CampaignPhaseProgress Running() { return CampaignPhaseProgress.Running(Clip(StatusLine()), Fraction(), Total()); }
        /// <summary>
        /// Status text is cut to 160 characters.
        /// </summary>
        private static string Clip(string text) { return text.Length <= 160 ? text : text.Substring(0, 160); }

        private CampaignPhaseProgress Terminal()
        {
            DungeonExpedition done = machine;
            string place = display.Length > 0 ? display : subject;
            int total = Total();
            float fraction = Fraction();
            string body = Clip(ReportLine());
            // Only the Done stage is a success. Every other stop maps, through DungeonRules, to a
            // block kind and a retryable flag.
            if (done.Stage == DungeonStage.Done) return CampaignPhaseProgress.Done(body, total);
            DungeonStop stop = done.Stop;
            string ask = DungeonTexts.Question(stop, place, item, translate);
            // The help question is cut to 200 characters.
            if (ask.Length > 200) ask = ask.Substring(0, 200);
            CampaignBlock block = DungeonRules.BlockOf(stop);
            bool retryable = DungeonRules.Retryable(stop);
            switch (stop)
            {
                case DungeonStop.NoEntrance:
                case DungeonStop.EntranceUnreachable:
                case DungeonStop.Explored:
                case DungeonStop.PathBlocked:
                case DungeonStop.Stuck:
                case DungeonStop.ExitBlocked:
                case DungeonStop.LockedDoor:
                    // These route and entrance stops ask the player for help with a question.
                    return CampaignPhaseProgress.NeedHelp(ask, body, fraction, total);
                default:
                    // The listed stops are reported as blocked. Any stop not handled above is
                    // reported as failed.
                    return stop == DungeonStop.DoorRefused || stop == DungeonStop.Cancelled || stop == DungeonStop.Reload ||
                        stop == DungeonStop.Danger || stop == DungeonStop.Night || stop == DungeonStop.Weather ||
                        stop == DungeonStop.NoRight || stop == DungeonStop.InvalidSpec || stop == DungeonStop.Interrupted
                        ? CampaignPhaseProgress.Blocked(block, body, retryable, fraction, total)
                        : CampaignPhaseProgress.Failed(block, body, retryable, fraction, total);
            }
        }

        private CampaignPhaseProgress Finish(CampaignPhaseProgress progress)
        {
            // The result is latched first, then a forced save runs.
            terminal = progress; Save(true);
            // Hints are written only when the machine itself finished, so early refusals in Begin
            // give none.
            if (machine != null && machine.Terminal) NoteEnd();
            return progress;
        }

        private void NoteEnd()
        {
            DungeonStop stop = machine.Stop;
            string body = Clip(ReportLine());
            // The route facts behind these stops go to the body's diagnostic
            // log, when it has one.
            if ((stop == DungeonStop.EntranceUnreachable || stop == DungeonStop.PathBlocked
                 || stop == DungeonStop.ExitBlocked || stop == DungeonStop.Stuck
                 || stop == DungeonStop.NoProgress || stop == DungeonStop.DoorRefused
                 || stop == DungeonStop.Explored || stop == DungeonStop.LockedDoor
                 || stop == DungeonStop.RiskBudget)
                && machine.StopNote.Length > 0)
            {
                // Diagnostics are optional and apply only to route stops with a non-empty note.
                // Any exception from the log call is swallowed so the end hints still run.
                IDungeonDiagnosticWorld diagnostics = world as IDungeonDiagnosticWorld;
                if (diagnostics != null)
                {
                    try { diagnostics.Diagnostic(machine.StopNote); } catch (Exception) { }
                }
            }
            switch (stop)
            {
                case DungeonStop.Completed:
                case DungeonStop.Swept:
                    world.Hint(CampaignHint.Finished, body);
                    // A completed sweep keeps paying: recording it deflects
                    // the planner from walking straight back in.
                    if (machine.Spec.Sweep && context != null && subject.Length > 0)
                        context.Board.Set(CampaignBoardKeys.Swept(subject),
                            stop == DungeonStop.Swept ? "swept" : "completed",
                            default(CampaignPoint));
                    break;
                case DungeonStop.NoEntrance:
                case DungeonStop.Explored:
                    world.Hint(CampaignHint.NothingFound, body);
                    break;
                case DungeonStop.EntranceUnreachable:
                case DungeonStop.PathBlocked:
                case DungeonStop.Stuck:
                case DungeonStop.ExitBlocked:
                case DungeonStop.LockedDoor:
                    world.Hint(CampaignHint.NoPath, body);
                    break;
                case DungeonStop.Overweight:
                case DungeonStop.NoCapacity:
                    world.Hint(CampaignHint.CapacityRefused, body);
                    break;
            }
        }

        /// <summary>
        /// Idle counts as terminal, so an idle record is never resumed.
        /// </summary>
        private static bool IsTerminal(DungeonStage stage) { return stage == DungeonStage.Done || stage == DungeonStage.Aborted || stage == DungeonStage.Idle; }

        private bool Save(bool force)
        {
            if (machine == null) return true;
            // Skips the write when nothing is dirty, the stage is unchanged and the interval has
            // not passed.
            if (!force && !dirty && context != null && context.NowSeconds - lastSave < SaveSeconds && machine.Stage == savedStage)
                return true;
            try
            {
                var record = new DungeonRecord
                {
                    World = world.WorldId,
                    Npc = world.NpcId,
                    Owner = world.Owner,
                    PlanId = planKey.Length > 0 ? planKey : "dungeon",
                    PhaseIndex = 0,
                    Generation = 0,
                    Spec = machine.Spec,
                    Snapshot = machine.Snapshot(),
                };
                // The phase index is field 1 of the plan key. It survives shortening because the
                // key keeps its first 64 characters.
                record.PhaseIndex = ParseIndex(planKey);
                byte[] bytes = DungeonCodec.Encode(record);
                // On a failed write, dirty, lastSave and savedStage stay as they were, so the next
                // tick tries again.
                if (!world.WriteRecord(bytes)) return false;
                lastWritten = bytes;
                // Without a context, the previous save time is kept.
                lastSave = context?.NowSeconds ?? lastSave;
                savedStage = machine.Stage;
                dirty = false;
                return true;
            }
            catch (InvalidDataException) { return false; }
        }

        private static int ParseIndex(string key)
        {
            string[] parts = key.Split('|');
            // Accepts 0..64. For example, "dungeon|2|..." gives 2, and anything else gives 0.
            return parts.Length > 1 && int.TryParse(parts[1], out int value) && value >= 0 && value <= 64 ? value : 0;
        }

        private void Reset()
        {
            // lastWritten, the quiet-watch fields and the shown status survive a reset.
            machine = null; terminal = null; context = null; begun = false;
            takeSkips = 0; mineWait = 0f; dirty = false; Resumed = false;
            savedStage = DungeonStage.Idle; lastSave = double.NegativeInfinity;
            planKey = display = subject = item = ""; baseDone = amount = 0;
        }
    }
}
