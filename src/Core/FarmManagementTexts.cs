/*
 * Holds a fixed table of player-visible farm-management messages and looks one up by exact key.
 * Each entry has a dotted key and two language versions. The table is built once, when the class
 * is first used, and TryGet scans it in order.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Player-visible texts for the enclosure/marker plans.
    /// </summary>
    public static class FarmManagementTexts
    {
        /// <summary>
        /// CreateEntries builds this array once, at type initialisation. The field is public, so
        /// every caller shares the same array.
        /// </summary>
        public static readonly FarmTexts.Entry[] All = CreateEntries();

        /// <summary>
        /// Scans in order with a case-sensitive ordinal compare, and the first entry whose key
        /// matches wins. A null key matches nothing, because every key in the table is a non-null
        /// literal.
        /// </summary>
        public static bool TryGet(string key, out FarmTexts.Entry entry)
        {
            foreach (FarmTexts.Entry candidate in All)
            {
                if (string.Equals(candidate.Key, key, System.StringComparison.Ordinal))
                {
                    entry = candidate;
                    return true;
                }
            }
            // On a miss the out value is the type default, so callers must check the returned flag
            // before using it.
            entry = default(FarmTexts.Entry);
            return false;
        }

        private static FarmTexts.Entry[] CreateEntries()
        {
            // The eleven keys are all distinct, so lookup results do not depend on their order in
            // this array.
            return new FarmTexts.Entry[]
            {
            new FarmTexts.Entry("farm.management.disabled", "Управление участком выключено в настройках огорода.", "Plot management is disabled in the farm settings."),
            new FarmTexts.Entry("farm.management.corrupt", "Журнал управления огородом повреждён; исходная запись сохранена.", "The farm management journal is damaged; the original record was retained."),
            new FarmTexts.Entry("farm.management.not_ready", "Участок или исполнитель не готовы к управлению.", "The plot or its worker is not ready for management."),
            new FarmTexts.Entry("farm.management.no_builder", "Строительный модуль участка недоступен.", "The plot building module is unavailable."),
            new FarmTexts.Entry("farm.management.busy", "Сначала закончи или отмени прежнее поручение участка.", "Finish or cancel the previous plot job first."),
            new FarmTexts.Entry("farm.management.site_refused", "План участка не прошёл проверку места.", "The plot plan did not pass the site check."),
            new FarmTexts.Entry("farm.management.unknown_piece", "Для плана участка нужна известная тебе строительная деталь.", "The plot plan needs a building piece you know."),
            new FarmTexts.Entry("farm.management.fence_proposed", "Предлагаю ограду всего участка с воротами. Подтверди этот план отдельно через E; пока дерево не потрачено.", "I propose a fence around the whole plot with a gate. Confirm this plan separately through E; no wood has been spent yet."),
            new FarmTexts.Entry("farm.management.markers_proposed", "Предлагаю деревянные метки за краями рядов. Подтверди этот план отдельно через E; пока дерево не потрачено.", "I propose wooden markers outside the rows. Confirm this plan separately through E; no wood has been spent yet."),
            new FarmTexts.Entry("farm.management.stopped", "Управление огородом остановлено. Подтверждённые вещи и детали сохранены.", "Farm management stopped. Confirmed items and pieces were retained."),
            new FarmTexts.Entry("farm.management.pending", "Незавершённая операция сохранена: сначала нужна сверка имущества.", "An unfinished operation was retained: the inventory needs reconciliation first.")
            };
        }
    }
}
