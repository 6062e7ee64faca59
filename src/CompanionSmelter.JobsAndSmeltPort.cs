/*
 * Drives a companion's smelting. It resolves spoken ore names against nearby furnaces and answers
 * resume, cancel and status requests. It also lets a progression chain preflight, start, poll and
 * abort a smelt, and implements ISmeltPort over the companion's inventory and the current
 * furnace's network object. Commands read and change shared fields: job, record, processing,
 * status text and reporting flags. Within the port, Debit fills the removed templates and
 * lastCheated, which NewStack, Credit and SendOre then reuse. Resume, Cancel and StatusText give
 * an open station-processing record priority over the smelt job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed partial class CompanionSmelter : MonoBehaviour, ISmeltPort
    {
        /// <summary>
        /// Returns the matched ore prefab, or "" with a failure message set. It first matches the
        /// spoken name against the ore inputs of every supported furnace. A unique match wins at
        /// once. If the match is ambiguous, it narrows to ores the companion holds. If the name is
        /// unknown, it tries matching the spoken name as a product instead. When nothing resolves
        /// and the name wasn't ambiguous, a wind-powered machine that would accept the name
        /// replaces the failure with a wind-specific message.
        /// </summary>
        private string ResolveOre(string spoken, List<Smelter> smelters, out string failure)
        {
            // This default stands for every path that ends at the final return without replacing
            // it.
            failure = F("smelt.unknown_ore", spoken);
            var options = new List<CraftNameEntry>();
            // Ordinal de-duplication lists an ore offered by several furnaces once, so furnace
            // count alone never makes a name ambiguous.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Smelter furnace in smelters)
            {
                SmelterSpec spec = SpecOf(furnace);
                if (!spec.Supported) continue;
                foreach (KeyValuePair<string, string> conv in spec.Conversions)
                    if (seen.Add(conv.Key)) options.Add(new CraftNameEntry(conv.Key, Name(conv.Key)));
            }
            CraftNameMatch match = CraftNameResolver.Resolve(spoken, options);
            if (match.Status == CraftNameStatus.Unique) return match.Prefab;
            if (match.Status == CraftNameStatus.Ambiguous)
            {
                // Only raw presence counts here (any units, protected ones included). If, say, two
                // ores match and just one is carried, that one is returned.
                var held = match.Options.Where(o => EconomyInventory.Count(body.GetInventory(), o.Prefab) > 0).ToList();
                if (held.Count == 1) return held[0].Prefab;
                // An option with an empty display name falls back to its prefab in the listed
                // choices.
                failure = F("smelt.ambiguous", spoken, string.Join("; ", match.Options.Select(o => o.Display.Length > 0 ? o.Display : o.Prefab)));
            }
            if (match.Status == CraftNameStatus.Unknown)
            {
                var pairs = new List<KeyValuePair<string, string>>();
                foreach (Smelter furnace in smelters)
                {
                    SmelterSpec spec = SpecOf(furnace);
                    if (spec.Supported) pairs.AddRange(spec.Conversions);
                }
                // Lets a spoken product name map back to the ore that produces it. A non-empty
                // result is returned as the ore.
                string byProduct = CraftNameResolver.OreByProduct(spoken, pairs, Name);
                if (byProduct.Length > 0) return byProduct;
            }
            // The ambiguity message is kept as is. Otherwise the unknown-ore text may be swapped
            // for a more specific explanation.
            if (match.Status != CraftNameStatus.Ambiguous)
            {
                foreach (Smelter furnace in smelters)
                {
                    SmelterSpec spec = SpecOf(furnace);
                    if (!spec.Valid || !spec.PoweredByWind) continue;
                    var list = new List<CraftNameEntry>();
                    foreach (KeyValuePair<string, string> c in spec.Conversions) list.Add(new CraftNameEntry(c.Key, Name(c.Key)));
                    // A wind machine is skipped unless the name resolves uniquely among its inputs
                    // or matches one of its products.
                    if (CraftNameResolver.Resolve(spoken, list).Status != CraftNameStatus.Unique
                        && CraftNameResolver.OreByProduct(spoken, spec.Conversions, Name).Length == 0) continue;
                    failure = F("smelt.wind", MachineName(furnace), spoken);
                    break;
                }
            }
            return "";
        }

        /// <summary>
        /// Picks the ore with the most spare units (held minus protected) among furnaces allowed
        /// for generic orders. Ties go to the ordinally smaller key, so spare counts of 5 for keys
        /// "A" and "B" pick "A". Since bestCount starts at 0 and a tie needs a positive count, an
        /// ore with zero or negative spare is never chosen. If nothing is spare, the result is "".
        /// </summary>
        private string HeldOre(List<Smelter> smelters)
        {
            string best = "";
            int bestCount = 0;
            foreach (Smelter furnace in smelters)
            {
                SmelterSpec spec = SpecOf(furnace);
                if (!SmeltRules.GenericOrderMachine(spec)) continue;
                foreach (KeyValuePair<string, string> conv in spec.Conversions)
                {
                    int count = EconomyInventory.Count(body.GetInventory(), conv.Key) - Protect(conv.Key);
                    if (count > bestCount || (count == bestCount && count > 0 && string.CompareOrdinal(conv.Key, best) < 0)) { best = conv.Key; bestCount = count; }
                }
            }
            return best;
        }

        /// <summary>
        /// Resumes a suspended station-processing record first if there is one. Otherwise it checks
        /// authorization and state, clears or refuses a held journal, and checks fuel at the
        /// suspended furnace. It then restarts the job at the current network time and saves it.
        /// </summary>
        internal DialogueExecutionResult Resume(Player player)
        {
            if (LoadProcessing() && processing != null && processing.Record.Phase == StationProcessingPhase.Suspended)
            {
                if (!ResumeProcessing(player)) return DialogueExecutionResult.Rejected(ProcessingStatus());
                return DialogueExecutionResult.Accepted(ProcessingStatus());
            }
            if (!Authorized(player) || !EnsureLoaded()) return DialogueExecutionResult.Rejected(stateFailed ? EconomyLiveText.Format("eco.smelt.state_damaged", stateError) : T("smelt.not_ready"));
            if (record != null && record.Pending != null)
            {
                // Recovery gets one attempt. A journal that stays pending blocks the resume.
                TryRecover();
                if (record.Pending != null) return DialogueExecutionResult.Rejected(ReasonText(SmeltReason.JournalHeld));
            }
            // Resolves the suspended job's furnace by key. When the key no longer resolves, the
            // fuel check below is skipped and the resume proceeds.
            Smelter suspended = job != null && job.Record.Phase == SmeltPhase.Suspended ? ResolveSmelter(job.Record.SmelterKey) : null;
            if (suspended != null)
            {
                SmelterSpec spec = SpecOf(suspended);
                if (SmeltRules.ResumeRefusal(spec, ObserveOnly(suspended)) != null)
                    return DialogueExecutionResult.Rejected(F("smelt.resume.nofuel", ObserveOnly(suspended).Queued, Name(job.Record.Ore), Name(spec.FuelItem)));
            }
            // Also rejects when job.Resume itself refuses. The reply distinguishes a running job
            // from having nothing suspended.
            if (job == null || job.Record.Phase != SmeltPhase.Suspended || !job.Resume(ZNet.instance.GetTimeSeconds()))
                return DialogueExecutionResult.Rejected(job != null && job.Running ? T("smelt.busy") : T("smelt.none_to_resume"));
            // Stamps the job with the last command number stored on this companion's ZDO, or 0 if
            // none is stored.
            job.Record.Command = view.GetZDO().GetLong("lc_last_command", 0L);
            // A resumed job that couldn't be saved is interrupted again rather than left running
            // unsaved.
            if (!SaveRecord(job.Record)) { job.Interrupt(SmeltReason.NotSaved); return DialogueExecutionResult.Rejected(ReasonText(SmeltReason.NotSaved)); }
            // Clearing this flag lets the job's next conclusion be reported. The navigation reset
            // is requested for the restarted job.
            concludedReported = false;
            navigationReset = true;
            return DialogueExecutionResult.Accepted(F("smelt.resumed", job.Record.Loaded, job.Record.Received));
        }

        /// <summary>
        /// Cancels, in order of priority: an authorized non-terminal processing record, an active
        /// fuel feed, then a pending charcoal smelt and any open smelt job. Each path returns its
        /// own reply.
        /// </summary>
        internal DialogueExecutionResult Cancel(Player player)
        {
            if (Authorized(player) && LoadProcessing() && processing != null && !processing.Record.Terminal)
            {
                if (!CancelProcessing()) return DialogueExecutionResult.Rejected(ProcessingText("stationprocess.saved"));
                return DialogueExecutionResult.Accepted(ProcessingText("stationprocess.cancelled"));
            }
            if (!Authorized(player) || !EnsureLoaded()) return DialogueExecutionResult.Rejected(stateFailed ? EconomyLiveText.Format("eco.smelt.state_damaged", stateError) : T("smelt.not_ready"));
            // Sweep state is reset on every path past the load check, including those that find
            // nothing to cancel.
            sweepJobs = 0; sweepNext = false;
            if (FuelFeedActive) { EndFuelFeed("cancelled"); return DialogueExecutionResult.Accepted(T("smelt.cancelled.none")); }
            // The charcoal component is optional. Without it, this counts as nothing cancelled.
            bool charcoal = GetComponent<CompanionCharcoal>()?.CancelPendingSmelt() ?? false;
            if (job == null || !job.Record.Open)
                return charcoal ? DialogueExecutionResult.Accepted(T("smelt.cancelled.none")) : DialogueExecutionResult.Rejected(T("smelt.none_to_cancel"));
            // Expected units and output are read before cancelling, so the reply reports what the
            // job still owed.
            int lost = job.Record.Expected;
            string item = job.Record.Output;
            job.Cancel(); SaveRecord(job.Record);
            // The cancelled job is marked as already reported, and its summary becomes both the
            // last result and the status text.
            concludedReported = true; navigationReset = true;
            lastResult = SmeltTexts.Summary(job.Record, T, Name);
            status = lastResult;
            return DialogueExecutionResult.Accepted(lost > 0 ? F("smelt.cancelled", lost, Name(item)) : T("smelt.cancelled.none"));
        }

        public string StatusText()
        {
            // Processing text is shown while that record is active, suspended or held. Otherwise
            // the smelt job's summary is used.
            if (LoadProcessing() && processing != null && (processing.Record.Active || processing.Record.Phase == StationProcessingPhase.Suspended || processing.Record.Held)) return ProcessingStatus();
            if (!EnsureLoaded())
                return stateFailed ? EconomyLiveText.Format("eco.smelt.state_damaged", stateError) : T("smelt.not_ready");
            if (job == null || job.Record.Phase == SmeltPhase.Idle) return T("smelt.status.none");
            string text = SmeltTexts.Summary(job.Record, T, Name);
            // Live status text is appended only while the job is running.
            if (job.Record.Running && status.Length > 0) text += " " + status;
            return text;
        }

        /// <summary>
        /// Parses "smelt:&lt;smelter&gt;:&lt;ore&gt;&gt;&lt;output&gt;". For example,
        /// "smelt:A:B&gt;C" gives smelter A, ore B and output C. The smelter ends at the first
        /// colon after the 6-character prefix, and the ore ends at the first '&gt;'. The output
        /// keeps everything after that '&gt;'.
        /// </summary>
        private static bool ParseProducer(string producer, out string smelterPrefab, out string ore, out string output)
        {
            smelterPrefab = ore = output = "";
            if (!producer.StartsWith("smelt:", StringComparison.Ordinal)) return false;
            string rest = producer.Substring(6);
            int colon = rest.IndexOf(':');
            // colon <= 0 rejects an empty smelter name. A missing colon yields -1.
            if (colon <= 0) return false;
            smelterPrefab = rest.Substring(0, colon);
            string pair = rest.Substring(colon + 1);
            int arrow = pair.IndexOf('>');
            // Rejects a missing '>' or an empty ore or output on either side of it.
            if (arrow <= 0 || arrow >= pair.Length - 1) return false;
            ore = pair.Substring(0, arrow);
            output = pair.Substring(arrow + 1);
            return smelterPrefab.Length > 0;
        }

        /// <summary>
        /// Read-only check before a chain step. It returns null when the step can go ahead, or else
        /// a message. It follows the same order of refusals as StartForChain. Any exception becomes
        /// a message naming only the exception type.
        /// </summary>
        internal string Preflight(ProgressionStep step)
        {
            try
            {
                if (!CommanderGate() || !EnsureLoaded())
                    return stateFailed ? EconomyLiveText.Get("eco.smelt.state_damaged_short") : T("smelt.not_ready");
                string smelterPrefab, ore, output;
                if (!ParseProducer(step.Producer, out smelterPrefab, out ore, out output))
                    return EconomyLiveText.Get("eco.smelt.not_a_furnace");
                if (record != null && record.Pending != null) return ReasonText(SmeltReason.JournalHeld);
                if (job != null && job.Record.Running) return T("smelt.busy");
                if (job != null && job.Record.Phase == SmeltPhase.Suspended && job.Record.Expected > 0)
                    return job.Record.Ore == ore ? null : F("smelt.pending_first", job.Record.Expected, Name(job.Record.Output));
                string failure;
                Smelter furnace = FindFor(ore, smelterPrefab, out failure);
                // FindFor's own failure text wins. The fallback formats 40 with no decimals under
                // the invariant culture.
                if (furnace == null) return failure.Length > 0 ? failure : F("smelt.no_smelter", 40f.ToString("0", CultureInfo.InvariantCulture));
                SmelterFacts facts = FactsOf(furnace);
                // The furnace is re-checked in order: still present, roof present when the furnace
                // requires one, and not blocked.
                if (!facts.Found) return ReasonText(SmeltReason.SmelterLost);
                if (facts.Spec.RequiresRoof && !facts.RoofOk) return ReasonText(SmeltReason.SmelterRoof);
                if (facts.Blocked) return ReasonText(SmeltReason.SmelterBlocked);
                return null;
            }
            catch (Exception error) { return EconomyLiveText.Format("eco.smelt.furnace_check_failed", error.GetType().Name); }
        }

        /// <summary>
        /// Starts or resumes a smelt for a chain action. On success, reference holds the job id for
        /// PollForChain and AbortForChain. On failure, reason explains why and nothing is started.
        /// </summary>
        internal bool StartForChain(ChainAction action, out string reference, out string reason)
        {
            reference = "";
            reason = "";
            if (!CommanderGate() || !EnsureLoaded()) { reason = T("smelt.not_ready"); return false; }
            sweepJobs = 0; sweepNext = false;
            string smelterPrefab, ore, output;
            if (!ParseProducer(action.Producer, out smelterPrefab, out ore, out output))
            { reason = EconomyLiveText.Get("eco.smelt.not_a_furnace"); return false; }
            if (record != null && record.Pending != null) { reason = ReasonText(SmeltReason.JournalHeld); return false; }
            if (job != null && job.Running) { reason = T("smelt.busy"); return false; }
            // A suspended job with pending units is resumed rather than replaced, and only if its
            // ore matches. This mirrors the resume path in Resume.
            if (job != null && job.Record.Phase == SmeltPhase.Suspended && job.Record.Expected > 0)
            {
                if (job.Record.Ore != ore) { reason = F("smelt.pending_first", job.Record.Expected, Name(job.Record.Output)); return false; }
                Smelter suspended = ResolveSmelter(job.Record.SmelterKey);
                if (suspended != null)
                {
                    SmelterSpec spec = SpecOf(suspended);
                    if (SmeltRules.ResumeRefusal(spec, ObserveOnly(suspended)) != null)
                    { reason = F("smelt.resume.nofuel", ObserveOnly(suspended).Queued, Name(job.Record.Ore), Name(spec.FuelItem)); return false; }
                }
                // A refused resume is reported as a held journal.
                if (!job.Resume(ZNet.instance.GetTimeSeconds())) { reason = ReasonText(SmeltReason.JournalHeld); return false; }
                job.Record.Command = view.GetZDO().GetLong("lc_last_command", 0L);
                if (!SaveRecord(job.Record)) { job.Interrupt(SmeltReason.NotSaved); reason = ReasonText(SmeltReason.NotSaved); return false; }
                concludedReported = false;
                navigationReset = true;
                reference = job.Record.Id;
                return true;
            }
            string failure;
            Smelter furnace = FindFor(ore, smelterPrefab, out failure);
            if (furnace == null) { reason = failure.Length > 0 ? failure : F("smelt.no_smelter", 40f.ToString("0", CultureInfo.InvariantCulture)); return false; }
            SmelterSpec spec2 = SpecOf(furnace);
            // An empty fuel name means the furnace burns nothing, so the fuel counts passed below
            // are 0.
            string fuel = spec2.UsesFuel ? spec2.FuelItem : "";
            // Clamps the request to 1..40. For example, an amount of 0 becomes 1 and 100 becomes
            // 40.
            int amount = Math.Max(1, Math.Min(action.Amount, 40));
            SmeltLoadPlan plan = SmeltRules.PlanLoad(spec2, FactsOf(furnace).Obs, ore, amount,
                EconomyInventory.Count(body.GetInventory(), ore), Protect(ore),
                fuel.Length > 0 ? EconomyInventory.Count(body.GetInventory(), fuel) : 0,
                fuel.Length > 0 ? Protect(fuel) : 0, 4, 420f);
            // The refusal text names the missing item for fuel or ore shortages only.
            if (!plan.Ok)
            { reason = ReasonText(plan.Refusal) + (plan.Refusal == SmeltReason.NoFuel && fuel.Length > 0 ? " (" + Name(fuel) + ")" : plan.Refusal == SmeltReason.NoOre ? " (" + Name(ore) + ")" : ""); return false; }
            if (!Begin(furnace, ore, output, amount, out reason)) return false;
            // Begin installs the new job, so its id is read from job afterwards.
            reference = job.Record.Id;
            return true;
        }

        /// <summary>
        /// Maps the job's phase to a chain status. A reference that doesn't match the current job
        /// reports None. In Done and Failed, any received output counts as completed. A suspended
        /// job counts as completed only when something was received and nothing more is expected.
        /// </summary>
        internal ChainFlight PollForChain(string reference)
        {
            if (job == null || job.Record.Id != reference)
                return ChainFlight.Of(ChainFlightStatus.None, EconomyLiveText.Get("eco.smelt.task_missing"));
            SmeltRecord record = job.Record;
            string reason = ReasonText(record.Reason);
            switch (record.Phase)
            {
                case SmeltPhase.Done:
                    return record.Received > 0 ? ChainFlight.Of(ChainFlightStatus.Completed, "") : ChainFlight.Of(ChainFlightStatus.Failed, reason);
                case SmeltPhase.Failed:
                    return record.Received > 0 ? ChainFlight.Of(ChainFlightStatus.Completed, "") : ChainFlight.Of(ChainFlightStatus.Failed, reason);
                case SmeltPhase.Suspended:
                    return record.Received > 0 && record.Expected == 0 ? ChainFlight.Of(ChainFlightStatus.Completed, "") : ChainFlight.Of(ChainFlightStatus.Interrupted, reason);
                case SmeltPhase.Cancelled:
                    return ChainFlight.Of(ChainFlightStatus.Interrupted, reason);
                default:
                    return ChainFlight.Of(ChainFlightStatus.Running, "");
            }
        }

        /// <summary>
        /// Does nothing unless a job is running with a loaded record. Otherwise it interrupts the
        /// job as a command, stores the reason clipped to 200 characters, saves, and concludes. The
        /// summary is discarded.
        /// </summary>
        internal void AbortForChain(string reason)
        {
            if (job == null || !job.Running || record == null) return;
            job.Interrupt(SmeltReason.Command);
            record.Note = SmeltRules.Clip(reason, 200);
            SaveRecord(record);
            string summary;
            Conclude(out summary);
        }

        /// <summary>
        /// Reads 0 when no network instance exists.
        /// </summary>
        double ISmeltPort.NowSeconds { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; } }

        /// <summary>
        /// Byte snapshot used for comparisons. Live() returns an in-memory snapshot that Restore
        /// can roll back to.
        /// </summary>
        byte[] ISmeltPort.Snapshot()
        {
            return body.CaptureInventoryBytes();
        }

        bool ISmeltPort.Matches(byte[] bytes)
        {
            return EconomyInventory.MatchesSnapshot(body.GetInventory(), bytes);
        }

        object ISmeltPort.Live()
        {
            return new EconomyInventory.MemorySnapshot(body.GetInventory());
        }

        void ISmeltPort.Restore(object live)
        {
            // Objects that aren't memory snapshots are ignored.
            var snapshot = live as EconomyInventory.MemorySnapshot;
            if (snapshot != null) snapshot.Restore();
        }

        /// <summary>
        /// Removes units of one prefab across eligible stacks. A stack of 5 and a stack of 4 asked
        /// for 7 lose 5 and then 2. It returns true for fewer than 1 unit and false if the stacks
        /// run out first. It ORs each touched stack's cheated flag into cheated. If templates is
        /// given, a one-unit clone of the first stack seen for the prefab is stored there.
        /// </summary>
        private static bool TakeUnits(Inventory inventory, string prefab, int units, ref bool cheated,
            Dictionary<string, ItemDrop.ItemData> templates)
        {
            if (units < 1) return true;
            int remaining = units;
            // Iterates over an array copy because RemoveItem changes the inventory's item list.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => EconomyInventory.Eligible(i) && EconomyInventory.Prefab(i) == prefab).ToArray())
            {
                int amount = Math.Min(remaining, item.m_stack);
                if (templates != null && !templates.ContainsKey(prefab))
                {
                    ItemDrop.ItemData clone = item.Clone();
                    clone.m_stack = 1;
                    templates[prefab] = clone;
                }
                cheated |= item.m_cheated;
                if (!inventory.RemoveItem(item, amount)) return false;
                remaining -= amount;
                if (remaining == 0) break;
            }
            return remaining == 0;
        }

        /// <summary>
        /// Rehearses a debit on a copy of the inventory and returns the bytes the inventory should
        /// have afterwards. It returns null if the ore or fuel can't be taken. A positive fuel
        /// count with an empty fuel name also returns null.
        /// </summary>
        byte[] ISmeltPort.StageDebit(string ore, int oreUnits, string fuel, int fuelUnits)
        {
            Inventory work = EconomyInventory.Copy(body.GetInventory());
            bool cheated = false;
            if (EconomyInventory.Count(body.GetInventory(), ore) < oreUnits
                || !TakeUnits(work, ore, oreUnits, ref cheated, null)) return null;
            if (fuelUnits > 0)
            {
                if (fuel.Length == 0 || !TakeUnits(work, fuel, fuelUnits, ref cheated, null)) return null;
            }
            return EconomyInventory.Capture(work);
        }

        /// <summary>
        /// Takes ore and then fuel from the live inventory. The change callback is silenced during
        /// removal, restored in finally, and fired once after. The removed templates and the
        /// cheated flag are kept for Credit and SendOre.
        /// </summary>
        bool ISmeltPort.Debit(string ore, int oreUnits, string fuel, int fuelUnits)
        {
            Inventory inventory = body.GetInventory();
            Action suppressed = inventory.m_onChanged;
            bool cheated = false;
            removed.Clear();
            inventory.m_onChanged = null;
            bool ok;
            try
            {
                // Fuel is skipped when the ore removal fails, and also when no fuel units are
                // needed.
                ok = TakeUnits(inventory, ore, oreUnits, ref cheated, removed)
                    && (fuelUnits < 1 || (fuel.Length > 0 && TakeUnits(inventory, fuel, fuelUnits, ref cheated, removed)));
            }
            finally { inventory.m_onChanged = suppressed; }
            lastCheated = cheated;
            if (suppressed != null) suppressed();
            return ok;
        }

        /// <summary>
        /// Builds an output stack. It prefers a clone of an item removed by the last Debit,
        /// unequipped. Otherwise it uses the ObjectDB prefab at quality 1 and the current world
        /// level. It returns null if the prefab or ObjectDB is unavailable.
        /// </summary>
        private ItemDrop.ItemData NewStack(string prefab, int units)
        {
            ItemDrop.ItemData template;
            if (removed.TryGetValue(prefab, out template))
            {
                ItemDrop.ItemData clone = template.Clone();
                clone.m_stack = units;
                clone.m_equipped = false;
                return clone;
            }
            GameObject item = (bool)ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (!drop) return null;
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = item;
            data.m_stack = units;
            data.m_quality = 1;
            data.m_worldLevel = Game.m_worldLevel;
            data.m_equipped = false;
            return data;
        }

        bool ISmeltPort.Credit(string item, int units)
        {
            Inventory inventory = body.GetInventory();
            ItemDrop.ItemData stack = NewStack(item, units);
            // Both capacity checks must pass before anything is added, so a refused credit leaves
            // the inventory unchanged.
            if (stack == null || !NativePickupCapacity.CanAccept(inventory, stack, units) || !inventory.CanAddItem(stack, units)) return false;
            Action suppressed = inventory.m_onChanged;
            inventory.m_onChanged = null;
            bool ok;
            try { ok = inventory.AddItem(stack); }
            finally { inventory.m_onChanged = suppressed; }
            if (suppressed != null) suppressed();
            return ok;
        }

        /// <summary>
        /// Saves the companion, then confirms the stored inventory bytes match the expected
        /// snapshot. A persistence error or any exception gives false.
        /// </summary>
        bool ISmeltPort.Persist(byte[] expected)
        {
            try
            {
                body.SaveState();
                byte[] saved = view.GetZDO().GetByteArray("lc_inventory_v1", null);
                return !body.PersistenceError && EconomyInventory.SavedMatchesSnapshot(body.GetInventory(), saved, expected);
            }
            catch (Exception) { return false; }
        }

        bool ISmeltPort.PersistLive()
        {
            try
            {
                body.SaveState();
                // A missing stored array is compared as empty. This fails unless the current
                // capture is also empty.
                byte[] saved = view.GetZDO().GetByteArray("lc_inventory_v1", null) ?? new byte[0];
                return !body.PersistenceError && EconomyRules.Same(saved, body.CaptureInventoryBytes());
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The furnace named by the current record, or null when there is no record or the key
        /// doesn't resolve.
        /// </summary>
        private Smelter Machine()
        {
            return record != null ? ResolveSmelter(record.SmelterKey) : null;
        }

        SmelterObservation ISmeltPort.Observe()
        {
            Smelter furnace = Machine();
            ZNetView v = furnace ? ViewOf(furnace) : null;
            // A queued count of -1 marks a furnace that can't be reached or whose view is invalid.
            if (v == null || !v.IsValid()) return new SmelterObservation(-1, 0f, 0);
            ZDO zdo = v.GetZDO();
            return new SmelterObservation(zdo.GetInt(ZDOVars.s_queued, 0), zdo.GetFloat(ZDOVars.s_fuel, 0f), zdo.GetInt(ZDOVars.s_spawnAmount, 0));
        }

        bool ISmeltPort.SendOre(string ore)
        {
            Smelter furnace = Machine();
            ZNetView v = furnace ? ViewOf(furnace) : null;
            // Requires owning the furnace's network object and a furnace that converts this ore.
            // The cheated flag from the last Debit travels with the ore.
            if (v == null || !v.IsValid() || !v.IsOwner() || !SpecOf(furnace).Converts(ore)) return false;
            v.InvokeRPC("RPC_AddOre", ore, lastCheated);
            return true;
        }

        bool ISmeltPort.SendFuel()
        {
            Smelter furnace = Machine();
            ZNetView v = furnace ? ViewOf(furnace) : null;
            if (v == null || !v.IsValid() || !v.IsOwner() || !SpecOf(furnace).UsesFuel) return false;
            v.InvokeRPC("RPC_AddFuel");
            return true;
        }

        bool ISmeltPort.SendEmpty()
        {
            Smelter furnace = Machine();
            ZNetView v = furnace ? ViewOf(furnace) : null;
            if (v == null || !v.IsValid() || !v.IsOwner()) return false;
            v.InvokeRPC("RPC_EmptyProcessed");
            return true;
        }

        int ISmeltPort.CountOutput(string item)
        {
            // Counts every stack of the item, without the eligibility filter TakeUnits applies.
            return body.GetInventory().GetAllItems().Where(i => EconomyInventory.Prefab(i) == item).Sum(i => i.m_stack);
        }

        bool ISmeltPort.PickUp(int dropIndex)
        {
            // Rejects an out-of-range index and a drop whose Unity object has been destroyed.
            if (dropIndex < 0 || dropIndex >= drops.Count || !drops[dropIndex]) return false;
            return body.Pickup(drops[dropIndex].gameObject, false, true);
        }
    }
}
