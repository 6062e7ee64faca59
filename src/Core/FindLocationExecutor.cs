/*
 * Runs one find-location campaign phase on top of a search engine. Begin checks the phase and
 * context, then either resumes a saved record whose plan key matches and whose stage is not final,
 * or builds a new spec from the base or body position and game knowledge. Each Tick clears one
 * shared observation, lets the world fill it, adds context conditions, steps the engine, and turns
 * the decision into walk, look or hold calls on the world. Engine state is written through the
 * codec when the stage changes, at intervals, and on finish or cancel. Finish stores the outcome,
 * and later ticks return it unchanged until the next Begin.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class FindLocationExecutor : ICampaignPhaseExecutor
    {
        /// <summary>
        /// Minimum time between interval saves in Tick. A stage change saves sooner.
        /// </summary>
        public const double SaveSeconds = 4.0;

        private readonly IFindLocationWorld world;
        /// <summary>
        /// Lookup that takes a key and two language variants. The constructor's default returns the
        /// third argument unchanged.
        /// </summary>
        private readonly Func<string, string, string, string> translate;
        private readonly float safeRadius;

        private CampaignContext context;
        private FindLocationEngine engine;
        /// <summary>
        /// Set only by Finish. While it has a value, Tick returns it without observing or stepping,
        /// and Active is false.
        /// </summary>
        private CampaignPhaseProgress? terminal;
        private string planKey = "";
        private string subject = "";

        /// <summary>
        /// Context time of the last stored record. Tick compares it with SaveSeconds.
        /// </summary>
        private double lastSave;
        /// <summary>
        /// Stage at the last stored record. Tick saves whenever the engine's stage differs from it.
        /// </summary>
        private FindStage savedStage;
        private bool begun;
        /// <summary>
        /// Decision from the latest Tick. Terminal reuses it when the engine reaches the Found
        /// stage through a decision that was not itself Found.
        /// </summary>
        private FindLocationDecision last;
        /// <summary>
        /// These starting values make the first status check pass, because now minus negative
        /// infinity is infinite. Reset does not touch them.
        /// </summary>
        private FindStatus shownStatus = (FindStatus)255;
        private double shownAt = double.NegativeInfinity;

        /// <summary>
        /// A single observation is reused for every step. ResetObservation restores its defaults
        /// before each fill, so no flag carries over from the previous tick.
        /// </summary>
        private readonly FindLocationObservation obs =
            new FindLocationObservation();

        public FindLocationExecutor(IFindLocationWorld world,
            Func<string, string, string, string> translate = null,
            float safeRadius = 300f)
        {
            this.world = world ?? throw new ArgumentNullException("world");
            // Keeps the radius between 40 and 3000. For example, 20 becomes 40 and 5000 becomes
            // 3000.
            this.safeRadius = Math.Max(40f, Math.Min(3000f, safeRadius));
            this.translate = translate
                ?? new Func<string, string, string, string>(
                    delegate(string key, string ru, string en) { return en; });
        }

        public CampaignPhaseKind Kind { get { return CampaignPhaseKind.FindLocation; } }

        public FindLocationEngine Engine { get { return engine; } }

        public bool Resumed { get; private set; }

        /// <summary>
        /// True only between a successful Begin or resume and Finish. Cancel also clears begun.
        /// </summary>
        public bool Active { get { return begun && !terminal.HasValue; } }

        /// <summary>
        /// Save splits this key on '|' and parses the second piece as the phase index. If the
        /// shortened key lacks that shape, the record's index stays zero.
        /// </summary>
        public static string PlanKey(CampaignPhase phase)
        {
            return DungeonExpeditionExecutor.ShortKey("findloc|"
                + phase.Index.ToString() + "|" + phase.Primary
                + "|" + phase.Where);
        }

        public string StatusLine(Func<string, string, string, string> tr = null)
        {
            // Empty before any engine exists, for example after Begin was blocked early. A given
            // tr replaces the constructor's lookup for this call only.
            if (engine == null) return "";
            return FindLocationTexts.Status(engine.Status, engine.Spec.Display,
                engine.SearchedCells, engine.CoveragePercent,
                (int)engine.Spec.EffectiveRadius, (int)engine.PathMeters,
                tr ?? translate);
        }

        public string ReportLine(Func<string, string, string, string> tr = null)
        {
            if (engine == null) return "";
            // The snapshot is taken only to learn whether the player supplied the found place.
            FindLocationSnapshot now = engine.Snapshot();
            return FindLocationTexts.Report(engine.Stop, now.FoundGivenByPlayer,
                engine.Spec.Display, engine.SearchedCells,
                engine.CoveragePercent, (int)engine.Spec.EffectiveRadius,
                (int)engine.PathMeters, tr ?? translate);
        }

        public CampaignPhaseProgress Begin(CampaignPhase phase,
            CampaignContext ctx)
        {
            // Clears the previous phase first. Each early Finish below therefore saves nothing,
            // because Save returns true when the engine is null.
            Reset();
            if (phase == null || ctx == null)
                return Finish(CampaignPhaseProgress.Blocked(
                    CampaignBlock.Inconsistent,
                    "find begin without phase or context", false, 0f, 0));
            if (phase.Kind != CampaignPhaseKind.FindLocation)
                return Finish(CampaignPhaseProgress.Blocked(
                    CampaignBlock.Inconsistent,
                    "find executor got phase kind " + phase.Kind.ToString(),
                    false, 0f, 0));

            context = ctx;
            subject = phase.Primary;
            if (subject.Length == 0)
                return Finish(CampaignPhaseProgress.Blocked(
                    CampaignBlock.NoKnowledge,
                    "find phase names no place", false, 0f, 0));

            if (!ctx.Has(CampaignRights.Autonomy))
                return Finish(CampaignPhaseProgress.Blocked(
                    CampaignBlock.PermissionOff, "autonomy is off", false,
                    0f, 0));
            if (!ctx.ExecutorLeaseHeld)
                return Finish(CampaignPhaseProgress.Blocked(
                    CampaignBlock.ExecutorBusy,
                    "another executor owns the body", true, 0f, 0));
            if (ctx.Dead)
                return Finish(CampaignPhaseProgress.Failed(
                    CampaignBlock.Dead, "died before the search", true, 0f,
                    0));
            if (!world.Ready)
                return Finish(CampaignPhaseProgress.Blocked(
                    CampaignBlock.Unverified,
                    "body state not readable", true, 0f, 0));

            planKey = PlanKey(phase);
            // The stored record is decoded against this world, NPC and owner. A corrupt,
            // unsupported or foreign record is backed up first, since the next save writes a new
            // record.
            byte[] previous = world.ReadRecord();
            FindLocationLoad load = FindLocationCodec.Decode(previous,
                world.WorldId, world.NpcId, world.Owner);
            if (load.Status == FindLoadStatus.Corrupt
                || load.Status == FindLoadStatus.Unsupported
                || load.Status == FindLoadStatus.Foreign)
            {
                if (previous != null) world.BackupRecord(previous);
            }
            // Resumes only when the record belongs to this plan and has not ended in Found,
            // NotFound or Aborted. Limits are recomputed through ApplyRights, so the current
            // budgets and rights apply to the restored search.
            if (load.Usable && load.Record != null
                && load.Record.PlanId == planKey
                && load.Record.Snapshot.Stage != FindStage.Found
                && load.Record.Snapshot.Stage != FindStage.NotFound
                && load.Record.Snapshot.Stage != FindStage.Aborted)
            {
                engine = FindLocationEngine.Restore(
                    ApplyRights(load.Record.Spec, ctx), load.Record.Snapshot);
                Resumed = true;
                begun = true;
                // Treating the restored state as just saved prevents an immediate rewrite on the
                // first tick.
                savedStage = engine.Stage;
                lastSave = ctx.NowSeconds;
                return Running();
            }

            // The search centre is the base if known, otherwise the body. For example, with the
            // base unknown and the body at (120, -40), the centre is (120, -40). With neither
            // known, the zeros are never used because Begin blocks.
            float baseX = ctx.Base.Known ? ctx.Base.X : (ctx.Position.Known ? ctx.Position.X : 0f);
            float baseZ = ctx.Base.Known ? ctx.Base.Z : (ctx.Position.Known ? ctx.Position.Z : 0f);
            if (!ctx.Base.Known && !ctx.Position.Known)
                return Finish(CampaignPhaseProgress.Blocked(
                    CampaignBlock.Unverified,
                    "neither the base nor the position of the body is known",
                    true, 0f, 0));

            FindLocationSpec spec = new FindLocationSpec();
            spec.Location = subject;
            spec.Display = subject;
            // Knowledge may supply a full spec, or failing that a deposit spec. If neither
            // matches, the plain spec keeps the subject as both location and display.
            Altarex.Valheim.LivingCompanion.Core.Knowledge.IGameKnowledge knowledge
                = ctx.KnowledgeAs<Altarex.Valheim.LivingCompanion.Core.Knowledge.IGameKnowledge>();
            if (knowledge != null && knowledge.Base != null)
            {
                FindLocationSpec found;
                string note;
                if (DungeonKnowledgeAdapter.TryFindSpec(knowledge.Base, subject,
                    baseX, baseZ, out found, out note))
                {
                    spec = found;
                }
                else
                {
                    FindLocationSpec deposit;
                    if (DungeonKnowledgeAdapter.TryDepositSpec(knowledge.Base,
                        subject, baseX, baseZ, out deposit, out note))
                    {
                        spec = deposit;
                    }
                }
            }
            // These are overwritten whichever spec won, so the centre and the location name always
            // come from this phase and context.
            spec.BaseX = baseX;
            spec.BaseZ = baseZ;
            spec.Location = subject;
            ApplyRights(spec, ctx);
            string reason;
            // Any invalid spec is reported as TooFar. The reason text names the check that
            // actually failed.
            if (!spec.Valid(out reason))
                return Finish(CampaignPhaseProgress.Blocked(
                    CampaignBlock.TooFar,
                    "the search is not valid: " + reason, false, 0f, 0));

            engine = new FindLocationEngine(spec);
            begun = true;
            lastSave = ctx.NowSeconds;
            ResetObservation();
            // The first observation uses a dt of zero. The engine may conclude at once, in which
            // case Begin finishes without any walking.
            world.Observe(obs, 0f, ctx.NowSeconds);
            Overlay(ctx);
            FindLocationDecision first = engine.Step(obs);
            if (first.Kind == FindDecisionKind.Found)
                return Finish(Found(first));
            if (engine.Terminal)
                return Finish(Terminal());
            // A new search must be stored before it runs. If storing fails, Finish tries once
            // more, and the engine is dropped afterwards, so the status and report lines become
            // empty.
            if (!Save(true))
            {
                CampaignPhaseProgress stopped = Finish(
                    CampaignPhaseProgress.Blocked(CampaignBlock.Unverified,
                        "the search record could not be saved", true, 0f, 0));
                engine = null;
                return stopped;
            }
            return Running();
        }

        /// <summary>
        /// Mutates the given spec and returns the same object. For example, with 2000 m allowed
        /// from base, 900 s left, no far-travel right, a 300 m safe radius and 40 m cells:
        /// MaxRadius is 2000, SafeRadius is 300, MaxSeconds is 900 and the path limit is 2700 m.
        /// The effective radius is 300, giving about 176.7 cells and 229 dwells. FarTravelRight and
        /// SafeRadius must be set before the dwell count, because EffectiveRadius reads them.
        /// </summary>
        private FindLocationSpec ApplyRights(FindLocationSpec spec,
            CampaignContext ctx)
        {
            // A distance limit of zero or below means unset, and 800 m is used instead.
            float dist = ctx.Budget.MaxDistanceFromBase > 0f
                ? ctx.Budget.MaxDistanceFromBase : 800f;
            spec.MaxRadius = Math.Max(60f, Math.Min(Math.Min(dist, 10000f), 3000f));
            spec.FarTravelRight = ctx.Has(CampaignRights.FarTravel);
            // Capping at MaxRadius keeps Valid's rule that SafeRadius must not exceed MaxRadius.
            spec.SafeRadius = Math.Max(40f, Math.Min(spec.MaxRadius, safeRadius));
            // A NaN or infinite time budget falls back to 1800 seconds before clamping to
            // 60..3600.
            double budget = double.IsNaN(ctx.Budget.SecondsLeft)
                || double.IsInfinity(ctx.Budget.SecondsLeft)
                ? 1800.0 : ctx.Budget.SecondsLeft;
            spec.MaxSeconds = Math.Max(60.0, Math.Min(3600.0, budget));
            // Allows three metres of path per budget second, clamped to 100..8000.
            spec.MaxPathMeters = (float)Math.Max(100.0,
                Math.Min(8000.0, spec.MaxSeconds * 3.0));
            double cellsInCircle = Math.PI * spec.EffectiveRadius
                * spec.EffectiveRadius / (spec.CellMeters * spec.CellMeters);
            spec.MaxDwells = (int)Math.Max(60.0,
                Math.Min(2000.0, 1.3 * cellsInCircle));
            return spec;
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            if (terminal.HasValue) return terminal.Value;
            if (!begun || engine == null || context == null)
                return CampaignPhaseProgress.Blocked(CampaignBlock.Other,
                    "find tick before begin", true, 0f, 0);
            // NaN or negative dt counts as zero.
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;

            ResetObservation();
            obs.Dt = dt;
            obs.Now = context.NowSeconds;
            // Order matters. Defaults are set first, then the world's readings, then Overlay,
            // which can only add warnings and never clear what the world reported.
            world.Observe(obs, dt, context.NowSeconds);
            Overlay(context);

            FindLocationDecision decision = engine.Step(obs);
            last = decision;
            switch (decision.Kind)
            {
                case FindDecisionKind.Walk:
                    // The decision may ask for navigation to be cleared before the next walk
                    // command.
                    if (decision.ResetNav) world.ResetNavigation();
                    world.Walk(decision, dt);
                    break;
                case FindDecisionKind.Dwell:
                    world.Look();
                    break;
                case FindDecisionKind.Found:
                    return Finish(Found(decision));
                default:
                    world.Hold();
                    break;
            }
            // The engine can also stop on a step that did not return Found; Terminal maps that
            // outcome.
            if (engine.Terminal) return Finish(Terminal());

            bool interval = context.NowSeconds - lastSave >= SaveSeconds;
            // The result is not checked here. A failed save leaves lastSave and savedStage
            // unchanged, so the next tick tries again.
            if (engine.Stage != savedStage || interval) Save(false);

            // Pushes a status line when the status changes, and at least every two seconds.
            if (engine.Status != shownStatus
                || context.NowSeconds - shownAt >= 2.0)
            {
                shownStatus = engine.Status;
                shownAt = context.NowSeconds;
                world.Status(StatusLine(null));
            }
            return Running();
        }

        private void ResetObservation()
        {
            obs.X = float.NaN;
            obs.Y = float.NaN;
            obs.Z = float.NaN;
            obs.Dead = false;
            obs.InInterior = false;
            obs.Health = 1f;
            obs.Stamina = 1f;
            obs.InCombat = false;
            obs.Danger = false;
            obs.Night = false;
            obs.BadWeather = false;
            obs.Freezing = false;
            obs.Executor = true;
            obs.NoRight = false;
            obs.PathBlocked = false;
            obs.LongTravel = false;
            obs.Loaded = null;
            obs.Book = null;
            obs.NowTicks = 0L;
            obs.Map = null;
            obs.Biomes = null;
            obs.ObserverPasses = 0;
            obs.BiomeHere = 0u;
        }

        private void Overlay(CampaignContext ctx)
        {
            // Night from the context is ignored inside a dungeon.
            obs.Night |= ctx.IsNight && !ctx.InDungeon;
            obs.BadWeather |= ctx.Weather == CampaignWeather.Storm
                || ctx.Weather == CampaignWeather.Snow;
            obs.Freezing |= ctx.Freezing;
            obs.Danger |= ctx.ThreatNear || ctx.Hazard;
            obs.InCombat |= ctx.InCombat;
            // These three can only move the observation toward stopping. They never restore a
            // right or lease the world denied.
            if (!ctx.Has(CampaignRights.Autonomy)) obs.NoRight = true;
            if (!ctx.ExecutorLeaseHeld) obs.Executor = false;
            if (ctx.Dead) obs.Dead = true;
        }

        /// <summary>
        /// Stores an unfinished search so a later Begin with the same plan key can resume it.
        /// Terminal is not set, so Tick afterwards reports a tick before begin.
        /// </summary>
        public void Cancel(string reason)
        {
            if (engine != null && !engine.Terminal) Save(true);
            world.Hold();
            begun = false;
        }

        /// <summary>
        /// True when there is no engine, the engine has ended, or the engine reports itself safe to
        /// leave.
        /// </summary>
        public bool IsSafeToLeave()
        {
            return engine == null || engine.Terminal || engine.SafeToLeave;
        }

        private static string Clip(string text)
        {
            // Messages are cut to at most 160 characters.
            return text.Length <= 160 ? text : text.Substring(0, 160);
        }

        private CampaignPhaseProgress Running()
        {
            // Coverage divided by 100, capped at 0.95 so a running search never reports complete.
            // For example, 99 percent coverage gives 0.95.
            float value = engine == null ? 0f
                : Math.Min(0.95f, engine.CoveragePercent / 100f);
            return CampaignPhaseProgress.Running(
                Clip(StatusLine(null)), value, 0);
        }

        private CampaignPhaseProgress Found(in FindLocationDecision d)
        {
            // "seen" when the engine itself found the place. Otherwise "told" if the player
            // supplied it, or "known".
            string how = d.Stop == FindStop.Found ? "seen"
                : (d.FoundGivenByPlayer ? "told" : "known");
            // Publishes the found point on the campaign board under this subject's key for later
            // phases.
            context.Board.Set(CampaignBoardKeys.Location(subject), how,
                new CampaignPoint(d.FoundX, d.FoundY, d.FoundZ));
            return CampaignPhaseProgress.Done(
                Clip(ReportLine(null)), 0);
        }

        private CampaignPhaseProgress Terminal()
        {
            FindLocationEngine e = engine;
            string display = e.Spec.Display.Length > 0
                ? e.Spec.Display : subject;
            int radius = (int)e.Spec.EffectiveRadius;
            int meters = (int)e.PathMeters;
            string line = Clip(ReportLine(null));
            FindStop stop = e.Stop;
            float value = Math.Min(0.95f, e.CoveragePercent / 100f);

            // The Found stage can be reached here when the engine ends on a step that did not
            // return a Found decision.
            if (e.Stage == FindStage.Found)
                return Found(last);

            // A question the engine raises turns the result into a help request instead of a stop.
            string question = FindLocationTexts.Question(e.Ask, display,
                e.SearchedCells, e.CoveragePercent, radius, meters, translate);
            // Questions are cut to 200 characters, longer than the 160 that Clip allows.
            if (question.Length > 200) question = question.Substring(0, 200);
            if (e.Ask != FindAsk.None && question.Length > 0)
                return CampaignPhaseProgress.NeedHelp(question, line,
                    value, 0);

            // Each engine stop maps to a campaign block. Stops not listed fall through to Other.
            switch (stop)
            {
                case FindStop.TimeBudget:
                case FindStop.PathBudget:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.BudgetTime, line, true, value, 0);
                case FindStop.AttemptBudget:
                    return CampaignPhaseProgress.Failed(
                        CampaignBlock.NoProgress, line, true, value, 0);
                case FindStop.Night:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.Night, line, true, value, 0);
                case FindStop.Weather:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.Weather, line, true, value, 0);
                case FindStop.Danger:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.Unsafe, line, true, value, 0);
                case FindStop.LowHealth:
                    return CampaignPhaseProgress.Failed(
                        CampaignBlock.NotReady, line, true, value, 0);
                case FindStop.NoRight:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.PermissionOff, line, false, value, 0);
                case FindStop.Dead:
                    return CampaignPhaseProgress.Failed(
                        CampaignBlock.Dead, line, true, value, 0);
                case FindStop.Cancelled:
                case FindStop.Interrupted:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.ExecutorBusy, line, true, value, 0);
                case FindStop.Reload:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.Reload, line, true, value, 0);
                case FindStop.InvalidSpec:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.ExecutorRefused, line, false, value, 0);
                case FindStop.NothingFound:
                case FindStop.PathBlocked:
                case FindStop.NoCandidates:
                case FindStop.FarTravelOff:
                case FindStop.Unloaded:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.NoKnownLocation, line, false, value, 0);
                default:
                    return CampaignPhaseProgress.Blocked(
                        CampaignBlock.Other, line, true, value, 0);
            }
        }

        /// <summary>
        /// Records the result before saving, so the terminal value is set even when the save fails.
        /// Only the listed stops send a hint to the world.
        /// </summary>
        private CampaignPhaseProgress Finish(CampaignPhaseProgress progress)
        {
            terminal = progress;
            Save(true);
            if (engine != null && engine.Terminal)
            {
                string report = Clip(ReportLine(null));
                switch (engine.Stop)
                {
                    case FindStop.Found:
                    case FindStop.FoundKnown:
                        world.Hint(CampaignHint.Finished, report);
                        break;
                    case FindStop.PathBlocked:
                        world.Hint(CampaignHint.NoPath, report);
                        break;
                    case FindStop.NothingFound:
                    case FindStop.NoCandidates:
                    case FindStop.FarTravelOff:
                        world.Hint(CampaignHint.NothingFound, report);
                        break;
                }
            }
            return progress;
        }

        private bool Save(bool force)
        {
            // With no engine there is nothing to store, which counts as success.
            if (engine == null) return true;
            try
            {
                FindLocationRecord record = new FindLocationRecord();
                record.World = world.WorldId;
                record.Npc = world.NpcId;
                record.Owner = world.Owner;
                // An empty plan key, possible only after Reset, is stored under a fixed fallback
                // id.
                record.PlanId = planKey.Length > 0 ? planKey : "findloc";
                record.PhaseIndex = 0;
                record.Generation = 0;
                string[] parts = planKey.Split('|');
                int phaseIndex;
                // Only a parsed phase index in 0..64 is kept. Anything else leaves zero.
                if (parts.Length > 1 && int.TryParse(parts[1], out phaseIndex)
                    && phaseIndex >= 0 && phaseIndex <= 64)
                    record.PhaseIndex = phaseIndex;
                record.Spec = engine.Spec;
                record.Snapshot = engine.Snapshot();
                bool stored = world.WriteRecord(
                    FindLocationCodec.Encode(record));
                // A refused write leaves lastSave and savedStage as they were, so Tick retries.
                if (!stored) return false;
                lastSave = context != null ? context.NowSeconds : lastSave;
                savedStage = engine.Stage;
                return true;
            }
            catch (System.IO.InvalidDataException)
            {
                return false;
            }
        }

        /// <summary>
        /// Leaves shownStatus, shownAt and last unchanged.
        /// </summary>
        private void Reset()
        {
            engine = null;
            terminal = null;
            context = null;
            begun = false;
            Resumed = false;
            planKey = "";
            subject = "";
            savedStage = FindStage.Idle;
            lastSave = double.NegativeInfinity;
        }
    }
}
