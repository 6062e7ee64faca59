/*
 * Builds the economy panel's view state for a companion and checks when an economy task may be
 * queued. The craft picker merges the logistics upgrade proposal, equipped gear that has a recipe,
 * and the displayed craft permissions, and caches the result per companion for half a second in
 * the shared economyCraft fields. Labels, status text and rights summaries are localized strings
 * built from that state. EconomyTargetCurrent checks that a chest is still reachable by both
 * companion and player, and EconomyQueue runs an enqueue callback only after EconomyCanQueue
 * passes.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

public sealed partial class Plugin
{
    private void EconomyRefreshCraftList(CompanionHumanoid body,
        EconomyState display)
    {
        // The rebuild is skipped for the same companion until the half-second expiry passes: a
        // build at t=10.0 is reused until t=10.5, while switching companions rebuilds at once.
        if (economyCraftListBody == body &&
            Time.realtimeSinceStartup < economyCraftListAt) return;
        economyCraftListBody = body;
        economyCraftListAt = Time.realtimeSinceStartup + 0.5f;
        // Levels are cleared on each rebuild so prefabs no longer worn lose their label suffix;
        // when two equipped items share a prefab, the first one's quality is kept.
        economyCraftQuality.Clear();
        List<string> upgrades = [];
        string upgradePrefab = body.GetComponent<CompanionLogistics>()
            ?.UpgradeProposalPrefab ?? "";
        if (upgradePrefab.Length > 0) upgrades.Add(upgradePrefab);
        List<string> wearing = [];
        Inventory inventory = body.GetInventory();
        if (inventory != null)
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Unequipped items, quest items and items without an ObjectDB recipe never reach
                // the wearing list.
                if (item?.m_shared == null || !item.m_equipped ||
                    item.m_shared.m_questItem) continue;
                string prefab = GearUpgradeInventory.Prefab(item);
                if (prefab.Length == 0 || ObjectDB.instance == null ||
                    ObjectDB.instance.GetRecipe(item) == null) continue;
                wearing.Add(prefab);
                if (!economyCraftQuality.ContainsKey(prefab))
                    economyCraftQuality[prefab] = item.m_quality;
            }
        List<string> permissions = [];
        if (display != null)
            foreach (string prefab in display.CraftPermissions)
            {
                // The lease prefab is filtered out only while LeaseHeld is true; an unheld lease
                // leaves its permission in the list.
                if (display.LeaseHeld && prefab == display.UpgradeLease) continue;
                permissions.Add(prefab);
            }
        economyCraftList = UiCraftPickerModel.Build(upgrades, wearing,
            permissions, EconomyCrafts);
        // The page is clamped after every rebuild because the list may have shrunk, at six entries
        // per page.
        economyCraftPage = UiCraftPickerModel.ClampPage(economyCraftPage,
            economyCraftList.Count, 6);
    }

    private string EconomyCraftLabel(UiCraftPick pick)
    {
        string name = EconomyItemName(pick.Prefab);
        // Only equipped gear records a quality, so upgrade proposals and permissions show the bare
        // name; quality 0 also shows the bare name.
        return economyCraftQuality.TryGetValue(pick.Prefab, out int quality) &&
            quality > 0
            ? name + " " + CompanionLocalization.Format(
                "economy.pick.quality", "(ур. {0})", "(lvl {0})", quality)
            : name;
    }

    /// <summary>
    /// Any status not listed here, including a failed one, is shown as Stopped.
    /// </summary>
    private static string EconomyTaskState(EconomyTaskStatus status) => status switch
    {
        EconomyTaskStatus.Accepted => L("economy.accepted", "Принято", "Accepted"),
        EconomyTaskStatus.Running => L("economy.running", "Выполняется", "Running"),
        EconomyTaskStatus.Interrupted => L("economy.interrupted", "Прервано", "Interrupted"),
        EconomyTaskStatus.Blocked => L("economy.blocked", "Нужна помощь", "Blocked"),
        EconomyTaskStatus.Completed => L("economy.completed", "Выполнено", "Completed"),
        EconomyTaskStatus.Cancelled => L("economy.cancelled", "Отменено", "Cancelled"),
        _ => L("economy.failed", "Остановлено", "Stopped"),
    };

    private static bool EconomyCanQueue(CompanionEconomy economy) =>
        economy.ReadyForControl && !economy.Failed &&
        !economy.HasPendingOperation && economy.ActiveTask == null;

    private static bool EconomyTargetCurrent(CompanionHumanoid body, Player player,
        Container target, ZDOID id)
    {
        // Only the local player who commands this companion passes, and only while the companion
        // has an eye transform and the chest is enabled and active.
        if (!body || !player || player != Player.m_localPlayer ||
            body.Commander != player.GetPlayerID() || !body.CanInteractLocally() ||
            !target || !target.enabled || !target.gameObject.activeInHierarchy ||
            !body.m_eye) return false;
        ZNetView view = target.m_rootObjectOverride
            ? target.m_rootObjectOverride.GetComponent<ZNetView>()
            : target.GetComponent<ZNetView>();
        // The view owner must be local and its ZDO id must equal the stored id, so another chest
        // in the same spot fails the check.
        if (!view || !view.enabled || !view.IsValid() || !view.IsOwner() ||
            view.GetZDO().m_uid != id) return false;
        float bodyDistance = (target.transform.position - body.transform.position)
            .sqrMagnitude;
        float playerDistance = (target.transform.position - player.transform.position)
            .sqrMagnitude;
        // The limits are squared distances, so 9 means 3 metres for both companion and player; NaN
        // or infinite positions fail.
        if (!EconomyRules.Finite(bodyDistance) || !EconomyRules.Finite(playerDistance)
            || bodyDistance > 9f || playerDistance > 9f) return false;
        // A sight line from the eye to a point 0.3 above the chest passes if nothing is hit, or if
        // the hit collider belongs to this same chest.
        return !Physics.Linecast(body.m_eye.position,
                target.transform.position + Vector3.up * .3f, out RaycastHit obstacle,
                LayerMask.GetMask("Default", "terrain", "piece", "static_solid")) ||
            (obstacle.collider &&
                obstacle.collider.GetComponentInParent<Container>() == target);
    }

    private string EconomyQueue(CompanionHumanoid body, CompanionEconomy economy,
        Func<bool> enqueue)
    {
        // enqueue is never called while another task exists or the economy is not ready.
        if (!EconomyCanQueue(economy))
            return L("economy.task_exists",
                "Сначала продолжи или отмени текущее поручение. Новое не добавлено.",
                "Resume or cancel the current task first. No new task was added.");
        bool accepted = enqueue();
        // The display is invalidated whether or not enqueue accepted the task.
        InvalidateEconomyDisplay();
        if (!accepted)
            return L("economy.queue_rejected",
                "Поручение не принято: проверь количество, права и доступность.",
                "Task rejected: check the quantity, permission and availability.");
        // If the companion refuses Economy mode, the queued task stays saved for a later resume.
        if (!body.Command(CompanionMode.Economy))
            return L("economy.queue_waiting",
                "Поручение сохранено, но сейчас начать нельзя. Его можно продолжить позже.",
                "Task saved, but it cannot start now. Resume it later.");
        return L("economy.queue_accepted",
            "Поручение сохранено. Выполненное количество покажу после действий с настоящими предметами.",
            "Task saved. Confirmed quantities will follow actual item operations.");
    }

    private string EconomyRights(EconomyGrant grant)
    {
        if (grant == null)
            return L("economy.no_access", "Доступ не выдан", "No access granted");
        string any = " (" + L("economy.any_item", "любые вещи", "any item") + ")";
        // Produces text like "take (any item), deposit · names · reserve N", where names beyond
        // EconomyListedNames are shown as a (+n) count.
        string take = (grant.Rights & EconomyContainerRights.Take) != 0 ?
            L("economy.take_right", "брать", "take") + (grant.TakesAny ? any : "") : "";
        if ((grant.Rights & EconomyContainerRights.Deposit) != 0)
            take += (take.Length > 0 ? ", " : "") +
                L("economy.deposit_right", "складывать", "deposit") +
                (grant.DepositsAny ? any : "");
        if ((grant.Rights & EconomyContainerRights.Production) != 0)
            take += (take.Length > 0 ? ", " : "") +
                L("economy.production_right", "производство", "production");
        List<string> items = grant.ListedItems;
        string listed = string.Join(", ",
            items.Take(EconomyListedNames).Select(EconomyItemName)) +
            (items.Count > EconomyListedNames
                ? " (+" + (items.Count - EconomyListedNames) + ")" : "");
        return take + " · " + (listed.Length > 0 ? listed + " · " : "") +
            L("economy.reserve", "запас ", "reserve ") + grant.Reserve;
    }

    private void EconomyRefreshGrantList()
    {
        economyGrantList = ChestRightGoods.Selected(economyGrantFuelBars,
            economyGrantFarm, economyGrantFeed).Where(EconomyItemExists).ToList();
        EconomyContainerRights rights =
            (economyGrantTake ? EconomyContainerRights.Take : 0) |
            (economyGrantDeposit ? EconomyContainerRights.Deposit : 0);
        // The item list is kept only when an enabled right is limited to listed items; if every
        // enabled right accepts any item, or no right is enabled, the list is cleared.
        if (!((rights & EconomyContainerRights.Take) != 0 && !economyGrantTakeAny ||
            (rights & EconomyContainerRights.Deposit) != 0 && !economyGrantDepositAny))
            economyGrantList.Clear();
        // With no rights selected the grant always counts as fitting.
        economyGrantFits = rights == 0 || EconomyGrantItems.Storable(
            economyGrantList, rights, economyGrantTakeAny, economyGrantDepositAny);
    }

    /// <summary>
    /// Returns false while ObjectDB is not loaded or the prefab is unknown.
    /// </summary>
    private static bool EconomyItemExists(string prefab) =>
        ObjectDB.instance && ObjectDB.instance.GetItemPrefab(prefab);
}
