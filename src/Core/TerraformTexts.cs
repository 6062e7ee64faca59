/*
 * Holds the bilingual sentence table for ground work and turns a finished or stopped run into one
 * chat line built from it. All is the authored list; ByKey indexes it once by ordinal key, and
 * ToDictionary throws during static setup if two entries share a key. Callers pass a function t
 * that maps a key to the sentence in the current language; refusal reasons become keys through
 * TerraformRefusals.Key. Summary picks a template by outcome and then by order kind, fills it
 * through Format, and appends the skipped-spots and return clauses. Sides formats an area's side
 * lengths for the order sentences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core;
/// <summary>
/// The words of the ground-work move, in the same two-language shape the rest of the module uses.
/// No Unity and no game type.
/// </summary>
public static class TerraformTexts
{
    /// <summary>One authored sentence, both languages, the way Texts.One reads its dictionary.</summary>
    public readonly struct Entry
    {
        /// <summary>
        /// The lookup key matched ordinally by ByKey, so case and spelling must match exactly.
        /// </summary>
        public readonly string Key;
        /// <summary>
        /// The Russian sentence; placeholders like {0} must line up with the arguments the En text
        /// takes for the same key.
        /// </summary>
        public readonly string Ru;
        public readonly string En;
        /// <summary>
        /// Stores the three strings as given, with no null checks or trimming.
        /// </summary>
        public Entry(string key, string ru, string en)
        {
            Key = key;
            Ru = ru;
            En = en;
        }
    }

    /// <summary>
    /// Keys the companion may put into one of its own messages about ground work, the refusals
    /// included. A companion may refuse a step; it may not throw.
    /// </summary>
    public static readonly Entry[] All =
    {
        new Entry("terraform.order.level",
            "Иду выравнивать землю: участок {0}×{1} м, не больше {2} ударов мотыгой.{3} Работаю настоящей мотыгой из рюкзака; постройки, чужие обереги, воду и запретные зоны не трогаю.",
            "Going to level the ground: a {0}x{1} m spot, at most {2} hoe strokes.{3} I work with the real hoe from my pack; I leave buildings, other people's wards, water and no-build zones alone."),
        new Entry("terraform.order.till",
            "Иду вспахивать участок {0}×{1} м пропашником, не больше {2} ударов.{3} Если земля круче допустимого, сначала выровняю её мотыгой.",
            "Going to till a {0}x{1} m plot with the cultivator, at most {2} strokes.{3} If the ground is steeper than allowed I level it with the hoe first."),
        new Entry("terraform.order.path",
            "Иду прокладывать тропу мотыгой: {0} м, не больше {1} ударов.",
            "Going to lay a dirt path with the hoe: {0} m, at most {1} strokes."),
        new Entry("terraform.order.chain",
            "Сначала готовлю землю под грядки, потом сажаю.",
            "First I prepare the soil for the beds, then I plant."),
        new Entry("terraform.order.shrunk",
            " Участок уменьшен до {0}×{0} м: так задано в настройке [Terraform] MaxArea.",
            " The spot was cut down to {0}x{0} m: that is the [Terraform] MaxArea setting."),
        new Entry("terraform.order.nohoe",
            " Мотыги нет: землю не выравниваю, только пашу.",
            " I hold no hoe: I will not level the ground, only till it."),
        new Entry("terraform.order.plot",
            " Работаю на огороде, который ты выдал.",
            " I work on the garden plot you handed over."),
        new Entry("terraform.phase.level", "выравниваю землю", "levelling the ground"),
        new Entry("terraform.phase.till", "пашу", "tilling"),
        new Entry("terraform.phase.path", "кладу тропу", "laying a path"),
        new Entry("terraform.phase.returning", "возвращаюсь к месту работы", "returning to my work place"),
        new Entry("terraform.status.none",
            "Земляных работ у меня сейчас нет. Скажи «выровняй землю здесь», «вспаши участок» или «сделай грядки и посади морковь».",
            "I have no ground work now. Say \"level the ground here\", \"till the plot\" or \"make beds and plant carrots\"."),
        new Entry("terraform.status.active",
            "Земляные работы: {0}; ударов {1} из {2}, пропущено точек {3}.",
            "Ground work: {0}; strokes {1} of {2}, skipped spots {3}."),
        new Entry("terraform.status.last", " Последняя работа: {0}", " Last job: {0}"),
        new Entry("terraform.progress", "ударов {0}", "strokes {0}"),
        new Entry("terraform.result.level.complete",
            "выровнял землю: {0} ударов мотыгой, самый большой перепад до {1} м (был {2} м)",
            "levelled the ground: {0} hoe strokes, the largest deviation {1} m (was {2} m)"),
        new Entry("terraform.result.level.partial",
            "выровнял не всё: {0} ударов, перепад до {1} м; дальше не смог: {2}",
            "levelled only part: {0} strokes, deviation {1} m; could not go on: {2}"),
        new Entry("terraform.result.level.nothing", "ничего не выравнивал: {0}", "levelled nothing: {0}"),
        new Entry("terraform.result.till.complete",
            "вспахал участок: {0} ударов пропашником, возделано {1} из {2} контрольных точек{3}",
            "tilled the plot: {0} cultivator strokes, {1} of {2} sample points read as cultivated{3}"),
        new Entry("terraform.result.till.partial",
            "вспахал часть: {0} ударов, возделано {1} из {2} контрольных точек{3}; дальше не смог: {4}",
            "tilled part: {0} strokes, {1} of {2} sample points cultivated{3}; could not go on: {4}"),
        new Entry("terraform.result.till.nothing", "ничего не вспахал: {0}", "tilled nothing: {0}"),
        new Entry("terraform.result.till.levelled", "; сначала выровнял землю ({0} ударов)", "; levelled the ground first ({0} strokes)"),
        new Entry("terraform.result.till.nohoe", "; без мотыги землю не выравнивал", "; no hoe, so the ground was not levelled"),
        new Entry("terraform.result.till.steep", "; склон слишком крут для мотыги, не выравнивал",
            "; the slope is too steep for the hoe, not levelled"),
        new Entry("terraform.result.path.complete", "проложил тропу: {0} ударов мотыгой", "laid the path: {0} hoe strokes"),
        new Entry("terraform.result.path.partial", "проложил часть тропы: {0} ударов; дальше не смог: {1}",
            "laid part of the path: {0} strokes; could not go on: {1}"),
        new Entry("terraform.result.path.nothing", "тропу не проложил: {0}", "laid no path: {0}"),
        new Entry("terraform.result.aborted", "работа прервана ({0}); сделано ударов: {1}", "work interrupted ({0}); strokes done: {1}"),
        new Entry("terraform.result.timeout", "время работы вышло; сделано ударов: {0}", "the work ran out of time; strokes done: {0}"),
        new Entry("terraform.result.fault", "сверка не сошлась ({0}); земляные работы остановлены",
            "the check did not add up ({0}); ground work stopped"),
        new Entry("terraform.result.skipped", "; пропущено точек: {0} ({1})", "; skipped spots: {0} ({1})"),
        new Entry("terraform.result.returned", "вернулся к месту работы", "back at the work place"),
        new Entry("terraform.result.not_returned", "к месту работы вернуться не успел", "did not get back to the work place in time"),
        new Entry("terraform.memory", "Земляные работы: {0}", "Ground work: {0}"),
        new Entry("terraform.refuse.notready", "хозяйство или журнал имущества сейчас не готовы", "the module or the inventory journal is not ready"),
        new Entry("terraform.refuse.disabled", "земляные работы выключены в настройках ([Terraform] Enabled)", "ground work is switched off in the settings ([Terraform] Enabled)"),
        new Entry("terraform.refuse.danger", "рядом опасность или мне нужно восстановиться", "there is danger nearby or I need to recover"),
        new Entry("terraform.refuse.wrongmode", "в этом режиме земляными работами не занимаюсь (стройка, разведка, отступление или хозяйственное поручение)",
            "I do not do ground work in this mode (building, scouting, retreat or an economy job)"),
        new Entry("terraform.refuse.busy", "земляная работа уже идёт", "a ground job is already under way"),
        new Entry("terraform.refuse.night", "ночью землю не копаю: работаю днём", "I do not dig at night: I work by day"),
        new Entry("terraform.refuse.notool", "в рюкзаке нет нужного инструмента (мотыги для выравнивания и тропы, пропашника для вспашки): положи его мне на вкладке инвентаря или скажи «создай мотыгу» / «создай пропашник» (по обычным правилам создания)",
            "no suitable tool in my pack (a hoe for levelling and paths, a cultivator for tilling): put it into my inventory tab or say \"craft a hoe\" / \"craft a cultivator\" (the usual crafting rules)"),
        new Entry("terraform.refuse.toolworn", "инструмент сломан: нужен ремонт", "the tool is worn out: it needs repair"),
        new Entry("terraform.refuse.nostamina", "не хватает сил", "not enough stamina"),
        new Entry("terraform.refuse.noground", "не нашёл здесь твёрдой земли", "no solid ground here"),
        new Entry("terraform.refuse.zonenotloaded", "эта местность ещё не прогружена", "this area is not loaded yet"),
        new Entry("terraform.refuse.nobuild", "здесь запрещено строить", "building is forbidden here"),
        new Entry("terraform.refuse.ward", "участок под защитой чужого оберега", "the spot is under someone else's ward"),
        new Entry("terraform.refuse.water", "на участке вода", "there is water on the spot"),
        new Entry("terraform.refuse.piece", "рядом постройка: рядом с ней землю не трогаю", "a building piece is close: I do not touch the ground next to it"),
        new Entry("terraform.refuse.commander", "ты стоишь на этом месте: рядом с тобой не работаю", "you stand there: I do not work next to you"),
        new Entry("terraform.refuse.toosteep", "склон слишком крут для мотыги (нужна «поднять землю», а это камень, которого я не трачу)",
            "the slope is too steep for the hoe (it would need raise ground, which costs stone I do not spend)"),
        new Entry("terraform.refuse.toofar", "место слишком далеко от тебя", "the spot is too far from you"),
        new Entry("terraform.refuse.nopath", "до точки не дойти", "cannot walk to the spot"),
        new Entry("terraform.refuse.budget", "достигнут предел ударов на одно поручение ([Terraform] MaxStepsPerOrder)", "the stroke limit of one order was reached ([Terraform] MaxStepsPerOrder)"),
        new Entry("terraform.refuse.timeout", "время поручения вышло", "the order ran out of time"),
        new Entry("terraform.refuse.interrupted", "поручение прервано", "the order was interrupted"),
        new Entry("terraform.refuse.nothingtodo", "делать нечего: земля уже подходит", "nothing to do: the ground is already fine"),
        new Entry("terraform.refuse.toolarge", "участок больше допустимого", "the spot is larger than allowed"),
        new Entry("terraform.refuse.fault", "сверка не сошлась", "the check did not add up"),
        new Entry("terraform.refuse.noplot", "огород не выдан: скажи «можешь вести огород здесь» или назови участок словами «вспаши участок»",
            "no garden plot handed over: say \"you may tend a garden here\" or just \"till the plot\""),
        new Entry("terraform.refuse.badpath", "тропа: нужно, чтобы я стоял в начале, а ты — в конце, не дальше {0} м",
            "path: I must stand at the start and you at the end, at most {0} m apart"),
        new Entry("terraform.refuse.toofarplayer", "подойди ближе: участок выбирается там, где я стою", "come closer: the spot is chosen where I stand"),
        new Entry("terraform.refuse.nostone", "нет камня для «поднять землю»", "no stone for raise ground"),
        new Entry("terraform.refuse.nostation", "рядом нет верстака для «поднять землю»", "no workbench near for raise ground"),
        new Entry("terraform.phase.raise", "поднимаю землю", "raising the ground"),
        new Entry("terraform.result.fill.complete",
            "засыпал ров: поднял землю {0} раз (камня потрачено {1}), выровнял {2} раз; яма была {3} м, осталась {4} м",
            "filled the ditch: raised the ground {0} times (stone spent {1}), levelled {2} times; the hollow was {3} m, now {4} m"),
        new Entry("terraform.result.fill.partial",
            "засыпал ров не полностью: поднял землю {0} раз (камня потрачено {1}), выровнял {2} раз; яма была {3} м, осталась {4} м; дальше не смог: {5}",
            "filled the ditch only partly: raised the ground {0} times (stone spent {1}), levelled {2} times; the hollow was {3} m, now {4} m; could not go on: {5}"),
        new Entry("terraform.result.fill.nothing", "ров не засыпал: {0}", "did not fill the ditch: {0}")
    };

    /// <summary>All ground-work entries by key.</summary>
    static readonly Dictionary<string, Entry> ByKey = All.ToDictionary(e => e.Key, StringComparer.Ordinal);

    /// <summary>Looks a key up in the ground-work dictionaries only.</summary>
    public static bool TryGet(string key, out Entry entry) => ByKey.TryGetValue(key, out entry);

    /// <summary>The user's sentence for a refused step, in the current language.</summary>
    public static string RefusalText(TerraformRefusal r, Func<string, string> t) => t(TerraformRefusals.Key(r));

    /// <summary>
    /// Invariant culture with up to two decimals and trailing zeros dropped: 4.9f gives "4.9", 6f
    /// gives "6", 2.345f gives "2.35" or "2.34" depending on float rounding.
    /// </summary>
    static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Always two decimals so deviations and depths read alike, e.g. 0.3f gives "0.30"; NaN, a
    /// value never measured, is shown as "?" instead of "NaN".
    /// </summary>
    static string Dev(float v) => float.IsNaN(v) ? "?" : v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>The trailing how-many-spots-were-passed clause; empty when none were.</summary>
    static string Skips(TerraformRun run, Func<string, string> t)
    {
        // With no skipped spots the clause is empty, so nothing is appended to the summary.
        if (run.Skipped == 0) return "";
        // The refusal that Dominant reports names the reason in brackets; None is shown as "-".
        var d = run.Dominant();
        // Fills {0} with the skip count and {1} with the reason, e.g. 2 and "there is water on the
        // spot" gives "; skipped spots: 2 (there is water on the spot)".
        return string.Format(CultureInfo.InvariantCulture, t("terraform.result.skipped"),
            run.Skipped, d == TerraformRefusal.None ? "-" : t(TerraformRefusals.Key(d)));
    }

    /// <summary>The chat line that reports a finished (or stopped) ground job.</summary>
    public static string Summary(TerraformRun run, Func<string, string> t)
    {
        // Translated once up front and used by every branch below that names a reason; None turns
        // into "-" so the sentence still reads.
        string reason = run.Reason == TerraformRefusal.None ? "-" : t(TerraformRefusals.Key(run.Reason));
        string core;
        switch (run.Outcome)
        {
            // An aborted run reports the reason and the total strokes placed, not the
            // kind-specific detail.
            case TerraformOutcome.Aborted:
                core = Format(t("terraform.result.aborted"), reason, run.Placed);
                break;
            // A timeout reports only the strokes done; the reason is not shown.
            case TerraformOutcome.TimedOut:
                core = Format(t("terraform.result.timeout"), run.Placed);
                break;
            // A fault reports only the reason; no stroke count.
            case TerraformOutcome.Fault:
                core = Format(t("terraform.result.fault"), reason);
                break;
            // Complete and Partial get their own sentence per kind; any other outcome falls
            // through to that kind's "nothing" sentence with the reason.
            default:
                // Levelling shows the largest deviation after and before, e.g. 14 strokes, 0.12 m
                // left, 0.85 m before.
                if (run.Order.Kind == TerraformOpKind.Level)
                    core = run.Outcome == TerraformOutcome.Complete
                        ? Format(t("terraform.result.level.complete"), run.LevelPlaced, Dev(run.DeviationAfter), Dev(run.DeviationBefore))
                        : run.Outcome == TerraformOutcome.Partial
                            ? Format(t("terraform.result.level.partial"), run.LevelPlaced, Dev(run.DeviationAfter), reason)
                            : Format(t("terraform.result.level.nothing"), reason);
                else if (run.Order.Kind == TerraformOpKind.Path)
                    core = run.Outcome == TerraformOutcome.Complete
                        ? Format(t("terraform.result.path.complete"), run.PathPlaced)
                        : run.Outcome == TerraformOutcome.Partial
                            ? Format(t("terraform.result.path.partial"), run.PathPlaced, reason)
                            : Format(t("terraform.result.path.nothing"), reason);
                else
                {
                    // The extra clause for a till run: strokes spent levelling first win over the
                    // no-hoe note, which wins over the too-steep note; with none of these it is
                    // empty. LevelPlaced 3 gives "; levelled the ground first (3 strokes)".
                    string levelled = run.LevelPlaced > 0 ? Format(t("terraform.result.till.levelled"), run.LevelPlaced)
                        : run.LevelSkippedNoTool ? t("terraform.result.till.nohoe")
                        : run.LevelSkippedSteep ? t("terraform.result.till.steep") : "";
                    // Any order kind that is not Level or Path is reported as tilling; the
                    // levelled clause goes into {3}, after the cultivated sample count, e.g. 12
                    // strokes, 9 of 10 points.
                    core = run.Outcome == TerraformOutcome.Complete
                        ? Format(t("terraform.result.till.complete"), run.TillPlaced, run.CultivatedAfter, run.SoilPoints, levelled)
                        : run.Outcome == TerraformOutcome.Partial
                            ? Format(t("terraform.result.till.partial"), run.TillPlaced, run.CultivatedAfter, run.SoilPoints, levelled, reason)
                            : Format(t("terraform.result.till.nothing"), reason);
                }
                break;
        }
        // The skipped-spots clause is added for Complete, Partial, TimedOut and nothing runs, but
        // not for Aborted or Fault.
        if (run.Outcome != TerraformOutcome.Aborted && run.Outcome != TerraformOutcome.Fault) core += Skips(run, t);
        // The return clause is added only when the order asked the companion to go back to its
        // work place, with the same two outcomes left out.
        if (run.Order.NeedsReturn && run.Outcome != TerraformOutcome.Aborted && run.Outcome != TerraformOutcome.Fault)
            core += "; " + t(run.Returned ? "terraform.result.returned" : "terraform.result.not_returned");
        // Example: a partial path of 5 strokes that stopped on an unreachable spot, with 2 skips,
        // ends as "laid part of the path: 5 strokes; could not go on: cannot walk to the spot;
        // skipped spots: 2 (...); back at the work place".
        return core;
    }

    /// <summary>The chat line for the filling of a ditch.</summary>
    public static string Summary(TerraformFillRun run, Func<string, string> t)
    {
        // Same reason handling as the other Summary; a fill run never gets the skipped-spots or
        // return clauses.
        string reason = run.Reason == TerraformRefusal.None ? "-" : t(TerraformRefusals.Key(run.Reason));
        // Aborted wins over every other case and reports the reason and strokes placed.
        if (run.Outcome == TerraformOutcome.Aborted) return Format(t("terraform.result.aborted"), reason, run.Placed);
        // A timeout that placed nothing gets the plain timeout sentence; one that placed strokes
        // goes on to the partial sentence below.
        if (run.Outcome == TerraformOutcome.TimedOut && run.Placed == 0) return Format(t("terraform.result.timeout"), run.Placed);
        // Fault reports only the reason, as in the other Summary.
        if (run.Outcome == TerraformOutcome.Fault) return Format(t("terraform.result.fault"), reason);
        // Complete reports raises, stone spent, levelling strokes and the hollow's depth before
        // and after, e.g. 4 raises, 4 stone, 6 levels, 1.20 m down to 0.05 m.
        if (run.Outcome == TerraformOutcome.Complete)
            return Format(t("terraform.result.fill.complete"), run.RaisePlaced, run.StoneSpent, run.LevelPlaced, Dev(run.DepthBefore), Dev(run.DepthAfter));
        // Partial and a timeout that did some work share the partial sentence, whose {5} names the
        // reason.
        if (run.Outcome == TerraformOutcome.Partial || run.Outcome == TerraformOutcome.TimedOut)
            return Format(t("terraform.result.fill.partial"), run.RaisePlaced, run.StoneSpent, run.LevelPlaced, Dev(run.DepthBefore), Dev(run.DepthAfter), reason);
        // Any remaining outcome reports that nothing was filled, with the reason.
        return Format(t("terraform.result.fill.nothing"), reason);
    }

    /// <summary>A translated sentence, or the raw string if the format does not fit (never crash on a bad translation).</summary>
    static string Format(string key, params object[] args)
    {
        // Invariant culture keeps the decimal dot in every language; if a template's placeholders
        // do not fit the arguments, e.g. it names {5} with only three given, the unfilled template
        // is returned instead of throwing.
        try { return string.Format(CultureInfo.InvariantCulture, key, args); }
        catch (FormatException) { return key; }
    }

    /// <summary>
    /// Fills the side-length placeholders of an order sentence, each side rounded to a tenth of a metre,
    /// and returns both sides joined as one text.
    /// </summary>
    public static string Sides(TerraformArea area, out string sidesA, out string sidesB)
    {
        // Half-extent doubled and rounded to a tenth before formatting: HalfX 2.47 gives 4.94,
        // then 4.9 and "4.9"; HalfX 3 gives "6". Math.Round here rounds exact halves to the even
        // digit.
        sidesA = N((float)Math.Round(area.HalfX * 2.0, 1));
        sidesB = N((float)Math.Round(area.HalfZ * 2.0, 1));
        // The two out values fill the order sentence's {0} and {1} separately; the joined return
        // uses a plain "x".
        return sidesA + "x" + sidesB;
    }
}
