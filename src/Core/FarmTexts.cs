/*
 * Holds every farm message as a keyed pair of Russian and English templates and turns them into
 * finished sentences. The All table is indexed once by key; Ru, En and TryGet read that index,
 * while Refusal and Summary take a caller-supplied lookup from key to template, so the caller
 * picks the language. RefusalKey maps a FarmRefusal value onto its farm.refuse.* key. Summary
 * composes one report line for a finished FarmRun from several templates: a reason, a body chosen
 * by outcome and order kind, and an optional note about returning to the work place.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>Keyed Russian/English farm strings.</summary>
public static class FarmTexts
{
    /// <summary>
    /// One message: the lookup key and the same text in two languages. Both strings are format
    /// templates filled with the same arguments, so a placeholder such as {0} must mean the same
    /// value in Ru and En.
    /// </summary>
    public readonly struct Entry
    {
        public readonly string Key;
        public readonly string Ru;
        public readonly string En;
        /// <summary>
        /// Positional order is key, Russian, English, and every row of All relies on it.
        /// </summary>
        public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
    }

    /// <summary>
    /// Source table for Index. A farm.refuse.* row is reached through RefusalKey, so its suffix has
    /// to equal a lowercased FarmRefusal name. Some rows are fragments meant to be appended to
    /// another message, such as farm.order.harvest.foreign, farm.status.last and
    /// farm.result.harvest.growing, which begin with a space or "; ". Placeholder counts vary from
    /// row to row; farm.status.idle, for instance, needs nine arguments, {0} to {8}.
    /// </summary>
    public static readonly Entry[] All = {
        new("farm.grant.ok", "Хорошо: веду огород здесь, радиус {0} м. Сажаю и собираю только тут и только когда скажешь («посади семена», «собери урожай»). Чужое не трогаю. Землю возделай сам: я её не готовлю.", "Fine: I tend a garden here, radius {0} m. I plant and pick only here and only when you tell me (\"plant seeds\", \"harvest the crops\"). I leave other people's plants alone. Cultivate the soil yourself: I do not prepare it."),
        new("farm.grant.same", "Огород уже выдан на этом месте: радиус {0} м, мои посадки сохранены.", "The garden is already handed over here: radius {0} m, my plantings are kept."),
        new("farm.grant.reopen", "Хорошо: снова веду огород здесь, радиус {0} м; мои прежние посадки ({1}) сохранены.", "Fine: I tend the garden here again, radius {0} m; my earlier plants ({1}) are kept."),
        new("farm.grant.moved", "Хорошо: новый огород здесь, радиус {0} м. Прежние посадки остаются в мире нетронутыми, но я их больше не веду.", "Fine: a new garden here, radius {0} m. The earlier plants stay untouched in the world, but I no longer tend them."),
        new("farm.close.ok", "Огород закрыт. Посаженное остаётся в мире нетронутым; новых посадок и сбора не будет, пока не разрешишь снова.", "The garden is closed. What was planted stays untouched in the world; no planting or picking until you allow it again."),
        new("farm.close.none", "Огород мне не выдавался: закрывать нечего.", "No garden was handed over to me: nothing to close."),
        new("farm.foreign.on", "Хорошо: на огороде могу собирать и чужие созревшие культуры из списка игры, не только свои посадки. Сажать по-прежнему буду только сам.", "Fine: on the garden I may also pick other people's ripe crops of the game's crop list, not only my own plants. I still plant only by myself."),
        new("farm.foreign.off", "Хорошо: собираю только то, что посадил я сам.", "Fine: I pick only what I planted myself."),
        new("farm.order.plant", "Иду сажать: {0}, до {1} шт. Каждое растение — одно настоящее семя из моего рюкзака на возделанной земле участка.", "Heading out to plant: {0}, up to {1}. Each plant costs one real seed from my pack, on cultivated soil of the plot."),
        new("farm.order.harvest", "Иду собирать созревший урожай своих посадок на участке{0}. Считаю только то, что реально оказалось в рюкзаке.", "Heading out to pick the ripe crops I planted on the plot{0}. I count only what really ends up in my pack."),
        new("farm.order.harvest.foreign", " (и чужие культуры: ты разрешил)", " (and other people's crops: you allowed it)"),
        new("farm.grant.soil", "Возделанных точек на участке сейчас: {0} из {1} (проверка сеткой 1,5 м).", "Cultivated sample points on the plot right now: {0} of {1} (1.5 m grid)."),
        new("farm.state.unsaved", "Запись огорода не сохранилась; ничего не изменено.", "The garden record was not saved; nothing changed."),
        new("farm.state.corrupt", "Запись огорода повреждена, исходные данные оставлены нетронутыми: {0}", "The garden record is damaged; the original data is left untouched: {0}"),
        new("farm.status.progress", "посажено {0}, собрано культур {1} ({2} ед.)", "planted {0}, picked crops {1} ({2} units)"),
        new("farm.crop.any", "любые семена", "any seeds"),
        new("farm.phase.planting", "сажаю", "planting"),
        new("farm.phase.harvesting", "собираю урожай", "picking the harvest"),
        new("farm.phase.returning", "возвращаюсь к месту работы", "returning to my work place"),
        new("farm.status.none", "Огорода у меня нет: скажи «можешь вести огород здесь» (можно с радиусом: «в радиусе 8 м»), и я буду сажать и собирать только на этом участке.", "I have no garden: say \"you may tend a garden here\" (optionally \"within 8 m\") and I will plant and pick only on that plot."),
        new("farm.status.idle", "Огород: радиус {0} м, мои посадки {1} из {2} (растут {3}, созрели {4}); за всё время посажено {5}, собрано {6} ед. Чужие культуры: {7}.{8}", "Garden: radius {0} m, my plants {1} of {2} ({3} growing, {4} ripe); planted {5} and picked {6} units in total. Other people's crops: {7}.{8}"),
        new("farm.status.closed", "Огород закрыт; в моём списке {0} посадок, они остаются нетронутыми. Скажи «можешь вести огород здесь», чтобы выдать участок снова.", "The garden is closed; my list holds {0} plants and they stay untouched. Say \"you may tend a garden here\" to hand the plot over again."),
        new("farm.status.active", "Огород: {0}; посажено {1} из {2}, собрано культур {3} ({4} ед.).", "Garden: {0}; planted {1} of {2}, picked {3} crops ({4} units)."),
        new("farm.status.last", " Последнее поручение: {0}", " Last order: {0}"),
        new("farm.status.faulted", " Проверка посадки не сошлась; сажать я не буду, пока ты не скажешь «закрой огород» и не выдашь участок заново.", " The planting check did not add up; I will not plant until you say \"close the garden\" and hand the plot over again."),
        new("farm.status.pending", " Незавершённая посадка проверяется по рюкзаку и миру.", " An unfinished planting is being checked against my pack and the world."),
        new("farm.yes", "разрешены", "allowed"),
        new("farm.no", "не разрешены", "not allowed"),
        new("farm.result.plant.complete", "посадил {0} из {1}, по одному семени из рюкзака (осталось {2} шт.)", "planted {0} of {1}, one spent seed each ({2} left)"),
        new("farm.result.plant.partial", "посадил {0} из {1}; дальше не смог: {2}", "planted {0} of {1}; could not go on: {2}"),
        new("farm.result.plant.nothing", "ничего не посадил: {0}", "planted nothing: {0}"),
        new("farm.result.harvest.complete", "собрал {0} культур, в рюкзак реально легло {1} ед.{2}", "picked {0} crops, {1} units really landed in my pack{2}"),
        new("farm.result.harvest.growing", "; ещё растёт: {0}", "; still growing: {0}"),
        new("farm.result.harvest.partial", "собрал {0} культур ({1} ед.); остальное не смог: {2}", "picked {0} crops ({1} units); could not take the rest: {2}"),
        new("farm.result.harvest.nothing", "ничего не собрал: {0}", "picked nothing: {0}"),
        new("farm.result.aborted", "поручение прервано ({0}); сделано: посажено {1}, собрано культур {2}", "order interrupted ({0}); done: planted {1}, picked crops {2}"),
        new("farm.result.timeout", "время поручения вышло; сделано: посажено {0}, собрано культур {1}", "the order ran out of time; done: planted {0}, picked crops {1}"),
        new("farm.result.fault", "проверка не сошлась ({0}); дальше огородом не занимаюсь, пока ты не проверишь", "the check did not add up ({0}); I stop the garden work until you have looked"),
        new("farm.result.returned", "вернулся к месту работы", "back at the work place"),
        new("farm.result.not_returned", "к месту работы вернуться не успел", "did not get back to the work place in time"),
        new("farm.memory", "Огород: {0}", "Garden: {0}"),
        new("farm.refuse.notready", "сейчас не получится, подожди немного и повтори", "that is not possible right now: wait a moment and try again"),
        new("farm.refuse.noplot", "участок не выдан: скажи «можешь вести огород здесь»", "no plot handed over: say \"you may tend a garden here\""),
        new("farm.refuse.danger", "сейчас не до этого: рядом опасно, я в воде или в бою, или мне надо перевести дух", "not now: there is danger nearby, I am in the water or in a fight, or I need to catch my breath"),
        new("farm.refuse.wrongmode", "в этом режиме огородом не занимаюсь (стройка, разведка, отступление или хозяйственное поручение)", "I do not work the garden in this mode (building, scouting, retreat or a storage task)"),
        new("farm.refuse.busy", "я уже занят огородом: дождись конца или скажи «стой»", "I am already busy with the garden: wait until I finish or say stop"),
        new("farm.refuse.faulted", "прошлая проверка не сошлась: огород остановлен до «закрой огород» и новой выдачи участка", "the last check did not add up: the garden is stopped until \"close the garden\" and a new handover"),
        new("farm.refuse.noseeds", "в рюкзаке нет подходящих семян: положи мне семена или клубни (морковь, репа, лук, ячмень, лён), сам я их не делаю", "no suitable seeds in my pack: give me seeds or tubers (carrot, turnip, onion, barley, flax), I do not make them myself"),
        new("farm.refuse.unknownseed", "такой культуры в игре нет или её нельзя сажать на огороде (деревья и лозы не сажаю)", "no such crop in the game or it cannot be grown on the garden (I do not plant trees or vines)"),
        new("farm.refuse.seednotknown", "ты ещё не знаешь эти семена, и игра не даст их посадить: подбери хотя бы одно такое семя и повтори", "you do not know these seeds yet, and the game will not let me plant them until you do: put one such seed in your own pack and try again"),
        new("farm.refuse.notool", "в рюкзаке нет культиватора: без него сажать нельзя. Положи его мне на вкладке инвентаря", "no cultivator in my pack: planting needs it. Give it to me on the inventory tab"),
        new("farm.refuse.toolworn", "культиватор сломан: нужен ремонт", "the cultivator is worn out: it needs repair"),
        new("farm.refuse.nostamina", "не хватает сил", "not enough stamina"),
        new("farm.refuse.noground", "под участком не нашёл твёрдой земли", "no solid ground at the spot"),
        new("farm.refuse.outofplot", "точка вне огорода", "the spot is outside the garden"),
        new("farm.refuse.nobuild", "здесь запрещено строить", "building is forbidden here"),
        new("farm.refuse.ward", "участок под защитой чужого оберега", "the plot is under someone else's ward"),
        new("farm.refuse.water", "на участке вода", "there is water on the plot"),
        new("farm.refuse.wrongbiome", "эта культура не растёт в местном биоме", "this crop does not grow in the local biome"),
        new("farm.refuse.nocultivated", "на участке нет возделанной земли: возделай её культиватором сам, землю я не готовлю", "there is no cultivated soil on the plot: cultivate it yourself, I do not prepare soil"),
        new("farm.refuse.toohotorcold", "здесь слишком жарко или холодно для этой культуры", "too hot or too cold here for this crop"),
        new("farm.refuse.nosun", "над участком крыша или кроны: растению не хватит света", "a roof or branches overhead: the plant would get no sun"),
        new("farm.refuse.nospace", "нет свободного места между растениями", "no free space between plants"),
        new("farm.refuse.plotfull", "список моих посадок полон ({0})", "my plant list is full ({0})"),
        new("farm.refuse.nopath", "до этой точки не дойти: слишком далеко или что-то мешает", "I cannot get to that spot: it is too far or something is in the way"),
        new("farm.refuse.nocrops", "на участке нет моих посадок для сбора", "no plants of mine to pick on the plot"),
        new("farm.refuse.notripe", "ещё ничего не созрело", "nothing is ripe yet"),
        new("farm.refuse.capacity", "урожай не помещается: рюкзак полон или слишком тяжёл", "the yield does not fit: my pack is full or too heavy"),
        new("farm.refuse.pickrefused", "игра не отдала урожай (источник изменился или недоступен)", "the game did not give the yield (the source changed or is unavailable)"),
        new("farm.refuse.placerefused", "игра не дала поставить растение в этой точке", "the game would not let me place a plant at that spot"),
        new("farm.refuse.budget", "предел за одно поручение", "limit per order reached"),
        new("farm.refuse.loop", "слишком много неудачных попыток: повтор не запускаю", "too many failed attempts: no repeat"),
        new("farm.refuse.interrupted", "обстановка поменялась", "things changed"),
        new("farm.refuse.timeout", "время вышло", "time ran out"),
        new("farm.refuse.badradius", "радиус огорода — от {0} до {1} м", "the garden radius is {0} to {1} m"),
        new("farm.refuse.badamount", "сажать можно от 1 до {0} растений за раз", "plant 1 to {0} at a time"),
        new("farm.refuse.toofarfromplayer", "участок выдаётся там, где мы стоим: подойди ко мне", "the plot is handed over where we stand: come to me"),
        new("farm.refuse.zonenotloaded", "эта местность сейчас не загружена", "this area is not loaded right now"),
        new("farm.refuse.toosteep", "склон слишком крутой для посадки", "the slope is too steep to plant"),
        new("farm.refuse.plottoofar", "огород слишком далеко от меня: сначала подойдём к нему", "the garden is too far from me: let us walk to it first"),
        new("farm.refuse.night", "сейчас ночь: огородом занимаюсь днём, начну с рассветом", "it is night: I work the garden by day and will start at dawn"),
        new("farm.refuse.none", "причина не названа", "no reason given"),
    };

    /// <summary>
    /// Built when the class is first used. ToDictionary throws on a repeated key, so a duplicate
    /// row in All fails type initialization and makes every member of FarmTexts unusable. The
    /// ordinal comparer makes lookups exact and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Entry> Index =
        All.ToDictionary(e => e.Key, StringComparer.Ordinal);

    /// <summary>
    /// Hands back the raw, unformatted Entry so the caller can pick a language; returns false and a
    /// default Entry when the key is unknown.
    /// </summary>
    public static bool TryGet(string key, out Entry entry) => Index.TryGetValue(key, out entry);

    /// <summary>
    /// Builds the key from the enum member's name, lowercased with the invariant culture so the
    /// result does not depend on the machine's locale. Example: FarmRefusal.PlotFull becomes
    /// farm.refuse.plotfull. A member with no matching row yields a key that Index does not hold.
    /// </summary>
    public static string RefusalKey(FarmRefusal refusal) =>
        "farm.refuse." + refusal.ToString().ToLowerInvariant();

    /// <summary>
    /// Formats the Russian template with the invariant culture, so a radius of 7.5 prints as 7.5 on
    /// any system. An unknown key comes back as the key itself, unformatted, which makes a missing
    /// row visible in the output. A known template given fewer arguments than it has placeholders
    /// makes string.Format throw FormatException, and nothing here catches it.
    /// </summary>
    public static string Ru(string key, params object[] args) =>
        Index.TryGetValue(key, out var e) ? string.Format(CultureInfo.InvariantCulture, e.Ru, args) : key;

    /// <summary>
    /// English counterpart of Ru, with the same fallback to the bare key and the same
    /// FormatException when too few arguments are given.
    /// </summary>
    public static string En(string key, params object[] args) =>
        Index.TryGetValue(key, out var e) ? string.Format(CultureInfo.InvariantCulture, e.En, args) : key;

    /// <summary>
    /// Resolves a refusal through the caller's template lookup, so the language, and what an
    /// unknown key turns into, depend on that delegate rather than on Index.
    /// </summary>
    public static string Refusal(FarmRefusal refusal, Func<string, string> template, params object[] args)
    {
        // The delegate receives the derived key, for example farm.refuse.plotfull.
        var text = template(RefusalKey(refusal));
        // With no arguments the text is returned as is, so any braces stay literal:
        // farm.refuse.plotfull with no count reads "my plant list is full ({0})". If formatting
        // fails, for example because the template expects more arguments than were given, the
        // unformatted text is returned instead of throwing.
        try { return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args); }
        catch (FormatException) { return text; }
    }

    /// <summary>Full outcome line for a memory or a status reply.</summary>
    public static string Summary(FarmRun run, int seedsLeft, Func<string, string> template)
    {
        // Formats as tolerantly as Refusal, but always runs string.Format, even with no arguments.
        // In that case a template with placeholders throws and the method falls back to the raw
        // text. On that fallback, template is called a second time for the same key.
        string Message(string key, params object[] args)
        {
            try { return string.Format(CultureInfo.InvariantCulture, template(key), args); }
            catch (FormatException) { return template(key); }
        }

        // Reason text used by the partial, nothing, aborted and fault messages. PlotFull is the
        // only refusal given an argument, the plant-list limit of 24, which gives "my plant list
        // is full (24)". SoilDetail is appended in parentheses for every outcome except Complete.
        // It must not be null, because its Length is read.
        var reason = Refusal(run.Reason, template, run.Reason == FarmRefusal.PlotFull ? new object[] { 24 } : Array.Empty<object>())
                     + (run.SoilDetail.Length > 0 && run.Outcome != FarmOutcome.Complete ? " (" + run.SoilDetail + ")" : "");
        // The return note is added only when the order needs a return and the run did not end in
        // Fault or Aborted, so TimedOut and Partial runs still get it. Example: Returned true
        // yields "; back at the work place".
        var tail = run.Order.NeedsReturn && run.Outcome is not FarmOutcome.Fault and not FarmOutcome.Aborted
            ? "; " + Message(run.Returned ? "farm.result.returned" : "farm.result.not_returned")
            : "";

        // Aborted, TimedOut and Fault are matched first, so they apply to both order kinds. After
        // that, Plant orders choose the complete, partial or nothing message by outcome, and every
        // other order kind gets the harvest messages. Any outcome other than Complete or Partial
        // falls to the nothing message. For a complete harvest, the third argument is a suffix
        // built from the still-growing and replanted notes, each added only when its count is
        // above zero. Example: 3 crops, 6 units and 2 growing give "picked 3 crops, 6 units really
        // landed in my pack; still growing: 2".
        var body = run.Outcome switch
        {
            FarmOutcome.Aborted => Message("farm.result.aborted", reason, run.Planted, run.CropsPicked),
            FarmOutcome.TimedOut => Message("farm.result.timeout", run.Planted, run.CropsPicked),
            FarmOutcome.Fault => Message("farm.result.fault", reason),
            _ when run.Order.Kind == FarmOrderKind.Plant => run.Outcome == FarmOutcome.Complete
                ? Message("farm.result.plant.complete", run.Planted, run.Order.Amount, seedsLeft)
                : run.Outcome == FarmOutcome.Partial
                    ? Message("farm.result.plant.partial", run.Planted, run.Order.Amount, reason)
                    : Message("farm.result.plant.nothing", reason),
            _ => run.Outcome == FarmOutcome.Complete
                ? Message("farm.result.harvest.complete", run.CropsPicked, run.HarvestedUnits,
                    (run.Growing > 0 ? Message("farm.result.harvest.growing", run.Growing) : "")
                    + (run.Replanted > 0 ? Message("farm.result.replanted", run.Replanted) : ""))
                : run.Outcome == FarmOutcome.Partial
                    ? Message("farm.result.harvest.partial", run.CropsPicked, run.HarvestedUnits, reason)
                    : Message("farm.result.harvest.nothing", reason),
        };
        // The farm.result templates have no closing period of their own, so one is added after the
        // optional return note. Example: a complete plant order with Planted 5, Amount 5,
        // seedsLeft 3 and a successful return reads "planted 5 of 5, one spent seed each (3 left);
        // back at the work place."
        return body + tail + ".";
    }
}
