/*
 * Tracks how long one exit problem has lasted and turns each new verdict into an action. The state
 * is a session id, a piece index and a start time, and it restarts whenever the session or piece
 * changes or the clock goes back. Enclosed and Marooned share piece −1, so switching between them
 * keeps one timer running. A clear verdict wipes the state.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class StructureExitWatch
    {
        public const double HoldSeconds = 12.0;
        public const double BlockSeconds = 60.0;
        public const double TryFirstSeconds = 8.0;
        public const double ReachMetres = 4.5;
        public const int MaximumRemovals = 2;

        private string sessionId = "";
        private int pieceIndex = -2;
        private double since = double.NaN;

        public void Clear()
        {
            sessionId = "";
            pieceIndex = -2;
            since = double.NaN;
        }

        public double Held(double now)
        {
            // Reads 0 when no timer runs, the clock is NaN, or now is earlier than the start.
            if (double.IsNaN(since) || double.IsNaN(now) || now < since) return 0;
            return now - since;
        }

        public bool Straight(double now) { return Held(now) >= HoldSeconds; }

        public ExitAction Decide(string session, int sessionIndex, ExitVerdict verdict, bool removalNamed,
                                 int removalsDone, double now)
        {
            if (verdict == ExitVerdict.Clear) { Clear(); return ExitAction.Proceed; }
            // An unusable clock blocks without touching the stored state.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0) return ExitAction.Block;
            string key = session ?? "";
            int piece = verdict == ExitVerdict.Enclosed || verdict == ExitVerdict.Marooned ? -1 : sessionIndex;
            if (!string.Equals(key, sessionId, StringComparison.Ordinal) || piece != pieceIndex
                || double.IsNaN(since) || now < since)
            {
                sessionId = key;
                pieceIndex = piece;
                since = now;
            }
            double waited = now - since;
            // Order of checks: block after 60 s; step aside at once for StepOut; otherwise wait
            // for the first 8 s, then step off tiles or take a piece down. For an enclosure
            // starting at 100 s, 105 s gives Wait, 110 s with a removal named and none done gives
            // TakeDown, and 160 s gives Block.
            if (waited >= BlockSeconds) return ExitAction.Block;
            if (verdict == ExitVerdict.StepOut) return ExitAction.Step;
            if (waited < TryFirstSeconds) return ExitAction.Wait;
            if (verdict == ExitVerdict.Marooned) return ExitAction.StepOff;
            // With two removals already done this blocks; with no removal named it keeps waiting.
            if (!removalNamed || removalsDone >= MaximumRemovals)
                return removalsDone >= MaximumRemovals ? ExitAction.Block : ExitAction.Wait;
            return ExitAction.TakeDown;
        }

    }
}
