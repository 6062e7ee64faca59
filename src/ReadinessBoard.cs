/*
 * Runs the prepare and starter-kit campaign phases by wrapping a readiness or starter-kit machine
 * behind the phase executor interface, and records their progress on the campaign blackboard under
 * the keys declared on ReadinessBoard. For a boss fight, the prepare executor may first run a
 * chest restock through ReadinessChestStock. It polls that restock on each Tick and only then
 * begins its machine, using the request and restored ledger it kept from Begin. Begin must come
 * before Tick. Every result from Begin and Tick passes through a Wrap method, which mirrors the
 * ledger, the missing needs and a status line onto the board and the companion body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion {
    /// <summary>
    /// Blackboard key names that the executors write and clear, plus helpers that keep the stored
    /// lines short.
    /// </summary>
    internal static class ReadinessBoard {
        internal const string Signature = "ready.sig";
        internal const string Ledger = "ready.ledger";
        internal const string Missing = "ready.missing";
        internal const string Starter = "starter.need";
        internal const string Guardian = "ready.guard";
        internal const string GuardianPhase = "ready.gphase";
        internal const string Stock = "ready.stock";

        internal static string MissingLine(IEnumerable<ReadinessMissing> missing) {
            var parts = missing.Take(8).Select(m => m.Item + ":" + Math.Max(1, m.Amount).ToString(System.Globalization.CultureInfo.InvariantCulture) + (m.Origins.Length > 0 ? "@" + m.Origins : ""));
            return Clip(string.Join(";", parts));
        }

        /// <summary>
        /// Keeps the first 160 characters and returns shorter text unchanged. A null argument
        /// throws, because Length is read directly.
        /// </summary>
        internal static string Clip(string text) { return text.Length > 160 ? text.Substring(0, 160) : text; }
    }

    internal sealed class CampaignPrepareExecutor : ICampaignPhaseExecutor {
        private readonly CompanionHumanoid body;
        private readonly ReadinessWorldAdapter world;
        private readonly PreparationLimits limits;
        private readonly PreparationBudget budget;
        /// <summary>
        /// Null before Begin and after Cancel; Tick then reports an inconsistent failure instead of
        /// running.
        /// </summary>
        private ReadinessPrepareMachine machine;
        private ReadinessRequest request = new ReadinessRequest();
        private CampaignContext context;
        private ReadinessChestStock stock;
        /// <summary>
        /// True while a chest restock is in flight. During that time Tick polls the stock and does
        /// not yet tick the machine.
        /// </summary>
        private bool stocking;
        /// <summary>
        /// The ledger restored in Begin, held here so the machine can be begun with it once the
        /// restock ends.
        /// </summary>
        private PreparationLedger pendingLedger;
        /// <summary>
        /// Last encoding written to the board, so Wrap skips writing an unchanged ledger again.
        /// </summary>
        private string lastLedger = "";
        private string lastStockLine = "";

        internal CampaignPrepareExecutor(CompanionHumanoid body, ReadinessWorldAdapter world,
            PreparationLimits limits = null, PreparationBudget budget = null) {
            this.body = body;
            this.world = world;
            this.limits = limits ?? new PreparationLimits();
            this.budget = budget ?? new PreparationBudget();
        }

        public CampaignPhaseKind Kind { get { return CampaignPhaseKind.Prepare; } }
        internal ReadinessPrepareMachine Machine { get { return this.machine; } }

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext ctx) {
            if (phase == null) { throw new ArgumentNullException("phase"); }
            if (ctx == null) { throw new ArgumentNullException("ctx"); }
            this.context = ctx;
            world.Context = ctx;
            CampaignPhaseKind target = CampaignPhaseKind.None;
            string deposit = "";
            // The first subject names the phase being prepared for and is parsed
            // case-insensitively; an unknown name fails the phase. With no subjects at all, the
            // target stays None.
            if (phase.Subjects.Count >= 1 && !TryKind(phase.Subjects[0], out target)) {
                return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent,
                    "prepare phase without a known target phase: " + phase.Subjects[0]);
            }
            if (phase.Subjects.Count >= 2) { deposit = phase.Subjects[1]; }
            this.request = ReadinessRequest.ForPhase(target, deposit, world.Knowledge);
            world.DepositKeep = deposit;
            this.request.ApplyNeeds(phase.Needs);
            // A non-empty biome from the context wins over the phase's own Where.
            this.request.Biome = ctx.PhaseBiome.Length > 0 ? ctx.PhaseBiome : phase.Where;
            this.request.Bootstrap = ctx.Bootstrap;
            // The ledger is restored before the machine is built, so a phase resumed with the same
            // first two subjects continues from its saved progress.
            PreparationLedger restored = RestoreLedger(ctx, phase);
            this.machine = new ReadinessPrepareMachine(world, limits, budget);
            this.stocking = false;
            this.pendingLedger = restored;
            // For a boss fight a restock may start here. Begin then returns Running, and Tick
            // begins the machine after the restock finishes.
            CampaignPhaseProgress? idle = BeginChestStock(ctx, phase);
            if (idle.HasValue) { return idle.Value; }
            return Wrap(this.machine.Begin(this.request, this.pendingLedger));
        }

        public CampaignPhaseProgress Tick(float dt) {
            if (this.machine == null) {
                return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "prepare was not begun");
            }
            if (this.stocking && this.stock != null) {
                string said;
                // Poll returns true while the logistics run is still active. The status line from
                // the start of the restock is shown again on each of these ticks.
                if (this.stock.Poll(world.Now, out said)) {
                    body.Status = ReadinessBoard.Clip(this.lastStockLine);
                    return CampaignPhaseProgress.Running("prepare: taking supplies from the permitted chests");
                }
                this.stocking = false;
                // Once Poll returns false, its closing message replaces the status, and the
                // machine starts with the request and ledger kept from Begin.
                if (said.Length > 0) { this.body.Status = said; }
                return Wrap(this.machine.Begin(this.request, this.pendingLedger));
            }
            return Wrap(this.machine.Tick(dt));
        }

        public void Cancel(string reason) {
            if (this.stocking) {
                // Exceptions from the stock are swallowed so the machine below is still cancelled.
                try { this.stock?.Cancel(reason); } catch (Exception) { }
                this.stocking = false;
            }
            this.machine?.Cancel(reason);
            this.machine = null;
        }
        /// <summary>
        /// Leaving is never allowed during a restock; otherwise the machine decides, and no machine
        /// at all counts as safe.
        /// </summary>
        public bool IsSafeToLeave() { return !this.stocking && (this.machine == null || this.machine.IsSafeToLeave); }

        /// <summary>
        /// Returns null to let Begin start the machine at once, or a Running progress when a
        /// restock has started. The signature is written under the Stock key before the attempt. A
        /// given pair of subjects therefore tries a restock at most once, even when the attempt is
        /// refused or finds nothing, until Wrap clears the key on Done.
        /// </summary>
        private CampaignPhaseProgress? BeginChestStock(CampaignContext ctx, CampaignPhase phase) {
            if (this.request.Activity != ReadinessActivity.BossFight) { return null; }
            string signature = ReadinessBoard.Clip(string.Join("|", phase.Subjects.Take(2)));
            CampaignBlackboard.Entry done;
            if (ctx.Board.TryGet(ReadinessBoard.Stock, out done) && done != null && string.Equals(done.Value, signature, StringComparison.Ordinal)) {
                return null;
            }
            ctx.Board.Set(ReadinessBoard.Stock, signature);
            if (this.stock == null) { this.stock = new ReadinessChestStock(this.body); }
            string said;
            if (!this.stock.TryBegin(this.request.Subject, world.Now, out said)) {
                if (said.Length > 0) { body.Status = said; }
                return null;
            }
            this.stocking = true;
            this.lastStockLine = said;
            body.Status = said;
            return CampaignPhaseProgress.Running("prepare: taking supplies from the permitted chests");
        }

        private static bool TryKind(string text, out CampaignPhaseKind kind) {
            kind = CampaignPhaseKind.None;
            if (string.IsNullOrEmpty(text)) { return false; }
            // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers that map to no
            // member, such as "99".
            if (Enum.TryParse(text, true, out kind) && Enum.IsDefined(typeof(CampaignPhaseKind), kind)) { return true; }
            return false;
        }

        /// <summary>
        /// Reuses the saved ledger only when the stored signature equals the clipped first two
        /// subjects and the ledger decodes. For example, subjects A and B give the signature "A|B".
        /// In every other case the new signature is recorded and the old ledger is removed, so the
        /// machine starts fresh.
        /// </summary>
        private PreparationLedger RestoreLedger(CampaignContext ctx, CampaignPhase phase) {
            string signature = string.Join("|", phase.Subjects.Take(2));
            CampaignBlackboard.Entry sig;
            ctx.Board.TryGet(ReadinessBoard.Signature, out sig);
            CampaignBlackboard.Entry saved;
            ctx.Board.TryGet(ReadinessBoard.Ledger, out saved);
            PreparationLedger restored;
            if (sig != null && saved != null && string.Equals(sig.Value, ReadinessBoard.Clip(signature), StringComparison.Ordinal)
                && PreparationLedger.TryDecode(saved.Value, out restored)) {
                return restored;
            }
            ctx.Board.Set(ReadinessBoard.Signature, ReadinessBoard.Clip(signature));
            ctx.Board.Remove(ReadinessBoard.Ledger);
            return null;
        }

        private CampaignPhaseProgress Wrap(CampaignPhaseProgress progress) {
            ReadinessPrepareMachine current = this.machine;
            if (current == null || context == null) { return progress; }
            // The ledger is written to the board only when its encoding changed since the last
            // write.
            string encoded = current.Ledger.Encode();
            if (encoded != this.lastLedger) {
                this.lastLedger = encoded;
                context.Board.Set(ReadinessBoard.Ledger, encoded);
            }
            ReadinessDecision decision = current.Decision;
            // A blocked result with missing needs stores them as kind:id:amount joined by
            // semicolons. Done clears both that list and the stock signature, so a later prepare
            // for the same subjects may restock again.
            if (decision != null && decision.Missing.Count > 0 && progress.State == CampaignPhaseState.Blocked) {
                context.Board.Set(ReadinessBoard.Missing, ReadinessBoard.Clip(string.Join(";",
                    decision.Missing.Select(n => n.Kind.ToString() + ":" + n.Id + ":" + n.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)))));
            } else if (progress.State == CampaignPhaseState.Done) {
                context.Board.Remove(ReadinessBoard.Missing);
                context.Board.Remove(ReadinessBoard.Stock);
            }
            if (decision != null) {
                // A blocked decision gets the block explanation; any other decision gets an
                // activity status. An empty line leaves the current status unchanged.
                string line = decision.Kind == ReadinessDecisionKind.Blocked
                    ? ReadinessTexts.Block(decision, current.Verdict)
                    : ReadinessTexts.Status(this.request.Activity, current.Verdict, decision.Kind);
                if (line.Length > 0) { this.body.Status = line; }
            }
            return progress;
        }
    }

    internal sealed class CampaignStarterKitExecutor : ICampaignPhaseExecutor {
        private readonly CompanionHumanoid body;
        private readonly ReadinessWorldAdapter world;
        private readonly StarterKitPolicy policy;
        private StarterKitMachine machine;
        private CampaignContext context;

        internal CampaignStarterKitExecutor(CompanionHumanoid body, ReadinessWorldAdapter world, StarterKitPolicy policy = null) {
            this.body = body;
            this.world = world;
            // Without a supplied policy, the kit asks for a bow.
            this.policy = policy ?? new StarterKitPolicy { WantBow = true };
        }

        public CampaignPhaseKind Kind { get { return CampaignPhaseKind.StarterKit; } }
        internal StarterKitMachine Machine { get { return this.machine; } }

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext ctx) {
            if (phase == null) { throw new ArgumentNullException("phase"); }
            if (ctx == null) { throw new ArgumentNullException("ctx"); }
            this.context = ctx;
            world.Context = ctx;
            this.machine = new StarterKitMachine(world, this.policy);
            return Wrap(this.machine.Begin(phase.Subjects, phase.Amount));
        }

        public CampaignPhaseProgress Tick(float dt) {
            if (this.machine == null) {
                return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "the starter kit was not begun");
            }
            return Wrap(this.machine.Tick(dt));
        }

        public void Cancel(string reason) {
            this.machine?.Cancel(reason);
            this.machine = null;
        }
        public bool IsSafeToLeave() { return this.machine == null || this.machine.IsSafeToLeave; }

        private CampaignPhaseProgress Wrap(CampaignPhaseProgress progress) {
            StarterKitMachine current = this.machine;
            if (current == null || context == null) { return progress; }
            // Needs that must come from outside the kit are stored while the phase is blocked and
            // cleared on Done. A blocked result with no outside needs leaves any earlier entry in
            // place.
            if (progress.State == CampaignPhaseState.Blocked && current.OutsideNeeds.Count > 0) {
                context.Board.Set(ReadinessBoard.Starter, ReadinessBoard.MissingLine(current.OutsideNeeds));
            } else if (progress.State == CampaignPhaseState.Done) {
                context.Board.Remove(ReadinessBoard.Starter);
            }
            string line = CampaignStarterKitExecutor.StatusLine(current, progress.State);
            if (line.Length > 0) { this.body.Status = line; }
            return progress;
        }

        /// <summary>
        /// Done reports how many kit items are held, and Running names the next item to make. Every
        /// other state gets the blocked text with its reason. No plan gives an empty line, which
        /// Wrap does not show.
        /// </summary>
        private static string StatusLine(StarterKitMachine current, CampaignPhaseState state) {
            StarterKitPlan plan = current.Plan;
            if (plan == null) { return ""; }
            if (state == CampaignPhaseState.Done) { return ReadinessTexts.Get("starter.status.held", plan.HeldCount.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            if (state == CampaignPhaseState.Running) { return ReadinessTexts.Get("starter.status.making", plan.Next?.Item ?? ""); }
            return ReadinessTexts.Get("starter.status.blocked", CampaignStarterKitExecutor.StarterReason(current));
        }

        private static string StarterReason(StarterKitMachine m) {
            // Chooses the unmet required step with the lowest state value. OrderBy is stable, so
            // ties keep plan order.
            StarterKitStep step = m.Plan == null ? null : m.Plan.UnmetRequired.OrderBy(s => (byte)s.State).FirstOrDefault();
            if (step == null) { return ""; }
            // Each missing item is written as its name, with xN only when N is above 1 and the
            // origins in parentheses, for example "X x3 (Y)".
            string need = string.Join(", ", step.Missing.Select(x => x.Item + (x.Amount > 1 ? " x" + x.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture) : "") + (x.Origins.Length > 0 ? " (" + x.Origins + ")" : "")));
            switch (step.State) {
                case StarterKitStepState.Hunt: return ReadinessTexts.Get("starter.block.hunt", step.Item, need);
                case StarterKitStepState.Station: return ReadinessTexts.Get("starter.block.station", step.Item, need);
                case StarterKitStepState.Scout: return ReadinessTexts.Get("starter.block.scout", step.Item, need);
                default: return ReadinessTexts.Get("starter.block.nodata", step.Item);
            }
        }
    }
}
