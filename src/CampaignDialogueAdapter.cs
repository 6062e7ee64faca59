/*
 * Routes campaign dialogue intents to the CompanionCampaign component on the companion's body and
 * turns its answers into dialogue results. Handle wraps HandleCore, so any exception is written to
 * diagnostics and answered with the "not ready" refusal. HandleCore picks a branch by intent kind
 * and returns null for kinds outside its set, and also for generic Resume and Cancel when there is
 * no campaign component. Status, Plan, Summary and Why are read-only text views, each with its own
 * fallback when the component is missing. ChangesTask marks the ordinary orders that replace the
 * companion's task, and NoteAccepted uses it to tell the campaign about such orders once they are
 * accepted.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class CampaignDialogueAdapter
    {
        /// <summary>
        /// A null body yields null instead of throwing, and every caller treats null as "no
        /// campaign here".
        /// </summary>
        private static CompanionCampaign Host(CompanionHumanoid body)
        {
            if (body == null) return null;
            return body.GetComponent<CompanionCampaign>();
        }

        private static string T(string key)
        {
            return CompanionCampaign.Template(key);
        }

        internal static DialogueExecutionResult? Handle(CompanionHumanoid body, DialogueIntent intent)
        {
            try
            {
                return HandleCore(body, intent);
            }
            catch (Exception e)
            {
                // The log keeps the intent kind, the exception type and its message, while the
                // player only gets the generic not-ready refusal.
                CompanionDiagnostics.Record(body, "campaign-dialogue-error", intent.Kind + ": " + e.GetType().Name + ": " + e.Message);
                return DialogueExecutionResult.Rejected(T("campaign.refuse.notready"));
            }
        }

        private static DialogueExecutionResult? HandleCore(CompanionHumanoid body, DialogueIntent intent)
        {
            switch (intent.Kind)
            {
                case DialogueIntentKind.CampaignOrder:
                    {
                        CompanionCampaign host = Host(body);
                        // The local player is passed as the one giving the order. A missing
                        // component is refused as "not ready", not as null.
                        return host == null ? DialogueExecutionResult.Rejected(T("campaign.refuse.notready")) : host.Order(Player.m_localPlayer, intent);
                    }

                case DialogueIntentKind.CampaignCancel:
                    {
                        CompanionCampaign host = Host(body);
                        // Cancel may come back null, and that case and a missing component both
                        // become the "nothing to cancel" refusal, so this branch never returns
                        // null.
                        return host == null ? DialogueExecutionResult.Rejected(T("campaign.cancel.none")) : host.Cancel(Player.m_localPlayer) ?? DialogueExecutionResult.Rejected(T("campaign.cancel.none"));
                    }

                case DialogueIntentKind.CampaignPermission:
                    {
                        CompanionCampaign host = Host(body);
                        // Any nonzero Amount means grant and zero means withdraw: Amount 1 passes
                        // true, Amount 0 passes false.
                        return host == null ? DialogueExecutionResult.Rejected(T("campaign.refuse.notready")) : host.Permission(intent.Amount != 0);
                    }

                case DialogueIntentKind.CampaignStatus:
                    // Status and plan are always wrapped as Accepted, even when the text is the
                    // not-ready refusal returned by Status or Plan.
                    return DialogueExecutionResult.Accepted(Status(body));

                case DialogueIntentKind.CampaignPlan:
                    return DialogueExecutionResult.Accepted(Plan(body));

                case DialogueIntentKind.Resume:
                    {
                        // Unlike the campaign-specific kinds above, the generic Resume and Cancel
                        // return null rather than a refusal when the body has no campaign
                        // component.
                        CompanionCampaign host = Host(body);
                        return host == null ? null : host.Resume(Player.m_localPlayer);
                    }

                case DialogueIntentKind.Cancel:
                    {
                        CompanionCampaign host = Host(body);
                        return host == null ? null : host.CancelGeneric(Player.m_localPlayer);
                    }
                default:
                    return null;
            }
        }

        internal static string Status(CompanionHumanoid body)
        {
            CompanionCampaign host = Host(body);
            if (host == null)
            {
                return T("campaign.refuse.notready");
            }

            return host.StatusText();
        }

        internal static string Plan(CompanionHumanoid body)
        {
            CompanionCampaign host = Host(body);
            if (host == null)
            {
                return T("campaign.refuse.notready");
            }

            return host.PlanText();
        }

        /// <summary>
        /// Summary and Why give an empty string without a component, whereas Status and Plan give
        /// the not-ready text.
        /// </summary>
        internal static string Summary(CompanionHumanoid body)
        {
            CompanionCampaign host = Host(body);
            return host == null ? "" : host.Summary;
        }

        internal static string Why(CompanionHumanoid body)
        {
            CompanionCampaign host = Host(body);
            return host == null ? "" : host.WhyText();
        }

        /// <summary>
        /// Приказы, которые меняют задачу напарника поверх кампании.
        /// </summary>
        internal static bool ChangesTask(DialogueIntentKind kind)
        {
            // Only the kinds listed here return true. Every other kind returns false, including
            // the campaign kinds handled in HandleCore, so NoteAccepted reports a new
            // task-changing kind only if it appears in this list.
            switch (kind)
            {
                case DialogueIntentKind.Follow:
                case DialogueIntentKind.Stay:
                case DialogueIntentKind.Guard:
                case DialogueIntentKind.Collect:
                case DialogueIntentKind.Forage:
                case DialogueIntentKind.Equip:
                case DialogueIntentKind.ReturnHome:
                case DialogueIntentKind.Retreat:
                case DialogueIntentKind.Craft:
                case DialogueIntentKind.BuildHouse:
                case DialogueIntentKind.BuildShelter:
                case DialogueIntentKind.BuildStorage:
                case DialogueIntentKind.BuildPlatform:
                case DialogueIntentKind.BuildFence:
                case DialogueIntentKind.BuildConfirm:
                case DialogueIntentKind.Scout:
                case DialogueIntentKind.FollowAndGather:
                case DialogueIntentKind.TargetGather:
                case DialogueIntentKind.Harvest:
                case DialogueIntentKind.Survey:
                case DialogueIntentKind.SurveyStop:
                case DialogueIntentKind.CraftChain:
                case DialogueIntentKind.CraftChainConfirm:
                case DialogueIntentKind.CraftChainResume:
                case DialogueIntentKind.RecoverBelongings:
                case DialogueIntentKind.RecoverConfirm:
                case DialogueIntentKind.RepairOrder:
                case DialogueIntentKind.HaulOrder:
                case DialogueIntentKind.FarmPlant:
                case DialogueIntentKind.FarmHarvest:
                case DialogueIntentKind.SmeltOrder:
                case DialogueIntentKind.SmeltResume:
                case DialogueIntentKind.GoalLoopOrder:
                case DialogueIntentKind.StorageSortOrder:
                case DialogueIntentKind.StorageRestockOrder:
                case DialogueIntentKind.StorageReturnTool:
                case DialogueIntentKind.CampBuild:
                case DialogueIntentKind.ChestSortOrder:
                case DialogueIntentKind.RemoteRest:
                case DialogueIntentKind.CharcoalMake:
                case DialogueIntentKind.CharcoalResume:
                case DialogueIntentKind.TerraformLevel:
                case DialogueIntentKind.TerraformTill:
                case DialogueIntentKind.TerraformPath:
                case DialogueIntentKind.FishingOrder:
                case DialogueIntentKind.PortalTravel:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs after an intent was accepted. It notifies the campaign through NoteForeignCommand
        /// only for task-changing kinds, and only when the component exists. Any exception is
        /// swallowed, so a failure here cannot undo or fail the accepted command.
        /// </summary>
        internal static void NoteAccepted(CompanionHumanoid body, DialogueIntent intent)
        {
            try
            {
                if (ChangesTask(intent.Kind))
                {
                    CompanionCampaign host = Host(body);
                    if (host != null) host.NoteForeignCommand();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
