/*
 * Builds the one-line status of an open campaign: the summary if there is one, otherwise the stop
 * reason. Returns true only when that line is non-empty, and any error resets both outputs and
 * returns false.
 */
using System;
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Строка состояния открытой кампании; <c>blocked</c> сообщает, есть ли причина остановки. Без открытой кампании -
    /// <c>false</c>.
    /// </summary>
    internal static class CampaignStatusLine
    {
        internal static bool TryDescribe(CompanionHumanoid body, out string line, out bool blocked)
        {
            line = "";
            blocked = false;
            try
            {
                CompanionCampaign campaign = body != null ? body.GetComponent<CompanionCampaign>() : null;
                if (campaign == null || !campaign.Open) return false;

                string why = campaign.WhyText();
                // blocked follows the stop reason even when the summary is the line that is shown.
                blocked = why.Length > 0;
                line = campaign.Summary;
                if (line.Length == 0) line = why;
                return line.Length > 0;
            }
            catch (Exception)
            {
                line = "";
                blocked = false;
                return false;
            }
        }
    }
}
