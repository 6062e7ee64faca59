/*
 * Holds a readiness report and a helper that adds up the ore and fuel held by open smelting jobs
 * into a dictionary. It also holds two fallback phase executors. The executors are used by calling
 * Begin and then Tick, and Cancel clears their stored phase and context. Tick before Begin or
 * after Cancel reports Failed with Inconsistent. The kit executor checks the phase with
 * CampaignVerifier on Begin and on every Tick. The ask executor asks once on Begin, then reports
 * Running on every Tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // ---------------------------------------------------------------- report

    /// <summary>
    /// Is the loop able to do the next thing, and if not, what to ask for.
    /// </summary>
    public sealed class CampaignReadiness
    {
        public bool Ready;
        public List<CampaignNeed> Missing = new List<CampaignNeed>();
        public string Summary = "";

        /// <summary>
        /// Ready is set, Missing is empty and Summary is "".
        /// </summary>
        public static CampaignReadiness Pass() { return new CampaignReadiness { Ready = true }; }
    }

    // ---------------------------------------------------------------- custody

    /// <summary>
    /// Material that left the player's inventory but is still accounted for by a
    /// smelting job.
    /// </summary>
    public static class CampaignCustody
    {
        /// <summary>
        /// Adds only when the chain is not terminal, has a job reference, and the job's Id equals
        /// that reference. Otherwise it adds nothing. Only a null dictionary throws.
        /// </summary>
        public static void FromSmeltChain(
            SmeltChainRecord chain,
            SmeltRecord job,
            IDictionary<string, int> into)
        {
            if (into == null) throw new ArgumentNullException("into");
            if (chain == null || chain.Terminal || chain.JobRef.Length == 0 ||
                job == null || job.Id != chain.JobRef) return;
            FromSmeltRecord(job, into);
        }

        public static void FromSmeltRecord(SmeltRecord record, IDictionary<string, int> into)
        {
            if (into == null) throw new ArgumentNullException("into");
            if (record == null || !record.Open) return;

            // Ore still owed is Expected, clamped at zero. With Loaded 10, FuelLoaded 5 and 3 ore
            // left, the fuel below is min(5, (15 + 9) / 10) = 2. The product is taken as long so
            // FuelLoaded * ore cannot overflow int.
            int ore = Math.Max(0, record.Expected);
            // Owned fuel = what was loaded, prorated over the ore still to run and
            // rounded up, capped at the fuel loaded.
            int fuel = record.Loaded > 0 && record.FuelLoaded > 0 && ore > 0
                ? (int)Math.Min((long)record.FuelLoaded,
                                ((long)record.FuelLoaded * ore + record.Loaded - 1) / record.Loaded)
                : 0;

            // The pending step's planned ore and fuel are added only in the Debited phase.
            // Negative plans count as zero.
            if (record.Pending != null && record.Pending.Phase == SmeltPendingPhase.Debited)
            {
                ore += Math.Max(0, record.Pending.PlannedOre);
                fuel += Math.Max(0, record.Pending.PlannedFuel);
            }
            // Items with an empty id and zero totals are skipped.
            if (ore > 0 && record.Ore.Length > 0) Add(into, record.Ore, ore);
            if (fuel > 0 && record.Fuel.Length > 0) Add(into, record.Fuel, fuel);
        }

        private static void Add(IDictionary<string, int> into, string item, int units)
        {
            if (units <= 0 || item.Length == 0) return;
            int current;
            into.TryGetValue(item, out current);
            // Adds to any existing count, so several jobs on the same ore add up. The sum is taken
            // in long and capped, so 99990 + 20 stores 100000.
            into[item] = (int)Math.Min(100000L, (long)current + units);
        }
    }

    // ---------------------------------------------------------------- fallbacks

    /// <summary>
    /// StarterKit fallback: done once verified, otherwise blocked on material.
    /// </summary>
    public sealed class CampaignVerifyKitExecutor : ICampaignPhaseExecutor
    {
        public CampaignPhaseKind Kind => CampaignPhaseKind.StarterKit;

        private CampaignContext context;
        private CampaignPhase phase;

        /// <summary>
        /// Evaluates right away, so the phase can be Done straight from Begin.
        /// </summary>
        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext ctx)
        {
            this.phase = phase ?? throw new ArgumentNullException("phase");
            this.context = ctx ?? throw new ArgumentNullException("ctx");
            return Evaluate();
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            // dt is unused. Each tick re-checks the context object given to Begin, so its status
            // moves between Done and Blocked as that object's values change.
            return context == null ? CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "not begun") : Evaluate();
        }

        /// <summary>
        /// Cancel only drops the stored phase and context. Leaving is always allowed because this
        /// executor starts no actions of its own.
        /// </summary>
        public void Cancel(string reason) { context = null; phase = null; }
        public bool IsSafeToLeave() { return true; }

        private CampaignPhaseProgress Evaluate()
        {
            string missing;
            if (CampaignVerifier.Satisfied(phase, context, out missing))
                return CampaignPhaseProgress.Done("kit complete");
            return CampaignPhaseProgress.Blocked(CampaignBlock.MissingMaterial,
                "starter kit: " + missing);
        }
    }

    /// <summary>
    /// FindLocation/Explore only: ask once, then wait for an answer.
    /// </summary>
    public sealed class CampaignAskExecutor : ICampaignPhaseExecutor
    {
        public CampaignPhaseKind Kind { get; }
        private readonly Func<string, string> template;
        private readonly Func<string, string> name;
        private CampaignContext context;
        private CampaignPhase phase;

        /// <summary>
        /// Only FindLocation and Explore are accepted. template maps a text key to a format string,
        /// and name maps an id to a display name.
        /// </summary>
        public CampaignAskExecutor(CampaignPhaseKind kind, Func<string, string> template, Func<string, string> name)
        {
            switch (kind)
            {
                case CampaignPhaseKind.FindLocation:
                case CampaignPhaseKind.Explore:
                    Kind = kind; break;
                default: throw new ArgumentException("This fallback only asks about places.", "kind");
            }
            this.template = template ?? throw new ArgumentNullException("template");
            this.name = name ?? throw new ArgumentNullException("name");
        }

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext ctx)
        {
            this.phase = phase ?? throw new ArgumentNullException("phase");
            this.context = ctx ?? throw new ArgumentNullException("ctx");
            string reason;
            // Only FindLocation is checked against the verifier, so Explore always asks.
            if (Kind == CampaignPhaseKind.FindLocation && CampaignVerifier.Satisfied(phase, ctx, out reason))
                return CampaignPhaseProgress.Done("known");
            // An empty Primary gives an empty place name, and name is not called.
            string place = phase.Primary.Length > 0 ? name(phase.Primary) : "";
            string label;
            // If the template is not a valid format string, the label falls back to fixed English
            // text. A template without {0} simply leaves out the place.
            try { label = string.Format(CultureInfo.InvariantCulture, template("campaign.ask.noknownlocation"), place); }
            catch (FormatException) { label = "no known place: " + place; }
            return CampaignPhaseProgress.NeedHelp(label,
                "no known place of " + phase.Primary);
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            // Tick never reports Done. Once begun, the executor keeps reporting Running until it
            // is cancelled.
            return context != null && phase != null
                ? CampaignPhaseProgress.Running("waiting for an answer")
                : CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "not begun");
        }

        public void Cancel(string reason) { context = null; phase = null; }
        public bool IsSafeToLeave() { return true; }
    }
}
