using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// //入口 (English): mutable per-companion state of the yield-priority decision: its own progress bookkeeping, the owner
/// session (strikes, fail-safes) and the throttle of the decision line.
/// </summary>
internal sealed class YieldPriorityBoard
{
    internal readonly SourceYieldSession Session = new SourceYieldSession();
    internal string Line = "";
    /// <summary>
    /// Negative infinity makes now - LineAt infinite. The first NoteStrike is therefore never
    /// throttled, and Decorate never prefixes anything before a line exists.
    /// </summary>
    internal float LineAt = float.NegativeInfinity;
    internal float ProgressAt;
    /// <summary>
    /// -1 stands apart from any real count of zero. Reset puts both progress counters back to -1.
    /// </summary>
    internal int ProgressCollected = -1;
    internal int ProgressSwings = -1;
    internal float GateOffUntil;
    internal Vector3 ProgressPosition;
    internal int FailSafes;
    internal int Skipped;
    internal int OnTheWayPicks;
    internal long Task;

    // SUMMARY (English): the owner of the last collected-units read and how many units it reported.
    internal long SummaryTask;
    /// <summary>
    /// Reset leaves SummaryTask, SummaryCollected, Summary and Respawn untouched, so they carry
    /// across a Reset.
    /// </summary>
    internal int SummaryCollected;

    internal readonly GatherWorkSummary Summary = new GatherWorkSummary();

    // RESPAWN (English): the respawn bookkeeping of the gather order.
    internal readonly GatherRespawnBook Respawn = new GatherRespawnBook();

    // LOOSE-LOOT ACCOUNTING (English): the count of loose items met by the current request.
    internal readonly YieldLooseLedger Loose = new YieldLooseLedger();
    internal string RouteLine = "";              // the planner's route sentence
    internal bool TerminalNoted;                 // the end-of-order coverage note fires once per run

    // //入口 (English): returns the status prefixed with a recent decision line, never leaking a stale explanation into later status.
    internal string Decorate(string status)
    {
        // A line is shown for six seconds: set at 10.0, it prefixes status until 16.0. The
        // StartsWith check stops the line from being doubled when the status already begins with
        // it.
        if (Line.Length > 0 && Time.unscaledTime - LineAt < 6f && !status.StartsWith(Line, StringComparison.Ordinal))
        {
            return Line + " " + status;
        }
        return status;
    }

    // //入口 (English): clears the board (a new run, or the pause-grace reset the retry timers share).
    internal void Reset()
    {
        Session.Reset();
        Line = "";
        LineAt = float.NegativeInfinity;
        // The timers return to zero, not to negative infinity as LineAt does.
        ProgressAt = GateOffUntil = 0.0f;
        ProgressCollected = ProgressSwings = -1;
        FailSafes = Skipped = OnTheWayPicks = 0;
        Task = 0L;
        RouteLine = "";
        Loose.Reset();
        TerminalNoted = false;
    }
}
