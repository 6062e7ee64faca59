/*
 * Routes companion dialogue commands to the CompanionFarm component on the companion's body,
 * acting for the local player. If the body has no such component, each command is rejected with a
 * localized message, and Status returns that message as plain text.
 */
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class FarmDialogueAdapter
    {
        /// <summary>
        /// This is a property, so the message is looked up through PluginText again on every
        /// access.
        /// </summary>
        private static string Missing => PluginText.T("misc.the_garden_module_is_unavailable");

        /// <summary>
        /// The radius goes unchanged to the farm's Grant, along with the local player.
        /// </summary>
        internal static DialogueExecutionResult Grant(CompanionHumanoid body, float radius)
        {
            var farm = body.GetComponent<CompanionFarm>();
            return farm is null ? DialogueExecutionResult.Rejected(Missing) : farm.Grant(Player.m_localPlayer, radius);
        }

        internal static DialogueExecutionResult Close(CompanionHumanoid body)
        {
            var farm = body.GetComponent<CompanionFarm>();
            return farm is null ? DialogueExecutionResult.Rejected(Missing) : farm.Close(Player.m_localPlayer);
        }

        internal static DialogueExecutionResult Plant(CompanionHumanoid body, string family, int amount)
        {
            var farm = body.GetComponent<CompanionFarm>();
            // Differs from PlantWithBeds only in passing false as the last OrderPlant argument.
            return farm is null ? DialogueExecutionResult.Rejected(Missing) : farm.OrderPlant(Player.m_localPlayer, family, amount, false);
        }

        internal static DialogueExecutionResult PlantWithBeds(CompanionHumanoid body, string family, int amount)
        {
            var farm = body.GetComponent<CompanionFarm>(); return farm is null ? DialogueExecutionResult.Rejected(Missing) : farm.OrderPlant(Player.m_localPlayer, family, amount, true);
        }
        /// <summary>
        /// replant defaults to false and is passed straight to OrderHarvest.
        /// </summary>
        internal static DialogueExecutionResult Harvest(CompanionHumanoid body, bool replant = false)
        {
            var farm = body.GetComponent<CompanionFarm>();
            return farm is null ? DialogueExecutionResult.Rejected(Missing) : farm.OrderHarvest(Player.m_localPlayer, replant);
        }
        internal static DialogueExecutionResult Foreign(CompanionHumanoid body, bool allowed)
        {
            var farm = body.GetComponent<CompanionFarm>();
            return farm is null ? DialogueExecutionResult.Rejected(Missing) : farm.SetForeign(Player.m_localPlayer, allowed);
        }

        /// <summary>
        /// Returns a string rather than a DialogueExecutionResult, so a missing module yields the
        /// message itself, not a rejection.
        /// </summary>
        internal static string Status(CompanionHumanoid body)
        {
            var farm = body.GetComponent<CompanionFarm>();
            return farm is null ? Missing : farm.StatusText();
        }
    }
}
