/*
 * Checks the proactive report engine. Events are submitted with a time and a context number and
 * held for a while. A later Tick delivers them as one line when the commander can hear. An answer
 * to the line's question dispatches an intent only if it is a yes in time, for the same context.
 * Repeats are deduplicated, and a finish retires pending problems of its source.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.CoreIR
{
    public class ReportTests
    {
        /// <summary>
        /// In order, the values read as alive, present, not fighting, not talking and 10 m away;
        /// the last theory flips them one at a time.
        /// </summary>
        static readonly ReportContext Near = new ReportContext(true, true, false, false, 10d);

        /// <summary>
        /// The text says the companion cannot chop this tree. The context, 1 by default, is what
        /// Answer compares later.
        /// </summary>
        static ReportEvent NoTool(long context = 1) =>
            new ReportEvent(ReportKind.Blocked, ReportSource.Harvest, ReportReason.NoTool, new ReportFacts("Не могу рубить это дерево"), context);

        // Submitted at 0; the block hold (5 s) and the settle wait (2 s) are over by 10.
        static ProactiveReportEngine Told(out ReportDelivery line)
        {
            var engine = new ProactiveReportEngine();
            engine.Submit(NoTool(), 0d);
            line = engine.Tick(10d, Near, null);
            return engine;
        }

        [Fact]
        public void ABlockedJobIsToldToTheCommanderWithAQuestion()
        {
            Told(out ReportDelivery line);
            Assert.NotNull(line);
            Assert.Contains("Не могу рубить это дерево", line.Text);
            // The delivered line must also offer to continue.
            Assert.Contains("продолжить", line.Text);
            Assert.NotNull(line.Question);
            Assert.Equal(ReportKind.Blocked, line.TopKind);
        }

        [Fact]
        public void AnsweringYesDispatchesTheOfferedIntent()
        {
            var engine = Told(out ReportDelivery line);
            // A yes at 20 s for the same context 1 dispatches the offered Resume, carries the
            // delivered line's version and clears the open question.
            ReportAnswer answer = engine.Answer("да", 20d, 1, null);
            Assert.True(answer.Dispatches);
            Assert.Equal(DialogueIntentKind.Resume, answer.Intent.Kind);
            Assert.Equal(line.Version, answer.Version);
            Assert.Null(engine.Question);
        }

        /// <summary>
        /// A no declines. A yes at 200 s comes too late, a yes from context 2 is stale, and small
        /// talk is not a reply.
        /// </summary>
        [Theory]
        [InlineData("нет", 20d, 1L, ReportAnswerKind.Declined)]
        [InlineData("да", 200d, 1L, ReportAnswerKind.Expired)]
        [InlineData("да", 20d, 2L, ReportAnswerKind.Stale)]
        [InlineData("как дела", 20d, 1L, ReportAnswerKind.NotAReply)]
        public void OtherAnswersDoNotDispatch(string text, double at, long context, ReportAnswerKind expected)
        {
            var engine = Told(out _);
            ReportAnswer answer = engine.Answer(text, at, context, null);
            Assert.Equal(expected, answer.Kind);
            Assert.False(answer.Dispatches);
        }

        [Fact]
        public void TheSameProblemIsNotToldTwice()
        {
            var engine = Told(out _);
            // The same problem submitted again at 100 s, after it was told, is Deduped.
            Assert.Equal(ProactiveReportEngine.SubmitResult.Deduped, engine.Submit(NoTool(), 100d));
        }

        [Theory]
        [InlineData(false, true, false, false, 10d)]
        [InlineData(true, false, false, false, 10d)]
        [InlineData(true, true, true, false, 10d)]
        [InlineData(true, true, false, true, 10d)]
        [InlineData(true, true, false, false, 500d)]
        public void NothingIsToldWhenTheCommanderCannotHear(bool alive, bool present, bool combat, bool talking, double distance)
        {
            var engine = new ProactiveReportEngine();
            engine.Submit(NoTool(), 0d);
            // Each case removes one of those conditions, so Tick returns null and the event stays
            // pending.
            Assert.Null(engine.Tick(10d, new ReportContext(alive, present, combat, talking, distance), null));
            Assert.Equal(1, engine.PendingCount);
        }

        [Fact]
        public void AFinishRetiresTheProblemsOfItsSourceBeforeTheyAreTold()
        {
            var engine = new ProactiveReportEngine();
            engine.Submit(NoTool(), 0d);
            // The harvest finish at 1 s retires the earlier NoTool problem. Only the finish is
            // told, without a question, and nothing stays pending.
            engine.Submit(new ReportEvent(ReportKind.Finished, ReportSource.Harvest, ReportReason.Finished, new ReportFacts("Нарубил дров"), 1), 1d);
            ReportDelivery line = engine.Tick(10d, Near, null);
            Assert.Equal(ReportKind.Finished, line.TopKind);
            Assert.Null(line.Question);
            Assert.Equal(0, engine.PendingCount);
        }
    }
}
