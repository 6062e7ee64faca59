/*
 * Runs the companion mod's startup and its per-frame host loop. Awake checks the game version,
 * binds the settings, registers translation defaults and installs Harmony patches. It checks each
 * native method it patches by its exact signature and undoes all of this instance's patches if any
 * check fails. The patches hold back player input, camera, cursor and menu while a companion
 * panel, remote pointer or remote talk box is open. They also keep a saved companion's health from
 * being reset, and add a companion prefab, built from the game's player prefab, to ZNetScene.
 * Update pumps runtime services, registers console commands once the terminal is ready, and closes
 * the panel when its conditions fail.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Altarex.Valheim.LivingCompanion.Dialogue;
using Altarex.Valheim.LivingCompanion.Knowledge;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    [BepInPlugin("altarex.valheim.livingcompanion", "Living Companion", "0.3.4")]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Set first: the static patch RegisterPrefab logs through Instance.Logger, so it must
            // not be null by the time ZNetScene.Awake fires.
            Instance = this;
            // Installed before the version gate, so it runs even when the companion is then
            // disabled.
            CompanionPrefabGuard.Install(Logger);
            // On an unlisted version, setting enabled to false stops Update, and the return skips
            // every setting, translation and patch below.
            if (!Altarex.Valheim.LivingCompanion.Core.GameCompatibility.IsAuditedVersion(Version.CurrentVersion.ToString()))
            {
                Logger.LogError("Unsupported game version " + Version.CurrentVersion.ToString() + "; companion disabled until its native members are audited.");
                enabled = false;
                return;
            }
            CompanionDiagnostics.Initialize(Config, Logger);
            PerfProbe.Initialize(Config);
            // A failure here is contained: it only logs a warning, and the rest of startup
            // continues with ActiveWorld off.
            try { ActiveWorldConfig.Initialize(Config); ActiveWorldKeepAlive.Initialize(Logger); }
            catch (Exception e) { Logger.LogWarning("ActiveWorld could not be initialised; the feature stays off: " + e.GetType().Name + " " + e.Message); }
            CompanionLocalization.Initialize(Config, Logger);
            Dialogue.LanguageModuleHost.Initialize(Config, Logger);
            // The give-phrase parser gets item recognition from ItemHandoverAdapter through this
            // delegate.
            Core.GivePhraseParser.KnownItemPhrase = ItemHandoverAdapter.IsKnownItemPhrase;
            // Forced off here; no config entry is read for it.
            Core.BossStandGate.Enabled = false;
            CompanionReports.Initialize(Config);
            CompanionRemarks.Initialize(Config);
            CompanionTalkTranslationDefaults.Register();
            CookingEnabled = Config.Bind("Cooking", "Enabled", false, "Enable autonomous stock-rack cooking; explicit campaign autonomy is still required.");
            // The lambda reads CookingEnabled.Value on each call, so a later change to the config
            // entry is seen without binding again.
            CookingCampaignRegistration.EnablePolicy = () => CookingEnabled.Value;
            var stationRecipeCraft = Config.Bind("Economy", "StationRecipeCraft", false, "Enable explicit recipe crafting at loaded stock stations with native level, roof, fire, rights and inventory checks; unverified in game.");
            // The value is copied once here; the SettingChanged handler below keeps the static
            // flag in step when the entry changes at runtime.
            CompanionEconomy.StationCraftRuntimeEnabled = stationRecipeCraft.Value;
            stationRecipeCraft.SettingChanged += (_, __) => CompanionEconomy.StationCraftRuntimeEnabled = stationRecipeCraft.Value;
            BrewingRuntimePolicy.Bind(Config);
            BaseKeepingSettings.Initialize(Config); StationProcessingSettings.Initialize(Config); DungeonSafetySettings.Initialize(Config); ResourceOreSettings.Initialize(Config); TradeSettings.Initialize(Config); MapMarkerSettings.Initialize(Config); ExplorationConfig.Initialize(Config); TreeSafetySettings.Initialize(Config); YieldPrioritySettings.Initialize(Config); LongTripConfig.Initialize(Config); BedSleepSettings.Initialize(Config); SoulSettings.Initialize(Config); BedSleepDialogue.UsePointCommand(); ShipPassengerSettings.Initialize(Config); CompanionSettings.Initialize(Config); SitSettings.Initialize(Config); MovementSettings.Initialize(Config); GatherLimitSettings.Initialize(Config); CharcoalSettings.Initialize(Config); CampSettings.Initialize(Config); ChestSortSettings.Initialize(Config); CombatSettings.Initialize(Config); HuntSettings.Initialize(Config); FarmSettings.Initialize(Config); TerraformSettings.Initialize(Config); TerraformSoilPreparer.Install(); FishingSettings.Initialize(Config); StructureGuard.Initialize(Config);
            UITranslationDefaults.Register();
            UiAdditionsTranslationDefaults.Register();
            DeathTranslationDefaults.Register();
            LanguageModuleTranslationDefaults.Register();
            SurveyTranslationDefaults.Register();
            PingTranslationDefaults.Register();
            SourceMemoryTranslationDefaults.Register();
            ChainTranslationDefaults.Register();
            HaulTranslationDefaults.Register();
            GatherLimitTranslationDefaults.Register();
            ChestSortTranslationDefaults.Register(); WorkApproachTranslationDefaults.Register(); YieldPriorityTranslationDefaults.Register(); GoalLoopTranslationDefaults.Register(); LongTripTranslationDefaults.Register(); FarmTranslationDefaults.Register(); TerraformTranslationDefaults.Register(); FishingTranslationDefaults.Register(); HusbandryTranslationDefaults.Register(); InventoryGiveTranslationDefaults.Register(); RoutineTranslationDefaults.Register(); ArchitectTranslationDefaults.Register(); RoleReturnTranslationDefaults.Register(); PortalFollowTranslationDefaults.Register(); ShipPassengerTranslationDefaults.Register(); ObstacleTranslationDefaults.Register(); RepairTranslationDefaults.Register(); GearTranslationDefaults.Register(); CrossbowTranslationDefaults.Register(); SmelterTranslationDefaults.Register(); StationProcessingTranslationDefaults.Register(); TradeTranslationDefaults.Register(); CharcoalTranslationDefaults.Register(); BrewingTranslationDefaults.Register(); StationTranslationDefaults.Register(); StationCraftRuntimeTranslationDefaults.Register(); DoorTranslationDefaults.Register(); ReportsTranslationDefaults.Register(); CommanderTranslationDefaults.Register(); KnowledgeTranslationDefaults.Register(); PermissionsTranslationDefaults.Register(); StructureTranslationDefaults.Register(); ActiveWorldTranslationDefaults.Register(); ExplorationTranslationDefaults.Register(); HuntBossTranslationDefaults.Register(); DungeonTranslationDefaults.Register(); ReadinessTranslationDefaults.Register(); CampaignTranslationDefaults.Register(); UiShellTranslationDefaults.Register(); MapMarkerTranslationDefaults.Register(); SitTranslationDefaults.Register(); TreeSafetyTranslationDefaults.Register(); MovementTranslationDefaults.Register(); PointCommandTranslationDefaults.Register(); PointCommandSettings.Initialize(Config); RemoteTalkTranslationDefaults.Register(); RemoteTalkSettings.Initialize(Config); BedSleepTranslationDefaults.Register(); AutoWorkTranslationDefaults.Register(); AutoWorkSettings.Initialize(Config, Logger); BringMeSettings.Initialize(Config); PluginTextTranslationDefaults.Register(); CoreRootTranslationDefaults.Register(); InlineTextTranslationDefaults.Register();
            // Comes after every translation Register call above, so anything it writes is produced
            // after all of them have registered.
            CompanionLocalization.SaveTemplatesOnce();
            GameKnowledgeProvider.Initialize(Logger);
            // DungeonGraveRoute.For is passed as a method group, so the death recovery runner
            // calls it for interior routes when it needs one.
            DeathRecoveryRunner.RegisterInteriorRoutes(DungeonGraveRoute.For);
            // Uses the same ID as the plugin GUID; UnpatchSelf below removes only patches made
            // through this instance.
            harmony = new Harmony("altarex.valheim.livingcompanion");
            // Everything up to the catch is all or nothing. Any throw, from an Install call or a
            // signature check, leads to UnpatchSelf, which also removes the patches made by the
            // Install calls that already succeeded.
            try
            {
                CompanionArmor.Install(harmony);
                CompanionUnloadPersistence.Install(harmony, Logger);
                NetworkPark.Install(harmony);
                CompanionEvasion.Install(harmony);
                EnemyStrikeSignals.Install(harmony);
                CompanionSkills.Install(harmony);
                CompanionSkillHitObservation.Install(harmony);
                NativeStaminaPricing.Install(harmony);
                // DeclaredMethod with Type.EmptyTypes matches only the parameterless overload
                // declared on Character itself. A null result or a non-void return type makes the
                // next line throw instead of patching the wrong member.
                var setupMaxHealth = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.SetupMaxHealth), Type.EmptyTypes);
                if (setupMaxHealth == null || setupMaxHealth.ReturnType != typeof(void)) throw new InvalidOperationException("Saved companion health lifecycle boundary changed.");
                // The prefix returns false to skip SetupMaxHealth for a companion whose saved
                // health is valid.
                harmony.Patch(setupMaxHealth, prefix: new HarmonyMethod(typeof(Plugin), nameof(PreserveSavedCompanionHealth)));
                // A prefix, so the companion prefab is in m_prefabs before ZNetScene.Awake runs
                // its own body over that list.
                harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Awake)), prefix: new HarmonyMethod(typeof(Plugin), nameof(RegisterPrefab)));
                // A postfix, so the original still runs, but its result is forced to false while
                // the companion input scope is active.
                harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.TakeInput)), postfix: new HarmonyMethod(typeof(Plugin), nameof(PauseInput)));
                var cursor = AccessTools.DeclaredMethod(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture), Type.EmptyTypes);
                var camera = AccessTools.DeclaredMethod(typeof(GameCamera), nameof(GameCamera.UpdateCamera), new[] { typeof(float) });
                var menu = AccessTools.DeclaredMethod(typeof(Menu), nameof(Menu.Update), Type.EmptyTypes);
                var input = AccessTools.DeclaredMethod(typeof(PlayerController), nameof(PlayerController.TakeInput), new[] { typeof(bool) });
                // All four targets must exist with the listed parameters and return types, or
                // nothing is patched and the catch rolls back.
                if (cursor == null || cursor.ReturnType != typeof(void) || camera == null || camera.ReturnType != typeof(void) || menu == null || menu.ReturnType != typeof(void) || input == null || input.ReturnType != typeof(bool)) throw new InvalidOperationException("Dialogue input/camera boundary changed.");
                harmony.Patch(cursor, prefix: new HarmonyMethod(typeof(Plugin), nameof(DialogueMouseCapture)));
                harmony.Patch(camera, prefix: new HarmonyMethod(typeof(Plugin), nameof(DialogueCameraUpdate)));
                harmony.Patch(menu, prefix: new HarmonyMethod(typeof(Plugin), nameof(DialogueMenuUpdate)));
                harmony.Patch(input, prefix: new HarmonyMethod(typeof(Plugin), nameof(DialogueControllerInput)));
            }
            catch (Exception e)
            {
                harmony.UnpatchSelf();
                Logger.LogError("Native companion API validation failed; plugin disabled without partial patches: " + e);
                enabled = false;
                return;
            }
            // These three installs run only once the checked block has succeeded.
            ChestLabelKeys.Install(harmony);
            RemoteTalkInputBlock.Install(harmony);
            CompanionAimAssist.Install(harmony);
            Logger.LogInfo("Living Companion 0.3.4: fixed-area cold gathering, bounded loaded-area search and native axe/pickaxe harvesting; exact task/filter receipts, selected inventory and loaded NPC map pin. Singleplayer prototype; full specification is not complete.");
        }

        /// <summary>
        /// True while a panel is open, the remote pointer is active or the remote talk box is open;
        /// the input, controller and menu patches key off this.
        /// </summary>
        private static bool CompanionInputScope => Panel != null || remotePointerActive || RemoteTalkBoxOpen;

        /// <summary>
        /// Harmony prefix: returning true lets SetupMaxHealth run, and false skips it. It skips
        /// only for an owned, valid companion with lc_schema 1, a non-empty lc_survival_v1 array,
        /// and finite health in the range 0 to max with max above 0. For example, health 80 of 100
        /// returns false and keeps 80. Health 120 of 100, or a schema of 0, returns true, and the
        /// game's setup runs.
        /// </summary>
        private static bool PreserveSavedCompanionHealth(Character __instance)
        {
            var humanoid = __instance as CompanionHumanoid;
            if (humanoid == null) return true;
            var view = humanoid.GetComponent<ZNetView>();
            // Only the owner of the network object skips the setup; on other peers, or with an
            // invalid view, the original always runs.
            if (view == null || !view.IsValid() || !view.IsOwner()) return true;
            var zdo = view.GetZDO();
            var saved = zdo.GetByteArray("lc_survival_v1", null);
            float health = humanoid.GetHealth(), maximum = humanoid.GetMaxHealth();
            return zdo.GetInt("lc_schema", 0) != 1 || saved == null || saved.Length == 0
                || !SurvivalRules.Finite(health) || !SurvivalRules.Finite(maximum) || health < 0f || maximum <= 0f || health > maximum;
        }

        private static void PauseInput(ref bool __result) { if (CompanionInputScope) __result = false; }

        /// <summary>
        /// Affects only the local player's controller: it reports no input and skips the original.
        /// Other controllers, or a closed scope, fall through to the game.
        /// </summary>
        private static bool DialogueControllerInput(PlayerController __instance, ref bool __result)
        {
            if (!CompanionInputScope || __instance.GetComponent<Player>() != Player.m_localPlayer) return true;
            __result = false; return false;
        }

        /// <summary>
        /// Unlocks and shows the cursor; called every frame while the panel is open, so the game
        /// cannot lock it again.
        /// </summary>
        private static void ReleaseDialogueCursor()
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        /// <summary>
        /// Keyed on the panel or the remote pointer only, not on the remote talk box, so the talk
        /// box alone leaves mouse capture to the game.
        /// </summary>
        private static bool DialogueMouseCapture() { if (Panel == null && !remotePointerActive) return true; ReleaseDialogueCursor(); return false; }
        /// <summary>
        /// Returning false skips the camera update, so the camera stays still while a panel or the
        /// remote pointer is active.
        /// </summary>
        private static bool DialogueCameraUpdate() => Panel == null && !remotePointerActive;
        /// <summary>
        /// Menu.Update is also skipped on the frame stored in dialogueClosedFrame, not only while
        /// the scope is active.
        /// </summary>
        private static bool DialogueMenuUpdate() => !CompanionInputScope && Time.frameCount != dialogueClosedFrame;

        /// <summary>
        /// The prefab is built only once, while Prefab is null. Every later ZNetScene.Awake only
        /// removes the placeholder and adds the existing prefab again. Any exception is logged and
        /// leaves Prefab as it was, so a failed build is tried again on the next scene Awake.
        /// </summary>
        private static void RegisterPrefab(ZNetScene __instance)
        {
            try
            {
                if (Prefab == null)
                {
                    // The donor is the first registered prefab with a Player component; if there
                    // is none, the build is abandoned.
                    var donor = __instance.m_prefabs.FirstOrDefault(p => p != null && p.GetComponent<Player>() != null);
                    if (donor == null) throw new InvalidOperationException("Player donor unavailable.");
                    // The storage parent is inactive and kept across scene loads. A clone made
                    // under it stays inactive in the hierarchy, so its components' Awake does not
                    // run yet.
                    var storage = new GameObject("LivingCompanionPrefabStorage"); storage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(storage);
                    var root = UnityEngine.Object.Instantiate(donor, storage.transform); root.name = PrefabName;
                    // Serialized settings are copied from the cloned Player into the new component
                    // while the Player component still exists; it is destroyed below.
                    Player realPlayer = root.GetComponent<Player>(); var companion = root.AddComponent<CompanionHumanoid>(); CopyConfiguration(realPlayer, companion);
                    // Stamina, swim and skill templates are required and throw; missing dodge
                    // metadata on the next lines only logs a warning.
                    if (!NativeStaminaPricing.ConfigureNativeTemplate(realPlayer)) throw new InvalidOperationException("Actual donor encumbered stamina drain unavailable.");
                    if (!CompanionSwimPhysiology.ConfigureNativeTemplate(realPlayer)) throw new InvalidOperationException(CompanionSwimPhysiology.TemplateReason);
                    if (!CompanionSkills.ConfigureNativeTemplate(realPlayer)) throw new InvalidOperationException(CompanionSkills.TemplateReason);
                    if (!CompanionEvasion.ConfigureNativeTemplate(realPlayer)) Instance.Logger.LogWarning("Native dodge metadata unavailable: " + CompanionEvasion.MetadataReason);
                    // Removes every MonoBehaviour except the six listed kinds, including the donor
                    // Player component itself.
                    foreach (var c in root.GetComponents<MonoBehaviour>()) if (!(c is CompanionHumanoid) && !(c is ZNetView) && !(c is ZSyncTransform) && !(c is ZSyncAnimation) && !(c is VisEquipment) && !(c is FootStep)) UnityEngine.Object.DestroyImmediate(c);
                    // A regen time of float.MaxValue, with faction Players and the base health
                    // from CompanionSurvival.
                    companion.m_name = PluginText.T("map.companion"); companion.m_faction = Character.Faction.Players; companion.m_health = CompanionSurvival.BaseHealth; companion.m_regenAllHPTime = float.MaxValue;
                    // Empty arrays so the companion spawns with no default or random gear.
                    companion.m_defaultItems = Array.Empty<GameObject>(); companion.m_randomWeapon = Array.Empty<GameObject>(); companion.m_randomArmor = Array.Empty<GameObject>(); companion.m_randomShield = Array.Empty<GameObject>();
                    companion.m_randomSets = Array.Empty<Humanoid.ItemSet>(); companion.m_randomItems = Array.Empty<Humanoid.RandomItem>();
                    // Persistent, so the object is saved with the world, and sent with Prioritized
                    // type.
                    var view = root.GetComponent<ZNetView>(); view.m_persistent = true; view.m_type = ZDO.ObjectType.Prioritized;
                    root.GetComponent<ZSyncTransform>().m_characterParentSync = false;
                    root.AddComponent<CompanionAI>(); root.AddComponent<CompanionMap>(); root.AddComponent<CompanionForaging>(); root.AddComponent<CompanionHarvesting>(); root.AddComponent<CompanionEconomy>();
                    root.AddComponent<CompanionTrade>(); root.AddComponent<CompanionTradeTrip>(); root.AddComponent<CompanionHaul>(); root.AddComponent<CompanionLogistics>(); root.AddComponent<CompanionChestSort>(); root.AddComponent<CompanionGoalLoop>(); root.AddComponent<CompanionLongTrip>(); root.AddComponent<CompanionFarm>(); root.AddComponent<CompanionTerraform>(); root.AddComponent<CompanionSilverDowsing>(); root.AddComponent<CompanionFishing>(); root.AddComponent<CompanionHusbandry>(); root.AddComponent<CompanionRepair>(); root.AddComponent<CompanionSmelter>(); root.AddComponent<CompanionCharcoal>(); root.AddComponent<CompanionStationBuilder>(); root.AddComponent<CompanionSmeltChain>(); root.AddComponent<ProgressionDriver>(); root.AddComponent<CompanionCampaign>(); root.AddComponent<CompanionDialogue>(); root.AddComponent<CompanionBuilding>(); root.AddComponent<CompanionStructureCare>(); root.AddComponent<CompanionScout>(); root.AddComponent<CompanionSourceMemory>(); root.AddComponent<CompanionDeathWatch>(); root.AddComponent<CompanionPortalFollow>(); root.AddComponent<CompanionPortalBuilder>(); root.AddComponent<CompanionReports>(); root.AddComponent<CompanionRemarks>();
                    // Checked after stripping, so a missing rigidbody, collider, animation sync,
                    // Visual child, anim event or eye throws before Prefab is assigned.
                    if (root.GetComponent<Rigidbody>() == null || root.GetComponent<CapsuleCollider>() == null || root.GetComponent<ZSyncAnimation>() == null || root.transform.Find("Visual") == null || root.GetComponentInChildren<Animator>(true)?.GetComponent<CharacterAnimEvent>() == null || companion.m_eye == null) throw new InvalidOperationException("Human donor physics/animation/eye dependencies failed.");
                    Prefab = root;
                    Instance.Logger.LogInfo("Registered inactive human companion prefab; root components: " + string.Join(",", root.GetComponents<Component>().Select(c => c.GetType().Name)));
                }
                // The Contains check keeps the prefab from being added twice when ZNetScene.Awake
                // runs again.
                CompanionPrefabGuard.RemovePlaceholder(__instance.m_prefabs);
                if (!__instance.m_prefabs.Contains(Prefab)) __instance.m_prefabs.Add(Prefab);
            }
            catch (Exception e) { Instance.Logger.LogError("Companion prefab unavailable: " + e); }
        }

        /// <summary>
        /// Walks from Humanoid up through its base types and stops before MonoBehaviour; fields
        /// declared on Player itself are not included. Per level, it copies non-readonly instance
        /// fields that are public or carry SerializeField. Values are assigned as they are, so
        /// reference-type fields end up pointing to the same objects as the source.
        /// </summary>
        private static void CopyConfiguration(Player source, CompanionHumanoid destination)
        {
            for (Type t = typeof(Humanoid); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && (field.IsPublic || field.GetCustomAttribute<SerializeField>() != null)) field.SetValue(destination, field.GetValue(source));
        }

        private void Update()
        {
            // All pumps share one try, so an exception stops the rest of them for that frame. The
            // warning is limited to once per 30 seconds of unscaled time. The language refresh
            // runs at most once per unscaled second.
            try { TickRemoteAccess(); TickPointCommand(); TickRemoteTalk(); TickPingFollow(); ActiveWorldKeepAlive.Pump(); SoulRespawnService.Pump(); LanguageModuleHost.Pump(); RemoteTalkRuntime.Pump(); RemoteAlertHub.Pump(); if (Time.unscaledTime >= nextLanguageRefresh) { nextLanguageRefresh = Time.unscaledTime + 1f; CompanionLocalization.RefreshGameLanguage(); } }
            catch (Exception e) { if (Time.unscaledTime >= nextUpdateFaultLog) { nextUpdateFaultLog = Time.unscaledTime + 30f; Logger.LogWarning("Per-frame pump failed, panel checks continue: " + e.GetType().Name + " " + e.Message); } }
            // Reads Terminal's static m_terminalInitialized field by reflection. If the field is
            // missing or false, nothing is registered, and the check repeats next frame until
            // commandReady is set.
            if (!commandReady && AccessTools.Field(typeof(Terminal), "m_terminalInitialized")?.GetValue(null) is bool terminalInitialized && terminalInitialized)
            {
                new Terminal.ConsoleCommand("lc_spawn", "Spawn one empty companion for your player in a singleplayer test world", args => Spawn(args)); new Terminal.ConsoleCommand("lc_reload_language", "Reload the companion language config and custom translation JSON", args => { Config.Reload(); CompanionLocalization.Reload(); args.Context.AddString("Living Companion language: " + CompanionLocalization.CurrentLanguage); });
                // With no argument the action is status. config passes null to the runtime switch,
                // and any other unknown word prints usage and returns without printing status.
                new Terminal.ConsoleCommand("lc_debug", "lc_debug [on|off|config|status] - bounded NPC diagnostics, runtime switch does not edit config", args => { var action = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status"; if (action == "on") CompanionDiagnostics.SetRuntimeEnabled(true); else if (action == "off") CompanionDiagnostics.SetRuntimeEnabled(false); else if (action == "config") CompanionDiagnostics.SetRuntimeEnabled(null); else if (action != "status") { args.Context.AddString("Usage: lc_debug on|off|config|status"); return; } args.Context.AddString(CompanionDiagnostics.Status); });
                new Terminal.ConsoleCommand("lc_dump", "Print the bounded recent NPC diagnostic events", args => { foreach (var line in CompanionDiagnostics.Dump()) args.Context.AddString(line); });
                // With no argument, status is passed to PerfProbe.RunCommand, and each returned
                // line is printed.
                new Terminal.ConsoleCommand("lc_perf", "lc_perf [on|off|config|reset|status] - NPC time budget summary (avg/p95/max ms per category, throttle level); runtime switch does not edit config", args => { foreach (var line in PerfProbe.RunCommand(args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status")) args.Context.AddString(line); });
                new Terminal.ConsoleCommand("lc_bed", "lc_bed [status|release|sleep|wake] - the companion's claimed bed; release gives the bed(s) within 8 m of you back so you can claim them; sleep/wake order it to bed or up", args => { BedConsole.Run(args); });
                new Terminal.ConsoleCommand("lc_sit", "lc_sit [status] - what the sitting behaviour (rest by a fire, waiting beside a seat, polite stand-up) of the companions near you is doing; read only", args => { SitConsole.Run(args); });
                CompanionCommanders.RegisterConsole();
                ActiveWorldConsole.Register(); RemoteTalkConsole.Register(); FishingConsole.Register(); SoulConsole.Register(); AutoWorkConsole.Register(); HusbandryConsole.EnsureRegistered();
                // Set only after every command and console above has registered, so registration
                // happens once per plugin instance.
                commandReady = true;
            }
            // ReferenceEquals sees a panel reference that is still held even after Unity destroyed
            // the object; the overloaded == on the next line treats that destroyed object as null
            // and closes it.
            if (!ReferenceEquals(Panel, null))
            {
                if (Panel == null || Panel.IsDead()) { ClosePanel(); return; }
                ReleaseDialogueCursor(); Player player = Player.m_localPlayer;
                // Closes when focus is lost, Escape is pressed, the player is missing or dead, or
                // the view is invalid or not owned. It also closes when the player is not the
                // panel's commander, when ZNet is missing or any peer is connected, or, unless the
                // panel is remote, when they are more than 3.5 m apart.
                if (!Application.isFocused || Input.GetKeyDown(KeyCode.Escape) || player == null || player.IsDead() || !Panel.GetComponent<ZNetView>().IsValid() || !Panel.GetComponent<ZNetView>().IsOwner() || player.GetPlayerID() != Panel.Commander || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 || (!RemotePanel && Vector3.Distance(Panel.transform.position, player.transform.position) > 3.5f)) ClosePanel();
            }
            // Runs every frame unless the destroyed-panel branch above returned early.
            TickConversationUi();
        }
    }
}
