/*
 * Draws parts of the companion dialogue window in IMGUI: the gather/harvest selector, the row for
 * taking a selected item, shared theme and scale helpers, and the conversation state. Button
 * presses do not act during drawing. They store a closure or a line of speech in one pending slot
 * through QueueUiAction or QueueSpeech, bound to the current Panel body. TickConversationUi later
 * empties that slot once, drops it if the panel body changed, and checks distance or permission
 * again before it runs. Results become replies through AddReply, which keeps the conversation
 * text, the talk history and the map of full reply texts in step. Speak sends typed text to the
 * local dialogue component or, for a remote panel, through RemotePanelSay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
public sealed partial class Plugin : BaseUnityPlugin
{
    // ------------------------------------------------------------------ UI

    private void DrawTargetGatherSelector(DialogueWindowTheme theme, CompanionHumanoid body)
    {
        GUILayout.Label(UiShell("ui.work.gather.title"), theme.Heading);
        GUILayout.BeginHorizontal();
        // The two toggles act as a radio pair. Each returns its shown state or the clicked state,
        // so clicking the inactive one flips gatherWithTool, while the active one only writes back
        // the value it already has.
        if (GUILayout.Toggle(!gatherWithTool, L("gather.mode_ready", "Собрать готовое", "Gather ready resources"), gatherWithTool ? theme.Choice : theme.SelectedTab,
            GUILayout.MinWidth(200.0f), GUILayout.Height(32.0f)))
        {
            gatherWithTool = false;
        }

        if (GUILayout.Toggle(gatherWithTool, L("harvest.mode_tool", "Добыть инструментом", "Harvest with a tool"), gatherWithTool ? theme.SelectedTab : theme.Choice,
            GUILayout.MinWidth(200.0f), GUILayout.Height(32.0f)))
        {
            gatherWithTool = true;
        }

        GUILayout.EndHorizontal();

        // Only sets a request flag. liveChoicesOpen itself is not changed in this method, so the
        // arrow shows the state as it was at the start of this pass.
        if (GUILayout.Button((liveChoicesOpen ? "▴ " : "▾ ") + UiShell("ui.choice.title"), theme.Link))
        {
            requestedLiveToggle = true;
        }

        if (liveChoicesOpen)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(UiShell("ui.choice.filter"), theme.Muted, GUILayout.Width(150.0f));
            // Unity's TextField caps the filter at 24 characters.
            liveFilter = GUILayout.TextField(liveFilter, 24, GUILayout.Width(220.0f));
            GUILayout.EndHorizontal();
            if (!liveReady)
            {
                GUILayout.Label(UiShell("ui.choice.loading"), theme.Hint);
            }
        }

        // Choices are built even when the live list is closed. The "empty" hint only appears once
        // the list is open and loading has finished.
        var choices = CurrentChoices(gatherWithTool);
        if (liveChoicesOpen && liveReady && choices.Length == 0)
        {
            GUILayout.Label(UiShell("ui.choice.empty"), theme.Hint);
        }

        // Full-width button grid, three per row: a 28px inset, the margins and the gaps come off the
        // content width.
        float chipWidth = Mathf.Clamp(
            Mathf.Floor((uiContentRect.width - 28.0f - 18.0f - 12.0f) / 3.0f),
            140.0f, 300.0f);
        // Lays out rows of three. With 7 choices, rows 0, 1 and 2 are drawn, and in row 2 only
        // index 6 is drawn before index 7 hits the break. For the width above, a 400px content
        // rect gives floor(342/3)=114, which is clamped up to 140.
        for (int row = 0; row * 3 < choices.Length; row++)
        {
            GUILayout.BeginHorizontal();
            for (int column = 0; column < 3; column++)
            {
                int index = row * 3 + column;
                if (index >= choices.Length)
                {
                    break;
                }

                string prefab = choices[index];
                ItemDrop item = CachedItemDrop(prefab);
                // GetRect reserves layout space, and everything inside the chip is then drawn with
                // absolute GUI calls against this rect.
                Rect rect = GUILayoutUtility.GetRect(chipWidth, 50.0f, GUILayout.Width(chipWidth));
                bool enabled = GUI.enabled;
                // A chip is disabled when no ItemDrop is cached for its prefab. The outer
                // GUI.enabled is saved so that an already disabled window stays disabled, and it
                // is restored at the end of the cell.
                GUI.enabled = enabled && item != null;
                // Gather mode and harvest mode keep separate selections, so the highlight and the
                // click both use the field for the current mode.
                string magazine = gatherWithTool ? harvestSelected : gatherSelected;
                // The button has an empty caption because the icon and the labels are painted over
                // its rect afterwards.
                if (GUI.Button(rect, "", magazine == prefab ? theme.SelectedTab : theme.Choice))
                {
                    if (gatherWithTool)
                    {
                        harvestSelected = prefab;
                    }
                    else
                    {
                        gatherSelected = prefab;
                    }
                }

                if (item != null)
                {
                    DrawItemIcon(new Rect(rect.x + 7.0f, rect.y + 10.0f, 29.0f, 29.0f), item.m_itemData);
                }

                // Pinned rows use a single curated name. Live rows get a name line and a metadata
                // line, each trimmed by FitLine to the label width.
                if (IsPinnedChoice(prefab, gatherWithTool))
                {
                    // Curated row: fixed coordinates and copy.
                    GUI.Label(new Rect(rect.x + 43.0f, rect.y + 6.0f, rect.width - 49.0f, 40.0f),
                        gatherWithTool ? HarvestChoiceName(prefab) : GatherChoiceName(prefab), theme.Muted);
                }
                else
                {
                    GUI.Label(new Rect(rect.x + 43.0f, rect.y + 2.0f, rect.width - 49.0f, 26.0f),
                        FitLine("live.n." + prefab, LiveChoiceName(prefab, gatherWithTool), rect.width - 49.0f, theme.Muted), theme.Muted);
                    GUI.Label(new Rect(rect.x + 43.0f, rect.y + 27.0f, rect.width - 49.0f, 20.0f),
                        FitLine("live.m." + prefab, LiveChoiceMeta(prefab, gatherWithTool), rect.width - 49.0f, theme.Hint), theme.Hint);
                }
                GUI.enabled = enabled;
            }

            GUILayout.EndHorizontal();
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label(UiShell("ui.work.presets"), theme.Hint, GUILayout.Width(104.0f));
        // Presets only write text into gatherAmount. Validation happens later, in the same pass,
        // through BasicUiInputs.Quantity.
        foreach (int preset in UiChoiceModel.QuantityPresets)
        {
            if (GUILayout.Button(preset.ToString(CultureInfo.InvariantCulture), theme.SmallButton, GUILayout.Width(36.0f), GUILayout.Height(24.0f)))
            {
                gatherAmount = preset.ToString(CultureInfo.InvariantCulture);
            }
        }
        GUILayout.Space(24.0f);
        GUILayout.Label(UiShell("ui.work.radius_presets"), theme.Hint, GUILayout.Width(96.0f));
        // The three radius presets sit at the ends and the middle of the 12–64 m range that the
        // hint text states.
        foreach (int radius in new[] { 12, 32, 64 })
        {
            if (GUILayout.Button(radius.ToString(CultureInfo.InvariantCulture), theme.SmallButton, GUILayout.Width(36.0f), GUILayout.Height(24.0f)))
            {
                gatherRadius = radius.ToString(CultureInfo.InvariantCulture);
            }
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label(L("gather.quantity", "Количество", "Quantity"), theme.Muted, GUILayout.Width(104.0f));
        if (GUILayout.Button(UiShell("ui.work.stepper.minus"), theme.SmallButton, GUILayout.Width(28.0f), GUILayout.Height(28.0f)))
        {
            gatherAmount = StepAmount(gatherAmount, -1);
        }

        // The 3-character cap matches the two-digit limit of 20. Anything typed is still checked
        // by Quantity below.
        gatherAmount = GUILayout.TextField(gatherAmount, 3, GUILayout.Width(54.0f));
        if (GUILayout.Button(UiShell("ui.work.stepper.plus"), theme.SmallButton, GUILayout.Width(28.0f), GUILayout.Height(28.0f)))
        {
            gatherAmount = StepAmount(gatherAmount, 1);
        }

        GUILayout.Space(10.0f);
        GUILayout.Label(L("gather.radius", "Радиус, м", "Radius, m"), theme.Muted, GUILayout.Width(96.0f));
        gatherRadius = GUILayout.TextField(gatherRadius, 5, GUILayout.Width(59.0f));
        // Quantity is capped at 20, and both the amount and the radius must parse before the start
        // button is enabled.
        bool gatherInputOk = BasicUiInputs.Quantity(gatherAmount, 20, out int gatherInteger) &&
                             BasicUiInputs.Radius(gatherRadius, out float gatherRadiusOk);
        // Only a main card can be ordered directly; for any other row the press is suppressed.
        bool gatherPinned = IsPinnedChoice(gatherWithTool ? harvestSelected : gatherSelected, gatherWithTool);
        string gatherReject = L("gather.not_direct", "Прямым приказом берётся только основная карточка. Выбери одну из основных карточек.", "Only a main card can be ordered directly. Pick one of the main cards.");
        bool gatherEnabled = GUI.enabled;
        // Start needs local interaction, valid inputs and a pinned selection for the current mode.
        // Any one of them failing greys the button out.
        GUI.enabled = gatherEnabled && body.CanInteractLocally() && gatherInputOk && gatherPinned;
        // An unpinned selection shows a generic caption with the rejection text as its tooltip.
        // The button is disabled in that case anyway.
        if (GUILayout.Button(gatherPinned ? new GUIContent(gatherWithTool ? L("harvest.start", "Начать добычу", "Start harvesting") : L("gather.start", "Начать сбор", "Start gathering")) : new GUIContent(UiShell("ui.choice.order"), gatherReject), theme.Primary, GUILayout.Width(190.0f)))
        {
            // Values are copied into locals so the queued closure uses what was selected at the
            // moment of the press, not fields edited before the next tick.
            bool tool = gatherWithTool;
            string prefab = tool ? harvestSelected : gatherSelected;
            int amount = gatherInteger;
            // The out variable from the short-circuited && above is not definitely assigned in
            // this block, so the radius text is parsed again. The button is only enabled when it
            // parsed before.
            BasicUiInputs.Radius(gatherRadius, out float radius);
            bool follow = body.FollowForage;
            // Runs later in TickConversationUi under the default gate, CanInteractLocally. The
            // player is read at run time, and the returned Message becomes the companion's reply.
            QueueUiAction(() => tool ? body.StartHarvest(Player.m_localPlayer, prefab, amount, radius).Message : body.StartSelectedGather(Player.m_localPlayer, prefab, amount, radius, follow).Message);
        }
        GUI.enabled = gatherEnabled;
        GUILayout.EndHorizontal();
        // Shows the mode's limits while the inputs are valid, and the shared correction hint while
        // they are not.
        GUILayout.Label(gatherInputOk
            ? (gatherWithTool
                ? L("harvest.bounds", "Нужен свой топор для дерева или кирка для руды. Железо — из доступных кусков металлолома. До 20 единиц, радиус 12–64 м; работа с найденными источниками рядом.", "I need my own axe for wood or pickaxe for ore. Iron comes from reachable scrap piles. Up to 20 units within 12–64 m, from sources found nearby.")
                : L("gather.bounds", "Подбирает готовые предметы и собирает растения. Древесину здесь подбирает с земли. До 20 единиц, радиус 12–64 м. При сборе в пути остаётся в пределах 6 м от тебя.", "Picks up ready items and gathers plants. Wood here is picked up from the ground. Up to 20 units within 12–64 m. While gathering on the road, stays within 6 m of you."))
            : L("gather.invalid", "Количество: 1–20. Радиус: 12–64 м. Исправь значения перед запуском.", "Quantity: 1–20. Radius: 12–64 m. Correct the values before starting."), theme.Hint);
        if (!gatherPinned)
        {
            GUILayout.Label(gatherReject, theme.Hint);
        }
        if (!body.CanInteractLocally())
        {
            // An inventory lock takes priority over the distance or remote explanation.
            GUILayout.Label(body.InventoryMutationLocked
                    ? L("tasks.pending", "Незавершённую передачу нужно сверить. Новые расходы пока закрыты.", "An unfinished transfer needs reconciliation. New spending is suspended.")
                    : UiShell(RemotePanel ? "ui.reason.remote_limit" : "ui.reason.too_far"),
                theme.Hint);
        }

        if (gatherWithTool)
        {
            GUILayout.Label(L("harvest.replaces_follow", "Добыча заменяет «иди за мной»: пока она идёт, я тебя не сопровождаю. Чтобы вернуть сопровождение, нажми «За мной».", "Harvesting replaces 'follow me': while it runs I do not accompany you. Press 'Follow me' to bring the escort back."), theme.Hint);
        }

        // The tool hint appears only in harvest mode and only when it has text.
        if (gatherWithTool && harvestToolHint.Length != 0)
        {
            GUILayout.Label(harvestToolHint, theme.Hint);
        }
    }

    /// <summary>
    /// Steps the quantity text by one through UiChoiceModel.StepText, passing fixed arguments 20, 1
    /// and 20, the same 20 that caps the selector's quantity check.
    /// </summary>
    private static string StepAmount(string current, int direction)
    {
        return UiChoiceModel.StepText(current, direction, 20, 1, 20);
    }

    private static string HarvestChoiceName(string prefab)
    {
        // Any prefab other than Wood or CopperOre, unknown ones included, gets the iron-scrap
        // label.
        return prefab switch
        {
            "Wood" => L("harvest.wood", "Рубить дерево", "Chop wood"),
            "CopperOre" => L("harvest.copper", "Добыть медную руду", "Mine copper ore"),
            _ => L("harvest.iron", "Добыть железо", "Mine iron scrap")
        };
    }

    private void DrawTakeSelected(DialogueWindowTheme theme, CompanionHumanoid body, Player player)
    {
        // "Забрать выбранное" works off the item the player clicked; a new selection resets the
        // quantity to one.
        ItemDrop.ItemData picked = selectedCompanionItem;
        // Selection is tracked by object identity. Another ItemData instance with the same
        // contents still counts as a new pick and resets the amount. This reset runs before the
        // player check, so it happens even when no row is drawn.
        if (!ReferenceEquals(takeSelection, picked))
        {
            takeSelection = picked;
            takeSelectedAmount = "1";
        }

        if (player == null)
        {
            return;
        }

        if (picked == null)
        {
            GUILayout.Label(
                L("items.take_hint", "Щёлкни по предмету напарника, чтобы выбрать его, затем нажми «Забрать выбранное».", "Click one of the companion's items to select it, then press 'Take selected'."),
                theme.Hint);
            return;
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label(L("items.take_quantity", "Забрать количество", "Take quantity"), theme.Muted, GUILayout.Width(132.0f));
        // Capped at 5 characters, while the real bound is the stack size checked below.
        takeSelectedAmount = GUILayout.TextField(takeSelectedAmount, 5, GUILayout.Width(54.0f));
        if (GUILayout.Button(L("items.take_all", "Всё", "All"), theme.Choice, GUILayout.Width(50.0f)))
        {
            // "All" fills in the stack count as it is right now. If the stack shrinks later, the
            // Quantity check fails until the value is lowered.
            takeSelectedAmount = picked.m_stack.ToString(CultureInfo.InvariantCulture);
        }

        // Valid values run from 1 up to the picked stack's size, matching the hint shown when the
        // check fails.
        bool takeSelectedOk = BasicUiInputs.Quantity(takeSelectedAmount, picked.m_stack, out int takeCount);
        // The item must still be in the companion's inventory. A null inventory counts as not
        // listed.
        bool takeListed = body.GetInventory()?.ContainsItem(picked) == true;
        // Includes GUI.enabled so that a disabled enclosing window also disables this button.
        bool canTake = GUI.enabled && player != null && body.CanInteractLocally() && takeListed && takeSelectedOk;
        bool takeEnabled = GUI.enabled;
        GUI.enabled = canTake;
        if (GUILayout.Button(L("items.take_selected", "Забрать выбранное", "Take selected"), theme.Primary, GUILayout.MinWidth(120.0f), GUILayout.ExpandWidth(true)))
        {
            ItemDrop.ItemData chosen = picked;
            int count = takeCount;
            if (player == null)
            {
                QueueUiAction(() => L("ui.unavailable_short", "Сейчас недоступно.", "Unavailable now."));
            }
            else if (body.TryCaptureInventoryTakeQuote(player, chosen, out var captured, out string reason))
            {
                // The quote captured at press time is what the deferred take works on. The count
                // reported back is the number actually moved, not the number asked for.
                QueueUiAction(() =>
                {
                    bool taken = body.TryTakeInventoryItem(Player.m_localPlayer, captured, count, out int moved, out string message);
                    return taken ? CompanionLocalization.Format("items.took_selected", "Забрал {0} единиц выбранного предмета.", "Took {0} units of the selected item.", moved.ToString(CultureInfo.InvariantCulture)) : message;
                });
            }
            else
            {
                // The capture failed: report why instead of silently taking nothing.
                QueueUiAction(() => reason);
            }
        }

        GUI.enabled = takeEnabled;
        GUILayout.EndHorizontal();
        // Explains the distance rule whenever local interaction is refused, even while a valid
        // amount is entered.
        if (!body.CanInteractLocally())
        {
            GUILayout.Label(L("items.take_far", "Подойди к напарнику ближе 3 м, чтобы он был виден: издали забрать нельзя.", "Come within 3 m with a clear view of the companion: items cannot be taken from afar."), theme.Hint);
        }

        if (!takeSelectedOk)
        {
            GUILayout.Label(L("items.take_invalid", "Укажи целое число от 1 до количества в этой ячейке.", "Enter a whole number from 1 to the quantity in this slot."), theme.Hint);
        }

    }

    internal static DialogueWindowTheme SharedTheme()
    {
        var plugin = Instance;
        // The theme is built from GUI.skin once per plugin instance and reused afterwards. Without
        // an instance, callers get null.
        return plugin == null ? null : (plugin.talkTheme ??= new DialogueWindowTheme(GUI.skin));
    }

    internal static UiMetrics SharedMetrics() => Instance?.uiMetrics;

    internal static float SharedWindowScale()
    {
        var plugin = Instance;
        // Falls back to scale 1.0 when there is no plugin instance. Otherwise the UI state is
        // ensured before the effective scale is read.
        if (plugin == null)
        {
            return 1.0f;
        }
        plugin.EnsureUiState();
        return plugin.UiEffectiveScale();
    }

    /// <summary>
    /// Without a plugin instance the text is returned untrimmed.
    /// </summary>
    internal static string SharedFit(string site, string text, float width, GUIStyle style)
        => Instance != null ? Instance.FitLine(site, text, width, style) : text;

    /// <summary>Localized overlay wording in the current UI locale.</summary>
    private static string L(string key, string ru, string en) => CompanionLocalization.Text(key, ru, en);

    /// <summary>The seven dialogue tabs, in display order.</summary>
    private static string[] DialogueTabs =>
    [
        L("ui.talk", "Разговор", "Talk"),
        L("ui.items", "Вещи", "Inventory"),
        L("ui.tasks", "Поручения", "Tasks"),
        L("ui.map", "Карта", "Map"),
        L("ui.rules", "Правила", "Rules"),
        PermissionText("perm.tab"),
        UiShell("ui.tab.notes")
    ];

    private void BeginConversation(CompanionHumanoid body)
    {
        // Starts every visit from a blank state: the reply texts, the pending requests, the
        // selections, the scroll positions and the tab all return to their defaults.
        CompanionInteractionSnapshot.Clear();
        talkView = new ConversationPresentation(body.GetHoverName());
        talkView.SetContext(new DialogueSnapshot { Status = body.Status });
        conversation = "";
        completeReply = "";
        chat = "";
        // A fresh visit: no draft and no complete-reply memory from the previous conversation.
        completeReplies.Clear();
        requestedCompleteReply = null;
        // Tab 0 is the first entry of DialogueTabs, the talk tab.
        dialogueTab = 0;
        detailScroll = historyScroll = Vector2.zero;
        focusMessage = true;
        showCompleteReply = false;

        requestedAction = null;
        requestedSpeech = "";
        requestedBody = null;
        // -1 is the value meaning "no tab change requested" that TickConversationUi checks for.
        requestedTab = -1;
        requestedReplyToggle = false;
        selectedPlayerItem = selectedCompanionItem = null;
        economyDetails = buildingDetails = false;
        ResetSkillUi();

        ResetGatherUi();

        // The greeting, if the body has a CompanionReports component that supplies a non-empty
        // one, becomes the first reply of the new conversation.
        var greeting = body.GetComponent<CompanionReports>()?.TakeGreeting();
        if (!string.IsNullOrEmpty(greeting))
        {
            AddReply(greeting);
        }
    }

    private void QueueSpeech(string text)
    {
        // Bind the current panel body and carry the text only.
        requestedBody = Panel;
        // Speech and action share one pending slot. Queuing speech clears any action, and a later
        // press in the same frame replaces an earlier one.
        requestedSpeech = text;
        requestedAction = null;
    }

    private void QueueUiAction(Func<string> action, bool safeControl = false, bool remoteControl = false, bool readOnly = false)
    {
        requestedBody = Panel;
        // The last press in a frame wins. Speech is cleared so TickConversationUi runs the action
        // rather than speaking.
        requestedAction = action;
        requestedSpeech = "";
        // Authority gates for this queued action, checked again when it runs.
        requestedSafeControl = safeControl;
        requestedRemoteControl = remoteControl;
        requestedReadOnly = readOnly;
    }

    private void TickConversationUi()
    {
        // Persistence, the HUD and the skills UI refresh even when no panel is open. Everything
        // after the null check needs a panel body.
        PersistUiState();
        RefreshHudOverlay();
        TickSkillsUi();
        if (Panel == null)
        {
            // No panel body any more: clear the queued request.
            requestedAction = null;
            requestedSpeech = "";
            requestedBody = null;
            return;
        }

        RefreshWorkTaskUi();
        RefreshShellUi();

        // Toggle and tab requests from the draw pass are applied here, outside the OnGUI layout,
        // and each flag is cleared once applied.
        if (requestedEconomyToggle)
        {
            requestedEconomyToggle = false;
            economyDetails = !economyDetails;
        }

        if (requestedBuildingToggle)
        {
            requestedBuildingToggle = false;
            buildingDetails = !buildingDetails;
        }

        if (requestedTab >= 0)
        {
            dialogueTab = requestedTab;
            requestedTab = -1;
            detailScroll = Vector2.zero;
            showCompleteReply = false;
        }

        RefreshPermissionsUi();

        if (requestedReplyToggle)
        {
            requestedReplyToggle = false;
            showCompleteReply = !showCompleteReply;
            // Showing the full reply scrolls to the top. Going back to the history scrolls to the
            // end through float.MaxValue.
            historyScroll.y = showCompleteReply ? 0.0f : float.MaxValue;
        }

        if (requestedCompleteReply != null)
        {
            completeReply = requestedCompleteReply;
            requestedCompleteReply = null;
            showCompleteReply = true;
            historyScroll = Vector2.zero;
        }

        // The slot is read and emptied before anything runs, so a throwing action or an early
        // return cannot replay the same press on the next tick.
        var action = requestedAction;
        string speech = requestedSpeech;
        var queuedBody = requestedBody;
        requestedAction = null;
        requestedSpeech = "";
        requestedBody = null;

        // Stale-press guard: the body that scheduled the press must still be this panel's.
        if (queuedBody == null || queuedBody != Panel)
        {
            return;
        }

        // Speech is handled before an action, although QueueSpeech and QueueUiAction each clear
        // the other.
        if (!string.IsNullOrEmpty(speech))
        {
            Speak(speech);
        }
        else if (action != null)
        {
            try
            {
                // Gate precedence: read-only uses CanViewRemotely, then remote control, then safe
                // local control, and otherwise CanInteractLocally. A failed gate replaces the
                // action's result with the "unavailable" reply.
                AddReply((requestedReadOnly
                    ? queuedBody.CanViewRemotely()
                    : requestedRemoteControl
                        ? queuedBody.CanControlRemotely()
                        : requestedSafeControl
                            ? queuedBody.CanControlLocally()
                            : queuedBody.CanInteractLocally())
                    ? action()
                    : L("ui.unavailable", "Сейчас действие недоступно: расстояние, разрешение или состояние изменились.", "This action is unavailable: distance, permission or state changed."));
            }
            catch (Exception exception)
            {
                // An exception is logged and turned into a cautious reply, so the conversation
                // keeps working.
                Logger.LogError("Deferred conversation action failed: " + exception);
                AddReply(L("ui.action_unfinished", "Действие не завершено. Состояние или доступность объекта изменились; результат требует проверки.", "The action did not finish. The object's state or availability changed; the result needs checking."));
            }
        }

    }

    private void AddReply(string text)
    {
        conversation = text;
        completeReply = text;
        // replySerial goes up by one for each reply added, even when the text repeats the previous
        // one.
        replySerial++;

        talkView?.AddCompanionUtterance(text);
        historyScroll.y = float.MaxValue;

        // Drop full texts of turns that left the history, and keep the full text of a shortened reply.
        if (talkView != null)
        {
            // ToArray takes a snapshot so entries can be removed while iterating. Full texts are
            // kept only for turns still in the history.
            foreach (var turn in completeReplies.Keys.Where(turn => !talkView.History.Contains(turn)).ToArray())
            {
                completeReplies.Remove(turn);
            }

            var latest = talkView.History.LastOrDefault();
            // Only a companion turn that the view shortened keeps its full text, keyed by that
            // turn object.
            if (latest is { Speaker: ConversationSpeaker.Companion, WasShortened: true })
            {
                completeReplies[latest] = text;
            }
        }
    }

    private void Speak(string text)
    {
        // Null, empty or whitespace-only text and a missing panel are ignored, so nothing is
        // echoed.
        if (Panel == null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Remote companion panel: the line is routed as a remote command instead of a local reply.
        if (RemotePanel && !Panel.CanControlLocally())
        {
            talkView?.AddPlayerUtterance(text);
            AddReply(RemotePanelSay(text));
            chat = "";
            focusMessage = true;
            showCompleteReply = false;
            return;
        }

        talkView?.AddPlayerUtterance(text);
        // The fallback reply covers both a missing CompanionDialogue component and a null answer
        // from Respond.
        AddReply((Panel.GetComponent<CompanionDialogue>()?.Respond(text)) ?? L("ui.reply_not_loaded", "Сейчас не могу ответить: разговор не загрузился.", "I cannot answer right now: the conversation has not loaded."));
        chat = "";
        focusMessage = true;
        showCompleteReply = false;
    }

    /// <summary>Sends free text to the companion this remote panel is about, addressed by its name.
    /// The answer is delivery state only, never the companion's reply.</summary>
    private string RemotePanelSay(string text)
    {
        var player = Player.m_localPlayer;
        RemoteCompanion panelCompanion = null;
        if (player != null && Panel != null)
        {
            // The panel's companion is found by identity of its body among the remote companions
            // listed for the local player.
            foreach (var candidate in RemoteTalkRuntime.Companions(player, false))
            {
                if (ReferenceEquals(candidate.Body, Panel))
                {
                    panelCompanion = candidate;
                    break;
                }
            }
        }

        // No match, or a name that is blank after trimming, gives the no-companion notice and
        // sends nothing.
        if (panelCompanion == null || panelCompanion.Name.Trim().Length == 0)
        {
            return RemoteTalkRuntime.T("rtalk.err.nocompanion");
        }

        string address = panelCompanion.Name.Trim();
        string body = text.Trim();
        // The name is prefixed unless the text already starts with it as a whole word. With name
        // "Torv", "torv, chop" is sent as it is because ',' follows the name, while "Torvald go"
        // becomes "Torv, Torvald go".
        string outgoing = body.StartsWith(address, StringComparison.OrdinalIgnoreCase) &&
                          (body.Length == address.Length || !char.IsLetterOrDigit(body[address.Length]))
            ? body
            : address + ", " + body;
        var submit = RemoteTalkRuntime.Submit(outgoing);
        if (submit == RemoteTalkSubmit.Refused)
        {
            // A refusal reports the runtime's last notice when it has one, and otherwise a state
            // error that names the address.
            return RemoteTalkRuntime.LastNotice.Length > 0
                ? RemoteTalkRuntime.LastNotice
                : RemoteTalkRuntime.T("rtalk.err.state", address);
        }

        // Both success outcomes are pending, never confirmed.
        return submit == RemoteTalkSubmit.Queued
            ? L("remote.panel_queued", "Записано: напарник выполнит, когда будет загружен рядом с тобой. Подтверждение придёт в сообщениях игры.", "Recorded: the companion carries it out once it is loaded near you. The confirmation comes in the game messages.")
            : L("remote.panel_sent", "Передано напарнику. Его ответ придёт в сообщениях игры.", "Sent to the companion. Its answer comes in the game messages.");
    }
}
}
