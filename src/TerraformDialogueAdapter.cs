/*
 * Each dialogue order looks up CompanionTerraform on the companion's body and forwards the request
 * along with Player.m_localPlayer. When the component is absent, it returns a rejection carrying
 * the localized "module unavailable" text, and Status returns that text directly. PlanSite uses no
 * companion: it computes a clipped footprint, surveys heights, and plans the site.
 */
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Passes the dialogue's earthworks orders to the companion's terraform component.
    /// </summary>
    internal static class TerraformDialogueAdapter
    {
        /// <summary>
        /// A property rather than a cached field, so the text is translated again on each use.
        /// </summary>
        private static string Missing
        {
            get { return PluginText.T("misc.the_earthworks_module_is_unavailable"); }
        }

        internal static DialogueExecutionResult Level(CompanionHumanoid body, float side)
        {
            CompanionTerraform? terraform = body.GetComponent<CompanionTerraform>();
            return terraform == null ? DialogueExecutionResult.Rejected(Missing) : terraform.OrderLevel(Player.m_localPlayer, side);
        }

        internal static DialogueExecutionResult Till(CompanionHumanoid body, float side, string resource, int amount)
        {
            CompanionTerraform? terraform = body.GetComponent<CompanionTerraform>();
            // A null resource name is passed on as an empty string.
            return terraform == null ? DialogueExecutionResult.Rejected(Missing) : terraform.OrderTill(Player.m_localPlayer, side, resource ?? "", amount);
        }

        internal static DialogueExecutionResult Path(CompanionHumanoid body)
        {
            CompanionTerraform? terraform = body.GetComponent<CompanionTerraform>();
            return terraform == null ? DialogueExecutionResult.Rejected(Missing) : terraform.OrderPath(Player.m_localPlayer);
        }

        internal static string Status(CompanionHumanoid body)
        {
            CompanionTerraform? terraform = body.GetComponent<CompanionTerraform>();
            return terraform == null ? Missing : terraform.StatusText();
        }

        internal static DialogueExecutionResult LevelSite(CompanionHumanoid body, Vector3 center, float width, float depth)
        {
            CompanionTerraform? terraform = body.GetComponent<CompanionTerraform>();
            return terraform == null ? DialogueExecutionResult.Rejected(Missing) : terraform.LevelSite(Player.m_localPlayer, center, width, depth);
        }

        internal static TerraformSitePlan PlanSite(Vector3 center, float width, float depth)
        {
            // The footprint is limited to TerraformSettings.MaxArea.
            TerraformArea area = TerraformSite.Footprint(center.x, center.z, width, depth, 1.5f, TerraformSettings.MaxArea, out bool clipped);
            HeightGrid? grid = CompanionTerraform.SurveyArea(area);
            // A null grid means the survey could not read the area, which is reported as
            // ZoneNotLoaded instead of a plan.
            return grid == null
                ? new TerraformSitePlan { Reason = TerraformRefusal.ZoneNotLoaded }
                : TerraformSite.Plan(grid, area, TerraformSettings.SlopeLimit);
        }
    }
}
