/*
 * Draws three tabs of the companion dialogue window with Unity IMGUI: work tasks, the personal map
 * and behaviour rules. It also keeps a short-lived cache of the companion's decoded economy state
 * for display. Each Draw method works on the current Panel companion and turns controls on or off
 * by setting GUI.enabled from CanInteractLocally or CanControlLocally. Button and toggle handlers
 * never change the companion in place; they hand a closure to QueueUiAction, which returns the
 * reply text, or a phrase to QueueSpeech. The detail links only set requestedBuildingToggle or
 * requestedEconomyToggle, while buildingDetails and economyDetails decide whether those sections
 * are drawn.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;
using UnityCursor = UnityEngine.Cursor;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Builds the work tab as four cards: working together, gathering target, house building,
        /// and local tasks with optional building and scouting details. Each GUI.enabled change
        /// lasts until the next assignment, so the resets to true keep hints and links clickable
        /// for a remote panel.
        /// </summary>
        void DrawTasks(DialogueWindowTheme theme)
        {
            // Panel is read once into c, so every queued closure acts on the companion that was
            // shown when the click happened, even if Panel changes before the queue runs.
            var c = Panel;
            if (RemotePanel && !c.CanInteractLocally())
                GUILayout.Label(L("remote.available", "Издали доступно: идти за тобой, ждать, охранять, вернуться к тебе и смотреть вещи. Сбор, добыча, перенос вещей и карта — только рядом.", "From afar you can: follow, wait, guard, come back to you and view the inventory. Gathering, harvesting, item transfer and the map need you nearby."), theme.Hint);
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.Label(UiShell("ui.work.together.title"), theme.Heading);
            GUILayout.BeginHorizontal();
            DrawMovementChoice(c, CompanionMode.Retreat, "tasks.return", "Ко мне", "Come to me");
            var foraging = c.GetComponent<CompanionForaging>();
            // These defaults survive only when the companion has no CompanionForaging component,
            // because the && short-circuits before TryGetProgress can write the out values.
            int forageCompleted = 0, forageRemaining = 20;
            bool forageBounded = false;
            string forageText = "";
            bool hasForageTask = foraging != null
                && foraging.TryGetProgress(out forageCompleted, out forageRemaining, out forageBounded, out forageText);
            // From here the switches and the new-quota button need local interaction. The gate
            // stays in force until GUI.enabled is set to true again further down.
            GUI.enabled = c.CanInteractLocally();
            bool nextPickup = GUILayout.Toggle(c.FollowPickup, L("tasks.pickup", "Поднимать вещи", "Pick up items"), theme.SwitchStyle);
            // GUILayout.Toggle returns the state after this frame's click, so a difference from
            // FollowPickup means the user clicked. The queued call keeps the forage flag as it is
            // and passes false as the last argument.
            if (nextPickup != c.FollowPickup)
                QueueUiAction(() => c.FollowWithActivities(nextPickup, c.FollowForage, false).Message);
            GUILayout.Space(14);
            // The counter appears only for a bounded forage task. For example, 5 completed and 15
            // remaining gives the suffix " · 5/20".
            bool nextForage = GUILayout.Toggle(c.FollowForage, L("tasks.forage", "Собирать растения", "Gather wild plants") + (hasForageTask && forageBounded ? " · " + forageCompleted + "/" + (forageCompleted + forageRemaining) : ""), theme.SwitchStyle);
            if (nextForage != c.FollowForage)
                QueueUiAction(() => c.FollowWithActivities(c.FollowPickup, nextForage, false).Message);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            DrawMovementChoice(c, CompanionMode.Follow, "talk.follow", "Пойдём со мной", "Come with me");
            DrawMovementChoice(c, CompanionMode.Stay, "talk.wait", "Подожди здесь", "Wait here");
            DrawMovementChoice(c, CompanionMode.Guard, "rules.guard", "Охраняй это место", "Guard this place");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            var targetZ = c.GetComponent<ZNetView>();
            // The button call comes last in the && chain, so the button is only drawn when the ZDO
            // is valid and the saved lc_forage_command has no previous target. The forage task
            // must also be bounded with nothing remaining, for example at 20/20. The click turns
            // foraging on and passes true as the last argument.
            if (targetZ != null && targetZ.IsValid()
                && c.TryReadGatherTarget(targetZ.GetZDO().GetLong("lc_forage_command"), out var previousTarget, out _)
                && previousTarget == null && hasForageTask && forageBounded
                && forageRemaining == 0 && GUILayout.Button(L("tasks.new_quota", "Новый сбор: ещё до 20 рядом со мной", "New gathering task: up to 20 more nearby"), theme.Choice))
                QueueUiAction(() => c.FollowWithActivities(c.FollowPickup, true, true).Message);
            GUI.enabled = true;
            // workTaskLine is drawn only when it is not empty. The forage progress text is shown
            // only while a forage task reports progress.
            if (workTaskLine.Length != 0) GUILayout.Label(workTaskLine, theme.Muted);
            if (hasForageTask) GUILayout.Label(forageText, theme.Hint);
            GUILayout.Label(L("tasks.leash", "Не отстаёт ради добычи. Полный рюкзак, опасность и твой уход прерывают попутный сбор.", "Stays close. A full pack, danger or your departure interrupts gathering."), theme.Hint);
            if (RemotePanel && !c.CanInteractLocally()) GUILayout.Label(L("tasks.grant_near", "Новые разрешения на сбор задаются при встрече.", "Meet in person to grant new gathering permissions."), theme.Hint);
            // The 70 m hint is checked against the local player's position only on the remote
            // panel.
            if (RemotePanel && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) > 70f)
                GUILayout.Label(L("remote.follow_limit", "Для следования нужно быть в пределах 70 м. «Ко мне» задаёт обычный путь возврата.", "Following requires being within 70 m. 'Come to me' requests a normal return route."), theme.Hint);
            GUILayout.EndVertical();
            // The gathering target selector gets its own card, so its layout groups stay apart
            // from the cards around it.
            GUILayout.BeginVertical(theme.CardStyle); DrawTargetGatherSelector(theme, c); GUILayout.EndVertical();
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.Label(UiShell("ui.work.build.title"), theme.Heading);
            GUI.enabled = c.CanInteractLocally();
            var builder = c.GetComponent<CompanionBuilding>();
            GUILayout.BeginHorizontal();
            // Both building buttons are hidden when the companion has no CompanionBuilding. They
            // go through Dispatch with a DialogueIntent, like the other intent-based commands in
            // this file.
            if (builder != null && GUILayout.Button(L("arch.ui.house", Core.ArchTexts.RuTemplate("arch.ui.house"), Core.ArchTexts.EnTemplate("arch.ui.house")), theme.Primary, GUILayout.Height(34), GUILayout.MinWidth(220)))
                QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.BuildHouse)).Message);
            GUILayout.Space(10);
            if (builder != null && GUILayout.Button(L("build.confirm", "Подтверждаю план и расход материалов", "Confirm the plan and material use"), theme.Choice, GUILayout.Height(34)))
                QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.BuildConfirm)).Message);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // builder.Summary is drawn under the buttons, so the user can see the state of the
            // plan without opening the details.
            if (builder != null) GUILayout.Label(builder.Summary, theme.Hint);
            GUILayout.EndVertical();
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.Label(L("tasks.local", "Работа на месте", "Local tasks"), theme.Heading);
            GUI.enabled = c.CanInteractLocally();
            GUILayout.BeginHorizontal();
            // These local-task buttons queue a phrase from UiLiveText through QueueSpeech. They do
            // not call a companion method.
            if (GUILayout.Button(L("tasks.collect_local", "Подбери рядом", "Pick up nearby"), theme.Choice)) QueueSpeech(UiLiveText.Get("ui.say.collect"));
            if (GUILayout.Button(L("tasks.forage_local", "Собери до 20 растений", "Gather up to 20 wild items"), theme.Choice)) QueueSpeech(UiLiveText.Get("ui.say.forage"));
            // Retreat alone needs CanControlLocally rather than CanInteractLocally. The next line
            // restores the interaction gate for the resume and cancel row.
            GUI.enabled = c.CanControlLocally();
            if (GUILayout.Button(L("tasks.retreat", "Отступаем к моей позиции", "Retreat to my position"), theme.Choice)) QueueSpeech(UiLiveText.Get("ui.say.retreat"));
            GUILayout.EndHorizontal();
            GUI.enabled = c.CanInteractLocally();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L("tasks.resume", "Продолжи прерванное поручение", "Resume the interrupted task"), theme.Choice)) QueueUiAction(() => c.ResumeTask().Message);
            if (GUILayout.Button(L("tasks.cancel", "Отмени текущее поручение", "Cancel the current task"), theme.Choice)) QueueUiAction(() => c.CancelTask().Message);
            GUILayout.EndHorizontal();
            // While inventory changes are locked, a reconciliation button appears. It is gated by
            // the control check, and its queued action picks the reply from the bool that
            // ResumePendingRecovery returns. Unlike the other calls, it passes true as the second
            // argument of QueueUiAction.
            if (c.InventoryMutationLocked)
            {
                GUILayout.Label(L("tasks.pending", "Незавершённую передачу нужно сверить. Новые расходы пока закрыты.", "An unfinished transfer needs reconciliation. New spending is suspended."), theme.Body);
                GUI.enabled = c.CanControlLocally();
                if (GUILayout.Button(L("tasks.reconcile", "Продолжи сверку передачи", "Resume transfer reconciliation"), theme.Choice)) QueueUiAction(() => c.ResumePendingRecovery() ? L("tasks.reconcile_accepted", "Продолжу сверку сохранённой операции.", "I will reconcile the saved operation.") : L("ui.unavailable_short", "Сейчас недоступно.", "Unavailable now."), true);
                GUI.enabled = c.CanInteractLocally();
            }
            // Turned back on so the household status and the details link work even when the
            // companion cannot be reached locally.
            GUI.enabled = true;
            var ecoPanel = c.GetComponent<CompanionEconomy>();
            if (ecoPanel?.ActiveTask != null)
                GUILayout.Label(L("tasks.economy_status", "Хозяйство: ", "Household task: ") + ecoPanel.ActiveTask.Reason, theme.Hint);
            // The link only records a request in requestedBuildingToggle. What is drawn below
            // depends on buildingDetails, which this method never changes.
            if (GUILayout.Button(L("tasks.build_details", "Настил, ограда и разведка ▾", "Platform, fence and scouting ▾"), theme.Link)) requestedBuildingToggle = true;
            if (buildingDetails)
            {
                GUI.enabled = c.CanInteractLocally();
                GUILayout.Space(8);
                GUILayout.Label(L("tasks.build", "План стройки", "Building plan"), theme.Section);
                if (builder != null)
                {
                    GUILayout.Label(builder.Summary, theme.Body);
                    if (GUILayout.Button(L("build.platform", "Подготовь настил 2×2", "Plan a 2×2 platform"), theme.Choice)) QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.BuildPlatform)).Message);
                    if (GUILayout.Button(L("build.fence", "Подготовь короткую ограду", "Plan a short fence"), theme.Choice)) QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.BuildFence)).Message);
                    // The && short-circuits, so Command(Build) runs only after builder.Resume()
                    // succeeds. If either step fails, the reply falls back to builder.Summary.
                    if (builder.CanResume && GUILayout.Button(L("build.resume", "Продолжи этот план", "Resume this plan"), theme.Choice))
                        QueueUiAction(() => builder.Resume() && c.Command(CompanionMode.Build) ? L("build.resumed", "Продолжу с проверкой уже построенных частей.", "I will resume after checking the existing pieces.") : builder.Summary);
                    if (builder.HasActiveTask && GUILayout.Button(L("build.cancel", "Отмени стройку, оставь готовые части", "Cancel building, keep existing pieces"), theme.Choice))
                        QueueUiAction(() => { builder.Cancel(); if (c.Mode == CompanionMode.Build) c.Command(CompanionMode.Stay); return builder.Summary; });
                }
                GUILayout.Space(10);
                GUILayout.Label(L("scout.title", "Разведка", "Scouting"), theme.Section);
                var scout = c.GetComponent<CompanionScout>();
                if (scout != null)
                {
                    GUILayout.Label(scout.Summary, theme.Body);
                    if (GUILayout.Button(L("scout.start", "Разведай сухой участок рядом и вернись", "Scout nearby dry land and return"), theme.Choice)) QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.Scout)).Message);
                    GUILayout.Label(L("survey.hint", "Осмотр: конечный маршрут 16–128 м вокруг этого места; точки выбираю только по загруженной местности и родному пути. Радиус можно назвать фразой «осмотри окрестности в радиусе 64 м».", "Survey: a finite route 16-128 m around this spot; points are chosen only from loaded terrain and a native path. Name the radius in a phrase like 'survey the area within 64 m'."), theme.Muted);
                    if (GUILayout.Button(L("survey.start", "Осмотри окрестности и отметь находки", "Survey the surroundings and mark finds"), theme.Choice)) QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.Survey)).Message);
                    if (GUILayout.Button(L("survey.report", "Что нашёл и отметил", "What did you find and mark"), theme.Choice)) QueueUiAction(() => scout.SurveyReportText());
                    // The island exploration reuses the Survey intent and only adds the arguments
                    // 0 and "island", so the far route and its map pins are chosen by how Dispatch
                    // handles those arguments.
                    if (GUILayout.Button(L("explore.start", "Разведай остров (далеко, с отметками на карте)", "Scout the island (far, with map pins)"), theme.Choice))
                        QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.Survey, 0, "island")).Message);
                    // The stop button is shown only while a survey or an exploration is running.
                    if (scout.SurveyActive || scout.ExplorationActive)
                        if (GUILayout.Button(L("survey.stop", "Стоп, вернись (прогресс сохранить)", "Stop and come back (keep progress)"), theme.Choice))
                            QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.SurveyStop)).Message);
                    // As with building, Command(Scout) is issued only if scout.Resume() returns
                    // true. Otherwise the reply is scout.Summary.
                    if (scout.CanResume && GUILayout.Button(L("scout.resume", "Продолжи возвращение", "Resume the return route"), theme.Choice))
                        QueueUiAction(() => scout.Resume() && c.Command(CompanionMode.Scout) ? L("scout.resumed", "Продолжу возвращаться по сохранённому маршруту.", "I will return along the saved route.") : scout.Summary);
                    if (scout.HasActiveTask && GUILayout.Button(L("scout.cancel", "Отмени разведку и возвращайся", "Cancel scouting and return"), theme.Choice))
                        QueueUiAction(() => { scout.Cancel(); c.Command(CompanionMode.Scout); return scout.Summary; });
                }
                GUI.enabled = true;
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws the map tab. It returns before drawing anything when the companion has no
        /// CompanionMap. The visited, danger and resource buttons queue map methods that return
        /// their reply text directly, while the transfer and exchange buttons read .Message from
        /// the result.
        /// </summary>
        void DrawPersonalMap(DialogueWindowTheme theme)
        {
            var map = Panel.GetComponent<CompanionMap>();
            if (map == null) return;
            GUILayout.Label(L("map.title", "Наши открытия", "Our discoveries"), theme.Section);
            GUILayout.Label(L("map.provenance", "Свои посещения и переданные тобой сведения храню отдельно.", "I keep my own visits separate from the knowledge you share."), theme.Muted);
            GUILayout.Space(12);
            // All seven map actions share one local-interaction gate, and it is cleared before the
            // remote hint and the extension loop.
            GUI.enabled = Panel.CanInteractLocally();
            if (GUILayout.Button(L("map.visited", "Покажи, где ты был", "Show your travels"))) QueueUiAction(() => map.ShowVisitedSummary());
            if (GUILayout.Button(L("map.receive", "Передай мне свою карту", "Share your map with me"))) QueueUiAction(() => map.ReceiveNpcMap().Message);
            if (GUILayout.Button(L("map.new", "Передай только новые открытия", "Share only new discoveries"))) QueueUiAction(() => map.ReceiveNewDiscoveries().Message);
            if (GUILayout.Button(L("map.give", "Вот моя карта", "Here is my map"))) QueueUiAction(() => map.GivePlayerMap().Message);
            if (GUILayout.Button(L("map.exchange", "Обменяемся картами", "Exchange maps"))) QueueUiAction(() => map.ExchangeMaps().Message);
            if (GUILayout.Button(L("map.danger", "Покажи опасные места", "Show dangerous places"))) QueueUiAction(() => map.ShowDangerSummary());
            if (GUILayout.Button(L("map.resources", "Покажи ресурсные места", "Show resource sites"))) QueueUiAction(() => map.ShowResourceSummary());
            GUI.enabled = true;
            if (RemotePanel) GUILayout.Label(L("map.meet", "Обмен картой — отдельное действие при встрече.", "Map exchange is a separate action when we meet."), theme.Hint);
            // Registered extensions may add to the map tab; a throwing one never breaks this map.
            for (int h = 0; h < CompanionUiExtensions.MapTab.Count; h++)
                try { CompanionUiExtensions.MapTab[h](theme); } catch (Exception) { }
        }

        /// <summary>
        /// Draws the rules tab. Each rule button is labelled with the action a click would take, so
        /// its text is the opposite of the current setting.
        /// </summary>
        void DrawRules(DialogueWindowTheme theme)
        {
            var c = Panel;
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.Label(L("rules.title", "Как действовать", "How to act"), theme.Heading);
            GUILayout.Label(c.Survival.EnvironmentSummary, theme.Muted);
            GUILayout.Space(8);
            GUI.enabled = c.CanInteractLocally();
            // The closure reads AttackFirst again when it runs and asks for the opposite value.
            // The reply depends on the bool returned by SetAttackFirst, and NoChase on the next
            // line works the same way.
            if (GUILayout.Button(c.AttackFirst ? L("rules.no_first", "Не нападай первым", "Do not attack first") : L("rules.first", "Можешь нападать первым рядом", "You may attack first nearby"), theme.Choice)) QueueUiAction(() => c.SetAttackFirst(!c.AttackFirst) ? L("rules.saved", "Правило сохранено.", "Rule saved.") : L("rules.failed", "Не удалось изменить правило.", "Could not change this rule."));
            if (GUILayout.Button(c.NoChase ? L("rules.chase", "Разрешить преследование видимой цели", "Allow chasing a visible target") : L("rules.no_chase", "Не уходи в погоню", "Do not chase far"), theme.Choice)) QueueUiAction(() => c.SetNoChase(!c.NoChase) ? L("rules.saved", "Правило сохранено.", "Rule saved.") : L("rules.failed", "Не удалось изменить правило.", "Could not change this rule."));
            if (GUILayout.Button(c.Survival.AutoEatAllowed ? L("rules.no_autofood", "Не расходуй еду самостоятельно", "Do not eat autonomously") : L("rules.autofood", "Ешь сам, оставляя одну единицу в запасе", "Eat autonomously, keeping one in reserve"), theme.Choice))
                QueueUiAction(() => {
                    // SetAutoEat is used as a plain statement here, so success is checked by
                    // reading AutoEatAllowed again. For example, requesting true while the flag
                    // stays false gives the "failed" reply.
                    bool requested=!c.Survival.AutoEatAllowed; c.SetAutoEat(requested);
                    return c.Survival.AutoEatAllowed!=requested?L("rules.failed", "Не удалось изменить правило.", "Could not change this rule."):L("rules.saved", "Правило сохранено.", "Rule saved.");
                });
            GUILayout.EndVertical();
            // The stance and ping rows sit between the combat card and the home card, outside both
            // of them.
            DrawStanceRow(theme, c);
            DrawPingRow(theme);
            GUILayout.BeginVertical(theme.CardStyle);
            GUILayout.Label(L("rules.home", "Дом и сопровождение", "Home and companionship"), theme.Heading);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L("rules.guard", "Охраняй это место", "Guard this place"), theme.Choice)) QueueSpeech(UiLiveText.Get("ui.say.guard"));
            if (GUILayout.Button(L("rules.set_home", "Считай своё нынешнее место домом", "Make your current place home"), theme.Choice)) QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.SetHome)).Message);
            if (GUILayout.Button(L("rules.return_home", "Возвращайся домой", "Return home"), theme.Choice)) QueueUiAction(() => Dispatch(c, new DialogueIntent(DialogueIntentKind.ReturnHome)).Message);
            GUILayout.EndHorizontal();
            GUI.enabled = true;
            GUILayout.EndVertical();
            // As in the work tab, the link only sets requestedEconomyToggle, and the card below is
            // drawn from economyDetails. DrawEconomy runs under the local-interaction gate, and
            // GUI.enabled is set back to true afterwards.
            if (GUILayout.Button(L("rules.economy_details", "Доступ к сундукам и изготовление ▾", "Chest access and crafting ▾"), theme.Link)) requestedEconomyToggle = true;
            if (economyDetails)
            {
                GUILayout.BeginVertical(theme.CardStyle);
                GUI.enabled = c.CanInteractLocally();
                DrawEconomy(c);
                GUI.enabled = true;
                GUILayout.EndVertical();
            }
        }

        /// <summary>
        /// Decodes the economy state at most once every 0.25 s of real time for the same body. For
        /// example, a first read at 10.0 s decodes and serves cached results until 10.25 s. Asking
        /// for a different body decodes at once, even within that window.
        /// </summary>
        EconomyState EconomyDisplayState(CompanionHumanoid body)
        {
            if (economyObservedBody == body && Time.realtimeSinceStartup < economyNextRead) return economyObservedState;
            // The cache is cleared and the next read time set before the ownership checks, so a
            // null result for a non-owner or invalid view is also held for 0.25 s. A new decode is
            // not tried every frame.
            economyObservedBody = body; economyObservedState = null; economyNextRead = Time.realtimeSinceStartup + 0.25f;
            var z = body.GetComponent<ZNetView>();
            if (!z || !z.IsValid() || !z.IsOwner() || !ZNet.instance) return null;
            // EconomyCodec.Load gets the lc_economy_v1 bytes, the world UID and the companion's
            // lc_id. If it throws, the catch leaves the cached state null, and the caller gets
            // null.
            try { economyObservedState = EconomyCodec.Load(z.GetZDO().GetByteArray("lc_economy_v1"), ZNet.instance.GetWorldUID(), z.GetZDO().GetString("lc_id", "")); }
            catch { }
            return economyObservedState;
        }
        /// <summary>
        /// Resetting the body and the next read time makes the next EconomyDisplayState call decode
        /// again, whichever body it gets.
        /// </summary>
        void InvalidateEconomyDisplay() { economyObservedBody = null; economyObservedState = null; economyNextRead = 0; }
        /// <summary>
        /// Turns a prefab name into a localized item name. It falls back to the raw prefab string
        /// when ObjectDB or Localization is missing or the prefab has no ItemDrop.
        /// </summary>
        static string EconomyItemName(string prefab)
        {
            var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            return item && Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
        }
    }
}
