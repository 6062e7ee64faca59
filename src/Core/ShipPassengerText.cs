/*
 * Turns ship-ride enum values into localisation keys and display text, with Russian and English
 * fallbacks. Three tables pair each status, boarding refusal verdict or end reason with a key and
 * its two texts. Each lookup scans one table in order and returns the first match, or an empty
 * string for a value that has no row. The text lookups pass key, Russian and English, in that
 * order, to a translate delegate the caller supplies, so the caller picks the language. Entries
 * walks every row plus two fixed keys and the helm gate's texts, and Answer builds the reply to a
 * question about the ship.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// All data sits in static readonly arrays filled when the type initialises, and nothing here
/// changes them afterwards.
/// </summary>
public static class ShipPassengerText
{
    /// <summary>
    /// Prefix that Answer puts before the last reason. Its fallback pair is written out both in
    /// Entries and in Answer, so the two copies have to change together.
    /// </summary>
    public const string WhyPrefixKey = "ship.why.prefix";
    /// <summary>
    /// Key for the reply when there is no reason to report. Like the prefix, its texts appear in
    /// both Entries and Answer.
    /// </summary>
    public const string IdleKey = "ship.status.idle";

    /// <summary>
    /// Each status has exactly one row. Keys share the ship.status prefix, and the waiting variants
    /// add a segment, as in ship.status.wait.far.
    /// </summary>
    private static readonly (ShipStatus v, string key, string ru, string en)[] Statuses =
    {
        (ShipStatus.Approach, "ship.status.approach",
            "Иду к кораблю, чтобы подняться на борт вместе с тобой",
            "Walking to the ship to board it with you"),
        (ShipStatus.Climb, "ship.status.climb",
            "Поднимаюсь на борт",
            "Climbing aboard"),
        (ShipStatus.Aboard, "ship.status.aboard",
            "На борту: держусь на палубе рядом с тобой и не трогаю руль",
            "Aboard: staying on the deck near you and not touching the helm"),
        (ShipStatus.Leave, "ship.status.leave",
            "Схожу с корабля на берег вслед за тобой",
            "Leaving the ship for the shore after you"),
        (ShipStatus.Landed, "ship.status.landed",
            "Сошёл на берег вслед за тобой",
            "I came ashore after you"),
        (ShipStatus.WaitWater, "ship.status.wait.water",
            "Остаюсь на борту: ты в воде, а я за тобой вплавь не пойду",
            "Staying aboard: you are in the water and I do not swim after you"),
        (ShipStatus.WaitFar, "ship.status.wait.far",
            "Остаюсь на борту: ты ушёл от корабля слишком далеко",
            "Staying aboard: you went too far from the ship"),
        (ShipStatus.WaitMoving, "ship.status.wait.moving",
            "Остаюсь на борту: корабль ещё движется, сходить с него опасно",
            "Staying aboard: the ship is still moving, leaving it is unsafe"),
        (ShipStatus.WaitNoExit, "ship.status.wait.noexit",
            "Остаюсь на борту: к берегу не пройти, а плыть далеко или нет сил",
            "Staying aboard: no way to the shore on foot, and the swim is too long or I lack the stamina"),
        (ShipStatus.WaitOtherShip, "ship.status.wait.othership",
            "Остаюсь на борту: ты перешёл на другой корабль",
            "Staying aboard: you stepped onto another ship"),
        (ShipStatus.LeaveBridge, "ship.status.leave.bridge",
            "Перепрыгиваю на причал или берег вслед за тобой",
            "Jumping from the ship onto the pier or the shore after you"),
        (ShipStatus.LeaveSwim, "ship.status.leave.swim",
            "Спрыгиваю с корабля и плыву к берегу вслед за тобой",
            "Jumping off the ship and swimming to the shore after you"),
        (ShipStatus.WaitAttempts, "ship.status.wait.attempts",
            "Остаюсь на борту: сойти на берег не удалось, повторять не буду. Позови меня снова командой",
            "Staying aboard: I could not get ashore and will not repeat it. Call me again with a command"),
    };

    /// <summary>
    /// Reasons a boarding is refused before it starts. Each text tells the commander that the
    /// companion stays ashore or follows by land.
    /// </summary>
    private static readonly (ShipBoardVerdict v, string key, string ru, string en)[] Refusals =
    {
        (ShipBoardVerdict.ShipTooFast, "ship.reason.fast",
            "Корабль идёт слишком быстро: на ходу на борт не лезу, остаюсь на берегу и иду за тобой по суше",
            "The ship is moving too fast: I do not climb aboard underway, I stay ashore and follow by land"),
        (ShipBoardVerdict.TooFar, "ship.reason.far",
            "До корабля слишком далеко: на борт не иду, следую за тобой по суше",
            "The ship is too far away: I do not go aboard, I follow by land"),
        (ShipBoardVerdict.NoDeckPoint, "ship.reason.nodeck",
            "Не вижу на корабле надёжного места, где можно встать: на борт не иду",
            "I see no solid place to stand on the ship: I do not go aboard"),
        (ShipBoardVerdict.NoDryApproach, "ship.reason.noapproach",
            "К кораблю не подойти по суше: пришлось бы плыть. Вплавь на борт я не лезу, жду на берегу",
            "The ship cannot be reached on foot: I would have to swim. I do not swim aboard, I wait ashore"),
        (ShipBoardVerdict.TooHigh, "ship.reason.toohigh",
            "Борт слишком высоко или низко для моего прыжка: на борт не иду, жду на берегу",
            "The deck is too high or too low for my jump: I do not go aboard, I wait ashore"),
        (ShipBoardVerdict.Cooldown, "ship.reason.cooldown",
            "Я только что пытался подняться на борт и не смог: повторю не сразу, пока иду за тобой по суше",
            "I just tried to board and could not: I will not retry at once, I follow by land meanwhile"),
    };

    /// <summary>
    /// Only eight end reasons have a row. Ends such as Disembarked, ExitSwim, Cancelled, Danger,
    /// Dead or BadFacts have none, so EndKey returns "" for them and EndText never calls translate.
    /// </summary>
    private static readonly (ShipEnd v, string key, string ru, string en)[] Ends =
    {
        (ShipEnd.Timeout, "ship.end.timeout",
            "Не успел подняться на борт за отведённое время: на корабль не еду, иду за тобой по суше",
            "I could not get aboard in the allowed time: I do not ride, I follow by land"),
        (ShipEnd.NoProgress, "ship.end.noprogress",
            "Не могу приблизиться к кораблю: путь к нему не проходится. Телепорта вместо этого не делаю, иду за тобой по суше",
            "I cannot get closer to the ship: the way to it is blocked. I make no teleport instead, I follow by land"),
        (ShipEnd.ClimbFailed, "ship.end.climbfailed",
            "Прыжки на борт не удались: больше не пытаюсь, иду за тобой по суше",
            "My jumps aboard failed: I stop trying and follow by land"),
        (ShipEnd.DisembarkFailed, "ship.end.disembarkfailed",
            "Сойти с корабля за отведённое время не вышло: остаюсь на борту",
            "I could not get off the ship in the allowed time: I stay aboard"),
        (ShipEnd.Overboard, "ship.end.overboard",
            "Меня смыло с палубы: плыву к берегу сам, корабль не трогаю",
            "I was washed off the deck: I swim to shore on my own and leave the ship alone"),
        (ShipEnd.ShipTooFast, "ship.end.shiptoofast",
            "Корабль пошёл слишком быстро: на борт не лезу",
            "The ship started to move too fast: I do not climb aboard"),
        (ShipEnd.Swimming, "ship.end.swimming",
            "Оказался в воде: сначала выбираюсь на берег, потом думаю о корабле",
            "I ended up in the water: I get ashore first, then think about the ship"),
        (ShipEnd.Stale, "ship.end.stale",
            "Меня отвлекли: подъём на борт отменён",
            "I was distracted: the boarding is cancelled"),
    };

    /// <summary>
    /// Linear scan over the status rows. A status without a row yields "" rather than throwing.
    /// </summary>
    public static string Key(ShipStatus status)
    {
        // First match wins. Each status appears once, so the row order does not change the result.
        foreach (var e in Statuses) if (e.v == status) return e.key;
        return "";
    }

    /// <summary>
    /// Same search as Key, over the refusal table. An unlisted verdict gives "".
    /// </summary>
    public static string RefusalKey(ShipBoardVerdict verdict)
    {
        foreach (var e in Refusals) if (e.v == verdict) return e.key;
        return "";
    }

    /// <summary>
    /// Same search over the end table. See the note on Ends for which values come back empty.
    /// </summary>
    public static string EndKey(ShipEnd end)
    {
        foreach (var e in Ends) if (e.v == end) return e.key;
        return "";
    }

    /// <summary>
    /// translate receives (key, ru, en) and is called only when a row matches. For example,
    /// ShipStatus.Climb calls translate("ship.status.climb", the Russian text, "Climbing aboard"),
    /// and an English-only translate would return "Climbing aboard".
    /// </summary>
    public static string StatusText(ShipStatus status, Func<string, string, string, string> translate)
    {
        foreach (var e in Statuses) if (e.v == status) return translate(e.key, e.ru, e.en);
        // No row matched, so translate was not called and the caller gets an empty string to show.
        return "";
    }

    /// <summary>
    /// Same pattern as StatusText, over the refusal table.
    /// </summary>
    public static string RefusalText(ShipBoardVerdict verdict, Func<string, string, string, string> translate)
    {
        foreach (var e in Refusals) if (e.v == verdict) return translate(e.key, e.ru, e.en);
        return "";
    }

    /// <summary>
    /// Same pattern over the end table. A successful or cancelled end produces "" here.
    /// </summary>
    public static string EndText(ShipEnd end, Func<string, string, string, string> translate)
    {
        foreach (var e in Ends) if (e.v == end) return translate(e.key, e.ru, e.en);
        return "";
    }

    // What holding means in words, taken from the reason the session waits for so a name and a status cannot drift apart.
    public static ShipStatus StatusOf(ShipWait wait) => wait switch
    {
        ShipWait.CommanderInWater => ShipStatus.WaitWater,
        ShipWait.CommanderFar => ShipStatus.WaitFar,
        ShipWait.ShipMoving => ShipStatus.WaitMoving,
        ShipWait.AttemptsSpent => ShipStatus.WaitAttempts,
        ShipWait.NoDryExit => ShipStatus.WaitNoExit,
        ShipWait.CommanderOnOtherShip => ShipStatus.WaitOtherShip,
        _ => ShipStatus.Aboard,
    };

    // Leaving is one word whatever foot it will be set down on, the wording says which one only on a bridge or in the water, a plain walk has nothing to be surprised by.
    public static ShipStatus StatusOf(ShipAction action, ShipExitKind exit) => action switch
    {
        ShipAction.Leave or ShipAction.LeaveJump when exit == ShipExitKind.Bridge => ShipStatus.LeaveBridge,
        ShipAction.Leave or ShipAction.LeaveJump when exit == ShipExitKind.Swim => ShipStatus.LeaveSwim,
        _ => StatusOf(action),
    };

    // What is on foot now, the body only has a destination for a boarding, so the step is the honest trace of reading it back.
    public static ShipStatus StatusOf(ShipAction action) => action switch
    {
        ShipAction.Approach => ShipStatus.Approach,
        ShipAction.Climb or ShipAction.Jump => ShipStatus.Climb,
        ShipAction.Leave or ShipAction.LeaveJump => ShipStatus.Leave,
        _ => ShipStatus.Aboard,
    };

    /// <summary>
    /// Yields every key with both texts, in this order: the thirteen statuses, the six refusals,
    /// the eight ends, the prefix and idle pairs, then whatever ShipHelmGate.Texts yields.
    /// </summary>
    public static IEnumerable<(string key, string ru, string en)> Entries()
    {
        foreach (var e in Statuses) yield return (e.key, e.ru, e.en);
        foreach (var e in Refusals) yield return (e.key, e.ru, e.en);
        foreach (var e in Ends) yield return (e.key, e.ru, e.en);
        // These two pairs must match the literals in Answer, or the text registered for a key and
        // the fallback Answer passes could differ.
        yield return (WhyPrefixKey, "Про корабль:", "About the ship:");
        yield return (IdleKey, "На корабле не еду", "Not riding a ship");
        // Helm gate rows are passed through unchanged, so their keys must not clash with the ship
        // keys above.
        foreach (var e in ShipHelmGate.Texts()) yield return e;
    }

    public static string Answer(string lastReasonText, Func<string, string, string, string> translate)
    {
        // A single space joins prefix and reason; the prefix text already ends in its own colon.
        if (!string.IsNullOrEmpty(lastReasonText))
            return translate(WhyPrefixKey, "Про корабль:", "About the ship:") + " " + lastReasonText;
        // The full stop is added here, not stored in the idle text, so the registered entry has no
        // period.
        return translate(IdleKey, "На корабле не еду", "Not riding a ship") + ".";
    }
}
