/*
 * Holds several companion-side helpers that link dialogue, settings and the game world. The stop
 * word reads which of the companion's components are busy and sorts them into paused, left-apart
 * and ended lists. It then commands Stay and builds one reply from those lists. A separate helper
 * cancels smelting, a building camp and the progression chain before another word takes over. A
 * user-named gather is confirmed only when the intent, a re-parse of its wording, the commander
 * and the item prefab all agree. The rest registers translation defaults, keeps the fireplace
 * refuel module in step with its setting, and probes for chain sources through one bounded, shared
 * collider buffer.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The stop word: what it pauses, what it leaves apart and what it ends, and the reply that names them.
    /// </summary>
    internal static class StopDialogueAdapter
    {
        /// <summary>
        /// Holds the outcome of one Read. The three lists hold translated labels, not component
        /// references. CoalOpen is kept as a separate flag because StandStill uses it to choose a
        /// note for a non-interactive word, and the diagnostics record logs it.
        /// </summary>
        internal sealed class Facts { internal bool CoalOpen; internal readonly List<string> Paused = new List<string>(); internal readonly List<string> Apart = new List<string>(); internal readonly List<string> Ended = new List<string>(); }

        /// <summary>
        /// Only the five listed modes get a label; any other mode gives an empty string.
        /// </summary>
        private static string ModeLabel(CompanionMode mode)
        {
            switch (mode)
            {
                case CompanionMode.Forage: return DialogueLiveText.Get("dlg.stop.mode.forage");
                case CompanionMode.Collect: return DialogueLiveText.Get("dlg.stop.mode.collect");
                case CompanionMode.Economy: return DialogueLiveText.Get("dlg.stop.mode.economy");
                case CompanionMode.Build: return DialogueLiveText.Get("dlg.stop.mode.build");
                case CompanionMode.Scout: return DialogueLiveText.Get("dlg.stop.mode.scout");
            }
            return "";
        }

        /// <summary>
        /// Appends an extra note to a result, keeping whether it succeeded.
        /// </summary>
        internal static DialogueExecutionResult With(DialogueExecutionResult result, string extra)
        {
            // A null or empty extra returns the result unchanged, so no trailing space is added.
            if (string.IsNullOrEmpty(extra)) return result;
            // Success decides which factory rebuilds the result, so the note never turns an
            // accepted result into a rejected one or the reverse; e.g. a rejection "Busy." with
            // extra "Try later." stays a rejection reading "Busy. Try later.".
            return result.Success
                ? DialogueExecutionResult.Accepted(result.Message + " " + extra)
                : DialogueExecutionResult.Rejected(result.Message + " " + extra);
        }

        /// <summary>
        /// Only reads busy flags and changes nothing. A missing component counts as idle. Labels
        /// are added in a fixed order, and Reply keeps that order when it joins them.
        /// </summary>
        internal static Facts Read(CompanionHumanoid body)
        {
            var facts = new Facts();
            CompanionCampaign campaign = body.GetComponent<CompanionCampaign>();
            // A campaign counts as open while Running or Paused, so a campaign that is already
            // paused is still reported among the paused work.
            CampaignState campaignState = campaign != null ? campaign.UiState : null;
            bool goalOpen = campaignState != null && (campaignState.Status == CampaignStatus.Running
                || campaignState.Status == CampaignStatus.Paused);
            CompanionGoalLoop goalLoop = body.GetComponent<CompanionGoalLoop>();
            // An open goal loop is listed under the dlg.stop.goal label.
            bool marketOpen = goalLoop != null && goalLoop.Open;
            ProgressionDriver progression = body.GetComponent<ProgressionDriver>();
            // A chain counts as open while Running or Paused. It adds no label of its own, but it
            // suppresses the work-mode label below.
            ChainRun progressionRun = progression != null ? progression.CurrentRun : null;
            bool chainOpen = progressionRun != null && (progressionRun.Phase == ChainPhase.Running
                || progressionRun.Phase == ChainPhase.Paused);
            CompanionCharcoal coal = body.GetComponent<CompanionCharcoal>();
            facts.CoalOpen = coal != null && coal.Open;
            // The goal loop is added before the campaign and smelting, so it becomes Paused[0],
            // which Reply passes separately to paused_many.
            if (marketOpen) facts.Paused.Add(DialogueLiveText.Get("dlg.stop.goal"));
            if (goalOpen) facts.Paused.Add(DialogueLiveText.Get("dlg.stop.campaign"));
            CompanionSmelter smelter = body.GetComponent<CompanionSmelter>();
            // Active smelting is reported as paused, even when a goal or campaign is open.
            if (smelter != null && smelter.Active) facts.Paused.Add(DialogueLiveText.Get("dlg.stop.smelting"));
            // The work mode itself is named only when nothing larger holds the companion.
            if (!goalOpen && !marketOpen && !chainOpen && !facts.CoalOpen && RuntimePolicyRules.IsWorkMode((int)body.Mode))
                facts.Paused.Add(ModeLabel(body.Mode));
            // The building camp and brewing go to Apart, and are reported whether or not a goal or
            // campaign holds the companion.
            CompanionBuilding building = body.GetComponent<CompanionBuilding>();
            if (building != null && building.CampActive) facts.Apart.Add(DialogueLiveText.Get("dlg.stop.camp_apart"));
            CompanionBrewing brewing = body.GetComponent<CompanionBrewing>();
            if (brewing != null && brewing.Active) facts.Apart.Add(DialogueLiveText.Get("dlg.stop.brewing_apart"));
            // While a goal loop or campaign is open, the method returns here, so none of the tasks
            // below is named as ended.
            if (goalOpen || marketOpen) return facts;
            CompanionCooking cooking = body.GetComponent<CompanionCooking>();
            // Cooking counts only for an explicit order, not for any other cooking activity.
            if (cooking != null && cooking.ExplicitOrderActive) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.cooking"));
            CompanionHaul haul = body.GetComponent<CompanionHaul>();
            if (haul != null && haul.Active) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.haul"));
            CompanionLogistics logistics = body.GetComponent<CompanionLogistics>();
            if (logistics != null && logistics.Active) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.logistics"));
            CompanionChestSort chestSort = body.GetComponent<CompanionChestSort>();
            if (chestSort != null && chestSort.Active) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.chest_sort"));
            CompanionFarm farm = body.GetComponent<CompanionFarm>();
            if (farm != null && farm.Active) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.farm"));
            CompanionTerraform terraform = body.GetComponent<CompanionTerraform>();
            if (terraform != null && terraform.Active) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.terraform"));
            CompanionFishing fishing = body.GetComponent<CompanionFishing>();
            if (fishing != null && fishing.Active) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.fishing"));
            CompanionRepair repair = body.GetComponent<CompanionRepair>();
            if (repair != null && repair.Active) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.repair"));
            CompanionBaseKeeper fire = body.GetComponent<CompanionBaseKeeper>();
            if (fire != null && fire.Active) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.fire"));
            // Sleep comes from the body's BedSleep property rather than GetComponent. It counts
            // when the bed holds the body or a sleep order is active.
            CompanionBedSleep sleep = body.BedSleep;
            if (sleep != null && (sleep.HoldsBody || sleep.OrderActive)) facts.Ended.Add(DialogueLiveText.Get("dlg.stop.sleep"));
            return facts;
        }

        /// <summary>
        /// Commands Stay, closes an open charcoal session when the word was said interactively,
        /// records what the word stopped and replies with it.
        /// </summary>
        internal static DialogueExecutionResult StandStill(CompanionHumanoid body, DialogueIntentKind word, bool interactive)
        {
            // Read runs before Stay is commanded, so the lists describe what was busy when the
            // word was said, not the state afterwards.
            Facts facts = Read(body);
            string coalNote = "";
            // Only an interactive word cancels charcoal. Otherwise an open session keeps running
            // and is merely mentioned through the coal_open note.
            if (interactive)
            {
                // A null from CancelIfOpen leaves coalNote empty; a failed cancel has its message
                // wrapped in coal_failed.
                DialogueExecutionResult? closed = CharcoalDialogueAdapter.CancelIfOpen(body);
                if (closed != null)
                    coalNote = closed.Value.Success
                        ? closed.Value.Message
                        : DialogueLiveText.Format("dlg.stop.coal_failed", closed.Value.Message);
            }
            else if (facts.CoalOpen)
                coalNote = DialogueLiveText.Get("dlg.stop.coal_open");
            // When Stay is refused, the rejection still carries the charcoal note, because the
            // charcoal step has already run. On this path neither the acceptance note nor the
            // diagnostics record is written.
            if (!body.Command(CompanionMode.Stay))
                return DialogueExecutionResult.Rejected(coalNote.Length > 0
                    ? coalNote + " " + DialogueLiveText.Get("dlg.stop.stay_refused_after")
                    : DialogueLiveText.Get("dlg.stop.refused"));
            // Passes the word as a bare intent, with the other arguments zero, empty or null, and
            // only after Stay succeeded.
            CampDialogueAdapter.NoteAccepted(body,
                new DialogueIntent(word, 0, "", null, 0f, false));
            // Each category is joined with commas and no spaces, followed by the coal and
            // interactive flags printed as True or False.
            CompanionDiagnostics.Record(body, "stop-word", word.ToString() +
                ": paused=[" + string.Join(",", facts.Paused) +
                "]; apart=[" + string.Join(",", facts.Apart) +
                "]; ended=[" + string.Join(",", facts.Ended) +
                "]; coal=" + facts.CoalOpen + "; interactive=" + interactive);
            return DialogueExecutionResult.Accepted(Reply(facts, coalNote));
        }

        /// <summary>
        /// The reply names what the word paused, left apart and ended, in the same breath.
        /// </summary>
        internal static string Reply(Facts facts, string coalNote)
        {
            // A charcoal note counts towards ended, so a charcoal session cancelled on its own
            // still makes the reply open with stopped rather than standing.
            var paused = facts.Paused.Count > 0;
            var apart = facts.Apart.Count > 0;
            var ended = facts.Ended.Count > 0 || coalNote.Length > 0;
            var sb = new System.Text.StringBuilder(paused || apart || ended
                ? DialogueLiveText.Get("dlg.stop.stopped")
                : DialogueLiveText.Get("dlg.stop.standing"));
            // The charcoal note comes straight after the opening text, ahead of the paused, apart
            // and ended parts.
            if (coalNote.Length > 0) sb.Append(' ').Append(coalNote);
            if (paused) sb.Append(" " + DialogueLiveText.Get("dlg.stop.paused_hint"));
            // paused_many appears only with two or more paused entries and gets the joined list
            // and the first entry as separate arguments; e.g. Paused [A, B] passes "A, B" and "A".
            if (facts.Paused.Count > 1)
                sb.Append(' ').Append(DialogueLiveText.Format("dlg.stop.paused_many", string.Join(", ", facts.Paused), facts.Paused[0]));
            if (apart) sb.Append(' ').Append(DialogueLiveText.Format("dlg.stop.paused_apart", string.Join(", ", facts.Apart)));
            // Uses Ended.Count rather than the ended flag, so a charcoal note alone does not
            // produce an empty ended clause.
            if (facts.Ended.Count > 0)
                sb.Append(' ').Append(DialogueLiveText.Format("dlg.stop.ended", string.Join(", ", facts.Ended)));
            // follow_hint is added whenever nothing was paused, which includes the plain standing
            // reply.
            if (!paused) sb.Append(" " + DialogueLiveText.Get("dlg.stop.follow_hint"));
            return sb.ToString();
        }

        /// <summary>
        /// A word that takes over cancels the smelting, a building camp and the progression chain first,
        /// and returns what each of them said.
        /// </summary>
        internal static string CancelOthers(CompanionHumanoid body)
        {
            // Only successful cancels contribute a message. The result joins them with single
            // spaces and is empty when nothing was cancelled.
            List<string> messages = new List<string>();
            CompanionSmelter smelter = body.GetComponent<CompanionSmelter>();
            SmeltRecord previousSmeltRecord = smelter != null ? smelter.CurrentRecord : null;
            // The null-conditional access and the == true comparison make a missing charcoal
            // component count as closed.
            bool coalOpen = body.GetComponent<CompanionCharcoal>()?.Open == true;
            CompanionBuilding activeBuilding;
            ProgressionDriver progression;
            // An open charcoal session keeps the smelter running.
            if (smelter != null && !coalOpen)
            {
                // Smelting is cancelled when it is active, or when the last record is still open
                // and expects output. Because && binds tighter than ||, the whole record check
                // forms the second alternative.
                if (smelter.Active || previousSmeltRecord != null && previousSmeltRecord.Open && previousSmeltRecord.Expected > 0)
                {
                    DialogueExecutionResult smeltCancel = SmeltDialogueAdapter.Cancel(body);
                    if (smeltCancel.Success) messages.Add(smeltCancel.Message);
                }
            }
            activeBuilding = body.GetComponent<CompanionBuilding>();
            if (activeBuilding != null && activeBuilding.CampActive)
            {
                // The camp cancel has no result to check, so its fixed message is always added.
                activeBuilding.CancelCamp("cancelled by the commander");
                messages.Add(DialogueLiveText.Get("dlg.stop.camp_stopped"));
            }
            progression = body.GetComponent<ProgressionDriver>();
            if (progression != null && progression.Active)
            {
                // The chain is cancelled on behalf of the local player. The order of the three
                // steps is smelting, camp, then chain.
                DialogueExecutionResult chainCancel = progression.Cancel(Player.m_localPlayer);
                if (chainCancel.Success) messages.Add(chainCancel.Message);
            }
            return string.Join(" ", messages);
        }

        /// <summary>
        /// Resumes a paused chain; null when there is none or the resume is refused.
        /// </summary>
        internal static DialogueExecutionResult? ResumeChain(CompanionHumanoid body)
        {
            ProgressionDriver progression = body.GetComponent<ProgressionDriver>();
            ChainRun run = progression != null ? progression.CurrentRun : null;
            // Only a Paused run is resumed. A missing driver, no run or a Running run returns
            // null, and a refused resume returns null too, so callers see either a success or
            // null.
            if (progression == null || run == null || run.Phase != ChainPhase.Paused) return null;
            DialogueExecutionResult result = progression.Resume(Player.m_localPlayer);
            return result.Success ? result : null;
        }
    }

    /// <summary>
    /// Confirms a USER-NAMED gather («руды железа» / «3 расходника»), which no keyword can supply.
    /// A recognised SET («руды» / «расходников») is the chain's own data and never reaches here.
    /// </summary>
    internal static class TargetGatherConversationAcceptance
    {
        /// <summary>
        /// The checks run in a fixed order, and each failure returns a rejection with its own text
        /// key. Only when all of them pass is the request handed to submitSameCommandPath together
        /// with the local player.
        /// </summary>
        internal static DialogueExecutionResult Accept(CompanionHumanoid body, DialogueIntent intent,
            Func<Player, TargetGatherRequest, DialogueExecutionResult> submitSameCommandPath)
        {
            var request = intent.TargetGather;
            Player player = Player.m_localPlayer;
            // An answer for a request that is no longer the one on offer is refused with a reply, not dropped.
            if (intent.Kind != DialogueIntentKind.TargetGather || request == null ||
                request.CanonicalPrefab != intent.Resource || request.MaximumUnits != intent.Amount)
                return DialogueExecutionResult.Rejected(DialogueLiveText.Get("dlg.target.mismatch"));
            // Only the current area is confirmed here, and this is refused before anything else is checked.
            if (request.Scope != TargetGatherScope.Nearby)
                return DialogueExecutionResult.Rejected(DialogueLiveText.Get("dlg.target.escort_missing"));
            // The original wording is parsed again and must give the same request.
            TargetGatherParseResult reparsed = ExactGatherParser.Parse(request.OriginalText);
            // Every field the offer relies on must match the re-parse: prefab, unit cap, scope,
            // explicit-quantity flag and radius. For example, a request capped at 3 whose text now
            // re-parses to 5 is refused as unconfirmed.
            if (!reparsed.Success || reparsed.Request.CanonicalPrefab != request.CanonicalPrefab ||
                reparsed.Request.MaximumUnits != request.MaximumUnits ||
                reparsed.Request.Scope != request.Scope ||
                reparsed.Request.HasExplicitQuantity != request.HasExplicitQuantity ||
                reparsed.Request.RadiusMeters != request.RadiusMeters)
                return DialogueExecutionResult.Rejected(DialogueLiveText.Get("dlg.target.phrase_unconfirmed"));
            // The commander check comes after the phrase checks. The body must exist, the local
            // player must be alive and be the body's Commander, and the body must allow local
            // interaction.
            if (body == null || player == null || player.IsDead() || player.GetPlayerID() != body.Commander || !body.CanInteractLocally())
                return DialogueExecutionResult.Rejected(DialogueLiveText.Get("dlg.target.needs_commander"));
            // Unity's implicit bool conversion on ObjectDB, the prefab and the ItemDrop treats
            // destroyed objects as absent.
            ObjectDB database = ObjectDB.instance;
            GameObject prefab = database ? database.GetItemPrefab(request.CanonicalPrefab) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // Quest items, stack sizes below 1 and blank shared names are refused, so only a
            // named, stackable, non-quest item gets through.
            if (!drop || drop.m_itemData == null || drop.m_itemData.m_shared == null ||
                drop.m_itemData.m_shared.m_questItem || drop.m_itemData.m_shared.m_maxStackSize < 1 ||
                string.IsNullOrWhiteSpace(drop.m_itemData.m_shared.m_name))
                return DialogueExecutionResult.Rejected(DialogueLiveText.Get("dlg.target.item_unconfirmed"));
            // A missing executor is refused only after every other check has passed.
            if (submitSameCommandPath == null) return DialogueExecutionResult.Rejected(DialogueLiveText.Get("dlg.target.no_executor"));
            // The delegate's result is returned unchanged, whether it accepts or rejects.
            return submitSameCommandPath(player, request);
        }
    }

    /// <summary>
    /// Translation defaults for the door pass and the ally-yield status.
    /// </summary>
    internal static class DoorTranslationDefaults
    {
        /// <summary>
        /// Each tuple gives a key with its Russian and English defaults; the yield.hold entry takes
        /// its texts from AllyYieldRules.
        /// </summary>
        private static readonly (string Key, string Ru, string En)[] Entries =
        {
            ("door.status.approaching", "Иду к двери, которая преграждает путь", "Walking to the door that blocks the way"),
            ("door.status.opening", "Открываю дверь тем же способом, что и игрок", "Opening the door the way a player does"),
            ("door.status.settling", "Жду, пока дверь откроется", "Waiting for the door to open"),
            ("door.status.passing", "Прохожу через дверь", "Walking through the door"),
            ("door.status.closing", "Закрываю дверь за собой", "Closing the door behind me"),
            ("door.status.leftopen", "Оставляю дверь открытой: проход занят или ты ещё идёшь", "Leaving the door open: the way is occupied or you are still coming"),
            ("door.status.unconfirmed", "Дверь не открылась штатным способом: не ломаю её", "The door did not open the stock way: not breaking it"),
            ("door.status.timeout", "Не смог пройти через дверь за отведённое время", "Could not get through the door in the allowed time"),
            ("yield.hold", AllyYieldRules.HoldRu, AllyYieldRules.HoldEn),
        };

        /// <summary>
        /// Defaults are registered only for the verdicts listed here, and their key and texts come
        /// from DoorPassRules.
        /// </summary>
        private static readonly DoorVerdict[] Verdicts =
        {
            DoorVerdict.NeedsKey, DoorVerdict.KeyWouldBeConsumed, DoorVerdict.WardDenies,
            DoorVerdict.WardUnknown, DoorVerdict.TooOften, DoorVerdict.Wait, DoorVerdict.Refused,
        };

        internal static void Register()
        {
            // The fixed entries are registered first, then the listed verdicts, then the two yield
            // statuses.
            foreach (var entry in Entries) CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            foreach (DoorVerdict verdict in Verdicts)
                CompanionLocalization.RegisterDefaults(DoorPassRules.StatusKey(verdict), DoorPassRules.StatusRu(verdict), DoorPassRules.StatusEn(verdict));
            // Only the None and NoRoom yield statuses get defaults.
            foreach (YieldBlock block in new[] { YieldBlock.None, YieldBlock.NoRoom })
                CompanionLocalization.RegisterDefaults(AllyYieldRules.StatusKey(block), AllyYieldRules.StatusRu(block), AllyYieldRules.StatusEn(block));
        }

        /// <summary>
        /// Searches only Entries, scanning them in order. An unknown key, including a verdict or
        /// yield key, is returned as is.
        /// </summary>
        internal static string Text(string key)
        {
            foreach (var entry in Entries)
                if (entry.Key == key) return CompanionLocalization.Text(entry.Key, entry.Ru, entry.En);
            return key;
        }

        /// <summary>
        /// keyName is supplied as the format argument of the verdict's status text.
        /// </summary>
        internal static string Verdict(DoorVerdict verdict, string keyName)
        {
            return CompanionLocalization.Format(DoorPassRules.StatusKey(verdict), DoorPassRules.StatusRu(verdict),
                DoorPassRules.StatusEn(verdict), keyName);
        }
        internal static string Yield(YieldBlock block)
        {
            // Looks up the yield status text by the key AllyYieldRules gives for the block.
            return CompanionLocalization.Text(AllyYieldRules.StatusKey(block), AllyYieldRules.StatusRu(block), AllyYieldRules.StatusEn(block));
        }
    }

    /// <summary>
    /// Settings of the fireplace refuel module.
    /// </summary>
    internal static class BaseKeepingSettings
    {
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Reads false until Initialize has bound the entry.
        /// </summary>
        internal static bool Enabled { get { return enabled?.Value ?? false; } }
        internal static void Initialize(ConfigFile config)
        {
            // The entry defaults to false, so the module stays off unless the setting is changed
            // or the base rounds want the keeper.
            enabled = config.Bind("BaseKeeping", "Enabled", false, "Enable the bounded fireplace refuel module. A separate commander permission is also required; default OFF. Ambiguous receipts require reconciliation. The autonomous base rounds ([Autonomy] BaseRounds) switch the module on for themselves and need no permission of this key.");
        }

        /// <summary>
        /// Keeps the module's mode in step with the setting and the base rounds, adds the module on the owner
        /// when it is wanted or a pending receipt is held, and recovers that receipt.
        /// </summary>
        internal static void EnsureFor(CompanionHumanoid body)
        {
            if (body == null) return;
            CompanionBaseKeeper keeper = body.GetComponent<CompanionBaseKeeper>();
            // The keeper is wanted when either the setting or the autonomous rounds ask for it.
            bool wanted = Enabled || AutoWorkSettings.RoundsWantKeeper;
            // An unwanted existing keeper drops to RecoveryOnly if it is recovering, else to
            // Disabled. This runs before the owner checks, so it also applies where this machine
            // does not own the body.
            if (!wanted && keeper != null)
                keeper.SetMode(keeper.RecoveryOnly ? BaseKeepingMode.RecoveryOnly : BaseKeepingMode.Disabled);
            ZNetView view = body.GetComponent<ZNetView>();
            // Everything below runs only for the valid owner of a ready, living body, and only
            // with zero peer connections. With any peer connected, the keeper is neither added nor
            // recovered here.
            if (view == null || !view.IsValid() || !view.IsOwner() || !body.StateReady || body.IsDead() ||
                ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) return;
            // A missing economy component counts as holding no receipt.
            bool receiptHeld = body.GetComponent<CompanionEconomy>()?.BaseKeepingWalHeld() == true;
            // BaseKeepingRecovery.Mode combines the wish and the held receipt; a Disabled answer
            // returns before any component is added.
            BaseKeepingMode mode = BaseKeepingRecovery.Mode(wanted, receiptHeld);
            if (mode == BaseKeepingMode.Disabled) return;
            // The keeper is added only when a non-disabled mode needs it.
            if (keeper == null) keeper = body.gameObject.AddComponent<CompanionBaseKeeper>();
            keeper.SetMode(mode);
            // Recovery runs after SetMode, so it works under the mode just chosen.
            if (receiptHeld) keeper.RecoverPending();
        }
    }

    /// <summary>
    /// Translation defaults for the brewing module.
    /// </summary>
    internal static class BrewingTranslationDefaults
    {
        internal static void Register()
        {
            // Registers every brewing text, then one cooking key that is not in that set.
            foreach (var entry in Core.BrewingTexts.All)
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            CompanionLocalization.RegisterDefaults("cooking.order.input-reserved",
                "Сырьё оставлено для готовки", "Raw ingredients are reserved for cooking");
        }
    }

    /// <summary>
    /// Bounded, non-mutating source check for the progression chain: a stationary reach first,
    /// then a sweep for loose drops and wild pickables of the item around the position.
    /// </summary>
    internal static class ChainSourceProbe
    {
        /// <summary>
        /// ColliderBudget caps each overlap query. The one static buffer is shared by every sweep
        /// and is cleared in PickupInSight's finally block.
        /// </summary>
        private const int ColliderBudget = 512;
        private static readonly Collider[] colliders = new Collider[ColliderBudget];
        // Items the goal snapshot already scans; the tool route is checked here only for the others.
        private static readonly string[] ScannedByTheSnapshot = { "Wood", "CopperOre", "IronScrap" };

        /// <summary>
        /// Answers the two questions ChainSourceRules asks: whether a tool-route source is nearby,
        /// and where the nearest loose source lies within a ring.
        /// </summary>
        private sealed class Evidence : Core.Sources.IChainSourceEvidence
        {
            private readonly CompanionHumanoid body;
            private readonly string item;
            private readonly Vector3 position;
            internal Evidence(CompanionHumanoid body, string item, Vector3 position)
            {
                this.body = body; this.item = item; this.position = position;
            }
            public bool ToolSourceNearby()
            {
                // Items in ScannedByTheSnapshot never count here. Other items count only when
                // their plan is a known harvest and a target is found within 32 m; the found
                // target and rejection text are discarded.
                return !Array.Exists(ScannedByTheSnapshot, name => name == item)
                    && UsesToolRoute(item)
                    && NativeHarvestTargets.Find(body, item, position, 32f,
                        out NativeHarvestTarget target, out string recheckRejection);
            }
            public Core.Sources.LooseSourceResult Loose(float fromMeters, float toMeters)
            {
                // The ring bounds pass straight to the sweep around the stored position.
                return PickupInSight(item, position, fromMeters, toMeters);
            }
        }

        private sealed class Scene : Core.Sources.ILooseSourceWorld
        {
            private readonly string item;
            private readonly Vector3 origin;
            internal Scene(string item, Vector3 origin) { this.item = item; this.origin = origin; }

            public Core.Sources.LooseSourceReading Read(float centerX, float centerZ, float radius,
                float originX, float originZ)
            {
                ZoneSystem zones = ZoneSystem.instance;
                // Without a zone system the reading is Unmeasured rather than empty.
                if (zones == null) return Core.Sources.LooseSourceReading.Unmeasured;
                Vector3 center = origin;
                // When the requested center differs from the origin by more than 0.001 on x or z,
                // the sphere moves there. An unloaded zone gives Unmeasured. The height is the
                // ground sample plus 1 (ground at 30 gives 31), or the origin's height when
                // sampling fails or yields NaN or infinity.
                if (Mathf.Abs(centerX - originX) > 0.001f || Mathf.Abs(centerZ - originZ) > 0.001f)
                {
                    var queryPoint = new Vector3(centerX, origin.y, centerZ);
                    if (!zones.IsZoneLoaded(queryPoint)) return Core.Sources.LooseSourceReading.Unmeasured;
                    float footY = origin.y;
                    if (zones.GetGroundHeight(queryPoint, out float sampledFootY) &&
                        !float.IsNaN(sampledFootY) && !float.IsInfinity(sampledFootY)) footY = sampledFootY + 1f;
                    center = new Vector3(centerX, footY, centerZ);
                }

                // Queries all layers and includes trigger colliders.
                int found = Physics.OverlapSphereNonAlloc(center, radius, colliders, ~0,
                    QueryTriggerInteraction.Collide);
                // A fully used buffer, 512 of 512, is reported as truncated, since further
                // colliders may have been cut off.
                bool truncated = found >= colliders.Length;
                float nearest = float.NaN;
                for (int i = 0; i < Math.Min(found, colliders.Length); i++)
                {
                    Collider hit = colliders[i];
                    // Each slot is cleared once read, so no collider reference lingers in the
                    // shared buffer.
                    colliders[i] = null;
                    if (hit == null) continue;
                    Vector3 sourceAt;
                    // A drop on the collider or its parents is checked first; pickables are
                    // checked only when there is no drop.
                    ItemDrop drop = hit.GetComponentInParent<ItemDrop>();
                    if (drop != null)
                    {
                        // The component alone also matches meat, trophies and tools — only the very item may confirm, on loaded ground.
                        GameObject prefab = drop.m_itemData != null ? drop.m_itemData.m_dropPrefab : null;
                        // A drop counts only when its drop prefab name equals the item, its stack
                        // is positive and its zone is loaded.
                        if (prefab == null || prefab.name != item || drop.m_itemData.m_stack <= 0 ||
                            !zones.IsZoneLoaded(drop.transform.position)) continue;
                        sourceAt = drop.transform.position;
                    }
                    else
                    {
                        Pickable pickable = hit.GetComponentInParent<Pickable>();
                        // The shared wild-forage predicate decides which pickables count.
                        if (pickable == null || pickable.m_itemPrefab == null || pickable.m_itemPrefab.name != item ||
                            !zones.IsZoneLoaded(pickable.transform.position) ||
                            !NativeWildForageSource.Allows(pickable, false)) continue;
                        sourceAt = pickable.transform.position;
                    }
                    // Distance is horizontal and measured from the origin, not from the sphere
                    // center; e.g. a source at x 3, z 4 from origin 0, 0 is 5 m.
                    float dx = sourceAt.x - originX, dz = sourceAt.z - originZ;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (float.IsNaN(nearest) || d < nearest) nearest = d;
                }
                // The reading is always marked measured here; nearest stays NaN when nothing
                // matched.
                return new Core.Sources.LooseSourceReading(true, truncated, nearest);
            }
        }

        /// <summary>
        /// Decides whether the item has a source near the position; once known, the radius is clamped to 32–64 m.
        /// </summary>
        internal static ProgressionSourceStatus Status(CompanionHumanoid body, string item, Vector3 position, out float radius)
        {
            // The radius starts at 32 and stays there unless a known decision replaces it.
            radius = 32f;
            // A null body or an empty item is Unknown, without consulting source memory.
            if (body == null || string.IsNullOrEmpty(item)) return ProgressionSourceStatus.Unknown;
            // Any exception from the hooks, rules, probes or diagnostics gives Unknown; radius
            // keeps whatever was last assigned.
            try
            {
                var stationary = SourceMemoryHooks.ChainReach(body, item);
                var evidence = new Evidence(body, item, position);
                var decision = Core.Sources.ChainSourceRules.Decide(evidence, stationary.Go, stationary.Radius);
                // Only a known decision changes the radius, clamped to 32–64 m: 20 becomes 32, 80
                // becomes 64, and 45 stays 45.
                if (decision.Known) radius = Mathf.Clamp(decision.Radius, 32f, 64f);
                // Tool-route decisions are not written to the session diagnostics; all others are
                // logged with their description.
                if (decision.Evidence != Core.Sources.ChainSourceEvidence.ToolRoute)
                    CompanionDiagnostics.RecordSession("chain-source", "item=" + item + "; " + decision.Describe());
                return decision.Status;
            }
            catch (Exception) { return ProgressionSourceStatus.Unknown; }
        }

        /// <summary>
        /// True only for a known plan that is a harvest.
        /// </summary>
        private static bool UsesToolRoute(string item)
        {
            NativeResourcePlan plan = NativeResourceLive.PlanFor(item);
            return plan.Known && plan.IsHarvest;
        }

        /// <summary>
        /// Bounded READ-ONLY sweep for the nearest loose drop or wild pickable of this item.
        /// </summary>
        private static Core.Sources.LooseSourceResult PickupInSight(string item, Vector3 position, float from, float to)
        {
            // Without a zone system nothing is timed or swept.
            if (ZoneSystem.instance == null) return Core.Sources.LooseSourceResult.Nothing;
            long begun = PerfProbe.Begin(PerfCategory.ForageScan);
            try
            {
                // LooseSourceSweep drives Scene.Read across the ring between from and to around
                // the position.
                return Core.Sources.LooseSourceSweep.Run(
                    new Scene(item, position), position.x, position.z, from, to);
            }
            catch (Exception) { return Core.Sources.LooseSourceResult.Nothing; }
            finally
            {
                // Clears the whole shared buffer, even after an exception, before the timing is
                // closed.
                Array.Clear(colliders, 0, colliders.Length);
                PerfProbe.End(PerfCategory.ForageScan, begun, 0);
            }
        }
    }
}
