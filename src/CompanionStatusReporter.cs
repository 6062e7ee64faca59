/*
 * Tracks one companion's activity status and turns it into display text. Executors call Note and
 * Clear, directly or through the static overloads that find the reporter on the owner's
 * CompanionAI, to raise hints that expire on their own. Sample adds the reporter's own progress
 * check to the incoming facts and feeds them to the tracker. When the status code or cause
 * changes, it logs a diagnostic and notifies the dialogue reports. The static *For readers return
 * empty text, "none" or ActivityCause.None unless the last Sample ran within FreshSeconds.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Per-companion presentation adapter over the pure tracker. Owns hint decay, progress
    /// detection and campaign integration; builds every status surface from the same snapshot.
    /// </summary>
    internal sealed class CompanionStatusReporter
    {
        /// <summary>
        /// A hint stays active for this many seconds after its latest Note.
        /// </summary>
        internal const float HintSeconds = 4f;
        /// <summary>
        /// A status snapshot or campaign line counts as current only for this many seconds after it
        /// was set.
        /// </summary>
        internal const float FreshSeconds = 3f;

        private readonly ActivityStatusTracker tracker = new ActivityStatusTracker();
        /// <summary>
        /// Expiry time per hint kind, indexed by the enum's integer value, so every
        /// ActivityHintKind value must cast to 0..6. The default of 0 reads as inactive.
        /// </summary>
        private readonly float[] hintUntil = new float[7];
        /// <summary>
        /// One detail string is shared by all kinds: the last non-empty detail wins, and Clear does
        /// not reset it.
        /// </summary>
        private string hintDetail = "";

        private bool progressInit;
        private Vector3 progressPosition;
        private float markHealth;
        private float markStamina;
        private float markWeight;

        /// <summary>
        /// Starts at negative infinity so Fresh is false until the first Sample.
        /// </summary>
        private float lastSample = float.NegativeInfinity;
        /// <summary>
        /// Holds the last "code:cause" pair that was reported, so repeated identical samples are
        /// skipped.
        /// </summary>
        private string lastCode = "";

        private string campaignLine = "";
        /// <summary>
        /// Starts at negative infinity so CampaignLine is empty until NoteCampaignLine is first
        /// called.
        /// </summary>
        private float campaignAt = float.NegativeInfinity;

        internal ActivityStatus Current
        {
            get { return tracker.Current; }
        }

        internal bool Fresh
        {
            get { return Time.time - lastSample <= FreshSeconds; }
        }

        // === Executor notes ===

        internal void Note(ActivityHintKind kind, string detail)
        {
            // Re-noting replaces the expiry rather than adding to it. For example, a Note at t=10
            // keeps the hint active until t=14.
            hintUntil[(int)kind] = Time.time + HintSeconds;
            // A null or empty detail keeps the previous detail text.
            if (!string.IsNullOrEmpty(detail))
            {
                hintDetail = ActivityStatusTexts.Clean(detail);
            }
        }

        internal void NoteCampaignLine(string line)
        {
            campaignLine = line ?? "";
            campaignAt = Time.time;
        }

        internal string CampaignLine
        {
            get
            {
                // For example, a line noted at t=20 is still returned at t=23 and reads as empty
                // from just after t=23.
                if (Time.time - campaignAt > FreshSeconds)
                {
                    return "";
                }
                return campaignLine;
            }
        }

        internal bool Hint(ActivityHintKind kind)
        {
            return Time.time < hintUntil[(int)kind];
        }

        internal void Clear(ActivityHintKind kind)
        {
            // Zero is never greater than Time.time, so Hint returns false right away.
            hintUntil[(int)kind] = 0f;
        }

        internal string HintDetail
        {
            get { return hintDetail; }
        }

        internal static void Clear(Component owner, ActivityHintKind kind)
        {
            if (owner == null)
            {
                return;
            }
            owner.GetComponent<CompanionAI>()?.StatusReporter.Clear(kind);
        }

        internal static void ClearAllHints(Component owner)
        {
            if (owner == null)
            {
                return;
            }
            CompanionStatusReporter reporter = owner.GetComponent<CompanionAI>()?.StatusReporter;
            if (reporter == null)
            {
                return;
            }
            // Enum.GetValues yields every declared value, so every slot this enum maps to is
            // reset.
            foreach (ActivityHintKind kind in (ActivityHintKind[])System.Enum.GetValues(typeof(ActivityHintKind)))
            {
                reporter.Clear(kind);
            }
        }

        internal static void Note(Component owner, ActivityHintKind kind, string detail)
        {
            if (owner == null)
            {
                return;
            }
            CompanionAI ai = owner.GetComponent<CompanionAI>();
            if (ai != null)
            {
                ai.StatusReporter.Note(kind, detail);
            }
            // The dialogue reports are notified even when the owner has no CompanionAI.
            Dialogue.CompanionReports.NoteExecutor(owner, kind, detail);
        }

        // === Sampling ===

        internal void Sample(ActivityFacts facts, CompanionHumanoid body)
        {
            // DetectProgress is evaluated before the OR, so its baselines are refreshed on every
            // sample even when the facts already report progress.
            facts.Progress = DetectProgress(body, facts.HealthRatio, facts.StaminaRatio) || facts.Progress;

            ActivityStatus status = tracker.Update(Time.time, facts);
            // Fresh is measured from this timestamp.
            lastSample = Time.time;

            // Only a change of code or cause is reported. A change in task or in the preserved and
            // continue flags alone is not logged.
            string fingerprint = status.Code + ":" + status.Cause;
            if (fingerprint == lastCode)
            {
                return;
            }
            lastCode = fingerprint;

            CompanionDiagnostics.Record(body, "activity",
                "code=" + status.Code + "; cause=" + status.Cause + "; task=" + status.Task +
                "; preserved=" + status.TaskPreserved + "; mayContinue=" + status.MayContinueTask);

            Dialogue.CompanionReports.NoteStatus(body, status);
        }

        private bool DetectProgress(CompanionHumanoid body, float health, float stamina)
        {
            Vector3 position = body.transform.position;
            float weight = body.GetInventory().GetTotalWeight();

            // The first call sets the baselines and counts as progress.
            if (!progressInit)
            {
                progressInit = true;
                progressPosition = position;
                markHealth = health;
                markStamina = stamina;
                markWeight = weight;
                return true;
            }

            bool progressed = false;
            // Compares squared distances to avoid a square root, so the threshold is a move of
            // 0.75 units.
            if ((position - progressPosition).sqrMagnitude >= 0.75f * 0.75f)
            {
                progressed = true;
            }
            // Only a rise of at least 0.01 in a ratio counts. A drop never counts as progress.
            if (health >= markHealth + 0.01f || stamina >= markStamina + 0.01f)
            {
                progressed = true;
            }
            // A change in carried weight of 0.05 in either direction counts.
            if (Math.Abs(weight - markWeight) >= 0.05f)
            {
                progressed = true;
            }

            // Baselines move on progress or on any drop, so later recovery is measured from the
            // lower mark. For example, health going from 0.8 to 0.5 moves the mark to 0.5, and a
            // later 0.52 counts as progress. Otherwise the baselines stay put, so slow drift
            // builds up until it crosses a threshold.
            if (progressed || health < markHealth || stamina < markStamina)
            {
                progressPosition = position;
                markHealth = health;
                markStamina = stamina;
                markWeight = weight;
            }
            return progressed;
        }

        // === Presentation ===

        private static string Translate(string key, string ru, string en)
        {
            // Serves as the translation callback passed to ActivityStatusPresenter.
            return CompanionLocalization.Text(key, ru, en);
        }

        internal static string Headline(ActivityStatus status)
        {
            return ActivityStatusPresenter.Headline(status, Translate);
        }

        internal static string Brief(ActivityStatus status)
        {
            return ActivityStatusPresenter.Brief(status, Translate);
        }

        internal static string Full(ActivityStatus status, bool includeDetail = true)
        {
            return ActivityStatusPresenter.Full(status, Translate, includeDetail);
        }

        internal static string BriefFor(CompanionHumanoid body)
        {
            CompanionStatusReporter reporter = ReporterOf(body);
            // With no reporter, no snapshot or a stale snapshot, this returns empty text.
            if (reporter == null || !reporter.Fresh || reporter.Current == null)
            {
                return "";
            }
            return Brief(reporter.Current);
        }

        internal static string HoverFor(CompanionHumanoid body)
        {
            string brief = BriefFor(body);
            // Falls back to the body's own Status text when there is no fresh brief.
            return brief.Length > 0 ? brief : body.Status;
        }

        internal static string FullFor(CompanionHumanoid body, bool includeDetail = true)
        {
            CompanionStatusReporter reporter = ReporterOf(body);
            if (reporter == null || !reporter.Fresh || reporter.Current == null)
            {
                return "";
            }
            return Full(reporter.Current, includeDetail);
        }

        internal static string CampaignLineFor(CompanionHumanoid body)
        {
            CompanionStatusReporter reporter = ReporterOf(body);
            return reporter != null ? reporter.CampaignLine : "";
        }

        internal static string PanelTextFor(CompanionHumanoid body)
        {
            if (body == null)
            {
                return "";
            }
            // The campaign line is passed even when it has expired, in which case it arrives as an
            // empty string.
            return CampaignStatusPanel.Compose(body.Status, CampaignLineFor(body));
        }

        internal static string CodeFor(CompanionHumanoid body)
        {
            CompanionStatusReporter reporter = ReporterOf(body);
            if (reporter == null || !reporter.Fresh || reporter.Current == null)
            {
                // The literal "none" stands for a missing or stale status.
                return "none";
            }
            return reporter.Current.Code;
        }

        internal static bool TryReadCode(CompanionHumanoid body, out string code)
        {
            CompanionStatusReporter reporter = ReporterOf(body);
            // Uses the same freshness test as CodeFor, but also reports whether the code is real.
            bool fresh = reporter != null && reporter.Fresh && reporter.Current != null;
            code = fresh ? reporter.Current.Code : "none";
            return fresh;
        }

        internal static ActivityCause CauseFor(CompanionHumanoid body)
        {
            CompanionStatusReporter reporter = ReporterOf(body);
            if (reporter == null || !reporter.Fresh || reporter.Current == null)
            {
                return ActivityCause.None;
            }
            return reporter.Current.Cause;
        }

        private static CompanionStatusReporter ReporterOf(CompanionHumanoid body)
        {
            if (body == null)
            {
                return null;
            }
            CompanionAI ai = body.GetComponent<CompanionAI>();
            // The reporter is reached only through the CompanionAI component on the same object.
            return ai != null ? ai.StatusReporter : null;
        }
    }
}
