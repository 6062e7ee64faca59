using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // What a poll of a running executor job reports.
    public readonly struct SmeltJobView
    {
        public SmeltJobStatus Status { get; }
        public int Loaded { get; }
        public int Received { get; }
        public int Expected { get; }
        public SmeltReason Reason { get; }

        public SmeltJobView(
            SmeltJobStatus status,
            int loaded,
            int received,
            int expected,
            SmeltReason reason)
        {
            Status = status;
            Loaded = loaded;
            Received = received;
            Expected = expected;
            Reason = reason;
        }

        /// <summary>
        /// Reason NoJob, which SmeltChainRules.Classify maps to a replan.
        /// </summary>
        public static SmeltJobView None
        {
            get { return new SmeltJobView(SmeltJobStatus.None, 0, 0, 0, SmeltReason.NoJob); }
        }
    }

    // The answer to a job start: a reference when accepted, a refusal text otherwise.
    public readonly struct SmeltJobStart
    {
        public bool Accepted { get; }
        public string Reference { get; }
        public string Refusal { get; }
        public SmeltReason Reason { get; }

        public SmeltJobStart(
            bool accepted,
            string reference,
            string refusal,
            SmeltReason reason)
        {
            Accepted = accepted;
            // A null reference or refusal text is stored as empty, so readers never see null.
            Reference = reference ?? "";
            Refusal = refusal ?? "";
            Reason = reason;
        }

        public static SmeltJobStart Started(string reference)
        {
            return new SmeltJobStart(true, reference, "", SmeltReason.Ok);
        }

        /// <summary>
        /// Without an explicit reason, a refusal carries Ok, which Classify treats as a plain
        /// replan rather than a block.
        /// </summary>
        public static SmeltJobStart Refused(string text, SmeltReason reason = SmeltReason.Ok)
        {
            return new SmeltJobStart(false, "", text, reason);
        }
    }

    // The injected I/O half of smeltchain: game reads, travel and persistence come
    // through here, all decisions stay pure.
    public interface ISmeltChainPort
    {
        double NowSeconds { get; }

        string Text(string key, params object[] args);
        string ItemName(string prefab);

        string NpcId { get; }
        long WorldUid { get; }
        long Commander { get; }
        bool Owned { get; }

        int Held(string item);
        int Protected(string item);

        // The chest read for fuel top-ups; none by default.
        int FuelInChests(string fuel)
        {
            return 0;
        }

        /// <summary>
        /// By default no fetch starts and the reason stays empty. With these defaults, fuel never
        /// comes from chests.
        /// </summary>
        bool StartFuelFetch(string fuel, int units, out string reason)
        {
            reason = "";
            return false;
        }

        /// <summary>
        /// Stays false by default, so nothing waits on a fetch.
        /// </summary>
        bool FuelFetchBusy
        {
            get { return false; }
        }

        IReadOnlyList<SmeltMachineView> Machines();
        IReadOnlyList<SmeltRecipeHint> Recipes(string output);

        // Starts one executor job.
        SmeltJobStart StartJob(string machinePrefab, string ore, string output, int units);

        SmeltJobView Poll(string reference);
        void AbortJob(string reason);

        // Compact lines the campaign panel renders.
        string JobLine { get; }
        bool JournalHeld { get; }

        SmeltChainRecord Load();
        bool Save(SmeltChainRecord record);
    }
}
