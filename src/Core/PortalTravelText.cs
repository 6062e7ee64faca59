/*
 * Turns refusal reasons, route outcomes and walk outcomes into finished companion sentences taken
 * from one table of key, Russian and English rows. Every public path ends in Say. Say finds the
 * row, lets the caller's translate callback choose the locale text from it, and formats
 * placeholders only when arguments and a brace are present. Reason sentences are found by building
 * the key from the enum name. So a PortalTravelReason only has its own sentence when a row with
 * its lower-cased name exists; otherwise ForReason falls back to the invalid-facts sentence.
 */
using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// Every NPC-facing portal sentence, keyed by its translation key. The key,
/// the Russian default and the English default live here together and are
/// handed to the translate callback, which picks the text for the locale.
///
/// Placeholders are filled with the invariant culture, and a malformed
/// translated string falls back to its unformatted text.
/// </summary>
public static class PortalTravelText
{
    /// <summary>
    /// Rows are matched linearly by exact key, and a key listed twice resolves to its first row.
    /// Placeholders take whatever callers pass: a tag, a metre threshold, an item list or a biome
    /// note.
    /// </summary>
    private static readonly (string Key, string Ru, string En)[] Table =
    {
        ("portal.travel.accept.goto",
            "Иду к порталу «{0}».",
            "Walking to the portal \"{0}\"."),
        ("portal.travel.accept.goto.plain",
            "Иду к порталу.",
            "Walking to the portal."),
        ("portal.travel.accept.cross",
            "Иду в портал «{0}».",
            "Going into the portal \"{0}\"."),
        ("portal.travel.accept.cross.plain",
            "Иду в портал.",
            "Going into the portal."),
        ("portal.travel.accept.home",
            "Иду домой через портал «{0}»: сначала к нему, потом от выхода домой.",
            "Going home through the portal \"{0}\": to it first, then from its exit home."),
        ("portal.travel.accept.home.plain",
            "Иду домой через портал: сначала к нему, потом от выхода домой.",
            "Going home through a portal: to it first, then from its exit home."),
        ("portal.travel.cargo.far",
            "Через портал это не выйдет: несу то, что в него нельзя: {0}.",
            "A portal will not do here: I carry what cannot go through one: {0}."),
        ("portal.travel.cargo.walk",
            "Несу то, что в портал нельзя: {0} — иду пешком.",
            "I carry what cannot go through a portal: {0} - walking."),
        ("portal.travel.status.walk",
            "Иду к порталу «{0}»",
            "Walking to the portal \"{0}\""),
        ("portal.travel.status.walk.plain",
            "Иду к порталу",
            "Walking to the portal"),
        ("portal.travel.status.wait",
            "Стою у портала: жду загрузки выхода",
            "Standing at the portal: waiting for the exit to load"),
        ("portal.travel.status.cross",
            "Прохожу через портал",
            "Going through the portal"),
        ("portal.travel.status.after",
            "Прошёл через портал, иду дальше",
            "Through the portal, going on"),
        ("portal.travel.status.after.home",
            "Прошёл через портал, иду домой",
            "Through the portal, going home"),
        ("portal.travel.done.goto",
            "Я у портала «{0}». Остаюсь здесь.",
            "I am at the portal \"{0}\". I stay here."),
        ("portal.travel.done.goto.plain",
            "Я у портала. Остаюсь здесь.",
            "I am at the portal. I stay here."),
        ("portal.travel.done.cross",
            "Прошёл через портал. Остаюсь здесь и жду приказа.",
            "Through the portal. I stay here and wait for an order."),
        ("portal.travel.reason.noportalnear",
            "Рядом не вижу портала: подведи меня к нему или назови по имени («иди к порталу База»).",
            "I see no portal nearby: bring me to one or name it (\"go to the portal Base\")."),
        ("portal.travel.reason.tagunknown",
            "Портал «{0}» мне не знаком: рядом с ним я не бывал. Подойдём к нему вместе.",
            "I do not know a portal \"{0}\": I have not been near it. Let us walk to it together."),
        ("portal.travel.reason.tagtoofar",
            "Портал «{0}» дальше {1} м от меня: так далеко сам пешком не иду. Подойдём ближе.",
            "The portal \"{0}\" is more than {1} m from me: I do not walk that far on my own. Let us go closer."),
        ("portal.travel.reason.tagtoofar.plain",
            "Портал дальше {0} м от меня: так далеко сам пешком не иду. Подойдём ближе.",
            "The portal is more than {0} m from me: I do not walk that far on my own. Let us go closer."),
        ("portal.travel.reason.unpaired",
            "У этого портала нет парного выхода: пройти не могу.",
            "This portal has no paired exit: I cannot cross."),
        ("portal.travel.reason.worldblocked",
            "Правила мира сейчас запрещают порталы: через портал не иду.",
            "The world rules currently block portals: I do not cross."),
        ("portal.travel.reason.bossblocked",
            "Порталы закрыты из-за активного босса: через портал не иду.",
            "Portals are blocked by an active boss: I do not cross."),
        ("portal.travel.reason.cargo",
            "Несу то, что в портал нельзя: {0}. Пройти не могу, остаюсь на месте.",
            "I carry what cannot go through a portal: {0}. I cannot cross, I stay put."),
        ("portal.travel.reason.interval",
            "Я только что проходил через портал: между переходами нужна пауза. Повтори приказ чуть позже.",
            "I just crossed a portal: a pause is required between crossings. Repeat the order a little later."),
        ("portal.travel.reason.busy",
            "Предыдущий переход ещё не завершён: второй сразу не начинаю.",
            "My previous crossing is not finished yet: I do not start a second one at once."),
        ("portal.travel.reason.nopath",
            "К порталу нет подтверждённого пути: остаюсь на месте и жду.",
            "There is no confirmed path to the portal: I stay put and wait."),
        ("portal.travel.reason.stuck",
            "Застрял по дороге к порталу: остаюсь на месте. Помоги пройти или позови меня к себе.",
            "I got stuck on the way to the portal: I stay put. Help me past it or call me to you."),
        ("portal.travel.reason.timedout",
            "Дойти до портала за разумное время не вышло: остаюсь на месте и жду приказа.",
            "I could not reach the portal in a reasonable time: I stay put and wait for an order."),
        ("portal.travel.reason.danger",
            "По дороге к порталу стало опасно — готовлюсь отбиваться; повтори приказ, когда будет тихо.",
            "It got dangerous on the way to the portal: I am getting ready to fight back; repeat the order when it is quiet."),
        ("portal.travel.reason.exitnotloaded",
            "Другой конец портала не загружен (он далеко от тебя): сам через него не иду. Пойдём вместе («за мной») — последую за тобой через портал.",
            "The far end of the portal is not loaded (it is far from you): I do not go through on my own. Let us go together (\"follow me\") - I will follow you through the portal."),
        ("portal.travel.reason.crossingfailed",
            "Сам переход через портал не подтвердился: остаюсь на месте и повторять не буду.",
            "The crossing itself was not confirmed: I stay put and will not repeat it."),
        ("portal.travel.reason.persistence",
            "Не удалось надёжно сохранить моё состояние перед переходом: не иду, чтобы ничего не потерять.",
            "I could not save my state reliably before the crossing: I do not go so that nothing is lost."),
        ("portal.travel.reason.invalidfacts",
            "Данные о портале получились некорректными: не иду.",
            "The portal data came out invalid: I do not go."),
        ("portal.travel.reason.noknownportal",
            "Известной мне пары порталов для этого пути нет: пешком или вместе с тобой.",
            "I know no portal pair for this way: on foot or together with you."),
        ("portal.travel.reason.nousefulportal",
            "Через портал это не выйдет: ни одна известная мне пара не приближает к цели. Скажи «иди домой», если дом близко, — пойду пешком.",
            "A portal does not help here: no pair I know brings me closer. Say \"go home\" if home is near and I will walk."),
        ("portal.travel.reason.notready",
            "Сейчас не могу принять приказ: состояние или рюкзак ещё не готовы, либо ты далеко. Попробуй чуть позже.",
            "I cannot take the order right now: my state or pack is not ready, or you are too far. Try again in a moment."),
        ("portal.travel.reason.expired",
            "Приказ про портал устарел: с тех пор прошло слишком много времени. Остаюсь на месте; повтори, если он ещё нужен.",
            "The portal order is out of date: too much time has passed since it was given. I stay put; repeat it if it is still needed."),
        ("portal.travel.reason.biomeunready",
            "Через портал не иду. {0}",
            "I do not cross the portal. {0}"),
        ("portal.travel.biome.generic",
            "По ту сторону биом, к которому я не готов.",
            "The far side is a biome I am not equipped for."),
    };

    /// <summary>Every (key, ru, en) triple.</summary>
    public static IEnumerable<(string Key, string Ru, string En)> Entries() => Table;

    /// <summary>Lookup by key; an unknown key yields the key itself with empty
    /// defaults, never a NullReferenceException mid-sentence.</summary>
    private static (string Key, string Ru, string En) Find(string key)
    {
        foreach (var row in Table)
            if (row.Key == key) return row;
        // The fallback row has an empty Ru, which ForReason reads as the sign of an unregistered
        // reason.
        return (key, "", "");
    }

    /// <summary>
    /// The one lookup+format path. With no arguments, or no placeholder in the
    /// translated text, the text is returned verbatim; otherwise the arguments
    /// are formatted with the invariant culture.
    /// </summary>
    public static string Say(string key, Func<string, string, string, string> translate,
                             params object[] args)
    {
        var row = Find(key);
        // translate receives the key and both defaults. For a key missing from the table, both
        // defaults are empty strings.
        string text = translate(row.Key, row.Ru, row.En);
        // Text with no brace is returned as is even when arguments were given. For example,
        // "Walking to the portal." passed a tag comes back unchanged, and literal text never
        // reaches string.Format.
        if (args == null || args.Length == 0 || text.IndexOf('{') < 0)
            return text;
        // A FormatException here comes from a bad or out-of-range placeholder. For example, {1}
        // with only one argument makes the call return the text unformatted.
        try
        {
            // The invariant culture writes numbers such as a threshold of 2.5 with a dot in every
            // locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                 text, args);
        }
        catch (FormatException)
        {
            // A broken translated string must not lose the chat line.
            return text;
        }
    }

    /// <summary>
    /// Tag-bearing sentences whose plain ("none") variant has its own key:
    /// when the tag is empty the <paramref name="group"/>+".plain" entry is
    /// used with no arguments. A non-empty tag takes the group key with the
    /// tag as the first placeholder.
    /// </summary>
    public static string SayTagged(string group, string tag,
                                   Func<string, string, string, string> translate)
    {
        // The emptiness test runs on the normalized tag, but the tag is passed on only trimmed.
        // With the English default, group portal.travel.accept.goto and tag " Base " give: Walking
        // to the portal "Base".
        return string.IsNullOrWhiteSpace(PortalTags.Normalize(tag))
            ? Say(group + ".plain", translate)
            : Say(group, translate, tag.Trim());
    }

    /// <summary>
    /// For example, ExitNotLoaded gives portal.travel.reason.exitnotloaded. A table row only
    /// matches when its suffix equals the enum name lower-cased.
    /// </summary>
    public static string KeyFor(PortalTravelReason reason)
        => "portal.travel.reason." + reason.ToString().ToLowerInvariant();

    /// <summary>
    /// The familiar's answer to a refusal in the caller's language.
    /// <paramref name="item"/> is a concrete blocker name for the cargo line,
    /// or the biome note for the biome line.
    /// </summary>
    public static string ForReason(PortalTravelReason reason, string item,
                                   Func<string, string, string, string> translate,
                                   params object[] extra)
    {
        // These reasons yield an empty string, meaning there is nothing to say.
        if (reason == PortalTravelReason.NewCommand ||
            reason == PortalTravelReason.NotExecutor ||
            reason == PortalTravelReason.None)
            return "";
        // The fallback test reads the Russian default, so a row with an empty Ru would also be
        // replaced by the InvalidFacts sentence.
        string key = KeyFor(reason);
        // Unregistered reason => the InvalidFacts sentence.
        if (Find(key).Ru.Length == 0)
            key = KeyFor(PortalTravelReason.InvalidFacts);
        // No-tag variant of the too-far refusal: extra[0] holds the tag and
        // extra[1] the threshold.
        if (reason == PortalTravelReason.TagTooFar && extra != null &&
            extra.Length >= 2 && string.IsNullOrWhiteSpace(extra[0] as string))
        {
            // This uses KeyFor(reason) rather than key, with the threshold as the only argument.
            // For example, extra of "" and 150 gives "The portal is more than 150 m from me...". A
            // non-empty tag goes on to the general path with both values.
            return Say(KeyFor(reason) + ".plain", translate, extra[1]);
        }
        if (reason == PortalTravelReason.BiomeUnready)
        {
            // An empty note is replaced by the generic biome sentence, which is itself passed
            // through Say and translate before being inserted into the refusal.
            return Say(key, translate, string.IsNullOrWhiteSpace(item)
                ? Say("portal.travel.biome.generic", translate) : item.Trim());
        }
        if (reason == PortalTravelReason.Cargo)
        {
            // An empty item list becomes the portal.item.generic text. That key has no row in this
            // table, so it is looked up directly through translate with its own defaults.
            return Say(key, translate,
                string.IsNullOrWhiteSpace(item)
                    ? translate("portal.item.generic",
                        "вещи, которые нельзя телепортировать",
                        "items that cannot be teleported")
                    : item.Trim());
        }
        // Pass the placeholders through; missing ones leave the text unformatted.
        return Say(key, translate, extra ?? Array.Empty<object>());
    }

    /// <summary>The onward-walk cargo line, which names the carried blockers.</summary>
    public static string CargoWalk(string items,
                                   Func<string, string, string, string> translate)
        => Say("portal.travel.cargo.walk", translate,
               string.IsNullOrWhiteSpace(items)
                   ? translate("portal.item.generic",
                       "вещи, которые нельзя телепортировать",
                       "items that cannot be teleported")
                   : items.Trim());

    /// <summary>The far-away cargo line: the locale-correct sentence from the
    /// table whose {0} carries the blocker names — never a concatenation.</summary>
    public static string CargoFar(string items,
                                  Func<string, string, string, string> translate)
        => Say("portal.travel.cargo.far", translate,
               string.IsNullOrWhiteSpace(items)
                   ? translate("portal.item.generic",
                       "вещи, которые нельзя телепортировать",
                       "items that cannot be teleported")
                   : items.Trim());

    /// <summary>
    /// Maps planner refusals onto travel reasons so that ForReason can phrase them. NoUsefulPortal
    /// and NotShorter share one sentence, and any other value falls back to InvalidFacts.
    /// </summary>
    public static PortalTravelReason ReasonOf(PortalRouteReason route)
    {
        switch (route)
        {
            case PortalRouteReason.NoPortalKnown:    return PortalTravelReason.NoKnownPortal;
            case PortalRouteReason.NoUsefulPortal:
            case PortalRouteReason.NotShorter:       return PortalTravelReason.NoUsefulPortal;
            // An unreachable entry is reported with the ordinary no-path sentence.
            case PortalRouteReason.NoReachableEntry: return PortalTravelReason.NoPath;
            case PortalRouteReason.ExitNotLoaded:    return PortalTravelReason.ExitNotLoaded;
            case PortalRouteReason.WorldBlocked:     return PortalTravelReason.WorldBlocked;
            case PortalRouteReason.BossBlocked:      return PortalTravelReason.BossBlocked;
            case PortalRouteReason.Cargo:            return PortalTravelReason.Cargo;
            case PortalRouteReason.Interval:         return PortalTravelReason.Interval;
            default:                                 return PortalTravelReason.InvalidFacts;
        }
    }

    /// <summary>
    /// Maps how a home walk ended onto a reason. Outcomes not listed give None, for which ForReason
    /// returns an empty string.
    /// </summary>
    public static PortalTravelReason ReasonOf(HomeWalkOutcome outcome)
    {
        switch (outcome)
        {
            case HomeWalkOutcome.NoPath:   return PortalTravelReason.NoPath;
            // Stuck and TimedOut each have their own row, matched through KeyFor.
            case HomeWalkOutcome.Stuck:    return PortalTravelReason.Stuck;
            case HomeWalkOutcome.TimedOut: return PortalTravelReason.TimedOut;
            case HomeWalkOutcome.Danger:   return PortalTravelReason.Danger;
            default:                       return PortalTravelReason.None;
        }
    }
}
