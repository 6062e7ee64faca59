/*
 * Turns a player's chat question into a crafting answer. TryParse recognizes a fixed set of
 * Russian and English phrasings and pulls out an optional item name. Answer resolves that name
 * through the name index, runs CraftableNowRules.Evaluate against the supplied inventory and
 * station snapshot, and formats the result in the requested language. Without a target, the reply
 * lists outputs that can be crafted now or after a small gather. With a target, it describes the
 * top-ranked recipe's materials, shortfalls, status and station.
 */
using System;
using System.Globalization;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;

namespace Altarex.Valheim.LivingCompanion.Core;

public static class CraftableNowDialogue
{
    public static bool TryParse(string text, out string target)
    {
        target = "";
        if (string.IsNullOrWhiteSpace(text) || text.Length > 160) return false;
        var value = text.Trim().TrimEnd('?', '!', '.').ToLowerInvariant().Replace('ё', 'е');
        var all = new[] { "что можно сделать", "что я могу сделать", "что можно изготовить",
            "что я могу изготовить", "what can i craft", "what can i make", "what can be crafted" };
        // A general question succeeds with an empty target, which Answer treats as a request for
        // the overall list.
        if (all.Contains(value, StringComparer.Ordinal)) return true;
        var prefixes = new[] { "из чего я могу сделать ", "из чего можно сделать ",
            "what do i need to craft ", "what do i need to make " };
        foreach (var prefix in prefixes)
        {
            // Each prefix ends in a space and the value is already trimmed, so a bare prefix with
            // no item never matches.
            if (!value.StartsWith(prefix, StringComparison.Ordinal)) continue;
            target = value[prefix.Length..].Trim();
            // The first matching prefix decides; a target longer than 80 characters fails the
            // parse instead of being cut.
            return target.Length > 0 && target.Length <= 80;
        }
        return false;
    }

    public static string Answer(KnowledgeBase kb, CraftableNowFacts facts,
        KnowledgeNameIndex names, string target = null,
        Func<string, string> display = null, bool russian = true)
    {
        if (kb == null) throw new ArgumentNullException(nameof(kb));
        if (names == null) throw new ArgumentNullException(nameof(names));
        // A missing snapshot is answered with a message, while a missing kb or names is treated as
        // a caller error and throws.
        if (facts == null) return russian ? "Нет проверенного снимка инвентаря и станций рядом."
            : "A verified inventory and nearby-station snapshot is unavailable.";
        string output = "";
        if (!string.IsNullOrWhiteSpace(target))
        {
            var resolution = names.Resolve(target);
            // An ambiguous name lists the candidates' display names so the player can choose; any
            // other non-unique status, or a unique match that is not an item, is rejected.
            if (resolution.Status == NameStatus.Ambiguous)
                return Bound((russian ? "Уточни предмет: " : "Which item: ")
                    + string.Join(", ", resolution.Options.Select(o => o.Display)));
            if (resolution.Status != NameStatus.Unique || resolution.Kind != NameKind.Item)
                return russian ? "Не удалось однозначно определить предмет."
                    : "The item could not be identified.";
            output = resolution.Id;
        }
        // The display callback wins when it returns non-null, then the knowledge-base English name
        // if non-empty, otherwise the raw id.
        string English(string id)
        {
            var custom = display?.Invoke(id);
            if (custom != null) return custom;
            return kb.TryGetItem(id, out var item) && item.English.Length > 0 ? item.English : id;
        }
        // Asks for at most eight ranked entries; an empty Output means every recipe is considered.
        var result = CraftableNowRules.Evaluate(kb, facts,
            new CraftableNowOptions { Output = output, MaximumResults = 8 });
        if (result.Entries.Count == 0)
            return Bound(output.Length > 0 ? (russian ? "В базе нет обычного рецепта этого предмета."
                : "No ordinary crafting recipe is recorded for this item.")
                : (russian ? "Сейчас доступных рецептов не найдено."
                : "No recipes are available right now."));
        // Without a target, Evaluate keeps only Ready and AfterSmallGather entries, so at least
        // one of the two lists below is non-empty. Distinct collapses recipes or variants that
        // share an output.
        if (output.Length == 0)
        {
            var ready = string.Join(", ", result.Entries.Where(e =>
                e.Status == CraftableNowStatus.Ready).Select(e => English(e.Output)).Distinct());
            var near = string.Join(", ", result.Entries.Where(e =>
                e.Status == CraftableNowStatus.AfterSmallGather).Select(e => English(e.Output)).Distinct());
            return Bound((ready.Length > 0 ? (russian ? "Сейчас: " : "Now: ") + ready + ". " : "")
                + (near.Length > 0 ? (russian ? "После небольшой добычи: " : "After gathering a few materials: ")
                + near + (russian ? ". Источники ещё нужно найти." : ". Sources still need to be found.") : ""));
        }
        // With a target, Evaluate keeps entries of every status, so the first entry is the
        // best-ranked recipe or variant for that item.
        var entry = result.Entries[0];
        // Each material reads like "Wood ×10 (missing 3)"; the shortfall part appears only when
        // Missing is positive.
        var materials = string.Join(", ", entry.Materials.Select(m =>
            English(m.Item) + " ×" + m.Required.ToString(CultureInfo.InvariantCulture)
            + (m.Missing > 0 ? (russian ? " (не хватает " : " (missing ")
            + m.Missing.ToString(CultureInfo.InvariantCulture) + ")" : "")));
        // Any status not listed falls through to the station-unavailable text.
        string statusText(CraftableNowStatus status) => status switch
        {
            CraftableNowStatus.StationLevel => russian ? "недостаточный уровень станции" : "station level too low",
            CraftableNowStatus.MissingStation => russian ? "станция не найдена рядом" : "missing nearby station",
            CraftableNowStatus.MissingMaterials => russian ? "не хватает материалов" : "missing materials",
            CraftableNowStatus.AfterSmallGather => russian ? "нужно немного собрать" : "small gather",
            CraftableNowStatus.Ready => russian ? "можно изготовить" : "ready",
            _ => russian ? "станция сейчас недоступна" : "station unavailable",
        };
        return Bound(English(output) + ": " + materials + ". "
            + (russian ? "Состояние: " : "Status: ") + statusText(entry.Status)
            + (entry.Station.Length > 0 ? "; " + English(entry.Station) + " "
                + entry.StationLevel.ToString(CultureInfo.InvariantCulture) : ""));
    }

    private static string Bound(string text)
    {
        // Longer text keeps its first 383 characters plus an ellipsis, giving exactly 384; shorter
        // text is returned unchanged.
        return text.Length > 384 ? text[..383] + "…" : text;
    }
}
