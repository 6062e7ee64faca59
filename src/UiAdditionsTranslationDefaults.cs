/*
 * Registers Russian and English defaults for tool hints during gathering, the texts of harvest
 * tasks in progress and finished, the "All" label for taking items, and the remote-view and
 * remote-command summaries. The 3 m reach appears here as plain text. It also appears in the
 * hand-over texts of InventoryGiveTranslationDefaults, so a change to that distance has to be made
 * in each of these strings.
 */
namespace Altarex.Valheim.LivingCompanion;

internal static class UiAdditionsTranslationDefaults
{
    internal static void Register()
    {
        // {0} is the name of the tool found. The text defers the tier check to the moment the
        // companion reaches the source.
        CompanionLocalization.RegisterDefaults(
            "gather.tool_found",
            "Инструмент в моём рюкзаке: {0}. Подойдёт ли он по уровню, проверю у самого источника.",
            "Tool in my pack: {0}. I will check whether its tier is enough at the source itself.");
        // The axe and pickaxe messages are separate keys. Each tells the player to hand the tool
        // over on the Inventory tab.
        CompanionLocalization.RegisterDefaults(
            "gather.tool_missing_axe",
            "Топора в моём рюкзаке нет. Передай его на вкладке «Вещи», иначе рубить нечем.",
            "There is no axe in my pack. Hand one over in the Inventory tab, otherwise I cannot chop.");
        CompanionLocalization.RegisterDefaults(
            "gather.tool_missing_pick",
            "Кирки в моём рюкзаке нет. Передай её на вкладке «Вещи», иначе добывать руду нечем.",
            "There is no pickaxe in my pack. Hand one over in the Inventory tab, otherwise I cannot mine.");
        CompanionLocalization.RegisterDefaults(
            "harvest.replaces_follow",
            "Добыча заменяет «иди за мной»: пока она идёт, я тебя не сопровождаю. Чтобы вернуть сопровождение, нажми «За мной».",
            "Harvesting replaces 'follow me': while it runs I do not accompany you. Press 'Follow me' to bring the escort back.");
        // Four placeholders: {0} the target, {1}/{2} the picked-up count out of the total, and {3}
        // the radius in metres.
        CompanionLocalization.RegisterDefaults(
            "task.ready_active",
            "Поручение — собрать готовое: {0}. Подобрано {1}/{2}, радиус {3} м.",
            "Task: gather ready {0}. Picked up {1}/{2}, radius {3} m.");
        CompanionLocalization.RegisterDefaults(
            "task.tool_active",
            "Поручение — добыть инструментом: {0}. Подобрано {1}/{2}, радиус {3} м.",
            "Task: harvest {0} with a tool. Picked up {1}/{2}, radius {3} m.");
        // The finished messages drop the radius and keep three placeholders: {0} and the {1}/{2}
        // count.
        CompanionLocalization.RegisterDefaults(
            "task.ready_done",
            "Поручение выполнено: {0}, подобрано {1}/{2}.",
            "Task finished: {0}, picked up {1}/{2}.");
        CompanionLocalization.RegisterDefaults(
            "task.tool_done",
            "Добыча инструментом выполнена: {0}, подобрано {1}/{2}.",
            "Tool harvesting finished: {0}, picked up {1}/{2}.");
        // Same words as items.give_all, but a separate key for the take direction.
        CompanionLocalization.RegisterDefaults("items.take_all", "Всё", "All");
        CompanionLocalization.RegisterDefaults(
            "items.remote_view",
            "Издали вещи только видны. Забрать или отдать предмет можно рядом: до 3 м, с прямой видимостью и готовым журналом вещей.",
            "From afar the inventory is view-only. Taking or handing over an item needs you nearby: within 3 m, in line of sight and with a ready item journal.");
        // Lists what works from afar (follow, wait, guard, return, view items) and what needs the
        // player nearby.
        CompanionLocalization.RegisterDefaults(
            "remote.available",
            "Издали доступно: идти за тобой, ждать, охранять, вернуться к тебе и смотреть вещи. Сбор, добыча, перенос вещей и карта — только рядом.",
            "From afar you can: follow, wait, guard, come back to you and view the inventory. Gathering, harvesting, item transfer and the map need you nearby.");
    }
}
