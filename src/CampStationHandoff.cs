/*
 * Runs a single BuildStation campaign phase for one companion through the phase executor of that
 * companion's CompanionStationBuilder, outside a full plan. Create returns null when the body has
 * no builder. Begin builds the phase and fills the shared context. Tick refreshes the same context
 * object before each executor tick. Every progress result passes through Note, which publishes the
 * status text and latches the Finished and Done flags, so Begin must come before any Tick.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// The Build hand-over of one station. This file drives the same
    /// capability-gated station executor the plan runs.
    internal sealed class CampStationHandoff
    {
        /// <summary>
        /// Holds the builder's StatusText when it is non-empty, otherwise the progress Detail; on a
        /// terminal failure a non-empty Question replaces either.
        /// </summary>
        internal string Text { get; private set; } = "";
        internal bool Finished { get; private set; }
        /// <summary>
        /// Done is true only after a Done or Skipped result; Finished alone means the phase ended,
        /// successfully or not.
        /// </summary>
        internal bool Done { get; private set; }

        private readonly CompanionHumanoid body;
        private readonly CompanionStationBuilder builder;
        private CampaignPhase phase;
        /// <summary>
        /// One context object that Fill overwrites in place on every Begin and Tick.
        /// </summary>
        private readonly CampaignContext context = new CampaignContext();
        /// <summary>
        /// A local clock built from the summed dt values rather than game time; Begin adds 0, so
        /// three later ticks of 0.5 give NowSeconds 1.5.
        /// </summary>
        private float clock;

        private CampStationHandoff(CompanionHumanoid body, CompanionStationBuilder builder)
        {
            this.body = body;
            this.builder = builder;
        }

        internal static CampStationHandoff Create(CompanionHumanoid body)
        {
            CompanionStationBuilder builder = body.GetComponent<CompanionStationBuilder>();
            // Null when the body lacks the builder component, so callers must check the result
            // before use.
            return builder == null ? null : new CampStationHandoff(body, builder);
        }

        private void Fill(Vector3 site, bool right, bool threat, float dt)
        {
            clock += dt;
            context.NowSeconds = clock;
            context.Position = new CampaignPoint(body.transform.position.x,
                body.transform.position.y, body.transform.position.z);
            context.Base = new CampaignPoint(site.x, site.y, site.z);
            // The caller's flag is the only source of rights here: Build when true, None
            // otherwise.
            context.Rights = right ? CampaignRights.Build : CampaignRights.None;
            context.ExecutorLeaseHeld = body.ExecLease.Held;
            context.Dead = body.IsDead();
            context.ThreatNear = threat;
            // Reset to the same value on every fill, so the budget never counts down through this
            // class.
            context.Budget.SecondsLeft = 1800d;
        }

        internal CampaignPhaseProgress Begin(Vector3 site, bool right, string prefab)
        {
            phase = new CampaignPhase
            {
                Kind = CampaignPhaseKind.BuildStation,
                Amount = 1
            };
            // The prefab is the phase's single subject, and Amount 1 asks for one station.
            phase.Subjects.Add(prefab);
            // No threat is reported and no time passes at the start.
            Fill(site, right, false, 0f);
            return Note(builder.PhaseExecutor.Begin(phase, context));
        }

        internal CampaignPhaseProgress Tick(float dt, Vector3 site, bool right, bool threat)
        {
            Fill(site, right, threat, dt);
            return Note(builder.PhaseExecutor.Tick(dt));
        }

        internal void Cancel(string reason)
        {
            try
            {
                // Any exception from the executor's Cancel is swallowed, so Cancel never throws to
                // its caller.
                builder.PhaseExecutor.Cancel(reason);
            }
            catch (Exception)
            {
            }
        }

        private CampaignPhaseProgress Note(CampaignPhaseProgress progress)
        {
            string text = builder.StatusText;
            Text = text.Length > 0 ? text : progress.Detail;
            if (progress.State == CampaignPhaseState.Done ||
                progress.State == CampaignPhaseState.Skipped)
            {
                Finished = true;
                Done = true;
            }
            else if (progress.State == CampaignPhaseState.Failed ||
                (progress.State == CampaignPhaseState.Blocked && !progress.Retryable))
            {
                Finished = true;
                Done = false;
                if (progress.Question.Length > 0) Text = progress.Question;
            }
            return progress;
        }
    }
}
