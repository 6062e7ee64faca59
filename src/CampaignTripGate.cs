/*
 * Connects the campaign's trip interface to ActiveWorldGate for one companion. Begin asks
 * permission for an expedition trip, and ReadyToLeave and End pass straight through for the same
 * body. An allowed answer carries the keep-alive need and the reason. A denial carries a localized
 * reason, the gate's own text, and whether the reason is transient. Failures are caught: Begin
 * denies, ReadyToLeave returns false, and End does nothing.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Спрашивает воронку походов мира и переводит её ответ в термины кампании; при сбое отказывает.</summary>
    internal sealed class CampaignTripGate : ICampaignTripGate
    {
        private readonly CompanionHumanoid body;

        internal CampaignTripGate(CompanionHumanoid body)
        {
            this.body = body ?? throw new ArgumentNullException("body");
        }

        public CampaignTripAnswer Begin(string taskId, CampaignPoint destination)
        {
            try
            {
                // An unknown destination falls back to the companion's current position.
                Vector3 target = destination.Known
                    ? new Vector3(destination.X, destination.Y, destination.Z)
                    : body.transform.position;
                ActiveWorldTripResult answer = ActiveWorldGate.BeginTrip(
                    body, ActiveWorldTaskKind.Expedition, taskId, target, false, 4f, true);
                if (answer.Allowed)
                {
                    // On approval the gate text is left empty and the transient flag is false.
                    return new CampaignTripAnswer(true, answer.NeedsKeepAlive, answer.Reason.ToString(), "", false);
                }

                // When localization yields an empty line, the reason's enum name is used instead.
                string line = CompanionLocalization.Text(
                    ActiveWorldTexts.WhyKey(answer.Reason),
                    ActiveWorldTexts.WhyDefault(answer.Reason, true),
                    ActiveWorldTexts.WhyDefault(answer.Reason, false));
                // The transient flag comes from ActiveWorldAdmission.IsTransient for this reason.
                return new CampaignTripAnswer(
                    false, false, line.Length == 0 ? answer.Reason.ToString() : line,
                    answer.Text, ActiveWorldAdmission.IsTransient(answer.Reason));
            }
            catch (Exception e)
            {
                return CampaignTripAnswer.Denied("the active-world gate failed: " + e.GetType().Name, "");
            }
        }

        public bool ReadyToLeave()
        {
            try
            {
                return ActiveWorldGate.ReadyToLeave(body);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void End(string taskId)
        {
            try
            {
                ActiveWorldGate.EndTrip(body, taskId);
            }
            catch (Exception)
            {
            }
        }
    }
}
