using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Dialogue entry points that start, stop and report the scouting and survey orders the executor
    /// itself carries out.
    /// </summary>
    internal static class SurveyDialogueAdapter
    {
        /// <summary>
        /// Starts the island/biome ring or the outer survey and asks the body to switch to scout mode.
        /// A refused mode abandons the unstarted journal.
        /// </summary>
        internal static DialogueExecutionResult Start(CompanionHumanoid body, float radius,
            string resource = "")
        {
            CompanionScout scout = body.GetComponent<CompanionScout>();
            if (scout == null) return DialogueExecutionResult.Rejected(ExplorationLiveText.Get("sct.dialogue.survey_unavailable"));
            string summary;
            // Only "island" and "biome" start the ring. Any other value, including the empty
            // default, starts the outer survey.
            if (resource == "island" || resource == "biome")
            {
                if (!scout.StartExploration(Player.m_localPlayer, resource == "biome", radius, out summary))
                    return DialogueExecutionResult.Rejected(summary);
                // The journal is written before the mode switch. If the body refuses Scout mode,
                // the unstarted journal is abandoned so no route is left without a walker.
                if (!body.Command(CompanionMode.Scout))
                {
                    scout.AbandonUnstartedExploration();
                    return DialogueExecutionResult.Rejected(ExplorationLiveText.Get("sct.dialogue.scout_mode_refused"));
                }
                return DialogueExecutionResult.Accepted(summary);
            }
            if (!scout.StartSurvey(Player.m_localPlayer, radius, 0, out summary))
                return DialogueExecutionResult.Rejected(summary);
            if (!body.Command(CompanionMode.Scout))
            {
                scout.AbandonUnstartedSurvey();
                return DialogueExecutionResult.Rejected(ExplorationLiveText.Get("sct.dialogue.survey_mode_refused"));
            }
            return DialogueExecutionResult.Accepted(summary);
        }

        /// <summary>
        /// Stops the active journal walk and carries the physical return through scout mode; cancels another
        /// active task, and otherwise falls back to standing still.
        /// </summary>
        internal static DialogueExecutionResult Stop(CompanionHumanoid body)
        {
            CompanionScout scout = body.GetComponent<CompanionScout>();
            // Journals are stopped and tasks cancelled only for a locally interactable companion.
            // Otherwise the call falls through to StandStill with local = false.
            bool local = body.CanInteractLocally();
            if (local && scout != null && scout.ExplorationActive)
            {
                string summary = scout.StopExplorationByCommand();
                // A failed save returns the scout's own summary and leaves the mode unchanged.
                if (scout.PersistenceError) return DialogueExecutionResult.Rejected(scout.Summary);
                // Stopping switches to Scout rather than idle, because the physical return is
                // walked in scout mode. A refusal leaves the journal stopped and reports that the
                // return was not accepted.
                if (!body.Command(CompanionMode.Scout))
                    return DialogueExecutionResult.Rejected(
                        ExplorationLiveText.Format("sct.dialogue.scout_stop_refused", summary));
                return DialogueExecutionResult.Accepted(summary);
            }
            if (local && scout != null && scout.SurveyActive)
            {
                string summary = scout.StopSurveyByCommand();
                if (scout.PersistenceError) return DialogueExecutionResult.Rejected(scout.Summary);
                if (!body.Command(CompanionMode.Scout))
                    return DialogueExecutionResult.Rejected(
                        ExplorationLiveText.Format("sct.dialogue.survey_stop_refused", summary));
                return DialogueExecutionResult.Accepted(summary);
            }
            if (local && scout != null && scout.HasActiveTask)
            {
                return body.CancelTask();
            }
            return StopDialogueAdapter.StandStill(body, DialogueIntentKind.SurveyStop, local);
        }
    }
}
