/*
 * Draws the companion dialogue's inventory, movement, permissions and skills panels, plus a small
 * HUD corner that opens the dialogue remotely. It uses Unity's immediate-mode GUI. Tick methods
 * (RefreshPermissionsUi, TickRemoteAccess, TickSkillsUi) run on throttled timers and fill shared
 * caches: permissionsCache, skillUiCache and hudCompanion. The draw methods only read those
 * caches, so a tab shows a loading text until its tick has run. Button presses set request fields
 * (requestedTab, requestedRemoteOpen) or hand work to QueueUiAction rather than changing the
 * companion inside the GUI call. Panel, RemotePanel and dialogueTab tie the parts together.
 */
using BepInEx;
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Dialogue;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.SkillProgression;
using Altarex.Valheim.LivingCompanion.Core.SkillPresentation;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        // Inventory icon rendering.
        static void DrawItemIcon(Rect target, ItemDrop.ItemData item)
        {
            // Nothing is drawn when the item's variant index has no sprite, is out of range or the
            // icon array is missing.
            Sprite[] icons = item.m_shared?.m_icons;
            if (icons == null || item.m_variant < 0 || item.m_variant >= icons.Length || icons[item.m_variant] == null) return;
            Sprite sprite = icons[item.m_variant];
            Rect r;
            // Reading textureRect can throw InvalidOperationException; the icon is then skipped so
            // one bad sprite does not abort the whole GUI pass.
            try { r = sprite.textureRect; }
            catch (InvalidOperationException) { return; }
            Texture2D texture = sprite.texture;
            // A zero-sized texture would make the UV division below divide by zero, so such icons
            // are skipped.
            if (texture == null || texture.width == 0 || texture.height == 0) return;
            // The sprite's pixel rect is turned into 0..1 texture coordinates. For example, a
            // 64x64 sprite at (64,128) in a 512x512 atlas gives (0.125, 0.25, 0.125, 0.125).
            GUI.DrawTextureWithTexCoords(target, texture, new Rect(r.x / texture.width, r.y / texture.height, r.width / texture.width, r.height / texture.height));
        }
        static string ItemDetails(ItemDrop.ItemData item)
        {
            // A null item means nothing is selected, so a prompt is returned instead of details.
            if (item == null) return L("items.select", "Выбери ячейку, чтобы посмотреть предмет.", "Select a slot to inspect an item.");
            string name = Localization.instance.Localize(item.m_shared.m_name);
            // Builds one line such as "Name ×3 · Quality 2 · 4.5 kg". The weight is formatted to
            // one decimal place.
            string result = name + " ×" + item.m_stack + " · " + L("items.quality", "Качество ", "Quality ") + item.m_quality +
                " · " + item.GetWeight(-1).ToString("0.0") + L("items.weight_unit", " кг", " kg");
            if (item.m_equipped) result += " · " + L("items.equipped", "Надето", "Equipped");
            if (item.m_shared.m_useDurability)
                result += " · " + L("items.durability", "Прочность ", "Durability ") + Mathf.RoundToInt(item.GetDurabilityPercentage() * 100f) + "%";
            return result;
        }
        void DrawInventoryPreview(Inventory inventory, Rect area, DialogueWindowTheme theme)
        {
            var items = inventory.GetAllItems();
            // Cells are at most 26 px and shrink to the area height; below 12 px the preview is
            // not drawn at all.
            float cell = Mathf.Min(26f, area.height);
            if (cell < 12f) return;
            // Each column takes a cell plus a 3 px gap, and adding 3 to the width absorbs the last
            // gap. A 120 px area with 26 px cells gives floor(123/29) = 4 columns. The result is
            // clamped to 1..8.
            int columns = Mathf.Min(Mathf.Max(1, Mathf.FloorToInt((area.width + 3f) / (cell + 3f))), 8);
            for (int i = 0; i < columns; i++)
            {
                Rect slot = new Rect(area.x + i * (cell + 3f), area.y, cell, cell);
                GUI.Box(slot, GUIContent.none, theme.CardStyle);
                // Items fill slots in list order, not by grid position, and empty slots still get
                // a frame.
                if (i < items.Count) DrawItemIcon(new Rect(slot.x + 2f, slot.y + 2f, cell - 4f, cell - 4f), items[i]);
                // The preview is only a way to reach the full window; real management stays in that window.
                if (GUI.Button(slot, GUIContent.none, GUIStyle.none)) requestedTab = 1;
            }
            // Items that do not fit are counted after the last slot; 11 items in 8 columns shows
            // "+3".
            if (items.Count > columns) GUI.Label(new Rect(area.x + columns * (cell + 3f), area.y + 4f, 40f, 18f), "+" + (items.Count - columns), theme.Hint);
        }
        // Keep the selected item and action legible without depending on a hover tooltip being visible.
        void DrawItemDetails(ItemDrop.ItemData selected, DialogueWindowTheme theme)
        {
            // The rect is reserved on every event so the layout matches between the Layout and
            // Repaint passes. The label itself is only painted on Repaint.
            Rect area = GUILayoutUtility.GetRect(1f, 43f, GUILayout.ExpandWidth(true), GUILayout.Height(43f));
            // The hovered cell wins over the selection. gridHover is set by DrawInventoryGrid
            // earlier in the same Repaint pass, so the grid must be drawn first.
            if (Event.current.type == EventType.Repaint) GUI.Label(area, ItemDetails(gridHover ?? selected), theme.Hint);
        }
        void DrawStatusText(DialogueWindowTheme theme, Rect area, string text)
        {
            // A null text is drawn as empty.
            GUIContent content = new GUIContent(text ?? "");
            // The inner view is 12 px narrower than the area, and the label wraps to that width.
            float viewWidth = area.width - 12f;
            // The content is never shorter than the area; longer text grows it and enables
            // scrolling.
            float contentHeight = Mathf.Max(area.height, theme.Muted.CalcHeight(content, viewWidth));
            statusScroll = GUI.BeginScrollView(area, statusScroll, new Rect(0f, 0f, viewWidth, contentHeight));
            // EndScrollView runs in finally so the Begin/End pair stays balanced even if the label
            // throws.
            try { GUI.Label(new Rect(0f, 0f, viewWidth, contentHeight), content, theme.Muted); }
            finally { GUI.EndScrollView(); }
        }
        void DrawInventoryGrid(Inventory inventory, ref ItemDrop.ItemData selected, DialogueWindowTheme theme)
        {
            // Hover is cleared every call and set again only while the pointer is over a filled
            // cell.
            gridHover = null;
            // A selection that is no longer in this inventory is dropped, which the caller sees
            // through the ref parameter.
            if (selected != null && !inventory.ContainsItem(selected)) selected = null;
            // Only the first 8 rows and 8 columns are drawn; items placed beyond them are not
            // shown.
            int rows = Mathf.Clamp(inventory.GetHeight(), 1, 8), columns = Mathf.Clamp(inventory.GetWidth(), 1, 8);
            // Cells sit on a 54 px pitch (49 px cell plus 5 px gap), so an 8x4 inventory reserves
            // 432x216 px.
            Rect board = GUILayoutUtility.GetRect(columns * 54, rows * 54, GUILayout.ExpandWidth(false));
            var items = inventory.GetAllItems();
            for (int row = 0; row < rows; row++) for (int column = 0; column < columns; column++)
            {
                Rect cell = new Rect(board.x + column * 54, board.y + row * 54, 49f, 49f);
                ItemDrop.ItemData item = null;
                // Each cell scans the whole item list for its grid position, so the cost is cells
                // times items.
                foreach (var candidate in items) if (candidate.m_gridPos.x == column && candidate.m_gridPos.y == row) { item = candidate; break; }
                GUI.Box(cell, GUIContent.none, item != null && item == selected ? theme.SelectedTab : theme.CardStyle);
                if (item != null)
                {
                    DrawItemIcon(new Rect(cell.x + 5f, cell.y + 5f, 39f, 39f), item);
                    // A stack count appears only for stacks larger than one.
                    if (item.m_stack > 1) GUI.Label(new Rect(cell.x + 2f, cell.y + 29f, 44f, 18f), item.m_stack.ToString(), theme.Value);
                    if (item.m_equipped) GUI.DrawTexture(new Rect(cell.x + 3f, cell.y + 3f, 5f, 5f), theme.Gold);
                    // The bar is 41 px wide at full durability; at 50% it is 20.5 px.
                    if (item.m_shared.m_useDurability) GUI.DrawTexture(new Rect(cell.x + 4f, cell.y + 45f, 41f * Mathf.Clamp01(item.GetDurabilityPercentage()), 2f), theme.Health);
                    // Hover is recorded only on Repaint, when the mouse position matches what is
                    // painted.
                    if (Event.current.type == EventType.Repaint && cell.Contains(Event.current.mousePosition)) gridHover = item;
                    // An invisible button over the cell handles clicks. Empty cells have no
                    // button, so clicking one keeps the current selection.
                    if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) selected = item;
                }
            }
        }
        void DrawMovementChoice(CompanionHumanoid body, CompanionMode mode, string key, string ru, string en)
        {
            bool remote = RemotePanel;
            // Stay and Retreat are checked against local control; the other modes need only local
            // interaction.
            bool localAllowed = mode == CompanionMode.Stay || mode == CompanionMode.Retreat;
            // The remote panel uses remote control rights regardless of the mode.
            GUI.enabled = remote ? body.CanControlRemotely() : localAllowed ? body.CanControlLocally() : body.CanInteractLocally();
            // The button for the companion's current mode is drawn with the selected style.
            if (GUILayout.Button(L(key, ru, en), body.Mode == mode ? talkTheme.SelectedTab : talkTheme.Choice))
                QueueUiAction(() => (remote ? body.CommandRemotely(mode) : body.Command(mode)) ?
                    L("tasks.accepted", "Команда принята. Результат проверяю по действиям в мире.", "Command accepted. The result will be verified by actual actions.") :
                    L("tasks.rejected", "Команда сейчас недоступна.", "This command is unavailable now."), localAllowed, remote, false);
            // GUI.enabled is reset to true, not to its value before this call.
            GUI.enabled = true;
        }

        static string PermissionText(string key, params object[] args)
        {
            return PermissionsViewTexts.Format(key, CompanionLocalization.Text, args);
        }
        static GUIContent TabContent(int index, string label)
        {
            // The permissions tab (index 5) combines the permissions tip with the shell tip for
            // that tab.
            if (index == 5) return new GUIContent(label,
                PermissionText("perm.tab.tip") + "\n" + UiShell("ui.tab.tip.5"));
            return new GUIContent(label, UiShell("ui.tab.tip." + index));
        }
        GUIStyle TabStyle(DialogueWindowTheme theme, bool selected, int count)
        {
            if (!selected) return theme.Tab;
            return theme.SelectedTab;
        }
        void RefreshPermissionsUi()
        {
            CompanionHumanoid body = Panel;
            // The permissions cache is built only while a panel is open on tab 5 or 2. Otherwise
            // it is dropped along with the last reply.
            if (body == null || (dialogueTab != 5 && dialogueTab != 2))
            {
                permissionsCache = null;
                permissionsBody = null;
                permissionsLastReply = "";
                return;
            }
            // For the same companion the snapshot is rebuilt at most every 0.25 s of unscaled
            // time.
            if (ReferenceEquals(permissionsBody, body) && Time.unscaledTime < nextPermissionsRefresh) return;
            if (!ReferenceEquals(permissionsBody, body))
            {
                permissionsBody = body;
                // Switching to a different companion clears the previous companion's last reply.
                permissionsLastReply = "";
            }
            nextPermissionsRefresh = Time.unscaledTime + 0.25f;
            try
            {
                var facts = CollectPermissionsFacts(body);
                permissionsCache = PermissionsView.Build(facts);
                permissionsFailed = false;
            }
            catch (Exception)
            {
                permissionsCache = null;
                // Any failure leaves a null cache with the failed flag set, so DrawPermissions
                // shows the unavailable text instead of loading.
                permissionsFailed = true;
            }
        }
        static PermissionsFacts CollectPermissionsFacts(CompanionHumanoid body)
        {
            // With no local player the distance is NaN.
            Player player = Player.m_localPlayer;
            ZNetView view = body.GetComponent<ZNetView>();
            ActiveWorldRightState active = ActiveWorldRights.Read(body);
            var facts = new PermissionsFacts
            {
                Dead = body.IsDead(),
                NetworkSolo = ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0,
                CommanderPresent = body.CanViewRemotely(),
                DistanceMeters = player != null ? Vector3.Distance(body.transform.position, player.transform.position) : float.NaN,
                ControlReady = body.CanControlLocally(),
                InteractReady = body.CanInteractLocally(),
                HasHome = view != null && view.IsValid() && view.GetZDO().GetBool("lc_has_home", false),
                AutoEat = body.Survival.AutoEatAllowed,
                Routine = body.RoutineRights & (RoutinePermissions.RestAtHome | RoutinePermissions.WorkNearHome),
                LanguageModuleEnabled = LanguageModuleHost.Active,
                ReportsConfigEnabled = CompanionReports.ConfigEnabled,
                TripsPresent = true,
                TripsGranted = active.Granted,
                TripsSource = active.Source,
                TripsConfigEnabled = ActiveWorldConfig.Settings.Enabled,
                CampaignPresent = CampaignRightsAccess.Present(body),
                CampaignGranted = CampaignRightsAccess.Read(body)
            };
            // Each optional component sets its own Present flag; when the component is absent its
            // fields keep their default values.
            var repair = body.GetComponent<CompanionRepair>();
            if (repair != null) { facts.RepairPresent = true; facts.Repair = repair.StandingPermission; }
            var haul = body.GetComponent<CompanionHaul>();
            if (haul != null) { facts.HaulPresent = true; facts.HaulFaulted = haul.PersistenceError; facts.HaulAllowed = haul.AutoAllowed; }
            var reports = body.GetComponent<CompanionReports>();
            if (reports != null) { facts.ReportsPresent = true; facts.ReportsPlayerAllows = reports.PlayerAllowsReports; }
            var farm = body.GetComponent<CompanionFarm>();
            if (farm != null)
            {
                facts.FarmPresent = true;
                if (view != null && view.IsValid() && ZNet.instance != null)
                {
                    ZDO zdo = view.GetZDO();
                    FarmState state; string ignored;
                    // Farm state is decoded from the ZDO bytes against the world UID and the
                    // companion id. A persistence error or a failed decode leaves FarmReadable
                    // unset, and the error text is discarded.
                    if (!farm.PersistenceError && FarmStateCodec.TryLoad(zdo.GetByteArray("lc_farm_v1", null), ZNet.instance.GetWorldUID(), zdo.GetString("lc_id", ""), out state, out ignored))
                    { facts.FarmReadable = true; facts.FarmFaulted = state.Faulted; facts.FarmGranted = state.Granted; facts.FarmRadius = state.Radius; facts.FarmPlants = state.Plants.Count; }
                }
            }
            CommanderLoad load = body.LoadCommanders();
            // Only Default, Loaded and RestoredFromBackup count as readable. For any other status,
            // TrustedNames and Guests are left unset.
            facts.TrustedReadable = load.Status == CommanderLoadStatus.Default || load.Status == CommanderLoadStatus.Loaded || load.Status == CommanderLoadStatus.RestoredFromBackup;
            if (facts.TrustedReadable)
            {
                var names = new string[load.Registry.Trusted.Count];
                // Only the trusted commanders' names are copied into the facts.
                for (int i = 0; i < names.Length; i++) names[i] = load.Registry.Trusted[i].Name;
                facts.TrustedNames = names;
                facts.Guests = load.Registry.GuestAccess;
            }
            return facts;
        }
        void QueuePermissionChange(CompanionHumanoid body, PermissionRow row)
        {
            PermissionAction action = row.Action;
            // Rows whose action has no intent are ignored.
            if (!action.HasIntent) return;
            QueueUiAction(() =>
            {
                // The change runs as a dialogue intent through Dispatch.
                DialogueExecutionResult result = Dispatch(body, new DialogueIntent(action.Kind, action.Amount, action.Resource, null, 0f, false));
                // Zeroing the refresh time makes the next RefreshPermissionsUi rebuild at once, so
                // the UI reflects the change.
                nextPermissionsRefresh = 0f;
                permissionsLastReply = result.Message;
                return result.Message;
            }, false, false, false);
        }
        void DrawPermissions(DialogueWindowTheme theme)
        {
            CompanionHumanoid body = Panel;
            GUILayout.Label(PermissionText("perm.title"), theme.Section);
            GUILayout.Label(PermissionText("perm.intro"), theme.Muted);

            // The cache is read once into a local, so this draw uses one snapshot.
            PermissionsSnapshot snapshot = permissionsCache;
            if (snapshot == null)
            {
                GUILayout.Label(PermissionText(permissionsFailed ? "perm.unavailable" : "perm.loading"), theme.Hint);
                return;
            }
            if (snapshot.Editable)
                GUILayout.Label(PermissionText("perm.banner.ok"), theme.Hint);
            else GUILayout.Label(PermissionText("perm.banner.view", PermissionText(PermissionsViewTexts.BlockKey(snapshot.Presence))), theme.Hint);
            if (permissionsLastReply.Length != 0)
                GUILayout.Label(PermissionText("perm.last", permissionsLastReply), theme.Muted);

            // A new card opens whenever a row's section differs from the previous row's. A section
            // split across non-adjacent rows therefore appears as two cards.
            PermissionSection? current = null; bool group = false;
            // This starts true, so campaign rows that come before the autonomy row never show the
            // dimmed note.
            bool campaignAutonomy = true;
            foreach (var row in snapshot.Rows)
            {
                if (current != row.Section)
                {
                    // The previous section's vertical group is closed before a new one begins,
                    // keeping Begin/End calls paired.
                    if (group) GUILayout.EndVertical();
                    current = row.Section; group = true;
                    GUILayout.Space(10f);
                    GUILayout.BeginVertical(theme.CardStyle);
                    GUILayout.Label(PermissionText(PermissionsViewTexts.SectionKey(row.Section)).ToUpperInvariant(), theme.Eyebrow);
                    if (row.Section == PermissionSection.Campaign)
                    {
                        GUILayout.Label(PermissionText("perm.campaign.intro"), theme.Hint);
                        GUILayout.Label(UiShell("ui.rights.campaign.hint"), theme.Hint);
                    }
                }
                // Later campaign rows read this value to decide whether to add the dimmed note.
                if (row.Section == PermissionSection.Campaign && row.Id == PermissionId.CampaignAutonomy)
                    campaignAutonomy = row.Checked;
                bool nested = row.Section == PermissionSection.Campaign && row.Id != PermissionId.CampaignAutonomy;
                // Campaign rows other than autonomy are indented by 26 px inside their own
                // horizontal and vertical groups.
                if (nested) { GUILayout.BeginHorizontal(); GUILayout.Space(26f); GUILayout.BeginVertical(); }
                DrawPermissionRow(theme, body, row);
                if (nested)
                {
                    if (!campaignAutonomy)
                        GUILayout.Label(UiShell("ui.rights.group.dim"), theme.Hint);
                    GUILayout.EndVertical(); GUILayout.EndHorizontal();
                }
            }
            // Closes the last open card, if any row was drawn.
            if (group) GUILayout.EndVertical();
        }
        void DrawPermissionRow(DialogueWindowTheme theme, CompanionHumanoid body, PermissionRow row)
        {
            bool campaign = row.Section == PermissionSection.Campaign;
            GUILayout.Space(campaign ? 3 : 6);
            string state = PermissionText(row.StateKey, row.StateArgs);
            string how = PermissionText("perm.how", PermissionText(row.PhraseKey));
            // The tooltip carries the explanation and the how-to phrase, which campaign rows do
            // not repeat below.
            GUIContent content = new GUIContent(PermissionText(row.TitleKey) + " · " + state, PermissionText(row.ExplainKey) + "\n" + how);
            bool old = GUI.enabled;
            if (row.Control == PermissionControl.Toggle)
            {
                // The control is disabled when the row cannot change or GUI was already disabled;
                // the previous state is restored after it.
                GUI.enabled = old && row.CanChange;
                bool value = GUILayout.Toggle(row.Checked, content, theme.SwitchStyle);
                GUI.enabled = old;
                // The toggle keeps showing row.Checked until the cache is rebuilt. A click only
                // queues the change, and the new state appears after the refresh.
                if (value != row.Checked && row.CanChange) QueuePermissionChange(body, row);
            }
            else
            {
                GUILayout.Label(content, theme.Muted);
                if (row.Control == PermissionControl.Button)
                {
                    GUI.enabled = old && row.CanChange;
                    if (GUILayout.Button(PermissionText(row.ButtonKey), theme.Choice)) QueuePermissionChange(body, row);
                    GUI.enabled = old;
                }
            }
            // Non-campaign rows repeat the explanation and how-to text under the control; campaign
            // rows keep them only in the tooltip.
            if (!campaign)
            {
                GUILayout.Label(PermissionText(row.ExplainKey), theme.Hint);
                GUILayout.Label(how, theme.Hint);
            }
            // Presence blocks are skipped per row because the banner already names the snapshot's
            // presence block.
            if (row.Block != PermissionBlock.None && !PermissionsView.IsPresenceBlock(row.Block))
                GUILayout.Label(PermissionText(PermissionsViewTexts.BlockKey(row.Block)), theme.Hint);
            // An empty note key adds no line.
            if (row.NoteKey.Length != 0)
                GUILayout.Label(PermissionText(row.NoteKey), theme.Hint);
        }
        static bool NativeHudAvailable()
        {
            // True only for a living local player with zero peer connections and no console, menu,
            // inventory, text input, map, store, build menu, radial menu or popup open, and chat
            // unfocused.
            return Player.m_localPlayer != null && !Player.m_localPlayer.IsDead() &&
                ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0 &&
                !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() &&
                !TextInput.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() &&
                !Hud.IsPieceSelectionVisible() && !Hud.InRadial() && !UnifiedPopup.IsVisible() &&
                (Chat.instance == null || !Chat.instance.HasFocus());
        }
        void TickRemoteAccess()
        {
            bool playerReady = NativeHudAvailable();
            // Once a second the HUD companion is reset and set to the first loaded companion that
            // can be viewed remotely.
            if (Time.unscaledTime >= nextCompanionScan)
            {
                nextCompanionScan = Time.unscaledTime + 1f;
                hudCompanion = null;
                if (Player.m_localPlayer != null)
                    foreach (Character candidate in Character.GetAllCharacters())
                        if (candidate is CompanionHumanoid body && body.CanViewRemotely()) { hudCompanion = body; break; }
            }
            // Alt owns the pointer only when neither the remote or local dialogue needs the game's cursor.
            bool wantPointerFree = Panel == null && playerReady && Application.isFocused && (Input.GetKey(KeyCode.LeftAlt) || pointWheelOpen);
            // Input is cleared only on the frame the pointer is freed, not on later frames while
            // Alt is held.
            if (wantPointerFree && !remotePointerActive)
            {
                // No inspected point should become a walk order merely because Alt was pressed.
                Player.m_localPlayer.m_autoRun = false;
                Player.m_localPlayer.SetMoveDir(Vector3.zero);
                Player.m_localPlayer.SetRun(false);
            }
            if (wantPointerFree != remotePointerActive)
            {
                remotePointerActive = wantPointerFree;
                // When pointer mode ends with no panel open, the game camera recaptures the mouse.
                if (!wantPointerFree && Panel == null && GameCamera.instance != null) GameCamera.instance.UpdateMouseCapture();
            }
            // The dialogue cursor is released on every frame that pointer mode is wanted.
            if (wantPointerFree) ReleaseDialogueCursor();
            // A request comes from the corner button or from F7. The flag is consumed every tick,
            // so a request made while the HUD is unavailable is discarded.
            bool request = requestedRemoteOpen || (playerReady && Input.GetKeyDown(KeyCode.F7));
            requestedRemoteOpen = false;
            if (!request || !playerReady) return;
            // F7 closes an open remote panel, but does nothing while a local panel is open.
            if (Panel != null) { if (RemotePanel) ClosePanel(); return; }
            // The companion is checked again because the scan can be up to a second old.
            if (hudCompanion == null || !hudCompanion.CanViewRemotely())
            { Player.m_localPlayer.Message(MessageHud.MessageType.Center, L("remote.unloaded", "Напарник сейчас не загружен рядом с игроком.", "Your companion is outside the loaded area.")); return; }
            OpenPanel(hudCompanion);
            RemotePanel = true;
            // Remote panels open on tab 2, which is one of the tabs that keep the permissions
            // cache alive.
            dialogueTab = 2;
            focusMessage = false;
        }
        void DrawRemoteCorner()
        {
            // The corner is hidden while any panel is open or the native HUD is not free.
            if (Panel != null || !NativeHudAvailable()) return;
            talkTheme = talkTheme ?? new DialogueWindowTheme(GUI.skin);
            // The GUI state is saved here and restored in finally, so other OnGUI code is
            // unaffected.
            Matrix4x4 oldMatrix = GUI.matrix;
            GUISkin oldSkin = GUI.skin;
            bool oldEnabled = GUI.enabled;
            int oldDepth = GUI.depth;
            Color oldColor = GUI.color;
            try
            {
                // The scale follows the screen height but is clamped: 1440 px gives 1.33, which
                // becomes 1.15, and 720 px gives 0.67, which becomes 0.8.
                float scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.15f);
                GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
                GUI.skin = talkTheme.Skin;
                GUI.depth = -45;
                GUI.color = Color.white;
                // Positions are computed in scaled units. At 1920x1080 the box sits at x = 1676
                // and y = max(26, 540 − 34) = 506.
                float gameWidth = Screen.width / scale;
                float gameHeight = Screen.height / scale;
                float x = gameWidth - 244f;
                float y = Mathf.Max(26f, gameHeight * 0.5f - 34f);
                GUI.Box(new Rect(x, y, 218f, 54f + 15f), GUIContent.none, talkTheme.FrameStyle);
                // The button can only be clicked in Alt pointer mode with a companion found.
                GUI.enabled = remotePointerActive && hudCompanion != null;
                if (GUI.Button(new Rect(x + 8f, y + 6f, 202f, 32f), L("remote.button", "◇  Напарник · F7", "◇  Companion · F7"), talkTheme.Choice))
                    requestedRemoteOpen = true;
                GUI.enabled = true;
                GUI.Label(new Rect(x + 12f, y + 45f, 194f, 18f), L("remote.pointer", "Alt — курсор · F7 — открыть", "Alt: cursor · F7: open"), talkTheme.Hint);
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.skin = oldSkin;
                GUI.enabled = oldEnabled;
                GUI.depth = oldDepth;
                GUI.color = oldColor;
            }
        }
        internal bool TryPresentSkillsForFixture(CompanionHumanoid expected)
        {
            // Fails unless the given companion is the open panel's companion, is remotely
            // viewable, and no action or speech is pending.
            if (expected == null || !ReferenceEquals(expected, Panel) || !expected.CanViewRemotely() ||
                requestedAction != null || !string.IsNullOrEmpty(requestedSpeech))
                return false;
            // Asks for tab 1 with the skills view expanded, and cancels any pending toggle that
            // would collapse it again.
            requestedTab = 1;
            skillUiExpanded = true;
            requestedSkillUiToggle = false;
            return true;
        }
        void ResetSkillUi()
        {
            skillUiCache.Clear();
            skillUiBody = null;
            nextSkillUiRefresh = 0f;
            skillUiExpanded = requestedSkillUiToggle = false;
        }
        void TickSkillsUi()
        {
            // A pending toggle flips the expanded state once and is then consumed.
            if (requestedSkillUiToggle) { requestedSkillUiToggle = false; skillUiExpanded = !skillUiExpanded; }
            CompanionHumanoid body = Panel;
            if (body == null) { skillUiCache.Clear(); skillUiBody = null; return; }
            // For the same companion the cache is refreshed at most every 0.5 s.
            if (ReferenceEquals(body, skillUiBody) && Time.unscaledTime < nextSkillUiRefresh) return;
            skillUiBody = body;
            nextSkillUiRefresh = Time.unscaledTime + 0.5f;
            // The cache is cleared before reading, so any early return leaves it empty rather than
            // stale.
            skillUiCache.Clear();
            try
            {
                if (!body.CanViewRemotely() || body.SkillProgress == null || body.SkillProgress.Failed || ZNet.instance == null) return;
                ZNetView view = body.GetComponent<ZNetView>();
                // Levels are read only on the peer that owns the companion's ZDO.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                ZDO zdo = view.GetZDO();
                // Owner, world UID and id are captured before reading, so they can be compared
                // afterwards.
                long owner = zdo.GetOwner();
                long worldUid = ZNet.instance.GetWorldUID();
                string persistentId = zdo.GetString("lc_id", "");
                SkillLevelsSnapshot levels;
                string ignored;
                // After reading, the companion, panel, ZDO, owner, world and id are checked again.
                // Levels are published only if none of them changed during the read.
                if (!body.SkillProgress.TryGetLevels(out levels, out ignored) || body.SkillProgress.Failed ||
                    !ReferenceEquals(body, Panel) || !view.IsValid() || !view.IsOwner() || !ReferenceEquals(view.GetZDO(), zdo) ||
                    zdo.GetOwner() != owner || ZNet.instance == null || ZNet.instance.GetWorldUID() != worldUid ||
                    zdo.GetString("lc_id", "") != persistentId || !body.CanViewRemotely()) return;
                // The snapshot is stored together with the world UID, the id and the time it was
                // read.
                skillUiCache.Publish(levels, worldUid, persistentId, Time.unscaledTime);
            }
            catch { skillUiCache.Clear(); }
        }
    }
}
