/*
 * Turns an accepted dialogue intent into a DialogueExecutionResult, and closes and draws the
 * conversation panel. Dispatch tries a commander route first, then a locality gate, then the
 * campaign adapter, and only then switches on the intent kind. Most kinds return straight from the
 * adapter, component or companion method they reach. The few kinds that pick a CompanionMode leave
 * the switch and meet in one shared Command call at the end. ClosePanel cancels any pending
 * language request on the open panel and then, however that goes, clears the panel state and gives
 * the cursor back. OnGUI draws the remote corner, the conversation window and the remote talk box
 * inside one UI performance probe.
 */
using System;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Altarex.Valheim.LivingCompanion.Dialogue;

namespace Altarex.Valheim.LivingCompanion
{
    public partial class Plugin
    {
        // Talking maps the accepted intent to existing, audited actions. No action here is inventive:
        // checks, consumption, removal, harvest, route and return remain in the resource/place modules.
        private static DialogueExecutionResult Dispatch(CompanionHumanoid body, DialogueIntent intent)
        {
            // Commander routing runs before the locality check below, so an intent it claims is
            // answered even when this companion cannot be controlled or interacted with locally. A
            // null result means the router declined, and dispatch goes on.
            DialogueExecutionResult? own = CompanionCommanders.Route(body, intent);
            if (own.HasValue) return own.Value;
            // Kinds the policy marks as safe control only need CanControlLocally; every other kind
            // needs CanInteractLocally. Either failure gives the same rejection, and nothing after
            // this point is reached.
            if (!(DialogueCommandPolicy.IsSafeControl(intent.Kind)
                ? body.CanControlLocally()
                : body.CanInteractLocally()))
                return DialogueExecutionResult.Rejected(PluginText.T("death.command_unavailable"));
            // The campaign adapter sits after the gate, so it only sees intents for a companion
            // that passed it. Any value it returns ends dispatch before the per-kind switch.
            DialogueExecutionResult? campaignResult = CampaignDialogueAdapter.Handle(body, intent);
            if (campaignResult.HasValue) return campaignResult.Value;
            // Stays null for every case that returns. Only Follow, Guard, Collect, Equip and
            // Retreat assign it and break, which is why mode.Value can be read after the switch
            // without a null check.
            CompanionMode? mode = null;
            switch (intent.Kind)
            {
                case DialogueIntentKind.Follow: mode = CompanionMode.Follow; break;
                case DialogueIntentKind.FollowAndGather:
                    // Follows with pickup and foraging. This returns directly and
                    // never passes through Command below.
                    return body.FollowWithActivities(pickup: true, forage: true);
                // SilverOre alone goes to the dowsing adapter and skips both StartHarvest and the
                // gather-limit note. The match is an exact, case-sensitive string comparison.
                case DialogueIntentKind.Harvest:
                    if (intent.Resource == "SilverOre")
                        return SilverDowsingDialogueAdapter.Order(body);
                    // A requested radius reaches the search; without one the default is 32 m.
                    DialogueExecutionResult harvest = body.StartHarvest(Player.m_localPlayer,
                        intent.Resource, intent.Amount,
                        intent.Radius > 0f ? intent.Radius : 32f);
                    // Because the check is Radius > 0f, a negative radius also falls back to 32,
                    // while a requested 50 passes as 50. Whatever StartHarvest returns, accepted
                    // or rejected, goes through NoteOrder, and NoteOrder's result is what the
                    // player gets.
                    return GatherLimitDialogueAdapter.NoteOrder(body, intent, harvest);
                // The lambda is only a callback. Accept calls it with the player and its own
                // request, and SetGatherTarget receives that request's canonical prefab, unit cap
                // and effective radius rather than the raw intent values.
                case DialogueIntentKind.TargetGather:
                    // The acceptance check decides what is targeted before the target is set.
                    return GatherLimitDialogueAdapter.NoteOrder(body, intent,
                        TargetGatherConversationAcceptance.Accept(body, intent,
                            (player, request) => body.SetGatherTarget(player,
                                request.CanonicalPrefab, request.MaximumUnits,
                                request.EffectiveRadiusMeters)));
                case DialogueIntentKind.GatherLimitSet:
                    return GatherLimitDialogueAdapter.Set(body, intent);
                case DialogueIntentKind.StorageSortOrder:
                    // The storage-sort wording goes to the chest sorter when
                    // ChestSortSettings.Enabled is true and to base logistics sorting otherwise.
                    // The explicit chest-sort kind below always goes to the chest sorter.
                    return ChestSortSettings.Enabled ? ChestSortAdapter.Order(body)
                        : BaseLogisticsAdapter.Sort(body);
                case DialogueIntentKind.ChestSortOrder:
                    return ChestSortAdapter.Order(body);
                case DialogueIntentKind.ChestSortLabel:
                    return ChestSortAdapter.Label(body, intent);
                case DialogueIntentKind.ChestRightOrder:
                    return ChestRightVoice.Order(body, intent);
                case DialogueIntentKind.PortalTravel: return PortalTravelAdapter.Order(body, intent);
                case DialogueIntentKind.ItemHandover: return ItemHandoverAdapter.Order(body, intent);
                case DialogueIntentKind.StorageRestockOrder:
                    return BaseLogisticsAdapter.Restock(body, intent.Resource);
                case DialogueIntentKind.StorageReturnTool:
                    return BaseLogisticsAdapter.ReturnTool(body);
                case DialogueIntentKind.Stay:
                    // Stay sets no mode here. The stop adapter receives the kind and whether the
                    // companion can interact locally, and its result is returned as is.
                    return StopDialogueAdapter.StandStill(body, DialogueIntentKind.Stay,
                        body.CanInteractLocally());
                case DialogueIntentKind.Guard: mode = CompanionMode.Guard; break;
                case DialogueIntentKind.Collect: mode = CompanionMode.Collect; break;
                case DialogueIntentKind.Forage:
                    return body.BeginGenericForage(Player.m_localPlayer);
                case DialogueIntentKind.Equip: mode = CompanionMode.Equip; break;
                case DialogueIntentKind.Retreat:
                    // The order queue is emptied before Retreat is commanded, so the clear has
                    // already happened even if the game later refuses the Retreat command.
                    CompanionOrderQueue.Clear(body);
                    mode = CompanionMode.Retreat;
                    break;
                case DialogueIntentKind.SetHome:
                    // SetHome reports success as a bool and puts its refusal text in the out
                    // parameter, which becomes the rejection message. ReturnHome below uses one
                    // out string for both outcomes.
                    return body.SetHome(out string homeRefusal)
                        ? DialogueExecutionResult.Accepted(PluginText.T("plugin.the_home_point_is_saved_at_my_actual_place"))
                        : DialogueExecutionResult.Rejected(homeRefusal);
                case DialogueIntentKind.RecoverBelongings:
                    return body.RequestDeathRecovery(Player.m_localPlayer);
                case DialogueIntentKind.RecoverConfirm:
                    return body.ConfirmDeathRecovery(Player.m_localPlayer);
                case DialogueIntentKind.ReturnHome:
                    return body.ReturnHome(out string returnText)
                        ? DialogueExecutionResult.Accepted(returnText)
                        : DialogueExecutionResult.Rejected(returnText);
                case DialogueIntentKind.NoAttackFirst:
                    // The bool from SetAttackFirst only picks which text is returned. A false
                    // result is reported as the combat rule being unchanged.
                    return body.SetAttackFirst(false)
                        ? DialogueExecutionResult.Accepted(PluginText.T("plugin.i_do_not_attack_first_self_defense_and_defense"))
                        : DialogueExecutionResult.Rejected(PluginText.T("plugin.the_combat_rule_is_unchanged"));
                case DialogueIntentKind.AttackFirst:
                    return body.SetAttackFirst(true)
                        ? DialogueExecutionResult.Accepted(PluginText.T("plugin.a_first_strike_is_allowed_only_in_the_visible"))
                        : DialogueExecutionResult.Rejected(PluginText.T("plugin.the_combat_rule_is_unchanged"));
                case DialogueIntentKind.NoChase:
                    return body.SetNoChase(true)
                        ? DialogueExecutionResult.Accepted(PluginText.T("plugin.i_do_not_pursue_threats_beyond_the_allowed_zone"))
                        : DialogueExecutionResult.Rejected(PluginText.T("plugin.the_pursuit_rule_is_unchanged"));
                case DialogueIntentKind.StanceBalanced:
                    return body.ApplyStanceIntent(CombatStance.Balanced);
                case DialogueIntentKind.StancePassive:
                    return body.ApplyStanceIntent(CombatStance.Passive);
                case DialogueIntentKind.StanceRanged:
                    return body.ApplyStanceIntent(CombatStance.Ranged);
                case DialogueIntentKind.StanceMelee:
                    return body.ApplyStanceIntent(CombatStance.Melee);
                case DialogueIntentKind.StanceGuardCommander:
                    // An amount of 2 or 3 turns the guard-commander intent into a combat focus
                    // order, with true passed only for 3. Any other amount, for example 0 or 1,
                    // applies the GuardCommander stance. If the companion has no CompanionAI, the
                    // null-conditional call yields null and the rejection on the right of ?? is
                    // used.
                    return intent.Amount == 2 || intent.Amount == 3
                        ? body.GetComponent<CompanionAI>()?.OrderCombatFocus(
                            Player.m_localPlayer, intent.Amount == 3) ??
                          DialogueExecutionResult.Rejected(PluginText.T("plugin.the_combat_executor_is_unavailable"))
                        : body.ApplyStanceIntent(CombatStance.GuardCommander);
                case DialogueIntentKind.StanceHoldFire:
                    return body.ApplyStanceIntent(CombatStance.HoldFire);
                case DialogueIntentKind.SneakOn:
                    // SneakOn takes its sneak order from the amount through SneakOrderRules, while
                    // SneakOff always sends SneakOrder.None.
                    return body.ApplySneakIntent(SneakOrderRules.FromAmount(intent.Amount));
                case DialogueIntentKind.SneakOff:
                    return body.ApplySneakIntent(SneakOrder.None);
                case DialogueIntentKind.RoutinePermission:
                    // Any nonzero amount, negative included, grants the routine named by Resource,
                    // and 0 withdraws it. HaulPermission, FarmHarvest and FarmForeign read Amount
                    // the same way.
                    return body.ApplyRoutineIntent(intent.Resource, intent.Amount != 0);
                case DialogueIntentKind.Eat:
                    return body.EatOwnedFood()
                        ? DialogueExecutionResult.Accepted(PluginText.T("plugin.one_unit_of_my_own_food_was_actually_eaten"))
                        : DialogueExecutionResult.Rejected(PluginText.T("plugin.there_is_no_suitable_allowed_food_or_the_food"));
                case DialogueIntentKind.Resume:
                    // Resume is tried in a fixed order and the first taker wins: goal loop,
                    // structure, the stop adapter's remembered chain, the companion's own task,
                    // then smelting. Changing the order changes which paused work restarts when
                    // several are pending.
                    DialogueExecutionResult? goalResume = GoalLoopDialogueAdapter.Resume(body);
                    if (goalResume.HasValue) return goalResume.Value;
                    DialogueExecutionResult? structureResume = StructureDialogueAdapter.Resume(body);
                    if (structureResume.HasValue) return structureResume.Value;
                    DialogueExecutionResult? method = StopDialogueAdapter.ResumeChain(body);
                    if (method.HasValue) return method.Value;
                    DialogueExecutionResult task = body.ResumeTask();
                    if (task.Success) return task;
                    DialogueExecutionResult smelt = SmeltDialogueAdapter.Resume(body);
                    // When neither the task nor smelting succeeds, the task's failure is returned
                    // rather than the smelter's.
                    return smelt.Success ? smelt : task;
                case DialogueIntentKind.Cancel:
                    // Cancel clears the order queue and drops remembered wishes before anything
                    // else. The text describing what was dropped is kept in dropped and is added
                    // to most results below through With.
                    CompanionOrderQueue.Clear(body);
                    // Remembered methods and a staying order are wishes, not work: "cancel" must
                    // clear them too or the next turn of play carries them out unasked.
                    string dropped = StopDialogueAdapter.CancelOthers(body);
                    // Fishing, husbandry and chest sorting are checked in that order, and the
                    // first one that answers ends cancel handling. The companion's own task is not
                    // cancelled on these three paths.
                    DialogueExecutionResult? fishingCancel = FishingDialogueAdapter.Cancel(body);
                    if (fishingCancel.HasValue)
                        return StopDialogueAdapter.With(fishingCancel.Value, dropped);
                    DialogueExecutionResult? husbandryCancel = HusbandryDialogueAdapter.Cancel(body);
                    if (husbandryCancel.HasValue)
                        return StopDialogueAdapter.With(husbandryCancel.Value, dropped);
                    DialogueExecutionResult? sortCancel = ChestSortAdapter.Cancel(body);
                    if (sortCancel.HasValue)
                        return StopDialogueAdapter.With(sortCancel.Value, dropped);
                    // When a charcoal job was open, the goal loop is cancelled as well, and
                    // CancelTask runs in both branches without its result being reported. With
                    // charcoal message A and a successful goal message B, the reply reads "A B"
                    // followed by the dropped text.
                    DialogueExecutionResult? charcoal = CharcoalDialogueAdapter.CancelIfOpen(body);
                    DialogueExecutionResult? goalCancel;
                    if (charcoal.HasValue)
                    {
                        goalCancel = GoalLoopDialogueAdapter.Cancel(body);
                        if (goalCancel.HasValue && goalCancel.Value.Success)
                        {
                            body.CancelTask();
                            return StopDialogueAdapter.With(DialogueExecutionResult.Accepted(
                                charcoal.Value.Message + " " + goalCancel.Value.Message), dropped);
                        }
                        body.CancelTask();
                        return StopDialogueAdapter.With(charcoal.Value, dropped);
                    }
                    // Without charcoal, the goal loop's answer chooses the path. If it gives no
                    // answer, the structure adapter is tried next, and if that gives none too, the
                    // plain task cancel's result is reported with the dropped text.
                    DialogueExecutionResult? goal = GoalLoopDialogueAdapter.Cancel(body);
                    if (!goal.HasValue)
                    {
                        DialogueExecutionResult? structure = StructureDialogueAdapter.Cancel(body);
                        if (structure.HasValue)
                        {
                            body.CancelTask();
                            return StopDialogueAdapter.With(structure.Value, dropped);
                        }
                        return StopDialogueAdapter.With(body.CancelTask(), dropped);
                    }
                    if (!goal.Value.Success) return goal.Value;
                    // On a successful goal cancel the reply is built here instead of through With.
                    // Goal message A, a successful stop message B and dropped text C give "A B C";
                    // an unsuccessful stop or an empty dropped string leaves out its part and its
                    // space.
                    DialogueExecutionResult stopped = body.CancelTask();
                    return DialogueExecutionResult.Accepted(goal.Value.Message +
                        (stopped.Success ? " " + stopped.Message : "") +
                        (dropped.Length > 0 ? " " + dropped : ""));
                case DialogueIntentKind.BuildPlatform:
                case DialogueIntentKind.BuildFence:
                    // Platform and fence share one path and differ only in the template. A 2 by 2
                    // preview is prepared and nothing is built yet. The rejection uses the
                    // component's Summary when the component exists, and the module-unavailable
                    // text when it does not.
                    CompanionBuilding building = body.GetComponent<CompanionBuilding>();
                    BuildingTemplate template = intent.Kind == DialogueIntentKind.BuildFence
                        ? BuildingTemplate.Fence2x2 : BuildingTemplate.Platform2x2;
                    return building != null &&
                        building.PreparePreview(Player.m_localPlayer, template, 2, 2)
                        ? DialogueExecutionResult.Accepted(
                            PluginText.F("plugin.the_plan_is_prepared_no_materials_or_structures", building.Summary))
                        : DialogueExecutionResult.Rejected(building?.Summary ??
                            PluginText.T("plugin.the_building_module_is_unavailable"));
                case DialogueIntentKind.BuildHouse:
                case DialogueIntentKind.BuildShelter:
                case DialogueIntentKind.BuildStorage:
                    // The goal resolver goes first; what it declines goes on to the structure adapter.
                    DialogueExecutionResult? resolved = GoalResolverRuntime.FromScratch(body, intent);
                    return resolved ?? StructureDialogueAdapter.Order(body, intent);
                case DialogueIntentKind.CampBuild:
                    return CampDialogueAdapter.Order(body, intent);
                case DialogueIntentKind.BuildConfirm:
                    // A pending structure proposal takes the confirmation first. Otherwise the
                    // building preview is committed, and && short-circuits, so Build mode is
                    // commanded only after CommitPreview succeeds. A failed commit and a refused
                    // command both answer with the component's Summary.
                    if (StructureDialogueAdapter.HasProposal(body))
                        return StructureDialogueAdapter.Confirm(body);
                    CompanionBuilding confirmBuilding = body.GetComponent<CompanionBuilding>();
                    return confirmBuilding != null && confirmBuilding.CommitPreview(Player.m_localPlayer) &&
                           body.Command(CompanionMode.Build)
                        ? DialogueExecutionResult.Accepted(
                            PluginText.T("plugin.the_agreed_building_plan_is_accepted_the_parts"))
                        : DialogueExecutionResult.Rejected(confirmBuilding?.Summary ??
                            PluginText.T("plugin.there_is_no_agreed_plan"));
                case DialogueIntentKind.Scout:
                    // Scout follows the same pattern: StartScout is called with the local player
                    // and 24f, and Scout mode is commanded only when that returns true.
                    CompanionScout scout = body.GetComponent<CompanionScout>();
                    return scout != null && scout.StartScout(Player.m_localPlayer, 24f) &&
                           body.Command(CompanionMode.Scout)
                        ? DialogueExecutionResult.Accepted(
                            PluginText.T("plugin.a_dry_route_in_the_nearest_area_with_a_return_is"))
                        : DialogueExecutionResult.Rejected(scout?.Summary ??
                            PluginText.T("plugin.the_scouting_module_is_unavailable"));
                case DialogueIntentKind.Survey:
                    return SurveyDialogueAdapter.Start(body, intent.Radius, intent.Resource);
                case DialogueIntentKind.SurveyStop:
                    return SurveyDialogueAdapter.Stop(body);
                case DialogueIntentKind.HaulOrder:
                    return HaulDialogueAdapter.Order(body);
                case DialogueIntentKind.GoalLoopOrder:
                    return GoalLoopDialogueAdapter.Order(body, intent);
                case DialogueIntentKind.HaulPermission:
                    return HaulDialogueAdapter.Permission(body, intent.Amount != 0);
                case DialogueIntentKind.SmeltOrder:
                    return SmeltDialogueAdapter.Order(body, intent.Amount, intent.Resource);
                case DialogueIntentKind.SmeltResume:
                    return SmeltDialogueAdapter.Resume(body);
                case DialogueIntentKind.SmeltCancel:
                    return SmeltDialogueAdapter.Cancel(body);
                case DialogueIntentKind.CharcoalMake:
                    return CharcoalDialogueAdapter.Order(body, intent.Amount);
                case DialogueIntentKind.CharcoalResume:
                    return CharcoalDialogueAdapter.Resume(body);
                case DialogueIntentKind.CharcoalCancel:
                    return CharcoalDialogueAdapter.Cancel(body);
                case DialogueIntentKind.CookingMake:
                    return CookingOrderRuntime.Start(body, intent.Resource, intent.Amount);
                case DialogueIntentKind.CookingStatus:
                    return CookingOrderRuntime.Status(body);
                case DialogueIntentKind.CookingCancel:
                    return CookingOrderRuntime.Cancel(body);
                case DialogueIntentKind.FarmGrant:
                    return FarmDialogueAdapter.Grant(body, intent.Radius);
                case DialogueIntentKind.FarmClose:
                    return FarmDialogueAdapter.Close(body);
                case DialogueIntentKind.FarmPlant:
                    return FarmDialogueAdapter.Plant(body, intent.Resource, intent.Amount);
                case DialogueIntentKind.FarmHarvest:
                    return FarmDialogueAdapter.Harvest(body, intent.Amount != 0);
                case DialogueIntentKind.FarmForeign:
                    return FarmDialogueAdapter.Foreign(body, intent.Amount != 0);
                case DialogueIntentKind.TerraformLevel:
                    return TerraformDialogueAdapter.Level(body, intent.Radius);
                case DialogueIntentKind.TerraformTill:
                    return TerraformDialogueAdapter.Till(body, intent.Radius, intent.Resource, intent.Amount);
                case DialogueIntentKind.TerraformPath:
                    return TerraformDialogueAdapter.Path(body);
                case DialogueIntentKind.TerraformStatus:
                    // Terraform and fishing status return plain text, which is wrapped with
                    // Accepted here instead of being passed through as a result.
                    return DialogueExecutionResult.Accepted(TerraformDialogueAdapter.Status(body));
                case DialogueIntentKind.FishingOrder:
                    return FishingDialogueAdapter.Order(body, intent.Amount);
                case DialogueIntentKind.FishingStatus:
                    return DialogueExecutionResult.Accepted(FishingDialogueAdapter.Status(body));
                case DialogueIntentKind.AnimalOrder:
                    return HusbandryDialogueAdapter.Order(body, intent);
                case DialogueIntentKind.AnimalStatus:
                    return HusbandryDialogueAdapter.Status(body, intent);
                case DialogueIntentKind.ReportsOff:
                case DialogueIntentKind.ReportsOn:
                    // Reports are switched per companion through its own CompanionReports
                    // component, with ReportsOn passing true and ReportsOff passing false.
                    CompanionReports reports = body.GetComponent<CompanionReports>();
                    return reports is null
                        ? DialogueExecutionResult.Rejected(PluginText.T("plugin.the_reports_module_is_unavailable"))
                        : reports.SetPlayerEnabled(intent.Kind == DialogueIntentKind.ReportsOn);
                case DialogueIntentKind.MapMarkersOn:
                case DialogueIntentKind.MapMarkersOff:
                    // Map markers are one shared static setting, not a per-companion one. The
                    // assignment applies to every companion, and the reply is worded from the new
                    // value.
                    MapMarkerSettings.Enabled = intent.Kind == DialogueIntentKind.MapMarkersOn;
                    return DialogueExecutionResult.Accepted(MapMarkerTexts.Say(
                        MapMarkerSettings.Enabled, CompanionLocalization.Text));
                case DialogueIntentKind.RemoteWhere:
                    return RemoteTalkRuntime.Where(body);
                case DialogueIntentKind.RemoteRest:
                    // Only the exact resource text "sleep" passes true to Rest. Any other value,
                    // null included, passes false, because string == compares ordinally and
                    // case-sensitively.
                    return RemoteTalkRuntime.Rest(body, intent.Resource == "sleep");
                case DialogueIntentKind.AlertsSet:
                    return RemoteTalkRuntime.AlertsSet(intent.Amount);
                case DialogueIntentKind.AlertsStatus:
                    return RemoteTalkRuntime.AlertsStatus();
                case DialogueIntentKind.GearOrder:
                    return body.OrderGear();
                case DialogueIntentKind.RepairOrder:
                    CompanionRepair repair = body.GetComponent<CompanionRepair>();
                    // Resource selects the repair scope by exact, case-sensitive match: "Tools"
                    // gives Tools and "Gear" gives Gear. Anything else, including null or "tools",
                    // gives All.
                    return repair is null ? DialogueExecutionResult.Rejected(PluginText.T("plugin.the_repair_module_is_unavailable"))
                        : repair.Order(Player.m_localPlayer,
                            intent.Resource == "Tools" ? Core.RepairScope.Tools
                            : intent.Resource == "Gear" ? Core.RepairScope.Gear : Core.RepairScope.All);
                case DialogueIntentKind.RepairAllow:
                case DialogueIntentKind.RepairForbid:
                    // A named upgrade target comes first; otherwise the standing repair permission changes.
                    if (GearUpgradePhraseParser.TryRead(intent, out Core.GearUpgradeTarget target))
                        return GearUpgradeVoice.Order(body, intent, target);
                    // Both kinds reach here only when the upgrade parser found no target.
                    // RepairAllow then passes true and RepairForbid passes false to SetStanding.
                    CompanionRepair standing = body.GetComponent<CompanionRepair>();
                    return standing is null ? DialogueExecutionResult.Rejected(PluginText.T("plugin.the_repair_module_is_unavailable"))
                        : standing.SetStanding(Player.m_localPlayer,
                            intent.Kind == DialogueIntentKind.RepairAllow);
                case DialogueIntentKind.Craft:
                    CompanionEconomy economy = body.GetComponent<CompanionEconomy>();
                    // Queueing and commanding Economy mode are chained with &&, so a refused queue
                    // never commands the mode. If either step fails, dispatch falls through to the
                    // progression driver instead of rejecting.
                    if (economy != null && economy.QueueCraft(Player.m_localPlayer, intent.Resource, intent.Amount) &&
                        body.Command(CompanionMode.Economy))
                        return DialogueExecutionResult.Accepted(
                            PluginText.T("plugin.the_crafting_task_is_accepted_i_will_check_the"));
                    // Otherwise the progression driver proposes a plan for the item.
                    ProgressionDriver driver = body.GetComponent<ProgressionDriver>();
                    // Craft asks the driver with the positional true for exactPrefab, while
                    // CraftChain below passes exactPrefab: false.
                    return driver == null
                        ? DialogueExecutionResult.Rejected(
                            PluginText.T("plugin.crafting_is_not_allowed_or_the_queue_is"))
                        : driver.Propose(Player.m_localPlayer, intent.Resource, intent.Amount, true);
                case DialogueIntentKind.CraftChain:
                    // A piece the goal resolver takes on as a campaign goes there, not to the chain.
                    DialogueExecutionResult? pieceNeed =
                        GoalResolverRuntime.PieceAsCampaign(body, intent);
                    if (pieceNeed.HasValue) return pieceNeed.Value;
                    // Reached only when the goal resolver returned null for this piece.
                    ProgressionDriver propose = body.GetComponent<ProgressionDriver>();
                    return propose is null
                        ? DialogueExecutionResult.Rejected(PluginText.T("plugin.the_crafting_chain_module_is_unavailable"))
                        : propose.Propose(Player.m_localPlayer, intent.Resource, intent.Amount, exactPrefab: false);
                case DialogueIntentKind.CraftChainConfirm:
                    // Confirm, resume and cancel of the chain each fetch ProgressionDriver afresh,
                    // and each rejects with the same unavailable text when the component is
                    // missing.
                    ProgressionDriver confirm = body.GetComponent<ProgressionDriver>();
                    return confirm is null
                        ? DialogueExecutionResult.Rejected(PluginText.T("plugin.the_crafting_chain_module_is_unavailable"))
                        : confirm.Confirm(Player.m_localPlayer);
                case DialogueIntentKind.CraftChainResume:
                    ProgressionDriver resume = body.GetComponent<ProgressionDriver>();
                    return resume is null
                        ? DialogueExecutionResult.Rejected(PluginText.T("plugin.the_crafting_chain_module_is_unavailable"))
                        : resume.Resume(Player.m_localPlayer);
                case DialogueIntentKind.CraftChainCancel:
                    ProgressionDriver cancel = body.GetComponent<ProgressionDriver>();
                    return cancel is null
                        ? DialogueExecutionResult.Rejected(PluginText.T("plugin.the_crafting_chain_module_is_unavailable"))
                        : cancel.Cancel(Player.m_localPlayer);
                // Any kind with no case here is rejected with an explicit message rather than
                // ignored.
                default: return DialogueExecutionResult.Rejected(
                    PluginText.T("plugin.this_intent_has_no_physical_executor_connected"));
            }
            // Only the five mode-setting cases reach this point. A refused Command returns a
            // rejection and skips the camp note, so the camp adapter hears about an intent only
            // after the game accepted the mode.
            if (!body.Command(mode.Value))
                return DialogueExecutionResult.Rejected(PluginText.T("death.the_command_was_not_accepted_by_the_game"));
            CampDialogueAdapter.NoteAccepted(body, intent);
            return DialogueExecutionResult.Accepted(PluginText.T("plugin.the_command_is_accepted_completion_is_confirmed"));
        }

        /// <summary>
        /// Tears down the open conversation panel, with the cleanup in finally so that a failure
        /// while cancelling cannot leave the panel half open.
        /// </summary>
        private void ClosePanel()
        {
            // The frame number is stored first, so it is set even when the cancellation below
            // throws.
            dialogueClosedFrame = Time.frameCount;
            try
            {
                // A language request still waiting for the closing companion is cancelled.
                if (Panel != null) Panel.GetComponent<CompanionDialogue>()?.CancelLanguageRequest(
                    "panel closed");
            }
            // One failed cancellation must not decide whether the panel closes: logged, and the
            // panel still closes and returns its lock state exactly as before.
            catch (Exception unfinished) { Logger.LogWarning(
                "Closing the panel: cancelling the language request failed, the panel is closed anyway: "
                + unfinished.GetType().Name + " " + unfinished.Message); }
            finally
            {
                // Panel, RemotePanel and the interaction snapshot are reset whether or not the
                // cancellation threw.
                Panel = null;
                RemotePanel = false;
                CompanionInteractionSnapshot.Clear();
                // With a game camera present, the camera recomputes mouse capture itself. Without
                // one, the lock state and the visibility saved in previousLock and previousCursor
                // are put back directly.
                if (GameCamera.instance != null) GameCamera.instance.UpdateMouseCapture();
                else
                {
                    ZCursor.LockState = previousLock;
                    if (previousCursor) ZCursor.Show();
                    else ZCursor.Hide();
                }
            }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per GUI event, so each pass is
        /// measured on its own. Later draws appear over earlier ones where they overlap.
        /// </summary>
        private void OnGUI()
        {
            // The value returned by Begin is the start mark that End needs to close the same
            // measurement.
            long t = PerfProbe.Begin(PerfCategory.Ui);
            DrawRemoteCorner();
            DrawConversationWindow();
            DrawRemoteTalkBox();
            PerfProbe.End(PerfCategory.Ui, t, 0);
        }
    }
}
