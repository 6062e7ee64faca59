/*
 * Holds the texts the native resource code gives the player. Each CoreLine is built from a stable
 * key, a Russian text and an English text, in that order. All is filled by passing this type to
 * CoreText.Collect, so the lines need no hand-kept list.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

public static class NativeResourceTexts
{
    /// <summary>
    /// Names a config section and key, [Harvest] ExtendedOreSourcesEnabled, that the player has to
    /// turn on, so both languages must spell it identically.
    /// </summary>
    public static readonly CoreLine ShellGated = new(
        "core.nativeres.shellgated",
        "залежь берётся только через оболочку: включи [Harvest] " +
        "ExtendedOreSourcesEnabled (по умолчанию выключено)",
        "the deposit can only be taken through the shell: enable [Harvest] " +
        "ExtendedOreSourcesEnabled (off by default)");

    /// <summary>
    /// Used for a source the game registers while every rule that would spawn it is switched off.
    /// </summary>
    public static readonly CoreLine NeverPlaced = new(
        "core.nativeres.neverplaced",
        "источник зарегистрирован в игре, но все правила его появления в " +
        "мире выключены: в этом мире его нет",
        "the source is registered in the game, but all rules for it to " +
        "appear in the world are off: there is none in this world");

    /// <summary>
    /// Random extra drops make a source refused, not merely noted.
    /// </summary>
    public static readonly CoreLine ExtraDrops = new(
        "core.nativeres.extradrops",
        "у источника случайные дополнительные выпадения: такой сбор не выполняется",
        "the source has random extra drops: this kind of gathering is not done");

    public static readonly CoreLine Aggravates = new(
        "core.nativeres.aggravates",
        "срыв этого источника тревожит существ вокруг: такой сбор не выполняется",
        "taking this source alarms the creatures around: this kind of gathering is not done");

    public static readonly CoreLine NoToolDamages = new(
        "core.nativeres.notooldamages",
        "ни один инструмент добычи не причиняет источнику урон",
        "no harvesting tool damages this source");

    public static readonly CoreLine UnsupportedKind = new(
        "core.nativeres.unsupportedkind",
        "этот тип разрушаемого источника не добывается автоматически",
        "this kind of destructible source is not harvested automatically");

    public static readonly CoreLine TableUnconfirmed = new(
        "core.nativeres.tableunconfirmed",
        "таблица выпадения не подтверждает этот предмет",
        "the drop table does not confirm this item");

    /// <summary>
    /// Carries the same meaning as the invalid-tier refusal in NativeToolGate.Check, which writes
    /// its own literal text instead of this line.
    /// </summary>
    public static readonly CoreLine BadTier = new(
        "core.nativeres.badtier",
        "некорректный ярус инструмента источника",
        "the source's tool tier is invalid");

    public static readonly CoreLine KnowledgeOnly = new(
        "core.nativeres.knowledgeonly",
        "источник известен только из базы знаний и не загружен в этой игре",
        "the source is known only from the knowledge base and is not loaded in this game");

    public static readonly CoreLine NoItem = new(
        "core.nativeres.noitem",
        "не указан предмет",
        "no item was given");

    /// <summary>
    /// Differs from SourcesButNone: here no natural source exists at all, while there sources exist
    /// but each was rejected.
    /// </summary>
    public static readonly CoreLine NoSource = new(
        "core.nativeres.nosource",
        "в загруженных данных игры нет природного источника этого предмета",
        "the loaded game data has no natural source of this item");

    /// <summary>
    /// {0} is a composite-format placeholder filled where the line is used. Both texts keep exactly
    /// one, so the same argument fits either language.
    /// </summary>
    public static readonly CoreLine SourcesButNone = new(
        "core.nativeres.sourcesbutnone",
        "источники есть, но ни один не подходит для автоматической добычи: {0}",
        "there are sources, but none fits automatic harvesting: {0}");

    /// <summary>
    /// Declared last because static field initializers run in textual order; placed any earlier,
    /// Collect would see the lines below it still null.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(typeof(NativeResourceTexts));
}
