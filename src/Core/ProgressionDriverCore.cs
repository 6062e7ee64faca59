/*
 * Drives one crafting order to a requested quantity through a propose, confirm and tick state
 * machine kept in a ChainRun, with every game query and action going through IChainAdapter.
 * Propose plans against a fresh snapshot and stores a run that waits for confirmation. Confirm and
 * Resume reset the per-segment counters, record the command stamp and tick at once. Each later
 * Tick settles the single in-flight action, measures the real gain against the baseline, replans
 * for the remainder and lets Decide pick the first executable step to start. ChainLimits bounds
 * time, steps, replans, failures and repeats by pausing the run rather than ending it, and
 * ChainTexts supplies the bilingual messages.
 */
using System;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Чистое ядро цикла доведения предмета до заказанного количества. Никаких
    // зависимостей от игры: шагами его продвигает адаптер игровых API (Tick),
    // а не отдельный цикл. Весь цикл выглядит так:
    //
    //   Propose(item, qty) -> план ждёт подтверждения
    //   Confirm()          -> цепочка запущена
    //   Tick()             -> итог текущего шага, пересчёт плана по факту,
    //                         выбор и запуск следующего шага либо пауза
    //
    // Действие одно в момент времени: ядро хранит InFlightKind и не переходит к
    // следующему, пока адаптер не сообщил итог текущего.
    public sealed class ProgressionDriverCore
    {
        /// <summary>
        /// Every game query, action and save goes through this adapter; the core never touches game
        /// state directly.
        /// </summary>
        readonly IChainAdapter adapter;
        /// <summary>
        /// Validated once in the constructor; every limit check in Tick and Decide reads from here.
        /// </summary>
        readonly ChainLimits limits;
        /// <summary>
        /// Maps an item or station id to the text shown in messages; the default returns the id
        /// unchanged.
        /// </summary>
        readonly Func<string, string> name;
        /// <summary>
        /// Produces the TaskKey of each new proposal.
        /// </summary>
        readonly Func<long> keySource;

        /// <summary>
        /// Replaced as a whole only by Propose; Confirm, Resume, Cancel, Interrupt and Tick change
        /// this object in place.
        /// </summary>
        public ChainRun Run { get; private set; }

        /// <summary>
        /// Passing a restored run lets a saved chain continue in whatever phase it was saved;
        /// without one the core starts Idle.
        /// </summary>
        public ProgressionDriverCore(IChainAdapter adapter, ChainLimits limits = null,
            ChainRun restored = null, Func<string, string> name = null,
            Func<long> keySource = null)
        {
            this.adapter = adapter ?? throw new ArgumentNullException("adapter");
            this.limits = limits ?? new ChainLimits();
            // Invalid limits throw here, so later code can rely on them without rechecking.
            if (!this.limits.Valid) throw new ArgumentException("Invalid chain limits", "limits");
            this.name = name ?? (x => x);
            // The mask clears the sign bit, so the default key is never negative; Propose still
            // turns a zero key into 1.
            this.keySource = keySource ?? (() => DateTime.UtcNow.Ticks & long.MaxValue);
            Run = restored ?? new ChainRun { Phase = ChainPhase.Idle };
        }

        public ChainLimits Limits { get { return limits; } }

        // ---- Жизненный цикл -------------------------------------------

        public ProgressionPlan Propose(string item, int quantity, out string reason)
        {
            // Computes a plan for the order and stores it as a run awaiting confirmation; on any
            // refusal it returns null and sets reason, and nothing is started in either case.
            reason = "";
            // Only a running chain blocks a new order; a pending offer or a paused chain is
            // replaced by the new run.
            if (Run.Phase == ChainPhase.Running)
            {
                reason = CoreText.Text(ChainTexts.AlreadyRunning);
                return null;
            }
            // Accepts a non-empty item and a quantity from 1 to MaxQuantity inclusive; zero,
            // negative or larger amounts are refused.
            if (item == null || item.Length == 0 || quantity < 1 || quantity > limits.MaxQuantity)
            {
                reason = CoreText.Format(ChainTexts.OrderRange, limits.MaxQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return null;
            }
            IRecipeCatalog catalog = adapter.Catalog;
            // The item needs at least one recipe of kind Craft; items the catalog only smelts or
            // harvests are refused here, before any planning.
            if (!catalog.IsKnownItem(item)
                || !System.Linq.Enumerable.Any(catalog.RecipesFor(item), r => r.Kind == ProgressionRecipeKind.Craft))
            {
                reason = CoreText.Format(ChainTexts.NoRecipe, name(item));
                return null;
            }

            // Plans the full quantity against the current snapshot, bounded by the planning time
            // budget; the plan is returned even if its status later blocks Confirm.
            ProgressionSnapshot snapshot = adapter.Observe();
            ProgressionPlan plan = ProgressionPlanner.Plan(
                ProgressionGoal.ForItem(item, quantity, ProgressionQuantityMode.Craft), snapshot, catalog, Budget());
            ChainRun run = new ChainRun
            {
                TaskKey = keySource(),
                Phase = ChainPhase.AwaitingConfirm,
                Item = item,
                Quantity = quantity,
                Plan = plan,
                Reason = CoreText.Text(ChainTexts.WaitingConfirm),
            };
            // Guards against a key source that returns zero or a negative value, so a stored
            // TaskKey is always at least 1.
            if (run.TaskKey <= 0) run.TaskKey = 1;
            // Carries up to 8 temporary craft permissions over from the previous run, skipping any
            // already in the new run's list.
            run.TempCraftPermissions.AddRange(Run.TempCraftPermissions
                .Where(p => !run.TempCraftPermissions.Contains(p)).Take(8));

            // Run is switched before saving; if the save fails, the previous run is put back, so a
            // failed proposal leaves the earlier state unchanged.
            ChainRun previous = Run;
            Run = run;
            if (!adapter.Persist(run))
            {
                Run = previous;
                reason = CoreText.Text(ChainTexts.PlanNotSaved);
                return null;
            }
            return plan;
        }

        /// <summary>
        /// Starts the proposed plan, but only from AwaitingConfirm with a plan present and only
        /// while that plan still matches the catalog.
        /// </summary>
        public bool Confirm(out string reason)
        {
            reason = "";
            ChainRun run = Run;
            if (run.Phase != ChainPhase.AwaitingConfirm || run.Plan == null)
            {
                reason = CoreText.Text(ChainTexts.NoPlan);
                return false;
            }
            // These three statuses mean the planner found no executable route; any other status
            // may be started.
            if (run.Plan.Status == ProgressionStatus.Invalid
                || run.Plan.Status == ProgressionStatus.Unsupported
                || run.Plan.Status == ProgressionStatus.BudgetExceeded)
            {
                reason = CoreText.Format(ChainTexts.PlanNotExecutable, run.Plan.Reason);
                return false;
            }
            if (!ProgressionPlanner.IsCurrent(run.Plan, adapter.Catalog))
            {
                // Рецепты могли измениться между расчётом и подтверждением —
                // исполнять формулы, посчитанные по другим данным, нельзя.
                reason = CoreText.Text(ChainTexts.RecipesChanged);
                return false;
            }

            // Baseline is the amount held at confirmation; progress is measured against it, so
            // items carried before the order never count. Example: held 3, ordered 5, the chain is
            // done once 8 are held.
            run.Baseline = Math.Max(0, adapter.Held(run.Item));
            ResetBudget(run);
            // Tick compares this stamp with the adapter's current one; any other command issued
            // afterwards interrupts the chain.
            run.ExpectedCommand = adapter.CommandStamp;
            run.Phase = ChainPhase.Running;
            run.Pause = ChainPause.None;
            run.Reason = CoreText.Text(ChainTexts.RunningConfirmed);
            // If the save fails the phase and reason go back to waiting, so the same offer can be
            // confirmed again.
            if (!adapter.Persist(run))
            {
                run.Phase = ChainPhase.AwaitingConfirm;
                run.Reason = CoreText.Text(ChainTexts.WaitingConfirm);
                reason = CoreText.Text(ChainTexts.ConfirmNotSaved);
                return false;
            }
            // Ticks at once, so the first step is chosen and started within this call.
            Tick();
            return true;
        }

        /// <summary>
        /// Continues a paused chain from the actual state; the old plan is not reused, because Tick
        /// replans on its first step.
        /// </summary>
        public bool Resume(out string reason)
        {
            reason = "";
            ChainRun run = Run;
            // Only a paused chain can resume; a running one and every other phase are refused with
            // a matching message.
            if (run.Phase != ChainPhase.Paused)
            {
                reason = CoreText.Text(run.Phase == ChainPhase.Running ? ChainTexts.AlreadyGoing : ChainTexts.NoPausedChain);
                return false;
            }
            // Limits apply per running segment: every resume clears the action, replan, failure
            // and time counters. Baseline is kept, so items gained before the pause still count
            // toward the order.
            ResetBudget(run);
            run.Resumes++;
            run.ExpectedCommand = adapter.CommandStamp;
            run.Phase = ChainPhase.Running;
            run.Pause = ChainPause.None;
            run.Reason = CoreText.Text(ChainTexts.Resuming);
            // On a failed save the run stays paused with the Invalid pause kind instead of its
            // earlier pause kind.
            if (!adapter.Persist(run))
            {
                run.Phase = ChainPhase.Paused;
                run.Pause = ChainPause.Invalid;
                reason = CoreText.Text(ChainTexts.ResumeNotSaved);
                return false;
            }
            Tick();
            return true;
        }

        /// <summary>
        /// Cancels a pending offer, a running chain or a paused one; idle or already terminal runs
        /// are left untouched. Any in-flight action is aborted first, and a failed save is ignored.
        /// </summary>
        public void Cancel(string reason)
        {
            ChainRun run = Run;
            if (run.Terminal || run.Phase == ChainPhase.Idle) return;
            AbortFlight(run, reason);
            run.Phase = ChainPhase.Cancelled;
            run.Pause = ChainPause.None;
            run.Reason = reason;
            adapter.Persist(run);
        }

        /// <summary>
        /// Stops on an outside event: a pending offer is cancelled, a running chain is paused as
        /// Interrupted after aborting its action, and any other phase is ignored.
        /// </summary>
        public void Interrupt(string reason)
        {
            ChainRun run = Run;
            if (run.Phase == ChainPhase.AwaitingConfirm)
            {
                // Пока план только предложен, действий ещё не было: прерывать
                // нечего, предложение просто отменяется.
                run.Phase = ChainPhase.Cancelled;
                run.Reason = CoreText.Format(ChainTexts.OfferCancelled, reason);
                adapter.Persist(run);
                return;
            }
            // A paused chain stays paused with its own pause kind; only a running chain is
            // interrupted.
            if (run.Phase != ChainPhase.Running) return;
            AbortFlight(run, reason);
            Pause(run, ChainPause.Interrupted, CoreText.Format(ChainTexts.ChainInterrupted, reason));
        }

        // ---- Такт адаптера --------------------------------------------

        public void Tick()
        {
            // One step of the chain, called repeatedly by the adapter and once by Confirm and
            // Resume: settle the in-flight action, then replan and start the next one. Ticks
            // outside Running do nothing.
            ChainRun run = Run;
            if (run.Phase != ChainPhase.Running) return;

            // A differing stamp means something issued another command since the last start, so
            // the chain yields instead of acting over it.
            if (adapter.CommandStamp != run.ExpectedCommand)
            {
                Interrupt(CoreText.Text(ChainTexts.ReasonOtherCommand));
                return;
            }

            long now = adapter.NowMilliseconds;
            // The first tick after a reset counts no time, backward clock jumps count zero, and
            // gaps are capped at 5000 ms. Example: last 10000, now 22000 gives a delta of 5000,
            // not 12000, so a long stall uses up little of the time limit.
            long delta = run.LastTickMs <= 0 ? 0 : Math.Max(0, Math.Min(now - run.LastTickMs, 5000));
            run.LastTickMs = now;
            run.ElapsedMs += delta;
            // ElapsedMs adds up only the clamped deltas since the last confirm or resume.
            if (run.ElapsedMs > limits.MaxRunMilliseconds)
            {
                AbortFlight(run, CoreText.Text(ChainTexts.ReasonTimeLimit));
                Pause(run, ChainPause.LimitReached, CoreText.Format(ChainTexts.TimeLimitPause, (limits.MaxRunMilliseconds / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                return;
            }

            // Wait in InFlightKind marks that nothing is in flight; anything else means an action
            // started earlier must be polled first.
            if (run.InFlightKind != ChainActionKind.Wait)
            {
                run.FlightMs += delta;
                ChainFlight flight = adapter.Poll(run);
                // While the action still runs, only its own time limit is checked, and the tick
                // ends without replanning or saving.
                if (flight.Status == ChainFlightStatus.Running)
                {
                    if (run.FlightMs > limits.MaxActionMilliseconds)
                    {
                        AbortFlight(run, CoreText.Text(ChainTexts.ReasonStepTooLong));
                        Pause(run, ChainPause.LimitReached, CoreText.Format(ChainTexts.StepTooLong, Describe(run)));
                    }
                    return;
                }
                // The description is taken before ClearFlight, which erases the item and amount it
                // reads.
                string done = Describe(run);
                ClearFlight(run);
                // An interrupted action pauses the chain without counting as a failure.
                if (flight.Status == ChainFlightStatus.Interrupted)
                {
                    Pause(run, ChainPause.Interrupted, CoreText.Format(ChainTexts.StepInterrupted, done, flight.Reason));
                    return;
                }
                // Only a completed action resets the failure streak; any other final status adds
                // one, and below MaxFailures the tick goes on to replan and may pick the same step
                // again.
                if (flight.Status == ChainFlightStatus.Completed)
                {
                    run.Failures = 0;
                }
                else
                {
                    run.Failures++;
                    if (run.Failures >= limits.MaxFailures)
                    {
                        Pause(run, ChainPause.StepFailed, CoreText.Format(ChainTexts.StepFailed, done, (flight.Reason.Length > 0 ? ": " + flight.Reason : ""), run.Failures.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                        return;
                    }
                }
            }

            // Counted on every tick that reaches planning, the first one after confirm included,
            // and checked before incrementing, so a segment replans at most MaxReplans times.
            if (run.Replans >= limits.MaxReplans)
            {
                Pause(run, ChainPause.LimitReached, CoreText.Format(ChainTexts.ReplanLimit, limits.MaxReplans.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                return;
            }
            run.Replans++;

            // A drop below the baseline counts as zero gained, not negative. Example: baseline 3,
            // held 5, ordered 5 gives a gain of 2, and the new plan asks for 3.
            int gained = Math.Max(0, adapter.Held(run.Item) - run.Baseline);
            // Completion is judged by the actual count, even if the stored plan still lists steps.
            if (gained >= run.Quantity)
            {
                run.Phase = ChainPhase.Done;
                run.Pause = ChainPause.None;
                run.Reason = CoreText.Format(ChainTexts.Done, gained.ToString(System.Globalization.CultureInfo.InvariantCulture), name(run.Item));
                adapter.Persist(run);
                return;
            }

            // Replans only the remaining quantity from a fresh snapshot, so steps done outside the
            // chain are taken into account.
            ProgressionSnapshot snapshot = adapter.Observe();
            ProgressionPlan plan = ProgressionPlanner.Plan(
                ProgressionGoal.ForItem(run.Item, run.Quantity - gained, ProgressionQuantityMode.Craft), snapshot, adapter.Catalog, Budget());
            // Stored before the checks below, so a paused run carries the latest plan.
            run.Plan = plan;

            if (!ProgressionPlanner.IsCurrent(plan, adapter.Catalog))
            {
                // Рецепты сменились посреди цепочки — продолжать можно только
                // после явной команды.
                Pause(run, ChainPause.Invalid, CoreText.Text(ChainTexts.CatalogChanged));
                return;
            }
            if (plan.Status == ProgressionStatus.Invalid
                || plan.Status == ProgressionStatus.Unsupported
                || plan.Status == ProgressionStatus.BudgetExceeded)
            {
                // An unsupported plan pauses as Unsupported; an invalid or over-budget one pauses
                // as LimitReached.
                Pause(run, plan.Status == ProgressionStatus.Unsupported ? ChainPause.Unsupported : ChainPause.LimitReached,
                    CoreText.Format(ChainTexts.PlanNoLongerFeasible, plan.Reason));
                return;
            }

            // Counts only once this segment has started an action. Example with MaxNoProgress 3:
            // the plan before the first action gives signature A; if three completed actions in a
            // row leave A unchanged, the counter reaches 3 and the chain pauses.
            string signature = Signature(plan, snapshot);
            if (run.Actions > 0 && signature == run.LastSignature) run.NoProgress++;
            else run.NoProgress = 0;
            run.LastSignature = signature;
            // Checked before Decide, so a looping chain pauses without starting yet another
            // identical action.
            if (run.NoProgress >= limits.MaxNoProgress)
            {
                // Ни рюкзак, ни план после шага не изменились:
                // повторять ту же операцию бесконечно — не улучшение, а петля.
                Pause(run, ChainPause.NoProgress, CoreText.Format(ChainTexts.NoProgress, run.NoProgress.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                return;
            }

            // Only Pause, Wait and Finish end the tick here; every other kind is an action to
            // start.
            ChainAction decision = Decide(plan, snapshot);

            switch (decision.Kind)
            {
                // The decision carries both the pause kind and its message, both chosen in Decide.
                case ChainActionKind.Pause:
                    Pause(run, decision.Pause, decision.Reason);
                    return;
                case ChainActionKind.Wait:
                    // Ждём до следующего такта.
                    adapter.Persist(run);
                    return;
                case ChainActionKind.Finish:
                    // В плане не осталось исполнимых шагов: нужное уже есть.
                    run.Phase = ChainPhase.Done;
                    run.Pause = ChainPause.None;
                    run.Reason = CoreText.Text(ChainTexts.PlanDone);
                    adapter.Persist(run);
                    return;
            }

            // The action limit is checked only before starting something new, so a plan that
            // finishes or pauses still resolves at the limit.
            if (run.Actions >= limits.MaxActions)
            {
                Pause(run, ChainPause.LimitReached, CoreText.Format(ChainTexts.ActionsLimit, limits.MaxActions.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                return;
            }

            // The stamp is read again right after Start, so a change made while starting the
            // action is not taken for a foreign command on the next tick.
            ChainStartResult started = adapter.Start(decision);
            run.ExpectedCommand = adapter.CommandStamp;
            if (!started.Accepted)
            {
                // NeedPresence maps to NeedHuman, any other rejection to NotAccepted; an empty
                // adapter reason is replaced by a generic text naming the step.
                Pause(run, started.NeedPresence ? ChainPause.NeedHuman : ChainPause.NotAccepted,
                    started.Reason.Length > 0 ? started.Reason : CoreText.Format(ChainTexts.StepNotAccepted, Describe(decision)));
                return;
            }

            // Actions counts started actions in this segment; the in-flight fields let the next
            // ticks poll, describe and abort this action.
            run.Actions++;
            run.InFlightKind = decision.Kind;
            run.InFlightItem = decision.Item;
            run.InFlightAmount = decision.Amount;
            // A missing adapter reference is stored as an empty string.
            run.InFlightRef = started.Reference ?? "";
            run.FlightMs = 0;
            run.Reason = CoreText.Format(ChainTexts.Doing, Describe(decision));
            if (!adapter.Persist(run))
            {
                // Состояние не сохранилось, хотя действие уже запущено:
                // отменяем его и останавливаем цепочку до явного решения.
                AbortFlight(run, CoreText.Text(ChainTexts.ReasonSaveUnconfirmed));
                Pause(run, ChainPause.Invalid, CoreText.Text(ChainTexts.StepNotSaved));
            }
        }

        // ---- Решение ---------------------------------------------------

        // Первый пригодный для исполнения шаг плана при текущем снимке.
        internal ChainAction Decide(ProgressionPlan plan, ProgressionSnapshot snapshot)
        {
            // Walks the plan in order and returns the first step that yields an action or a pause;
            // steps already covered are skipped, and a plan with none left gives Finish.
            IRecipeCatalog catalog = adapter.Catalog;
            for (int i = 0; i < plan.Steps.Count; i++)
            {
                ProgressionStep step = plan.Steps[i];
                switch (step.Kind)
                {
                    case ProgressionStepKind.UseExistingStock:
                    case ProgressionStepKind.Deliver:
                        // Stock in a named place other than the inventory becomes a Take of at
                        // most 1000 per action; stock already in the inventory or with no place,
                        // and every Deliver step, is skipped.
                        if (step.Kind == ProgressionStepKind.UseExistingStock && step.Where != "inventory" && step.Where.Length > 0)
                        {
                            // A non-null blocker from the adapter pauses with NeedHelp, using the
                            // adapter's text as is.
                            string takeBlocker = adapter.Blocker(step, snapshot);
                            if (takeBlocker != null) return ChainAction.PauseWith(ChainPause.NeedHelp, takeBlocker, i);
                            return new ChainAction
                            {
                                Kind = ChainActionKind.Take,
                                Item = step.Item,
                                Amount = Math.Min(step.Amount, 1000),
                                Where = step.Where,
                                StepIndex = i,
                            };
                        }
                        continue; // предмет уже в рюкзаке
                    case ProgressionStepKind.NeedHelp:
                        return ChainAction.PauseWith(ChainPause.NeedHelp, CoreText.Format(ChainTexts.NeedHelp, step.Reason), i);
                    case ProgressionStepKind.NeedStation:
                        // The level and reason parts are added only when present, each with its
                        // own leading space or colon.
                        return ChainAction.PauseWith(ChainPause.NeedStation,
                            CoreText.Format(ChainTexts.NeedStation, name(step.Where), (step.Level > 0 ? " " + CoreText.Format(ChainTexts.OfLevel, step.Level.ToString(System.Globalization.CultureInfo.InvariantCulture)) : ""), (step.Reason.Length > 0 ? ": " + step.Reason : "")), i);
                    case ProgressionStepKind.Scout:
                        // Если адаптер умеет подсказать, где искать источник,
                        // пауза несёт его совет; иначе — общий текст.
                        IChainScoutAdvisor advisor = adapter as IChainScoutAdvisor;
                        string advice = advisor == null ? null : advisor.AdviseScout(step);
                        return ChainAction.PauseWith(ChainPause.NeedScout,
                            !string.IsNullOrEmpty(advice) ? advice : CoreText.Format(ChainTexts.NoSource, name(step.Item)), i);
                    case ProgressionStepKind.Smelt:
                        // A blocked smelt names the amount, the item and the station before the
                        // adapter's blocker text.
                        string smeltBlocker = adapter.Blocker(step, snapshot);
                        if (smeltBlocker != null)
                            return ChainAction.PauseWith(ChainPause.NeedHelp, CoreText.Format(ChainTexts.NeedSmelt, step.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture), name(step.Item), name(step.Where), smeltBlocker), i);
                        return new ChainAction
                        {
                            Kind = ChainActionKind.Smelt,
                            Item = step.Item,
                            Amount = Math.Max(1, Math.Min(step.Amount, limits.SmeltPerAction)),
                            Where = step.Where,
                            Producer = step.Producer,
                            StepIndex = i,
                        };
                    case ProgressionStepKind.Harvest:
                        string harvestBlocker = adapter.Blocker(step, snapshot);
                        if (harvestBlocker != null) return ChainAction.PauseWith(ChainPause.NeedHelp, harvestBlocker, i);
                        return new ChainAction
                        {
                            Kind = step.Where.Length > 0 ? ChainActionKind.Harvest : ChainActionKind.Gather,
                            Item = step.Item,
                            Amount = Math.Max(1, Math.Min(step.Amount, limits.HarvestPerAction)),
                            Where = step.Where,
                            Level = step.Level,
                            StepIndex = i,
                        };
                    case ProgressionStepKind.Craft:
                        string craftBlocker = adapter.Blocker(step, snapshot);
                        if (craftBlocker != null) return ChainAction.PauseWith(ChainPause.NeedHelp, craftBlocker, i);
                        // The recipe is fetched again by the step's Producer; if it no longer
                        // exists, the chain pauses as Invalid.
                        ProgressionRecipe recipe = catalog.GetRecipe(step.Producer);
                        if (recipe == null) return ChainAction.PauseWith(ChainPause.Invalid, CoreText.Format(ChainTexts.RecipeGone, step.Producer), i);
                        // Ceiling division of the needed amount by the recipe output, at least 1
                        // batch. Example: need 7, output 3, (7+2)/3 = 3 batches, then capped by
                        // CraftBatchesPerAction.
                        int batches = Math.Max(1, (step.Amount + recipe.OutputAmount - 1) / Math.Max(1, recipe.OutputAmount));
                        batches = Math.Min(batches, limits.CraftBatchesPerAction);
                        // Ингредиентов в рюкзаке должно хватать на все партии
                        // прямо сейчас; иначе — пауза без списания.
                        foreach (ProgressionIngredient ing in recipe.Inputs)
                        {
                            // An ingredient missing from the snapshot counts as 0; every input
                            // must cover all batches at once, or the chain pauses and nothing is
                            // spent.
                            int have, held = snapshot.Inventory.TryGetValue(ing.Item, out have) ? have : 0;
                            if (held < ing.Amount * batches)
                                return ChainAction.PauseWith(ChainPause.Invalid,
                                    CoreText.Format(ChainTexts.MissingInPack, name(step.Item), name(ing.Item), (ing.Amount * batches).ToString(System.Globalization.CultureInfo.InvariantCulture), held.ToString(System.Globalization.CultureInfo.InvariantCulture)), i);
                        }
                        return new ChainAction
                        {
                            Kind = ChainActionKind.Craft,
                            Item = step.Item,
                            Amount = batches,
                            Where = step.Where,
                            Level = step.Level,
                            Producer = step.Producer,
                            StepIndex = i,
                        };
                }
            }
            // Reached when every step was skipped as already covered.
            return new ChainAction { Kind = ChainActionKind.Finish };
        }

        /// <summary>
        /// A new budget for each planning call, carrying only the planning time limit.
        /// </summary>
        ProgressionBudget Budget()
        {
            return new ProgressionBudget { MaxPlanningMilliseconds = limits.PlanningMilliseconds };
        }

        /// <summary>
        /// Zeroes the per-segment counters: LastTickMs 0 makes the next tick count no time, and an
        /// empty LastSignature keeps the first plan from matching a stale one. Baseline and Resumes
        /// are left as they are.
        /// </summary>
        static void ResetBudget(ChainRun run)
        {
            run.Actions = 0;
            run.Replans = 0;
            run.NoProgress = 0;
            run.Failures = 0;
            run.ElapsedMs = 0;
            run.FlightMs = 0;
            run.LastTickMs = 0;
            run.LastSignature = "";
            ClearFlight(run);
        }

        /// <summary>
        /// Returns the in-flight fields to the idle marker Wait, which Tick and AbortFlight test to
        /// see whether an action is running.
        /// </summary>
        static void ClearFlight(ChainRun run)
        {
            run.InFlightKind = ChainActionKind.Wait;
            run.InFlightItem = "";
            run.InFlightRef = "";
            run.InFlightAmount = 0;
            run.FlightMs = 0;
        }

        /// <summary>
        /// Only aborts when an action is in flight; adapter exceptions are swallowed so the caller
        /// still pauses or cancels, and the flight is cleared either way.
        /// </summary>
        void AbortFlight(ChainRun run, string reason)
        {
            if (run.InFlightKind == ChainActionKind.Wait) return;
            try { adapter.Abort(reason); }
            catch (Exception) { /* отмена действия — информационная; цепочка всё равно останавливается */ }
            ClearFlight(run);
        }

        /// <summary>
        /// Every pause goes through here; the reason gets a count of completed steps when this
        /// segment started any, and a failed save is not reported.
        /// </summary>
        void Pause(ChainRun run, ChainPause pause, string reason)
        {
            run.Phase = ChainPhase.Paused;
            run.Pause = pause;
            run.Reason = reason + (run.Actions > 0 ? " " + CoreText.Format(ChainTexts.StepsDone, run.Actions.ToString(System.Globalization.CultureInfo.InvariantCulture)) : "");
            adapter.Persist(run);
        }

        /// <summary>
        /// Describes the action still recorded as in flight; ClearFlight must not have run yet.
        /// </summary>
        string Describe(ChainRun run)
        {
            return Describe(run.InFlightKind, run.InFlightItem, run.InFlightAmount);
        }

        string Describe(ChainAction action)
        {
            return Describe(action.Kind, action.Item, action.Amount);
        }

        /// <summary>
        /// For Craft the amount is the batch count and is shown only above 1; an unknown kind gets
        /// the generic step word.
        /// </summary>
        string Describe(ChainActionKind kind, string item, int amount)
        {
            string n = amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            switch (kind)
            {
                case ChainActionKind.Take: return CoreText.Format(ChainTexts.DescribeTake, n, name(item));
                case ChainActionKind.Craft: return CoreText.Format(ChainTexts.DescribeCraft, name(item)) + (amount > 1 ? " " + CoreText.Format(ChainTexts.DescribeBatches, n) : "");
                case ChainActionKind.Harvest: return CoreText.Format(ChainTexts.DescribeHarvest, n, name(item));
                case ChainActionKind.Gather: return CoreText.Format(ChainTexts.DescribeGather, n, name(item));
                case ChainActionKind.Smelt: return CoreText.Format(ChainTexts.DescribeSmelt, n, name(item));
                default: return CoreText.Text(ChainTexts.DescribeStep);
            }
        }

        // Подпись «рюкзак + весь план»: если действие ничего не изменило,
        // следующий план получится прежним и повторение только сожжёт время.
        // Учитывает и недостижимые шаги: если рюкзак и план прежние, после
        // MaxNoProgress одинаковых подписей ядро встаёт, а не ждёт вечно.
        internal static string Signature(ProgressionPlan plan, ProgressionSnapshot snapshot)
        {
            // The string holds the plan status, the step count, each step's kind, item, amount and
            // place, and then the held count of every distinct step item.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append((int)plan.Status).Append(':').Append(plan.Steps.Count);
            // Items are sorted by ordinal comparison, so the same plan and inventory always give
            // the same string, whatever order the dictionary returns.
            System.Collections.Generic.SortedSet<string> items = new System.Collections.Generic.SortedSet<string>(StringComparer.Ordinal);
            foreach (ProgressionStep step in plan.Steps)
            {
                sb.Append('|').Append((int)step.Kind).Append(',').Append(step.Item).Append(',').Append(step.Amount).Append(',').Append(step.Where);
                if (step.Item.Length > 0) items.Add(step.Item);
            }
            foreach (string item in items)
            {
                int have;
                // Only items named in the plan are counted, and a missing one counts as 0, so
                // changes to unrelated inventory items do not count as progress.
                sb.Append(';').Append(item).Append('=').Append(snapshot.Inventory.TryGetValue(item, out have) ? have : 0);
            }
            return ProgressionPlanner.Hash(new[] { sb.ToString() });
        }
    }

    /// <summary>
    /// Each line pairs a key with a Russian and an English text; the numbered placeholders are
    /// filled in by CoreText.Format at the call sites.
    /// </summary>
    public static class ChainTexts
    {
        public static readonly CoreLine AlreadyRunning = new CoreLine("core.chain.alreadyrunning", "Я уже выполняю цепочку изготовления. Сначала скажи «отмени изготовление» либо дождись результата.", "I am already running a crafting chain. First say \"cancel crafting\" or wait for the result.");
        public static readonly CoreLine OrderRange = new CoreLine("core.chain.orderrange", "Заказ изготовления: предмет и количество от 1 до {0}.", "Crafting order: an item and an amount from 1 to {0}.");
        public static readonly CoreLine NoRecipe = new CoreLine("core.chain.norecipe", "Для «{0}» в этой игре нет рецепта изготовления: такое не создают руками (добыча, плавка или трофей).", "There is no crafting recipe for \"{0}\" in this game: it is not made by hand (it is harvested, smelted or a trophy).");
        public static readonly CoreLine WaitingConfirm = new CoreLine("core.chain.waitingconfirm", "Жду подтверждения плана", "Waiting for the plan to be confirmed");
        public static readonly CoreLine PlanNotSaved = new CoreLine("core.chain.plannotsaved", "План посчитан, но сохранить его не удалось. Ничего не запущено.", "The plan is calculated but could not be saved. Nothing was started.");
        public static readonly CoreLine NoPlan = new CoreLine("core.chain.noplan", "Нет плана, который ждёт подтверждения. Сначала скажи, что создать.", "There is no plan waiting for confirmation. First tell me what to craft.");
        public static readonly CoreLine PlanNotExecutable = new CoreLine("core.chain.plannotexecutable", "Этот план исполнить нельзя: {0}", "This plan cannot be carried out: {0}");
        public static readonly CoreLine RecipesChanged = new CoreLine("core.chain.recipeschanged", "Рецепты игры изменились после расчёта. Назови предмет заново, я пересчитаю план.", "The game recipes changed after the calculation. Name the item again and I will recalculate the plan.");
        public static readonly CoreLine RunningConfirmed = new CoreLine("core.chain.runningconfirmed", "Выполняю подтверждённую цепочку", "Carrying out the confirmed chain");
        public static readonly CoreLine ConfirmNotSaved = new CoreLine("core.chain.confirmnotsaved", "Не удалось сохранить подтверждённый план. Ничего не запущено.", "The confirmed plan could not be saved. Nothing was started.");
        public static readonly CoreLine AlreadyGoing = new CoreLine("core.chain.alreadygoing", "Цепочка уже идёт.", "The chain is already running.");
        public static readonly CoreLine NoPausedChain = new CoreLine("core.chain.nopaused", "Нет приостановленной цепочки изготовления.", "There is no paused crafting chain.");
        public static readonly CoreLine Resuming = new CoreLine("core.chain.resuming", "Продолжаю цепочку: пересчитываю план по фактическому состоянию", "Continuing the chain: recalculating the plan from the actual state");
        public static readonly CoreLine ResumeNotSaved = new CoreLine("core.chain.resumenotsaved", "Не удалось сохранить возобновление цепочки.", "The chain resume could not be saved.");
        public static readonly CoreLine OfferCancelled = new CoreLine("core.chain.offercancelled", "Предложение отменено: {0}", "Offer cancelled: {0}");
        public static readonly CoreLine ChainInterrupted = new CoreLine("core.chain.interrupted", "Цепочка прервана: {0}. Продолжу только по команде «продолжай изготовление».", "The chain was interrupted: {0}. I will continue only on the command \"continue crafting\".");
        public static readonly CoreLine ReasonOtherCommand = new CoreLine("core.chain.reason.othercommand", "получена другая команда", "another command was given");
        public static readonly CoreLine ReasonTimeLimit = new CoreLine("core.chain.reason.timelimit", "лимит времени", "time limit");
        public static readonly CoreLine ReasonStepTooLong = new CoreLine("core.chain.reason.steptoolong", "этап слишком долгий", "the step took too long");
        public static readonly CoreLine ReasonSaveUnconfirmed = new CoreLine("core.chain.reason.saveunconfirmed", "сохранение не подтверждено", "the save was not confirmed");
        public static readonly CoreLine TimeLimitPause = new CoreLine("core.chain.timelimit", "Достигнут предел времени цепочки ({0} с). Продолжу по команде.", "The chain time limit ({0} s) was reached. I will continue on command.");
        public static readonly CoreLine StepTooLong = new CoreLine("core.chain.steptoolong", "Этап «{0}» длится дольше предела. Остановил его; продолжу по команде.", "The step \"{0}\" is taking longer than the limit. I stopped it; I will continue on command.");
        public static readonly CoreLine StepInterrupted = new CoreLine("core.chain.stepinterrupted", "Этап «{0}» прерван: {1}", "The step \"{0}\" was interrupted: {1}");
        /// <summary>
        /// Placeholder {1} gets either an empty string or a colon with the failure reason, so the
        /// text reads well either way.
        /// </summary>
        public static readonly CoreLine StepFailed = new CoreLine("core.chain.stepfailed", "Этап «{0}» не удался{1}. Повторял {2} раз; остановился.", "The step \"{0}\" failed{1}. I tried {2} times; I stopped.");
        public static readonly CoreLine ReplanLimit = new CoreLine("core.chain.replanlimit", "Достигнут предел пересчётов плана ({0}). Продолжу по команде.", "The replanning limit ({0}) was reached. I will continue on command.");
        public static readonly CoreLine Done = new CoreLine("core.chain.done", "Готово: в моём инвентаре есть {0}× {1} (проверено по фактическим предметам).", "Done: my inventory holds {0}× {1} (checked against the actual items).");
        public static readonly CoreLine CatalogChanged = new CoreLine("core.chain.catalogchanged", "Каталог рецептов изменился во время планирования. Скажи «продолжай изготовление».", "The recipe catalog changed during planning. Say \"continue crafting\".");
        public static readonly CoreLine PlanNoLongerFeasible = new CoreLine("core.chain.nolongerfeasible", "План больше не исполним: {0}", "The plan can no longer be carried out: {0}");
        public static readonly CoreLine NoProgress = new CoreLine("core.chain.noprogress", "После этапа ничего не изменилось ({0} раза подряд): рюкзак и план те же. Остановился, чтобы не повторять одно и то же.", "Nothing changed after the step ({0} times in a row): the pack and the plan are the same. I stopped so as not to repeat the same thing.");
        public static readonly CoreLine PlanDone = new CoreLine("core.chain.plandone", "План выполнен: нужное уже есть.", "Plan complete: everything needed is already there.");
        public static readonly CoreLine ActionsLimit = new CoreLine("core.chain.actionslimit", "Достигнут предел числа этапов ({0}). Продолжу по команде.", "The step count limit ({0}) was reached. I will continue on command.");
        public static readonly CoreLine StepNotAccepted = new CoreLine("core.chain.stepnotaccepted", "Этап «{0}» не принят исполнителем.", "The step \"{0}\" was not accepted by the executor.");
        public static readonly CoreLine Doing = new CoreLine("core.chain.doing", "Выполняю: {0}", "Doing: {0}");
        public static readonly CoreLine StepNotSaved = new CoreLine("core.chain.stepnotsaved", "Не удалось сохранить этап цепочки; остановил его до явной команды.", "The chain step could not be saved; I stopped it until an explicit command.");
        public static readonly CoreLine NeedHelp = new CoreLine("core.chain.needhelp", "Нужна помощь: {0}", "I need help: {0}");
        /// <summary>
        /// Placeholders {1} and {2} arrive already carrying their leading space or colon, or empty,
        /// from Decide.
        /// </summary>
        public static readonly CoreLine NeedStation = new CoreLine("core.chain.needstation", "Нужна станция {0}{1}{2}. Построй её рядом и скажи «продолжай изготовление».", "Station needed: {0}{1}{2}. Build it nearby and say \"continue crafting\".");
        public static readonly CoreLine OfLevel = new CoreLine("core.chain.oflevel", "уровня {0}", "of level {0}");
        public static readonly CoreLine NoSource = new CoreLine("core.chain.nosource", "Не знаю, где взять {0}: источник рядом не наблюдается, а разведку дальше сам не запускаю. Покажи место или добудь это сам.", "I do not know where to get {0}: no source is observed nearby, and I do not start scouting further on my own. Show me a place or get it yourself.");
        public static readonly CoreLine NeedSmelt = new CoreLine("core.chain.needsmelt", "Нужна плавка: {0}× {1} ({2}): {3}. Скажи «продолжай изготовление», когда это будет исправлено.", "Smelting needed: {0}× {1} ({2}): {3}. Say \"continue crafting\" once that is fixed.");
        public static readonly CoreLine RecipeGone = new CoreLine("core.chain.recipegone", "Рецепт {0} больше не найден.", "Recipe {0} is no longer found.");
        public static readonly CoreLine MissingInPack = new CoreLine("core.chain.missinginpack", "Для «{0}» в рюкзаке не хватает {1}: нужно {2}, есть {3}. Ничего не списываю.", "For \"{0}\" my pack lacks {1}: need {2}, have {3}. I deduct nothing.");
        public static readonly CoreLine StepsDone = new CoreLine("core.chain.stepsdone", "Выполнено этапов: {0}.", "Steps done: {0}.");
        public static readonly CoreLine DescribeTake = new CoreLine("core.chain.describe.take", "взять из разрешённого сундука {0}× {1}", "take from a permitted chest: {0}× {1}");
        public static readonly CoreLine DescribeCraft = new CoreLine("core.chain.describe.craft", "изготовить {0}", "craft {0}");
        public static readonly CoreLine DescribeBatches = new CoreLine("core.chain.describe.batches", "(партий: {0})", "(batches: {0})");
        public static readonly CoreLine DescribeHarvest = new CoreLine("core.chain.describe.harvest", "добыть инструментом {0}× {1}", "harvest with a tool: {0}× {1}");
        public static readonly CoreLine DescribeGather = new CoreLine("core.chain.describe.gather", "подобрать {0}× {1}", "pick up {0}× {1}");
        public static readonly CoreLine DescribeSmelt = new CoreLine("core.chain.describe.smelt", "выплавить {0}× {1}", "smelt {0}× {1}");
        public static readonly CoreLine DescribeStep = new CoreLine("core.chain.describe.step", "этап", "step");

        /// <summary>
        /// Declared last: static initializers run in text order, so every line above is assigned
        /// before CoreText.Collect runs.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(ChainTexts));
    }
}
