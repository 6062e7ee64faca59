/*
 * Holds the fixed replies the chest-right parser returns when it refuses a phrase. Each is a
 * CoreLine with a key, a Russian text and an English text. All of them are gathered into one array
 * through CoreText.Collect.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Every reply ends by saying the rights are unchanged, because all of these lines go with
    /// rejected results.
    /// </summary>
    public static class ChestRightTexts
    {
        public static readonly CoreLine Empty = new(
            "core.chestright.empty",
            "Скажи, куда складывать или откуда брать, например «складывай в этот сундук». Права не изменены.",
            "Say where to deposit or where to take from, for example \"put wood in this chest\". Rights unchanged.");
        public static readonly CoreLine Long = new(
            "core.chestright.long",
            "Фраза слишком длинная. Права не изменены; скажи короче, например «складывай в этот сундук».",
            "The phrase is too long. Rights unchanged; say it shorter, for example \"put wood in this chest\".");
        public static readonly CoreLine OneLine = new(
            "core.chestright.oneline",
            "Скажи одну фразу без переносов строк. Права не изменены.",
            "Say one phrase without line breaks. Rights unchanged.");
        public static readonly CoreLine Question = new(
            "core.chestright.question",
            "Вопрос права не меняет. Скажи утверждением, например «клади дерево в этот сундук». Права не изменены.",
            "A question changes no rights. Say it as a statement, for example \"put wood in this chest\". Rights unchanged.");
        /// <summary>
        /// IsChestRefusal tells this line and Question apart from other rejections by exact text,
        /// so their wording must stay distinct from Empty, Long, OneLine and Unknown.
        /// </summary>
        public static readonly CoreLine Partial = new(
            "core.chestright.partial",
            "Частично запретить сундук не могу. Скажи «не трогай этот сундук» (он закроется целиком) или поменяй права во вкладке «Правила». Права не изменены.",
            "I cannot ban a chest partially. Say \"do not touch this chest\" (it closes entirely) or change the rights in the Rules tab. Rights unchanged.");
        /// <summary>
        /// The example phrases listed here are shapes the parser accepts, so the wording should be
        /// kept in step with its patterns.
        /// </summary>
        public static readonly CoreLine Unknown = new(
            "core.chestright.unknown",
            "Не понял, какое право дать этому сундуку. Понимаю, например: «складывай в этот сундук», «клади дерево в этот сундук», «этот сундук для руды», «бери из этого сундука», «не трогай этот сундук». Права не изменены.",
            "I did not understand which right to give this chest. I understand, for example: \"put everything in this chest\", \"put wood in this chest\", \"this chest is for ore\", \"take from this chest\", \"do not touch this chest\". Rights unchanged.");

        /// <summary>
        /// Static initializers run in textual order, so this must stay last; a line declared below
        /// it would still be null when CoreText.Collect runs.
        /// </summary>
        public static readonly CoreLine[] All = CoreText.Collect(typeof(ChestRightTexts));
    }
}
