using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Formatting of the campaign line in the companion status.
    /// </summary>
    public static class CampaignStatusPanel
    {
        public const int MaximumLine = 240;

        /// <summary>
        /// Compose: executor sentence above the campaign line, separated by a
        /// line feed. Empty sides are dropped; an already-present sentence is
        /// not duplicated.
        /// </summary>
        public static string Compose(string executorStatus, string campaignLine)
        {
            string executor = (executorStatus ?? "").Trim();
            // Only the campaign line is bounded; the executor sentence is kept whole.
            string campaign = Bound((campaignLine ?? "").Trim());
            if (campaign.Length == 0) return executor;
            if (executor.Length == 0) return campaign;
            // Ordinal containment: when one side already holds the other, only the longer side is
            // shown.
            if (executor.IndexOf(campaign, StringComparison.Ordinal) >= 0) return executor;
            if (campaign.IndexOf(executor, StringComparison.Ordinal) >= 0) return campaign;
            return executor + "\n" + campaign;
        }

        /// <summary>
        /// While the panel is open and nothing blocks it, a companion that is
        /// neither retreating nor busy with a task is shown as doing a task.
        /// </summary>
        public static bool ApplyTask(bool open, bool blocked, ref ActivityIntent intent, ref ActivityTask task)
        {
            // When any condition fails, intent and task stay as they were and false is returned.
            if (!open || blocked || intent == ActivityIntent.Retreat || task != ActivityTask.None) return false;
            intent = ActivityIntent.Task;
            task = ActivityTask.Other;
            return true;
        }

        private static string Bound(string text)
        {
            // 239 characters plus the ellipsis make exactly MaximumLine.
            return text.Length <= MaximumLine ? text : text.Substring(0, MaximumLine - 1) + "…";
        }
    }
}
