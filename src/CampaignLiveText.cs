/*
 * Keeps a few short campaign phrases as rows of key, Russian text and English text in one
 * LiveTextTable, with Get and Format reading through that table. CampaignLiveTranslationDefaults
 * feeds every row into the companion localization as default texts.
 */
using System;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Короткие строки кампании с русским и английским текстом.
    /// </summary>
    internal static class CampaignLiveText
    {
        internal static string Get(string key)
        {
            return Table.Get(key);
        }

        /// <summary>
        /// The args fill the {0} placeholders in the row texts. For example, cmp.leash.edge takes
        /// the remaining distance to the edge in metres, and cmp.goal.materials_label takes the
        /// materials text.
        /// </summary>
        internal static string Format(string key, params object[] args)
        {
            return Table.Format(key, args);
        }

        /// <summary>
        /// Each tuple is ordered key, Russian, English. Register passes Item1, Item2 and Item3 in
        /// that order, so swapping the two text columns would swap the languages.
        /// </summary>
        internal static readonly LiveTextTable Table = new LiveTextTable(new[]
        {
            new System.ValueTuple<string, string, string>("cmp.work.stopped", "Кампания остановлена: {0}", "The campaign was stopped: {0}"),
            new System.ValueTuple<string, string, string>("cmp.leash.edge", "Дальше не иду: край зоны, которую игра держит загруженной вокруг тебя; жду здесь (запас до края {0} м)", "I am not going any further: this is the edge of the zone the game keeps loaded around you; I wait here ({0} m left to the edge)"),
            new System.ValueTuple<string, string, string>("cmp.goal.from_scratch", "Строю с нуля: если материалов не хватит, сначала добуду недостающее сам, потом вернусь к проекту.", "I build from scratch: if the materials run short, I will first get what is missing myself, then return to the project."),
            new System.ValueTuple<string, string, string>("cmp.goal.materials_label", "материалы: {0}", "materials: {0}"),
            new System.ValueTuple<string, string, string>("cmp.goal.materials_ready", "Материалы для постройки собраны.", "The materials for the building are gathered."),
            new System.ValueTuple<string, string, string>("cmp.goal.gather_unfinished", "Добыча материалов для постройки не завершилась. Когда материалы будут, скажи «построй дом» — спроектирую заново.", "Gathering the building materials did not finish. When the materials are there, say \"build a house\" and I will design it again."),
        });
    }

    /// <summary>
    /// Регистрирует строки <see cref="CampaignLiveText"/> как значения по умолчанию в локализации напарника.
    /// </summary>
    internal static class CampaignLiveTranslationDefaults
    {
        /// <summary>
        /// Goes through every row of the table, so a row added there is registered without any
        /// change here.
        /// </summary>
        internal static void Register()
        {
            foreach (System.ValueTuple<string, string, string> row in CampaignLiveText.Table.Rows)
            {
                CompanionLocalization.RegisterDefaults(row.Item1, row.Item2, row.Item3);
            }
        }
    }
}
