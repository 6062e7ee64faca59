/*
 * Holds the shared and per-window state of the Plugin partial class and the few helpers that sit
 * beside it. Static fields carry what other classes reach without an instance: the plugin itself,
 * the companion template, the companion whose panel is open, and the remote and wheel flags.
 * Instance fields keep the conversation window, the HUD plate, the point wheel, the economy and
 * building tabs, and the live resource picker alive between IMGUI frames. UiRects copies a core
 * UiPanelLayout into Unity Rects for drawing. The two console handlers forward to spawning and to
 * a reload of config and language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using static Chat;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Item names offered for gathering; the default gatherSelected value, "Flint", is one of
        /// these six.
        /// </summary>
        private static readonly string[] GatherChoices = new[]
            { "Raspberry", "Stone", "Flint", "Wood", "Ooze", "Dandelion" };
        /// <summary>
        /// Item names offered for harvesting; the default harvestSelected value, "Wood", is the
        /// first of these three.
        /// </summary>
        private static readonly string[] HarvestChoices = new[]
            { "Wood", "CopperOre", "IronScrap" };
        /// <summary>
        /// Static, so code without a Plugin reference can reach the single running plugin through
        /// it.
        /// </summary>
        internal static Plugin Instance;
        internal static ConfigEntry<bool> CookingEnabled;
        /// <summary>
        /// The companion prefab's name; its stable hash is what saved companions are matched by, so
        /// it must equal the placeholder name in CompanionPrefabGuard.
        /// </summary>
        internal const string PrefabName = "Altarex_LivingCompanion_v1";
        /// <summary>The inactive companion template built on the first ZNetScene.Awake.</summary>
        internal static GameObject Prefab;
        private Harmony harmony;
        /// <summary>The companion whose conversation window is open, or null.</summary>
        internal static CompanionHumanoid Panel;
        /// <summary>True while the open window talks to a companion that is not beside the player.</summary>
        internal static bool RemotePanel;
        internal static bool RemoteTalkBoxOpen;
        private static bool remotePointerActive;
        private static bool pointWheelOpen;
        /// <summary>Under BepInEx/config; holds the window position and size between sessions.</summary>
        private const string UiStateFile = "altarex.valheim.livingcompanion.window.txt";
        /// <summary>How many item names a listing shows before it says "(+N)".</summary>
        private const int EconomyListedNames = 5;
        /// <summary>
        /// Static, so the last computed window layout stays readable outside the instance that drew
        /// it.
        /// </summary>
        internal static UiPanelLayout LastUiLayout;
        /// <summary>The HUD plate hangs this far above the companion's feet, over its head.</summary>
        private const float HudHeadHeight = 2.2f;
        /// <summary>Measures a line's height: a capital with an accent and a descender, Latin and Cyrillic.</summary>
        private const string HudSample = "ÁgЙу";
        /// <summary>
        /// Static companion to LastUiLayout that keeps the scale the window was last laid out with.
        /// </summary>
        internal static float LastUiScale;
        private float nextLanguageRefresh;
        private float nextUpdateFaultLog;
        private bool commandReady;
        private CursorLockMode previousLock;
        private bool previousCursor;
        private ConversationPresentation talkView;
        private DialogueWindowTheme talkTheme;
        private DialogueWindowTheme quickTheme;
        private GUIStyle quickButton;
        private GUIStyle measureStyle;
        private UiTextMeasure measureDelegate;
        private GUIStyle skillNameStyle;
        private GUIStyle skillHintStyle;
        private GUIStyle wheelChip;
        private GUIStyle wheelChipSelected;
        private GUIStyle wheelCentreText;
        private GUIStyle wheelSmall;
        private GUIStyle wheelTitle;
        private int dialogueTab;
        private int replySerial;
        private int suggestionIndex;
        private int uiDrawFailures;
        private int uiProbeUsed;
        private Vector2 detailScroll;
        private Vector2 historyScroll;
        private Vector2 statusScroll;
        private bool focusMessage;
        private bool showCompleteReply;
        private bool gatherWithTool;
        private bool liveChoicesOpen;
        private bool liveReady;
        private NativeResourceIndex liveIndex;
        private float nextLiveRefresh;
        private bool economyDetails;
        private bool buildingDetails;
        private bool economyMaterialsMore;
        private bool economyCraftChoices;
        private int economyCraftPage;
        private int economyCraftPageStep;
        private float economyCraftListAt;
        private CompanionHumanoid economyCraftListBody;
        private bool economyGrantTakeAny;
        private bool economyGrantDepositAny;
        private bool economyGrantFuelBars;
        private bool economyGrantFarm;
        private bool economyGrantFeed;
        private CompanionHumanoid economyObservedBody;
        private EconomyState economyObservedState;
        private float economyNextRead;
        private ItemDrop.ItemData selectedPlayerItem;
        private ItemDrop.ItemData selectedCompanionItem;
        private ItemDrop.ItemData giveSelection;
        private ItemDrop.ItemData takeSelection;
        private ItemDrop.ItemData gridHover;
        private Func<string> requestedAction;
        private CompanionHumanoid requestedBody;
        private string requestedCompleteReply;
        private bool requestedSafeControl;
        private bool requestedRemoteControl;
        private bool requestedReadOnly;
        private bool requestedReplyToggle;
        private bool requestedLiveToggle;
        private bool requestedQuickToggle;
        private bool requestedSkillUiToggle;
        private bool requestedEconomyToggle;
        private bool requestedBuildingToggle;
        private bool requestedRemoteOpen;
        private bool economyMaterialsMoreRequested;
        private bool economyCraftToggleRequested;
        private CompanionHumanoid permissionsBody;
        private PermissionsSnapshot permissionsCache;
        private bool permissionsFailed;
        private float nextPermissionsRefresh;
        private CompanionHumanoid skillUiBody;
        private bool skillUiExpanded;
        private float nextSkillUiRefresh;
        private float nextCompanionScan;
        private float nextCampaignRefresh;
        private float nextNotesRefresh;
        private float nextShellRefresh;
        private ConfigEntry<bool> pingFollowConfig;
        private CompanionHumanoid hudCompanion;
        private float hudAlpha;
        private float hudDistance;
        private float hudHealth;
        private float hudStamina;
        private float hudScreenX;
        private float hudScreenY;
        private UiHudLayout hudLayout;
        private float nextHudFacts;
        private ConfigEntry<bool> uiHudConfig;
        private ConfigEntry<bool> uiHudMigration;
        private ConfigEntry<float> uiScaleConfig;
        private UiRects uiLayout;
        private UiRects uiTabLayout;
        private int uiLayoutW;
        private int uiLayoutH;
        private float uiLayoutScale;
        private UiMetrics uiMetrics;
        private Rect uiContentRect;
        private bool uiDragging;
        private Vector2 uiDragGrab;
        private CompanionHumanoid uiFadeBody;
        private float uiOpenedAt;
        private bool uiStateLoaded;
        private bool uiStateDirty;
        private float uiStateSaveAt;
        private UiStatusModel uiStatus;
        private UiCampaignView uiCampaign;
        private UiNotesView uiNotes;
        private bool uiNotesLoading;
        private bool uiNear;
        private bool uiControl;
        private bool uiRemoteView;
        private GUIContent[] uiTabContents;
        private string[] uiTabLabels;
        private GUIContent[] uiQuickContents;
        private GUIContent[] uiStanceContents;
        private PointWheelGui wheelGui;
        private bool wheelFromInteract;
        private float wheelOpenedAt;
        private Vector2 wheelCentre;
        private Vector2 lastMouse;
        private bool wheelStickActive;
        private WheelFacts wheelFacts;
        private PointAim wheelAim;
        private PointDecision? wheelContext;
        private WheelHit wheelSelected;
        /// <summary>
        /// Starts at -1, below every Unity frame count because those begin at 0, so no real frame
        /// can match it before a value is stored.
        /// </summary>
        private static int dialogueClosedFrame = -1;
        /// <summary>
        /// Starts at -10 seconds, before any Time.time value, so it never looks like a hold that
        /// has just begun.
        /// </summary>
        internal static float PointInteractHoldAt = -10f;
        /// <summary>The companion a use tap asked to talk to; its panel opens on release, unless the hold opened the wheel.</summary>
        internal static CompanionHumanoid PanelOnRelease;
        /// <summary>
        /// The three ping collections are readonly and created once, so they are cleared and
        /// refilled rather than replaced.
        /// </summary>
        private readonly List<WorldTextInstance> pingBuffer = new List<WorldTextInstance>();
        private readonly List<WorldTextInstance> pingHandled =
            new List<WorldTextInstance>();
        /// <summary>
        /// Keyed by the WorldTextInstance object, so each ping keeps its own stored position.
        /// </summary>
        private readonly Dictionary<WorldTextInstance, Vector3> pingMarks =
            new Dictionary<WorldTextInstance, Vector3>();
        /// <summary>
        /// Starts 100 seconds before time zero, which makes the first ping order look long past.
        /// </summary>
        private float lastPingOrderAt = -100f;
        /// <summary>
        /// Starts far below frame 0, so no early frame can equal it.
        /// </summary>
        internal static int talkBoxClosedFrame = -1000;
        /// <summary>
        /// The opening text is a literal in this initializer and is not fetched through
        /// CompanionLocalization, so it stays in Russian whatever the language setting is.
        /// </summary>
        private string conversation = "Привет. Доступны сопровождение, защита, ограниченный сбор, хозяйство, планы настила и ограды, местная разведка и обмен картой. Права на расход вещей и строительство ты задаёшь отдельно. Рубка и добыча руды доступны по явному поручению и проверены в игре лишь частично; дома и дальняя автономность ещё разрабатываются.";
        private string economyAmount = "1";
        private string economyItem = "Wood";
        private readonly PointWheelSession wheel = new PointWheelSession();
        private string talkBoxText = "";
        private string talkBoxTarget = "";
        private string talkBoxNotice = "";
        private int talkBoxOpenedFrame = -10;
        private int talkBoxSubmitFrame = -1;
        private string gatherSelected = "Flint";
        private string gatherAmount = "20";
        private string gatherRadius = "32";
        private string takeSelectedAmount = "1";
        private string harvestSelected = "Wood";
        private string workTaskLine = "";
        private string harvestToolHint = "";
        private string chat = "";
        private string completeReply = "";
        private readonly Dictionary<ConversationUtterance, string> completeReplies =
            new Dictionary<ConversationUtterance, string>();
        private int requestedTab = -1;
        private string requestedSpeech = "";
        /// <summary>
        /// Default craft target; "Hammer" is the first entry of EconomyCrafts.
        /// </summary>
        private string economyCraft = "Hammer";
        private bool economyGrantTake = true;
        private bool economyGrantDeposit = true;
        private List<UiCraftPick> economyCraftList = new List<UiCraftPick>();
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive and independent of culture, so "Wood" and
        /// "wood" are two separate entries. The same holds for liveById and liveItems.
        /// </summary>
        private readonly Dictionary<string, int> economyCraftQuality =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private List<string> economyGrantList = new List<string>();
        private bool economyGrantFits = true;
        private string giveSelectedAmount = "1";
        private string permissionsLastReply = "";
        private readonly Core.SkillPresentation.SkillUiCache skillUiCache = new Core.SkillPresentation.SkillUiCache();
        private string uiCampaignHeadline = "";
        private string hudName = "";
        private string hudStatus = "";
        private float hudLayoutName = -1f;
        private float hudLayoutStatus = -1f;
        private string liveFilter = "";
        /// <summary>
        /// Starts as a one-character control string and not as an empty string, so it is unequal to
        /// liveFilter's empty start value.
        /// </summary>
        private string liveFilterApplied = "\u0001";
        /// <summary>
        /// Empty arrays and lists instead of null, so their lengths and loops can be read before
        /// any live scan has filled them.
        /// </summary>
        private string[] liveGatherIds = new string[0];
        private string[] liveHarvestIds = new string[0];
        private List<UiChoiceItem> liveGatherAll = new List<UiChoiceItem>();
        private List<UiChoiceItem> liveHarvestAll = new List<UiChoiceItem>();
        private readonly Dictionary<string, UiChoiceItem> liveById =
            new Dictionary<string, UiChoiceItem>(StringComparer.Ordinal);
        private readonly Dictionary<string, ItemDrop> liveItems =
            new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
        private string liveLanguage = "";
        private readonly Dictionary<UiNoteEntry, string> uiNotesMeta =
            new Dictionary<UiNoteEntry, string>();
        private string[] uiQuickGroupTitles = new string[0];
        private string[] uiQuickTexts = new string[0];
        private string[] uiQuickExamples = new string[0];
        private string uiQuickLanguage = "";
        /// <summary>
        /// The quick amount is kept as text and starts as the string form of 10.
        /// </summary>
        private string quickAmount = 10.ToString();
        private bool quickOpen = true;
        private string uiStanceLanguage = "";
        private string uiStanceLine = "";
        private float uiStanceLineAt = -1000f;
        private CombatStance uiStanceLineFor = (CombatStance)255;
        /// <summary>
        /// One shared zero-value bar, built once per type and not per window.
        /// </summary>
        private static readonly UiBar EmptyBar = UiStatusModel.MakeBar("", 0f, 0f, false);
        private UiWindowState uiState = new UiWindowState();
        private float uiLayoutFx = -9f;
        private float uiLayoutFy = -9f;
        private UiRoleButton[] uiRoles = new UiRoleButton[0];
        private string uiStatusTip = "";
        private string uiTipCode = "";
        private string uiTipFull = "";
        private string[] uiItemNames = new string[0];
        private string uiItemNamesLanguage = "";
        private string suggestionsFor = "";
        private List<UiSuggestion> suggestions = new List<UiSuggestion>();
        /// <summary>
        /// The tab count comes from UiTabModel.Count, so adding a tab to that model changes this
        /// navigator as well.
        /// </summary>
        private readonly UiNavigator uiNav = new UiNavigator(
            4, UiTabModel.Count);
        private string uiTabLanguage = "";
        private static readonly string[] EconomyMaterials = ChestRightGoods.Basic;
        /// <summary>
        /// Picker() runs once, when the Plugin type is initialised, and the result is stored as an
        /// array; later changes to that source are not reflected here.
        /// </summary>
        private static readonly string[] EconomyPickerMaterials =
            ChestRightGoods.Picker().ToArray();
        private static readonly string[] EconomyCrafts = new[]
            { "Hammer", "Club", "AxeStone" };
        private static readonly UiNoteGroup[] NoteOrder = new[]
        {
            UiNoteGroup.Did, UiNoteGroup.Dangers, UiNoteGroup.Resources,
            UiNoteGroup.Places, UiNoteGroup.Trouble, UiNoteGroup.Rules,
        };
        private static readonly string[] NoteGroupKeys = new[]
        {
            "ui.notes.group.did", "ui.notes.group.dangers",
            "ui.notes.group.resources", "ui.notes.group.places",
            "ui.notes.group.rules", "ui.notes.group.trouble",
        };
        private readonly Dictionary<string, FitEntry> fitCache =
            new Dictionary<string, FitEntry>();
        /// <summary>
        /// Mutable Unity-Rect copy of a core UiPanelLayout, so drawing code can pass its fields
        /// straight to GUI calls.
        /// </summary>
        internal sealed class UiRects
        {
            internal Rect Window, Header, DragHandle, HeaderTitle, Close, ScaleDown, ScaleUp, Status,
                StatusIdentity, StatusBars, StatusActivity,
                IdentityEyebrow, IdentityName, IdentityPack, IdentityIcons,
                ActivityEyebrow, ActivityHeadline, ActivityText,
                Roles, TabBar, Content, Input, InputField, InputSend;
            /// <summary>
            /// The arrays start empty instead of null, so a UiRects made with new and never filled
            /// by From can still be iterated safely.
            /// </summary>
            internal Rect[] BarRows = new Rect[0], RoleButtons = new Rect[0], Tabs = new Rect[0];
            internal float HeaderEyebrowY, HeaderEyebrowHeight, HeaderKeysY, HeaderKeysHeight;
            internal bool Compact;
            internal bool TabsNeedShortLabels;
            internal float LogicalWidth, LogicalHeight, Scale;

            /// <summary>
            /// Copies X, Y, Width and Height one to one; nothing is scaled or offset here.
            /// </summary>
            private static Rect R(UiRect r)
            {
                return new Rect(r.X, r.Y, r.Width, r.Height);
            }

            /// <summary>
            /// Copies every scalar rectangle and flag from the core layout, then rebuilds each
            /// array at the source's length. Example: a layout with three bar rows yields a
            /// three-element BarRows holding the same rectangles.
            /// </summary>
            internal static UiRects From(UiPanelLayout c)
            {
                UiRects u = new UiRects
                {
                    Window = R(c.Window),
                    Header = R(c.Header),
                    DragHandle = R(c.DragHandle),
                    Close = R(c.Close),
                    ScaleDown = R(c.ScaleDown),
                    ScaleUp = R(c.ScaleUp),
                    Status = R(c.Status),
                    StatusIdentity = R(c.StatusIdentity),
                    StatusBars = R(c.StatusBars),
                    StatusActivity = R(c.StatusActivity),
                    Roles = R(c.Roles),
                    TabBar = R(c.TabBar),
                    Content = R(c.Content),
                    Input = R(c.Input),
                    InputField = R(c.InputField),
                    InputSend = R(c.InputSend),
                    Compact = c.Compact,
                    TabsNeedShortLabels = c.TabsNeedShortLabels,
                    LogicalWidth = c.LogicalWidth,
                    LogicalHeight = c.LogicalHeight,
                    Scale = c.Scale,
                    HeaderTitle = R(c.HeaderTitle),
                    IdentityEyebrow = R(c.IdentityEyebrow),
                    IdentityName = R(c.IdentityName),
                    IdentityPack = R(c.IdentityPack),
                    IdentityIcons = R(c.IdentityIcons),
                    ActivityEyebrow = R(c.ActivityEyebrow),
                    ActivityHeadline = R(c.ActivityHeadline),
                    ActivityText = R(c.ActivityText),
                    HeaderEyebrowY = c.HeaderEyebrowY,
                    HeaderEyebrowHeight = c.HeaderEyebrowHeight,
                    HeaderKeysY = c.HeaderKeysY,
                    HeaderKeysHeight = c.HeaderKeysHeight,
                };
                // Each array is newly allocated, so writing to u.BarRows, u.RoleButtons or u.Tabs
                // never touches the layout's own arrays. A zero-length source array yields an
                // empty array here.
                u.BarRows = new Rect[c.BarRows.Length];
                for (int barIndex = 0; barIndex < u.BarRows.Length; barIndex++)
                    u.BarRows[barIndex] = R(c.BarRows[barIndex]);
                u.RoleButtons = new Rect[c.RoleButtons.Length];
                for (int i = 0; i < u.RoleButtons.Length; i++)
                    u.RoleButtons[i] = R(c.RoleButtons[i]);
                u.Tabs = new Rect[c.Tabs.Length];
                for (int j = 0; j < u.Tabs.Length; j++) u.Tabs[j] = R(c.Tabs[j]);
                return u;
            }
        }

        /// <summary>
        /// Cached result of fitting a text into a width, stored in fitCache under a string key.
        /// </summary>
        private sealed class FitEntry
        {
            internal float Width;
            // The source that was measured; if it differs the width must be measured again.
            internal string Source = "";
            internal string Result = "";
        }
        /// <summary>
        /// 96 is only the starting capacity; the list grows past it when more entries are added.
        /// </summary>
        internal static readonly List<UiProbeEntry> UiProbeEntries = new List<UiProbeEntry>(96);

        internal sealed class UiProbeEntry
        {
            internal string Name = "";
            internal string Text = "";
            internal Rect Rect;
            internal Vector2 Need;
            internal bool Wraps;
        }
        private static readonly GUIContent measureContent = new GUIContent();
        /// <summary>
        /// RoleKeys has four entries and RoleModes three, so the fourth key, ui.role.work, has no
        /// mode at the same index in this array.
        /// </summary>
        private static readonly string[] RoleKeys =
            { "ui.role.follow", "ui.role.stay", "ui.role.guard", "ui.role.work" };
        private static readonly CompanionMode[] RoleModes =
            { CompanionMode.Follow, CompanionMode.Stay, CompanionMode.Guard };

        /// <summary>
        /// Forwards the console arguments unchanged to Spawn.
        /// </summary>
        private void OnSpawnCommand(Terminal.ConsoleEventArgs args)
        {
            Spawn(args);
        }

        /// <summary>
        /// Reloads the BepInEx config from disk first and then the localization. The line it prints
        /// reports the language that is current after both reloads.
        /// </summary>
        private void OnReloadCommand(Terminal.ConsoleEventArgs args)
        {
            Config.Reload();
            CompanionLocalization.Reload();
            args.Context.AddString("Living Companion language: " + CompanionLocalization.CurrentLanguage);
        }
    }
}
