/*
 * Holds the fixed Russian and English phrases for the trade trip, keyed by dotted lowercase names,
 * and looks them up by key. Text does a linear scan of the All table and picks the language
 * column. It falls back to the key itself when nothing matches. Many phrases carry numbered {N}
 * slots for string.Format. Within each pair the Russian and English texts use the same set of
 * numbers, even where the order differs: in tradetrip.stop.goods the Russian puts {0} first and
 * the English puts {1} first. TranslationCatalog.RegisterDefaults requires that match and rejects
 * a pair without it.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

// Фразы торгового похода: ключ, русский и английский текст.
public static class TradeTripTexts
{
    /// <summary>
    /// Being a const, the value 384 is copied into calling code when that code is compiled, so
    /// changing it needs callers rebuilt.
    /// </summary>
    public const int MaximumText = 384;

    // Текст по ключу на выбранном языке; неизвестный ключ возвращается как есть.
    public static string Text(string key, bool russian)
    {
        // The scan walks All in array order and stops at the first matching key, so an earlier
        // entry would hide a later one with the same key. Cost grows with the table, about sixty
        // entries, on every call; no dictionary is built.
        foreach (var entry in All)
        {
            // String == compares ordinally and case-sensitively, so "TradeTrip.go" does not match
            // "tradetrip.go". A null key matches no entry, because every key in the table is a
            // non-null literal.
            if (entry.Key == key)
            {
                // The flag picks only between the two columns: false always yields English. The
                // returned text is unformatted, so callers fill {0}, {1} and the other slots
                // themselves.
                return russian ? entry.Ru : entry.En;
            }
        }

        // The unknown key comes back unchanged, so a mistyped key shows up as the raw key text
        // rather than as an exception. A null key returns null.
        return key;
    }

    /// <summary>
    /// Each tuple is (Key, Ru, En). The tradetrip.refuse phrases begin with a space and the word
    /// "But", so they read as the tail of a sentence that has just been spoken. tradetrip.done.sold
    /// also starts with a space and carries its own parentheses, so it fits straight into slot {4}
    /// of tradetrip.done after the word "coins". The wait, what and stop texts without {N} can be
    /// used as they stand. Keys use only lowercase letters, dots and underscores, which passes
    /// TranslationCatalog.ValidKey.
    /// </summary>
    public static readonly (string Key, string Ru, string En)[] All =
    {
        ("tradetrip.go",
            " Выхожу.",
            " Setting out."),
        ("tradetrip.refuse.disabled",
            " Но торговля выключена в настройках ([Trading] Enabled), так что никуда не иду.",
            " But trading is switched off in the settings ([Trading] Enabled), so I stay."),
        ("tradetrip.refuse.authority",
            " Но такой поход я принимаю только лицом к лицу (рядом со мной, в одиночной игре).",
            " But I take such a trip only face to face (next to me, in a solo game)."),
        ("tradetrip.refuse.busy",
            " Но сначала закончу текущее поручение: {0}.",
            " But first I finish the current order: {0}."),
        ("tradetrip.refuse.open",
            " Но я уже в торговом походе: {0}",
            " But I am on a trade trip already: {0}"),
        ("tradetrip.refuse.place",
            " Но точки {0} на карте я не знаю: поставь метку у стоянки или своди меня туда.",
            " But I do not know the point of {0} on the map: pin the camp or take me there."),
        ("tradetrip.refuse.limit",
            " Но лимит торговли ({0} монет) меньше цены одной «{1}»: продать её не смогу.",
            " But the trade limit ({0} coins) is below the price of one \"{1}\": I cannot sell it."),
        ("tradetrip.refuse.big",
            " Но это слишком много сделок за один поход: продай часть ценностей сам или возьми меньше.",
            " But that is too many deals for one trip: sell some valuables yourself or buy fewer."),
        ("tradetrip.refuse.invalid",
            " Но собрать поход из этого плана не вышло.",
            " But I could not make a trip of this plan."),
        ("tradetrip.refuse.save",
            " Но поход не сохранился, так что никуда не иду.",
            " But the trip did not save, so I stay."),
        ("tradetrip.status.plan",
            "Торговый поход: «{0}» у {1}",
            "Trade trip: \"{0}\" from {1}"),
        ("tradetrip.status.wait",
            "Торговый поход ждёт: {0}",
            "Trade trip waits: {0}"),
        ("tradetrip.status.take",
            "Торговый поход: беру из сундука {0}× «{1}»",
            "Trade trip: taking {0}x \"{1}\" from the chest"),
        ("tradetrip.status.leave",
            "Торговый поход: всё взял, выхожу",
            "Trade trip: everything taken, setting out"),
        ("tradetrip.status.prepare",
            "Торговый поход: готовлю дорогу ({0})",
            "Trade trip: getting the way ready ({0})"),
        ("tradetrip.status.walk",
            "Торговый поход: иду — {0}, ещё {1} м",
            "Trade trip: walking to {0}, {1} m left"),
        ("tradetrip.status.arrived",
            "Торговый поход: на месте — {0}",
            "Trade trip: arrived at {0}"),
        ("tradetrip.status.sell",
            "Торговый поход: продаю {0}× «{1}» (сделка {2} из {3})",
            "Trade trip: selling {0}x \"{1}\" (deal {2} of {3})"),
        ("tradetrip.status.sold",
            "Торговый поход: продал {0}× «{1}» за {2} монет",
            "Trade trip: sold {0}x \"{1}\" for {2} coins"),
        ("tradetrip.status.buy",
            "Торговый поход: покупаю «{0}» (не дороже {1} монет)",
            "Trade trip: buying \"{0}\" (at most {1} coins)"),
        ("tradetrip.status.held",
            "Торговый поход: сделка на сверке, жду",
            "Trade trip: the deal is being checked, waiting"),
        ("tradetrip.status.retry",
            "Торговый поход: сделка с «{0}» не началась, пробую снова",
            "Trade trip: the deal for \"{0}\" did not start, trying again"),
        ("tradetrip.status.saving",
            "Торговый поход: сохранение не подтвердилось, жду",
            "Trade trip: saving was not confirmed, waiting"),
        ("tradetrip.status.home_start",
            "Торговый поход: сделки закончены, возвращаюсь",
            "Trade trip: the deals are done, coming back"),
        ("tradetrip.status.home",
            "Торговый поход: возвращаюсь к тебе, ещё {0} м",
            "Trade trip: coming back to you, {0} m left"),
        ("tradetrip.status.home_wait",
            "Торговый поход: сделки закончены, жду тебя",
            "Trade trip: the deals are done, waiting for you"),
        ("tradetrip.say.bought",
            "Купил {0}× «{1}» за {2} монет. Возвращаюсь.",
            "Bought {0}x \"{1}\" for {2} coins. Coming back."),
        // Отчёт после возвращения. ({0}=покупок, {1}=что, {2}=где, {3}=потрачено, {4}=итог продаж,
        // {5}=монет при мне, {6}=лимит осталось)
        ("tradetrip.done",
            "Торговый поход окончен: купил {0}× «{1}» ({2}) за {3} монет{4}. Монет при мне: {5}; лимит торговли: осталось {6}.",
            "Trade trip done: bought {0}x \"{1}\" from {2} for {3} coins{4}. Coins on me: {5}; trade limit left: {6}."),
        ("tradetrip.done.sold",
            " (продал {0} на {1} монет)",
            " (sold {0} for {1} coins)"),
        ("tradetrip.hint",
            " Скажи «продолжай торговлю» или «отмени торговлю».",
            " Say \"continue trade\" or \"cancel trade\"."),
        ("tradetrip.stop.dead",
            "Торговый поход прерван: я погиб. Купленное и монеты остались в моих вещах на месте гибели.",
            "Trade trip stopped: I died. What I carried stays with my things where I fell."),
        ("tradetrip.stop.busy",
            "Торговый поход приостановлен: идёт другое поручение ({0}).",
            "Trade trip paused: another order runs ({0})."),
        ("tradetrip.stop.expired",
            "Торговый поход окончен: приказу больше суток, дай новый.",
            "Trade trip ended: the order is over a day old, give a new one."),
        ("tradetrip.stop.interrupted",
            "Торговый поход приостановлен: ты дал другой приказ.",
            "Trade trip paused: you gave another order."),
        ("tradetrip.stop.chest",
            "Торговый поход приостановлен: из сундука не взял «{0}» ({1}).",
            "Trade trip paused: I could not take \"{0}\" from a chest ({1})."),
        ("tradetrip.stop.chest_short",
            "Торговый поход приостановлен: в разрешённых сундуках не хватило «{0}» — при мне {1} из {2}.",
            "Trade trip paused: the permitted chests did not give enough \"{0}\" - I have {1} of {2}."),
        ("tradetrip.stop.goods",
            "Торговый поход окончен: «{0}» на продажу при мне {1}, а нужно {2}.",
            "Trade trip ended: I carry {1} \"{0}\" to sell, {2} are needed."),
        ("tradetrip.stop.coins",
            "Торговый поход окончен: с продажей у меня {0} монет, а нужно {1}.",
            "Trade trip ended: with the sales I have {0} coins, {1} are needed."),
        ("tradetrip.stop.far",
            "Торговый поход приостановлен: дальний поход не разрешён — {0}",
            "Trade trip paused: the far trip is not allowed - {0}"),
        ("tradetrip.stop.trader",
            "Торговый поход приостановлен: дошёл, но торговца ({0}) рядом нет или к нему не подойти.",
            "Trade trip paused: I am there, but {0} is not near or cannot be reached."),
        ("tradetrip.stop.deal",
            "Торговый поход приостановлен: торговец ({0}) трижды не начал сделку с «{1}».",
            "Trade trip paused: {0} did not start the deal for \"{1}\" three times."),
        ("tradetrip.stop.right",
            "Торговый поход приостановлен: права торговли нет (скажи «разрешаю торговлю до N монет»).",
            "Trade trip paused: there is no trading right (say \"allow trade budget N\")."),
        ("tradetrip.stop.budget",
            "Торговый поход приостановлен: сделка на {0} монет выходит за лимит торговли.",
            "Trade trip paused: a deal of {0} coins exceeds the trade limit."),
        ("tradetrip.stop.sell",
            "Торговый поход приостановлен: продавать «{0}» сейчас не разрешено (разрешение действует до выхода из мира).",
            "Trade trip paused: selling \"{0}\" is not allowed now (the permission lasts until we leave the world)."),
        ("tradetrip.stop.offer",
            "Торговый поход приостановлен: торговец не подтвердил «{0}», цену или место в сумке.",
            "Trade trip paused: the trader did not confirm \"{0}\", the price or the room in the pack."),
        ("tradetrip.stop.conflict",
            "Торговый поход приостановлен: вещи расходятся с журналом сделки, нужна сверка.",
            "Trade trip paused: the inventory differs from the deal journal; it needs checking."),
        ("tradetrip.cancelled",
            "Торговый поход отменён; всё, что при мне, осталось при мне.",
            "Trade trip cancelled; whatever I carry stays with me."),
        ("tradetrip.resumed", "Продолжаю торговый поход.", "Continuing the trade trip."),
        ("tradetrip.resume.none",
            "Продолжать нечего: торговый поход не приостановлен.",
            "Nothing to continue: no trade trip is paused."),
        ("tradetrip.reload", "Продолжаю торговый поход после загрузки.", "Continuing the trade trip after the load."),
        ("tradetrip.none", "Торгового похода нет.", "There is no trade trip."),
        ("tradetrip.wait.owner", "эта копия игры не управляет мной", "this game instance does not own me"),
        ("tradetrip.wait.state", "моё сохранение ещё не готово", "my saved state is not ready"),
        ("tradetrip.wait.journal", "журнал вещей сверяет незаконченную операцию", "the inventory journal checks an unfinished operation"),
        ("tradetrip.wait.commander", "тебя нет в мире или ты погиб", "you are not in the world or you are dead"),
        ("tradetrip.wait.solo", "торговые походы только в одиночной игре", "trade trips are solo only"),
        // Название приостановленного дела
        ("tradetrip.what.campaign", "кампания", "a campaign"),
        ("tradetrip.what.goal", "работа до цели", "a work goal"),
        ("tradetrip.what.work", "работа с вещами", "an inventory task"),
    };
}
