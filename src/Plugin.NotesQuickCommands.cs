/*
 * Builds and draws several panels of the companion dialogue window: the notes tab, the map-ping
 * toggle, the quick-commands panel, the input-example popup, and the combat-stance and sneak row.
 * RefreshNotesUi merges journal facts (real-time ages) and observed places (game-time ages) into
 * one grouped UiNotesView and precomputes a meta line per entry in uiNotesMeta; DrawNotes then
 * only reads that cached view. EnsureQuickCache fills the localized uiQuick* arrays and keeps them
 * until the language changes, and the quick-command drawing and example popup index into those
 * arrays. Setting changes picked in the GUI are passed to QueueUiAction or QueueSpeech rather than
 * applied during drawing.
 */
using System;

using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Altarex.Valheim.LivingCompanion.Dialogue;


namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Looks up the live choice under a key made of a prefix ("h:" for tools, "g:" otherwise)
        /// plus the prefab name. Returns an empty string when no entry exists; otherwise returns
        /// the sources text, with the tool-tier text appended after " · " when the item needs a
        /// tool.
        /// </summary>
        private string LiveChoiceMeta(string prefab, bool tool)
        {
            if (!liveById.TryGetValue((tool ? "h:" : "g:") + prefab, out UiChoiceItem item))
            {
                return "";
            }
            string meta = UiShellF("ui.choice.sources", item.Sources);
            return item.NeedsTool ? meta + " · " + UiShellF("ui.choice.tool", item.Tier) : meta;
        }

        /// <summary>
        /// Caches ItemDrop lookups per prefab in liveItems, null results included. A non-null
        /// cached value is returned at once. A cached null (Unity's == also treats destroyed
        /// objects as null) is looked up again only on frames where frameCount is a multiple of
        /// 120, so a missing prefab costs one ObjectDB query about every 120 frames.
        /// </summary>
        private ItemDrop CachedItemDrop(string prefab)
        {
            if (liveItems.TryGetValue(prefab, out ItemDrop cached))
            {
                if (cached != null || Time.frameCount % 120 != 0)
                {
                    return cached;
                }
            }
            // A missing ObjectDB, an unknown prefab or a prefab without the component all store
            // null, which then falls under the 120-frame retry rule above.
            ItemDrop item = ObjectDB.instance == null ? null
                : ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            liveItems[prefab] = item;
            return item;
        }

        /// <summary>
        /// Runs only while dialogueTab is 6; on any other tab it drops the view, so reopening the
        /// tab rebuilds it at once. Otherwise it rebuilds at most once per second of unscaled time,
        /// but a null view skips that wait.
        /// </summary>
        private void RefreshNotesUi(CompanionHumanoid body)
        {
            if (dialogueTab != 6)
            {
                uiNotes = null;
                return;
            }
            if (uiNotes != null && Time.unscaledTime < nextNotesRefresh)
            {
                return;
            }
            // The next deadline is set before any work, and RefreshWhyUi is refreshed on the same
            // one-second cadence.
            nextNotesRefresh = Time.unscaledTime + 1f;
            RefreshWhyUi(body);
            try
            {
                var inputs = new List<UiNoteInput>(96);
                // Journal fact ages are measured against real UTC ticks, while observed places
                // further down use game time from ZNet.
                long now = DateTime.UtcNow.Ticks;
                Vector3 position = body.transform.position;
                CompanionMemoryJournal journal = body.GetComponent<CompanionDialogue>()?.Journal;
                if (journal != null)
                {
                    foreach (MemoryFact fact in journal.Facts)
                    {
                        UiNoteGroup group;
                        // Only these categories become notes; any other category hits default and
                        // the continue skips that fact.
                        switch (fact.Category)
                        {
                            case MemoryCategory.PlaceVisited: group = UiNoteGroup.Places; break;
                            case MemoryCategory.ResourceObserved: group = UiNoteGroup.Resources; break;
                            case MemoryCategory.DangerObserved: group = UiNoteGroup.Dangers; break;
                            case MemoryCategory.RouteFailure: group = UiNoteGroup.Trouble; break;
                            case MemoryCategory.TaskAccepted:
                            case MemoryCategory.WorkConfirmed:
                            case MemoryCategory.SocialEvent: group = UiNoteGroup.Did; break;
                            case MemoryCategory.PlayerPreference:
                            case MemoryCategory.Prohibition: group = UiNoteGroup.Rules; break;
                            default: continue;
                        }
                        // VerifiedGameResult maps to Verified and DirectObservation to Saw; every
                        // other source is shown as Told.
                        UiNoteSource source = fact.Source == MemorySource.VerifiedGameResult ? UiNoteSource.Verified
                            : fact.Source == MemorySource.DirectObservation ? UiNoteSource.Saw : UiNoteSource.Told;
                        // AgeSeconds uses integer division of ticks, so partial seconds are
                        // dropped. Dx and Dz are offsets from the companion on the ground plane.
                        // Persistent rules are never marked stale, even when IsCurrent is false.
                        inputs.Add(new UiNoteInput
                        {
                            Group = group, Text = fact.Value, Source = source,
                            AgeSeconds = (now - fact.ObservedUtcTicks) / TimeSpan.TicksPerSecond,
                            HasPosition = fact.HasPosition,
                            Dx = fact.X - position.x, Dz = fact.Z - position.z,
                            Stale = !fact.IsCurrent(now) && !fact.IsPersistentRule
                        });
                    }
                }
                ObservedPlaceBook book = body.GetComponent<CompanionMap>()?.Places;
                // -1 marks "no game clock" when ZNet is absent, and the check below turns it into
                // a skipped places block.
                double obsSeconds = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : -1d;
                // NaN, infinity, negative times and times above 9e10 seconds all give -1. The cap
                // keeps the tick product inside long: 9e10 × 10^7 = 9e17, below long.MaxValue of
                // about 9.22e18.
                long nowGame = double.IsNaN(obsSeconds) || double.IsInfinity(obsSeconds) || obsSeconds < 0d
                    || obsSeconds > 9e10
                    ? -1L : (long)(obsSeconds * TimeSpan.TicksPerSecond);
                if (book != null && nowGame >= 0)
                {
                    foreach (ObservedPlace place in book.Places)
                    {
                        // Danger kinds go to Dangers, dungeon entrances and water go to Places,
                        // and every other kind is filed under Resources.
                        UiNoteGroup g = place.Kind == ObservedPlaceKind.Danger ? UiNoteGroup.Dangers
                            : place.Kind == ObservedPlaceKind.DungeonEntrance || place.Kind == ObservedPlaceKind.Water
                                ? UiNoteGroup.Places : UiNoteGroup.Resources;
                        string noun = ObservedPlaceRules.KindLabel(place.Kind);
                        string detail = ObservedPlaceRules.DetailLabel(place.Kind, place.Detail);
                        // With noun "X", detail "Y" and quantity 3, the text is "X (Y ×3)". With
                        // quantity 1 or less, the count is left out. An empty detail yields only
                        // the noun, and the quantity is dropped too.
                        string text = detail.Length == 0 ? noun
                            : noun + " (" + detail + (place.Quantity <= 1 ? "" : " ×" + place.Quantity) + ")";
                        // A place counts as stale unless its condition is Verified and its
                        // freshness is assessed as Current at the present game time.
                        bool worn = place.Condition != ObservedPlaceCondition.Verified
                            || ObservedPlaceRules.Assess(place, nowGame) != ObservedPlaceFreshness.Current;
                        // Places always carry a position. Their source is Saw for places the
                        // companion observed and Told otherwise, so a place is never shown as
                        // Verified.
                        inputs.Add(new UiNoteInput
                        {
                            Group = g, Text = text,
                            Source = place.Source == ObservedPlaceSource.ObservedByNpc
                                ? UiNoteSource.Saw : UiNoteSource.Told,
                            AgeSeconds = ObservedPlaceRules.AgeTicks(place, nowGame) / TimeSpan.TicksPerSecond,
                            HasPosition = true,
                            Dx = place.X - position.x, Dz = place.Z - position.z,
                            Stale = worn, Quantity = place.Quantity
                        });
                    }
                }
                // The loading flag is set only when neither the journal nor the place book exists.
                // DrawNotes uses it to show "loading" instead of "empty".
                uiNotesLoading = journal == null && book == null;
                UiNotesView view = UiNotesModel.Build(inputs, 8, 40);
                // The meta dictionary is keyed by entry instance and is cleared first, so entries
                // from the previous view do not stay in it.
                uiNotesMeta.Clear();
                foreach (List<UiNoteEntry> list in view.ByGroup)
                {
                    foreach (UiNoteEntry entry in list)
                    {
                        uiNotesMeta[entry] = NoteMeta(entry);
                    }
                }
                // The view is published only after every meta string is ready. If any step throws,
                // the catch leaves uiNotes null and DrawNotes shows the loading hint.
                uiNotes = view;
            }
            catch (Exception)
            {
                uiNotes = null;
            }
        }

        /// <summary>
        /// Joins the parts with " · " as source, age, optional place and optional stale mark. An
        /// age unit of Now has no number; minutes, hours and days pass AgeValue into their format.
        /// A non-negative Compass uses the localized "where" text with a "ui.compass.N" direction;
        /// a negative one shows only the distance and the metre unit.
        /// </summary>
        private static string NoteMeta(UiNoteEntry entry)
        {
            string source = UiShell(entry.Source == UiNoteSource.Verified ? "ui.notes.src.verified"
                : entry.Source == UiNoteSource.Told ? "ui.notes.src.told" : "ui.notes.src.saw");
            string age = entry.AgeUnit == UiAgeUnit.Now ? UiShell("ui.age.now")
                : UiShellF(entry.AgeUnit == UiAgeUnit.Minutes ? "ui.age.min"
                    : entry.AgeUnit == UiAgeUnit.Hours ? "ui.age.hour" : "ui.age.day", entry.AgeValue);
            string meta = source + " · " + age;
            if (entry.HasPosition)
            {
                meta += " · " + (entry.Compass >= 0 ? UiShellF("ui.notes.where", entry.Distance,
                    UiShell("ui.compass." + entry.Compass)) : entry.Distance + " " + UiShell("ui.unit.m"));
            }
            return entry.Stale ? meta + " · " + UiShell("ui.notes.stale") : meta;
        }

        /// <summary>
        /// Reads uiNotes into a local once, so the whole draw works on a single view. Groups are
        /// drawn in NoteOrder, and the enum value indexes ByGroup, Totals and NoteGroupKeys, so all
        /// three must follow the enum order.
        /// </summary>
        private void DrawNotes(DialogueWindowTheme theme)
        {
            DrawWhyCard(theme);
            GUILayout.Label(UiShell("ui.notes.title"), theme.Section);
            GUILayout.Label(UiShell("ui.notes.intro"), theme.Muted);
            UiNotesView view = uiNotes;
            if (view == null)
            {
                GUILayout.Label(UiShell("ui.notes.loading"), theme.Hint);
                return;
            }
            if (view.Empty)
            {
                GUILayout.Label(UiShell(uiNotesLoading ? "ui.notes.loading" : "ui.notes.empty"), theme.Hint);
                return;
            }
            // Empty groups draw no card at all.
            foreach (UiNoteGroup group in NoteOrder)
            {
                List<UiNoteEntry> entries = view.ByGroup[(int)group];
                if (entries.Count == 0)
                {
                    continue;
                }
                GUILayout.BeginVertical(theme.CardStyle);
                GUILayout.Label(UiShell(NoteGroupKeys[(int)group]), theme.Heading);
                foreach (UiNoteEntry entry in entries)
                {
                    // Stale entries use the muted style. The meta line appears only if the entry
                    // has one in uiNotesMeta.
                    GUILayout.Label("• " + entry.Text, entry.Stale ? theme.Muted : theme.Body);
                    if (uiNotesMeta.TryGetValue(entry, out string meta))
                    {
                        GUILayout.Label(meta, theme.Hint);
                    }
                }
                // Totals counts every note in the group, so the difference is the number cut from
                // the view. For example, 12 total with 8 shown prints "more" with 4.
                int more = view.Totals[(int)group] - entries.Count;
                if (more > 0)
                {
                    GUILayout.Label(UiShellF("ui.notes.more", more), theme.Hint);
                }
                GUILayout.EndVertical();
            }
        }

        /// <summary>
        /// Draws nothing if the ping-follow config entry cannot be obtained. A changed toggle is
        /// only queued; the config is written later through SetPingFollow.
        /// </summary>
        private void DrawPingRow(DialogueWindowTheme theme)
        {
            EnsurePingFollowConfig();
            if (pingFollowConfig == null)
            {
                return;
            }
            bool active = pingFollowConfig.Value;
            GUILayout.BeginVertical(theme.CardStyle);
            bool wanted = GUILayout.Toggle(active, new GUIContent(
                L("ui.ping.toggle", "Идти к метке на карте", "Walk to my map ping"),
                L("ui.ping.tip", "Когда ты ставишь метку на карте, напарник идёт к ней и ждёт там. Бой, сон, глубокая вода, чужая защита и метка дальше 250 м — отказ словами.",
                    "When you ping the map, your companion walks to the ping and waits there. A fight, sleep, deep water, a foreign ward or a ping beyond 250 m is refused in words.")), theme.SwitchStyle);
            GUILayout.EndVertical();
            if (wanted != active)
            {
                QueueUiAction(() => SetPingFollow(wanted));
            }
        }

        /// <summary>
        /// Returns a localized status sentence. A failed Config.Save is logged with only the
        /// exception type name, and the in-memory value stays changed. The reply compares the
        /// entry's value after the write with the wanted value.
        /// </summary>
        private string SetPingFollow(bool wanted)
        {
            EnsurePingFollowConfig();
            ConfigEntry<bool> entry = pingFollowConfig;
            if (entry == null)
            {
                return L("rules.failed", "Не удалось изменить правило.", "Could not change this rule.");
            }
            entry.Value = wanted;
            try
            {
                Config.Save();
            }
            catch (Exception error)
            {
                Logger.LogWarning("Ping option was not saved: " + error.GetType().Name);
            }
            return entry.Value == wanted
                ? L("rules.saved", "Правило сохранено.", "Rule saved.")
                : L("rules.failed", "Не удалось изменить правило.", "Could not change this rule.");
        }

        /// <summary>
        /// Rebuilds the localized quick-command texts when they are missing or when the language
        /// differs by ordinal comparison. uiQuickLanguage is stored last, so an exception partway
        /// through causes a full rebuild on the next call.
        /// </summary>
        private void EnsureQuickCache()
        {
            string language = CompanionLocalization.CurrentLanguage;
            if (uiQuickContents != null && string.Equals(uiQuickLanguage, language, StringComparison.Ordinal))
            {
                return;
            }
            UiQuickCommand[] all = UiQuickCommands.All;
            // Row 3 of PanelTexts supplies the Russian (index 1) and English (index 2) fallbacks
            // for the tooltip format, which receives the shown phrase of each command.
            string format = L("ui.quick.say", UiQuickCommands.PanelTexts[3][1], UiQuickCommands.PanelTexts[3][2]);
            uiQuickContents = new GUIContent[all.Length];
            // uiQuickContents is parallel to UiQuickCommands.All, and the panel's buttons index it
            // with the same i.
            for (int i = 0; i < all.Length; i++)
            {
                uiQuickContents[i] = new GUIContent(L(all[i].Key, all[i].Russian, all[i].English),
                    string.Format(format, UiQuickPhrases.Shown(all[i])));
            }
            string[] groups = UiQuickCommands.Groups;
            uiQuickGroupTitles = new string[groups.Length];
            // Each group title is found by scanning the translation rows for that group's key. A
            // group with no matching row keeps a null title.
            foreach (KeyValuePair<string, string[]> row in UiQuickCommands.TranslationRows())
            {
                for (int i = 0; i < groups.Length; i++)
                {
                    if (string.Equals(row.Key, UiQuickCommands.GroupKey(groups[i]), StringComparison.Ordinal))
                    {
                        uiQuickGroupTitles[i] = L(row.Key, row.Value[0], row.Value[1]);
                    }
                }
            }
            string[][] texts = UiQuickCommands.PanelTexts;
            uiQuickTexts = new string[texts.Length];
            // Each PanelTexts row is read as key, Russian text, English text. The panel uses
            // indexes 0, 1, 2, 4, 5 and 6 of the result.
            for (int i = 0; i < texts.Length; i++)
            {
                uiQuickTexts[i] = L(texts[i][0], texts[i][1], texts[i][2]);
            }
            string[] examples = UiQuickCommands.ExampleIds;
            uiQuickExamples = new string[examples.Length];
            for (int i = 0; i < examples.Length; i++)
            {
                uiQuickExamples[i] = UiLiveText.Format("ui.quick.example",
                    UiQuickPhrases.Compose(UiQuickCommands.Find(examples[i]), EconomyListedNames));
            }
            uiQuickLanguage = language;
        }

        private void DrawQuickCommandsPanel(DialogueWindowTheme theme)
        {
            // The open state flips only during the Layout event. Layout and the following Repaint
            // then see the same panel contents, as IMGUI requires. A button click only sets the
            // request, and the flip happens on the next Layout pass.
            if (requestedQuickToggle && Event.current.type == EventType.Layout)
            {
                requestedQuickToggle = false;
                quickOpen = !quickOpen;
            }
            EnsureQuickCache();
            bool enabled = GUI.enabled;
            // The button style is recreated only when the theme object changes.
            if (quickButton == null || quickTheme != theme)
            {
                quickButton = new GUIStyle(theme.Choice) { fontSize = 13, wordWrap = true };
                quickTheme = theme;
            }
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label(uiQuickTexts[0], theme.Heading);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(quickOpen ? uiQuickTexts[4] : uiQuickTexts[5], theme.Link))
            {
                requestedQuickToggle = true;
            }
            GUILayout.EndHorizontal();
            if (quickOpen)
            {
                GUILayout.Label(uiQuickTexts[1], theme.Hint);
                GUILayout.BeginHorizontal();
                GUILayout.Label(uiQuickTexts[2], theme.Muted);
                // The field accepts at most 3 characters, and the result passes through DigitsOnly
                // before it is stored.
                quickAmount = UiQuickCommands.DigitsOnly(
                    GUILayout.TextField(quickAmount, 3, GUILayout.Width(56f)));
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                // The range hint appears when any amount-taking command rejects the current value,
                // including when the field is empty.
                bool someTooBig = false;
                foreach (UiQuickCommand first in UiQuickCommands.All)
                {
                    if (!AmountAllowed(quickAmount, first))
                    {
                        someTooBig = true;
                        break;
                    }
                }
                if (someTooBig)
                {
                    GUILayout.Label(CompanionLocalization.Format("ui.quick.amount_range",
                        "Введи целое число от 1 до {0}: кнопки с большим числом выключены.",
                        "Enter a whole number from 1 to {0}; buttons with a larger number are off.",
                        LargestAmountLimit()), theme.Hint);
                }
                // Buttons take half of the content width after 58 px of fixed margins, with a
                // minimum of 150. For example, a width of 500 gives floor((500 − 58) / 2) = 221.
                float width = Mathf.Max(150f, Mathf.Floor((uiContentRect.width - 28f - 18f - 12f) / 2f));
                string[] groups = UiQuickCommands.Groups;
                UiQuickCommand[] all = UiQuickCommands.All;
                for (int g = 0; g < groups.Length; g++)
                {
                    GUILayout.Space(4f);
                    GUILayout.Label(uiQuickGroupTitles[g], theme.Eyebrow);
                    int inRow = 0;
                    // Commands are filtered by group and placed two per horizontal row; i indexes
                    // both All and uiQuickContents.
                    for (int i = 0; i < all.Length; i++)
                    {
                        if (!string.Equals(all[i].Group, groups[g], StringComparison.Ordinal))
                        {
                            continue;
                        }
                        if (inRow == 0)
                        {
                            GUILayout.BeginHorizontal();
                        }
                        // Each button is disabled when its amount is not allowed, and GUI.enabled
                        // is restored to the outer value right after.
                        GUI.enabled = enabled && AmountAllowed(quickAmount, all[i]);
                        if (GUILayout.Button(uiQuickContents[i], quickButton,
                            GUILayout.Width(width), GUILayout.MinHeight(30f)))
                        {
                            QueueSpeech(UiQuickPhrases.Compose(all[i], UiQuickCommands.ParseAmount(quickAmount)));
                        }
                        GUI.enabled = enabled;
                        if (++inRow == 2)
                        {
                            GUILayout.EndHorizontal();
                            inRow = 0;
                        }
                    }
                    // Closes a row left with a single button when the group has an odd count.
                    if (inRow != 0)
                    {
                        GUILayout.EndHorizontal();
                    }
                }
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Commands without an amount are always allowed. An empty field is rejected; otherwise the
        /// value must be between 1 and MaximumAmount, so "0" fails, and "12" with a maximum of 10
        /// also fails.
        /// </summary>
        private static bool AmountAllowed(string typed, UiQuickCommand command)
        {
            if (!command.HasAmount)
            {
                return true;
            }
            if (typed.Length == 0)
            {
                return false;
            }
            int value = int.Parse(typed);
            return value >= 1 && value <= command.MaximumAmount;
        }

        /// <summary>
        /// Returns the largest MaximumAmount among commands that take an amount, or 0 when none do.
        /// </summary>
        private static int LargestAmountLimit()
        {
            int largest = 0;
            foreach (UiQuickCommand command in UiQuickCommands.All)
            {
                if (command.HasAmount && command.MaximumAmount > largest)
                {
                    largest = command.MaximumAmount;
                }
            }
            return largest;
        }

        /// <summary>
        /// Shows only on tab 2, and only while the chat text is empty, no suggestions are listed
        /// and the message field has focus.
        /// </summary>
        private void DrawInputExamples(DialogueWindowTheme theme, UiRects layout)
        {
            if (dialogueTab != 2 || chat.Length != 0 ||
                suggestions.Count != 0 ||
                GUI.GetNameOfFocusedControl() != "lc_dialogue_message")
            {
                return;
            }
            EnsureQuickCache();
            // One 18 px line for the header plus one per example, plus 14 px of padding. For
            // example, 3 examples give 4 × 18 + 14 = 86. The panel sits 4 px above the input and
            // is at most 460 px wide.
            float height = (uiQuickExamples.Length + 1) * 18f + 14f;
            Rect examplePanel = new Rect(layout.InputField.x, layout.Input.y - height - 4f,
                Mathf.Min(layout.InputField.width, 460f), height);
            GUI.Box(examplePanel, GUIContent.none, theme.TooltipStyle);
            GUI.Label(new Rect(examplePanel.x + 10f, examplePanel.y + 5f, examplePanel.width - 20f, 18f),
                uiQuickTexts[6], theme.Eyebrow);
            for (int i = 0; i < uiQuickExamples.Length; i++)
            {
                GUI.Label(new Rect(examplePanel.x + 10f, examplePanel.y + 5f + ((i + 1) * 18f),
                    examplePanel.width - 20f, 18f), uiQuickExamples[i], theme.Hint);
            }
        }

        /// <summary>
        /// The localized stance button texts are rebuilt when the language changes. Casting 255 to
        /// CombatStance makes the stored "line for" value differ from any real stance, which forces
        /// the status line to refresh.
        /// </summary>
        private void DrawStanceRow(DialogueWindowTheme theme, CompanionHumanoid body)
        {
            CombatStance current = body.Stance;
            bool enabled = GUI.enabled;
            bool interactable = body.CanInteractLocally();
            string language = CompanionLocalization.CurrentLanguage;
            if (uiStanceContents == null || !string.Equals(uiStanceLanguage, language, StringComparison.Ordinal))
            {
                uiStanceContents = new GUIContent[UiStanceModel.Order.Length];
                for (int i = 0; i < uiStanceContents.Length; i++)
                {
                    CombatStance stance = UiStanceModel.Order[i];
                    uiStanceContents[i] = new GUIContent(
                        L(UiStanceModel.LabelKey(stance), UiStanceModel.LabelRussian(stance), UiStanceModel.LabelEnglish(stance)),
                        L(CombatStanceRules.Key(stance), CombatStanceRules.Russian(stance), CombatStanceRules.English(stance)));
                }
                uiStanceLanguage = language;
                uiStanceLineFor = (CombatStance)255;
            }
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.Label(L("ui.stance.title", "Боевая стойка", "Combat stance"), theme.Heading);
            GUILayout.Label(L("ui.stance.hint", "Как я веду себя в бою. Самооборона остаётся по обычному правилу.",
                "How I behave in a fight. Self-defence keeps its usual rule."), theme.Hint);
            // Stance buttons are disabled when the companion cannot be interacted with locally.
            // The outer GUI.enabled value is restored afterwards.
            GUI.enabled = enabled && interactable;
            List<UiStanceChoice> layoutChoices = UiStanceModel.Build(current, interactable);
            int row = -1;
            for (int i = 0; i < layoutChoices.Count; i++)
            {
                UiStanceChoice choice = layoutChoices[i];
                // A new horizontal group starts whenever Row changes, so choices in the same row
                // must be next to each other in the list.
                if (choice.Row != row)
                {
                    if (row >= 0)
                    {
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.BeginHorizontal();
                    row = choice.Row;
                }
                // uiStanceContents[i] is taken from UiStanceModel.Order, so Build must return
                // choices in that same order. A click queues the change only when it would alter
                // the stance.
                if (GUILayout.Button(uiStanceContents[i], choice.Selected ? theme.Primary : theme.Choice)
                    && UiStanceModel.Changes(current, choice.Stance))
                {
                    CombatStance wanted = choice.Stance;
                    QueueUiAction(() => body.ApplyStanceIntent(wanted).Message);
                }
            }
            if (row >= 0)
            {
                GUILayout.EndHorizontal();
            }
            GUI.enabled = enabled;
            // The status text is fetched again when the stance changes, and otherwise at most
            // every half second.
            if (uiStanceLineFor != current || Time.unscaledTime - uiStanceLineAt > 0.5f)
            {
                uiStanceLine = body.StanceStatusText();
                uiStanceLineFor = current;
                uiStanceLineAt = Time.unscaledTime;
            }
            GUILayout.Label(uiStanceLine, theme.Muted);

            CompanionAI ai = body.GetComponent<CompanionAI>();
            if (ai != null)
            {
                bool order = ai.CurrentSneakOrder != SneakOrder.None;
                bool switchOn = MovementExtraSettings.Sneak;
                // The sneak toggle stays usable while the movement setting is off if an order is
                // active, so that order can still be cleared.
                GUI.enabled = enabled && interactable && (switchOn || order);
                bool quietWanted = GUILayout.Toggle(order, new GUIContent(
                    L("ui.sneak.toggle", "Идти тихо", "Move quietly"),
                    L("ui.sneak.tip", "Пригибаюсь рядом со спящими врагами и когда крадёшься ты. Приказ «крадись» заставляет идти пригнувшись всегда.",
                        "I crouch near sleeping enemies and whenever you crouch. The order to sneak makes me walk crouched all the time.")), theme.SwitchStyle);
                GUI.enabled = enabled;
                if (quietWanted != order)
                {
                    // The toggle sends SetSneakOrder with value 1 or ClearSneakOrder with value 0
                    // through Dispatch, and the intent's message is queued as the UI reply.
                    QueueUiAction(() => Dispatch(body, new DialogueIntent(
                        quietWanted ? DialogueIntentKind.SetSneakOrder : DialogueIntentKind.ClearSneakOrder,
                        quietWanted ? 1 : 0)).Message);
                }
                if (!switchOn)
                {
                    GUILayout.Label(L("sneak.off_config", "Скрытный шаг выключен в настройках движения.",
                        "Sneaking is switched off in the movement settings."), theme.Hint);
                }
            }
            GUILayout.EndVertical();
        }

        internal static bool UiProbeEnabled { get; set; }
        internal static string UiShell(string key) => UiShellText.Get(key);
        internal static string UiShellF(string key, params object[] args) => UiShellText.Format(key, args);

        /// <summary>
        /// Measures the line height of each theme style with one sample string that mixes Cyrillic
        /// and Latin capitals, descenders and symbols. A style that throws during measurement is
        /// recorded as 0. Tab and role heights take the larger of the normal and selected styles,
        /// and the results are logged on each call.
        /// </summary>
        private UiMetrics MeasureUiMetrics(DialogueWindowTheme theme)
        {
            GUIContent sample = new GUIContent("ЖgЁy|Ay1×→−");
            float H(GUIStyle style)
            {
                try { return style.CalcSize(sample).y; }
                catch (Exception) { return 0f; }
            }
            UiMetrics m = new UiMetrics
            {
                Title = H(theme.Title), Eyebrow = H(theme.Eyebrow), Hint = H(theme.Hint),
                Heading = H(theme.Heading), Headline = H(theme.HeadlineStatus), Value = H(theme.Value),
                Gold = H(theme.Gold14), Muted = H(theme.Muted), SmallButton = H(theme.SmallButton),
                Close = H(theme.Close), Tab = Mathf.Max(H(theme.Tab), H(theme.SelectedTab)),
                Role = Mathf.Max(H(theme.RoleButton), H(theme.RoleButtonActive)),
                Input = H(theme.Input), Send = H(theme.Primary)
            };
            Logger.LogInfo("Living Companion window text metrics (line heights): title " + m.Title.ToString("0.0")
                + ", eyebrow " + m.Eyebrow.ToString("0.0") + ", hint " + m.Hint.ToString("0.0")
                + ", tab " + m.Tab.ToString("0.0") + ", role " + m.Role.ToString("0.0")
                + ", input " + m.Input.ToString("0.0") + ", send " + m.Send.ToString("0.0")
                + ", close " + m.Close.ToString("0.0"));
            return m;
        }

        /// <summary>
        /// Reuses the shared measureContent, so its text is overwritten on every call, and measures
        /// it with measureStyle.
        /// </summary>
        private float MeasureWidth(string text, int fontSize)
        {
            measureContent.text = text;
            return measureStyle.CalcSize(measureContent).x;
        }

        /// <summary>
        /// Uses the same shared measureContent but measures it with the caller's style.
        /// </summary>
        private float WidthOf(string text, GUIStyle style)
        {
            measureContent.text = text;
            return style.CalcSize(measureContent).x;
        }
    }
}
