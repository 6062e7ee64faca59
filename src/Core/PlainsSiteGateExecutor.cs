using System;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The executor layer for the plains sites: wraps the inner executor and serves the phases that resolve to
    /// one of the plains sites — a fuling village, a tar pit, a lox, or a plain Deathsquito outing. A phase
    /// that resolves to no site passes straight to the inner executor.
    ///
    /// The verdict is taken once at Begin. An Engage verdict passes the phase on (to the village raid when it
    /// claimed the village, else to the inner executor); a Wait verdict holds a Blocked progress, and any
    /// other verdict holds a NeedHelp progress.
    /// </summary>
    public sealed class PlainsSiteGateExecutor : ICampaignPhaseExecutor, ICampaignWalkingExecutor, ICampaignSearchProgress
    {
        private readonly ICampaignPhaseExecutor inner;
        private readonly CampaignPhaseKind kind;
        private readonly Func<string, string, string, string> translate;
        private readonly Func<string, string> name;
        private readonly IFulingVillageRaid raid;
        private ICampaignPhaseExecutor active;
        private CampaignPhaseProgress held;
        private bool hasHeld;

        /// <summary>
        /// The kinds this gate serves: a hunt and a craft run.
        /// </summary>
        public static readonly CampaignPhaseKind[] Kinds =
        {
            CampaignPhaseKind.HuntCreature, CampaignPhaseKind.ChainItem,
        };

        /// <summary>The current phase's verdict, for checks and the assistant (empty before the first Begin).</summary>
        public string LastNote { get; private set; } = "";

        /// <summary>Where the companion looked — the site's location — empty when unknown.</summary>
        public string LastPlace { get; private set; } = "";

        /// <summary>The wrapped executor this gate serves.</summary>
        public ICampaignPhaseExecutor Inner => inner;

        /// <summary>The village raid wrapped behind this gate.</summary>
        public IFulingVillageRaid Raid => raid;

        /// <summary>Whether the current phase went to the village raid.</summary>
        public bool LastRaid { get; private set; }

        /// <summary>The resolved site kind of the current phase (None when this gate declined it).</summary>
        public PlainsSiteKind LastSite { get; private set; }

        /// <summary>The verdict for the current phase.</summary>
        public FulingRaidVerdict LastVerdict { get; private set; }

        /// <param name="raid">
        /// The village raid for a phase that resolves to a village it claims. A raid serving a different kind
        /// is rejected.
        /// </param>
        public PlainsSiteGateExecutor(ICampaignPhaseExecutor inner, CampaignPhaseKind kind,
            Func<string, string, string, string> translate = null, Func<string, string> name = null,
            IFulingVillageRaid raid = null)
        {
            if (kind == CampaignPhaseKind.None)
            {
                throw new ArgumentException("the gate needs a phase kind", "kind");
            }

            // A null inner is accepted here; only a non-null one with a different kind is a wiring
            // error.
            if (inner != null && inner.Kind != kind)
            {
                // A wiring mistake, not a player question.
                throw new ArgumentException("the wrapped executor serves " + inner.Kind
                    + ", not " + kind, "inner");
            }

            // Without a raid, a fuling site is never claimed, and an Engage there passes to the
            // inner executor.
            if (raid != null && raid.Kind != kind)
            {
                throw new ArgumentException("the raid serves " + raid.Kind + ", not " + kind, "raid");
            }

            this.inner = inner;
            this.kind = kind;
            this.translate = translate;
            this.name = name;
            this.raid = raid;
        }

        public CampaignPhaseKind Kind
        {
            get { return kind; }
        }

        /// <summary>
        /// Every field and Last* property is reset before any check, so nothing from the previous
        /// phase survives an early return. A phase that passes straight through therefore reads as
        /// Engage with site None, an empty place and no raid.
        /// </summary>
        public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
        {
            active = null;
            hasHeld = false;
            LastSite = PlainsSiteKind.None;
            LastVerdict = FulingRaidVerdict.Engage;
            LastNote = "";
            LastPlace = "";
            LastRaid = false;
            // Without a phase or context no site can be classified, so the inner executor gets the
            // phase as is.
            if (phase == null || context == null)
            {
                return Pass(phase, context);
            }

            // Knowledge stays null when the context carries no IGameKnowledge, and the classifier
            // and rules below receive that null.
            KnowledgeBase knowledge = context.KnowledgeAs<IGameKnowledge>() == null
                ? null : context.KnowledgeAs<IGameKnowledge>().Base;
            string site;
            // The site is read through Length below, so it is expected non-null; empty means no
            // named place.
            PlainsSiteKind resolved = PlainsFieldRules.Classify(phase, knowledge, out site);
            LastSite = resolved;
            LastPlace = site;
            if (resolved == PlainsSiteKind.None)
            {
                return Pass(phase, context);
            }

            FulingRaidSelf self = FulingRaidSelf.From(context, 60f);
            FulingRaidVerdict verdict;
            string note;
            bool night = false;
            bool notFed = false;
            bool raidClaims = false;
            string log;
            switch (resolved)
            {
                case PlainsSiteKind.FulingSite:
                    string siteVillage;
                    // The raid claims the phase only when it names a village; that village becomes the place.
                    raidClaims = raid != null && raid.TryVillage(phase, context, out siteVillage)
                        && siteVillage.Length > 0 && (site = siteVillage).Length > 0;
                    if (raidClaims)
                    {
                        LastPlace = site;
                    }

                    // With no named place the largest known village stands in, and that village's
                    // location goes into the log.
                    FulingVillageModel village = site.Length > 0
                        ? FulingVillageModel.FromKnowledge(knowledge, site)
                        : FulingVillageModel.Largest(knowledge);
                    // Decline (fall through to Pass) when the knowledge cannot produce the raid's model.
                    if (village == null)
                    {
                        return Pass(phase, context);
                    }

                    // The kill-goal flag is true only for a hunt phase whose board goal for the
                    // primary target is above zero.
                    bool kv = phase.Kind == CampaignPhaseKind.HuntCreature
                        && HuntKillTally.Goal(context.Board, phase.Primary) > 0;
                    FulingRaidAssessment assessment = FulingRaidRules.Assess(
                        village, self, kv, knowledge, phase.Item);
                    verdict = assessment.Verdict;
                    note = PlainsTexts.Raid(assessment, translate, name, village);
                    // The night and not-fed flags only choose the block kind when the verdict is
                    // Wait.
                    night = assessment.Reason == FulingRaidReason.Night;
                    notFed = assessment.Reason == FulingRaidReason.NotFed
                        || assessment.Reason == FulingRaidReason.LowHealth;
                    log = "fuling site " + village.Location + ": " + assessment.Verdict + " " + assessment.Reason;
                    break;

                case PlainsSiteKind.TarPit:
                    // As with villages, an empty site falls back to the largest known pit. A null
                    // pit is handed on to the rule and the wording as is.
                    TarPitModel pit = site.Length > 0
                        ? TarPitModel.FromKnowledge(knowledge, site)
                        : TarPitModel.Largest(knowledge);
                    PlainsVerdict pitVerdict = PlainsFieldRules.TarPit(pit, self, knowledge);
                    verdict = pitVerdict.Verdict;
                    note = PlainsTexts.Field(pitVerdict, resolved, translate, pit);
                    night = pitVerdict.Reason == PlainsReason.Night;
                    notFed = pitVerdict.Reason == PlainsReason.NotFed
                        || pitVerdict.Reason == PlainsReason.LowHealth;
                    // The null-coalescing binds to the null literal, so a missing pit logs as "?".
                    log = "tar pit " + (pit != null ? pit.Location : null ?? "?") + ": "
                        + pitVerdict.Verdict + " " + pitVerdict.Reason;
                    break;

                case PlainsSiteKind.Lox:
                    PlainsVerdict loxVerdict = PlainsFieldRules.LoxHunt(self, true, knowledge);
                    verdict = loxVerdict.Verdict;
                    note = PlainsTexts.Field(loxVerdict, resolved, translate);
                    night = loxVerdict.Reason == PlainsReason.Night;
                    notFed = loxVerdict.Reason == PlainsReason.NotFed
                        || loxVerdict.Reason == PlainsReason.LowHealth;
                    log = "lox: " + loxVerdict.Verdict + " " + loxVerdict.Reason;
                    break;

                // This branch serves Deathsquito, Outing and any other resolved kind.
                default:
                    PlainsVerdict squito = PlainsFieldRules.Deathsquito(self, knowledge);
                    verdict = squito.Verdict;
                    note = PlainsTexts.Field(squito, resolved, translate);
                    night = squito.Reason == PlainsReason.Night;
                    notFed = squito.Reason == PlainsReason.NotFed
                        || squito.Reason == PlainsReason.LowHealth;
                    log = "plains outing: " + squito.Verdict + " " + squito.Reason;
                    break;
            }

            // A site that passed its own rule must still pass the plains outing check: a refusal there wins.
            if (verdict == FulingRaidVerdict.Engage
                && resolved != PlainsSiteKind.Deathsquito && resolved != PlainsSiteKind.Outing)
            {
                // Only a Refuse from the outing check overrides. A Wait or Engage there leaves the
                // site's own Engage in place, and the night and fed flags are not recomputed,
                // since a Refuse goes to NeedHelp anyway.
                PlainsVerdict safety = PlainsFieldRules.Deathsquito(self, knowledge);
                if (safety.Verdict == FulingRaidVerdict.Refuse)
                {
                    verdict = safety.Verdict;
                    note = PlainsTexts.Field(safety, PlainsSiteKind.Outing, translate);
                    log = log + "; outing: " + safety.Reason;
                }
            }

            // The verdict and note are published before dispatch, so they are readable even when
            // the phase is handed on.
            LastVerdict = verdict;
            LastNote = note;
            switch (verdict)
            {
                case FulingRaidVerdict.Engage:
                    if (raidClaims && raid != null)
                    {
                        // The village raid owns a village it claimed for this phase.
                        LastRaid = true;
                        active = raid;
                        return raid.Begin(phase, context);
                    }

                    // Engage passes through: the inner executor plans the outing.
                    return Pass(phase, context);

                case FulingRaidVerdict.Wait:
                    // Night is a Blocked window until dawn; the self gates (food, low health) wait as NotReady.
                    return Hold(CampaignPhaseProgress.Blocked(
                        night ? CampaignBlock.Night
                            : notFed ? CampaignBlock.NotReady
                            : CampaignBlock.Unsafe,
                        Clip(log + " | " + note),
                        true));

                default:
                    return Hold(CampaignPhaseProgress.NeedHelp(Clip(note, 200), Clip(log)));
            }
        }

        /// <summary>
        /// Inner may be null, because the constructor accepts that. Such a gate then holds
        /// Unsupported instead of throwing.
        /// </summary>
        private CampaignPhaseProgress Pass(CampaignPhase phase, CampaignContext context)
        {
            if (inner == null)
            {
                // The gate was built without an executor: a wiring fault, never a player question.
                return Hold(CampaignPhaseProgress.Blocked(CampaignBlock.Unsupported,
                    "no executor serves " + kind + " in this build", false));
            }

            active = inner;
            return inner.Begin(phase, context);
        }

        /// <summary>
        /// Clearing active makes Tick replay this progress and leaves Cancel nothing to forward to.
        /// </summary>
        private CampaignPhaseProgress Hold(CampaignPhaseProgress progress)
        {
            held = progress;
            hasHeld = true;
            active = null;
            return progress;
        }

        /// <summary>
        /// Null becomes empty, and the text is cut in UTF-16 units. For example, 200 characters
        /// with a limit of 160 leave the first 160.
        /// </summary>
        private static string Clip(string text, int limit = 160)
        {
            return text == null ? "" : text.Length <= limit ? text : text.Substring(0, limit);
        }

        /// <summary>
        /// Both flags are false only before the first Begin or after Cancel, because every Begin
        /// path either sets active or holds.
        /// </summary>
        public CampaignPhaseProgress Tick(float dt)
        {
            if (active != null)
            {
                return active.Tick(dt);
            }

            return hasHeld
                ? held
                : CampaignPhaseProgress.Blocked(CampaignBlock.Inconsistent, "plains gate ticked before begin", true);
        }

        /// <summary>
        /// After Cancel, Tick reports Inconsistent until the next Begin.
        /// </summary>
        public void Cancel(string reason)
        {
            if (active != null)
            {
                active.Cancel(reason);
            }

            active = null;
            hasHeld = false;
        }

        /// <summary>
        /// With nothing running, as for a held verdict, the companion may always leave.
        /// </summary>
        public bool IsSafeToLeave()
        {
            return active == null || active.IsSafeToLeave();
        }

        /// <summary>The wrapped plan's walking point, when the wrapped executor is walking at all.</summary>
        public bool WantsWalk(out CampaignPoint destination, out float stopDistance, out bool run)
        {
            // Active is the inner executor or the raid. A held verdict or an idle gate reports no
            // walk, and the out values are set to their neutral defaults.
            ICampaignWalkingExecutor walking = active as ICampaignWalkingExecutor;
            if (walking != null)
            {
                return walking.WantsWalk(out destination, out stopDistance, out run);
            }

            destination = CampaignPoint.Unknown;
            stopDistance = 0f;
            run = false;
            return false;
        }

        /// <summary>The wrapped plan's searching mark, when the wrapped executor searches at all.</summary>
        public int SearchMark
        {
            get
            {
                // Zero when nothing runs or the running executor does not search.
                ICampaignSearchProgress searching = active as ICampaignSearchProgress;
                return searching == null ? 0 : searching.SearchMark;
            }
        }
    }
}
