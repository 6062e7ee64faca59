/*
 * Registers the Russian and English default texts for the four survey dialogue entries: start,
 * report, stop and a usage hint.
 */
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Client defaults for the visible survey buttons.
    /// </summary>
    internal static class SurveyTranslationDefaults
    {
        internal static void Register()
        {
            // The order of arguments is key, Russian text, English text, matching the other
            // registration calls.
            CompanionLocalization.RegisterDefaults("survey.start", "Осмотри окрестности и отметь находки",
                "Survey the surroundings and mark finds");
            CompanionLocalization.RegisterDefaults("survey.report", "Что нашёл и отметил", "What did you find and mark");
            CompanionLocalization.RegisterDefaults("survey.stop", "Стоп, вернись (прогресс сохранить)",
                "Stop and come back (keep progress)");
            // The hint's example phrase gives the radius in metres. The Russian and English
            // versions describe the same range and should be changed together.
            CompanionLocalization.RegisterDefaults("survey.hint",
                "Осмотр: конечный маршрут 16–128 м вокруг этого места; точки выбираю только по загруженной местности "
                + "и родному пути. Радиус можно назвать фразой «осмотри окрестности в радиусе 64 м».",
                "Survey: a finite route 16-128 m around this spot; points are chosen only from loaded terrain and a "
                + "native path. Name the radius in a phrase like 'survey the area within 64 m'.");
        }
    }
}
