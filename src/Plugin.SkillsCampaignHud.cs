/*
 * Partial plugin code that draws three parts of the companion interface and keeps their data
 * current: the skills section and campaign panel of the dialogue window, a small status box over
 * the companion while the window is closed, and the searchable resource choices. Refresh methods
 * run on timers and store their results in shared fields such as uiCampaign, the hud* values and
 * the live* lists. Draw methods then paint from those fields with Unity IMGUI. Each Refresh must
 * run before its matching Draw for the cached data to exist. Panel being non-null (window open)
 * and dialogueTab 2 decide which parts are active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.SkillPresentation;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion {
  public sealed partial class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Returns null unless the open panel body is the same object the skill UI tracks, its skill
    /// progress exists and has not failed, it can be viewed remotely, and the network is up. The
    /// local peer must also own the body's ZNetView. The cache read is keyed by world UID and the
    /// body's "lc_id" ZDO string, and is given the unscaled time.
    /// </summary>
    private SkillUiPresentation ReadSkillsUi() {
      CompanionHumanoid liveBody = Panel;
      if (liveBody == null || !ReferenceEquals(liveBody, skillUiBody) || liveBody.SkillProgress == null
          || liveBody.SkillProgress.Failed || !liveBody.CanViewRemotely() || ZNet.instance == null) {
        return null;
      }
      ZNetView view = liveBody.GetComponent<ZNetView>();
      if (view == null || !view.IsValid() || !view.IsOwner()) {
        return null;
      }
      return skillUiCache.Read(ZNet.instance.GetWorldUID(),
          view.GetZDO().GetString("lc_id", ""), Time.unscaledTime, true);
    }

    /// <summary>
    /// The header button only sets requestedSkillUiToggle, so skillUiExpanded does not change
    /// during this draw pass. When collapsed, nothing below the header is drawn.
    /// </summary>
    private void DrawSkills(DialogueWindowTheme theme) {
      GUILayout.Space(3f);
      string skillTitle = L("skills.title", "Навыки", "Skills") + " · "
          + L("skills.rate", "опыт ×2", "XP ×2") + (skillUiExpanded ? " ▴" : " ▾");
      if (GUILayout.Button(skillTitle, theme.Link)) {
        requestedSkillUiToggle = true;
      }
      if (!skillUiExpanded) {
        return;
      }
      SkillUiPresentation presentation = ReadSkillsUi();
      if (presentation == null) {
        GUILayout.Label(L("skills.unavailable", "Навыки сейчас недоступны. Проверенных значений нет.",
            "Skills are unavailable now. No verified values are available."), theme.Hint);
        return;
      }
      GUILayout.Label(L("skills.explanation", "×2 к опыту поддерживаемых действий; множители мира и эффектов сохраняются. Это не обещание удвоенного роста уровней.", "Supported actions earn ×2 XP, with world and effect multipliers preserved. Levels do not necessarily rise twice as fast."), theme.Hint);
      // Both styles are created once, from the first theme passed in. Later calls keep them even
      // if a different theme arrives.
      skillNameStyle = skillNameStyle ?? new GUIStyle(theme.Muted) { wordWrap = false, clipping = TextClipping.Clip, richText = false };
      skillHintStyle = skillHintStyle ?? new GUIStyle(theme.Hint) { wordWrap = false, clipping = TextClipping.Clip, richText = false };
      // Rows are laid out two per horizontal line. With 5 rows the pairs are (0,1), (2,3), and row
      // 4 alone.
      for (int i = 0; i < presentation.Rows.Count; i += 2) {
        GUILayout.BeginHorizontal();
        // The finally ensures every BeginHorizontal is matched by EndHorizontal even if a row
        // throws, which keeps IMGUI layout groups balanced.
        try {
          DrawSkillRow(presentation.Rows[i], theme);
          if (i + 1 < presentation.Rows.Count) {
            DrawSkillRow(presentation.Rows[i + 1], theme);
          }
        } finally {
          GUILayout.EndHorizontal();
        }
      }
      // Cap values use invariant "0.#" formatting, so 1234.56 shows as "1234.6" regardless of the
      // player's locale.
      if (presentation.UsesTotalCap) {
        GUILayout.Label(CompanionLocalization.Format("skills.total_cap",
            "Общий предел игры: {0} / {1}", "Native total cap: {0} / {1}",
            presentation.BaseTotal.ToString("0.#", CultureInfo.InvariantCulture),
            presentation.TotalCap.ToString("0.#", CultureInfo.InvariantCulture)), theme.Hint);
      }
      GUILayout.Label(L("skills.support", "Показаны доступные навыки игры. Опыт начисляется только после поддерживаемых действий.", "Available game skills are shown. XP follows supported actual actions only."), theme.Hint);
      GUILayout.Space(8f);
    }

    /// <summary>
    /// Reserves a 306×45 layout cell, then places labels at fixed offsets inside it. The top line
    /// holds the name (215 wide) and the level (from x+220). The second line holds a status hint
    /// (146 wide) and the progress text (from x+149). A 3-pixel bar sits at y+38.
    /// </summary>
    private void DrawSkillRow(SkillUiRow row, DialogueWindowTheme theme) {
      const float columnWidth = 306f;
      Rect rect = GUILayoutUtility.GetRect(columnWidth, 45f, GUILayout.Width(columnWidth));
      string displayed = L(row.Name.Key, row.Name.Russian, row.Name.English);
      string effectiveLine = CompanionLocalization.Format("skills.effective",
          "С эффектами: {0}", "With effects: {0}", row.EffectiveText);
      // The visible name stays short. The tooltip adds the effective-level line only when a
      // modifier applies.
      GUI.Label(new Rect(rect.x, rect.y, 215f, 19f), new GUIContent(displayed,
          row.HasEffectiveModifier ? displayed + " · " + effectiveLine : displayed), skillNameStyle);
      GUI.Label(new Rect(rect.x + 220f, rect.y, 81f, 19f),
          CompanionLocalization.Format("skills.level", "Ур. {0}", "Lv. {0}", row.LevelText), theme.Value);
      // Untrained takes precedence. The effective-level hint appears only for earned skills that
      // have a modifier.
      if (!row.Earned) {
        string untrained = L("skills.untrained", "Не тренирован", "Untrained");
        GUI.Label(new Rect(rect.x, rect.y + 20f, 146f, 17f),
            new GUIContent(untrained, untrained), skillHintStyle);
      } else if (row.HasEffectiveModifier) {
        GUI.Label(new Rect(rect.x, rect.y + 20f, 146f, 17f),
            new GUIContent(effectiveLine, effectiveLine), skillHintStyle);
      }
      string progressLine = row.Capped ? L("skills.cap", "Предел 100", "Level 100 cap")
          : CompanionLocalization.Format("skills.next", "К следующему: {0}%", "To next: {0}%", row.PercentText);
      GUI.Label(new Rect(rect.x + 149f, rect.y + 20f, 152f, 17f),
          new GUIContent(progressLine, progressLine), skillHintStyle);
      GUI.DrawTexture(new Rect(rect.x, rect.y + 38f, 300f, 3f), theme.Track);
      // Gold fill width is 300 × Progress, or full when capped. For example, Progress 0.4 gives
      // 120 pixels over the 300-pixel track.
      GUI.DrawTexture(new Rect(rect.x, rect.y + 38f, 300f * (row.Capped ? 1f : row.Progress), 3f), theme.Gold);
    }

    /// <summary>
    /// Builds the campaign view only while tab 2 is shown; on other tabs it drops the view. Work is
    /// throttled to once every 0.5 seconds of unscaled time.
    /// </summary>
    private void RefreshCampaignUi(CompanionHumanoid body) {
      if (dialogueTab != 2) {
        uiCampaign = null;
        return;
      }
      if (Time.unscaledTime < nextCampaignRefresh) {
        return;
      }
      // The next refresh is scheduled before the try, so a throwing refresh still waits 0.5
      // seconds before retrying.
      nextCampaignRefresh = Time.unscaledTime + 0.5f;
      try {
        CompanionCampaign campaign = body.GetComponent<CompanionCampaign>();
        CampaignState state = campaign != null ? campaign.UiState : null;
        // Every missing or closed case clears both the view and the headline, so the panel hides.
        if (campaign == null || state == null || state.Plan == null || !state.Open) {
          uiCampaign = null;
          uiCampaignHeadline = "";
          return;
        }
        Func<string, string> template = CompanionCampaign.Template;
        Func<string, string> name = CompanionCampaign.Name;
        var phases = new List<UiCampaignPhaseInput>(state.Plan.Phases.Count);
        bool en = CompanionLocalization.CurrentLanguage == "en";
        // Return-to-role phases are skipped. The current marker compares the raw index with
        // state.Current, so skipped phases still count in that index.
        for (int i = 0; i < state.Plan.Phases.Count; i++) {
          CampaignPhase phase = state.Plan.Phases[i];
          if (phase.Kind == CampaignPhaseKind.ReturnToRole) {
            continue;
          }
          bool current = i == state.Current;
          // A phase's reason combines its block detail with the template text for its block. For
          // the current phase only, an empty reason falls back first to the pause text and then to
          // the pending ask.
          string why = UiCampaignModel.Why(phase.BlockDetail, phase.Block != CampaignBlock.None
              ? template(CampaignTexts.BlockKey(phase.Block)) : "", en);
          if (current && why.Length == 0 && state.Pause != CampaignPause.None) {
            why = template(CampaignTexts.PauseKey(state.Pause));
          }
          if (current && why.Length == 0 && state.Ask != null) {
            why = UiCampaignModel.Why(state.Ask.Text, state.Ask.Block != CampaignBlock.None
                ? template(CampaignTexts.BlockKey(state.Ask.Block)) : "", en);
          }
          phases.Add(new UiCampaignPhaseInput {
            Label = CampaignTexts.PhaseLabel(phase, template, name),
            State = (byte)phase.State,
            IsCurrent = current,
            Why = why,
            AmountDone = phase.AmountDone,
            Amount = phase.Amount,
          });
        }
        // Blocked and NeedHelp statuses both count as stalled for the view model.
        bool stalled = state.Status == CampaignStatus.Blocked || state.Status == CampaignStatus.NeedHelp;
        uiCampaign = UiCampaignModel.Build(state.Plan.TargetName, state.Open, stalled, phases, 9);
        uiCampaignHeadline = campaign.Summary;
      } catch (Exception) {
        uiCampaign = null;
      }
    }

    /// <summary>
    /// Paints only the view last built by RefreshCampaignUi. Nothing is drawn when it is missing or
    /// not visible.
    /// </summary>
    private void DrawCampaignPanel(DialogueWindowTheme theme, CompanionHumanoid body) {
      UiCampaignView view = uiCampaign;
      if (view == null || !view.Visible) {
        return;
      }
      GUILayout.BeginVertical(theme.CardStyle);
      GUILayout.Label(UiShell("ui.camp.title") + " · " + view.Target, theme.Heading);
      Rect rule = GUILayoutUtility.GetRect(10f, 8f, GUILayout.ExpandWidth(true), GUILayout.Height(8f));
      GUI.DrawTexture(rule, theme.Track);
      // The fill is inset by 1 pixel and is at least 2 pixels wide once any progress exists. For
      // example, a 402-pixel rule at fraction 0.25 gives a 100-pixel fill, coloured Warn when
      // blocked.
      if (view.Fraction > 0f) {
        GUI.DrawTexture(new Rect(rule.x + 1f, rule.y + 1f, Mathf.Max(2f, (rule.width - 2f) * view.Fraction), rule.height - 2f),
            view.Blocked ? theme.Warn : theme.Health);
      }
      GUILayout.Label(UiShellF("ui.camp.progress", view.Done, view.Total)
          + (uiCampaignHeadline.Length != 0 ? " · " + uiCampaignHeadline : ""), theme.Hint);
      if (view.HiddenDone > 0) {
        GUILayout.Label(UiShellF("ui.camp.hidden_done", view.HiddenDone), theme.Hint);
      }
      // Each row gets a 10×10 coloured marker, a label that is muted for pending or skipped
      // phases, an 80-wide state word, and an optional reason line indented by 20.
      foreach (UiCampaignRow row in view.Rows) {
        GUILayout.BeginHorizontal();
        Rect dot = GUILayoutUtility.GetRect(16f, 20f, GUILayout.Width(16f), GUILayout.Height(20f));
        GUI.DrawTexture(new Rect(dot.x + 2f, dot.y + 6f, 10f, 10f), MarkerTexture(theme, row.State));
        GUILayout.Label(row.Label + (row.Progress.Length != 0 ? "  " + row.Progress : ""),
            row.State == UiPhaseState.Pending || row.State == UiPhaseState.Skipped
                ? theme.Muted : theme.Body, GUILayout.ExpandWidth(true));
        GUILayout.Label(UiShell(MarkKey(row.State)), theme.Hint, GUILayout.Width(80f));
        GUILayout.EndHorizontal();
        if (row.Why.Length != 0) {
          GUILayout.BeginHorizontal();
          GUILayout.Space(20f);
          GUILayout.Label(row.Why, theme.Hint);
          GUILayout.EndHorizontal();
        }
      }
      if (view.HiddenLater > 0) {
        GUILayout.Label(UiShellF("ui.camp.hidden_later", view.HiddenLater), theme.Hint);
      }
      // Cancel is clickable only when the view allows it and uiNear is set. GUI.enabled is
      // restored afterwards so later controls are unaffected.
      bool previousEnabled = GUI.enabled;
      GUI.enabled = previousEnabled && view.CanCancel && uiNear;
      if (GUILayout.Button(new GUIContent(UiShell("ui.camp.cancel"), UiShell("ui.camp.cancel.tip")), theme.Choice)) {
        // The click queues the dispatch of a Cancel intent instead of running it inline. The
        // queued function returns the dispatch result's Message.
        QueueUiAction(() => Dispatch(body, new DialogueIntent(DialogueIntentKind.Cancel, 0, "", null, 0f, false)).Message,
            false, false, false);
      }
      GUI.enabled = previousEnabled;
      GUILayout.EndVertical();
    }

    /// <summary>
    /// Maps a phase state to its marker colour. Pending, and any unlisted state, use the plain
    /// Track texture.
    /// </summary>
    private static Texture2D MarkerTexture(DialogueWindowTheme theme, UiPhaseState state) {
      switch (state) {
        case UiPhaseState.Done: return theme.Health;
        case UiPhaseState.Current: return theme.Stamina;
        case UiPhaseState.Blocked: return theme.Warn;
        case UiPhaseState.Failed: return theme.Danger;
        case UiPhaseState.Skipped: return theme.Divider;
        default: return theme.Track;
      }
    }

    /// <summary>
    /// Maps a phase state to its localization key, in parallel with MarkerTexture. Unlisted states
    /// fall back to the pending key.
    /// </summary>
    private static string MarkKey(UiPhaseState state) {
      switch (state) {
        case UiPhaseState.Done: return "ui.camp.mark.done";
        case UiPhaseState.Current: return "ui.camp.mark.current";
        case UiPhaseState.Blocked: return "ui.camp.mark.blocked";
        case UiPhaseState.Failed: return "ui.camp.mark.failed";
        case UiPhaseState.Skipped: return "ui.camp.mark.skipped";
        default: return "ui.camp.mark.pending";
      }
    }

    /// <summary>
    /// Binds the HUD options once; a non-null uiHudConfig ends later calls early. A bind failure is
    /// logged and leaves the fields null, which keeps the overlay off.
    /// </summary>
    private void EnsureUiConfig() {
      if (uiHudConfig != null) {
        return;
      }
      try {
        uiHudConfig = Config.Bind("UI", "HudOverlay", false,
            "Show a compact status block (name, health, stamina, what it is doing) over your companion "
            + "while the window is closed.");
        // One-time migration: flip the stored default once for existing configs and never
        // again, so anyone who turns the block back on keeps it.
        uiHudMigration = Config.Bind("UI", "HudOverlayDefaultApplied", false,
            "Migration marker, not a setting: the first run of this version switches HudOverlay off once "
            + "(the new default) and sets this to true. Switch HudOverlay on again afterwards if you "
            + "want the block.");
      } catch (Exception exception) {
        Logger.LogWarning("HUD overlay option unavailable: " + exception.GetType().Name);
      }
      // The migration runs only while the marker is false. It forces HudOverlay off, sets the
      // marker, and saves, so it happens once per config file.
      if (uiHudConfig == null || uiHudMigration == null || uiHudMigration.Value) {
        return;
      }
      try {
        uiHudConfig.Value = false;
        uiHudMigration.Value = true;
        Config.Save();
      } catch (Exception exception) {
        Logger.LogWarning("HUD overlay default migration failed: " + exception.GetType().Name);
      }
    }

    /// <summary>
    /// Reads false when there is no plugin instance or the option was never bound.
    /// </summary>
    internal static bool HudOverlayEnabled { get { return Instance != null && Instance.uiHudConfig != null && Instance.uiHudConfig.Value; } }

    private static Vector3 HudHeadPoint(CompanionHumanoid body) { return body.transform.position + Vector3.up * HudHeadHeight; }

    /// <summary>
    /// Converts a camera pixel point to GUI coordinates through UiHudRules, using both camera and
    /// screen sizes. Returns that conversion's success flag.
    /// </summary>
    private static bool HudGuiPoint(Camera camera, Vector3 raw, out float guiX, out float guiY) {
      return UiHudRules.ScreenToGui(raw.x, raw.y, camera.pixelWidth, camera.pixelHeight,
          Screen.width, Screen.height, out guiX, out guiY);
    }

    /// <summary>
    /// Computes the overlay's alpha and screen position on every call. The name, bars and status
    /// are refreshed at most every 0.25 seconds. It also clears uiFadeBody whenever no window is
    /// open.
    /// </summary>
    private void RefreshHudOverlay() {
      EnsureUiConfig();
      if (Panel == null) { uiFadeBody = null; }
      CompanionHumanoid body = hudCompanion;
      Player player = Player.m_localPlayer;
      // The overlay is hidden when the option is off, the window is open, there is no local
      // player, the body is null or destroyed (Unity's bool operator covers destroyed objects),
      // the body is dead, or there is no main camera.
      if (uiHudConfig == null || !uiHudConfig.Value || Panel != null || player == null || body == null || !body || body.IsDead() || Camera.main == null) {
        hudAlpha = 0f;
        return;
      }
      Camera camera = Camera.main;
      Vector3 raw = camera.WorldToScreenPoint(HudHeadPoint(body));
      bool point = HudGuiPoint(camera, raw, out float guiX, out float guiY);
      bool onScreen = point && UiHudRules.OnScreen(raw.z, guiX, guiY, Screen.width, Screen.height);
      hudDistance = Vector3.Distance(body.transform.position, player.transform.position);
      hudScreenX = guiX;
      hudScreenY = guiY;
      hudAlpha = UiHudRules.Alpha(true, false, onScreen, false, hudDistance);
      // Facts are skipped while invisible or before the 0.25-second interval passes, but alpha and
      // position above are still updated.
      if (hudAlpha <= 0f || Time.unscaledTime < nextHudFacts) {
        return;
      }
      nextHudFacts = Time.unscaledTime + 0.25f;
      try {
        hudName = body.GetHoverName();
        float maxHealth = body.GetMaxHealth(), maxStamina = body.GetMaxStamina();
        // Fractions are clamped to 0–1 and are 0 when the maximum is not positive. For example, 30
        // health of 120 gives 0.25.
        hudHealth = maxHealth > 0f ? Mathf.Clamp01(body.GetHealth() / maxHealth) : 0f;
        hudStamina = maxStamina > 0f ? Mathf.Clamp01(body.Stamina / maxStamina) : 0f;
        hudStatus = WorkAdvisorHover.HudFor(body);
        int lineBreak = hudStatus.IndexOf('\n');
        // Only the first line of the status is kept. A status that begins with a newline (index 0)
        // is left whole.
        if (lineBreak > 0) {
          hudStatus = hudStatus.Substring(0, lineBreak);
        }
      } catch (Exception) {
        // A failure while reading facts hides the overlay until the next call recomputes alpha.
        hudAlpha = 0f;
      }
    }

    /// <summary>
    /// Draws only on Repaint events while the window is closed and alpha is above 0.01. The head
    /// point is recomputed here so the box follows the companion between fact refreshes.
    /// </summary>
    private void DrawHudOverlay() {
      if (hudAlpha <= 0.01f || Panel != null || Event.current.type != EventType.Repaint) {
        return;
      }
      Camera camera = Camera.main;
      CompanionHumanoid body = hudCompanion;
      if (camera == null || body == null || !body) {
        return;
      }
      Vector3 raw = camera.WorldToScreenPoint(HudHeadPoint(body));
      // A depth of 0.1 or less means the point is at or behind the camera plane, so nothing is
      // drawn.
      if (raw.z <= 0.1f || !HudGuiPoint(camera, raw, out float guiX, out float guiY)) {
        return;
      }
      hudScreenX = guiX;
      hudScreenY = guiY;
      // Theme and metrics are created lazily. New metrics also clear uiLayout so it is rebuilt
      // against them.
      talkTheme = talkTheme ?? new DialogueWindowTheme(GUI.skin);
      DialogueWindowTheme theme = talkTheme;
      if (uiMetrics == null) {
        uiMetrics = MeasureUiMetrics(theme);
        uiLayout = null;
      }
      // The GUI matrix, skin, colour, enabled flag and depth are saved here and restored in the
      // finally, so other IMGUI drawing is unaffected by the overlay.
      Matrix4x4 oldMatrix = GUI.matrix;
      GUISkin oldSkin = GUI.skin;
      Color oldColor = GUI.color;
      bool oldEnabled = GUI.enabled;
      int oldDepth = GUI.depth;
      try {
        // The scale comes from screen height, and placement works in unscaled units. With scale 2
        // on a 1920×1080 screen, the page is 960×540.
        float widthScale = UiHudRules.Scale(Screen.height);
        GUI.matrix = Matrix4x4.Scale(new Vector3(widthScale, widthScale, 1f));
        GUI.skin = theme.Skin;
        GUI.depth = -40;
        GUI.enabled = true;
        // The alpha in GUI.color fades every element drawn below.
        GUI.color = new Color(1f, 1f, 1f, hudAlpha);
        float nameWidth = UiMetrics.Fit(uiMetrics.Gold, 16f);
        float statusWidth = Mathf.Max(UiMetrics.Fit(WidthlessLine(theme.StatusLine), 14f), 14f);
        // The layout is cached and rebuilt only when the measured name or status width changes.
        if (hudLayout == null || !Mathf.Approximately(hudLayoutName, nameWidth) || !Mathf.Approximately(hudLayoutStatus, statusWidth)) {
          hudLayout = UiHudRules.Layout(210f, nameWidth, statusWidth);
          hudLayoutName = nameWidth;
          hudLayoutStatus = statusWidth;
        }
        UiHudLayout measured = hudLayout;
        UiRect page = UiHudRules.Place(hudScreenX / widthScale, hudScreenY / widthScale,
            measured.Box.Width, measured.Box.Height,
            (int)(Screen.width / widthScale), (int)(Screen.height / widthScale));
        // The group makes the layout rectangles relative to the placed box's corner.
        GUI.BeginGroup(new Rect(page.X, page.Y, page.Width, page.Height));
        try {
        GUI.Box(new Rect(0f, 0f, measured.Box.Width, measured.Box.Height), GUIContent.none, theme.StripStyle);
        UiRect o;
        o = measured.Name;
        GUI.Label(new Rect(o.X, o.Y, o.Width, o.Height), FitLine("hud.name", hudName, o.Width, theme.Gold14), theme.Gold14);
        // Health colour is Danger below 0.25, Warn below 0.5, and Health otherwise. For example,
        // 0.3 shows Warn.
        DrawHudBar(theme, measured.HealthBar, hudHealth, hudHealth < 0.25f ? theme.Danger : (hudHealth < 0.5f ? theme.Warn : theme.Health));
        DrawHudBar(theme, measured.StaminaBar, hudStamina, theme.Stamina);
        o = measured.Status;
        GUI.Label(new Rect(o.X, o.Y, o.Width, o.Height), FitLine("hud.status", hudStatus, o.Width, theme.StatusLine), theme.StatusLine);
        } finally {
          GUI.EndGroup();
        }
      } finally {
        GUI.matrix = oldMatrix;
        GUI.skin = oldSkin;
        GUI.color = oldColor;
        GUI.enabled = oldEnabled;
        GUI.depth = oldDepth;
      }
    }

    /// <summary>
    /// Draws the track, then a fill inset by 1 pixel that is at least 1 pixel wide when the
    /// fraction is positive.
    /// </summary>
    private static void DrawHudBar(DialogueWindowTheme theme, UiRect bar, float fraction, Texture2D fill) {
      GUI.DrawTexture(new Rect(bar.X, bar.Y, bar.Width, bar.Height), theme.Track);
      if (fraction > 0f) {
        GUI.DrawTexture(new Rect(bar.X + 1f, bar.Y + 1f, Mathf.Max(1f, (bar.Width - 2f) * fraction), bar.Height - 2f), fill);
      }
    }

    /// <summary>
    /// Despite its name, returns the height of HudSample rendered in the style. It reuses the
    /// shared measureContent.
    /// </summary>
    private float WidthlessLine(GUIStyle style) { measureContent.text = HudSample; return style.CalcSize(measureContent).y; }

    private void ResetLiveChoices() {
      liveChoicesOpen = requestedLiveToggle = liveReady = false;
      liveFilter = ""; liveFilterApplied = "\u0001"; liveIndex = null; liveLanguage = "";
      liveGatherIds = liveHarvestIds = new string[0];
      liveById.Clear();
      liveItems.Clear();
    }

    /// <summary>
    /// Search choices from the resource catalog that is actually in the game right now.
    /// </summary>
    private void RefreshLiveChoices() {
      // The toggle request is consumed here. Zeroing nextLiveRefresh makes a newly opened list
      // refresh at once.
      if (requestedLiveToggle) {
        requestedLiveToggle = false; liveChoicesOpen = !liveChoicesOpen;
        nextLiveRefresh = 0f;
      }
      if (!liveChoicesOpen || dialogueTab != 2) {
        return;
      }
      float now = Time.unscaledTime;
      // A changed filter bypasses the 0.5-second throttle; otherwise work waits for the interval.
      if (now < nextLiveRefresh && string.Equals(liveFilter, liveFilterApplied, StringComparison.Ordinal)) {
        return;
      }
      nextLiveRefresh = now + 0.5f;
      try {
        NativeResourceIndex index;
        if (!NativeResourceLive.TryGet(out index)) {
          liveReady = false;
          return;
        }
        string language = CompanionLocalization.CurrentLanguage;
        // Lists are rebuilt when the index object or language changes, or when the gather list is
        // empty. Resetting the applied filter forces a fresh ranking after the rebuild.
        if (!ReferenceEquals(index, liveIndex) || !string.Equals(language, liveLanguage, StringComparison.Ordinal) || liveGatherAll.Count == 0) {
          liveIndex = index;
          liveLanguage = language;
          liveById.Clear();
          liveGatherAll = BuildLiveList(index, false);
          liveHarvestAll = BuildLiveList(index, true);
          liveFilterApplied = "\u0001";
        }
        if (!string.Equals(liveFilter, liveFilterApplied, StringComparison.Ordinal)) {
          liveFilterApplied = liveFilter;
          liveGatherIds = Ids(UiChoiceModel.Rank(liveGatherAll, liveFilter, 24));
          liveHarvestIds = Ids(UiChoiceModel.Rank(liveHarvestAll, liveFilter, 24));
        }
        liveReady = true;
      } catch (Exception) {
        liveReady = false;
      }
    }
    /// <summary>
    /// Copies the ids in their ranked order.
    /// </summary>
    private static string[] Ids(List<UiChoiceItem> items) {
      string[] result = new string[items.Count];
      for (int i = 0; i < result.Length; i++) {
        result[i] = items[i].Id;
      }
      return result;
    }

    /// <summary>
    /// Pinned prefabs come first and are always included, with NeedsTool taken from the tool flag.
    /// Other index items must be admitted, match the route, and have executable sources. At most
    /// 400 of them are added.
    /// </summary>
    private List<UiChoiceItem> BuildLiveList(NativeResourceIndex index, bool tool) {
      var items = new List<UiChoiceItem>(64);
      var seen = new HashSet<string>(StringComparer.Ordinal);
      string[] pinned = tool ? HarvestChoices : GatherChoices;
      foreach (string prefab in pinned) {
        NativeResourcePlan plan = index.Plan(prefab);
        var item = new UiChoiceItem {
          Id = prefab, Display = ResourceDisplayName(prefab), Pinned = true,
          Route = (byte)(tool ? NativeResourceRoute.Harvest : NativeResourceRoute.Gather),
          Sources = plan.ExecutableSources, NeedsTool = tool, Tier = plan.MinTier,
        };
        items.Add(item);
        seen.Add(prefab);
        // The "h:" and "g:" prefixes let one prefab have separate harvest and gather entries in
        // liveById.
        liveById[(tool ? "h:" : "g:") + prefab] = item;
      }
      int added = 0;
      foreach (string prefab in index.Items) {
        // The seen set drops prefabs already added as pinned, so none appear twice.
        if (!seen.Add(prefab) || !TargetGatherResources.IsAdmitted(prefab)) {
          continue;
        }
        NativeResourcePlan plan = index.Plan(prefab);
        if ((tool ? plan.Route != NativeResourceRoute.Harvest : plan.Route != NativeResourceRoute.Gather) || plan.ExecutableSources <= 0) {
          continue;
        }
        var item = new UiChoiceItem {
          Id = prefab, Display = ResourceDisplayName(prefab), Pinned = false,
          Route = (byte)(tool ? NativeResourceRoute.Harvest : NativeResourceRoute.Gather),
          Sources = plan.ExecutableSources,
          NeedsTool = plan.Mode == NativeHarvestMode.ToolHit || plan.Mode == NativeHarvestMode.Fell,
          Tier = plan.MinTier,
        };
        items.Add(item);
        liveById[(tool ? "h:" : "g:") + prefab] = item;
        if (++added >= 400) {
          break;
        }
      }
      return items;
    }

    /// <summary>What to offer in the talk: the known list until the live set is ready.</summary>
    private string[] CurrentChoices(bool tool) {
      // Until the window's live list is open and ready, the fixed arrays are offered.
      if (!liveChoicesOpen || !liveReady) {
        return tool ? HarvestChoices : GatherChoices;
      }
      return tool ? liveHarvestIds : liveGatherIds;
    }

    /// <summary>Whether a prefab is in the committed known-choice array.</summary>
    private static bool IsPinnedChoice(string prefab, bool tool) {
      // Linear search of the fixed array for the given route.
      return Array.IndexOf(tool ? HarvestChoices : GatherChoices, prefab) >= 0;
    }

    /// <summary>Display name for a prefab wherever it came from.</summary>
    private string LiveChoiceName(string prefab, bool tool) {
      UiChoiceItem item;
      // Falls back to the raw prefab id when there is no entry or its display name is empty.
      return liveById.TryGetValue((tool ? "h:" : "g:") + prefab, out item) && item.Display.Length != 0
          ? item.Display : prefab;
    }
  }
}
