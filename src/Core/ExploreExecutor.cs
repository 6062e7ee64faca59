/*
 * Runs one exploration phase of a campaign. Begin checks the phase and context and picks a biome
 * mask: either the named biome, or every biome not yet explored when no target is given. It then
 * builds a search spec centred on the base or on the current position and starts a
 * FindLocationEngine. Each Tick refills one shared observation from the world, adds context flags
 * on top, and checks whether the body has stood in a wanted biome long enough; if not, it turns
 * the engine's decision into a walk, a look or a hold. Every ending goes through Finish, which
 * stores the progress so later Ticks repeat it, and ExploreTexts supplies the localized status,
 * question and report strings.
 */
using System;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Разведка местности вокруг базы. Движок поиска (FindLocationEngine) обходит участки, пока
    /// спутник не простоит несколько секунд в нужном биоме. Найденный биом записывается в доску
    /// и в разведанные биомы, а итог уходит текстом для Say.
    /// </summary>
    public sealed class ExploreExecutor : ICampaignPhaseExecutor
    {
        /// <summary>
        /// Begin appends the biome name or "any" to this prefix to form the spec's Location, e.g.
        /// "explore:any".
        /// </summary>
        public const string SpecPrefix = "explore:";

        /// <summary>
        /// Seconds the reach condition must hold without a break before Tick treats the biome as
        /// reached.
        /// </summary>
        public const double ReachSeconds = 2.0;

        private readonly IFindLocationWorld world;
        /// <summary>
        /// Receives a key, the Russian text and the English text, and returns the string to show;
        /// the default returns the English text.
        /// </summary>
        private readonly Func<string, string, string, string> translate;
        /// <summary>
        /// Maps a biome id to a display name; SafeName falls back to the raw id when this returns
        /// empty or throws.
        /// </summary>
        private readonly Func<string, string> name;
        private readonly float safeRadius;

        private CampaignContext context;
        private FindLocationEngine engine;
        /// <summary>
        /// Set only by Finish; once it has a value every Tick returns it unchanged until Begin
        /// calls Reset.
        /// </summary>
        private CampaignPhaseProgress? terminal;
        /// <summary>
        /// Biome bits that count as reached; Begin ends the phase at once when this comes out zero
        /// for an untargeted search.
        /// </summary>
        private uint mask;
        /// <summary>
        /// Seconds the reach condition has held on consecutive ticks; any tick that fails the
        /// condition sets it back to zero.
        /// </summary>
        private double reachedFor;
        private bool begun;
        /// <summary>
        /// True when the phase has no primary target, so any biome in the unexplored mask satisfies
        /// the search.
        /// </summary>
        private bool anyLand;
        /// <summary>
        /// One observation object reused on every tick; ResetObservation restores defaults before
        /// the world writes into it.
        /// </summary>
        private readonly FindLocationObservation obs = new FindLocationObservation();
        /// <summary>
        /// Ids of places already in the book when Begin runs, so Noticed reports only places that
        /// appeared during this run.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> placesBefore = new System.Collections.Generic.HashSet<int>();
        private string subject = "";
        private string display = "";
        /// <summary>
        /// Last status sent to world.Status. Because shownAt starts at negative infinity, the first
        /// Tick always passes the elapsed-time check and sends a status.
        /// </summary>
        private FindStatus shownStatus = (FindStatus)255;
        private double shownAt = double.NegativeInfinity;

        public ExploreExecutor(IFindLocationWorld world, Func<string, string, string, string> translate = null, Func<string, string> name = null, float safeRadius = 300f)
        {
            this.world = world ?? throw new ArgumentNullException("world");
            // Clamps the safe radius into 40..3000 m: 5000 becomes 3000 and 10 becomes 40.
            // ApplyRights narrows it further to the spec's MaxRadius.
            this.safeRadius = Math.Max(40f, Math.Min(3000f, safeRadius));
            this.translate = translate ?? ((key, ru, en) => en);
            this.name = name ?? (id => id);
        }

        public CampaignPhaseKind Kind
        {
            get { return CampaignPhaseKind.Explore; }
        }

        public FindLocationEngine Engine
        {
            get { return engine; }
        }

        public bool Active
        {
            // Cancel clears begun, so Active turns false even though terminal stays empty.
            get { return begun && !terminal.HasValue; }
        }

        public string Target
        {
            get { return subject; }
        }

        public string StatusLine()
        {
            // Before Begin has built an engine there is nothing to report.
            if (engine == null)
            {
                return "";
            }
            // Radius and walked path are truncated to whole metres for the text.
            return ExploreTexts.Status(engine.Status, display, engine.SearchedCells, engine.CoveragePercent,
                (int)engine.Spec.EffectiveRadius, (int)engine.PathMeters, translate);
        }

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext ctx)
        {
            // Clears every trace of an earlier run, so each early return below leaves the executor
            // with only terminal set.
            Reset();
            if (phase == null || ctx == null)
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent,
                    "explore begin without phase or context", false));
            }
            if (phase.Kind != CampaignPhaseKind.Explore)
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent,
                    "explore executor got phase kind " + phase.Kind, false));
            }
            context = ctx;
            subject = phase.Primary ?? "";
            // A null primary is treated as empty, which selects the any-land search.
            anyLand = subject.Length == 0;
            // Checks run in a fixed order: autonomy, body lease, death, then whether the world can
            // be read. The first one that fails decides the block.
            if (!ctx.Has(CampaignRights.Autonomy))
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.PermissionOff, "autonomy is off", false));
            }
            if (!ctx.ExecutorLeaseHeld)
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy,
                    "another executor owns the body", true));
            }
            if (ctx.Dead)
            {
                return Finish(CampaignPhaseProgress.Failed(CampaignBlock.Dead, "died before exploring", true));
            }
            if (!world.Ready)
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified, "body state not readable", true));
            }
            if (anyLand)
            {
                // Without a target the mask covers every biome missing from the context's explored
                // set. When that mask is zero, the phase completes Done with the all-known report
                // and no engine is created.
                mask = ExploreRules.UnexploredMask(ctx.ExploredBiomes);
                if (mask == 0)
                {
                    return Finish(CampaignPhaseProgress.Done(Clip(ExploreTexts.Report("explore.report.allknown",
                        "", 0, 0, 0, 0, "", translate))));
                }
                display = ExploreTexts.Text("explore.anyland", translate);
            }
            else
            {
                // A subject that does not parse as a biome is blocked with NoKnowledge.
                if (!ExploreRules.TryBiomeMask(subject, out mask))
                {
                    return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge,
                        "not a biome: " + subject, false));
                }
                // A mask carrying this bit is refused with the Unsupported block before any search
                // starts.
                if ((mask & 256u) != 0)
                {
                    return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported,
                        "the ocean is not explored on foot", false));
                }
                display = SafeName(subject);
                CampaignBlackboard.Entry pointKnown;
                // A biome that is already in the explored set, or has a location entry on the
                // board, finishes Done with the known report without starting the engine. Reached
                // writes exactly that kind of board entry.
                if (ctx.ExploredBiomes.Contains(subject)
                    || ctx.Board.TryGet(CampaignBoardKeys.Location(subject), out pointKnown) && pointKnown != null)
                {
                    return Finish(CampaignPhaseProgress.Done(Clip(ExploreTexts.Report("explore.report.known",
                        display, 0, 0, 0, 0, "", translate))));
                }
            }
            // The search needs a centre. The base is preferred and the current position is the
            // fallback; with neither known the phase blocks.
            if (!ctx.Base.Known && !ctx.Position.Known)
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.Unverified,
                    "neither the base nor the position of the body is known", true));
            }
            // Both coordinates come from the same source, so a known base is never mixed with a
            // position coordinate.
            var baseX = ctx.Base.Known ? ctx.Base.X : ctx.Position.X;
            var baseZ = ctx.Base.Known ? ctx.Base.Z : ctx.Position.Z;
            var spec = new FindLocationSpec
            {
                Location = SpecPrefix + (anyLand ? "any" : subject),
                Display = display,
                BiomeMask = mask,
                BaseX = baseX,
                BaseZ = baseZ,
            };
            // ApplyRights fills the spec in place; its return value is not needed here.
            ApplyRights(spec, ctx);
            string reason;
            // Any rule that Valid rejects is reported as TooFar; the reason text says which rule
            // failed.
            if (!spec.Valid(out reason))
            {
                return Finish(CampaignPhaseProgress.Blocked(CampaignBlock.TooFar, "the exploring is not valid: " + reason, false));
            }
            // begun is set only after the engine exists, and Tick and Active depend on both.
            engine = new FindLocationEngine(spec);
            begun = true;
            ResetObservation();
            // The first observation uses dt 0. RememberPlaces must follow Observe, because it
            // reads the obs.Book that the world has just filled.
            world.Observe(obs, 0f, ctx.NowSeconds);
            Overlay(ctx);
            RememberPlaces();
            // The engine takes one step at Begin. If it is already terminal after that step, the
            // phase ends before any Tick.
            engine.Step(obs);
            if (engine.Terminal)
            {
                return Finish(Terminal());
            }
            return Running();
        }

        /// <summary>
        /// Широта, время и путь разведки: радиус не больше дозволенного бюджетом расстояния от базы,
        /// время и путь — по оставшемуся бюджету, число остановок — по площади района.
        /// </summary>
        private FindLocationSpec ApplyRights(FindLocationSpec spec, CampaignContext ctx)
        {
            // A budget without a positive distance limit falls back to 800 m.
            var limit = ctx.Budget.MaxDistanceFromBase > 0f ? ctx.Budget.MaxDistanceFromBase : 800f;
            // The net effect is a clamp into 60..3000 m, because the 10000 bound never undercuts
            // 3000: 800 stays 800, 5000 becomes 3000 and 30 becomes 60.
            spec.MaxRadius = Math.Max(60f, Math.Min(Math.Min(limit, 10000f), 3000f));
            spec.FarTravelRight = ctx.Has(CampaignRights.FarTravel);
            // The safe radius never exceeds the max radius: a safeRadius of 300 with a MaxRadius
            // of 200 gives 200.
            spec.SafeRadius = Math.Max(40f, Math.Min(spec.MaxRadius, safeRadius));
            var seconds = ctx.Budget.SecondsLeft;
            // A NaN or infinite time budget is replaced by 1800 s before the 60..3600 clamp.
            var secondsEnough = double.IsNaN(seconds) || double.IsInfinity(seconds) ? 1800.0 : seconds;
            spec.MaxSeconds = Math.Max(60.0, Math.Min(3600.0, secondsEnough));
            // The path allowance is 3 m per budgeted second, kept within 100..8000: 1800 s gives
            // 5400 m, and 3600 s gives 10800, which is capped at 8000.
            spec.MaxPathMeters = (float)Math.Max(100.0, Math.Min(8000.0, spec.MaxSeconds * 3.0));
            // Number of cells in a disc of the effective radius. For example, if EffectiveRadius
            // is 800 and CellMeters is 40, the result is π·640000/1600 ≈ 1256.6.
            var cells = Math.PI * spec.EffectiveRadius * spec.EffectiveRadius
                / (spec.CellMeters * spec.CellMeters);
            // Allows 30% more stops than cells, clamped to 60..2000 and truncated; the example
            // above gives 1633.
            spec.MaxDwells = (int)Math.Max(60.0, Math.Min(2000.0, 1.3 * cells));
            return spec;
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            // After Finish, every call returns the same stored progress without touching the
            // world.
            if (terminal.HasValue)
            {
                return terminal.Value;
            }
            // This also fires after Cancel, since Cancel clears begun, and it keeps returning this
            // block until Begin runs again.
            if (!begun || engine == null || context == null)
            {
                return CampaignPhaseProgress.Blocked(CampaignBlock.Other, "explore tick before begin", true);
            }
            // NaN or negative dt is treated as zero, so the reach timer never runs backwards.
            // Positive infinity passes this check, but the reach timer caps each tick at 1 s.
            if (float.IsNaN(dt) || dt < 0f)
            {
                dt = 0f;
            }
            // Fresh defaults on every tick stop flags from the previous tick from leaking into
            // this one.
            ResetObservation();
            obs.Dt = dt;
            obs.Now = context.NowSeconds;
            world.Observe(obs, dt, context.NowSeconds);
            Overlay(context);
            // Дошёл, если спокойно стоит снаружи в нужном биоме и движок не на обратном пути.
            if (obs.Executor && !obs.Dead && !obs.InInterior && obs.BiomeHere != 0 && (obs.BiomeHere & mask) != 0 && !obs.Danger && !obs.InCombat
                && engine.Stage != FindStage.Return && engine.Stage != FindStage.Idle)
            {
                // Each tick adds at most 1 s, so one long frame cannot finish the stand alone. A
                // single 5 s tick adds only 1, which needs a second qualifying tick; at dt 0.5 it
                // takes four ticks.
                reachedFor = reachedFor + Math.Min(dt, 1f);
                if (reachedFor >= ReachSeconds)
                {
                    // The reach check runs before the engine step, so a completed stand ends
                    // without another engine decision.
                    return Finish(Reached());
                }
            }
            else
            {
                // Any failing tick restarts the count from zero.
                reachedFor = 0.0;
            }
            var decision = engine.Step(obs);
            switch (decision.Kind)
            {
                case FindDecisionKind.Walk:
                    // Navigation is reset before walking only when the engine asks for it.
                    if (decision.ResetNav)
                    {
                        world.ResetNavigation();
                    }
                    world.Walk(decision, dt);
                    break;
                case FindDecisionKind.Dwell:
                    world.Look();
                    break;
                // Any decision other than walk or dwell holds the body still.
                default:
                    world.Hold();
                    break;
            }
            if (engine.Terminal)
            {
                return Finish(Terminal());
            }
            // The status is sent when it changes, or after 2 s of the same status. With an
            // unchanged status shown at 10.0, a tick at 11.5 is skipped and a tick at 12.0 sends
            // it again.
            if (engine.Status != shownStatus || context.NowSeconds - shownAt >= 2.0)
            {
                shownStatus = engine.Status;
                shownAt = context.NowSeconds;
                world.Status(StatusLine());
            }
            return Running();
        }

        private void ResetObservation()
        {
            // NaN position means unknown until the world writes one. Executor defaults to true and
            // Health and Stamina to full, so every restriction has to come from the world or from
            // Overlay.
            obs.X = obs.Y = obs.Z = float.NaN;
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
            obs.NowTicks = 0;
            obs.Map = null;
            obs.Biomes = null;
            obs.ObserverPasses = 0;
            obs.BiomeHere = 0;
        }

        private void Overlay(CampaignContext ctx)
        {
            // Context flags are ORed onto what the world reported, so the context can add a
            // restriction but never clear one. Night is ignored while the context is in a dungeon.
            obs.Night |= ctx.IsNight && !ctx.InDungeon;
            // Only storm and snow count as bad weather.
            obs.BadWeather |= ctx.Weather == CampaignWeather.Storm || ctx.Weather == CampaignWeather.Snow;
            obs.Freezing |= ctx.Freezing;
            obs.Danger |= ctx.ThreatNear || ctx.Hazard;
            obs.InCombat |= ctx.InCombat;
            // Repeats Begin's autonomy, lease and death checks on every tick, so the engine sees
            // these conditions change mid-run.
            if (!ctx.Has(CampaignRights.Autonomy))
            {
                obs.NoRight = true;
            }
            if (!ctx.ExecutorLeaseHeld)
            {
                obs.Executor = false;
            }
            if (ctx.Dead)
            {
                obs.Dead = true;
            }
        }

        public void Cancel(string reason)
        {
            // Holds the body and clears begun. Engine and terminal are kept, so IsSafeToLeave
            // still consults the engine.
            world.Hold();
            begun = false;
        }

        public bool IsSafeToLeave()
        {
            // True when there is no engine, when the engine is terminal, or when its SafeToLeave
            // flag is set.
            return engine == null || engine.Terminal || engine.SafeToLeave;
        }

        private void RememberPlaces()
        {
            // Called once at Begin after the first observation. A missing book leaves the set
            // empty, so every place seen later counts as new.
            placesBefore.Clear();
            var book = obs.Book;
            if (book == null)
            {
                return;
            }
            foreach (var place in book.Places)
            {
                placesBefore.Add(place.Id);
            }
        }

        /// <summary>
        /// Что нового увиделось по пути: двери подземелий, опасные места, залежи руды.
        /// Только то, чего не было в книге мест при старте.
        /// </summary>
        private string Noticed()
        {
            int doorways = 0, dangers = 0, deposits = 0;
            var book = obs.Book;
            if (book != null)
            {
                foreach (var place in book.Places)
                {
                    // Skips places present at start or marked Gone. Kinds other than dungeon
                    // entrances, dangers and deposits are not counted.
                    if (placesBefore.Contains(place.Id) || place.Condition == ObservedPlaceCondition.Gone)
                    {
                        continue;
                    }
                    if (place.Kind == ObservedPlaceKind.DungeonEntrance)
                    {
                        doorways++;
                    }
                    else if (place.Kind == ObservedPlaceKind.Danger)
                    {
                        dangers++;
                    }
                    else if (CampaignDepositKnowledge.IsDepositKind(place.Kind))
                    {
                        deposits++;
                    }
                }
            }
            return ExploreTexts.Notable(doorways, dangers, deposits, translate);
        }

        private static string Clip(string text)
        {
            // Cuts texts longer than 160 characters down to their first 160.
            return text.Length > 160 ? text.Substring(0, 160) : text;
        }

        private string SafeName(string id)
        {
            // A name function that throws or returns empty yields the raw id.
            try
            {
                var value = name(id);
                return string.IsNullOrEmpty(value) ? id : value;
            }
            catch (Exception)
            {
                return id;
            }
        }

        private CampaignPhaseProgress Running()
        {
            // The coverage fraction is capped at 0.95 so running progress never looks complete:
            // 100% gives 0.95 and 40% gives 0.4.
            var coverage = engine == null ? 0f : Math.Min(0.95f, engine.CoveragePercent / 100f);
            return CampaignPhaseProgress.Running(Clip(StatusLine()), coverage);
        }

        private CampaignPhaseProgress Reached()
        {
            // For an any-land search the name comes from the bits shared by the current biome and
            // the mask; for a named target it is the subject. An empty name falls back to the
            // subject, which is empty for any-land.
            var foundBiome = anyLand ? ExploreRules.BiomeName(obs.BiomeHere & mask) : subject;
            if (foundBiome.Length == 0)
            {
                foundBiome = subject;
            }
            var pointName = anyLand ? SafeName(foundBiome) : display;
            // Stores the current position under the biome's location key; Begin later finds this
            // entry and skips the search.
            context.Board.Set(CampaignBoardKeys.Location(foundBiome), "seen",
                new CampaignPoint(obs.X, obs.Y, obs.Z));
            FindLocationEngine settled;
            uint foundMask;
            // Only a name that parses as a biome is added to the explored set.
            if (ExploreRules.TryBiomeMask(foundBiome, out foundMask))
            {
                context.ExploredBiomes.Add(foundBiome);
            }
            settled = engine;
            // The report is built before Cancel, so its counts reflect the engine at the moment of
            // reaching.
            var detail = Clip(ExploreTexts.Report("explore.report.found", pointName,
                settled.SearchedCells, settled.CoveragePercent, (int)settled.Spec.EffectiveRadius,
                (int)settled.PathMeters, Noticed(), translate));
            // Stops the engine with Found and holds the body; the phase then reports Done.
            settled.Cancel(FindStop.Found);
            world.Hold();
            return CampaignPhaseProgress.Done(detail);
        }

        private CampaignPhaseProgress Terminal()
        {
            var settled = engine;
            var radius = (int)settled.Spec.EffectiveRadius;
            var walked = (int)settled.PathMeters;
            // Clipping happens before the stop reason is appended, so this detail can run longer
            // than 160 characters.
            var detail = Clip(ExploreTexts.Report("explore.report.notfound", display,
                settled.SearchedCells, settled.CoveragePercent, radius, walked, Noticed(), translate)
                + " (" + FindLocationTexts.StopReason(settled.Stop, translate) + ")");
            var stop = settled.Stop;
            var coverage = Math.Min(0.95f, settled.CoveragePercent / 100f);
            // Restart wording is offered only when the engine asks nothing and it stopped on the
            // time, path or attempt budget; Question then picks the budget text.
            var restartAllowed = settled.Ask == FindAsk.None && (stop == FindStop.TimeBudget
                || stop == FindStop.PathBudget || stop == FindStop.AttemptBudget);
            var ask = ExploreTexts.Question(settled.Ask, restartAllowed, display, settled.SearchedCells,
                settled.CoveragePercent, radius, walked, translate);
            // Questions are capped at 200 characters, not the 160 used by Clip.
            if (ask.Length > 200)
            {
                ask = ask.Substring(0, 200);
            }
            // Any question turns the result into NeedHelp. Otherwise the stop reason is mapped to
            // a block or a failure below.
            if (ask.Length > 0)
            {
                return CampaignPhaseProgress.NeedHelp(ask, detail, coverage);
            }
            // Examples: a Night stop becomes a Night block, LowHealth becomes Failed with
            // NotReady, and Cancelled and Interrupted both become ExecutorBusy. Any unlisted stop
            // becomes Other.
            switch (stop)
            {
                case FindStop.Night:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Night, detail, true, coverage);
                case FindStop.Weather:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Weather, detail, true, coverage);
                case FindStop.Danger:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Unsafe, detail, true, coverage);
                case FindStop.LowHealth:
                    return CampaignPhaseProgress.Failed(CampaignBlock.NotReady, detail, true, coverage);
                case FindStop.NoRight:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.PermissionOff, detail, false, coverage);
                case FindStop.Dead:
                    return CampaignPhaseProgress.Failed(CampaignBlock.Dead, detail, true, coverage);
                case FindStop.Cancelled:
                case FindStop.Interrupted:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorBusy, detail, true, coverage);
                case FindStop.Reload:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Reload, detail, true, coverage);
                case FindStop.InvalidSpec:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.ExecutorRefused, detail, false, coverage);
                default:
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Other, detail, true, coverage);
            }
        }

        private CampaignPhaseProgress Finish(CampaignPhaseProgress progress)
        {
            // Every ending passes through here, which is what lets Tick repeat the result. Hints
            // are sent only when an engine exists and is terminal, so Begin's early returns send
            // none.
            terminal = progress;
            if (engine != null && engine.Terminal)
            {
                var line = Clip(progress.Detail);
                if (progress.State == CampaignPhaseState.Done)
                {
                    world.Hint(CampaignHint.Finished, line);
                }
                else if (progress.Block == CampaignBlock.NeedHelp)
                {
                    world.Hint(CampaignHint.NothingFound, line);
                }
            }
            return progress;
        }

        private void Reset()
        {
            engine = null;
            terminal = null;
            context = null;
            begun = false;
            subject = "";
            display = "";
            mask = 0;
            reachedFor = 0.0;
            anyLand = false;
            placesBefore.Clear();
            // Resets the status throttle so the first status of a new run is always sent.
            shownStatus = (FindStatus)255;
            shownAt = double.NegativeInfinity;
        }
    }

    /// <summary>
    /// Тексты разведки (Ru/En). Числа и названия подставляются через String.Format.
    /// </summary>
    public static class ExploreTexts
    {
        /// <summary>Статусы разведки: {0} — цель, {1} обойдено участков, {2} доля в %.</summary>
        public static readonly FindLocationTexts.Entry[] Statuses = new[]
        {
            new FindLocationTexts.Entry("explore.status.idle", "Разведка: ничего не делаю", "Exploring: doing nothing"),
            new FindLocationTexts.Entry("explore.status.recalling", "Вспоминаю, бывал ли я уже: {0}",
                "Recalling whether I have been to: {0}"),
            new FindLocationTexts.Entry("explore.status.travelling",
                "Разведываю, ищу {0}: обойдено участков {1} ({2}%), иду дальше",
                "Exploring for {0}: {1} areas covered ({2}%), walking on"),
            new FindLocationTexts.Entry("explore.status.looking", "Осматриваюсь на месте: ищу {0}",
                "Looking around here: searching for {0}"),
            new FindLocationTexts.Entry("explore.status.returning",
                "Возвращаюсь на базу после разведки: обойдено участков {1}",
                "Walking back to the base after exploring: {1} areas covered"),
            new FindLocationTexts.Entry("explore.status.found", "Дошёл: {0}", "Reached: {0}"),
            new FindLocationTexts.Entry("explore.status.notfound",
                "Разведка {0} закончена: не дошёл (обойдено {2}%)",
                "Exploring for {0} is over: not reached ({2}% covered)"),
            new FindLocationTexts.Entry("explore.status.asking", "Не дошёл до {0}: жду твоего ответа",
                "I did not reach {0}: waiting for your answer"),
            new FindLocationTexts.Entry("explore.status.paused", "Разведка {0} на паузе: опасность, бой или проверка",
                "Exploring for {0} is paused: danger, a fight or a check"),
        };

        /// <summary>
        /// Просьбы: {0} — цель, {1} обойдено участков, {2} их доля в % района, {3} радиус,
        /// {4} пройдено метров.
        /// </summary>
        public static readonly FindLocationTexts.Entry[] Questions = new[]
        {
            new FindLocationTexts.Entry("explore.ask.whereis",
                "Не знаю, куда идти за {0}: на моей карте нет неизвестных участков. Покажи на карте (обмен через E) или пойдём вместе?",
                "I do not know where to go for {0}: my map has no unexplored ground. Show it on the map (exchange through E) or shall we go together?"),
            new FindLocationTexts.Entry("explore.ask.leadme",
                "Я обошёл {1} участков вокруг базы (около {2}% района до {3} м), но до {0} не дошёл. Покажи на карте или пойдём вместе?",
                "I covered {1} areas around the base (about {2}% of the region within {3} m) but did not reach {0}. Show it on the map or shall we go together?"),
            new FindLocationTexts.Entry("explore.ask.fartravel",
                "В пределах {3} м от базы я обошёл {2}% района, до {0} не дошёл. Нужен дальний поход: разрешишь, или пойдём вместе?",
                "Within {3} m of the base I covered {2}% of the region and did not reach {0}. It needs a far trip: will you allow it, or shall we go together?"),
            new FindLocationTexts.Entry("explore.ask.budget",
                "Разведка заняла всё отведённое время: обойдено {1} участков (около {2}% района до {3} м), прошёл {4} м, до {0} не дошёл. Скажи «продолжай», покажи на карте или пойдём вместе?",
                "The exploring used up its time and distance: {1} areas covered (about {2}% of the region within {3} m), walked {4} m, did not reach {0}. Say continue, show it on the map or shall we go together?"),
        };

        /// <summary>
        /// Отчёты: {0} — цель, {1} обойдено участков, {2} доля в %, {3} радиус, {4}
        /// пройдено метров, {5} заметил по дороге.
        /// </summary>
        public static readonly FindLocationTexts.Entry[] Reports = new[]
        {
            new FindLocationTexts.Entry("explore.report.found", "Дошёл до места: {0}. Прошёл {4} м, обошёл {1} участков. По пути заметил: {5}.",
                "Reached: {0}. Walked {4} m, covered {1} areas. Noticed on the way: {5}."),
            new FindLocationTexts.Entry("explore.report.known", "Про {0} я уже знаю: идти на разведку не пришлось.",
                "I already know {0}: no exploring was needed."),
            new FindLocationTexts.Entry("explore.report.allknown",
                "Все земли, которые я знаю, уже разведаны: новой местности рядом не вижу.",
                "Every land I know is already explored: I see no new terrain near."),
            new FindLocationTexts.Entry("explore.report.notfound",
                "Обошёл {1} участков (около {2}% района до {3} м), прошёл {4} м: до {0} не дошёл. По пути заметил: {5}.",
                "Covered {1} areas (about {2}% of the region within {3} m), walked {4} m: did not reach {0}. Noticed on the way: {5}."),
        };

        /// <summary>Слагаемые: замена цели разведки и «по пути заметил».</summary>
        public static readonly FindLocationTexts.Entry[] Parts = new[]
        {
            new FindLocationTexts.Entry("explore.anyland", "новая местность", "new terrain"),
            new FindLocationTexts.Entry("explore.notable",
                "дверей подземелий {0}, опасных мест и алтарей {1}, залежей руды {2}",
                "dungeon doors {0}, dangerous places and altars {1}, ore deposits {2}"),
            new FindLocationTexts.Entry("explore.notable.none", "ничего особенного", "nothing special"),
        };

        /// <summary>
        /// Yields every entry of the four tables in the order statuses, questions, reports, parts.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<FindLocationTexts.Entry> All()
        {
            foreach (var entry in Statuses)
            {
                yield return entry;
            }
            foreach (var entry in Questions)
            {
                yield return entry;
            }
            foreach (var entry in Reports)
            {
                yield return entry;
            }
            foreach (var entry in Parts)
            {
                yield return entry;
            }
        }

        public static string StatusKey(FindStatus status)
        {
            // Lowercases the enum name: a status named Travelling gives
            // "explore.status.travelling", matching the table key.
            return "explore.status." + status.ToString().ToLowerInvariant();
        }

        public static string AskKey(FindAsk ask)
        {
            if (ask == FindAsk.None)
            {
                return "";
            }
            // A None ask maps to an empty key; any other ask maps to its lowercased name, e.g. one
            // named LeadMe gives "explore.ask.leadme".
            return "explore.ask." + ask.ToString().ToLowerInvariant();
        }

        private static FindLocationTexts.Entry Find(FindLocationTexts.Entry[] table, string key)
        {
            foreach (var entry in table)
            {
                if (entry.Key == key)
                {
                    return entry;
                }
            }
            // A missing key yields the default entry, whose Key is null; every caller tests for
            // that.
            return default(FindLocationTexts.Entry);
        }

        private static string Format(string template, params object[] args)
        {
            try
            {
                // Invariant culture keeps numbers independent of the machine's locale. A template
                // with a bad or out-of-range placeholder is returned unformatted.
                return string.Format(CultureInfo.InvariantCulture, template, args);
            }
            catch (FormatException)
            {
                return template;
            }
        }

        /// <summary>Готовое слагаемое без подстановки: замена цели и «по пути заметил».</summary>
        public static string Text(string key, Func<string, string, string, string> tr)
        {
            var entry = Find(Parts, key);
            // An unknown key is returned as is.
            return entry.Key == null ? key : tr(entry.Key, entry.Ru, entry.En);
        }

        public static string Status(FindStatus status, string place, int searched, int coverage,
            int radius, int walked, Func<string, string, string, string> tr)
        {
            var entry = Find(Statuses, StatusKey(status));
            // An unknown status falls back to the idle entry.
            if (entry.Key == null)
            {
                entry = Find(Statuses, "explore.status.idle");
            }
            // Six arguments are passed, so every placeholder up to {5} resolves; the sixth is
            // empty.
            return Format(tr(entry.Key, entry.Ru, entry.En), place, searched, coverage, radius, walked, "");
        }

        public static string Question(FindAsk ask, bool budget, string place, int searched, int coverage,
            int radius, int walked, Func<string, string, string, string> tr)
        {
            // The budget flag overrides the engine's ask.
            var key = budget ? "explore.ask.budget" : AskKey(ask);
            // With no ask and no budget the result is empty, which Terminal treats as no question.
            if (key.Length == 0)
            {
                return "";
            }
            var entry = Find(Questions, key);
            if (entry.Key == null)
            {
                return "";
            }
            return Format(tr(entry.Key, entry.Ru, entry.En), place, searched, coverage, radius, walked, "");
        }

        public static string Report(string key, string place, int searched, int coverage,
            int radius, int walked, string noticed, Func<string, string, string, string> tr)
        {
            var entry = Find(Reports, key);
            if (entry.Key == null)
            {
                // A missing report key yields an empty string, not the key.
                return "";
            }
            return Format(tr(entry.Key, entry.Ru, entry.En), place, searched, coverage, radius, walked, noticed);
        }

        public static string Notable(int doors, int dangers, int ore, Func<string, string, string, string> tr)
        {
            // When every count is zero or negative, the result is the "nothing special" text.
            if (doors <= 0 && dangers <= 0 && ore <= 0)
            {
                return Text("explore.notable.none", tr);
            }
            var entry = Find(Parts, "explore.notable");
            return Format(tr(entry.Key, entry.Ru, entry.En), doors, dangers, ore);
        }
    }
}
