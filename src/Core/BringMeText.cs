/*
 * Turns errand outcomes into the words the owner hears. Refusal maps a gate or plan refusal to one
 * catalogue line, Started builds the opening line from a plan, and Report builds the closing
 * speech from how the session ended and the ledger's counts. Every phrase comes from the
 * BringMeTexts catalogue through CoreText.Text or CoreText.Format, and each entry carries a key, a
 * Russian text and an English text. Entries whose text starts with a space are glued straight onto
 * an earlier line, and the lower-case reason entries read as the continuation after the colon of
 * NothingTakenWhy or EndKept.
 */
using System;
using System.Globalization;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>The owner-facing words of the bring-me errand. Numbers are
/// formatted invariantly.</summary>
public static class BringMeText
{
    /// <summary>
    /// The invariant culture keeps the digits and the minus sign the same whatever locale the
    /// player's machine uses.
    /// </summary>
    private static string N(int value)
        => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The single line a refused order answers with; nothing was
    /// started.</summary>
    public static string Refusal(BringMeRefusal refusal, string name, int range, int reach)
        => refusal switch
        {
            BringMeRefusal.Off => CoreText.Text(BringMeTexts.Off),
            BringMeRefusal.NoCommander => CoreText.Text(BringMeTexts.NoCommander),
            BringMeRefusal.Danger => CoreText.Text(BringMeTexts.Danger),
            BringMeRefusal.TooFar => CoreText.Format(BringMeTexts.TooFar, N(range)),
            BringMeRefusal.Busy => CoreText.Text(BringMeTexts.Busy),
            BringMeRefusal.NotReady => CoreText.Text(BringMeTexts.NotReady),
            BringMeRefusal.HowMany => CoreText.Format(BringMeTexts.HowMany, name),
            BringMeRefusal.UnknownItem => CoreText.Format(BringMeTexts.UnknownItem, name),
            BringMeRefusal.NoChests => CoreText.Format(BringMeTexts.NoChests, N(reach)),
            BringMeRefusal.NotInChests => CoreText.Format(BringMeTexts.NotInChests, name),
            BringMeRefusal.NoRoom => CoreText.Format(BringMeTexts.NoRoom, name),
            _ => ""
        };

    /// <summary>The line that starts the errand, with any shortfall the plan
    /// already knows.</summary>
    public static string Started(BringMePlan plan)
    {
        string line = CoreText.Format(BringMeTexts.Start, N(plan.Planned), plan.Name);
        // At most one shortfall clause is added, and Stock is checked before Capacity; None adds
        // nothing.
        if (plan.Short == BringMeShort.Stock)
        {
            line += CoreText.Format(BringMeTexts.ShortStock, N(plan.InStock), N(plan.Wanted));
        }
        else if (plan.Short == BringMeShort.Capacity)
        {
            // Here the pack, not the chests, set the cut, so Planned is repeated as the most that
            // fits in one trip.
            line += CoreText.Format(BringMeTexts.ShortCapacity, N(plan.Planned));
        }
        // The returned line ends with the catalogue's full stop, whichever branch ran.
        return line;
    }

    /// <summary>The errand was stopped by an error of the given kind.</summary>
    public static string Error(string kind)
        => CoreText.Format(BringMeTexts.EndError, kind);

    /// <summary>Walking to a chest for the item.</summary>
    public static string StatusFetch(string name)
        => CoreText.Format(BringMeTexts.StatusFetch, name);

    /// <summary>Walking the units to the commander.</summary>
    public static string StatusReturn(string name)
        => CoreText.Format(BringMeTexts.StatusReturn, name);

    /// <summary>The speech that closes the errand: on delivery the handover
    /// words and any shortfall; otherwise why it ended, followed by the
    /// handover words and what is still waiting in the companion's
    /// pack.</summary>
    public static string Report(BringMeEnd end, BringMeLedger ledger, string name,
        BringMeShort cut, int wanted, string handover, string detail, int range)
    {
        // A delivered errand speaks the caller's handover words first and needs no reason line.
        if (end == BringMeEnd.Delivered)
        {
            string said = handover;
            if (ledger.Delivered < wanted)
            {
                said = said + " " + CoreText.Format(cut == BringMeShort.Capacity
                        ? BringMeTexts.EndShortCapacity
                        : cut == BringMeShort.Stock ? BringMeTexts.EndShortStock : BringMeTexts.EndShortOther,
                    N(ledger.Delivered), N(wanted));
            }
            // Trim drops the joining space when the handover text is empty.
            return said.Trim();
        }
        // NothingTaken returns early with no handover or pack clause; the session ends this way
        // only while Ledger.Taken is 0, so there is nothing left to report.
        if (end == BringMeEnd.NothingTaken)
        {
            return detail.Length > 0
                ? CoreText.Format(BringMeTexts.NothingTakenWhy, detail)
                : CoreText.Text(BringMeTexts.NothingTaken);
        }
        // The default arm covers TimedOut and every end value not listed; its 420 matches the
        // whole-errand limit in BringMeSession.Tick and must change with it.
        string line = end switch
        {
            BringMeEnd.KeptInPack => CoreText.Format(BringMeTexts.EndKept,
                detail.Length > 0 ? detail : CoreText.Text(BringMeTexts.NoReason)),
            BringMeEnd.NewOrder => CoreText.Text(BringMeTexts.EndNewOrder),
            BringMeEnd.Danger => CoreText.Text(BringMeTexts.EndDanger),
            BringMeEnd.CommanderFar => CoreText.Format(BringMeTexts.EndFar, N(range)),
            BringMeEnd.CommanderGone => CoreText.Text(BringMeTexts.EndGone),
            _ => CoreText.Format(BringMeTexts.EndTimedOut, N(420))
        };
        // The reason line comes first, then what was handed over, then what is still in the pack.
        StringBuilder result = new(line);
        // Handover words are added only when some units did reach the owner, e.g. a partial
        // handover before the commander walked out of range.
        if (ledger.Delivered > 0 && handover.Length > 0)
        {
            result.Append(' ').Append(handover);
        }
        // Taken 20, Delivered 15, Gone 0 leaves Residual 5, so " Still in my pack: 5 × Wood. Say
        // "give me Wood" when you can take it." is appended.
        if (ledger.Residual > 0)
        {
            result.Append(CoreText.Format(BringMeTexts.Kept, N(ledger.Residual), name));
        }
        // The result keeps the catalogue's own spaces and is not trimmed, unlike the delivered
        // branch.
        return result.ToString();
    }
}

/// <summary>The owner-facing catalogue of the bring-me errand.</summary>
public static class BringMeTexts
{
    /// <summary>
    /// The English and Russian texts carry the same placeholders, so one Format call fills either
    /// language.
    /// </summary>
    public static readonly CoreLine Off = new(
        "core.bringme.off",
        "Принести из сундуков сейчас не могу: поручение выключено в настройках ([BringMe] Enabled). Ничего не начато.",
        "I cannot fetch things from the chests: the errand is switched off in the settings ([BringMe] Enabled). Nothing was started.");

    public static readonly CoreLine NoCommander = new(
        "core.bringme.nocommander",
        "Принести могу только тебе лично и только в одиночной игре. Ничего не начато.",
        "I can bring things only to you in person, and only in a single-player world. Nothing was started.");

    public static readonly CoreLine Danger = new(
        "core.bringme.danger",
        "Сейчас опасно: сначала разберёмся с этим, потом принесу. Ничего не начато.",
        "It is dangerous right now: let us deal with this first, then I will fetch it. Nothing was started.");

    /// <summary>
    /// {0} is the range argument passed to Refusal, the distance beyond which the gate answers
    /// TooFar.
    /// </summary>
    public static readonly CoreLine TooFar = new(
        "core.bringme.toofar",
        "Ты слишком далеко (больше {0} м): подойди и повтори. Ничего не начато.",
        "You are too far away (more than {0} m): come closer and ask again. Nothing was started.");

    public static readonly CoreLine Busy = new(
        "core.bringme.busy",
        "Я занят другим делом — с сундуками или по хозяйству. Подожди, пока закончу, или скажи «отмени», и повтори просьбу. Ничего не начато.",
        "I am busy with another job with the chests or the household. Wait until I finish or say \"cancel\", then ask again. Nothing was started.");

    public static readonly CoreLine NotReady = new(
        "core.bringme.notready",
        "Сейчас не могу брать из сундуков: журнал хозяйства занят или недоступен. Подожди немного и повтори. Ничего не начато.",
        "I cannot take from chests right now: my household journal is busy or unavailable. Wait a moment and ask again. Nothing was started.");

    /// <summary>
    /// {0} appears twice and both copies receive the item name.
    /// </summary>
    public static readonly CoreLine HowMany = new(
        "core.bringme.howmany",
        "Сколько «{0}» принести? Назови число или «всё», например «принеси мне 20 {0} из сундука». Ничего не начато.",
        "How many \"{0}\" should I bring? Say a number or \"all\", for example \"bring me 20 {0} from the chest\". Nothing was started.");

    public static readonly CoreLine UnknownItem = new(
        "core.bringme.unknownitem",
        "Не знаю такого предмета: «{0}». Назови его так, как он называется в игре. Ничего не начато.",
        "I do not know an item called \"{0}\". Name it the way the game does. Nothing was started.");

    /// <summary>
    /// {0} is the reach argument, the radius within which a chest may serve.
    /// </summary>
    public static readonly CoreLine NoChests = new(
        "core.bringme.nochests",
        "Нет сундука, из которого мне разрешено брать (в радиусе {0} м от дома). Разреши это во вкладке «Правила» или скажи рядом с сундуком «бери из этого сундука». Ничего не начато.",
        "There is no chest I am allowed to take from (within {0} m of home). Allow it in the Rules tab, or say \"take from this chest\" next to a chest. Nothing was started.");

    public static readonly CoreLine NotInChests = new(
        "core.bringme.notinchests",
        "В разрешённых сундуках у дома нет «{0}» (сверх резерва сундука). Если это нужно добыть или сделать, скажи «добудь …» или «сделай …». Ничего не начато.",
        "The chests I may take from near home hold no \"{0}\" (above their reserve). If it has to be gathered or crafted, say \"get ...\" or \"craft ...\". Nothing was started.");

    public static readonly CoreLine NoRoom = new(
        "core.bringme.noroom",
        "В рюкзаке не хватает места или грузоподъёмности даже на один предмет «{0}». Разгрузи меня («разложи вещи по сундукам») и повтори. Ничего не начато.",
        "My pack has no room or carrying capacity for even one \"{0}\". Unload me (\"sort things into the chests\") and ask again. Nothing was started.");

    /// <summary>
    /// {0} is the planned count and {1} the item name, as filled by Started.
    /// </summary>
    public static readonly CoreLine Start = new(
        "core.bringme.start",
        "Иду к сундукам за {0} × {1}; потом принесу тебе.",
        "Heading to the chests for {0} × {1}; then I will bring it to you.");

    /// <summary>
    /// The leading space lets Started append this directly; {0} is InStock and {1} is Wanted.
    /// </summary>
    public static readonly CoreLine ShortStock = new(
        "core.bringme.shortstock",
        " В разрешённых сундуках только {0} из {1}.",
        " The chests I may take from hold only {0} of {1}.");

    /// <summary>
    /// {0} is Planned, the per-trip maximum under pack slots and weight.
    /// </summary>
    public static readonly CoreLine ShortCapacity = new(
        "core.bringme.shortcapacity",
        " За один раз унесу не больше {0} (рюкзак). За остальным попроси ещё раз.",
        " I cannot carry more than {0} at once (my pack): ask again for the rest.");

    public static readonly CoreLine StatusFetch = new(
        "core.bringme.status.fetch",
        "Иду к сундуку за «{0}» для тебя",
        "Fetching \"{0}\" from the chest for you");

    public static readonly CoreLine StatusReturn = new(
        "core.bringme.status.return",
        "Несу тебе «{0}»",
        "Bringing you \"{0}\"");

    /// <summary>
    /// In all three shortfall endings {0} is the delivered count and {1} the wanted count.
    /// </summary>
    public static readonly CoreLine EndShortStock = new(
        "core.bringme.end.shortstock",
        "Принёс {0} из {1}: больше в разрешённых сундуках не было.",
        "Brought {0} of {1}: that is all the chests I may take from held.");

    public static readonly CoreLine EndShortCapacity = new(
        "core.bringme.end.shortcapacity",
        "Принёс {0} из {1}: больше за один раз не унесу, за остальным попроси ещё раз.",
        "Brought {0} of {1}: I cannot carry more at once; ask again for the rest.");

    public static readonly CoreLine EndShortOther = new(
        "core.bringme.end.shortother",
        "Принёс {0} из {1}: в сундуках оказалось меньше, чем я рассчитывал.",
        "Brought {0} of {1}: the chests held less than I expected.");

    public static readonly CoreLine NothingTaken = new(
        "core.bringme.end.nothing",
        "Ничего не взял из сундуков.",
        "I took nothing from the chests.");

    public static readonly CoreLine NothingTakenWhy = new(
        "core.bringme.end.nothingwhy",
        "Ничего не взял из сундуков: {0}",
        "I took nothing from the chests: {0}");

    /// <summary>
    /// {0} takes Report's detail or, when that is empty, the NoReason text.
    /// </summary>
    public static readonly CoreLine EndKept = new(
        "core.bringme.end.kept",
        "Передать не удалось: {0}",
        "I could not hand it over: {0}");

    public static readonly CoreLine NoReason = new(
        "core.bringme.end.noreason",
        "передача сейчас недоступна.",
        "handing over is unavailable right now.");

    public static readonly CoreLine EndNewOrder = new(
        "core.bringme.end.neworder",
        "Поручение «принести» прервано новым приказом.",
        "The bring errand was cut short by a new order.");

    public static readonly CoreLine EndDanger = new(
        "core.bringme.end.danger",
        "Поручение «принести» прервано: опасность.",
        "The bring errand was dropped because of danger.");

    /// <summary>
    /// {0} is the range given to Report.
    /// </summary>
    public static readonly CoreLine EndFar = new(
        "core.bringme.end.far",
        "Поручение «принести» прервано: ты ушёл дальше {0} м.",
        "The bring errand was dropped: you went farther than {0} m away.");

    public static readonly CoreLine EndGone = new(
        "core.bringme.end.gone",
        "Поручение «принести» прервано: тебя нет рядом (или это не одиночная игра).",
        "The bring errand was dropped: you are not nearby (or this is not a single-player world).");

    public static readonly CoreLine EndError = new(
        "core.bringme.end.error",
        "Поручение «принести» остановлено ошибкой ({0}); всё, что я уже взял из сундуков, остаётся у меня в рюкзаке.",
        "The bring errand was stopped by an error ({0}); whatever I already took from the chests stays in my pack.");

    /// <summary>
    /// {0} receives the 420-second errand limit from Report.
    /// </summary>
    public static readonly CoreLine EndTimedOut = new(
        "core.bringme.end.timedout",
        "Поручение «принести» прервано: не успел за {0} с.",
        "The bring errand was dropped: I ran out of time ({0} s).");

    /// <summary>
    /// {1} is the item name and appears twice, once in the count and once in the suggested "give
    /// me" order.
    /// </summary>
    public static readonly CoreLine Kept = new(
        "core.bringme.end.keptpack",
        " В рюкзаке у меня осталось: {0} × {1}. Скажи «дай мне {1}», когда сможешь забрать.",
        " Still in my pack: {0} × {1}. Say \"give me {1}\" when you can take it.");

    public static readonly CoreLine ChestEmptied = new(
        "core.bringme.why.chestemptied",
        "в сундуке осталось меньше, чем я видел.",
        "the chest holds less than I saw.");

    public static readonly CoreLine PackFull = new(
        "core.bringme.why.packfull",
        "в рюкзаке больше нет места или не хватает грузоподъёмности.",
        "my pack has no room or carrying capacity left.");

    public static readonly CoreLine BadChest = new(
        "core.bringme.why.badchest",
        "сундук недоступен.",
        "the chest is not available.");

    /// <summary>
    /// {0} is a number of seconds the caller supplies when it formats this reason.
    /// </summary>
    public static readonly CoreLine TakeTooLong = new(
        "core.bringme.why.toolong",
        "я слишком долго брал из сундука (больше {0} с).",
        "taking from the chest took too long (more than {0} s).");

    public static readonly CoreLine TaskChanged = new(
        "core.bringme.why.taskchanged",
        "запись о том, что я взял, изменилась.",
        "the record of what I took changed.");

    public static readonly CoreLine TaskEnded = new(
        "core.bringme.why.taskended",
        "взять из сундука не получилось.",
        "taking from the chest did not work out.");

    public static readonly CoreLine GoneFromPack = new(
        "core.bringme.why.gone",
        "эти вещи уже не в моём рюкзаке.",
        "those items are no longer in my pack.");

    public static readonly CoreLine LedgerRefused = new(
        "core.bringme.why.ledger",
        "учёт перенесённого не сошёлся, проверь мой рюкзак.",
        "the count of what moved did not add up, check my pack.");

    /// <summary>
    /// This stays below every entry because static field initializers run in textual order, so each
    /// CoreLine is already assigned when CoreText.Collect reads the type.
    /// </summary>
    public static readonly CoreLine[] All = CoreText.Collect(typeof(BringMeTexts));
}
