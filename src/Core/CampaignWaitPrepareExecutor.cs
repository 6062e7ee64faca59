/*
 * Runs a Prepare phase as a wait on readiness rules. Begin reads the target phase kind from the
 * first subject and the readiness subject from the second, then evaluates at once; each Tick
 * re-evaluates with the context stored at Begin. The phase finishes when the rules report ready,
 * keeps running while only health, rest or daylight are lacking, and blocks otherwise. Cancel
 * clears the stored context and the begun flag, so Tick fails until Begin runs again.
 */
using System;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The protocol's wait: a Prepare phase whose executor holds until the readiness
    /// rules for its target phase hold. Missing health, rest or daylight keep it
    /// waiting to recover; any other missing need blocks it.
    /// </summary>
    public sealed class CampaignWaitPrepareExecutor : ICampaignPhaseExecutor
    {
        private readonly ICampaignReadinessRules rules;
        private CampaignContext context;
        private CampaignPhaseKind target;
        private bool begun;
        private string subject = "";

        public CampaignWaitPrepareExecutor(ICampaignReadinessRules rules)
        {
            this.rules = rules ?? throw new ArgumentNullException(nameof(rules));
        }

        public CampaignPhaseKind Kind => CampaignPhaseKind.Prepare;

        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext ctx)
        {
            if (phase == null) throw new ArgumentNullException(nameof(phase));
            context = ctx ?? throw new ArgumentNullException(nameof(ctx));
            begun = false;

            // The first subject must parse as a phase kind name, case-sensitively; with fewer than
            // two subjects or an unparsable name the phase fails and begun stays false.
            if (phase.Subjects.Count < 2
                || !Enum.TryParse(phase.Subjects[0], out target))
                return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "prepare phase without a target", false);

            subject = phase.Subjects[1];
            begun = true;
            return Evaluate();
        }

        public CampaignPhaseProgress Tick(float dt)
        {
            if (!begun)
                return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "not begun", false);
            return Evaluate();
        }

        public void Cancel(string reason) { begun = false; context = null; }

        public bool IsSafeToLeave() { return true; }

        private CampaignPhaseProgress Evaluate()
        {
            CampaignContext ctx = context;
            CampaignReadiness r = rules.Evaluate(target, subject, ctx);
            // A missing readiness answer counts as ready, finishing the phase.
            if (r == null || r.Ready)
                return CampaignPhaseProgress.Done("ready", 1);

            // Only health, rest or daylight missing: keep waiting until they recover.
            if (r.Missing.All(m => m.Kind == CampaignNeedKind.Health
                                   || m.Kind == CampaignNeedKind.Rest
                                   || m.Kind == CampaignNeedKind.Daylight))
                return CampaignPhaseProgress.Running("waiting to recover: " + r.Summary, 0.5f);

            // Lists each blocking need as kind:id, or kind alone when the id is empty, e.g.
            // "Item:wood, Station".
            string unmet = string.Join(
                ", ",
                r.Missing
                    .Where(m => m.Kind != CampaignNeedKind.Health
                                && m.Kind != CampaignNeedKind.Rest
                                && m.Kind != CampaignNeedKind.Daylight)
                    .Select(m => m.Kind + (m.Id.Length > 0 ? ":" + m.Id : "")));
            return CampaignPhaseProgress.Blocked(CampaignBlock.NotReady, r.Summary + " [" + unmet + "]", false);
        }

    }
}
