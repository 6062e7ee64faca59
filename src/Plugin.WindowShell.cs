/*
 * Draws and drives the companion dialogue window's shell: the header, the role button row, the
 * message input, the item-name suggestion list and keyboard navigation. It also loads and saves
 * the window's scale and position state and caches the layout. EnsureUiState loads the config
 * option and the stored window state once. ChangeUiScale marks that state dirty, and
 * PersistUiState writes it at most once a second. SolveUiLayout re-solves the panel rectangles
 * only when screen size, scale or stored position fractions change, and the draw methods read the
 * cached UiRects. RefreshShellUi rebuilds role buttons and the status model from the companion
 * four times a second, while key events pass through KeyOf and UiKeyRules.Decide into tab,
 * suggestion, navigation or role actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Knowledge;
using HarmonyLib;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shortens text to fit a width and caches the result per call-site key, so the shortening
        /// runs again only when the text or the width changes. For example, the "hdr.name" site
        /// drawing the same long name at width 200 every frame calls Ellipsize once. Text that
        /// already fits is returned as is and never enters the cache.
        /// </summary>
        string FitLine(string site, string text, float width, GUIStyle style)
        {
            // Null and empty both come back as "", so nothing below has to measure a null string.
            if (string.IsNullOrEmpty(text)) return "";
            if (WidthOf(text, style) <= width) return text;
            FitEntry e;
            // One entry per site string; entries are created on first overflow and never removed
            // here.
            if (!fitCache.TryGetValue(site, out e)) { e = new FitEntry(); fitCache[site] = e; }
            // The reference check is a cheap match when the caller passes the same string instance
            // each frame; the ordinal compare catches equal copies. The width is compared with
            // float tolerance so tiny layout jitter does not force a recompute.
            if ((!ReferenceEquals(e.Source, text) &&
                !string.Equals(e.Source, text, StringComparison.Ordinal)) ||
                !Mathf.Approximately(e.Width, width))
            {
                // measureStyle is assigned before every Ellipsize call. The delegate is allocated
                // only once and then reused.
                measureStyle = style;
                measureDelegate = measureDelegate ?? new UiTextMeasure(MeasureWidth);
                e.Source = text;
                e.Width = width;
                e.Result = UiTextFit.Ellipsize(text, width, style.fontSize, measureDelegate);
            }
            return e.Result;
        }
        /// <summary>
        /// One-shot setup. The flag is set before any work, so a failure below is logged once and
        /// not retried every frame.
        /// </summary>
        void EnsureUiState()
        {
            if (uiStateLoaded) return;
            uiStateLoaded = true;
            // Logs the font report, the screen size and the automatic scale formatted to two
            // decimals, which is useful when checking window sizing on a given resolution.
            Logger.LogInfo("Living Companion window: " + DialogueWindowTheme.FontReport + "; screen " +
                Screen.width + "x" + Screen.height + ", scale x" +
                UiScaleRules.Auto(Screen.width, Screen.height).ToString("0.00"));
            try
            {
                // Binds a WindowScale multiplier limited to 0.7–1.5 with default 1. If binding
                // throws, uiScaleConfig stays null and UiEffectiveScale then uses 1.
                uiScaleConfig = Config.Bind(
                    "UI", "WindowScale", 1f,
                    new ConfigDescription(
                        "Companion window size multiplier on top of the automatic resolution scale (0.7 - 1.5).",
                        new AcceptableValueRange<float>(0.7f, 1.5f)));
            }
            catch (Exception e) { Logger.LogWarning("UI scale option unavailable: " + e.GetType().Name); }
            try
            {
                // A missing file quietly keeps the defaults. A file that exists but does not
                // decode logs a warning and also keeps the defaults. IO errors are logged by
                // exception type only.
                string path = Path.Combine(Paths.ConfigPath, UiStateFile);
                UiWindowState decoded;
                if (File.Exists(path) && UiWindowStateCodec.TryDecode(File.ReadAllText(path), out decoded))
                    uiState = decoded;
                else if (File.Exists(path))
                    Logger.LogWarning("Companion window state file was damaged; defaults are used.");
            }
            catch (Exception e) { Logger.LogWarning("Companion window state not read: " + e.GetType().Name); }
        }

        /// <summary>
        /// Throttled save: it writes only when something is dirty and the next allowed time has
        /// passed. Both fields are updated before the write, so a failing write is not retried
        /// until the state changes again. For example, after a save at t=10.0, a scale change at
        /// t=10.2 is written on the first call after t=11.0.
        /// </summary>
        void PersistUiState()
        {
            if (!uiStateDirty || Time.unscaledTime < uiStateSaveAt) return;
            uiStateDirty = false;
            uiStateSaveAt = Time.unscaledTime + 1f;
            try
            {
                File.WriteAllText(Path.Combine(Paths.ConfigPath, UiStateFile),
                    UiWindowStateCodec.Encode(uiState));
            }
            catch (Exception e) { Logger.LogWarning("Companion window state not saved: " + e.GetType().Name); }
        }

        /// <summary>
        /// The stored user scale and the config multiplier are each clamped by ClampUser before
        /// they are multiplied. Their product is then combined with the screen size by Effective. A
        /// missing config entry counts as 1.
        /// </summary>
        float UiEffectiveScale()
        {
            float configUser = uiScaleConfig != null ? uiScaleConfig.Value : 1f;
            return UiScaleRules.Effective(Screen.width, Screen.height,
                UiScaleRules.ClampUser(uiState.UserScale) * UiScaleRules.ClampUser(configUser));
        }

        /// <summary>
        /// Returns the cached rectangles unless the screen size, the scale (compared with
        /// tolerance) or either stored position fraction differs from the values used for the last
        /// solve. A NaN fraction is treated as equal to a NaN fraction, so it still hits the cache.
        /// </summary>
        UiRects SolveUiLayout(float scale)
        {
            if (uiLayout != null && uiLayoutW == Screen.width && uiLayoutH == Screen.height &&
                Mathf.Approximately(uiLayoutScale, scale) &&
                (uiLayoutFx.Equals(uiState.FractionX) || (float.IsNaN(uiLayoutFx) && float.IsNaN(uiState.FractionX))) &&
                (uiLayoutFy.Equals(uiState.FractionY) || (float.IsNaN(uiLayoutFy) && float.IsNaN(uiState.FractionY))))
                return uiLayout;
            // The cache key is recorded before solving, so the next call compares against these
            // exact inputs.
            uiLayoutW = Screen.width; uiLayoutH = Screen.height;
            uiLayoutScale = scale; uiLayoutFx = uiState.FractionX; uiLayoutFy = uiState.FractionY;
            // The solver also receives the tab count and the shared metrics, so changing
            // UiTabModel.Count changes the layout on the next re-solve.
            var layout = UiPanelSolver.Solve(Screen.width, Screen.height, scale, UiTabModel.Count,
                uiState.FractionX, uiState.FractionY, uiMetrics);
            // The raw solver output and the scale are kept alongside the converted rectangles.
            LastUiLayout = layout;
            LastUiScale = scale;
            uiLayout = UiRects.From(layout);
            return uiLayout;
        }

        /// <summary>
        /// With no panel, it clears the status and suggestions and resets the suggestion key, so
        /// typing restarts ranking when a panel returns. Suggestions are refreshed on every call
        /// because that method returns early when the chat is unchanged. Everything else runs at
        /// most every 0.25 s, and any exception leaves uiStatus null for that cycle.
        /// </summary>
        void RefreshShellUi()
        {
            var body = Panel;
            if (body == null) { uiStatus = null; suggestions.Clear(); suggestionsFor = ""; return; }
            RefreshSuggestions();
            if (Time.unscaledTime < nextShellRefresh) return;
            nextShellRefresh = Time.unscaledTime + 0.25f;
            try
            {
                bool remote = RemotePanel;
                bool dead = body.IsDead();
                uiNear = body.CanInteractLocally();
                uiControl = body.CanControlLocally();
                // The remote view is used only when the panel is remote and the companion is not
                // within local interaction range.
                uiRemoteView = remote && !uiNear;
                // In remote mode, focus and movement both depend on remote control. Locally, focus
                // follows interaction range and movement follows local control. Supply access
                // always matches focus.
                bool focus = remote ? body.CanControlRemotely() : uiNear;
                bool movement = remote ? body.CanControlRemotely() : uiControl;
                bool supply = focus;
                // Maps the mode to a role index: Follow 0, Stay 1, Guard 2, any other mode 3.
                // Retreat gives -1, which is outside the 0–3 button range.
                int active = body.Mode == CompanionMode.Follow ? 0 :
                    body.Mode == CompanionMode.Stay ? 1 :
                    body.Mode == CompanionMode.Guard ? 2 :
                    body.Mode == CompanionMode.Retreat ? -1 : 3;
                uiRoles = UiRoleModel.Build(active, focus, movement, supply, remote, dead);
                float food, foodLeft;
                // The food fraction feeds the bar. foodLeft is turned into whole minutes below,
                // rounded up, so 90 gives "2" and 0 or less shows the "none" text.
                body.Survival.FoodBar(out food, out foodLeft);
                RefreshLiveChoices();
                RefreshCampaignUi(body);
                RefreshNotesUi(body);
                string tipCode = CompanionStatusReporter.CodeFor(body);
                string tipFull = CompanionStatusReporter.FullFor(body, true);
                // The status tooltip is rebuilt only when the code or the full text changes, which
                // avoids string concatenation on every refresh.
                if (!string.Equals(tipCode, uiTipCode, StringComparison.Ordinal) ||
                    !string.Equals(tipFull, uiTipFull, StringComparison.Ordinal))
                {
                    uiTipCode = tipCode; uiTipFull = tipFull;
                    // The full report, a blank line, then the guide text for the status code. An
                    // empty report leaves just the guide.
                    uiStatusTip = (tipFull.Length != 0 ? tipFull + "\n\n" : "") +
                        UiShell(UiStatusGuide.KeyFor(tipCode));
                }
                var facts = new UiStatusFacts
                {
                    Name = talkView != null ? talkView.CompanionName : "",
                    Health = body.GetHealth(), MaxHealth = body.GetMaxHealth(),
                    Stamina = body.Stamina, MaxStamina = body.GetMaxStamina(),
                    FoodKnown = true, FoodFraction = food,
                    FoodText = foodLeft > 0f
                        ? UiShellF("ui.food.minutes", (int)Math.Ceiling(foodLeft / 60f))
                        : UiShell("ui.food.none"),
                    ActivityBrief = CompanionStatusReporter.BriefFor(body),
                    PanelText = CompanionStatusReporter.PanelTextFor(body),
                    CampaignLine = CompanionStatusReporter.CampaignLineFor(body),
                    Remote = remote, Dead = dead
                };
                var layout = uiLayout;
                // Status text width is the activity rectangle minus 12 px of padding, with a floor
                // of 120. An activity width of 100 therefore still gives 120. Before any layout
                // exists, 300 is used.
                float width = layout != null ? Mathf.Max(120f, layout.StatusActivity.width - 12f) : 300f;
                uiStatus = UiStatusModel.Build(facts, width, 14);
            }
            catch (Exception) { uiStatus = null; }
        }

        /// <summary>
        /// Re-ranks only when the chat text changed since the last run, and resets the selection to
        /// the first row. Empty input or input longer than 80 characters clears the list.
        /// </summary>
        void RefreshSuggestions()
        {
            if (string.Equals(suggestionsFor, chat, StringComparison.Ordinal)) return;
            suggestionsFor = chat;
            suggestionIndex = 0;
            if (string.IsNullOrEmpty(chat) || chat.Length > 80) { suggestions.Clear(); return; }
            try
            {
                string language = CompanionLocalization.CurrentLanguage;
                // The item-name list is cached per language. It is rebuilt when the language
                // changes or the list is empty, so an unavailable knowledge base is tried again on
                // the next text change.
                if (uiItemNames.Length == 0 || !string.Equals(uiItemNamesLanguage, language, StringComparison.Ordinal))
                {
                    var localizedNames = new List<string>(1024);
                    KnowledgeBase kb = GameKnowledgeProvider.Current.Base;
                    if (kb != null && Localization.instance != null)
                        foreach (KbItem item in kb.Items)
                        {
                            // Uses the localized token when there is one. The English name is the
                            // fallback when the token is empty, or when the localized result is
                            // blank or still begins with "$".
                            string name = item.Token.Length != 0
                                ? Localization.instance.Localize(item.Token) : item.English;
                            if (string.IsNullOrWhiteSpace(name) || name.StartsWith("$", StringComparison.Ordinal)) name = item.English;
                            if (!string.IsNullOrWhiteSpace(name)) localizedNames.Add(name);
                        }
                    uiItemNames = localizedNames.ToArray();
                    uiItemNamesLanguage = language;
                }
                // Keeps at most 6 ranked matches.
                suggestions = UiSuggestionRules.Rank(chat, uiItemNames, 6);
            }
            catch (Exception) { suggestions.Clear(); }
        }

        /// <summary>
        /// Main-row and keypad variants of the same key map to one UiKey. Only digits 1–7 are
        /// mapped. Joystick buttons 4, 5 and 0 map to previous, next and accept for both the
        /// generic joystick and joystick 1. Every other key gives None.
        /// </summary>
        static UiKey KeyOf(KeyCode code)
        {
            switch (code)
            {
                case KeyCode.Escape: return UiKey.Escape;
                case KeyCode.Tab: return UiKey.Tab;
                case KeyCode.Return:
                case KeyCode.KeypadEnter: return UiKey.Return;
                case KeyCode.UpArrow: return UiKey.Up;
                case KeyCode.DownArrow: return UiKey.Down;
                case KeyCode.Alpha1:
                case KeyCode.Keypad1: return UiKey.Digit1;
                case KeyCode.Alpha2:
                case KeyCode.Keypad2: return UiKey.Digit2;
                case KeyCode.Alpha3:
                case KeyCode.Keypad3: return UiKey.Digit3;
                case KeyCode.Alpha4:
                case KeyCode.Keypad4: return UiKey.Digit4;
                case KeyCode.Alpha5:
                case KeyCode.Keypad5: return UiKey.Digit5;
                case KeyCode.Alpha6:
                case KeyCode.Keypad6: return UiKey.Digit6;
                case KeyCode.Alpha7:
                case KeyCode.Keypad7: return UiKey.Digit7;
                case KeyCode.LeftArrow: return UiKey.Left;
                case KeyCode.RightArrow: return UiKey.Right;
                case KeyCode.Space: return UiKey.Space;
                case KeyCode.Slash:
                case KeyCode.KeypadDivide: return UiKey.Slash;
                case KeyCode.JoystickButton4:
                case KeyCode.Joystick1Button4: return UiKey.PadPrevious;
                case KeyCode.JoystickButton5:
                case KeyCode.Joystick1Button5: return UiKey.PadNext;
                case KeyCode.JoystickButton0:
                case KeyCode.Joystick1Button0: return UiKey.PadAccept;
                default: return UiKey.None;
            }
        }

        /// <summary>
        /// A mouse click hides the keyboard focus highlight; after that only key-down events are
        /// handled. Decide receives the mapped key, the modifier flags (Ctrl and Cmd count the
        /// same), whether the message field has focus and whether suggestions exist. Its out value
        /// carries a tab or role index. Each handled case calls Use so the key does not reach other
        /// controls.
        /// </summary>
        void HandleUiKeys()
        {
            Event current = Event.current;
            if (current.type == EventType.MouseDown)
                uiNav.Hide();
            if (current.type != EventType.KeyDown) return;
            bool messageFocused = GUI.GetNameOfFocusedControl() == "lc_dialogue_message";
            int tab;
            UiKeyAction action = UiKeyRules.Decide(KeyOf(current.keyCode),
                current.control || current.command, current.shift, current.alt,
                messageFocused, suggestions.Count > 0, out tab);
            switch (action)
            {
                case UiKeyAction.NextTab:
                    requestedTab = UiTabModel.Step(dialogueTab, 1);
                    uiNav.Focus(UiNavZone.Tabs, requestedTab);
                    current.Use();
                    break;
                case UiKeyAction.PreviousTab:
                    requestedTab = UiTabModel.Step(dialogueTab, -1);
                    uiNav.Focus(UiNavZone.Tabs, requestedTab);
                    current.Use();
                    break;
                case UiKeyAction.SelectTab:
                    requestedTab = tab;
                    current.Use();
                    break;
                case UiKeyAction.AcceptSuggestion:
                    if (suggestions.Count == 0) break;
                    // The index is clamped in case the list shrank since selection. The trailing
                    // space lets typing continue, and clearing suggestionsFor makes the next
                    // refresh rank again.
                    chat = suggestions[Mathf.Clamp(suggestionIndex, 0, suggestions.Count - 1)].Text + " ";
                    focusMessage = true;
                    suggestionsFor = "";
                    current.Use();
                    break;
                case UiKeyAction.NextSuggestion:
                    // Wraps forward: with 3 suggestions, index 2 becomes 0.
                    suggestionIndex = (suggestionIndex + 1) % suggestions.Count;
                    current.Use();
                    break;
                case UiKeyAction.PreviousSuggestion:
                    // Adding Count before the modulo keeps the result non-negative: index 0 with 3
                    // suggestions gives (0+3-1)%3 = 2.
                    suggestionIndex = (suggestionIndex + suggestions.Count - 1) % suggestions.Count;
                    current.Use();
                    break;
                case UiKeyAction.NavLeft:
                    uiNav.Move(-1, 0);
                    current.Use();
                    break;
                case UiKeyAction.NavRight:
                    uiNav.Move(1, 0);
                    current.Use();
                    break;
                case UiKeyAction.NavUp:
                    uiNav.Move(0, -1);
                    current.Use();
                    break;
                case UiKeyAction.NavDown:
                    uiNav.Move(0, 1);
                    current.Use();
                    break;
                case UiKeyAction.NavNext:
                    uiNav.Step(1);
                    current.Use();
                    break;
                case UiKeyAction.NavPrevious:
                    uiNav.Step(-1);
                    current.Use();
                    break;
                case UiKeyAction.FocusInput:
                    focusMessage = true;
                    uiNav.Hide();
                    current.Use();
                    break;
                case UiKeyAction.ActivateRole:
                    PressRole(tab);
                    current.Use();
                    break;
                case UiKeyAction.Activate:
                    // Activate acts only while the navigation highlight is visible. Otherwise the
                    // event is left unconsumed for other controls.
                    if (uiNav.Visible)
                    {
                        // In the roles zone it presses the role, in the tabs zone it selects the
                        // tab, and in any other zone it focuses the message field.
                        if (uiNav.Zone == UiNavZone.Roles) PressRole(uiNav.Index);
                        else if (uiNav.Zone == UiNavZone.Tabs) requestedTab = uiNav.Index;
                        else focusMessage = true;
                        current.Use();
                    }
                    break;
            }
        }

        /// <summary>
        /// Accepts role indices 0–3 only. A role missing from uiRoles counts as enabled. Index 3
        /// opens tab 2 instead of issuing a command, and 0–2 queue the mode from RoleModes.
        /// </summary>
        void PressRole(int index)
        {
            var body = Panel;
            if (body == null || index < 0 || index >= 4) return;
            if (index < uiRoles.Length && !uiRoles[index].Enabled) return;
            if (index == 3) { requestedTab = 2; return; }
            QueueMovementCommand(body, RoleModes[index]);
        }

        /// <summary>
        /// Draws four 2 px gold strips hugging the rectangle: top and bottom span the full width
        /// plus both side strips, and the sides span only the rectangle's height.
        /// </summary>
        static void DrawFocusRing(DialogueWindowTheme theme, Rect r)
        {
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, 2f), theme.Gold);
            GUI.DrawTexture(new Rect(r.x - 2f, r.yMax, r.width + 4f, 2f), theme.Gold);
            GUI.DrawTexture(new Rect(r.x - 2f, r.y, 2f, r.height), theme.Gold);
            GUI.DrawTexture(new Rect(r.xMax, r.y, 2f, r.height), theme.Gold);
        }

        /// <summary>
        /// Records what was drawn during Repaint when probing is on. Entries are reused in draw
        /// order and the list grows only when needed. Need is the single-line size, or for wrapping
        /// text the rectangle width with the height needed at that width.
        /// </summary>
        void Probe(string name, Rect rect, string text, GUIStyle style, bool wraps = false)
        {
            if (!UiProbeEnabled || Event.current.type != EventType.Repaint) return;
            UiProbeEntry e;
            if (uiProbeUsed < UiProbeEntries.Count) e = UiProbeEntries[uiProbeUsed];
            else { e = new UiProbeEntry(); UiProbeEntries.Add(e); }
            uiProbeUsed++;
            e.Name = name; e.Text = text; e.Rect = rect; e.Wraps = wraps;
            var content = new GUIContent(text);
            e.Need = wraps ? new Vector2(rect.width, style.CalcHeight(content, rect.width)) : style.CalcSize(content);
        }

        internal static void UiProbeReset() { UiProbeEntries.Clear(); }
        /// <summary>
        /// Resets the write cursor at the start of each Repaint pass.
        /// </summary>
        void UiProbeBegin() { if (UiProbeEnabled && Event.current.type == EventType.Repaint) uiProbeUsed = 0; }
        /// <summary>
        /// Drops entries beyond the cursor, so the list holds only what this pass drew.
        /// </summary>
        void UiProbeEnd()
        {
            if (UiProbeEnabled && Event.current.type == EventType.Repaint && uiProbeUsed < UiProbeEntries.Count)
                UiProbeEntries.RemoveRange(uiProbeUsed, UiProbeEntries.Count - uiProbeUsed);
        }
        /// <summary>
        /// Invalid tabs are ignored. A valid one takes effect through requestedTab when the window
        /// next handles it.
        /// </summary>
        internal static void UiProbeSelectTab(int tab)
        {
            if (Instance != null && UiTabModel.IsValid(tab)) Instance.requestedTab = tab;
        }

        internal static void UiProbeStepScale(int direction)
        {
            if (Instance != null) Instance.ChangeUiScale(direction);
        }

        /// <summary>
        /// Returns -1 when no plugin instance exists.
        /// </summary>
        internal static int UiProbeCurrentTab { get { return Instance != null ? Instance.dialogueTab : -1; } }

        /// <summary>
        /// The 14 px diamond is vertically centered in the drag handle. The name is fitted to the
        /// title width, with the full name as its tooltip. The eyebrow starts 14 px after the drawn
        /// name and is shown only if it ends more than 40 px before the header's right edge. The
        /// key hint is right-aligned and shown only if it starts more than 16 px after whichever
        /// element precedes it.
        /// </summary>
        void DrawWindowHeader(DialogueWindowTheme theme, UiRects layout, ref bool closed)
        {
            Rect headerRect = layout.DragHandle;
            GUI.DrawTexture(new Rect(headerRect.x + 2f, headerRect.y + (headerRect.height - 14f) / 2f, 14f, 14f),
                theme.Diamond);
            string name = talkView != null ? talkView.CompanionName : "";
            Rect title = layout.HeaderTitle;
            string drawnName = FitLine("hdr.name", name, title.width, theme.Title);
            GUI.Label(title, new GUIContent(drawnName, name), theme.Title);
            Probe("header.name", title, drawnName, theme.Title);
            string eyebrow = RemotePanel ? L("ui.remote_header", "СВЯЗЬ С НАПАРНИКОМ  /  0.3.4", "COMPANION LINK  /  0.3.4")
                : L("ui.header", "У КОСТРА  /  0.3.4", "BY THE FIRE  /  0.3.4");
            // Min keeps the eyebrow inside the title's span even if the measured name is wider
            // than the title area.
            Rect eyebrowRect = new Rect(title.x + Mathf.Min(title.width, WidthOf(drawnName, theme.Title)) + 14f,
                layout.HeaderEyebrowY, WidthOf(eyebrow, theme.Eyebrow) + 4f, layout.HeaderEyebrowHeight);
            bool showEyebrow = eyebrowRect.xMax < headerRect.xMax - 40f;
            if (showEyebrow)
            { GUI.Label(eyebrowRect, eyebrow, theme.Eyebrow); Probe("header.eyebrow", eyebrowRect, eyebrow, theme.Eyebrow); }
            string keyHint = UiShell("ui.hint.keys");
            float keyWidth = WidthOf(keyHint, theme.Hint) + 4f;
            Rect hint = new Rect(headerRect.xMax - keyWidth, layout.HeaderKeysY, keyWidth, layout.HeaderKeysHeight);
            // Example: with the eyebrow ending at x=500, the hint is drawn only if its left edge
            // is past 516.
            if (hint.x > (showEyebrow ? eyebrowRect.xMax : title.xMax) + 16f)
            { GUI.Label(hint, keyHint, theme.Hint); Probe("header.keys", hint, keyHint, theme.Hint); }
            // An empty label with no style adds only the drag tooltip over the whole header.
            GUI.Label(headerRect, new GUIContent("", UiShell("ui.drag.tip")), GUIStyle.none);
            if (GUI.Button(layout.ScaleDown, new GUIContent("A−", UiShell("ui.scale.down")), theme.SmallButton))
                ChangeUiScale(-1);
            if (GUI.Button(layout.ScaleUp, new GUIContent("A+", UiShell("ui.scale.up")), theme.SmallButton))
                ChangeUiScale(1);
            if (GUI.Button(layout.Close, new GUIContent("×", UiShell("ui.close.tip")), theme.Close))
            { ClosePanel(); closed = true; }
            Probe("header.a-", layout.ScaleDown, "A−", theme.SmallButton);
            Probe("header.a+", layout.ScaleUp, "A+", theme.SmallButton);
            Probe("header.close", layout.Close, "×", theme.Close);
        }

        /// <summary>
        /// Does nothing when Step returns roughly the same scale. Otherwise it stores the new scale
        /// and marks the state dirty for PersistUiState.
        /// </summary>
        void ChangeUiScale(int direction)
        {
            float next = UiScaleRules.Step(uiState.UserScale, direction);
            if (Mathf.Approximately(next, uiState.UserScale)) return;
            uiState.UserScale = next;
            uiStateDirty = true;
        }

        /// <summary>
        /// Draws up to four role buttons. A button without metadata counts as enabled and inactive.
        /// Enabled buttons show their own tooltip; disabled ones show the reason key. Button 3 uses
        /// the "open" style while tab 2 is showing and the role is not active, which matches
        /// PressRole opening that tab.
        /// </summary>
        void DrawRoleRow(DialogueWindowTheme theme, UiRects layout)
        {
            string[] keys = RoleKeys;
            for (int i = 0; i < layout.RoleButtons.Length && i < 4; i++)
            {
                Rect r = layout.RoleButtons[i];
                UiRoleButton meta = i < uiRoles.Length ? uiRoles[i] : null;
                bool active = meta != null && meta.Active;
                bool enabled = meta == null || meta.Enabled;
                var content = new GUIContent(UiShell(keys[i]), enabled ? UiShell(keys[i] + ".tip") : UiShell(meta.ReasonKey));
                bool oldEnabled = GUI.enabled;
                // GUI.enabled is combined with the previous value and restored right after the
                // button, so a greyed button does not grey later controls.
                GUI.enabled = oldEnabled && enabled;
                bool remoteOpen = i == 3 && dialogueTab == 2 && (meta == null || !meta.Active);
                bool press = GUI.Button(r, content, remoteOpen ? theme.RoleButtonOpen : (active ? theme.RoleButtonActive : theme.RoleButton));
                if (uiNav.Visible && uiNav.Zone == UiNavZone.Roles && uiNav.Index == i) DrawFocusRing(theme, r);
                GUI.enabled = oldEnabled;
                // A transparent label over a disabled button carries the reason tooltip.
                if (!enabled) GUI.Label(r, new GUIContent("", UiShell(meta.ReasonKey)), GUIStyle.none);
                Probe("role." + i, r, UiShell(keys[i]), theme.RoleButton);
                // The enabled check is repeated before the press is acted on.
                if (press) { if (enabled) PressRole(i); }
            }
        }

        /// <summary>
        /// The remote flag is captured when the command is queued, so the action sends through the
        /// same channel even if the panel changes before it runs. Stay and Retreat are passed as
        /// the flee flag. The lambda's string is the reply for an accepted or rejected command.
        /// </summary>
        void QueueMovementCommand(CompanionHumanoid body, CompanionMode mode)
        {
            bool remote = RemotePanel;
            bool flee = mode == CompanionMode.Stay || mode == CompanionMode.Retreat;
            QueueUiAction(() =>
            {
                bool accepted = remote ? body.CommandRemotely(mode) : body.Command(mode);
                if (!accepted) return L("tasks.rejected", "Команда сейчас недоступна.", "This command is unavailable now.");
                return L("tasks.accepted", "Команда принята. Результат проверяю по действиям в мире.", "Command accepted. The result will be verified by actual actions.");
            }, flee, remote, false);
        }

        /// <summary>
        /// Names the field so focus can be queried and requested, and limits input to 241
        /// characters. A pending focus request is applied during Repaint and then cleared.
        /// </summary>
        void DrawInputRow(DialogueWindowTheme theme, UiRects layout)
        {
            GUI.SetNextControlName("lc_dialogue_message");
            chat = GUI.TextField(layout.InputField, chat, 241, theme.Input);
            if (focusMessage && Event.current.type == EventType.Repaint)
            { GUI.FocusControl("lc_dialogue_message"); focusMessage = false; }
            bool messageFocused = GUI.GetNameOfFocusedControl() == "lc_dialogue_message";
            // The placeholder is drawn only while the field is empty, unfocused and repainting. It
            // is inset 14 px on each side and centered vertically by the hint height, with 20
            // passed as the fallback to UiMetrics.Fit.
            if (chat.Length == 0 && !messageFocused && Event.current.type == EventType.Repaint)
            {
                string placeholder = FitLine("input.placeholder", UiShell("ui.input.placeholder"),
                    layout.InputField.width - 28f, theme.Hint);
                float hintH = UiMetrics.Fit(uiMetrics != null ? uiMetrics.Hint : 0f, 20f);
                GUI.Label(new Rect(layout.InputField.x + 14f, layout.InputField.y + (layout.InputField.height - hintH) / 2f,
                    layout.InputField.width - 28f, hintH), placeholder, theme.Hint);
            }
            if (uiNav.Visible && uiNav.Zone == UiNavZone.Input) DrawFocusRing(theme, layout.InputField);
            bool send = GUI.Button(layout.InputSend, L("ui.say", "Сказать →", "Say →"), theme.Primary);
            // Enter or keypad Enter in the focused field counts as pressing Say and consumes the
            // key.
            if ((Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) && messageFocused)
            { send = true; Event.current.Use(); }
            // Input that is blank after trimming shows a hint reply instead of being queued.
            if (send && chat.Trim().Length == 0)
                AddReply(L("input.empty_hint", "Напиши вопрос или короткое поручение.", "Type a question or a short order."));
            else if (send) QueueSpeech(chat);
            if (chat.Length == 0)
                Probe("input.field", layout.InputField, UiShell("ui.input.placeholder"), theme.Input);
            Probe("input.send", layout.InputSend, L("ui.say", "Сказать →", "Say →"), theme.Primary);
        }

        /// <summary>
        /// Shown only while there are suggestions and the message field has focus. Each row takes
        /// 29 px plus a 28 px header and padding, and the box sits just above the input area, at
        /// most 460 px wide. With 6 rows it is 202 px tall, and its top is 206 px above Input.y.
        /// </summary>
        void DrawSuggestions(DialogueWindowTheme theme, UiRects layout)
        {
            if (suggestions.Count == 0 || GUI.GetNameOfFocusedControl() != "lc_dialogue_message") return;
            float h = suggestions.Count * 29f + 28f;
            Rect box = new Rect(layout.InputField.x, layout.Input.y - h - 4f, Mathf.Min(layout.InputField.width, 460f), h);
            GUI.Box(box, GUIContent.none, theme.TooltipStyle);
            GUI.Label(new Rect(box.x + 10f, box.y + 5f, box.width - 20f, 16f), UiShell("ui.suggest.title"), theme.Eyebrow);
            // Clicking a row fills the chat with that text plus a space, refocuses the field and
            // forces the next refresh to rank again.
            for (int i = 0; i < suggestions.Count; i++)
                if (GUI.Button(new Rect(box.x + 6f, box.y + 24f + i * 29f, box.width - 12f, 28f), suggestions[i].Text,
                    i == suggestionIndex ? theme.SuggestionRowSelected : theme.SuggestionRow))
                { chat = suggestions[i].Text + " "; focusMessage = true; suggestionsFor = ""; }
        }
    }
}
