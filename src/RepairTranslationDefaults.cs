/*
 * Registers the Russian and English default texts for repair messages with CompanionLocalization.
 * It first registers one pair for each RepairReason value, with key and texts taken from
 * RepairText. It then registers fixed keys for order replies, permission changes, status lines,
 * harvest-tool repair, and crafting a replacement tool. Placeholders such as {0} and {1} appear in
 * both languages with the same numbers, so the same arguments fill either text.
 */
namespace Altarex.Valheim.LivingCompanion;

using System;
using Altarex.Valheim.LivingCompanion.Core;

internal static class RepairTranslationDefaults
{
    internal static void Register()
    {
        // Enum.GetValues covers every RepairReason member, so a new reason gets its defaults here
        // only if RepairText provides key, Russian and English texts for it.
        foreach (RepairReason reason in Enum.GetValues(typeof(RepairReason))) CompanionLocalization.RegisterDefaults(RepairText.Key(reason), RepairText.Russian(reason), RepairText.English(reason));
        CompanionLocalization.RegisterDefaults("repair.not_ready", "Ремонт сейчас недоступен: нужен живой командир рядом и готовое состояние.", "Repair is unavailable right now: I need my commander nearby and a ready state.");
        // The three scope texts are lowercase noun phrases without a period, unlike the full
        // sentences around them.
        CompanionLocalization.RegisterDefaults("repair.scope.tools", "инструменты", "tools");
        CompanionLocalization.RegisterDefaults("repair.scope.gear", "снаряжение", "gear");
        CompanionLocalization.RegisterDefaults("repair.scope.all", "все вещи с износом", "all worn items");
        // Takes two arguments: {0} is the thing being repaired and {1} is the station name.
        CompanionLocalization.RegisterDefaults("repair.order.accepted", "Принято: иду чинить {0} к станции «{1}». Материалы не нужны, прочность вернётся до штатного максимума; результат подтвержу после ремонта.", "Understood: I am going to repair {0} at the \"{1}\" station. No materials are needed; durability returns to the stock maximum, and I will confirm after the repair.");
        CompanionLocalization.RegisterDefaults("repair.perm_unsaved", "Разрешение на ремонт не удалось сохранить; прежнее оставлено.", "I could not save the repair permission; the previous one is kept.");
        // The 20% threshold is written into both this text and repair.status.allowed, so changing
        // the figure means editing both.
        CompanionLocalization.RegisterDefaults("repair.allow", "Разрешено: буду сам чинить своё снаряжение у ближайшей станции, когда останется 20% прочности или меньше, и всегда чинить инструмент текущей добычи. Материалы не нужны.", "Allowed: I will repair my own gear at the nearest station when 20% durability or less is left, and always repair the tool of the current harvest. No materials are needed.");
        CompanionLocalization.RegisterDefaults("repair.forbid", "Понял: сам снаряжение чинить не буду, даже инструмент добычи. Разовый ремонт — по команде «почини инструменты».", "Understood: I will not repair gear on my own, not even the harvest tool. A one-off repair needs the command \"repair your tools\".");
        CompanionLocalization.RegisterDefaults("repair.broken", "сломано", "broken");
        CompanionLocalization.RegisterDefaults("repair.status.none", "Все мои вещи с износом целы.", "All my items with wear are intact.");
        // This key and repair.status.last end with a colon and a space, so text is appended after
        // them rather than formatted into them.
        CompanionLocalization.RegisterDefaults("repair.status.worn", "Износ моих вещей: ", "Wear of my items: ");
        CompanionLocalization.RegisterDefaults("repair.status.allowed", "Сам чиню при 20% и ниже.", "I repair by myself at 20% or less.");
        CompanionLocalization.RegisterDefaults("repair.status.forbidden", "Сам чинить запрещено.", "Repairing by myself is forbidden.");
        CompanionLocalization.RegisterDefaults("repair.status.default", "Сам чиню только инструмент текущей добычи; остальное — по команде.", "I repair by myself only the tool of the current harvest; the rest on command.");
        // {0} is the station name and {1} is the distance, shown with a following unit of metres.
        CompanionLocalization.RegisterDefaults("repair.status.station", "Подходящая станция: «{0}» в {1} м.", "Suitable station: \"{0}\" {1} m away.");
        CompanionLocalization.RegisterDefaults("repair.status.last", "Последний ремонт: ", "Last repair: ");
        CompanionLocalization.RegisterDefaults("repair.status.error", "Состояние ремонта не удалось прочитать: ", "I could not read the repair state: ");
        // Ends with a trailing space so another sentence can follow it directly.
        CompanionLocalization.RegisterDefaults("repair.harvest.broken", "Инструмент сломан или изношен. ", "The tool is broken or worn out. ");
        // The broken and nearly-worn variants share one placeholder, the station name, and differ
        // only in the opening clause.
        CompanionLocalization.RegisterDefaults("repair.started_harvest", "Инструмент сломан: иду чинить к станции «{0}», потом вернусь к добыче.", "The tool is broken: I am going to repair it at the \"{0}\" station, then I return to the harvest.");
        CompanionLocalization.RegisterDefaults("repair.started_low", "Инструмент почти изношен: иду чинить к станции «{0}», потом вернусь к добыче.", "The tool is nearly worn out: I am going to repair it at the \"{0}\" station, then I return to the harvest.");
        // In both the going and working texts, {0} is the station and {1} is the item list.
        CompanionLocalization.RegisterDefaults("repair.go", "Иду к станции «{0}» чинить: {1}", "Going to the \"{0}\" station to repair: {1}");
        CompanionLocalization.RegisterDefaults("repair.work", "Чиню у станции «{0}»: {1}", "Repairing at the \"{0}\" station: {1}");
        CompanionLocalization.RegisterDefaults("repair.done", "Починил у станции «{0}»: {1}. Прочность вернулась до штатного максимума; предметы и материалы не менялись.", "Repaired at the \"{0}\" station: {1}. Durability returned to the stock maximum; no items or materials changed.");
        // The replace reason texts are lowercase clauses without a final period. They read after
        // "Repair is not possible now:" in the {0} slot of repair.replace.started and
        // repair.replace.fetching.
        CompanionLocalization.RegisterDefaults("repair.replace.forbidden", "самостоятельные действия с имуществом запрещены", "acting on my own gear is forbidden");
        CompanionLocalization.RegisterDefaults("repair.replace.unrepairable", "инструмент не подлежит ремонту", "the tool cannot be repaired");
        CompanionLocalization.RegisterDefaults("repair.replace.mode", "автоматическая замена выключена настройкой станционного изготовления", "automatic replacement is off while station crafting is enabled");
        CompanionLocalization.RegisterDefaults("repair.replace.busy", "хозяйство занято другим поручением", "the economy is busy with another order");
        CompanionLocalization.RegisterDefaults("repair.replace.none", "простой замены этому инструменту нет", "there is no basic replacement for this tool");
        // Unlike the plain reasons, this one and the station reason carry their own placeholders:
        // the tool name, and then the station name.
        CompanionLocalization.RegisterDefaults("repair.replace.norecipe", "рецепта «{0}» нет", "there is no recipe for \"{0}\"");
        CompanionLocalization.RegisterDefaults("repair.replace.station", "для «{0}» нужен рабочий «{1}» с крышей рядом со мной", "\"{0}\" needs a working \"{1}\" with a roof near me");
        // Three arguments: the material name, the amount held, and the amount required.
        CompanionLocalization.RegisterDefaults("repair.replace.short", "{0}: есть {1} из {2}", "{0}: have {1} of {2}");
        CompanionLocalization.RegisterDefaults("repair.replace.missing", "для «{0}» не хватает: {1}", "\"{0}\" is missing: {1}");
        // {0} is the reason fragment and {1} is the name of the tool being crafted;
        // repair.replace.fetching uses the same order.
        CompanionLocalization.RegisterDefaults("repair.replace.started", "Починить сейчас нельзя: {0}. Изготавливаю новый «{1}» из своих материалов, потом вернусь к добыче.", "Repair is not possible now: {0}. I am crafting a new \"{1}\" from my own materials, then I return to the harvest.");
        CompanionLocalization.RegisterDefaults("repair.replace.fetching", "Починить сейчас нельзя: {0}. Беру недостающее из разрешённого сундука, потом сделаю новый «{1}» и вернусь к добыче.", "Repair is not possible now: {0}. I am taking the missing materials from a chest you allowed, then I craft a new \"{1}\" and return to the harvest.");
        CompanionLocalization.RegisterDefaults("repair.replace.fetch_progress", "Беру из сундука для «{0}»: {1}", "Taking from a chest for \"{0}\": {1}");
        CompanionLocalization.RegisterDefaults("repair.replace.progress", "Изготавливаю «{0}» из своих материалов: {1}", "Crafting \"{0}\" from my own materials: {1}");
        // This and the following stop texts are lowercase fragments that fit the {1} slot of
        // repair.replace.failed.
        CompanionLocalization.RegisterDefaults("repair.replace.stopped", "хозяйство остановило изготовление", "the economy stopped the crafting");
        CompanionLocalization.RegisterDefaults("repair.replace.done", "Изготовил новый «{0}» из своих материалов; сломанный инструмент остаётся до ремонта. Возвращаюсь к добыче.", "I crafted a new \"{0}\" from my own materials; the broken tool stays until it is repaired. Back to the harvest.");
        // {0} is the tool name and {1} is one of the failure fragments.
        CompanionLocalization.RegisterDefaults("repair.replace.failed", "новый «{0}» не изготовил: {1}", "I did not craft a new \"{0}\": {1}");
        CompanionLocalization.RegisterDefaults("repair.replace.unavailable", "командир или хозяйство сейчас недоступны", "my commander or the economy is unavailable right now");
        CompanionLocalization.RegisterDefaults("repair.replace.lost", "задача хозяйства пропала", "the economy task is gone");
        CompanionLocalization.RegisterDefaults("repair.replace.timeout", "изготовление затянулось", "the crafting took too long");
        CompanionLocalization.RegisterDefaults("repair.replace.reset", "поручение сменилось", "the assignment changed");
        CompanionLocalization.RegisterDefaults("repair.replace.released", "замена снята", "the replacement was released");
        // Also a lowercase fragment, worded for the same failure slot as the texts above it.
        CompanionLocalization.RegisterDefaults("repair.replace.markerfail", "не удалось сохранить метку замены", "I could not save the replacement marker");
    }
}
