/*
 * Draws the companion conversation window with Unity IMGUI on each GUI event, after the HUD
 * overlay. It saves the global GUI state and applies a scale and fade-in transform. It then solves
 * the layout, handles dragging by the strip under the title bar, and draws the header, status
 * card, tabs, the selected tab's content and the input row, all inside a window-relative group.
 * Clicks mostly store requests in fields (requestedTab, requestedCompleteReply,
 * requestedReplyToggle, chat) or queue speech and actions instead of changing the view directly.
 * Drawing errors are counted, and 30 consecutive failures close the panel.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void DrawConversationWindow()
        {
            // The HUD overlay is drawn before the panel check, so it still appears when no
            // conversation window is open.
            DrawHudOverlay();
            if (Panel == null || talkView == null) { return; }
            // The theme is built once from whatever GUI.skin is active on the first call, then
            // reused on later events.
            talkTheme ??= new DialogueWindowTheme(GUI.skin);
            var theme = talkTheme;
            // Matrix, skin, colour, enabled flag and depth are captured here and restored in the
            // outer finally. The early return after the header, or an exception, therefore never
            // leaves the scale matrix or window skin applied to other IMGUI code.
            var originalMatrix = GUI.matrix;
            var originalSkin = GUI.skin;
            var originalColor = GUI.color;
            var originalEnabled = GUI.enabled;
            var originalDepth = GUI.depth;
            try
            {
                GUI.depth = -50; GUI.color = Color.white; GUI.enabled = true;
                EnsureUiState();
                float uiScale = UiEffectiveScale();

                // A different companion body, compared by reference, restarts the open animation
                // and resets keyboard navigation. The same panel on later frames keeps its age
                // growing.
                if (!ReferenceEquals(uiFadeBody, Panel))
                {
                    uiFadeBody = Panel;
                    uiOpenedAt = Time.unscaledTime;
                    uiNav.Reset();
                }
                // With the probe enabled, a fixed age of 99 s is used in place of the real time
                // since opening, so the animation state does not depend on timing.
                float uiAge = UiProbeEnabled ? 99f : Time.unscaledTime - uiOpenedAt;
                // TRS translation is not scaled by the scale part, so the slide offset is
                // multiplied by uiScale by hand. Every rect drawn after this is in logical,
                // unscaled units.
                GUI.matrix = Matrix4x4.TRS(new Vector3(0f,
                    UiAnimation.OffsetY(uiAge, 0.18f, 10f) * uiScale, 0f), Quaternion.identity,
                    new Vector3(uiScale, uiScale, 1f));
                GUI.color = new Color(1f, 1f, 1f, UiAnimation.Alpha(uiAge, 0.18f));
                GUI.skin = theme.Skin;
                // Metrics are measured only when none are cached. The cached layout is cleared at
                // the same moment so it is solved again with the new metrics.
                if (uiMetrics == null)
                {
                    uiMetrics = MeasureUiMetrics(theme);
                    uiLayout = null;
                }
                UiRects layout = SolveUiLayout(uiScale);
                UiProbeBegin();

                // drag: потянуть за полоску под titlebar
                Event e = Event.current;
                // The drag handle is stored relative to the window, so the window origin is added
                // to compare it with the mouse position, which is still in logical screen units
                // before BeginGroup.
                Rect handle = new Rect(layout.Window.x + layout.DragHandle.x, layout.Window.y + layout.DragHandle.y, layout.DragHandle.width, layout.DragHandle.height);
                // A left-button press on the handle starts a drag and remembers where inside the
                // window it was grabbed.
                if (e.type == EventType.MouseDown && e.button == 0 && handle.Contains(e.mousePosition))
                {
                    uiDragging = true;
                    uiDragGrab = e.mousePosition - new Vector2(layout.Window.x, layout.Window.y);
                    e.Use();
                }
                else if (uiDragging && e.type == EventType.MouseDrag)
                {
                    // New origin = mouse − grab offset, e.g. grab (30,10) and mouse (430,210) give
                    // origin (400,200). It is stored as fractions through FractionFor, and the
                    // layout is solved again at once so the window follows the pointer on this
                    // same event.
                    Vector2 origin = e.mousePosition - uiDragGrab;
                    uiState.FractionX = UiPanelSolver.FractionFor(layout.LogicalWidth, layout.Window.width, origin.x);
                    uiState.FractionY = UiPanelSolver.FractionFor(layout.LogicalHeight, layout.Window.height, origin.y);
                    uiStateDirty = true;
                    e.Use();
                    layout = SolveUiLayout(uiScale);
                }
                else if (uiDragging && (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp))
                {
                    uiDragging = false;
                    e.Use();
                }
                Rect window = new Rect(layout.Window.x, layout.Window.y, layout.Window.width, layout.Window.height);
                GUI.DrawTexture(new Rect(0, 0, layout.LogicalWidth, layout.LogicalHeight), theme.Shade);
                // The shadow box extends 6 px left, 8 px right and 18 px below the window and is
                // drawn before the frame so the frame covers it.
                GUI.Box(new Rect(window.x - 6, window.y + 2, window.width + 14, window.height + 16), GUIContent.none, theme.ShadowStyle);
                GUI.Box(window, GUIContent.none, theme.FrameStyle);
                HandleUiKeys();
                // From here until EndGroup, every rect is relative to the window's top-left
                // corner.
                GUI.BeginGroup(window);
                try
                {
                    bool viewDiscarded = false;
                    // The header can discard the view. Drawing then stops, but the finally blocks
                    // still end the group, end the probe and restore GUI state.
                    DrawWindowHeader(theme, layout, ref viewDiscarded);
                    if (viewDiscarded)
                    {
                        return;
                    }
                    theme.Ornament(new Rect(layout.Header.x, layout.Header.yMax + 1f, layout.Header.width, 6));
                    DrawCompanionCard(theme);
                    DrawRoleRow(theme, layout);
                    string[] labels = DialogueTabs;
                    string tabLanguage = CompanionLocalization.CurrentLanguage;
                    // Tab captions are rebuilt only when the tab count, the layout object
                    // (compared by reference) or the language changes. Otherwise the fitted labels
                    // from earlier events are reused.
                    if (uiTabContents == null || uiTabContents.Length != labels.Length || !ReferenceEquals(uiTabLayout, layout) || !string.Equals(uiTabLanguage, tabLanguage, StringComparison.Ordinal))
                    {
                        uiTabContents = new GUIContent[labels.Length];
                        uiTabLabels = new string[labels.Length];
                        for (int labelIndex = 0; labelIndex < labels.Length; labelIndex++)
                        {
                            // MeasureWidth reads measureStyle, so the field is set to the tab
                            // style before ShortLabel measures. The delegate is created once and
                            // cached.
                            measureStyle = theme.Tab;
                            measureDelegate ??= MeasureWidth;
                            // Short labels are fitted to each tab's width minus 14 px; otherwise
                            // the full label is used unchanged.
                            string visibleLabel = (layout.TabsNeedShortLabels)
                                ? UiTextFit.ShortLabel(labels[labelIndex], layout.Tabs[labelIndex].width - 14f, 15, measureDelegate)
                                : labels[labelIndex];
                            uiTabLabels[labelIndex] = visibleLabel;
                            uiTabContents[labelIndex] = TabContent(labelIndex, visibleLabel);
                        }

                        uiTabLayout = layout;
                        uiTabLanguage = tabLanguage;
                    }

                    // The loop is bounded by both the label count and the layout's tab count, so
                    // neither array is read out of range if they differ.
                    for (int tab = 0; tab < labels.Length && tab < layout.Tabs.Length; tab++)
                    {
                        // A click only sets requestedTab. dialogueTab is unchanged for the rest of
                        // this event, so the selected-tab style and the content drawn below stay
                        // consistent.
                        if (GUI.Button(layout.Tabs[tab], uiTabContents[tab], TabStyle(theme, tab == dialogueTab, labels.Length)))
                        {
                            requestedTab = tab;
                        }
                        Probe("tab." + tab, layout.Tabs[tab], uiTabLabels[tab],
                            tab == dialogueTab ? theme.SelectedTab : theme.Tab);
                        // кольцо фокуса — НА панели вкладок (это их зона)
                        if (uiNav.Visible && uiNav.Zone == UiNavZone.Tabs && uiNav.Index == tab)
                        {
                            DrawFocusRing(theme, layout.Tabs[tab]);
                        }
                    }

                    // conversation and replySerial are snapshotted around the content drawing.
                    // Example: conversation goes "a"→"b" with serial 7 before and after, so
                    // AddReply("b") runs. If the serial moved to 8, a reply was already added and
                    // none is added here.
                    string previousConversation = conversation;
                    int replyGeneration = replySerial;
                    Rect content = layout.Content;
                    GUI.Box(content, GUIContent.none, theme.InsetStyle);
                    // The inner area is inset 12 px left and right and 10 px top and bottom. It is
                    // kept in a field because DrawTalk and DrawThings size themselves from it.
                    uiContentRect = new Rect(content.x + 12f, content.y + 10f, content.width - 24f, content.height - 20f);
                    GUILayout.BeginArea(uiContentRect);
                    try
                    {
                        // The talk tab gets no outer scroll view; it manages its own history
                        // scroll area.
                        if (dialogueTab == 0)
                        {
                            DrawTalk(theme);
                        }
                        else
                        {
                        // All other tabs share the single detailScroll position.
                        detailScroll = GUILayout.BeginScrollView(detailScroll);
                        try
                        {
                            // GUI.enabled is forced true before and after the tab drawer, so a
                            // disabled state left by one panel does not grey out the next one or
                            // the input row.
                            GUI.enabled = true;
                            switch (dialogueTab)
                            {
                                case 1: DrawThings(theme); break;
                                case 2:
                                    DrawWorkOrder(theme);
                                    DrawQuickCommandsPanel(theme);
                                    DrawCampaignPanel(theme, Panel);
                                    DrawTasks(theme);
                                    break;
                                case 3: DrawPersonalMap(theme); break;
                                case 4: DrawRules(theme); break;
                                case 5: DrawPermissions(theme); break;
                                case 6: DrawNotes(theme); break;
                            }
                        }
                        finally
                        {
                            GUI.enabled = true;
                            GUILayout.EndScrollView();
                        }
                        }
                    }
                    finally
                    {
                        GUILayout.EndArea();
                    }
                    if (conversation != previousConversation && replyGeneration == replySerial)
                    {
                        AddReply(conversation);
                    }
                    // The input row, suggestions and examples are drawn after EndArea, using
                    // window-relative layout rects. The tooltip comes last so it sits above
                    // everything drawn in this pass.
                    DrawInputRow(theme, layout);
                    DrawSuggestions(theme, layout);
                    DrawInputExamples(theme, layout);
                    DrawHoverTooltip(theme);
                }
                finally
                {
                    GUI.EndGroup();
                    UiProbeEnd();
                }
                // Reaching this line resets the counter, so only consecutive failing events count
                // toward closing.
                uiDrawFailures = 0;
            }
            catch (Exception ex)
            {
                // Unity throws ExitGUIException to abort the current GUI pass, so it is rethrown
                // rather than counted as a failure.
                if (ex is ExitGUIException)
                {
                    throw;
                }
                // Only the first failure in a run logs a warning. The 30th logs the full
                // exception, resets the counter and closes the panel.
                uiDrawFailures++;
                if (uiDrawFailures == 1)
                {
                    Logger.LogWarning("Companion window drawing failed: " + ex.GetType().Name + " " + ex.Message);
                }
                if (uiDrawFailures >= 30)
                {
                    Logger.LogError("Companion window closed after repeated drawing failures: " + ex);
                    uiDrawFailures = 0;
                    ClosePanel();
                }
            }
            finally
            {
                GUI.matrix = originalMatrix;
                GUI.skin = originalSkin;
                GUI.color = originalColor;
                GUI.enabled = originalEnabled;
                GUI.depth = originalDepth;
            }
        }
        private void DrawHoverTooltip(DialogueWindowTheme theme)
        {
            // GUI.tooltip is filled by controls drawn earlier in the same pass, and the box is
            // only painted on Repaint. Without a solved layout there are no bounds to clamp
            // against.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(GUI.tooltip) || uiLayout == null)
            {
                return;
            }
            var content = new GUIContent(GUI.tooltip);
            // Text wraps at 380 px with 10 px padding on each side, inside a fixed 400 px box. The
            // height is the measured text height + 20.
            float height = theme.Muted.CalcHeight(content, 380f) + 20f;
            Vector2 mouse = Event.current.mousePosition;
            float maxW = uiLayout.Window.width, maxH = uiLayout.Window.height;
            // The box is offset (14,18) from the cursor and clamped 8 px inside the window.
            // Example: window 900 wide, mouse x 700 → 714 clamped to 900−408 = 492. Mathf.Max
            // keeps the range valid when the window is narrower than the box.
            Rect rect = new Rect(
                Mathf.Clamp(mouse.x + 14f, 8f, Mathf.Max(8f, maxW - 400f - 8f)),
                Mathf.Clamp(mouse.y + 18f, 8f, Mathf.Max(8f, maxH - height - 8f)),
                400f, height);
            GUI.Box(rect, GUIContent.none, theme.TooltipStyle);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 10f, 380f, height - 20f), content, theme.Muted);
        }
        private void DrawCompanionCard(DialogueWindowTheme theme)
        {
            // This method reads the cached uiLayout rather than taking a layout parameter, so it
            // draws nothing until a layout has been solved.
            if (Panel == null || uiLayout == null) { return; }
            UiRects layout = uiLayout;
            GUI.Box(layout.Status, GUIContent.none, theme.StripStyle);
            string name = talkView != null ? talkView.CompanionName : "";
            string where = RemotePanel ? L("ui.linked", "НА СВЯЗИ", "IN CONTACT") : L("ui.nearby", "РЯДОМ С ТОБОЙ", "BY YOUR SIDE");
            GUI.Label(layout.IdentityEyebrow, where, theme.Eyebrow);
            Probe("status.where", layout.IdentityEyebrow, where, theme.Eyebrow);
            // The name is fitted to its rect. The full, unfitted name goes into the tooltip, so a
            // shortened name can still be read on hover.
            string shownName = FitLine("status.name", name, layout.IdentityName.width, theme.Heading);
            GUI.Label(layout.IdentityName, new GUIContent(shownName, name), theme.Heading);
            Probe("status.name", layout.IdentityName, shownName, theme.Heading);
            float weight = Panel.GetInventory().GetTotalWeight();
            // Weight and capacity are rounded to whole numbers, e.g. 123.6 of 300 becomes
            // "123/300" after the localized prefix.
            string pack = UiShell("ui.pack.short") + " · " + weight.ToString("0") + "/" + Panel.MaxCarryWeight().ToString("0");
            GUI.Label(layout.IdentityPack, pack, theme.Hint);
            Probe("status.pack", layout.IdentityPack, pack, theme.Hint);
            // Inventory icons are skipped when the layout gives the row less than 12 px of height.
            if (layout.IdentityIcons.height >= 12f)
            {
                DrawInventoryPreview(Panel.GetInventory(), layout.IdentityIcons, theme);
            }
            UiStatusModel status = uiStatus;
            UiBar empty = EmptyBar;
            // When the status model is missing or has fewer bars than expected, EmptyBar is drawn
            // in that row instead.
            DrawBar(theme, layout.BarRows[0], L("ui.health", "Здоровье", "Health"), status != null && status.Bars.Length > 0 ? status.Bars[0] : empty, theme.Health);
            DrawBar(theme, layout.BarRows[1], L("ui.stamina", "Силы", "Stamina"), status != null && status.Bars.Length > 1 ? status.Bars[1] : empty, theme.Stamina);
            DrawBar(theme, layout.BarRows[2], UiShell("ui.food"), status != null && status.Bars.Length > 2 ? status.Bars[2] : empty, theme.Food);
            string nowWord = L("ui.now", "СЕЙЧАС", "NOW");
            float nowWidth = WidthOf(nowWord, theme.Eyebrow) + 4f;
            Rect now = new Rect(layout.ActivityEyebrow.x, layout.ActivityEyebrow.y, nowWidth, layout.ActivityEyebrow.height);
            GUI.Label(now, nowWord, theme.Eyebrow);
            Probe("status.now", now, nowWord, theme.Eyebrow);
            // The campaign line appears only when the cached status has one. Its tooltip uses the
            // live line from CampaignLineFor, so hover text can differ from the displayed cached
            // text.
            string campaignTask = status != null ? status.CampaignLine : "";
            if (campaignTask.Length > 0)
            {
                string liveCampaign = CompanionStatusReporter.CampaignLineFor(Panel);
                Rect taskRect = new Rect(now.xMax + 12f, layout.ActivityEyebrow.y, Mathf.Max(0f, layout.ActivityEyebrow.xMax - now.xMax - 12f), layout.ActivityEyebrow.height);
                string shownTask = FitLine("status.campaign", campaignTask, taskRect.width, theme.Gold14);
                GUI.Label(taskRect, new GUIContent(shownTask, liveCampaign), theme.Gold14);
                Probe("status.campaign", taskRect, shownTask, theme.Gold14);
            }
            string headline = status != null ? status.Headline : "";
            if (headline.Length == 0)
            {
                headline = UiShell("ui.status.nothing");
            }
            headline = FitLine("status.headline", headline, layout.ActivityHeadline.width, theme.HeadlineStatus);
            // Without a specific status tip, the tooltip falls back to the guide text for an empty
            // key.
            string tooltip = uiStatusTip.Length > 0 ? uiStatusTip : UiShell(UiStatusGuide.KeyFor(""));
            GUI.Label(layout.ActivityHeadline, new GUIContent(headline, tooltip), theme.HeadlineStatus);
            Probe("status.headline", layout.ActivityHeadline, headline, theme.HeadlineStatus);
            // Body text below the headline is drawn only when at least 20 px of height are
            // available.
            if (layout.ActivityText.height >= 20f)
            {
                DrawStatusText(theme, layout.ActivityText, CompanionStatusReporter.PanelTextFor(Panel));
            }
        }
        // bar внутри карточки: подпись | % справа + тонкий жёлоб под ней
        private void DrawBar(DialogueWindowTheme theme, Rect rect, string label, UiBar bar, Texture2D fill)
        {
            // The label takes the left 55% and the value the right 45% of the row, above 8 px
            // reserved for the 6 px track.
            float valueHeight = rect.height - 8f;
            var lbl = new Rect(rect.x, rect.y, rect.width * 0.55f, valueHeight);
            var val = new Rect(rect.x + rect.width * 0.55f, rect.y, rect.width * 0.45f, valueHeight);
            GUI.Label(lbl, label, theme.Hint);
            GUI.Label(val, bar.ValueText, theme.Value);
            Probe("bar.label", lbl, label, theme.Hint);
            Probe("bar.value", val, bar.ValueText, theme.Value);
            var track = new Rect(rect.x, rect.yMax - 6f, rect.width, 6f);
            GUI.DrawTexture(track, theme.Track);
            // Danger tone overrides any fill. Warn tone recolours only the health bar; other bars
            // keep their own fill in the warn state.
            Texture2D f = bar.Tone == UiTone.Danger ? theme.Danger : (bar.Tone == UiTone.Warn && ReferenceEquals(fill, theme.Health) ? theme.Warn : fill);
            if (bar.Fraction > 0f)
            {
                // The fill sits 1 px inside the track and is at least 1 px wide whenever the
                // fraction is above zero. Example: track 200 wide, fraction 0.5 → (200−2)×0.5 = 99
                // px.
                GUI.DrawTexture(new Rect(track.x + 1f, track.y + 1f, Mathf.Max(1f, (track.width - 2f) * bar.Fraction), track.height - 2f), f);
            }
        }
        private void DrawTalk(DialogueWindowTheme theme)
        {
            if (talkView == null) { return; }
            // With no history, an intro text is shown in place of the scrollable message list.
            if (talkView.History.Count == 0)
            {
                GUILayout.Space(16f);
                GUILayout.Label(L("talk.greeting", "Я рядом. О чём поговорим?", "I'm here. What would you like to talk about?"), theme.Intro);
                GUILayout.Space(12f);
                GUILayout.Label(L("talk.intro", "Спроси о состоянии или дай поручение.", "Ask about my state or give me a task."), theme.Muted);
                GUILayout.Space(9f);
                GUILayout.Label(L("talk.limits", "Пока понимаю знакомые вопросы и команды.", "I currently understand supported questions and commands."), theme.Hint);
            }
            else
            {
                // The history height reserves space below for the question buttons, and 20 px more
                // when the collapse link is shown. Example: content height 400 → 270 px, or 250 px
                // when a complete reply is shown, never below 90 px.
                historyScroll = GUILayout.BeginScrollView(historyScroll, GUILayout.Height(Mathf.Max(90f, uiContentRect.height - (showCompleteReply ? 150f : 130f))));
                if (showCompleteReply)
                {
                    GUILayout.Label(completeReply, theme.Body);
                }
                else
                {
                    foreach (ConversationUtterance message in talkView.History)
                    {
                        bool player = message.Speaker == ConversationSpeaker.Player;
                        GUILayout.BeginVertical(player ? theme.PlayerBubble : theme.CompanionBubble);
                        GUILayout.Label(player ? L("talk.you", "ТЫ", "YOU") : talkView.CompanionName.ToUpperInvariant(), theme.Eyebrow);
                        string full;
                        // A companion message with an entry in completeReplies shows the stored
                        // full text instead of its shortened text.
                        GUILayout.Label(!player && completeReplies.TryGetValue(message, out full) ? full : message.Text, theme.Body);
                        if (!player && message.WasShortened && completeReplies.TryGetValue(message, out full))
                        {
                            // The focus link only stores the full text in requestedCompleteReply;
                            // it does not switch the view during this draw.
                            if (GUILayout.Button(L("talk.focus", "Показать только этот ответ", "Focus this reply"), theme.Link))
                            {
                                requestedCompleteReply = full;
                            }
                        }
                        GUILayout.EndVertical();
                        GUILayout.Space(8f);
                    }
                }
                GUILayout.EndScrollView();
                if (showCompleteReply && GUILayout.Button(L("talk.collapse", "Свернуть ответ", "Collapse reply"), theme.Link))
                {
                    requestedReplyToggle = true;
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(L("talk.questions", "О ЧЁМ СПРОСИТЬ", "ASK ABOUT"), theme.Eyebrow);
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            // Question buttons only prefill chat and request input focus, so the player can edit
            // before sending. Follow and wait queue speech directly.
            if (GUILayout.Button(L("talk.state", "Как ты?", "How are you?"), theme.Choice))
            {
                chat = UiLiveText.Get("ui.say.status"); focusMessage = true;
            }
            if (GUILayout.Button(L("talk.current", "Чем занят?", "What are you doing?"), theme.Choice))
            {
                chat = UiLiveText.Get("ui.say.doing"); focusMessage = true;
            }
            if (GUILayout.Button(L("talk.needs", "Что тебе нужно?", "What do you need?"), theme.Choice))
            {
                chat = UiLiveText.Get("ui.say.needs"); focusMessage = true;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(9f);
            // Follow requires local interaction and wait requires local control. GUI.enabled is
            // reset before "where", which is always clickable.
            GUI.enabled = Panel.CanInteractLocally();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L("talk.follow", "Пойдём со мной", "Come with me"), theme.Choice))
            {
                QueueSpeech(UiLiveText.Get("ui.say.follow"));
            }
            GUI.enabled = Panel.CanControlLocally();
            if (GUILayout.Button(L("talk.wait", "Подожди здесь", "Wait here"), theme.Choice))
            {
                QueueSpeech(UiLiveText.Get("ui.say.stay"));
            }
            GUI.enabled = true;
            if (GUILayout.Button(L("talk.where", "Где ты был?", "Where have you been?"), theme.Choice))
            {
                chat = UiLiveText.Get("ui.say.where"); focusMessage = true;
            }
            GUILayout.EndHorizontal();
        }
        private void DrawThings(DialogueWindowTheme theme)
        {
            var body = Panel;
            var player = Player.m_localPlayer;
            DrawSkills(theme);
            // Companion and player inventories sit side by side only when the content area is at
            // least 920 px wide and a local player exists. Otherwise they stack vertically.
            bool visualTransfer = uiContentRect.width >= 920f && player != null;
            // Example: content width 1000 → (1000−40)/2 = 480 px per column, never below 300.
            float half = Mathf.Max(300f, (uiContentRect.width - 40f) / 2f);
            if (visualTransfer) { GUILayout.BeginHorizontal(); }
            GUILayout.BeginVertical(visualTransfer ? new[] { GUILayout.Width(half) } : new GUILayoutOption[0]);
            GUILayout.Label(L("items.companion", "Вещи напарника", "Companion inventory"), theme.Section);
            DrawTakeSelected(theme, body, player);
            DrawInventoryGrid(body.GetInventory(), ref selectedCompanionItem, theme);
            DrawItemDetails(selectedCompanionItem, theme);
            GUILayout.EndVertical();
            if (visualTransfer) { GUILayout.Space(20f); }
            GUILayout.BeginVertical(visualTransfer ? new[] { GUILayout.Width(half) } : new GUILayoutOption[0]);
            bool presentForEating = body.CanInteractLocally();
            // The player's pack column, with its give control, is drawn only when a local player
            // exists.
            if (player != null)
            {
                GUILayout.Label(L("items.your_pack", "Твой рюкзак · выбери предмет", "Your pack · select an item"), theme.Section);
                DrawInventoryGrid(player.GetInventory(), ref selectedPlayerItem, theme);
                DrawItemDetails(selectedPlayerItem, theme);
                DrawGiveSelected(theme, body, player, presentForEating);
            }
            GUILayout.EndVertical();
            if (visualTransfer) { GUILayout.EndHorizontal(); }
            if (!body.CanInteractLocally())
            {
                GUILayout.Label(L("items.remote_view", "Издали вещи только видны. Забрать или отдать предмет можно рядом: до 3 м, с прямой видимостью и готовым журналом вещей.", "From afar the inventory is view-only. Taking or handing over an item needs you nearby: within 3 m, in line of sight and with a ready item journal."), theme.Hint);
            }
            GUILayout.Space(6f);
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.Label(L("items.food", "Еда и снаряжение", "Food and equipment"), theme.Heading);
            GUILayout.Label(body.Survival.FoodSummary, theme.Hint);
            // Eat, equip and drop are disabled unless the companion can interact locally.
            // GUI.enabled is restored right after the row.
            GUI.enabled = presentForEating;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L("items.eat", "Поешь", "Eat"), theme.Choice))
            {
                // The lambda runs when the queued action executes. Its returned string is the
                // reply text: success text when EatOwnedFood returns true, otherwise the no-food
                // message.
                QueueUiAction(() => body.EatOwnedFood() ? L("items.ate", "Съел одну единицу своей еды.", "I ate one item from my own pack.") : L("items.no_food", "Нет подходящей еды или ещё рано есть.", "No suitable food, or it is too early to eat."), false, false, false);
            }
            if (GUILayout.Button(L("items.equip", "Экипируй", "Equip"), theme.Choice))
            {
                QueueSpeech(UiLiveText.Get("ui.say.equip"));
            }
            if (GUILayout.Button(L("items.drop", "Выложи вещи", "Drop items"), theme.Choice))
            {
                QueueUiAction(() => body.Command(CompanionMode.Drop) ? L("items.drop_accepted", "Выложу имущество настоящими предметами.", "I will drop my actual items.") : L("ui.unavailable_short", "Сейчас недоступно.", "Unavailable now."), false, false, false);
            }
            GUILayout.EndHorizontal();
            GUI.enabled = true;
            if (!presentForEating)
            {
                GUILayout.Label(L("items.meet", "Для передачи вещей и расхода еды подойди ко мне.", "Meet me to transfer items or use food."), theme.Hint);
            }
            GUILayout.EndVertical();
            GUI.enabled = true;
        }
        /// <summary>
        /// Returns the starter verb for index 0 (get), 1 (make) or 2 (build). A Russian UI uses
        /// UiSuggestionRules.StarterVerbs, and any other language uses live localized text.
        /// </summary>
        private static string StarterVerb(int index)
        {
            string[] keys = { "ui.say.chip.get", "ui.say.chip.make", "ui.say.chip.build" };
            if (CompanionLocalization.CurrentLanguage != "ru")
            {
                return UiLiveText.Get(keys[index]);
            }
            return UiSuggestionRules.StarterVerbs[index];
        }
        private void DrawWorkOrder(DialogueWindowTheme theme)
        {
            var body = Panel;
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.Label(UiShell("ui.work.order.title"), theme.Heading);
            GUILayout.Label(UiShell("ui.work.order.hint"), theme.Hint);
            GUILayout.BeginHorizontal();
            string[] startersShell = { "ui.work.chip.get", "ui.work.chip.make", "ui.work.chip.build" };
            for (int starterIndex = 0; starterIndex < startersShell.Length; starterIndex++)
            {
                if (GUILayout.Button(UiShell(startersShell[starterIndex]), theme.Chip))
                {
                    // A chip prefills chat with the verb plus a trailing space, focuses the input
                    // and clears suggestionsFor.
                    chat = StarterVerb(starterIndex) + " "; focusMessage = true; suggestionsFor = "";
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            var rights = permissionsCache;
            // Until permissions are cached, only a loading hint is shown in place of the rights
            // toggles.
            if (rights == null)
            {
                GUILayout.Label(UiShell("ui.work.rights_loading"), theme.Hint);
            }
            else
            {
                bool autonomy = false, autonomyKnown = false;
                bool far = false;
                PermissionRow autonomyRow = null, farRow = null;
                // Only the two campaign rows are picked from the permission list. Autonomy counts
                // as known only if its row exists.
                foreach (PermissionRow row in rights.Rows)
                {
                    if (row.Id == PermissionId.CampaignAutonomy)
                    {
                        autonomyRow = row; autonomy = row.Checked; autonomyKnown = true;
                    }
                    else if (row.Id == PermissionId.CampaignFarTravel)
                    {
                        farRow = row; far = row.Checked;
                    }
                }
                GUILayout.Space(4f);
                GUILayout.Label(UiShell("ui.work.rights.title"), theme.Eyebrow);
                if (autonomyKnown)
                {
                    DrawInlineRight(theme, body, autonomyRow, UiShell("ui.work.autonomy"), autonomy
                        ? UiShell("ui.work.autonomy.on")
                        : UiShell("ui.work.autonomy.off"));
                }
                // The far-travel toggle appears only while autonomy is on and far travel is off,
                // so once far travel is granted it is not shown in this panel.
                if (farRow != null & autonomy && !far)
                {
                    DrawInlineRight(theme, body, farRow, UiShell("ui.work.far_off"), "");
                }
                // A non-editable permission set adds a hint below the toggles.
                if (!rights.Editable)
                {
                    GUILayout.Label(UiShell("ui.work.rights_far"), theme.Hint);
                }
            }
            GUILayout.EndVertical();
        }
        private void DrawInlineRight(DialogueWindowTheme theme, CompanionHumanoid body, PermissionRow row, string title, string explanation)
        {
            bool wasEnabled = GUI.enabled;
            // The toggle is disabled when the row cannot change. The outer enabled state is
            // restored right after so later controls are unaffected.
            GUI.enabled = wasEnabled && row.CanChange;
            bool wanted = GUILayout.Toggle(row.Checked, new GUIContent(title, PermissionText(row.ExplainKey)), theme.SwitchStyle);
            GUI.enabled = wasEnabled;
            // A changed toggle does not write row.Checked. It queues a permission change and is
            // ignored when the row cannot change.
            if (wanted != row.Checked && row.CanChange)
            {
                QueuePermissionChange(body, row);
            }
            if (explanation.Length > 0)
            {
                GUILayout.Label(explanation, theme.Hint);
            }
            // A block reason is shown only when one is set and it is not a presence block.
            if (row.Block != default && !PermissionsView.IsPresenceBlock(row.Block))
            {
                GUILayout.Label(PermissionText(PermissionsViewTexts.BlockKey(row.Block)), theme.Hint);
            }
        }
    }
}
