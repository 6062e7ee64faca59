/*
 * Holds every trade-related answer line as a key with a Russian and an English text, and returns
 * the text for one key in the chosen language. The placeholders use composite-format indices such
 * as {0} and {1}, and a key's Russian and English lines use the same indices for the same values.
 * For example, in tradeplan.locked_boss {1} is the trader, {0} the ware and {2} the boss in both
 * languages. Lines that begin with a space can be joined to the end of another line without a
 * separator. Text scans the table on every call, and Table wraps it in a delegate for a fixed
 * language.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Trade lines in both languages, looked up by key
    public static class TradePlanTexts
    {
        /// <summary>
        /// Public constant for an answer length limit; nothing in this class checks text against
        /// it.
        /// </summary>
        public const int MaximumAnswer = 384;

        /// <summary>
        /// Keys are unique here, which matters because Text returns the first line whose key
        /// matches.
        /// </summary>
        public static readonly (string Key, string Ru, string En)[] All =
        {
            ("tradeplan.unknown_item", "Не знаю такого товара: «{0}». Назови его так, как он называется в игре.", "I do not know that ware: \"{0}\". Name it as the game does."),
            ("tradeplan.not_sold", "«{0}» не продаёт ни один торговец этой игры.", "No trader of this game sells \"{0}\"."),
            ("tradeplan.locked_boss", "{1} продаст «{0}» только после победы над «{2}».", "{1} sells \"{0}\" only after \"{2}\" is defeated."),
            ("tradeplan.locked_hildir", "{1} продаст «{0}» только когда мы принесём ей сундук из «{2}» (квест Хильдир).", "{1} sells \"{0}\" only once we bring her the chest from {2} (Hildir's quest)."),
            ("tradeplan.locked_key", "{1} продаст «{0}» только при ключе мира «{2}», а его ещё нет.", "{1} sells \"{0}\" only with the world key \"{2}\", which is not set yet."),
            ("tradeplan.have", "«{0}» у меня уже есть — второй не нужен.", "I already have \"{0}\"; a second one is no use."),
            ("tradeplan.unknown_place", "Не знаю, где {0}: {1} появляется на карте, только когда рядом побываешь. Покажи место меткой на карте или своди меня туда — потом дойду сам.", "I do not know where {0} is: {1} shows on the map only after someone has been near it. Mark it on the map or take me there; then I can walk there myself."),
            ("tradeplan.far", "{0} — это {1} ({2}), а дальние походы мне не разрешены (скажи «разрешаю кампании»).", "{0} means {1} ({2}), and far trips are not allowed (say \"allow campaign\")."),
            ("tradeplan.short", "«{0}» стоит {1} монет; со всем, что можно взять и продать, у меня {2}: не хватает {3}.", "\"{0}\" costs {1} coins; with everything I may take and sell I have {2}: {3} are missing."),
            ("tradeplan.hint_sell", " Если разрешишь продать ценности («продавай ценности»), добавится {0}.", " If you let me sell valuables (\"sell valuables\"), that adds {0}."),
            ("tradeplan.hint_earn", " Монеты попадаются в сундуках подземелий и у троллей.", " Coins turn up in dungeon chests and on trolls."),
            ("tradeplan.ready", "План на {0} ({1} монет): {2}.", "Plan for {0} ({1} coins): {2}."),
            ("tradeplan.grant", " Сделку совершу только с твоим разрешением: «разрешаю торговлю до {0} монет».", " I trade only with your permission: \"allow trade budget {0}\"."),
            ("tradeplan.cosmetic", " Учти: {0}.", " Note: {0}."),
            ("tradeplan.step.chest_coins", "беру из сундука {0} монет", "take {0} coins from the chest"),
            ("tradeplan.step.chest_goods", "беру из сундука ценности на продажу", "take the valuables for sale from the chest"),
            ("tradeplan.step.go", "иду: {0} ({1})", "go to {0} ({1})"),
            ("tradeplan.step.sell", "продаю {0} (+{1} монет)", "sell {0} (+{1} coins)"),
            ("tradeplan.step.buy", "покупаю {0}× «{1}» у {2}", "buy {0}x \"{1}\" from {2}"),
            ("tradeplan.step.home", "возвращаюсь", "come back"),
            ("tradeplan.sell.allowed", "Хорошо: могу продавать {0}. Продаю только торговцу и только когда монеты нужны на покупку; разрешение действует до выхода из мира.", "Fine: I may sell {0}. I sell only to a trader and only when a purchase needs coins; the permission lasts until we leave the world."),
            ("tradeplan.sell.except", " Кроме: {0}.", " Except: {0}."),
            ("tradeplan.sell.all", "все ценности (янтарь, жемчуг, рубины, колье, древние монеты и камни)", "all valuables (amber, pearls, rubies, necklaces, ancient coins and gems)"),
            ("tradeplan.sell.refused", "Продаю только ценности (янтарь, жемчуг, рубины, колье): «{0}» продавать не буду.", "I sell valuables only (amber, pearls, rubies, necklaces): I will not sell \"{0}\"."),
            ("tradeplan.sell.forbidden", "Понял: {0} не продаю.", "Understood: I will not sell {0}."),
            ("tradeplan.sell.none", "ничего", "anything"),
            ("tradeplan.where.known", "{0}: {1} ({2}) — место знаю, дойду.", "{0}: {1} ({2}); I know the place and can walk there."),
            ("tradeplan.advice", "У {0} стоит взять: {1}.", "Worth buying from {0}: {1}."),
            ("tradeplan.advice.none", "У {0} сейчас нечего брать с пользой.", "Nothing useful to buy from {0} right now."),
            ("tradeplan.advice.skip", " Не беру: {0} — только для вида.", " I skip {0}: looks only."),
            ("tradeplan.coins", "Монет при себе {0}, в разрешённых сундуках {1}; ценностей на {2} монет, продать разрешено на {3}.", "Coins: {0} on me, {1} in the permitted chests; valuables worth {2} coins, {3} of it allowed for sale."),
            ("tradeplan.hildir.done", "Все три сундука уже у Хильдир: её товары открыты.", "All three chests are with Hildir: her wares are open."),
            ("tradeplan.hildir.meet", "Сначала нужен лагерь Хильдир (Луга), а его я не знаю: покажи его на карте или своди меня. Там её карта покажет подземелья с сундуками.", "First we need Hildir's camp (Meadows), and I do not know it: mark it or take me there. Her map there shows the dungeons with the chests."),
            ("tradeplan.hildir.find", "Квест Хильдир {0}: сундук в «{1}» ({2}); место ещё не знаю — его показывает карта в лагере Хильдир.", "Hildir's quest {0}: the chest is in {1} ({2}); I do not know the place yet - the map in Hildir's camp shows it."),
            ("tradeplan.hildir.clear", "Квест Хильдир {0}: иду в «{1}» ({2}), бью «{3}», забираю сундук ({4} кг, через портал нельзя) и несу Хильдир.", "Hildir's quest {0}: I go to {1} ({2}), defeat \"{3}\", take the chest ({4} kg, no portal) and carry it to Hildir."),
            ("tradeplan.hildir.carry", "Сундук «{0}» у меня: несу Хильдир пешком или на корабле ({1} кг, через портал нельзя).", "I have the chest \"{0}\": I carry it to Hildir on foot or by ship ({1} kg, no portal)."),
            ("tradeplan.hildir.unlocks", " Она откроет: {0}.", " She will open: {0}."),
            ("tradeplan.hildir.block_dungeon", " Но в подземелья мне ходить не разрешено (скажи «разрешаю кампании»).", " But I may not enter dungeons (say \"allow campaign\")."),
            ("tradeplan.hildir.block_far", " Но это дальний поход, а он не разрешён (скажи «разрешаю кампании»).", " But that is a far trip, which is not allowed (say \"allow campaign\")."),
            ("tradeplan.hildir.heavy", " Сундук тяжелее, чем я могу нести ({0} кг): нужен пояс силы или корабль.", " The chest is heavier than I can carry ({0} kg): a strength belt or a ship is needed.")
        };

        public static string Text(string key, bool russian)
        {
            foreach ((string Key, string Ru, string En) line in All)
                if (line.Key == key) return russian ? line.Ru : line.En;
            return key;
        }

        public static Func<string, string> Table(bool russian)
        {
            // The returned delegate captures the language, and each call still scans All through
            // Text.
            return key => Text(key, russian);
        }
    }
}
