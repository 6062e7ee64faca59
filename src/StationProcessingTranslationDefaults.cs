/*
 * Holds the station-processing messages as rows of key, Russian text and English text. Register
 * adds every row as a localization default. Text looks up a row by key and returns the localized
 * string, with the row's texts as fallbacks.
 */
namespace Altarex.Valheim.LivingCompanion
{
    public static class StationProcessingTranslationDefaults
    {
        /// <summary>
        /// Some rows are format strings. "accepted" takes an amount and an item name in slots {0}
        /// and {1}. "status" takes five values, {0} to {4}, and the caller must supply them in that
        /// order.
        /// </summary>
        private static readonly (string Key, string Ru, string En)[] Rows =
        {
            ("stationprocess.off", "Обработка на станциях выключена в настройках.", "Station processing is disabled in settings."),
            ("stationprocess.busy", "Сначала завершу или приостановлю текущее поручение станции.", "I must finish or pause the current station job first."),
            ("stationprocess.missing", "Загруженной доступной станции для этого результата нет рядом.", "There is no loaded accessible station for this output nearby."),
            ("stationprocess.notready", "Для поручения нужен живой командир, локальный владелец и свободный инвентарь.", "The job needs the living commander, local ownership and an available inventory."),
            ("stationprocess.ambiguous", "Уточни исходный материал или результат: доступны разные преобразования.", "Specify the input or output: several conversions are available."),
            ("stationprocess.accepted", "Обработаю {0} ед. {1}; результат подтвержу после подбора.", "I will process {0} units of {1}; the output is confirmed only after pickup."),
            ("stationprocess.status", "Станция: {0}; загружено {1}/{2}, получено {3}, передано {4}.", "Station: {0}; loaded {1}/{2}, received {3}, handed over {4}."),
            ("stationprocess.wind", "Жду реального ветра и результата мельницы; точного срока нет.", "Waiting for actual wind and the mill's output; there is no fixed ETA."),
            ("stationprocess.none", "Сохранённого поручения станции нет.", "There is no saved station processing job."),
            ("stationprocess.saved", "Сохранение поручения станции не подтверждено; имущество удержано.", "The station job save was not acknowledged; inventory remains held."),
            ("stationprocess.witness", "Не удалось подключить наблюдение за выдачей станции; без него результат нельзя подтвердить, поручение не принято.", "The station output witness could not be installed; without it the product cannot be confirmed, so the job was not accepted."),
            ("stationprocess.cancelled", "Отменил обработку на станции. Загруженное остаётся в машине, результат забери сам.", "Station job cancelled. Whatever is already loaded stays in the machine; collect the product yourself."),
            ("stationprocess.held", "Журнал прошлого поручения станции ещё не сверён с реальностью, поэтому новое не беру. Скажи «отмени плавку»: я закрою его и не трону то, что осталось в машине.", "The ledger of the last station job is not reconciled with reality yet, so I take no new one. Say \"cancel smelting\": I will close it and leave whatever is in the machine alone."),
            ("stationprocess.paused", "Поручение на паузе. Скажи «продолжай плавку» или «отмени плавку».", "The job is paused. Say \"resume smelting\" or \"cancel smelting\".")
        };

        /// <summary>
        /// Registers every row in array order.
        /// </summary>
        public static void Register()
        {
            foreach (var row in Rows)
                CompanionLocalization.RegisterDefaults(row.Key, row.Ru, row.En);
        }

        /// <summary>
        /// A linear scan over the rows, with the first matching key winning. An unknown key returns
        /// the key itself, so a missing row shows its identifier rather than failing.
        /// </summary>
        internal static string Text(string key)
        {
            foreach (var row in Rows)
                if (row.Key == key) return CompanionLocalization.Text(row.Key, row.Ru, row.En);
            return key;
        }
    }
}
