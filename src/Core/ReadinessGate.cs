namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Thin hysteresis around <see cref="ReadinessEvaluator"/>.
    /// While not ready the evaluator is asked in start mode; once ready it is asked in
    /// hold mode, so staying ready can take less signal than becoming ready.
    /// </summary>
    public sealed class ReadinessGate
    {
        public bool Ready { get; private set; }
        public int Flips { get; private set; }
        public ReadinessVerdict Last { get; private set; }

        public ReadinessVerdict Evaluate(ReadinessFacts facts, ReadinessRequest request, IReadinessKnowledge knowledge)
        {
            // Hold mode is used only while already ready, so staying ready can need less than
            // becoming ready. Mode follows the previous verdict, not the one being computed.
            ReadinessVerdict verdict = ReadinessEvaluator.Evaluate(facts, request, knowledge, Ready ? ReadinessMode.Hold : ReadinessMode.Start);
            // Counts transitions in either direction. A verdict that repeats the current state
            // leaves Flips unchanged.
            if (verdict.Ready != Ready) Flips++;
            Ready = verdict.Ready;
            Last = verdict;
            return verdict;
        }

        public void Reset()
        {
            // The next evaluation runs in start mode again.
            Ready = false;
            Flips = 0;
            Last = null;
        }
    }
}
