/*
 * Routes hauling requests from companion dialogue to the body's CompanionHaul component, acting
 * for the local player. Each method looks up that component first and falls back to the localized
 * module-missing text when it is absent.
 */
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class HaulDialogueAdapter
    {
        internal static DialogueExecutionResult Order(CompanionHumanoid body)
        {
            CompanionHaul haul = body.GetComponent<CompanionHaul>();
            // The cast to object compares the reference itself, skipping Unity's overloaded
            // equality operator.
            return (object)haul == null
                ? DialogueExecutionResult.Rejected(EconomyLiveText.Get("eco.haul.module_missing"))
                : haul.Order(Player.m_localPlayer);
        }
        internal static DialogueExecutionResult Permission(CompanionHumanoid body, bool allowed)
        {
            CompanionHaul haul = body.GetComponent<CompanionHaul>();
            return (object)haul == null
                ? DialogueExecutionResult.Rejected(EconomyLiveText.Get("eco.haul.module_missing"))
                : haul.SetPermission(Player.m_localPlayer, allowed);
        }
        /// <summary>
        /// Returns plain text rather than a result, so a missing module reads as a status line.
        /// </summary>
        internal static string Status(CompanionHumanoid body)
        {
            CompanionHaul haul = body.GetComponent<CompanionHaul>();
            return (object)haul == null
                ? EconomyLiveText.Get("eco.haul.module_missing")
                : haul.StatusText();
        }
    }
}
