/*
 * Defines the table of short phrases the player can say to the companion, each with its Russian
 * and English default. Get and Format delegate to that table. ui.quick.example wraps a phrase in
 * «» for Russian and in straight double quotes for English.
 */
namespace Altarex.Valheim.LivingCompanion;

internal static class UiLiveText
{
    /// <summary>
    /// The keys under ui.say.chip hold only a leading verb ("go get", "make", "build") rather than
    /// a complete command.
    /// </summary>
    internal static readonly LiveTextTable Table = new LiveTextTable(new[]
    {
        ("ui.say.status", "статус", "status"),
        ("ui.say.doing", "что ты делаешь", "what are you doing"),
        ("ui.say.needs", "что тебе нужно", "what do you need"),
        ("ui.say.follow", "за мной", "follow me"),
        ("ui.say.stay", "стой", "stay"),
        ("ui.say.where", "где ты был", "where have you been"),
        ("ui.say.equip", "экипировать доступное", "equip available gear"),
        ("ui.say.collect", "подбирай предметы рядом", "pick up items nearby"),
        ("ui.say.forage", "собирай дикорастущие ресурсы", "gather wild plants"),
        ("ui.say.retreat", "отступаем", "retreat"),
        ("ui.say.guard", "охраняй эту точку", "guard this spot"),
        ("ui.say.chip.get", "иди добудь", "go get"),
        ("ui.say.chip.make", "сделай", "make"),
        ("ui.say.chip.build", "построй", "build"),
        ("ui.quick.example", "«{0}»", "\"{0}\"")
    });

    /// <summary>
    /// Resolves the key through LiveTextTable.Get. A key missing from the table comes back
    /// unchanged.
    /// </summary>
    internal static string Get(string key) => Table.Get(key);

    /// <summary>
    /// Format returns the unfilled pattern if string.Format raises FormatException.
    /// </summary>
    internal static string Format(string key, params object[] args) => Table.Format(key, args);
}
