using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Valheim-facing edge of the bring-me errand: start gating, data gathering and task driving. The
    // arithmetic stays in Core/BringMeRules; this file owns the game state and the reason strings.
    internal static class BringMeAdapter
    {
        // One companion, one commander, single-player only. The gate weighs the commander's distance,
        // danger, other work and the chest chain; then the candidates and chests are planned and the
        // errand starts.
        internal static DialogueExecutionResult Order(CompanionHumanoid body, int amount, string mode, string phrase)
        {
            try
            {
                Player player = Player.m_localPlayer;
                CompanionEconomy economy = body != null ? body.GetComponent<CompanionEconomy>() : null;
                // Only the local player who commands this body, in a session with no peers, may
                // order.
                bool spoken = player != null && body != null && economy != null
                              && player.GetPlayerID() == body.Commander && ZNet.instance != null
                              && ZNet.instance.GetPeerConnections() == 0 && body.CanInteractLocally();
                float range = BringMeSettings.CommanderRange;
                string cause = "";
                bool chain = economy != null && economy.ChainReady(out cause);
                // Stale errand state is cleared only when the chest chain is ready.
                if (chain && body != null) BringMeRuntime.ClearStale(body);
                // At or below 30% health, an order for nothing but healing items passes that on to
                // the danger check.
                bool healing = spoken && player.GetHealthPercentage() <= 0.3f && AllHealing(ItemHandoverAdapter.ResolvePrefabs(phrase));
                BringMeRefusal gate = BringMeRules.Gate(new BringMeGateFacts(
                    BringMeSettings.Enabled, spoken,
                    spoken && DangerNow(body, player, healing),
                    spoken && Busy(body, economy), chain,
                    spoken ? Vector3.Distance(body.transform.position, player.transform.position) : float.MaxValue,
                    range));
                if (gate != BringMeRefusal.None)
                    return Refuse(body, gate, phrase, range, cause);

                HashSet<string> prefabs = ItemHandoverAdapter.ResolvePrefabs(phrase);
                if (prefabs.Count == 0) return Refuse(body, BringMeRefusal.UnknownItem, phrase, range, "");
                Inventory pack = body.GetInventory();
                List<BringMeCandidate> candidates = new List<BringMeCandidate>();
                // Ordinal order keeps the candidate list the same on every run whatever order the
                // set yields.
                foreach (string prefab in prefabs.OrderBy(p => p, StringComparer.Ordinal))
                {
                    ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
                    // Quest items and prefabs without shared item data are never fetched.
                    if (drop == null || drop.m_itemData?.m_shared == null || drop.m_itemData.m_shared.m_questItem) continue;
                    ItemDrop.ItemData item = drop.m_itemData;
                    string name = BaseLogisticsNames.DisplayName(prefab);
                    candidates.Add(new BringMeCandidate(prefab, name,
                        ItemHandoverRules.IsExactName(phrase, prefab, name),
                        item.m_shared.m_maxStackSize, item.GetWeight(1), EconomyInventory.Capacity(pack, item)));
                }

                Vector3? baseCenter = GatherLimitRuntime.TryBase(body, out Vector3 b) ? b : (Vector3?)null;
                List<BringMeChest> chests = economy.ChainContainers(out _, baseCenter).Select(c =>
                    new BringMeChest(c.Id, c.Distance, c.Reserve, c.Verified, c.Items)).ToList();
                // Carry envelope: 85% of max carry, never above 300, minus what the pack already
                // weighs. Max 300 with 100 carried gives 255 - 100 = 155; max 400 caps at 300. It
                // can go negative when the pack is already heavy.
                float room = Math.Min(300f, body.MaxCarryWeight() * 0.85f) - pack.GetTotalWeight();
                // This 40 and the 40 given to the refusal text in Refuse must stay equal.
                BringMePlan plan = BringMeRules.Plan(mode, amount, candidates, chests, room, 40f);
                if (!plan.Ok)
                    return Refuse(body, plan.Refusal == BringMeRefusal.None ? BringMeRefusal.NotInChests : plan.Refusal,
                        plan.Name.Length > 0 ? plan.Name : phrase, range, "");

                BringMeErrand errand = new BringMeErrand(body, plan, mode, range);
                // Begin can still refuse if another errand slipped in since the gate.
                if (!BringMeRuntime.Begin(body, errand)) return Refuse(body, BringMeRefusal.Busy, plan.Name, range, "");
                CompanionDiagnostics.Record(body, "bring-me-start", "item=" + plan.Prefab + "; wanted=" + plan.Wanted
                                            + "; planned=" + plan.Planned + "; stock=" + plan.InStock + "; legs=" + plan.Legs.Count + "; short=" + plan.Short);
                return DialogueExecutionResult.Accepted(BringMeText.Started(plan));
            }
            catch (Exception error)
            {
                // Any exception becomes a rejection; only the exception's type name is recorded
                // and shown.
                CompanionDiagnostics.Record(body, "bring-me-refused", "reason=" + error.GetType().Name);
                return DialogueExecutionResult.Rejected(DialogueLiveText.Format("dlg.handover.failed", error.GetType().Name));
            }
        }

        private static DialogueExecutionResult Refuse(CompanionHumanoid body, BringMeRefusal why, string name, float range, string detail)
        {
            CompanionDiagnostics.Record(body, "bring-me-refused", "why=" + why + (detail.Length > 0 ? "; " + detail : ""));
            return DialogueExecutionResult.Rejected(BringMeText.Refusal(why, name, (int)Math.Round(range), 40));
        }

        // Danger for the errand: the companion dead or attacking, a creature targeted, or the
        // commander in peril. The healing flag is passed on to the peril rule.
        internal static bool DangerNow(CompanionHumanoid body, Player player, bool healing = false)
        {
            if (body.IsDead() || body.InAttack()) return true;
            var ai = body.GetComponent<CompanionAI>();
            if (ai != null && ai.GetTargetCreature() != null) return true;
            return player != null && BringMeRules.Peril(player.IsDead(), player.GetHealthPercentage(), healing,
                ai == null || ai.RealThreatAroundNow);
        }

        // A consumable: food, meads and potions.
        internal static bool IsHealingItem(string prefab)
        {
            ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData?.m_shared != null
                   && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        private static bool AllHealing(ICollection<string> prefabs)
        {
            // An empty set is never all healing, so an unresolved phrase cannot lower the peril
            // bar.
            if (prefabs.Count == 0) return false;
            foreach (string prefab in prefabs) if (!IsHealingItem(prefab)) return false;
            return true;
        }

        // Another errand, economy task, base operation, cooking order, haul, sort, repair, smelting
        // round or charcoal round owns its legs — starting a second would fight it for the body.
        internal static bool Busy(CompanionHumanoid body, CompanionEconomy economy)
        {
            if (BringMeRuntime.Active(body) || economy.ActiveTask != null) return true;
            var keeper = body.GetComponent<CompanionBaseKeeper>();
            var cooking = body.GetComponent<CompanionCooking>();
            // The keeper blocks only outside its rounds, cooking only for an explicit order that
            // is not an autonomous job.
            if ((keeper != null && keeper.Active && !keeper.RoundActive)
                || (cooking != null && cooking.ExplicitOrderActive && !cooking.AutonomousJobActive)) return true;
            return body.GetComponent<CompanionLogistics>()?.Active == true
                || body.GetComponent<CompanionHaul>()?.Active == true
                || body.GetComponent<CompanionChestSort>()?.Active == true
                || body.GetComponent<CompanionGoalLoop>()?.Open == true
                || body.GetComponent<CompanionCampaign>()?.Open == true
                || body.GetComponent<ProgressionDriver>()?.Active == true
                || body.GetComponent<CompanionRepair>()?.Active == true
                || body.GetComponent<CompanionSmelter>()?.Active == true
                || body.GetComponent<CompanionCharcoal>()?.Open == true;
        }
    }

    // The per-Update driver: feeds the session the world's facts in a fixed order and performs the
    // one leg it returns — walk to a chest and take, walk back, hand out, or stop.
    internal sealed class BringMeErrand
    {
        private const int MaximumAttempts = 4;        // failed queue tries against one leg before moving on
        private const float RetrySeconds = 3f;        // pause between failed tries against one chest
        internal readonly BringMePlan Plan;
        internal readonly BringMeSession Session;
        internal bool Ended { get; private set; }

        internal readonly long Command, Author, World;
        internal readonly float Range;
        private string detail = "";
        private int legIndex;
        private int attempts;
        private string task = "";                     // the chain task currently taking, if any
        private int taskUnits, packBefore;
        private float taskStarted;
        private float retryAt;
        private bool fetchOver;
        private float nextHand;
        // Where the commander stood when the order was given; how far he has moved since is fed to
        // the session.
        private readonly Vector3 commanderStart;
        private string handover = "";
        private readonly bool healing;

        internal BringMeErrand(CompanionHumanoid body, BringMePlan plan, string mode, float range)
        {
            Plan = plan;
            Range = range;
            Author = body.Commander;
            // Fixed at the order; Step compares it so a change of world ends the errand. It is 0
            // when there is no network instance.
            World = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            // Command stamp at order time; Step treats any different stamp as a newer order.
            Command = body.GetComponent<ZNetView>().GetZDO().GetLong("lc_last_command", 0L);
            Session = new BringMeSession(new BringMeLedger(plan.Planned), Time.time, range);
            // With no local player the body's own position stands in as the start.
            commanderStart = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
                                                          : body.transform.position;
            // Computed once, so the peril rule keeps the same healing flag for the whole errand.
            healing = BringMeAdapter.IsHealingItem(plan.Prefab);
        }

        private int Count(CompanionHumanoid body)
        {
            return EconomyInventory.CountHeld(body.GetInventory(), Plan.Prefab);
        }

        // "<creator>:<index>", both parts in invariant decimal form.
        private static bool TryKey(string key, out ZDOID id)
        {
            id = ZDOID.None;
            int split = key.IndexOf(':');
            return split > 0 && long.TryParse(key.Substring(0, split), System.Globalization.NumberStyles.Integer,
                       System.Globalization.CultureInfo.InvariantCulture, out long creator)
                   && uint.TryParse(key.Substring(split + 1), System.Globalization.NumberStyles.Integer,
                       System.Globalization.CultureInfo.InvariantCulture, out uint index)
                   && (id = new ZDOID(creator, index)) == id;
        }

        // False once the errand ends — the body takes the step's destination only while this is
        // driving.
        internal bool Step(CompanionHumanoid body, float dt, SurvivalNeeds needs,
                           out Vector3 destination, out float stop, out string status, out bool moves)
        {
            destination = body.transform.position; stop = 1.5f; status = ""; moves = false;
            ZNetView view = body.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || body.IsDead())
            {
                Close(body, BringMeEnd.None, true);          // died under load: drop it silently
                return false;
            }
            Player player = Player.m_localPlayer;
            bool spoken = player != null && !player.IsDead() && player.GetPlayerID() == Author
                          && body.Commander == Author && ZNet.instance != null
                          && ZNet.instance.GetPeerConnections() == 0 && ZNet.instance.GetWorldUID() == World;
            // Unspoken ticks feed float.MaxValue for both distance and movement.
            float commander = spoken ? Vector3.Distance(body.transform.position, player.transform.position) : float.MaxValue;
            float moved = spoken ? BringMeRules.CommanderMoved(commanderStart.x, commanderStart.y, commanderStart.z,
                player.transform.position.x, player.transform.position.y, player.transform.position.z) : float.MaxValue;
            // A newer command stamp than the one recorded at the order means a second order arrived.
            bool superseded = view.GetZDO().GetLong("lc_last_command", 0L) != Command;
            bool peril = needs.UnsafeEnvironment || BringMeAdapter.DangerNow(body, spoken ? player : null, healing);
            BringMePhase phase = Session.Phase;
            // A hand is in reach only on the way back or at handover, within 2.6 of the commander.
            bool inReach = spoken && (phase == BringMePhase.Return || phase == BringMePhase.Handover)
                           && commander <= 2.6f && body.CanInteractLocally();
            BringMeDecision decision = Session.Tick(new BringMeTick(Time.time, superseded, !spoken, moved, peril, fetchOver, inReach));
            CompanionEconomy economy = body.GetComponent<CompanionEconomy>();
            // Runs before the switch, so a take still in flight is aborted and credited even when
            // this tick ends the errand.
            if (Session.Phase != BringMePhase.Fetch && task.Length > 0) Settle(body, economy, "the fetch ended");
            switch (decision.Step)
            {
                case BringMeStep.Fetch: status = BringMeText.StatusFetch(Plan.Name); DriveFetch(body, economy, dt, ref destination, ref stop, ref moves, ref status); return true;
                case BringMeStep.Walk: destination = player.transform.position; stop = 2f; moves = true; status = BringMeText.StatusReturn(Plan.Name); return true;
                case BringMeStep.Hand: status = BringMeText.StatusReturn(Plan.Name); Hand(body); return true;
                default: Close(body, decision.End, false); return false;
            }
        }

        // One pass of whatever the fetch phase owes right now: finish the task in flight, or start
        // the current leg's queue.
        private void DriveFetch(CompanionHumanoid body, CompanionEconomy economy, float dt,
                                ref Vector3 destination, ref float stop, ref bool moves, ref string status)
        {
            if (economy == null) { detail = "no economy module"; fetchOver = true; return; }
            if (task.Length > 0) { DriveTask(body, economy, dt, ref destination, ref stop, ref moves, ref status); return; }
            while (legIndex < Plan.Legs.Count)
            {
                BringMeLeg leg = Plan.Legs[legIndex];
                int remaining = Math.Min(leg.Units, Plan.Planned - Session.Ledger.Taken);
                if (remaining < 1) { NextLeg(); continue; }
                // Placed after the remaining check, so a leg with nothing left is skipped even
                // during a retry wait.
                if (Time.time < retryAt) return;
                // An unready chain counts as a failed attempt against this leg.
                if (!economy.ChainReady(out string cause)) { detail = cause; Retry(); return; }
                Vector3? baseCenter = GatherLimitRuntime.TryBase(body, out Vector3 b) ? b : (Vector3?)null;
                // Re-read the chest at queue time: weight may have changed since planning.
                ProgressionContainer current = economy.ChainContainers(out _, baseCenter)
                    .FirstOrDefault(c => c.Id == leg.Chest && c.Verified);
                // A chest's reserve is held back from the take, and a negative reserve counts as
                // 0: 20 stocked with a reserve of 5 leaves 15.
                int stock = current != null && current.Items.TryGetValue(leg.Prefab, out int stocked)
                    ? stocked - Math.Max(0, current.Reserve) : 0;
                // An emptied chest or a full pack skips the leg at once and resets attempts; with
                // a full pack every later leg is skipped the same way.
                if (stock < 1) { detail = BaseLogisticsNames.DisplayName(leg.Prefab) + ": " + CoreText.Text(BringMeTexts.ChestEmptied); NextLeg(); continue; }
                int units = Math.Min(remaining, stock);
                int room = Room(body);
                if (room < 1) { detail = CoreText.Text(BringMeTexts.PackFull); NextLeg(); continue; }
                units = Math.Min(units, room);
                string id = "", why = "";
                if (!TryKey(leg.Chest, out ZDOID container) || !economy.ChainQueueTake(container, leg.Prefab, units, out id, out why, true))
                { detail = string.IsNullOrEmpty(why) ? CoreText.Text(BringMeTexts.BadChest) : why; Retry(); return; }
                // The pack count before the take is what Settle measures the gain against.
                task = id; taskUnits = units; packBefore = Count(body); taskStarted = Time.time;
                // Driven in the same tick it was queued.
                DriveTask(body, economy, dt, ref destination, ref stop, ref moves, ref status);
                return;
            }
            // Every leg was tried; the session learns this on its next tick.
            fetchOver = true;
        }

        private int Room(CompanionHumanoid body)
        {
            ItemDrop drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Plan.Prefab)?.GetComponent<ItemDrop>() : null;
            if (drop == null) return 0;
            float weight = drop.m_itemData.GetWeight(1);
            // The same carry envelope the plan counted.
            float room = Math.Min(300f, body.MaxCarryWeight() * 0.85f)
                - body.GetInventory().GetTotalWeight();
            // The 0.0001 keeps an exact fit from rounding down: room 10 and weight 2.5 give 4
            // units. A weightless item is limited only by stack capacity, and the cast is in range
            // because Capacity is an int.
            return (int)Math.Min(weight > 0f ? (long)Math.Floor((Math.Max(0f, room) + 0.0001f) / weight) : long.MaxValue,
                EconomyInventory.Capacity(body.GetInventory(), drop.m_itemData));
        }

        // A leg that will not start waits and is eventually left: another chest may hold the sum.
        private void Retry()
        {
            // Four failures, three seconds apart: failures at t, t+3 and t+6 wait, and the fourth
            // at t+9 moves to the next leg.
            if (++attempts >= MaximumAttempts) NextLeg(); else retryAt = Time.time + RetrySeconds;
        }

        private void NextLeg() { legIndex++; attempts = 0; retryAt = 0f; }

        // One take in flight: drive the limb to the chest through the ordinary economy movement,
        // and count the take only once it is saved in full and the pack holds it.
        private void DriveTask(CompanionHumanoid body, CompanionEconomy economy, float dt,
                               ref Vector3 destination, ref float stop, ref bool moves, ref string status)
        {
            stop = economy.InteractionStopDistance;
            // A take running past 120 seconds is settled with whatever it achieved.
            if (Time.time - taskStarted > 120f)
            { detail = CoreText.Format(BringMeTexts.TakeTooLong, 120.ToString(System.Globalization.CultureInfo.InvariantCulture)); Settle(body, economy, "the take ran too long"); return; }
            // The timeout is checked first so a take stuck mid-move still ends.
            if (economy.HasPendingOperation || economy.Failed) return;       // a take mid-move: patience
            // Any change in author, item, kind or requested units means the task is no longer the
            // one queued here.
            if (!economy.ChainTryGetTask(task, out EconomyTask owned) || owned == null
                || owned.Author != Author || owned.Item != Plan.Prefab
                || owned.Kind != EconomyTaskKind.TakeItems || owned.Requested != taskUnits)
            { detail = CoreText.Text(BringMeTexts.TaskChanged); Settle(body, economy, "the take task changed"); return; }
            if (owned.Status == EconomyTaskStatus.Completed)
            {
                // Completed but not yet saved in full or not yet in the pack: wait. The 120-second
                // limit above still ends the wait if it never lands.
                if (!economy.BaseKeepingTakeSaved(task, Plan.Prefab, taskUnits, out int saved)
                    || saved != taskUnits || Count(body) < saved) return;
                if (!Session.Ledger.NoteTaken(saved)) detail = CoreText.Text(BringMeTexts.LedgerRefused);
                task = ""; NextLeg(); return;
            }
            // A system interruption is not an end; it falls through to be resumed below.
            if (owned.Terminal || owned.Status == EconomyTaskStatus.Blocked
                || (owned.Status == EconomyTaskStatus.Interrupted && !owned.SystemInterruption))
            { detail = owned.Reason.Length > 0 ? owned.Reason : CoreText.Text(BringMeTexts.TaskEnded); Settle(body, economy, "the take ended " + owned.Status); return; }
            // Movement is driven only while the economy is running this very task.
            if (economy.ActiveTask?.Id != task) return;
            economy.ResumeAfterInterruption();
            moves = economy.Evaluate(dt, out destination, out status);
            stop = economy.InteractionStopDistance;
        }

        // End of a take: the task's completed count, capped by what the pack gained beyond the count
        // before, is what it achieved; the task itself is aborted.
        private void Settle(CompanionHumanoid body, CompanionEconomy economy, string why)
        {
            // Close calls this without checking, so no task in flight means nothing to settle.
            if (task.Length == 0) return;
            int achieved = 0;
            if (economy != null && economy.ChainTryGetTask(task, out EconomyTask done) && done != null)
            {
                // Credit only what both the task reports and the pack actually gained: 10
                // completed but only 7 more in the pack counts 7.
                achieved = Math.Min(done.Completed, Math.Max(0, Count(body) - packBefore));
                economy.ChainAbort(task, "bring me: " + why);
            }
            // Capped so the ledger never goes past the planned total.
            if (achieved > 0) Session.Ledger.NoteTaken(Math.Min(achieved, Plan.Planned - Session.Ledger.Taken));
            task = ""; NextLeg();
        }

        // At most every two seconds: note what left the pack unhanded, then hand the commander what
        // the ledger allows — a problem keeps the batch in the pack and is logged, never thrown.
        private void Hand(CompanionHumanoid body)
        {
            // Throttles hand attempts to one every two seconds.
            if (Time.time < nextHand) return;
            nextHand = Time.time + 2f;
            BringMeLedger ledger = Session.Ledger;
            int carried = Count(body);
            // Anything missing from the pack beyond the residual is booked as gone: residual 10
            // with 7 carried books 3.
            if (carried < ledger.Residual && ledger.NoteGone(ledger.Residual - carried)) detail = CoreText.Text(BringMeTexts.GoneFromPack);
            int want = ledger.HandNow(carried);
            if (want < 1) return;
            bool good = ItemHandoverAdapter.Deliver(body, Plan.Prefab, want, out int moved, out string said, out string why);
            if (moved > 0)
            {
                if (!Session.NoteHand(moved)) detail = CoreText.Text(BringMeTexts.LedgerRefused);
                handover = handover.Length > 0 ? handover + " " + said : said;
            }
            else Session.NoteHand(0);
            if (!good || why.Length > 0) detail = why;
            if (moved < want)
            {
                // One diagnostic line per short hand.
                CompanionDiagnostics.RecordDecision(body, "bring-me-hand",
                    "asked=" + want + "; moved=" + moved + "; tries=" + Session.HandFailures + "/" + 4 + "; in pack=" + Count(body) + "; why=" + (why.Length > 0 ? why : "none given"));
            }
        }

        // One route out for every ending: a spoken end tells the commander one report, and every
        // end leaves a ledger line in the decision log.
        internal void Close(CompanionHumanoid body, BringMeEnd end, bool silent)
        {
            // Close can be reached from several paths; only the first call acts.
            if (Ended) return;
            Ended = true;
            // Errors here are swallowed so the ending always completes and logs.
            try { Settle(body, body.GetComponent<CompanionEconomy>(), "the errand ended"); } catch (Exception) { }
            BringMeLedger ledger = Session.Ledger;
            if (ledger.Delivered > 0)
            {
                try
                {
                    body.GetComponent<CompanionAI>()?.IdleNoteFetched(ledger.Delivered);
                }
                catch (Exception) { }
            }
            // A silent end tells the commander nothing, but still leaves a log line.
            if (silent || end == BringMeEnd.None)
            {
                string log = "end=silent; item=" + Plan.Prefab + "; taken=" + ledger.Taken + "; delivered=" + ledger.Delivered + "; residual=" + ledger.Residual;
                BringMeRuntime.NoteEnd(body, log);
                CompanionDiagnostics.RecordDecision(body, "bring-me-end", log);
                return;
            }
            string said = BringMeText.Report(end, ledger, Plan.Name, Plan.Short, Plan.Wanted, handover, detail,
                (int)Math.Round(Range));
            // Status is set before telling, so it stays even if telling throws.
            body.Status = said;
            try { body.TellCommander(said); } catch (Exception) { }
            string record = "end=" + end + "; item=" + Plan.Prefab + "; wanted=" + Plan.Wanted + "; taken=" + ledger.Taken
                            + "; delivered=" + ledger.Delivered + "; gone=" + ledger.Gone + "; residual=" + ledger.Residual
                            + "; hand tries failed=" + Session.HandFailures + "; detail=" + (detail.Length > 0 ? detail : "none");
            BringMeRuntime.NoteEnd(body, record);
            CompanionDiagnostics.RecordDecision(body, "bring-me-end", record);
        }
    }
}
