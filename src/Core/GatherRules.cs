/*
 * Immutable carriers for one gathering decision: candidate sources with ripeness and wait time,
 * the full input for choosing among them, the chosen action, and a prepared form of the input. The
 * constructors turn null strings into empty ones and null lists into empty arrays, so readers need
 * no null checks on those fields.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public readonly struct GatherCandidate
    {
        public readonly SourceYieldCandidate Source;
        public readonly string Item;
        public readonly bool Ripe;
        public readonly double WaitSeconds;
        /// <summary>
        /// The defaults describe a ripe source with no wait.
        /// </summary>
        public GatherCandidate(SourceYieldCandidate source, string item, bool ripe = true, double waitSeconds = 0.0)
        { Source = source; Item = item ?? ""; Ripe = ripe; WaitSeconds = waitSeconds; }
    }

    public readonly struct GatherBestInput
    {
        public readonly SourceYieldRequest Request;
        public readonly IReadOnlyList<GatherCandidate> Candidates;
        public readonly GatherConditions Conditions;
        public readonly IReadOnlyList<GatherDangerZone> Zones;
        public readonly GatherLoad Load;
        public readonly double DepositFraction;
        public readonly bool HasDeposit;
        public readonly string Item;
        public readonly double DetourUsed;
        public readonly int DetoursTaken;
        /// <summary>
        /// detourUsed and detoursTaken default to zero when the caller has none to report.
        /// </summary>
        public GatherBestInput(SourceYieldRequest request, IReadOnlyList<GatherCandidate> candidates, GatherConditions conditions, IReadOnlyList<GatherDangerZone> zones, GatherLoad load, double depositFraction, bool hasDeposit, string item, double detourUsed = 0.0, int detoursTaken = 0)
        { Request = request; Candidates = candidates ?? Array.Empty<GatherCandidate>(); Conditions = conditions; Zones = zones ?? Array.Empty<GatherDangerZone>(); Load = load; DepositFraction = depositFraction; HasDeposit = hasDeposit; Item = item ?? ""; DetourUsed = detourUsed; DetoursTaken = detoursTaken; }
    }

    public readonly struct GatherAction
    {
        public readonly GatherActionKind Kind;
        public readonly int Index;
        public readonly SourceYieldDecision Decision;
        public readonly GatherNote Note;
        public readonly int DangerExcluded;
        public readonly int NotRipe;
        public readonly int Batch;
        public readonly double WaitSeconds;
        public GatherAction(GatherActionKind kind, int index, SourceYieldDecision decision, GatherNote note, int dangerExcluded, int notRipe, int batch, double waitSeconds)
        { Kind = kind; Index = index; Decision = decision; Note = note; DangerExcluded = dangerExcluded; NotRipe = notRipe; Batch = batch; WaitSeconds = waitSeconds; }
        /// <summary>
        /// Index -1 marks no candidate, and Batch is int.MaxValue rather than 0.
        /// </summary>
        public static GatherAction None => new GatherAction(GatherActionKind.None, -1, SourceYieldDecision.None, GatherNote.None, 0, 0, int.MaxValue, 0.0);
    }

    public sealed class GatherPrepared
    {
        public GatherBestInput Input { get; }
        public IReadOnlyList<SourceYieldCandidate> Effective { get; }
        public IReadOnlyList<int> Original { get; }
        public bool AtLine { get; }
        public int Batch { get; }
        public int DangerExcluded { get; }
        public int NotRipe { get; }
        public double SoonestWaitSeconds { get; }
        public bool Shifted { get; }
        public SourceYieldRequest Request { get; }
        /// <summary>
        /// The constructor is internal, so outside the assembly this type can be received but not
        /// built.
        /// </summary>
        internal GatherPrepared(in GatherBestInput input, IReadOnlyList<SourceYieldCandidate> effective, IReadOnlyList<int> original, bool atLine, int batch, int dangerExcluded, int notRipe, double soonest, bool shifted, in SourceYieldRequest request)
        { Input = input; Effective = effective; Original = original; AtLine = atLine; Batch = batch; DangerExcluded = dangerExcluded; NotRipe = notRipe; SoonestWaitSeconds = soonest; Shifted = shifted; Request = request; }
        /// <summary>
        /// Depositing is due only when AtLine holds and the input reports a deposit.
        /// </summary>
        public bool DepositNow => AtLine && Input.HasDeposit;
    }
}
