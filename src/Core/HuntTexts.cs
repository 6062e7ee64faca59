/*
 * Holds the two localized refusal lines the hunt parser returns, each with a key and Russian and
 * English text.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class HuntTexts
    {
        public static readonly CoreLine Count = new(
            "core.hunt.count",
            "Для охоты укажи количество от 1 до 100; ничего не принято.",
            "For hunting give an amount from 1 to 100; nothing was accepted.");
        public static readonly CoreLine WildOnly = new(
            "core.hunt.wildonly",
            "Охочусь только на диких животных: ручных, игроков и спутников не трогаю. Ничего не выполнено.",
            "I hunt wild animals only: I do not touch tamed ones, players or companions. Nothing was done.");

        /// <summary>
        /// Declared after the lines so that, by static initialisation order, both are already set
        /// when CoreText.Collect receives this type.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(HuntTexts));
    }
}
