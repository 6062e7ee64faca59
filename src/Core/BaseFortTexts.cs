/*
 * Holds the fortification messages as keyed pairs of Russian and English text, and builds the
 * offer and refusal sentences from a BaseFortPlan. The key helpers turn enum values into table
 * keys. Refusal and Proposal pass those keys through the caller's function t and fill the
 * placeholders through Safe. Costs, missing items and gaps are sorted before they are joined, so
 * one plan always gives the same text, and every number is written with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Every line the fortification talk ever says, in Russian and English. A format that fails
    /// falls back to its raw text.
    /// </summary>
    public static class BaseFortTexts
    {
        /// <summary>
        /// One message: its lookup key and the same text in both languages.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Key, Ru, En;
            public Entry(string key, string ru, string en) { Key = key; Ru = ru; En = en; }
        }

        /// <summary>
        /// Keys must be unique, because Index is built from this array with ToDictionary, which
        /// throws on a duplicate key.
        /// </summary>
        public static readonly Entry[] All =
        {
            new Entry("fort.proposal",
                "План ограды вокруг базы: {0}, прямоугольник {1}×{2} м вокруг {3} построек, ворота с {4} стороны, частей {5}. Нужно: {6}.",
                "Plan of a wall around the base: {0}, a {1}×{2} m rectangle around {3} pieces, the gate on the {4} side, {5} pieces. Needs: {6}."),
            new Entry("fort.confirm",
                " Пока ничего не потрачено и не поставлено. Подтверди: «подтверждаю стройку».",
                " Nothing has been spent or placed yet. Confirm with: \"confirm building\"."),
            new Entry("fort.style.stakewall", "частокол", "a stake wall"),
            new Entry("fort.style.sharpstakes", "кольцо острых кольев", "a ring of sharpened stakes"),
            new Entry("fort.style.stone", "каменная стена в два ряда", "a two-course stone wall"),
            new Entry("fort.side.south", "южной", "south"),
            new Entry("fort.side.east", "восточной", "east"),
            new Entry("fort.side.north", "северной", "north"),
            new Entry("fort.side.west", "западной", "west"),
            new Entry("fort.covered", " Уже стоящую стену на {0} участках не трогаю.", " The wall already standing on {0} stretches stays as it is."),
            new Entry("fort.gaps", " Пропускаю участков: {0} ({1}) — закрой их сам или скажи, что делать.",
                " Stretches left open: {0} ({1}) — close them yourself or tell me what to do."),
            new Entry("fort.gap.water", "вода", "water"),
            new Entry("fort.gap.steep", "крутой склон", "steep slope"),
            new Entry("fort.gap.blocked", "камень или дерево на линии", "a rock or a tree in the line"),
            new Entry("fort.gap.nostation", "вне радиуса верстака", "out of the workbench's range"),
            new Entry("fort.gap.noground", "нет земли", "no ground"),
            new Entry("fort.gap.rights", "чужой охранный камень", "someone else's ward"),
            new Entry("fort.gap.passage", "чужая дверь или портал", "someone else's door or portal"),
            new Entry("fort.missing", " Не хватает: {0}. Принеси или скажи собрать.",
                " Missing: {0}. Bring it or tell me to gather it."),
            new Entry("fort.ditch", " Ров снаружи я спланировал ({0} точек), но копать его пока не умею — это сделаешь ты киркой.",
                " I planned a ditch outside ({0} points), but I cannot dig it yet — that is pickaxe work for you."),

            new Entry("fort.refuse.invalid", "Не понял, где база: ничего не спланировано.", "I could not tell where the base is: nothing planned."),
            new Entry("fort.refuse.nobase", "Рядом не вижу твоих построек — нечего огораживать. Встань у базы и скажи ещё раз.",
                "I see none of your buildings nearby — nothing to fence. Stand by the base and say it again."),
            new Entry("fort.refuse.toolarge", "База слишком большая для одной ограды ({0}). Огради её частями.",
                "The base is too large for one wall ({0}). Fence it in parts."),
            new Entry("fort.refuse.norights", "Часть периметра под чужим охранным камнем ({0} участков) — там строить нельзя.",
                "Part of the perimeter is under someone else's ward ({0} stretches) — no building there."),
            new Entry("fort.refuse.unknown", "Я не знаю, как ставить «{0}» — этой постройки нет в известных рецептах.",
                "I do not know how to place \"{0}\" — it is not among the known recipes."),
            new Entry("fort.refuse.nostonecutter", "Каменную стену без камнереза не поставить: камнереза у базы нет. Могу поставить частокол.",
                "A stone wall needs a stonecutter and there is none at the base. I can put up a stake wall."),
            new Entry("fort.refuse.nogate", "Не нашёл ровного места под ворота ни с одной стороны — без ворот ограда запрёт базу.",
                "I found no level place for a gate on any side — without a gate the wall would lock the base."),
            new Entry("fort.refuse.walled", "База уже обнесена стеной: новая не нужна.", "The base already has a wall: no new one is needed."),
            new Entry("fort.refuse.gaps", "Слишком много участков периметра не построить ({0}): {1}. Такая ограда не защитит.",
                "Too many stretches of the perimeter cannot be built ({0}): {1}. Such a wall would not protect."),
            new Entry("fort.refuse.nowall", "На периметре не осталось места для стены.", "No place for a wall is left on the perimeter."),
            new Entry("fort.refuse.busy", "Сначала закончу или отменю текущую стройку.", "I will first finish or cancel the current building."),
            new Entry("fort.refuse.disabled", "Ограждать базу сейчас не могу: строитель недоступен.", "I cannot fence the base now: the builder is not available.")
        };

        /// <summary>
        /// Built once when the type is first used; a duplicate key in All would make that first use
        /// fail with a type initialization error.
        /// </summary>
        private static readonly Dictionary<string, Entry> Index = All.ToDictionary(e => e.Key, StringComparer.Ordinal);

        /// <summary>
        /// Returns false for an unknown key, and entry is then the default struct with null texts.
        /// </summary>
        public static bool TryGet(string key, out Entry entry) => Index.TryGetValue(key, out entry);

        /// <summary>
        /// Any style other than Stone and SharpStakes falls back to the stake wall text.
        /// </summary>
        public static string StyleKey(BaseFortStyle style) =>
            style == BaseFortStyle.Stone ? "fort.style.stone"
                : (style == BaseFortStyle.SharpStakes ? "fort.style.sharpstakes" : "fort.style.stakewall");
        /// <summary>
        /// South is also the fallback, so any value other than West, North or East reads as south.
        /// </summary>
        public static string SideKey(ArchSide side) =>
            side == ArchSide.West ? "fort.side.west"
                : (side == ArchSide.North ? "fort.side.north"
                : (side == ArchSide.East ? "fort.side.east" : "fort.side.south"));
        /// <summary>
        /// NoGround and any unlisted gap value share the no-ground text.
        /// </summary>
        public static string GapKey(BaseFortGap gap) => gap switch
        {
            BaseFortGap.Water => "fort.gap.water",
            BaseFortGap.Steep => "fort.gap.steep",
            BaseFortGap.Blocked => "fort.gap.blocked",
            BaseFortGap.NoStation => "fort.gap.nostation",
            BaseFortGap.Rights => "fort.gap.rights",
            BaseFortGap.Passage => "fort.gap.passage",
            _ => "fort.gap.noground"
        };

        /// <summary>
        /// Any refusal value not listed here gets the generic invalid text.
        /// </summary>
        public static string RefusalKey(BaseFortRefusal refusal) => refusal switch
        {
            BaseFortRefusal.NoBase => "fort.refuse.nobase",
            BaseFortRefusal.BaseTooLarge => "fort.refuse.toolarge",
            BaseFortRefusal.NoRights => "fort.refuse.norights",
            BaseFortRefusal.UnknownPiece => "fort.refuse.unknown",
            BaseFortRefusal.NoStonecutter => "fort.refuse.nostonecutter",
            BaseFortRefusal.NoGate => "fort.refuse.nogate",
            BaseFortRefusal.AlreadyWalled => "fort.refuse.walled",
            BaseFortRefusal.TooManyGaps => "fort.refuse.gaps",
            BaseFortRefusal.NoWallLeft => "fort.refuse.nowall",
            _ => "fort.refuse.invalid"
        };

        /// <summary>
        /// Formats with the invariant culture; if the text has a placeholder beyond the given
        /// arguments, such as {1} with one argument, or a stray brace, the raw text comes back with
        /// its placeholders unfilled instead of throwing.
        /// </summary>
        static string Safe(string format, params object[] args)
        {
            try { return string.Format(CultureInfo.InvariantCulture, format, args); }
            catch (FormatException) { return format; }
        }

        /// <summary>
        /// Keeps at most one decimal and drops a trailing zero, with a point as separator: 12f
        /// gives "12", 12.34f gives "12.3".
        /// </summary>
        static string N(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Orders gaps by the enum's numeric value and writes each as its text and count; if t
        /// returns the English text, a Steep gap of 3 reads "steep slope 3".
        /// </summary>
        static string GapList(BaseFortPlan plan, Func<string, string> t) =>
            string.Join(", ", plan.Gaps.OrderBy(g => (byte)g.Key)
                .Select(g => t(GapKey(g.Key)) + " " + g.Value.ToString(CultureInfo.InvariantCulture)));

        /// <summary>
        /// Only the refusals whose texts hold placeholders get formatted; the rest are returned as
        /// t gives them.
        /// </summary>
        public static string Refusal(BaseFortPlan plan, Func<string, string> t)
        {
            switch (plan.Refusal)
            {
                case BaseFortRefusal.TooManyGaps:
                    // Detail fills {0} and the gap list fills {1}.
                    return Safe(t("fort.refuse.gaps"), plan.Detail, GapList(plan, t));
                case BaseFortRefusal.BaseTooLarge:
                case BaseFortRefusal.NoRights:
                case BaseFortRefusal.UnknownPiece:
                    // These three texts take plan.Detail as their only argument.
                    return Safe(t(RefusalKey(plan.Refusal)), plan.Detail);
                default:
                    // The texts reached here have no placeholders, so they skip Safe.
                    return t(RefusalKey(plan.Refusal));
            }
        }

        /// <summary>The whole offer, said once before anything is spent.</summary>
        public static string Proposal(BaseFortPlan plan, int pieces, Func<string, string> t,
            Func<string, string> itemName = null)
        {
            // Without itemName the raw cost keys are printed.
            string item(string s) => itemName != null ? itemName(s) : s;
            // Ordinal order by key keeps the list stable, so Stone 10 and Wood 40 always come out
            // as "Stone 10, Wood 40".
            string cost = string.Join(", ", plan.Cost.OrderBy(c => c.Key, StringComparer.Ordinal)
                .Select(c => item(c.Key) + " " + c.Value.ToString(CultureInfo.InvariantCulture)));
            var sb = new StringBuilder();
            // Arguments follow the placeholder order: style, width, depth, base pieces, gate side,
            // the pieces count passed in, and the cost or "-" when there is none.
            sb.Append(Safe(t("fort.proposal"), t(StyleKey(plan.Style)),
                N(plan.WidthMetres), N(plan.DepthMetres), plan.BasePieces, t(SideKey(plan.GateSide)),
                pieces, cost.Length > 0 ? cost : "-"));
            // Each optional text below starts with a space in the table, so the appended sentences
            // join without extra separators.
            if (plan.CoveredSlots > 0)
                sb.Append(Safe(t("fort.covered"), plan.CoveredSlots));
            if (plan.GapSlots > 0)
                sb.Append(Safe(t("fort.gaps"), plan.GapSlots, GapList(plan, t)));
            // Missing items are sorted and named the same way as the cost.
            if (plan.Missing.Count > 0)
                sb.Append(Safe(t("fort.missing"), string.Join(", ",
                    plan.Missing.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => item(c.Key) + " " + c.Value.ToString(CultureInfo.InvariantCulture)))));
            if (plan.Ditch != null)
                sb.Append(Safe(t("fort.ditch"), plan.Ditch.Points.Count));
            // The confirmation request always comes last.
            sb.Append(t("fort.confirm"));
            return sb.ToString();
        }
    }
}
