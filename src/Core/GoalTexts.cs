/*
 * Turns a resolved goal plan into short player-facing text in Russian or English: a summary for
 * chat and log, a refusal that explains why a goal cannot be planned, one-line step phrases and a
 * progress status line. Every item name goes through the caller's name lookup wrapped by Safe,
 * which falls back to TraderCatalog.Display and then to the raw id. Summary and Refusal both
 * branch on GoalPlan.Status. Summary lists stock found by walking plan.Root, raw totals, the first
 * steps via Action and the trip count; Refusal ranks blockers with RankForText and renders them
 * with Chain and Reason. Results are cut by Clip to MaximumSummary or MaximumLine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Тексты плана (русские и английские) — короткий свод для чата/лога и строка хода. Ни одного технического кода (ResolverBlock, GoalStepKind, сырых id) в сводке и в строке хода быть не должно. Числа — ровно N() (InvariantCulture).
    /// </summary>
    public static class GoalTexts
    {
        /// <summary>Предельная длина свода в чате/логе.</summary>
        public const int MaximumSummary = 320;

        /// <summary>Предельная длина строки хода/статуса.</summary>
        public const int MaximumLine = 200;

        /// <summary>Число для речи — ТОЛЬКО InvariantCulture, в любой локали.</summary>
        private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>Имя вещи в кавычках: «ёлочки» для русского, прямые кавычки для английского.</summary>
        private static string Q(Func<string, string> name, string id, bool english = false)
        {
            // The quotes are added even when Safe returns an empty string, so a null or empty id
            // yields empty quotes ("" or «») rather than nothing.
            return english ? "\"" + Safe(name, id) + "\"" : "«" + Safe(name, id) + "»";
        }

        private static string Safe(Func<string, string> name, string id)
        {
            // The check runs before the lookup is called, so the name delegate never receives a
            // null or empty id.
            if (string.IsNullOrEmpty(id)) return "";
            // A lookup that throws takes the same fallback as one that returns nothing, so a
            // faulty name delegate does not break text building.
            try
            {
                // пустое имя или само id — не имя: берём имя из каталога торговца, иначе id.
                string text = name(id);
                // A lookup result counts as a real name only if it is non-empty and differs from
                // the id. For example, if name("X") returns "X", the trader catalog display name
                // is used, and if that is null the id itself is returned.
                return !string.IsNullOrEmpty(text) && text != id ? text : TraderCatalog.Display(id, true) ?? id;
            }
            catch (Exception) { return TraderCatalog.Display(id, true) ?? id; }
        }

        private static string Clip(string text, int max)
        {
            // The result is never longer than max: a 325-character text with max 320 keeps its
            // first 319 characters and gains "…", for exactly 320. Shorter or equal texts pass
            // through unchanged.
            return text.Length > max ? text.Substring(0, max - 1) + "…" : text;
        }

        /// <summary>
        /// Renders a biome bit mask as at most two names joined by "/". Flags of 0, or flags with
        /// none of the listed bits, give an empty string.
        /// </summary>
        public static string Biome(int flags, bool english = false)
        {
            var parts = new List<string>();
            // The array fixes both which bits are read and their order, so bits outside this list
            // are ignored and the first two matches win.
            foreach (KbBiome bit in new[] { KbBiome.Meadows, KbBiome.BlackForest, KbBiome.Swamp, KbBiome.Mountain, KbBiome.Plains, KbBiome.Mistlands, KbBiome.AshLands, KbBiome.DeepNorth, KbBiome.Ocean })
            {
                // The enum member name, such as "BlackForest", is exactly what BiomeName switches
                // on.
                if ((flags & (int)bit) != 0) parts.Add(BiomeName(bit.ToString(), english));
            }
            // With Meadows, Swamp and Plains all set, only "Meadows/Swamp" (or "Луга/Болото") is
            // produced, because Take(2) drops the rest.
            return string.Join("/", parts.Take(2));
        }

        /// <summary>
        /// Maps an enum-style biome id to its display name. Unknown ids come back unchanged and
        /// null becomes an empty string, so the result is never null.
        /// </summary>
        public static string BiomeName(string id, bool english = false)
        {
            if (english)
            {
                switch (id)
                {
                    case "Meadows": return "Meadows";
                    case "BlackForest": return "Black Forest";
                    case "Swamp": return "Swamp";
                    case "Mountain": return "Mountains";
                    case "Plains": return "Plains";
                    case "Mistlands": return "Mistlands";
                    case "AshLands": return "Ashlands";
                    case "DeepNorth": return "Deep North";
                    case "Ocean": return "Ocean";
                    default: return id ?? "";
                }
            }
            switch (id)
            {
                case "Meadows": return "Луга";
                case "BlackForest": return "Чёрный лес";
                case "Swamp": return "Болото";
                case "Mountain": return "Горы";
                case "Plains": return "Равнины";
                case "Mistlands": return "Туманные земли";
                case "AshLands": return "Пепельные земли";
                case "DeepNorth": return "Глубокий север";
                case "Ocean": return "Океан";
                default: return id ?? "";
            }
        }

        /// <summary>
        /// Picks the goal's display form by GoalKind. Only Level and Amount above 1 add a number,
        /// so station level 1 and amount 1 read as the bare quoted name.
        /// </summary>
        public static string GoalName(GoalRequest goal, Func<string, string> name, bool english = false)
        {
            switch (goal.Kind)
            {
                case GoalKind.StationLevel:
                    // Level 3 gives «X» уровня 3, or "X" level 3 in English.
                    return Q(name, goal.Id, english) + (goal.Level > 1 ? (english ? " level " : " уровня ") + N(goal.Level) : "");
                case GoalKind.Structure:
                    // Structures take their name from StructureName rather than Q, so the built-in
                    // structure words are used and the quotes are added here.
                    return english ? "\"" + StructureName(goal.Id, name, true) + "\"" : "«" + StructureName(goal.Id, name, false) + "»";
                default:
                    // Amount 5 gives 5× «X». Amounts of 1 or less, including 0 or negative values,
                    // show no count at all.
                    return (goal.Amount > 1 ? N(goal.Amount) + "× " : "") + Q(name, goal.Id, english);
            }
        }

        /// <summary>Имя постройки по её id; незнакомый id — через игровое имя.</summary>
        public static string StructureName(string id, Func<string, string> name, bool english = false)
        {
            // Only the listed structure ids get fixed words. Any other id goes through Safe, so it
            // may come back as the game name, the trader catalog name or the id itself.
            if (english)
            {
                switch (id)
                {
                    case "house": return "house";
                    case "hall": return "longhouse";
                    case "workshop": return "workshop";
                    case "storehouse": return "storehouse";
                    case "shelter": return "shelter";
                    case "tower": return "tower";
                    case "fence": return "fence";
                    case "path": return "path";
                    case "dock": return "dock";
                    default: return Safe(name, id);
                }
            }
            switch (id)
            {
                case "house": return "дом";
                case "hall": return "длинный дом";
                case "workshop": return "мастерская";
                case "storehouse": return "склад";
                case "shelter": return "навес";
                case "tower": return "башня";
                case "fence": return "ограда";
                case "path": return "дорожка";
                case "dock": return "причал";
                default: return Safe(name, id);
            }
        }

        /// <summary>Одна строка «что делаю» — фраза без технического кода.</summary>
        public static string Action(GoalStep s, Func<string, string> name, bool english = false)
        {
            // The out variable receives the phrase when the Mistlands-specific text handles the
            // step.
            string via;
            // MistlandsTexts gets the first chance at every step, in either language, and is
            // handed the biome text already built (empty when the step has no biome bits). When it
            // returns true, its phrase replaces everything below.
            if (MistlandsTexts.TryAction(s, name, english, s.Biomes != 0 ? Biome(s.Biomes, english) : "", out via)) return via;
            // English phrases live in ActionEn. The Russian switch below is reached only for
            // Russian.
            if (english) return ActionEn(s, name);
            switch (s.Kind)
            {
                // The step kinds that carry a location append the biome in parentheses only when
                // Biomes is non-zero. Harvest, Trade, Craft and the remaining kinds never show a
                // biome.
                case GoalStepKind.TakeFromChest: return "беру из сундука " + N(s.Amount) + "× " + Q(name, s.Item);
                case GoalStepKind.FindPlace: return "ищу место " + Q(name, s.Subject) + (s.Biomes != 0 ? " (" + Biome(s.Biomes) + ")" : "");
                case GoalStepKind.Pickup: return "собираю с земли " + N(s.Amount) + "× " + Q(name, s.Item) + (s.Biomes != 0 ? " (" + Biome(s.Biomes) + ")" : "");
                case GoalStepKind.Chop: return "рублю деревья на " + N(s.Amount) + "× " + Q(name, s.Item) + (s.Biomes != 0 ? " (" + Biome(s.Biomes) + ")" : "");
                case GoalStepKind.Mine: return "добываю киркой " + N(s.Amount) + "× " + Q(name, s.Item) + (s.Biomes != 0 ? " (" + Biome(s.Biomes) + ")" : "");
                case GoalStepKind.Harvest: return "добываю " + N(s.Amount) + "× " + Q(name, s.Item);
                // Hunt counts with Runs rather than Amount and puts the biome after a comma inside
                // the same parentheses, as in (≈4 шт., Луга).
                case GoalStepKind.Hunt: return "иду охотиться на " + Q(name, s.Subject) + " (≈" + N(s.Runs) + " шт." + (s.Biomes != 0 ? ", " + Biome(s.Biomes) : "") + ")";
                case GoalStepKind.Fish: return "ловлю на удочку " + N(s.Amount) + "× " + Q(name, s.Item) + (s.Biomes != 0 ? " (" + Biome(s.Biomes) + ")" : "");
                // Loot names the first listed location when there is one, and otherwise falls back
                // to Subject.
                case GoalStepKind.Loot: return "иду в " + Q(name, s.Locations.Count > 0 ? s.Locations[0] : s.Subject) + " за " + Q(name, s.Item);
                case GoalStepKind.Trade: return "покупаю у торговца " + Q(name, s.Via) + " " + N(s.Amount) + "× " + Q(name, s.Item);
                case GoalStepKind.Sell:
                    // The coin gain is the per-item value times Amount, shown only when the value
                    // is positive. For example, a value of 60 and Amount 3 give (+180 монет).
                    int worth = TradeValuables.ValueOf(s.Item);
                    return "продаю торговцу " + Q(name, s.Via) + " " + N(s.Amount) + "× " + Q(name, s.Item)
                        + (worth > 0 ? " (+" + N(worth * s.Amount) + " монет)" : "");
                case GoalStepKind.FightBoss: return "вызываю и бью босса " + Q(name, s.Subject) + " ради " + Q(name, s.Item);
                case GoalStepKind.DepositHome: return "несу добытое домой и складываю";
                // The station part appears only when Via is non-empty, so a hand-made item reads
                // "делаю «X»" with no "на".
                case GoalStepKind.Craft: return "делаю " + (s.Amount > 1 ? N(s.Amount) + "× " : "") + Q(name, s.Item) + (s.Via.Length > 0 ? " на " + Q(name, s.Via) : "");
                case GoalStepKind.Convert: return "перерабатываю в " + Q(name, s.Via) + " на " + N(s.Amount) + "× " + Q(name, s.Item);
                case GoalStepKind.Build: return "строю " + (s.Amount > 1 ? N(s.Amount) + "× " : "") + Q(name, s.Item);
                case GoalStepKind.ClearSite: return "расчищаю участок: рублю " + N(s.Amount) + " деревьев";
                case GoalStepKind.BuildShelter: return "ставлю крышу над " + Q(name, s.Item) + " (без крыши станция не работает)";
                // Structure steps use StructureName with literal quotes instead of Q, matching
                // GoalName for structure goals.
                case GoalStepKind.BuildStructure: return "строю «" + StructureName(s.Item, name) + "»";
                // Step kinds without a phrase here come out as their enum member name.
                default: return s.Kind.ToString();
            }
        }

        /// <summary>Английские фразы шага — та же форма и те же подстановки, что у русских.</summary>
        private static string ActionEn(GoalStep s, Func<string, string> name)
        {
            // The biome suffix is computed once for the kinds that append it. Hunt builds its own
            // comma form, and Harvest, Loot, Trade, Sell and the build kinds ignore it.
            string where = s.Biomes != 0 ? " (" + Biome(s.Biomes, true) + ")" : "";
            switch (s.Kind)
            {
                case GoalStepKind.TakeFromChest: return "taking " + N(s.Amount) + "× " + Q(name, s.Item, true) + " from a chest";
                case GoalStepKind.FindPlace: return "looking for a place: " + Q(name, s.Subject, true) + where;
                case GoalStepKind.Pickup: return "picking up " + N(s.Amount) + "× " + Q(name, s.Item, true) + " from the ground" + where;
                case GoalStepKind.Chop: return "chopping trees for " + N(s.Amount) + "× " + Q(name, s.Item, true) + where;
                case GoalStepKind.Mine: return "mining " + N(s.Amount) + "× " + Q(name, s.Item, true) + " with a pickaxe" + where;
                case GoalStepKind.Harvest: return "gathering " + N(s.Amount) + "× " + Q(name, s.Item, true);
                case GoalStepKind.Hunt: return "going hunting " + Q(name, s.Subject, true) + " (≈" + N(s.Runs) + " kills" + (s.Biomes != 0 ? ", " + Biome(s.Biomes, true) : "") + ")";
                case GoalStepKind.Loot: return "going into " + Q(name, s.Locations.Count > 0 ? s.Locations[0] : s.Subject, true) + " for " + Q(name, s.Item, true);
                case GoalStepKind.Fish: return "fishing " + N(s.Amount) + "× " + Q(name, s.Item, true) + " with a rod" + where;
                // The English word order puts amount and item before the trader, unlike the
                // Russian phrase, which names the trader first.
                case GoalStepKind.Trade: return "buying " + N(s.Amount) + "× " + Q(name, s.Item, true) + " from the trader " + Q(name, s.Via, true);
                case GoalStepKind.Sell:
                    // Same coin estimate as in Russian: per-item value times Amount, shown only
                    // when positive.
                    int worth = TradeValuables.ValueOf(s.Item);
                    return "selling " + N(s.Amount) + "× " + Q(name, s.Item, true) + " to the trader " + Q(name, s.Via, true)
                        + (worth > 0 ? " (+" + N(worth * s.Amount) + " coins)" : "");
                case GoalStepKind.FightBoss: return "summoning and fighting the boss " + Q(name, s.Subject, true) + " for " + Q(name, s.Item, true);
                case GoalStepKind.DepositHome: return "carrying the gathered goods home and storing them";
                case GoalStepKind.Craft: return "making " + (s.Amount > 1 ? N(s.Amount) + "× " : "") + Q(name, s.Item, true) + (s.Via.Length > 0 ? " at " + Q(name, s.Via, true) : "");
                case GoalStepKind.Convert: return "processing at " + Q(name, s.Via, true) + " for " + N(s.Amount) + "× " + Q(name, s.Item, true);
                case GoalStepKind.Build: return "building " + (s.Amount > 1 ? N(s.Amount) + "× " : "") + Q(name, s.Item, true);
                case GoalStepKind.ClearSite: return "clearing the site: chopping " + N(s.Amount) + " trees";
                case GoalStepKind.BuildShelter: return "putting a roof over " + Q(name, s.Item, true) + " (a station without a roof does not work)";
                case GoalStepKind.BuildStructure: return "building a \"" + StructureName(s.Item, name, true) + "\"";
                default: return s.Kind.ToString();
            }
        }

        /// <summary>Свод плана в чат и в лог: что есть, что добыть, первые шаги и число ходок.</summary>
        public static string Summary(GoalPlan plan, Func<string, string> name, bool english = false)
        {
            // Blocked and Invalid plans never reach the summary layout; they get the refusal text
            // instead.
            if (plan.Status == GoalStatus.Blocked || plan.Status == GoalStatus.Invalid)
                return Refusal(plan, name, english);
            // An Already plan gets a single fixed sentence with the goal name and no held or raw
            // lists.
            if (plan.Status == GoalStatus.Already)
                return english
                    ? "For " + GoalName(plan.Goal, name, true) + " everything is already at hand: nothing more needs gathering."
                    : "Для " + GoalName(plan.Goal, name, false) + " всё уже есть: дополнительно добывать ничего не нужно.";

            // Sections are appended in a fixed order: goal, held stock, raw totals, plan steps,
            // trips. Each section is skipped when it is empty.
            var b = new System.Text.StringBuilder();
            b.Append(english ? "For " : "Для ").Append(GoalName(plan.Goal, name, english)).Append(": ");
            var held = new List<string>();
            // CollectHeld stops adding at six entries, but only the first three are printed.
            CollectHeld(plan.Root, held, name, english);
            if (held.Count > 0) b.Append(english ? "I have " : "есть ").Append(string.Join(", ", held.Take(3))).Append("; ");
            // Shows at most four raw needs, with the largest amounts first and ties broken by
            // ordinal id. For example, {B:10, A:10, C:3} prints A before B, then C.
            if (plan.Raw.Count > 0)
                b.Append(english ? "to gather " : "добыть ").Append(string.Join(", ", plan.Raw.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).Take(4).Select(p => N(p.Value) + "× " + Q(name, p.Key, english)))).Append(". ");
            // Carrying goods home is left out of the preview. The first three remaining steps are
            // turned into phrases with Action.
            var steps = plan.Steps.Where(s => s.Kind != GoalStepKind.DepositHome).Take(3).Select(s => Action(s, name, english)).ToList();
            // The trailing "→ …" is decided from the full step count, DepositHome included, so
            // three real steps plus a DepositHome step still get the ellipsis.
            if (steps.Count > 0) b.Append(english ? "Plan: " : "План: ").Append(string.Join(" → ", steps)).Append(plan.Steps.Count > 3 ? " → …" : "").Append('.');
            // A single trip is not mentioned; only Trips of 2 or more add the sentence.
            if (plan.Trips > 1) b.Append(english ? " Trips: " : " Ходок: ").Append(N(plan.Trips)).Append('.');
            // Trim removes the trailing space that "; " or ". " leaves when nothing follows,
            // before the text is clipped to 320 characters.
            return Clip(b.ToString().Trim(), MaximumSummary);
        }

        /// <summary>
        /// Walks the plan tree depth-first, parent before children. Only Raw and Tool nodes with
        /// stock in the pack or a chest are listed, so intermediate crafted nodes never appear.
        /// </summary>
        private static void CollectHeld(GoalNode node, List<string> held, Func<string, string> name, bool english)
        {
            // The cap of six stops adding entries but not the recursion, so the whole tree is
            // still visited.
            if ((node.Kind == GoalNodeKind.Raw || node.Kind == GoalNodeKind.Tool) && node.FromPack + node.FromChest > 0 && held.Count < 6)
                held.Add(N(node.FromPack + node.FromChest) + "× " + Q(name, node.Id, english) + (node.FromChest > 0 ? (english ? " (" + N(node.FromChest) + " in a chest)" : " (в сундуке " + N(node.FromChest) + ")") : ""));
            foreach (GoalNode c in node.Children) CollectHeld(c, held, name, english);
        }

        /// <summary>Беда строкой: неизвестная цель — собственными словами; остальное — главная беда по словарю и, если есть, ещё одна.</summary>
        public static string Refusal(GoalPlan plan, Func<string, string> name, bool english = false)
        {
            // Invalid means the goal id itself is unknown, so no blocker details are consulted.
            if (plan.Status == GoalStatus.Invalid)
                return english
                    ? "I do not know what " + Q(name, plan.Goal.Id, true) + " is in this game: the game data has no such thing. I am not starting anything."
                    : "Не знаю, что такое " + Q(name, plan.Goal.Id, false) + " в этой игре: в данных игры такого нет. Ничего не начинаю.";
            // The blocker with the lowest rank is shown first. OrderBy is a stable sort, so among
            // equal ranks the first one in plan.Blockers wins.
            GoalBlocker blocker = plan.Blockers.OrderBy(b => RankForText(b.Block)).FirstOrDefault();
            // A blocked plan with an empty blocker list still gets a readable sentence instead of
            // an empty reason.
            if (blocker == null) return english ? "Not possible now: " + GoalName(plan.Goal, name, true) + " does not add up to a plan." : "Сейчас не могу: " + GoalName(plan.Goal, name, false) + " не складывается в план.";
            // The optional second reason must be of a different Block kind than the first, so the
            // same problem is never stated twice. At most two reasons are ever given.
            GoalBlocker second = plan.Blockers.Where(b => b.Block != blocker.Block).OrderBy(b => RankForText(b.Block)).FirstOrDefault();
            // Only the main blocker gets the dependency chain; the second reason is appended
            // without one. The whole text is clipped to MaximumSummary.
            if (english) return Clip("I cannot get " + GoalName(plan.Goal, name, true) + " yet: " + Chain(blocker, name, true) + Reason(blocker, name, true) + "." + (second != null ? " Also: " + Reason(second, name, true) + "." : ""), MaximumSummary);
            return Clip("Пока не могу " + GoalName(plan.Goal, name, false) + ": " + Chain(blocker, name, false) + Reason(blocker, name, false) + "." + (second != null ? " Ещё: " + Reason(second, name, false) + "." : ""), MaximumSummary);
        }

        /// <summary>
        /// Orders blocker kinds for display: missing keys, progress and finder items come first
        /// (0), then missing permissions (1 to 4), then NoSource (5). Every other kind ranks 6.
        /// </summary>
        private static int RankForText(ResolverBlock b)
        {
            switch (b)
            {
                case ResolverBlock.NeedsKey: case ResolverBlock.NeedsProgress: case ResolverBlock.NeedsDoorKey: case ResolverBlock.NeedsFinder: return 0;
                case ResolverBlock.NeedsBossRight: return 1;
                case ResolverBlock.NeedsDungeon: return 2;
                case ResolverBlock.NeedsFarTravel: return 3;
                case ResolverBlock.NeedsBuildRight: case ResolverBlock.NeedsTradeRight: return 4;
                case ResolverBlock.NoSource: return 5;
                default: return 6;
            }
        }

        /// <summary>
        /// Builds the "for A, B is needed" lead-in from a blocker's path. Before rendering, it
        /// strips route prefixes, drops empty entries and collapses repeats that sit next to each
        /// other.
        /// </summary>
        private static string Chain(GoalBlocker b, Func<string, string> name, bool english)
        {
            // префиксы маршрута («veg:…») в речи не нужны — видима только вещь.
            var path = b.Path.Select(p => p.Contains(':') ? p.Substring(p.IndexOf(':') + 1) : p)
                .Where(p => p.Length > 0).ToList();
            // Walking backwards lets RemoveAt shrink the list without shifting entries that have
            // not been checked yet. Repeats that are not adjacent are kept.
            for (int i = path.Count - 1; i > 0; i--)
                if (path[i] == path[i - 1]) path.RemoveAt(i); // подряд идущие повторы убираем.
            // A path of one item or none has no "needs" link to describe, so no lead-in is
            // produced.
            if (path.Count <= 1) return "";
            // Only the last three entries are used, giving at most two links. For example, a, b,
            // b, c collapses to a, b, c and renders as для «a» нужен «b», для него «b» нужен «c» —
            // .
            var last = path.Skip(Math.Max(0, path.Count - 3)).ToList();
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i + 1 < last.Count; i++)
                sb.Append(i == 0 ? (english ? "for " : "для ") : (english ? ", for it " : ", для него "))
                    .Append(Q(name, last[i], english)).Append(english ? " needs " : " нужен ").Append(Q(name, last[i + 1], english));
            // The dash separates the chain from the reason that Refusal appends right after it.
            return sb.Length > 0 ? sb.Append(" — ").ToString() : "";
        }

        /// <summary>Причина одной беды — словарь без кода и папок.</summary>
        public static string Reason(GoalBlocker b, Func<string, string> name, bool english = false)
        {
            // Russian and English reason texts are kept as parallel switches; English lives in
            // ReasonEn.
            if (english) return ReasonEn(b, name);
            switch (b.Block)
            {
                // For world keys, Subject is the key name printed as-is inside literal quotes, not
                // through Q. Detail, when present, is the boss that sets the key.
                case ResolverBlock.NeedsKey:
                    return b.Detail.Length > 0
                        ? "это появляется только после победы над " + Q(name, b.Detail) + " (ключ мира «" + b.Subject + "»), а он ещё не побеждён"
                        : "для этого нужен ключ мира «" + b.Subject + "», которого в мире ещё нет";
                case ResolverBlock.NeedsDoorKey:
                    // With Detail set, the phrase names the creature to kill for the key. Without
                    // it, the player is asked to hand over the item.
                    return b.Detail.Length > 0
                        ? "нужен " + Q(name, b.Subject) + ": сначала убить " + Q(name, b.Detail) + " — ключ падает с него, без ключа вход заперт"
                        : "нужен " + Q(name, b.Subject) + " — запертые ворота без него не открыть, а у меня его нет: дай его мне или положи в сундук";
                case ResolverBlock.NeedsFinder:
                    return b.Detail.Length > 0
                        ? "жила лежит под землёй, её находят только с " + Q(name, b.Subject) + ": сначала убить " + Q(name, b.Detail) + " — эта вещь падает с него"
                        : "жила лежит под землёй, её находят только с " + Q(name, b.Subject) + ", а у меня этой вещи нет: дай её мне или положи в сундук";
                case ResolverBlock.NeedsBossRight:
                    // The blockers from here to NeedsTradeRight all say which command unlocks
                    // them: «разрешаю кампании», or a trade limit for trading.
                    return Q(name, b.Subject) + " даёт только босс " + Q(name, b.Detail) + ", а на боссов разрешения нет (скажи «разрешаю кампании»)";
                case ResolverBlock.NeedsDungeon:
                    return Q(name, b.Subject) + " есть только в подземелье " + Q(name, b.Detail) + ", а в подземелья ходить не разрешено (скажи «разрешаю кампании»)";
                case ResolverBlock.NeedsFarTravel:
                    // Detail is a biome id turned into a display name by BiomeName.
                    return Q(name, b.Subject) + " есть только в биоме " + BiomeName(b.Detail) + ", а дальние походы не разрешены (скажи «разрешаю кампании»)";
                case ResolverBlock.NeedsProgress:
                    return Q(name, b.Subject) + " есть только дальше по игре" + (b.Detail.Length > 0 ? ": сначала нужно победить " + Q(name, b.Detail) : ", куда пока рано");
                case ResolverBlock.NeedsBuildRight:
                    return "нужно построить " + Q(name, b.Subject) + ", а строить мне не разрешено (скажи «разрешаю кампании»)";
                case ResolverBlock.NeedsTradeRight:
                    // A numeric Detail is echoed as the coin sum and in the suggested command.
                    // Otherwise the command is shown with "…" in place of the amount.
                    return IsCount(b.Detail)
                        ? Q(name, b.Subject) + " покупается за " + b.Detail + " монет, а торговля на такую сумму не разрешена (скажи «разрешаю торговлю до " + b.Detail + " монет»)"
                        : Q(name, b.Subject) + " покупается у торговца, а торговля на такую сумму не разрешена (скажи «разрешаю торговлю до … монет»)";
                case ResolverBlock.NoSource:
                    return "в данных игры нет доступного способа получить " + Q(name, b.Subject) + (b.Detail.Length > 0 ? " (источник " + Q(name, b.Detail) + " мир не размещает)" : "");
                case ResolverBlock.Cycle: return Q(name, b.Subject) + " нужен для самого себя, а запаса нет — нужен готовый предмет";
                // Detail is the estimated repeat count and is printed verbatim.
                case ResolverBlock.TooMany: return "для " + Q(name, b.Subject) + " пришлось бы повторить действие ≈" + b.Detail + " раз — это слишком много, сузь задачу";
                case ResolverBlock.StationMaxLevel: return Q(name, b.Subject) + " не поднимается до уровня " + b.Detail + " в этой игре";
                case ResolverBlock.NoTool: return "в данных игры нет инструмента нужного уровня для " + Q(name, b.Subject);
                case ResolverBlock.UnknownId: return Q(name, b.Subject) + " нет в данных игры";
                // Both depth and budget limits produce the same "chain too long" advice.
                case ResolverBlock.TooDeep: case ResolverBlock.Budget: return "цепочка для " + Q(name, b.Subject) + " слишком длинная для одного плана — сузь задачу";
                default: return "причина не определена";
            }
        }

        /// <summary>Английские причины — то же устройство: словарь без кода и папок, вещи подставлены по-английски.</summary>
        private static string ReasonEn(GoalBlocker b, Func<string, string> name)
        {
            // Each case mirrors the Russian text in ReasonEn's partner, with English quotes from
            // Q(..., true).
            switch (b.Block)
            {
                case ResolverBlock.NeedsKey:
                    return b.Detail.Length > 0
                        ? "this appears only after " + Q(name, b.Detail, true) + " is defeated (world key \"" + b.Subject + "\"), and it is not defeated yet"
                        : "this needs the world key \"" + b.Subject + "\", which the world does not have yet";
                case ResolverBlock.NeedsDoorKey:
                    return b.Detail.Length > 0
                        ? Q(name, b.Subject, true) + " is needed: first " + Q(name, b.Detail, true) + " must be killed (the key drops from it), the entrance is locked without the key"
                        : Q(name, b.Subject, true) + " is needed: the locked gate does not open without it, and I do not have it (give it to me or put it in a chest)";
                case ResolverBlock.NeedsFinder:
                    return b.Detail.Length > 0
                        ? "the vein lies under the ground and is found only with " + Q(name, b.Subject, true) + ": first " + Q(name, b.Detail, true) + " must be killed (it drops from it)"
                        : "the vein lies under the ground and is found only with " + Q(name, b.Subject, true) + ", and I do not have it (give it to me or put it in a chest)";
                case ResolverBlock.NeedsBossRight:
                    return Q(name, b.Subject, true) + " comes only from the boss " + Q(name, b.Detail, true) + ", and I have no right to fight bosses (say \"allow campaigns\")";
                case ResolverBlock.NeedsDungeon:
                    return Q(name, b.Subject, true) + " is found only in the dungeon " + Q(name, b.Detail, true) + ", and I may not enter dungeons (say \"allow campaigns\")";
                case ResolverBlock.NeedsFarTravel:
                    // Unlike the Russian text, an empty Detail reads "a far biome" instead of an
                    // empty biome name.
                    return Q(name, b.Subject, true) + " is found only in " + (b.Detail.Length > 0 ? "the " + BiomeName(b.Detail, true) + " biome" : "a far biome") + ", and far trips are not allowed (say \"allow campaigns\")";
                case ResolverBlock.NeedsProgress:
                    return Q(name, b.Subject, true) + " exists only further on in the game" + (b.Detail.Length > 0 ? ": first " + Q(name, b.Detail, true) + " must be defeated" : ", and it is too early for that");
                case ResolverBlock.NeedsBuildRight:
                    return Q(name, b.Subject, true) + " has to be built, and I am not allowed to build (say \"allow campaigns\")";
                case ResolverBlock.NeedsTradeRight:
                    // Uses the same IsCount test as the Russian text to decide whether the coin
                    // sum can be quoted.
                    return IsCount(b.Detail)
                        ? Q(name, b.Subject, true) + " costs " + b.Detail + " coins, and trading for that sum is not allowed (say \"allow trading up to " + b.Detail + " coins\")"
                        : Q(name, b.Subject, true) + " is bought from a trader, and trading for that sum is not allowed (say \"allow trading up to … coins\")";
                case ResolverBlock.NoSource:
                    return "the game data has no available way to get " + Q(name, b.Subject, true) + (b.Detail.Length > 0 ? " (the world does not place its source " + Q(name, b.Detail, true) + ")" : "");
                case ResolverBlock.Cycle: return Q(name, b.Subject, true) + " is needed to make itself, and there is none in stock: a ready one is needed";
                case ResolverBlock.TooMany: return Q(name, b.Subject, true) + " would take repeating an action ≈" + b.Detail + " times: that is too much, narrow the task";
                case ResolverBlock.StationMaxLevel: return Q(name, b.Subject, true) + " does not go up to level " + b.Detail + " in this game";
                case ResolverBlock.NoTool: return "the game data has no tool of the needed tier for " + Q(name, b.Subject, true);
                case ResolverBlock.UnknownId: return Q(name, b.Subject, true) + " is not in the game data";
                case ResolverBlock.TooDeep: case ResolverBlock.Budget: return "the chain for " + Q(name, b.Subject, true) + " is too long for one plan: narrow the task";
                default: return "the reason is unknown";
            }
        }

        /// <summary>
        /// Accepts only non-empty strings of 1 to 9 ASCII digits. "10000" passes; "1,000", "-5", "
        /// 12" and ten-digit strings do not.
        /// </summary>
        private static bool IsCount(string text)
        {
            return !string.IsNullOrEmpty(text) && text.Length <= 9 && text.All(c => c >= '0' && c <= '9');
        }

        /// <summary>Строка хода: цель, промежуточная вещь из пути текущего шага и сам шаг.</summary>
        public static string StatusLine(GoalPlan plan, GoalStep step, int have, Func<string, string> name, bool english = false)
        {
            // The status line is the goal, an optional intermediate item and the step. A negative
            // have is shown as 0, and the result is clipped to MaximumLine (200).
            var b = new System.Text.StringBuilder();
            // Unlike Chain, route prefixes are not stripped here; only empty entries are dropped.
            var chain = step.Path.Where(p => p.Length > 0).ToList();
            string goal = GoalName(plan.Goal, name, english);
            string need = "";
            // Picks the first middle entry (never the first or the last) that differs from both
            // the goal entry and the step's item. For example, a path G, A, B, C with item C
            // yields A.
            for (int i = 1; i + 1 < chain.Count; i++)
                if (chain[i] != chain[0] && chain[i] != step.Item)
                { need = chain[i]; break; }
            b.Append(english ? "For " : "Для ").Append(goal);
            // When no intermediate item is found, the line goes straight from the goal to the
            // step.
            if (need.Length > 0 && need != step.Item) b.Append(english ? " I need " : " нужен ").Append(Q(name, need, english));
            // шаг-действие (строить/расчистить/домой/искать место) — без хвоста «нужно N× … (есть …)»: действию запас не нужен.
            if (step.Kind == GoalStepKind.Build || step.Kind == GoalStepKind.BuildStructure || step.Kind == GoalStepKind.BuildShelter || step.Kind == GoalStepKind.DepositHome || step.Kind == GoalStepKind.ClearSite || step.Kind == GoalStepKind.FindPlace)
                b.Append(": ").Append(Action(step, name, english));
            else
                b.Append(english ? ": I need " : ": нужно ").Append(N(step.Amount)).Append("× ").Append(Q(name, step.Item, english)).Append(" — ").Append(Action(step, name, english)).Append(english ? " (I have " : " (есть ").Append(N(Math.Max(0, have))).Append(')');
            // The status line is clipped to 200 characters, with "…" as the last one.
            return Clip(b.ToString(), MaximumLine);
        }
    }
}
