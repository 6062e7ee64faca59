/*
 * Draws two IMGUI sections of the companion dialogue: a supply panel for the companion's
 * CompanionEconomy component, and a row for handing the player's selected inventory item to the
 * companion. Neither method changes game state while drawing. Each button copies the values it
 * needs into locals and passes a closure to QueueUiAction, and that closure returns the message
 * shown to the player. Closures that change economy state call InvalidateEconomyDisplay so the
 * next frame reads fresh permissions. Clicks that add or remove controls (material expander, craft
 * picker, page arrows) only set request flags, which are applied at the next Layout event.
 */
using Altarex.Valheim.LivingCompanion.Core;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class Plugin
    {
        /// <summary>
        /// Returns without drawing anything unless both the companion's CompanionEconomy and the
        /// local player exist. The buttons inside capture body, economy and player for their queued
        /// closures.
        /// </summary>
        void DrawEconomy(CompanionHumanoid body)
        {
            CompanionEconomy economy = body.GetComponent<CompanionEconomy>();
            Player player = Player.m_localPlayer;
            if (economy == null || player == null) return;
            // Keeps the caller's GUI.enabled so the finally block can restore it. Every
            // per-control enablement below is ANDed with this value, so the panel never enables a
            // control the caller had disabled.
            bool enabled = GUI.enabled;
            bool supply = economy.ReadyForControl;
            // EconomyDisplayState is only read when the economy reports ReadyForControl. A null
            // state disables Take, Deposit and Craft, and shows the saved-permissions-unavailable
            // text for each chest.
            EconomyState state = supply ? EconomyDisplayState(body) : null;
            // Unity IMGUI needs the same set of controls in the Layout and Repaint passes of a
            // frame. Changes that add or remove rows are therefore applied only here, at the start
            // of Layout, and never in the middle of a pass.
            if (Event.current.type == EventType.Layout)
            {
                // Refreshes the craft list before the picker toggle and page step below. PageOf
                // and Step then work on the list this frame will draw.
                EconomyRefreshCraftList(body, state);
                if (economyMaterialsMoreRequested)
                {
                    economyMaterialsMoreRequested = false;
                    economyMaterialsMore = !economyMaterialsMore;
                }
                EconomyRefreshGrantList();
                if (economyCraftToggleRequested)
                {
                    economyCraftToggleRequested = false;
                    economyCraftChoices = !economyCraftChoices;
                    // When the picker opens, it jumps to the page that holds the current
                    // economyCraft. The same 6 is passed to PageOf, Step, Page and PageCount, so
                    // they all agree on the page size.
                    if (economyCraftChoices) economyCraftPage = UiCraftPickerModel.PageOf(economyCraftList, economyCraft, 6);
                }
                if (economyCraftPageStep != 0)
                {
                    // Applies the pending arrow step (-1 or 1), using the current list count, then
                    // clears it so one click moves at most one page.
                    economyCraftPage = UiCraftPickerModel.Step(economyCraftPage, economyCraftPageStep, economyCraftList.Count, 6);
                    economyCraftPageStep = 0;
                }
            }
            EconomyTask task = economy.ActiveTask;
            GUILayout.Label(L("economy.title", "Хозяйство", "Supplies and crafting"));
            // The status line picks the first case that applies: unavailable or failed economy,
            // then a pending transfer being reconciled, then the active task, and otherwise idle.
            if (!supply || economy.Failed)
            {
                // A non-empty LastReason is shown instead of the generic unavailable text.
                GUILayout.Label(economy.LastReason.Length > 0 ? economy.LastReason :
                    L("economy.unavailable", "Состояние хозяйства сейчас недоступно.", "Supply state is unavailable now."));
            }
            else if (economy.HasPendingOperation)
            {
                GUILayout.Label(L("economy.reconciling", "Проверяю сохранённую передачу. Новые операции пока недоступны.", "Reconciling a saved transfer. New operations are unavailable."));
            }
            else if (task != null)
            {
                // Any kind that is neither Craft nor Take is labelled as Deposit.
                string verb = task.Kind == EconomyTaskKind.Craft ? L("economy.craft_task", "Изготовить", "Craft") :
                    task.Kind == EconomyTaskKind.Take ? L("economy.take_task", "Взять", "Take") : L("economy.deposit_task", "Сложить", "Deposit");
                // Only craft tasks add a unit. For example, a craft task with 2 of 5 done reads
                // "Craft <item> · 2/5 batches · <state>", while take and deposit tasks show bare
                // counts.
                string unit = task.Kind == EconomyTaskKind.Craft ? L("economy.batches", " партий", " batches") : "";
                GUILayout.Label($"{verb} {EconomyItemName(task.Item)} · {task.Completed}/{task.Requested}{unit} · {EconomyTaskState(task.Status)}");
                if (!string.IsNullOrEmpty(task.Reason)) GUILayout.Label(task.Reason);
            }
            else GUILayout.Label(L("economy.idle", "Нет текущего хозяйственного поручения.", "No active supply task."));
            try
            {
                // While HasPendingOperation is true, every control from here down is disabled, not
                // only the task buttons.
                GUI.enabled = enabled && supply && !economy.HasPendingOperation;
                if (task != null)
                {
                    // The task id is captured at click time. When the closure runs, it refuses to
                    // act if a different task (or none) has become active in the meantime.
                    string taskId = task.Id;
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(L("economy.resume", "Продолжить поручение", "Resume task")))
                        QueueUiAction(() =>
                        {
                            if (economy.ActiveTask?.Id != taskId || !economy.ResumeActive(player))
                                return L("economy.resume_rejected", "Это поручение сейчас нельзя продолжить.", "This task cannot resume now.");
                            InvalidateEconomyDisplay();
                            // A successful resume is reported as retained even when switching to
                            // Economy mode fails. The task is not undone in that case.
                            return body.Command(CompanionMode.Economy)
                                ? L("economy.resumed", "Продолжаю сохранённое поручение с подтверждённого этапа.", "Resuming the saved task from verified progress.")
                                : L("economy.resume_waiting", "Поручение сохранено для продолжения; сейчас начать нельзя.", "Task retained for resumption; it cannot start now.");
                        });
                    if (GUILayout.Button(L("economy.cancel", "Отменить поручение", "Cancel task")))
                        QueueUiAction(() =>
                        {
                            if (economy.ActiveTask?.Id != taskId || !economy.CancelActive(player))
                                return L("economy.cancel_rejected", "Отмена недоступна до проверки незавершённой передачи.", "Cancellation is unavailable until the pending transfer is reconciled.");
                            InvalidateEconomyDisplay();
                            // The companion is sent to Stay only if it is still in Economy mode,
                            // so cancelling does not override a mode the player chose meanwhile.
                            if (body.Mode == CompanionMode.Economy) body.Command(CompanionMode.Stay);
                            return L("economy.cancelled_result", "Поручение отменено. Уже переданные предметы остаются на своих местах.", "Task cancelled. Items already transferred remain where they are.");
                        });
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(8f); GUILayout.BeginHorizontal();
                GUILayout.Label(L("economy.material", "Материал", "Material"), GUILayout.Width(80f));
                // These toggles work as radio buttons. Clicking an unselected one sets
                // economyItem, and clicking the selected one leaves it unchanged.
                foreach (string resource in EconomyMaterials)
                    if (GUILayout.Toggle(economyItem == resource, EconomyItemName(resource), "Button")) economyItem = resource;
                // The text field is limited to 4 characters, which is enough for the 1000 upper
                // bound checked below.
                GUILayout.Label(L("economy.quantity", "Кол-во", "Qty"), GUILayout.Width(55f)); economyAmount = GUILayout.TextField(economyAmount, 4, GUILayout.Width(64f)); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                {
                    // If the selected item is not among the main EconomyMaterials, its name is
                    // appended to the expander label. The selection stays visible while the extra
                    // rows are collapsed.
                    bool customMaterial = Array.IndexOf(EconomyMaterials, economyItem) < 0;
                    if (GUILayout.Button((economyMaterialsMore ? "▴ " : "▾ ") + L("economy.material_more", "Ещё материалы", "More materials") +
                            (customMaterial ? " · " + EconomyItemName(economyItem) : "")))
                        economyMaterialsMoreRequested = true;
                }
                GUILayout.EndHorizontal();
                if (economyMaterialsMore)
                    for (int m = EconomyMaterials.Length; m < EconomyPickerMaterials.Length; m += 6)
                    {
                        GUILayout.BeginHorizontal();
                        for (int c = m; c < Math.Min(m + 6, EconomyPickerMaterials.Length); c++)
                            if (GUILayout.Toggle(economyItem == EconomyPickerMaterials[c],
                                    EconomyItemName(EconomyPickerMaterials[c]), "Button")) economyItem = EconomyPickerMaterials[c];
                        GUILayout.EndHorizontal();
                    }
                // Accepts only integers from 1 to 1000. Inputs such as "0", "1001" or "abc" show
                // the range hint and disable Take and Deposit on every chest row.
                bool amountValid = int.TryParse(economyAmount, out int amount) && amount >= 1 && amount <= 1000;
                if (!amountValid) GUILayout.Label(L("economy.quantity_range", "Введи целое количество от 1 до 1000.", "Enter a whole quantity from 1 to 1000."));
                GUILayout.BeginHorizontal(); GUILayout.Label(L("economy.grant_options", "Выдаваемые права", "Grant options"), GUILayout.Width(150f));
                economyGrantTake = GUILayout.Toggle(economyGrantTake, L("economy.take_right", "брать", "take"));
                economyGrantTakeAny = GUILayout.Toggle(economyGrantTakeAny,
                    L("economy.any_item", "любые вещи", "any item"));
                economyGrantDeposit = GUILayout.Toggle(economyGrantDeposit,
                    L("economy.deposit_right", "складывать", "deposit"));
                economyGrantDepositAny = GUILayout.Toggle(economyGrantDepositAny,
                    L("economy.any_item", "любые вещи", "any item"));
                GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); GUILayout.Label(L("economy.grant_groups", "Добавить в список", "Also include"), GUILayout.Width(150f));
                economyGrantFuelBars = GUILayout.Toggle(economyGrantFuelBars,
                    L("economy.group_fuel_bars", "уголь и слитки", "coal and metal bars"));
                economyGrantFarm = GUILayout.Toggle(economyGrantFarm,
                    L("economy.group_farm", "мёд, живица, перья, яйца", "honey, sap, feathers, eggs"));
                economyGrantFeed = GUILayout.Toggle(economyGrantFeed,
                    L("economy.group_feed", "корм для животных", "animal feed"));
                GUILayout.EndHorizontal();
                // economyGrantFits gates the Grant buttons. While it is false, this line reports
                // the listed count against the per-chest limit of 32.
                if (!economyGrantFits) GUILayout.Label(CompanionLocalization.Format("economy.grant_too_many", "Предметов в списке: {0}, а для одного сундука можно не больше {1}: сними группу или отметь «любые вещи».", "{0} items are listed, but one chest allows at most {1}: untick a group or tick \"any item\".", economyGrantList.Count, 32));
                GUILayout.Label(L("economy.grant_scope_all", "«Разрешить» заменяет права на выбранные: древесина, камень, смола, кремень, медная руда, металлолом; запас 1 каждого материала.", "Grant replaces permissions with the selected rights for wood, stone, resin, flint, copper ore and iron scrap; reserve 1 of each material."));
                GUILayout.Label(L("economy.grant_scope_any", "«Любые вещи» распространяют право на всё: брать можно всё, что лежит в сундуке, а складывать — всё, что я решу нести. Список тогда относится только ко второму праву. Группы добавляют в список перечисленные предметы.", "\"Any item\" extends the right to everything: I may take whatever the chest holds and put in whatever I decide to carry. The list then applies only to the other right. Each group adds the items it names to the list."));
                var containers = CompanionInteractionSnapshot.ObservedContainers(body, player);
                foreach (var observed in containers)
                {
                    Container container = observed.Target;
                    if (container == null) continue;
                    // When the container has m_rootObjectOverride set, the ZNetView is read from
                    // that root object. Rows without a valid network view are skipped.
                    ZNetView view = container.m_rootObjectOverride ? container.m_rootObjectOverride.GetComponent<ZNetView>() : container.GetComponent<ZNetView>();
                    if (!view || !view.IsValid()) continue;
                    // The ZDOID identifies the chest. Saved grants are matched on both its UserID
                    // and its ID, and grant is null when no grant matches or state is null.
                    ZDOID containerId = view.GetZDO().m_uid;
                    EconomyGrant grant = state?.Grants.FirstOrDefault(g => g.User == containerId.UserID && g.Id == containerId.ID);
                    GUILayout.Label(observed.Caption);
                    GUILayout.Label(state == null ? L("economy.rights_unavailable", "Сохранённые права недоступны.", "Saved permissions are unavailable.") : EconomyRights(grant));
                    GUILayout.BeginHorizontal();
                    // canQueue is computed once per chest row. Take is then enabled only if the
                    // chest's grant allows Take for the currently selected material.
                    bool canQueue = enabled && amountValid && EconomyCanQueue(economy) && state != null; GUI.enabled = canQueue && grant != null && grant.Allows(EconomyContainerRights.Take, economyItem);
                    if (GUILayout.Button(L("economy.take", "Взять", "Take")))
                    {
                        // The item and amount are copied now, so later edits to economyItem or
                        // economyAmount cannot change a request that is already queued.
                        string requestedItem = economyItem; int requestedQuantity = amount;
                        // EconomyTargetCurrent rechecks the chest when the closure runs. If the
                        // chest or access changed after the click, the task is not queued and the
                        // player is told so.
                        QueueUiAction(() => EconomyTargetCurrent(body, player, container, containerId)
                            ? EconomyQueue(body, economy, () => economy.QueueTake(player, containerId, requestedItem, requestedQuantity))
                            : L("economy.target_changed", "Сундук или доступ изменился. Поручение не добавлено.", "The container or access changed. No task was added."));
                    }
                    // Deposit follows the same rule as Take, but checks the Deposit right of the
                    // grant for the selected item.
                    GUI.enabled = canQueue && grant != null && grant.Allows(EconomyContainerRights.Deposit, economyItem);
                    if (GUILayout.Button(L("economy.deposit", "Сложить", "Deposit")))
                    {
                        string requestedItem = economyItem; int requestedQuantity = amount;
                        QueueUiAction(() => EconomyTargetCurrent(body, player, container, containerId)
                            ? EconomyQueue(body, economy, () => economy.QueueDeposit(player, containerId, requestedItem, requestedQuantity))
                            : L("economy.target_changed", "Сундук или доступ изменился. Поручение не добавлено.", "The container or access changed. No task was added."));
                    }
                    // Builds the rights mask from the two right toggles. With neither toggle
                    // ticked the mask is 0, and Grant stays disabled. The "any item" flags are
                    // passed on separately.
                    EconomyContainerRights rights = (economyGrantTake ? EconomyContainerRights.Take : 0) |
                        (economyGrantDeposit ? EconomyContainerRights.Deposit : 0);
                    GUI.enabled = enabled && supply && !economy.HasPendingOperation && rights != 0 && economyGrantFits;
                    // The grant list and the "any item" flags are snapshotted at click time, like
                    // the take and deposit values.
                    string[] grantNames = economyGrantList.ToArray();
                    bool grantTakeAny = economyGrantTakeAny;
                    bool grantDepositAny = economyGrantDepositAny;
                    if (GUILayout.Button(L("economy.grant", "Разрешить", "Grant"))) QueueUiAction(() =>
                    { bool granted = EconomyTargetCurrent(body, player, container, containerId) && economy.GrantContainer(player, container, rights, grantNames, 1, grantTakeAny, grantDepositAny);
                        // The display is invalidated whether or not the grant succeeded, so the
                        // row shows the saved permissions on the next frame either way.
                        InvalidateEconomyDisplay();
                        return granted ? L("economy.granted", "Права для этого сундука сохранены.", "Permissions saved for this container.") : L("economy.grant_rejected", "Права не выданы: сундук занят, закрыт или недоступен.", "Permission rejected: the container is busy, locked or inaccessible."); });
                    // Revoke is enabled only when this chest already has a matching grant.
                    GUI.enabled = enabled && supply && !economy.HasPendingOperation && grant != null;
                    if (GUILayout.Button(L("economy.revoke", "Отозвать", "Revoke"))) QueueUiAction(() =>
                    { bool revoked = EconomyTargetCurrent(body, player, container, containerId) && economy.RevokeContainer(player, containerId);
                        InvalidateEconomyDisplay();
                        return revoked ? L("economy.revoked", "Доступ к этому сундуку отозван.", "Access to this container revoked.") : L("economy.revoke_rejected", "Доступ не изменён: проверь текущую передачу и состояние сундука.", "Access unchanged: check the current transfer and container state."); });
                    // Restores the panel-level enablement so the next chest row starts from the
                    // same baseline.
                    GUILayout.EndHorizontal(); GUI.enabled = enabled && supply && !economy.HasPendingOperation;
                }
                if (containers.Count == 0) GUILayout.Label(L("economy.no_chest", "Подойди вместе со мной к сундуку, в пределах 3 м.", "Meet me within 3 m of a chest."));
                if (CompanionInteractionSnapshot.ContainerScanIncomplete) GUILayout.Label(L("economy.partial_scan", "Обзор ограничен: показаны ближайшие наблюдаемые сундуки; полный список не подтверждён.", "Limited view: nearest observed chests shown; the full list is unconfirmed."));
                GUILayout.Space(8f); GUILayout.BeginHorizontal();
                GUILayout.Label(L("economy.crafting", "Изготовление", "Crafting"), GUILayout.Width(120f));
                // Opening or closing the craft picker is deferred to the next Layout event through
                // economyCraftToggleRequested.
                if (GUILayout.Button(EconomyItemName(economyCraft) + " ▾")) economyCraftToggleRequested = true;
                // This first check uses only the saved craft permissions. It decides whether the
                // Craft button is enabled.
                bool canCraft = state != null && state.CraftPermissions.Contains(economyCraft);
                GUI.enabled = enabled && EconomyCanQueue(economy) && canCraft;
                if (GUILayout.Button(L("economy.craft_one", "Изготовить", "Craft"), GUILayout.Width(150f)))
                {
                    string requestedItem = economyCraft;
                    // Each click queues a single craft batch of the item selected at click time.
                    QueueUiAction(() => EconomyQueue(body, economy, () => economy.QueueCraft(player, requestedItem, 1)));
                }
                GUILayout.EndHorizontal(); GUI.enabled = enabled && supply && !economy.HasPendingOperation;
                if (economyCraftChoices)
                {
                    // Each line from Page is either a group caption or a row of picks. Continued
                    // marks a group that carries over from the previous page, and it is shown with
                    // a trailing ellipsis.
                    foreach (var line in UiCraftPickerModel.Page(economyCraftList, economyCraftPage, 6, 3))
                    {
                        if (line.Caption)
                        {
                            var (key, ru, en) = UiCraftPickerModel.Caption(line.Group);
                            GUILayout.Label(L(key, ru, en) + (line.Continued ? " …" : ""));
                        }
                        GUILayout.BeginHorizontal();
                        foreach (var pick in line.Items)
                            if (GUILayout.Toggle(economyCraft == pick.Prefab, EconomyCraftLabel(pick), "Button")) economyCraft = pick.Prefab;
                        GUILayout.EndHorizontal();
                    }
                    int pages = UiCraftPickerModel.PageCount(economyCraftList.Count, 6);
                    // The page arrows only set economyCraftPageStep. The page itself changes at
                    // the next Layout event.
                    if (pages > 1)
                    {
                        GUILayout.BeginHorizontal();
                        if (GUILayout.Button("◀", GUILayout.Width(40f))) economyCraftPageStep = -1;
                        GUILayout.Label(CompanionLocalization.Format("economy.pick.page", "стр. {0} из {1}", "page {0} of {1}", economyCraftPage + 1, pages), GUILayout.Width(110f));
                        if (GUILayout.Button("▶", GUILayout.Width(40f))) economyCraftPageStep = 1;
                        GUILayout.EndHorizontal();
                    }
                }
                // Recomputed after the picker, because a toggle above may have changed
                // economyCraft this frame. It is also false while a lease is held for this same
                // item as UpgradeLease, and then the button offers to allow the item instead of
                // revoking it.
                canCraft = state != null && state.CraftPermissions.Contains(economyCraft) && (!state.LeaseHeld || state.UpgradeLease != economyCraft);
                GUILayout.BeginHorizontal();
                GUILayout.Label(canCraft ? L("economy.craft_allowed", "Изготовление разрешено", "Crafting allowed")
                    : L("economy.craft_denied", "Изготовление не разрешено", "Crafting not allowed"));
                if (GUILayout.Button(canCraft ? L("economy.craft_revoke", "Отозвать право", "Revoke permission") : L("economy.craft_grant", "Разрешить предмет", "Allow item")))
                {
                    string requestedItem = economyCraft; bool wanted = !canCraft;
                    // full is only used to choose the message when SetCraftPermission reports no
                    // change. For example, with 8 explicit permissions already saved, a refused
                    // request to allow another item gets the "too many" text, not "unchanged".
                    bool full = wanted && state != null && state.ExplicitCraftCount >= 8;
                    QueueUiAction(() => { bool changed = economy.SetCraftPermission(player, requestedItem, wanted); InvalidateEconomyDisplay();
                        economyCraftListAt = 0f;
                        return changed ? L("economy.craft_permission_saved", "Право изготовления для выбранного предмета сохранено.", "Craft permission saved for the selected item.")
                            : full ? L("economy.craft_permission_full", "Уже разрешено слишком много предметов для изготовления: сначала отзови одно право.", "Too many items are already allowed for crafting: revoke one permission first.")
                            : L("economy.permission_unchanged", "Право не изменено.", "Permission unchanged."); });
                }
                GUILayout.EndHorizontal();
                // Shows the count of explicit craft permissions against 8, and 0 when state is
                // null.
                GUILayout.Label(CompanionLocalization.Format("economy.craft_slots", "Право на предмет позволяет и улучшать его, если он на мне. Занято {0} из {1}.", "An item permission also lets me upgrade it while I wear it. {0} of {1} used.", state?.ExplicitCraftCount ?? 0, 8));
                bool wornUpgrades = state != null && state.UpgradeWornGear;
                GUILayout.BeginHorizontal();
                GUILayout.Label(wornUpgrades
                    ? L("economy.upgrade_worn_on", "Улучшать надетое снаряжение: разрешено (слот не занимает)", "Upgrade worn gear: allowed (uses no slot)")
                    : L("economy.upgrade_worn_off", "Улучшать надетое снаряжение: не разрешено", "Upgrade worn gear: not allowed"));
                if (GUILayout.Button(wornUpgrades
                        ? L("economy.craft_revoke", "Отозвать право", "Revoke permission")
                        : L("economy.grant", "Разрешить", "Grant"), GUILayout.Width(150f)))
                {
                    // The new value is the opposite of what was drawn this frame. That drawn value
                    // is read from state, or treated as off when state is null.
                    bool wanted = !wornUpgrades;
                    QueueUiAction(() =>
                    {
                        bool changed = economy.SetWornGearUpgrades(player, wanted);
                        InvalidateEconomyDisplay();
                        economyCraftListAt = 0f;
                        return changed
                            ? (wanted
                                ? L("economy.upgrade_worn_saved", "Разрешено: дома у станции буду сам улучшать надетое снаряжение из материалов рюкзака и разрешённых сундуков.", "Allowed: at home I will upgrade my worn gear at a station from my pack and the chests you allowed.")
                                : L("economy.upgrade_worn_removed", "Больше не улучшаю надетое снаряжение сам.", "I no longer upgrade my worn gear on my own."))
                            : L("economy.permission_unchanged", "Право не изменено.", "Permission unchanged.");
                    });
                }
                GUILayout.EndHorizontal();
                // The button label names the action that the click will take, which is the
                // opposite of the current Autonomous value.
                if (GUILayout.Button(economy.Autonomous ? L("economy.autonomy_off", "Выключить самостоятельное хозяйство", "Disable autonomous supply work") : L("economy.autonomy_on", "Включить хозяйство в выданных правах", "Enable supply work within granted rights")))
                {
                    bool wanted = !economy.Autonomous;
                    QueueUiAction(() => { bool changed = economy.SetAutonomy(player, wanted); InvalidateEconomyDisplay();
                        if (!changed) return L("economy.rule_unchanged", "Правило не изменено.", "Rule unchanged.");
                        // When autonomy is enabled, the closure also tries to switch to Economy
                        // mode. If that switch fails, the rule stays saved and the message says
                        // work cannot start now.
                        return wanted && !body.Command(CompanionMode.Economy) ? L("economy.autonomy_waiting", "Правило сохранено; сейчас начать работу нельзя.", "Rule saved; work cannot start now.") : L("economy.rule_saved", "Правило самостоятельного хозяйства сохранено.", "Autonomous supply rule saved."); });
                }
            }
            finally { GUI.enabled = enabled; }
        }

        /// <summary>
        /// Draws the quantity field and Give button for selectedPlayerItem. The actual transfer
        /// runs later, in a queued closure.
        /// </summary>
        void DrawGiveSelected(DialogueWindowTheme theme, CompanionHumanoid body, Player player, bool nearby)
        {
            ItemDrop.ItemData selected = selectedPlayerItem;
            // A new selection resets the quantity to "1", so an amount typed for one item never
            // carries over to another.
            if (giveSelection != selected) { giveSelection = selected; giveSelectedAmount = "1"; }
            // The check comes after the reset, so clearing the selection still clears
            // giveSelection.
            if (selected == null || player == null) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(L("items.give_quantity", "Отдать количество", "Give quantity"), theme.Muted, GUILayout.Width(132f));
            giveSelectedAmount = GUILayout.TextField(giveSelectedAmount, 5, GUILayout.Width(54f));
            // "All" fills in the whole stack, formatted with the invariant culture so
            // BasicUiInputs.Quantity can parse it back.
            if (GUILayout.Button(L("items.give_all", "Всё", "All"), theme.Choice, GUILayout.Width(50f)))
                giveSelectedAmount = selected.m_stack.ToString(CultureInfo.InvariantCulture);
            bool quantityValid = BasicUiInputs.Quantity(giveSelectedAmount, selected.m_stack, out int givenAmount);
            // When the quantity is invalid, policy is set to EquippedWholeStack, which is not
            // None, so the button stays disabled. The quantity hint still wins below, because
            // !quantityValid is checked first.
            GiveReason policy = quantityValid
                ? (GiveReason)InventoryGiveRules.ItemPolicy(
                    selected.m_shared.m_questItem, selected.m_equipped, givenAmount, selected.m_stack)
                : GiveReason.EquippedWholeStack;
            bool enabled = GUI.enabled;
            // Giving also requires being nearby and that the player's inventory still contains
            // this exact item object.
            GUI.enabled = enabled && nearby && quantityValid && policy == GiveReason.None &&
                          player.GetInventory().ContainsItem(selected);
            if (GUILayout.Button(L("items.give_selected", "Отдать выбранное", "Give selected"), theme.Primary,
                    GUILayout.MinWidth(120f), GUILayout.ExpandWidth(true)))
            {
                ItemDrop.ItemData expected = selected;
                int requestedAmount = givenAmount;
                // The quote is captured at click time. If capture fails, its reason is queued as
                // the message and no give is attempted.
                if (body.TryCaptureInventoryGiveQuote(player, expected, out CompanionInventoryGiveQuote quote, out string captureReason))
                    QueueUiAction(() =>
                    {
                        // The closure reads Player.m_localPlayer when it runs, rather than the
                        // captured player. The reason set by TryGiveInventoryItem is returned as
                        // the message.
                        body.TryGiveInventoryItem(Player.m_localPlayer, quote, requestedAmount, out _, out string reason);
                        return reason;
                    });
                else QueueUiAction(() => captureReason);
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            if (!quantityValid)
                GUILayout.Label(L("items.give_invalid", "Укажи целое число от 1 до количества в этой ячейке.", "Enter a whole number from 1 to the quantity in this slot."), theme.Hint);
            else if (policy != GiveReason.None)
                GUILayout.Label(InventoryGiveTranslationDefaults.Text(policy), theme.Hint);
            // When the player is not nearby, the row stays visible but the Give button is
            // disabled. This hint explains the distance and line-of-sight rule.
            if (!nearby) GUILayout.Label(L("items.give_remote", "Издали твой рюкзак только виден. Отдать предмет можно при встрече: до 3 м, с прямой видимостью.", "From afar your pack is view-only. You can hand an item over when we meet: within 3 m and in line of sight."), theme.Hint);
        }
    }
}
