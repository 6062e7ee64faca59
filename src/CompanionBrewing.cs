/*
 * Runs one companion brewing order against a native Fermenter, from choosing the barrel to
 * collecting its drops. BeginCore accepts an order: it picks a nearby empty owned station, takes
 * the conversion quote from that station and saves a BrewingOrderRecord on the companion's ZDO.
 * Campaign orders advance through Tick and spoken orders through ServiceSpoken or DriveSpoken.
 * Each step first re-binds the saved station and witnessed drops and may supply bases from chests.
 * It then lets a BrewingExecutor act through the IBrewingExecutionWorld callbacks. Mark and
 * SaveOrder write a pending receipt and a checkpoint and read both back, and any mismatch calls
 * Fail, which latches failed and suspended. LoadState must succeed on the owning peer before most
 * members do real work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Acts as the world adapter for BrewingExecutor: the executor decides the next action and
    /// calls back into this component to observe, load, tap, pick up and save stages.
    /// </summary>
    public sealed class CompanionBrewing : MonoBehaviour, IBrewingExecutionWorld
    {
        /// <summary>
        /// Holds the write-ahead receipt string that Mark builds. RestoreOrder rebuilds the same
        /// string from the saved order and fails on any difference, so both builders must keep the
        /// same field order.
        /// </summary>
        public const string PendingKey = "lc_brew_pending_v1";
        /// <summary>
        /// The spoken right counts as on only when this int is exactly 1; any other stored value
        /// reads as off.
        /// </summary>
        public const string RightKey = "lc_brew_right_v1";
        /// <summary>
        /// Used only by DriveSpoken, which keeps claiming movement control while within 4 m of the
        /// station outside the Ferment phase.
        /// </summary>
        const float StandMeters = 4f;
        CompanionHumanoid body; ZNetView view; CompanionEconomy economy; Fermenter station; BrewingJob job;
        BrewingOrderRecord order; BrewingExecutor executor;
        /// <summary>
        /// loaded turns true on the first owned LoadState, even if the restore then fails, so the
        /// restore runs once per component. Nothing in this class resets failed. restoringSources
        /// means the saved drop identities still have to be re-bound, and until then SaveOrder
        /// leaves order.Drops untouched.
        /// </summary>
        bool loaded, suspended, failed, walk, restoringSources;
        /// <summary>
        /// nextStep throttles TickCore to one step per 0.2 s. stationMissing and supplyWaiting add
        /// up clamped dt for the 10 s and 180 s timeouts. checkpointAt schedules a save every 5 s.
        /// bornUnits counts the units witnessed for the current batch.
        /// </summary>
        float nextStep, stationMissing, supplyWaiting, checkpointAt; Vector3 walkTo; int bornUnits;

        /// <summary>
        /// Fail also sets suspended, so a failed order stops being Active without any separate
        /// check.
        /// </summary>
        public bool Active { get { return !suspended && job != null && job.Phase != BrewingPhase.Done && job.Phase != BrewingPhase.Blocked; } }
        public bool PersistenceError
        {
            get
            {
                // Reading this property can run the first restore, with all of its Fail paths,
                // when the component is owned and not yet loaded.
                if (!loaded && view && view.IsValid() && view.IsOwner()) LoadState();
                return failed;
            }
        }
        public bool InventoryHoldRequired { get { return PersistenceError; } }
        /// <summary>
        /// A pending job means a native load or tap has a receipt outstanding, so death handling is
        /// asked to keep the companion's state.
        /// </summary>
        public bool RequiresRetainedDeath { get { return InventoryHoldRequired || (job != null && job.Pending); } }
        public BrewingJob CurrentJob { get { return job; } }
        public string LastReason { get { return reason; } }
        public Fermenter CurrentStation { get { return station; } }
        /// <summary>
        /// Caches sibling components; LoadState refuses to work while any of them is missing.
        /// </summary>
        void Awake() { body = GetComponent<CompanionHumanoid>(); view = GetComponent<ZNetView>(); economy = GetComponent<CompanionEconomy>(); }
        /// <summary>
        /// Restores the saved order only once, then on every call checks that the world UID, the
        /// companion's lc_id and the commander still match the saved order. A mismatch fails
        /// permanently. The method returns false while failed is set, even when identities match.
        /// </summary>
        bool LoadState()
        {
            if (!body || !view || !view.IsValid() || !view.IsOwner() || !economy) { reason = "brewing actor is not locally owned and ready"; return false; }
            if (!loaded)
            {
                loaded = true;
                if (!RestoreOrder()) return false;
            }
            // When an order exists, a missing ZNet instance is treated as an identity change as
            // well.
            if (order != null && (ZNet.instance == null || order.World != ZNet.instance.GetWorldUID()
                || order.Npc != view.GetZDO().GetString("lc_id", "") || order.Commander != body.Commander)) { Fail("brewing world, actor or commander identity changed"); return false; }
            return !failed;
        }
        /// <summary>
        /// Spoken orders follow RightKey; all other orders need bit 0 of lc_campaign_rights. For
        /// example, rights 3 gives 3&amp;1=1 and is permitted, while rights 2 gives 0 and is
        /// refused.
        /// </summary>
        bool Permitted
        {
            get
            {
                if (!view || !view.IsValid()) return false;
                return order?.Spoken == true ? SpokenRight : (view.GetZDO().GetInt("lc_campaign_rights", 0) & 1) != 0;
            }
        }
        /// <summary>
        /// Requires a session with no peer connections. The local player must be alive and be the
        /// commander, and the companion must be alive with healthy state, persistence and survival.
        /// After these checks the economy's BrewingReady gives the final answer and reason.
        /// </summary>
        bool ActorReady(out string why)
        {
            why = "";
            if (!LoadState()) { why = reason; return false; }
            if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0 || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()
                || body.Commander != Player.m_localPlayer.GetPlayerID() || body.IsDead() || !body.StateReady || body.PersistenceError || body.Survival.Failed)
            { why = "brewing requires the living local commander and the sole owning executor"; return false; }
            return economy.BrewingReady(out why);
        }
        /// <summary>
        /// Campaign entry point; it always starts a non-spoken order, and BeginCore repeats the
        /// policy check.
        /// </summary>
        public bool Begin(string output, int units, out string why) { if (!BrewingRuntimePolicy.Enabled) { why = "Brewing.Enabled is OFF"; return false; } return BeginCore(output, units, false, out why); }
        /// <summary>
        /// Checks the gates in order: policy, actor readiness, the right that matches the order
        /// kind, then a valid output id with units from 1 to 1000. After that it either resumes an
        /// identical pending job or selects a station, checks bases, installs the spawn witness,
        /// replaces the job and saves the order at stage idle.
        /// </summary>
        bool BeginCore(string output, int units, bool spoken, out string why)
        {
            why = "";
            if (!BrewingRuntimePolicy.Enabled) { why = "Brewing.Enabled is OFF"; return false; }
            if (!ActorReady(out why)) return false;
            if (spoken ? !SpokenRight : (!view || !view.IsValid() ||
                (view.GetZDO().GetInt("lc_campaign_rights", 0) & 1) == 0))
            { why = spoken ? "spoken brewing right is OFF" : "campaign autonomy is OFF"; return false; }
            if (!BrewingRules.Id(output) || units < 1 || units > 1000) { why = "invalid brewing order"; return false; }
            // While a native receipt is pending, only a re-request with the same spoken flag,
            // output and units on an unblocked job is accepted. That request just clears the
            // suspension and keeps the current station and job.
            if (job != null && job.Pending)
            {
                if (order?.Spoken == spoken && job.Spec.Output == output
                    && job.Requested == units && job.Phase != BrewingPhase.Blocked)
                { suspended = false; return true; }
                why = "an earlier brewing batch still owns its native receipt"; return false;
            }
            // The search keeps the best candidate so far: a covered barrel beats an uncovered one,
            // and between equal cover the nearer one wins.
            Fermenter found = null; BrewingSpec spec = null; float best = float.MaxValue; bool bestCover = false;
            List<Piece> pieces = new List<Piece>(); Piece.GetAllPiecesInRadius(transform.position, 32f, pieces);
            foreach (Piece piece in pieces)
            {
                if (!piece) continue;
                Fermenter candidate = piece.GetComponent<Fermenter>(); ZNetView cv = candidate ? candidate.GetComponent<ZNetView>() : null;
                // A candidate must have no native content, be owned by this peer, pass the
                // private-area access check and quote exactly one conversion to the requested
                // output.
                if (!candidate || !cv || !cv.IsValid() || !cv.IsOwner() || cv.GetZDO().GetInt(ZDOVars.s_content, 0) != 0
                    || !PrivateArea.CheckAccess(candidate.transform.position, 0f, false, false) || !TryQuote(candidate, output, out BrewingSpec quote)) continue;
                float d = Vector3.Distance(transform.position, candidate.transform.position);
                bool covered = false;
                if (candidate.m_roofCheckPoint)
                {
                    Cover.GetCoverForPoint(candidate.m_roofCheckPoint.position, out float cover, out bool roof, 0.5f);
                    covered = BrewingRules.Covered(roof, cover);
                }
                // Example: best is covered at 10 m. An uncovered candidate at 3 m differs in
                // cover, so the test takes bestCover (true) and skips it. A covered candidate at 5
                // m has equal cover and 5 >= 10 is false, so it replaces the best. When best is
                // uncovered, a covered candidate is always taken.
                if (found && (bestCover != covered ? bestCover : d >= best)) continue;
                best = d; bestCover = covered; found = candidate; spec = quote;
            }
            if (!found || spec == null) { why = "no empty owned Fermenter with this real conversion within 32 m"; return false; }
            // Spoken orders also count spare bases in nearby chests through AvailableBases, while
            // campaign orders count only the pack. Both must cover BrewingRules.Batches for the
            // requested units and yield.
            int localBases = spoken ? AvailableBases(spec.Input) : BrewingNativeTransactions.Count(body.GetInventory(), spec.Input);
            if (localBases < BrewingRules.Batches(units, spec.Yield))
            {
                why = "missing native mead/wine base " + spec.Input;
                return false;
            }
            if (!BrewingSpawnWitness.Install()) { why = "native Fermenter output witness could not be installed"; return false; }
            // The witness on the previous station is released before switching, so drops from the
            // old barrel are no longer reported to this component.
            if (station) BrewingSpawnWitness.Release(station, this);
            // A new job resets the witnessed drops, the IDs and bornUnits, and gets a fresh
            // executor so no step state carries over.
            station = found; job = new BrewingJob(spec, units); witnessed.Clear(); witnessedIds.Clear(); bornUnits = 0; executor = new BrewingExecutor(job);
            ZDOID id = station.GetComponent<ZNetView>().GetZDO().m_uid;
            // The record stores the identity fields that LoadState checks, plus the station's
            // ZDOID and position. ResolveStation uses them to find the barrel again, and
            // ServiceSpoken uses them to walk back to it.
            order = new BrewingOrderRecord { Id = Guid.NewGuid().ToString("N"), Npc = view.GetZDO().GetString("lc_id", ""), World = ZNet.instance.GetWorldUID(), Commander = body.Commander,
                StationUser = id.UserID, StationId = id.ID, StationX = station.transform.position.x, StationY = station.transform.position.y, StationZ = station.transform.position.z, Spoken = spoken, Job = job.Capture() };
            suspended = false; walk = false; reason = "brewing order accepted; no products yet"; nextStep = 0f;
            // The order is reported as accepted only after its checkpoint has been written and
            // read back.
            if (!SaveOrder("idle")) { why = reason; return false; }
            return true;
        }
        // The conversion quote comes from the native Fermenter component, never from data or a recipe copy.
        internal static bool TryQuote(Fermenter native, string output, out BrewingSpec spec)
        {
            spec = null;
            if (!native || native.m_conversion == null) return false;
            // Take(2) is enough to tell one match from several. Zero matches and duplicate matches
            // both refuse the quote, so an output produced by two conversions is never quoted.
            var block = native.m_conversion.Where(c => c != null && c.m_from && c.m_to ? c.m_to.gameObject.name == output : false).Take(2).ToArray();
            if (block.Length != 1) return false;
            Fermenter.ItemConversion conversion = block[0];
            spec = new BrewingSpec
            {
                Input = conversion.m_from.gameObject.name,
                Output = conversion.m_to.gameObject.name,
                InputHash = conversion.m_from.gameObject.name.GetStableHashCode(),
                Yield = conversion.m_producedItems,
                Seconds = native.m_fermentationDuration
            };
            // InputHash is the stable hash of the base prefab name. LoadNative compares it with
            // the station content after loading, and ResolveStation compares it when the order is
            // restored.
            return spec.Valid;
        }
        // The public legacy entry reaches only the same Core/native executor; spoken orders are
        // driven by ServiceSpoken instead.
        public void Tick(float dt)
        {
            // Cancel only pauses: the order stays saved and keeps its pending native batch.
            if (!BrewingRuntimePolicy.Enabled) { Cancel("Brewing.Enabled is OFF; pending native batch retained"); return; }
            // Only non-spoken orders tick here. With a saved order, the station must resolve and
            // the saved drops must re-bind first. With no order, TickCore returns at once because
            // Active is false.
            if (order?.Spoken != true && (order == null || (ResolveStation() && RestoreSources()))) TickCore(dt);
        }
        void TickCore(float dt)
        { if (!Active) { walk = false; return; } if (Time.time < nextStep) return; walk = false; nextStep = Time.time + 0.2f;
            try { IBrewingExecutionWorld world = this; BrewingExecutor step = executor ?? (executor = new BrewingExecutor(job)); step.Tick(world, Mathf.Max(0.2f, dt));
                // During the step, callbacks may have paused the order or closed it through Hold
                // and ResolveBlock, which can set job to null; in either case nothing more is done
                // this tick.
                if (job == null || (suspended && !failed)) { walk = false; return; }
                // A failure keeps the reason that Fail wrote instead of overwriting it with the
                // step's localized text.
                reason = step.Failed ? reason : Text(BrewingTexts.ReasonKey(step.LastStep.Reason));
                walk = !step.Failed && step.LastStep.Action == BrewingAction.Walk;
                // On completion ClearMark empties the pending receipt and saves stage complete,
                // then the station's spawn witness is released.
                if (job.Phase == BrewingPhase.Done) { reason = "confirmed " + job.Received + " native " + job.Spec.Output; ClearMark(); BrewingSpawnWitness.Release(station, this); }
            } catch (Exception e) { Fail("brewing action stopped: " + e.GetType().Name); } }

        BrewingObservation IBrewingExecutionWorld.Observe() { return Observe(); }
        /// <summary>
        /// Each executor stage goes through Mark, so it is preceded by a verified write-ahead
        /// receipt.
        /// </summary>
        bool IBrewingExecutionWorld.SaveStage(string stage) { return Mark(stage); }
        bool IBrewingExecutionWorld.ClearStage() { ClearMark(); return !failed; }
        /// <summary>
        /// A load is treated as clean only when it was accepted and saved, the pack lost exactly
        /// one base and the station content equals the quoted input hash. Only then are the witness
        /// counters reset for the new batch. Example: BeforeInput 5 requires AfterInput 4.
        /// </summary>
        BrewingLoadReceipt IBrewingExecutionWorld.LoadNative()
        {
            BrewingLoadReceipt receipt = BrewingNativeTransactions.Load(body, station, job.Spec);
            if (receipt.Accepted && receipt.Saved && receipt.AfterInput == receipt.BeforeInput - 1
                && receipt.AfterContent == job.Spec.InputHash) { bornUnits = 0; witnessed.Clear(); witnessedIds.Clear(); }
            return receipt;
        }
        /// <summary>
        /// The witness is armed before Interact so that ObserveSpawn can see the drops the tap
        /// creates. If arming fails, the returned receipt reports no acceptance and unchanged
        /// content. ReadyBefore is computed from the ticks in the observation taken before the tap.
        /// </summary>
        BrewingTapReceipt IBrewingExecutionWorld.TapNative(BrewingObservation before)
        {
            ZNetView view = station.GetComponent<ZNetView>(); int beforeContent = view.GetZDO().GetInt(ZDOVars.s_content, 0);
            if (!BrewingSpawnWitness.Arm(station, this)) return new BrewingTapReceipt { BeforeContent = beforeContent, AfterContent = beforeContent };
            bool ok = station.Interact(body, false, false);
            return new BrewingTapReceipt {
                Accepted = ok, ReadyBefore = BrewingRules.Ready(before.StartTicks, before.NowTicks, job.Spec.Seconds),
                BeforeContent = beforeContent, AfterContent = view.GetZDO().GetInt(ZDOVars.s_content, 0) }; }
        BrewingPickupReceipt IBrewingExecutionWorld.PickupNative() { return Collect(); }
        /// <summary>
        /// A blocked step is first offered to ResolveBlock, which can pause or close the order;
        /// anything it does not resolve becomes a permanent failure.
        /// </summary>
        void IBrewingExecutionWorld.Hold(string why) { if (!ResolveBlock(why)) Fail(why); }

        /// <summary>
        /// Returns an observation with Valid false when the station, job, ownership, ZNet or roof
        /// check point is missing. As a side effect it recomputes walkTo for WantsWalk.
        /// </summary>
        Altarex.Valheim.LivingCompanion.Core.BrewingObservation Observe()
        {
            var o = new Altarex.Valheim.LivingCompanion.Core.BrewingObservation(); if (!station || job == null || !view || !view.IsValid() || !view.IsOwner() || ZNet.instance == null) return o;
            ZNetView sv = station.GetComponent<ZNetView>(); if (!sv || !sv.IsValid() || !station.m_roofCheckPoint) return o;
            float cover; bool roof; Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out cover, out roof, 0.5f);
            o.Valid = true; o.Owner = sv.IsOwner() && view.IsOwner(); o.Permission = Permitted;
            o.CanMutate = ActorReady(out _) && !body.InventoryMutationLocked && !body.InAttack() && !body.Evasion.Busy;
            o.Safe = !body.IsDead() && !body.IsSwimming() && PrivateArea.CheckAccess(station.transform.position, 0f, false, false);
            o.Roof = roof; o.Cover = cover; o.Content = sv.GetZDO().GetInt(ZDOVars.s_content, 0);
            o.StartTicks = sv.GetZDO().GetLong(ZDOVars.s_startTime, 0L); o.NowTicks = ZNet.instance.GetTime().Ticks;
            o.Bases = BrewingNativeTransactions.Count(body.GetInventory(), job.Spec.Input);
            var drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(job.Spec.Output)?.GetComponent<ItemDrop>() : null;
            // During Collect only the rest of the batch must fit. Example: yield 6 with 2 already
            // received checks room for 4 units, and any other phase checks room for all 6.
            int wanted = job.Phase == BrewingPhase.Collect ? job.Spec.Yield - job.BatchReceived : job.Spec.Yield;
            if (drop)
            {
                // Measure one world-level-corrected instance of the product.
                ItemDrop.ItemData sample = drop.m_itemData.Clone(); sample.m_worldLevel = (byte)Game.m_worldLevel;
                o.Capacity = NativePickupCapacity.CanAccept(body.GetInventory(), sample, wanted)
                    && body.GetInventory().CanAddItem(sample, wanted);
            }
            Vector3 target = station.transform.position;
            if (job.Phase == BrewingPhase.Collect)
            {
                // In Collect the walk target is the first witnessed drop that still has a stack.
                // Without one it is the output point, or else the station itself.
                ItemDrop witness = witnessed.FirstOrDefault(d => d && d.m_itemData != null && d.m_itemData.m_stack > 0);
                o.WitnessUnits = witnessed.Where(d => d && d.m_itemData != null).Sum(d => Math.Max(0, d.m_itemData.m_stack));
                // PickupDeferred reports a drop that exists but cannot be picked up yet, so the
                // executor can wait instead of failing.
                o.PickupDeferred = witness && !witness.CanPickup(true);
                if (witness) target = witness.transform.position; else if (station.m_outputPoint) target = station.m_outputPoint.position;
            }
            o.Distance = Vector3.Distance(body.transform.position, target);
            // walkTo stands 1.3 m from the target on the companion's side, measured horizontally.
            // When the two are closer than 0.1 m horizontally, world forward is used as the
            // direction.
            Vector3 away = body.transform.position - target; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            walkTo = target + away.normalized * 1.3f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(walkTo, out float g)) walkTo.y = g;
            // The route counts as ready inside 2.5 m, or when the pathfinder has a HumanoidNoSwim
            // path to walkTo.
            o.RouteReady = o.Distance <= 2.5f || (Pathfinding.instance != null && Pathfinding.instance.HavePath(body.transform.position, walkTo, Pathfinding.AgentType.HumanoidNoSwim));
            return o;
        }
        BrewingPickupReceipt Collect()
        {
            // Only drops that this component witnessed are candidates, and the first one with a
            // stack that can be picked up is tried.
            ItemDrop pickup = witnessed.FirstOrDefault(d => d && d.m_itemData.m_stack > 0 && d.CanPickup(true));
            if (!pickup || job == null) return BrewingNativeTransactions.RefusedPickup(body, job?.Spec.Output ?? "");
            ZNetView pickupView = pickup.GetComponent<ZNetView>();
            // The pickup is refused unless the drop is within 2.5 m, owned, registered by
            // ObserveSpawn, made from the quoted output prefab and small enough to fit as a whole
            // stack in the pack.
            if (Vector3.Distance(body.transform.position, pickup.transform.position) > 2.5f
                || !pickup.m_itemData.m_dropPrefab || !pickupView || !pickupView.IsValid() || !pickupView.IsOwner()
                || !witnessedIds.Contains(pickup.GetInstanceID())
                || pickup.m_itemData.m_dropPrefab.name != job.Spec.Output
                || !NativePickupCapacity.CanAccept(body.GetInventory(), pickup.m_itemData, pickup.m_itemData.m_stack))
                return BrewingNativeTransactions.RefusedPickup(body, job.Spec.Output);
            BrewingPickupReceipt receipt = BrewingNativeTransactions.Pickup(body, pickup, job.Spec.Output, witnessedIds.Contains(pickup.GetInstanceID()));
            // A drop leaves the witnessed list only when the receipt shows a saved, debited pickup
            // whose output delta equals its units. Otherwise it stays listed for the next attempt.
            if (receipt.Accepted && receipt.Saved && receipt.SourceDebited && receipt.AfterOutput - receipt.BeforeOutput == receipt.Units)
                witnessed.Remove(pickup);
            return receipt;
        }
        /// <summary>
        /// Counts a spawned drop as batch output only for the current station, during Collect, with
        /// the quoted output prefab and a positive stack. witnessedIds.Add also rejects a drop that
        /// was already seen.
        /// </summary>
        internal void ObserveSpawn(Fermenter source, ItemDrop drop)
        { try {
            if (source != station || job == null || job.Phase != BrewingPhase.Collect || !drop || !drop.m_itemData.m_dropPrefab
                || drop.m_itemData.m_dropPrefab.name != job.Spec.Output || drop.m_itemData.m_stack < 1
                || !witnessedIds.Add(drop.GetInstanceID()))
                 return; if (bornUnits + drop.m_itemData.m_stack > job.Spec.Yield || witnessed.Count >= 64) { Fail("native output exceeds the quoted conversion yield"); return; }
            // Saving at stage collect persists the new drop's ZDOID and stack, so RestoreSources
            // can re-bind it after a reload.
            bornUnits += drop.m_itemData.m_stack; witnessed.Add(drop); SaveOrder("collect");
            CompanionDiagnostics.Record(body, "brew-witness", bornUnits + "/" + job.Spec.Yield + " " + job.Spec.Output);
        } catch (Exception) { Fail("native spawn evidence could not be read"); } }

        /// <summary>
        /// Writes the write-ahead pending receipt, verifies it, then checkpoints the order.
        /// </summary>
        bool Mark(string stage)
        {
            if (!view || !view.IsValid() || !view.IsOwner() || job == null || !station) { Fail("brewing receipt owner disappeared"); return false; }
            ZNetView sv = station.GetComponent<ZNetView>(); if (!sv || !sv.IsValid()) { Fail("brewing station disappeared before receipt"); return false; }
            // Fields are version tag, stage, station ZDOID, input, output, loaded and received.
            // RestoreOrder must rebuild exactly this string for the reload to continue.
            string pending = "1|" + stage + "|" + sv.GetZDO().m_uid + "|" + job.Spec.Input + "|" + job.Spec.Output + "|" + job.Loaded + "|" + job.Received;
            view.GetZDO().Set(PendingKey, pending);
            // Reading the value back confirms the ZDO accepted the write before the order
            // checkpoint claims the new stage.
            if (view.GetZDO().GetString(PendingKey, "") != pending) { Fail("brewing write-ahead receipt was not acknowledged"); return false; }
            return SaveOrder(stage);
        }
        /// <summary>
        /// The empty pending value matches what RestoreOrder expects for the stages idle and
        /// complete, which are the only two stages saved here.
        /// </summary>
        void ClearMark()
        {
            if (!view || !view.IsValid() || !view.IsOwner()) { Fail("brewing receipt cannot be cleared by this owner"); return; }
            view.GetZDO().Set(PendingKey, "");
            if (view.GetZDO().GetString(PendingKey, "") != "") { Fail("brewing receipt clear was not acknowledged"); return; }
            if (job != null) SaveOrder(job.Phase == BrewingPhase.Done ? "complete" : "idle");
        }

        /// <summary>
        /// Every failure path ends here. Because failed is never cleared, the component stays
        /// unresolved and Active stays false for the rest of its lifetime.
        /// </summary>
        void Fail(string why) { failed = true; suspended = true; walk = false; reason = why; }
        bool ResolveBlock(string why)
        {
            // Only a blocked job with a pending receipt can be resolved; every other case returns
            // false, which makes Hold fail the order.
            if (job == null || order == null || job.Phase != BrewingPhase.Blocked || !job.Pending) return false;
            int content = 0; bool readable = false;
            if (station) { ZNetView sv = station.GetComponent<ZNetView>(); if (sv && sv.IsValid()) { content = sv.GetZDO().GetInt(ZDOVars.s_content, 0); readable = true; } }
            // The station content counts as readable only when the station and its ZDO are still
            // valid; otherwise 0 is passed together with readable false.
            BrewingBlockOutcome outcome = BrewingBlockPolicy.Decide(job.Reason, order.Job, content, readable);
            if (outcome == BrewingBlockOutcome.Pause)
            {
                // A soft pause rebuilds the job from a renewed copy of the saved job and gives it
                // a new executor. The order is left suspended and saved under its current stage,
                // so a resume starts again from that checkpoint.
                BrewingJob ready; if (!BrewingJob.TryRestore(order.Job.Renewed(), out ready) || ready == null) return false;
                string blocking = job.Reason.ToString(); string text = Text(BrewingTexts.ReasonKey(job.Reason));
                job = ready; executor = new BrewingExecutor(job); suspended = true; walk = false;
                reason = Text("softpaused", text); order.Paused = true;
                CompanionDiagnostics.Record(body, "brew-soft-pause", blocking); SaveOrder(order.Stage); return true;
            }
            // When the policy decides to close, the order is treated as taken and discarded
            // entirely.
            if (outcome == BrewingBlockOutcome.Close) { CloseOrder(Text("taken")); return true; }
            return false;
        }
        void CloseOrder(string why)
        {
            // The diagnostic record keeps at most the first 48 characters of the reason.
            if (station) BrewingSpawnWitness.Release(station, this); CompanionDiagnostics.Record(body, "brew-order-closed", why.Length > 48 ? why.Substring(0, 48) : why);
            // Clears all in-memory order state and erases the saved order bytes and the pending
            // receipt. It does not touch failed, so a latched failure survives the close.
            witnessed.Clear(); witnessedIds.Clear(); bornUnits = 0; order = null; job = null; executor = null; station = null;
            suspended = false; walk = false; stationMissing = 0f; reason = why;
            if (view && view.IsValid() && view.IsOwner()) { view.GetZDO().Set("lc_brew_order_v1", Array.Empty<byte>()); view.GetZDO().Set(PendingKey, ""); }
        }
        /// <summary>
        /// Actor lifecycle or permission loss pauses the order and aborts any queued supply task;
        /// the saved receipt is kept, never cancelled.
        /// </summary>
        public void Interrupt(string why)
        {
            // Returns without effect when there is no job, unless a persistence error exists.
            // Reading PersistenceError here may trigger the first restore.
            if (job == null && !PersistenceError) return;
            suspended = true; walk = false; reason = why ?? "brewing paused";
            if (order != null)
            {
                order.Paused = true;
                // A queued chest Take is aborted through the economy, while the task id stays
                // saved in the order. ResumeSpoken can later drop it when it sees the task
                // cancelled.
                if (order.SupplyTask.Length > 0 && economy) economy.ChainAbort(order.SupplyTask, reason);
                // With the policy switched off nothing is saved; only the in-memory pause applies.
                if (BrewingRuntimePolicy.Enabled) SaveOrder(order.Stage);
            }
        }
        public void Cancel(string why) { Interrupt(why); }
        /// <summary>
        /// Leaving is allowed only between native steps, that is Idle, Ferment or Done, and never
        /// once failed is set.
        /// </summary>
        public bool IsSafeToLeave() { return !failed && (job == null || job.Phase == BrewingPhase.Idle || job.Phase == BrewingPhase.Ferment || job.Phase == BrewingPhase.Done); }
        public bool WantsWalk(out CampaignPoint destination, out float stop, out bool run)
        { destination = new CampaignPoint(walkTo.x, walkTo.y, walkTo.z); stop = 1.1f; run = false; return Active && walk; }
        void OnDestroy()
        {
            // Release the spawn witness so a later owner cannot observe it.
            if (station) BrewingSpawnWitness.Release(station, this);
        }

        bool SpokenRight { get { return view && view.IsValid() && view.GetZDO().GetInt(RightKey, 0) == 1; } }
        public bool SpokenOrderActive { get { return order?.Spoken == true && Active; } }

        /// <summary>
        /// An unknown key comes back as the key itself. Formatting uses the invariant culture, and
        /// a format error returns the unformatted localized text.
        /// </summary>
        internal static string Text(string key, params object[] args)
        {
            BrewingTextEntry entry;
            if (!BrewingTexts.TryGet(key, out entry)) return key;
            string text = CompanionLocalization.Text(entry.Key, entry.Ru, entry.En);
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        int AvailableBases(string input)
        {
            // Counts the pack, then adds the spare stock above each reserve in up to 256 verified
            // containers within 32 m when chest supply is on. Example: 10 held with reserve 3 adds
            // 7, while 2 held with reserve 3 adds nothing.
            int total = BrewingNativeTransactions.Count(body.GetInventory(), input);
            if (!BrewingRuntimePolicy.SupplyFromChests) return total;
            bool ignored; foreach (var c in economy.ChainContainers(out ignored, null).Take(256))
                if (c.Verified && c.Distance <= 32f && c.Items.TryGetValue(input, out int count)) total += Math.Max(0, count - c.Reserve);
            return total;
        }
        /// <summary>
        /// Checks in order: the policy, local commander authority and actor readiness, the spoken
        /// right, an idle mode with no other open activity, no active order or queued supply, and a
        /// single resolved output. The quote uses the fermenter prefab, not a placed barrel, and
        /// BeginCore then re-quotes the station it selects.
        /// </summary>
        public DialogueExecutionResult OrderSpoken(Player player, string spokenOrExactOutput, int units)
        {
            if (!BrewingRuntimePolicy.Enabled) return DialogueExecutionResult.Rejected(Text("off"));
            if (!player || player != Player.m_localPlayer || !body.CanInteractLocally() || player.GetPlayerID() != body.Commander || !ActorReady(out string why)) return DialogueExecutionResult.Rejected(Text("authority"));
            if (!SpokenRight) return DialogueExecutionResult.Rejected(Text("right"));
            if ((body.Mode != CompanionMode.Follow && body.Mode != CompanionMode.Stay && body.Mode != CompanionMode.Guard)
                || GetComponent<CompanionCampaign>()?.Open == true || GetComponent<CompanionGoalLoop>()?.Open == true || GetComponent<CompanionCharcoal>()?.Open == true) return DialogueExecutionResult.Rejected(Text("busy"));
            if (Active || order?.SupplyTask.Length > 0) return DialogueExecutionResult.Rejected(Text("busy"));
            string output = ResolveOutput(spokenOrExactOutput);
            if (output.Length == 0) return DialogueExecutionResult.Rejected(Text("ambiguous"));
            if (!TryQuote(ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>(), output, out BrewingSpec q) || q == null)
                return DialogueExecutionResult.Rejected(Text("ambiguous"));
            // Zero units means one full batch. Example: a quoted yield of 6 gives 6 requested
            // units.
            int requested = units == 0 ? q.Yield : units;
            if (!BeginCore(output, requested, true, out var refusal)) return DialogueExecutionResult.Rejected(Text("refused", refusal));
            return DialogueExecutionResult.Accepted(Text("accepted", requested, output, job.Batches, q.Seconds));
        }
        /// <summary>
        /// A generic phrase, empty or one of a fixed set of words, matches every conversion whose
        /// base is available. Any other phrase must equal the prefab name, ignoring case, or the
        /// normalized localized name. A single match is required, so two available bases make a
        /// generic request ambiguous.
        /// </summary>
        string ResolveOutput(string spoken)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("fermenter") : null;
            var fermenter = prefab ? prefab.GetComponent<Fermenter>() : null;
            if (fermenter == null || fermenter.m_conversion == null) return "";
            string spokenFolded = BrewingPhraseParser.Normalize(spoken ?? "");
            bool genericDrink = spokenFolded.Length == 0 || spokenFolded == "мед" || spokenFolded == "медовуха"
                || spokenFolded == "медовуху" || spokenFolded == "медовухи" || spokenFolded == "mead";
            var matches = new HashSet<string>(StringComparer.Ordinal);
            var catalogue = new List<CraftNameEntry>();
            // At most 64 conversions are scanned, and outputs that TryQuote refuses, such as
            // duplicates, never enter the catalogue.
            foreach (var c in fermenter.m_conversion.Take(64)) if (c != null && c.m_from && c.m_to)
            {
                string output = c.m_to.gameObject.name;
                if (!TryQuote(fermenter, output, out _)) continue;
                string display = Localization.instance != null ? Localization.instance.Localize(c.m_to.m_itemData.m_shared.m_name) : "";
                catalogue.Add(new CraftNameEntry(output, display));
                if (genericDrink ? AvailableBases(c.m_from.gameObject.name) > 0
                    : string.Equals(output, spoken, StringComparison.OrdinalIgnoreCase)
                    || BrewingPhraseParser.Normalize(display) == spokenFolded) matches.Add(output);
            }
            if (matches.Count == 0 && !genericDrink)
            {
                // Fall back to one unique catalogue match for the spoken name; the caller
                // repeats the exact conversion quote on the selected native object.
                var resolved = CraftNameResolver.Resolve(spoken, catalogue);
                if (resolved.Status == CraftNameStatus.Unique) matches.Add(resolved.Prefab);
            }
            return matches.Count == 1 ? matches.Single() : "";
        }
        /// <summary>
        /// Resumes only an unfinished spoken order that is neither Done nor Blocked, after the same
        /// ownership and load checks, and only when SpokenContextReady holds.
        /// </summary>
        internal DialogueExecutionResult ResumeSpoken(Player player)
        {
            if (!BrewingRuntimePolicy.Enabled || !SpokenRight) return DialogueExecutionResult.Rejected(Text("off"));
            if (!player || player != Player.m_localPlayer || !body.CanControlLocally() || player.GetPlayerID() != body.Commander || !LoadState() || failed
                || order?.Spoken != true || job == null || job.Phase == BrewingPhase.Done || job.Phase == BrewingPhase.Blocked)
                return DialogueExecutionResult.Rejected(Text("unresolved"));
            if (!SpokenContextReady()) return DialogueExecutionResult.Rejected(Text("busy"));
            // A supply Take that was cancelled by the pause is dropped so a fresh one can be queued.
            if (order.SupplyTask.Length > 0 && economy.ChainTryGetTask(order.SupplyTask, out EconomyTask waiting)
                && waiting != null && waiting.Status == EconomyTaskStatus.Cancelled && !economy.HasPendingOperation
                && waiting.Author == body.Commander && waiting.Kind == EconomyTaskKind.Take
                && waiting.Item == job.Spec.Input && waiting.Requested == order.SupplyUnits)
            { order.SupplyTask = ""; order.SupplyUnits = 0; }
            // Clearing nextStep lets the next TickCore step run at once instead of waiting out the
            // 0.2 s throttle.
            suspended = false; order.Paused = false; nextStep = 0f;
            if (!SaveOrder(order.Stage)) return DialogueExecutionResult.Rejected(Text("unresolved"));
            return DialogueExecutionResult.Accepted(Text("resumed"));
        }
        /// <summary>
        /// Repeats the actor checks used by ActorReady and adds the mode and open-activity checks,
        /// but does not ask the economy whether it is ready.
        /// </summary>
        bool SpokenContextReady()
        {
            return body.StateReady && !body.PersistenceError && !body.Survival.Failed && !body.IsDead() && ZNet.instance != null
                && ZNet.instance.GetPeerConnections() == 0 && Player.m_localPlayer && !Player.m_localPlayer.IsDead() && Player.m_localPlayer.GetPlayerID() == body.Commander
                && (body.Mode == CompanionMode.Follow || body.Mode == CompanionMode.Stay || body.Mode == CompanionMode.Guard)
                && GetComponent<CompanionCampaign>()?.Open != true && GetComponent<CompanionGoalLoop>()?.Open != true && GetComponent<CompanionCharcoal>()?.Open != true;
        }
        public void ServiceSpoken(float dt, bool threat)
        {
            if (!view || !view.IsValid() || !view.IsOwner() || !LoadState() || order?.Spoken != true) return;
            // The Interrupt call is guarded by suspended, so a disabled policy or right pauses the
            // order once instead of every frame.
            if (!BrewingRuntimePolicy.Enabled || !SpokenRight) { if (!suspended) Interrupt(Text("paused")); return; }
            // dt must be finite and within 0 to 1 s; anything else, or an unready context, just
            // stops walking for this frame.
            if (!BrewingRules.Finite(dt) || dt < 0f || dt > 1f || !SpokenContextReady()) { walk = false; return; }
            if (!Active || threat || body.IsDead() || body.InAttack() || body.Evasion.Busy || body.IsBlocking())
            { walk = false; return; }
            // When the barrel cannot be resolved, the saved station position becomes the walk
            // target while walk stays false, and the order waits.
            if (!ResolveStation())
            {
                if (order == null || job == null) return; walk = false;
                walkTo = new Vector3(order.StationX, order.StationY, order.StationZ);
                // Only a station whose ZDO no longer exists counts as destroyed. About 10 s of
                // accumulated dt then closes the order as gone. A station that exists but is
                // unloaded or not owned only resets the timer and reports away.
                if (StationDestroyed())
                {
                    stationMissing += Mathf.Clamp(dt, 0f, 10f);
                    if (stationMissing >= 10d) CloseOrder(Text("gone"));
                }
                else { stationMissing = 0f; reason = Text("away"); }
                return;
            }
            stationMissing = 0f;
            // Saved drops must be re-bound and the bases supplied before the executor may act.
            if (!RestoreSources()) return;
            if (!SupplyBases(dt)) return;
            TickCore(dt);
            // The step may have closed the order, so the status shows the closing reason.
            if (order == null || job == null) { body.Status = reason; return; }
            // Besides the stage checkpoints, a periodic save every 5 s keeps job progress and
            // witnessed drops current.
            if (Time.time >= checkpointAt && job != null && !failed)
            { checkpointAt = Time.time + 5f; SaveOrder(order.Stage); }
            BrewingJob current = job;
            if (current?.Phase == BrewingPhase.Done) body.Status = Text("complete", job.Received, job.Spec.Output);
            else body.Status = Text("status", job?.Received ?? 0, job?.Requested ?? 0,
                job != null ? Text(BrewingTexts.PhaseKey(job.Phase)) : "", reason);
        }
        // Drive step for spoken orders; all receipt, route and pickup logic stays in ServiceSpoken.
        public bool DriveSpoken(float dt, bool threat, out CampaignPoint destination, out float stop, out bool run)
        {
            ServiceSpoken(dt, threat);
            WantsWalk(out destination, out stop, out run);
            // SpokenOrderActive is checked first, which guarantees job is non-null. The drive is
            // held while walking, or while the companion stays within StandMeters of the barrel
            // outside Ferment.
            return SpokenOrderActive && (walk || (job.Phase != BrewingPhase.Ferment && station
                && Vector3.Distance(body.transform.position, station.transform.position) <= StandMeters));
        }
        /// <summary>
        /// Acts only in the Idle phase and returns true when the executor may proceed. Returning
        /// false holds the step while a chest Take is queued, running, verified or refused.
        /// </summary>
        bool SupplyBases(float dt)
        {
            if (order == null || job == null || job.Phase != BrewingPhase.Idle) return true;
            walk = false;
            if (order.SupplyTask.Length > 0)
            {
                HaulTaskView view = economy.HaulView(order.SupplyTask);
                if (view == null) { Fail("saved base Take task no longer exists"); return false; }
                // A completed Take has already changed the pack; only reconcile the confirmed delta.
                if (view.Status == HaulTaskStatus.Completed)
                {
                    int current = BrewingNativeTransactions.Count(body.GetInventory(), job.Spec.Input);
                    // A completed Take is accepted only with no pending journal, the requested
                    // units completed, the pack equal to the measured count before plus that
                    // amount, and economy confirmation. Example: SupplyBefore 1 and SupplyUnits 2
                    // require exactly 3 bases.
                    if (view.PendingJournal || view.Completed != order.SupplyUnits
                        || current != order.SupplyBefore + view.Completed
                        || !economy.BrewingSupplyConfirmed(order.SupplyTask, job.Spec.Input, order.SupplyUnits))
                    { Fail("base Take has no confirmed saved pack delta"); return false; }
                    order.SupplyTask = ""; order.SupplyUnits = 0; supplyWaiting = 0f;
                    if (!SaveOrder("idle")) return false;
                }
                else if (view.Status == HaulTaskStatus.Blocked || view.Status == HaulTaskStatus.Cancelled || view.Status == HaulTaskStatus.Failed)
                { Interrupt(Text("supplyfailed", view.Reason)); return false; }
                else
                {
                    // A running Take may take up to 180 s of accumulated dt before the order is
                    // interrupted; meanwhile the economy drives walking and status.
                    supplyWaiting += Mathf.Clamp(dt, 0f, 10f);
                    if (supplyWaiting >= 180f) { Interrupt(Text("supplyfailed", view.Reason)); return false; }
                    if (!economy.BrewingSupplyActive(order.SupplyTask)) return false;
                    economy.ResumeAfterInterruption();
                    walk = economy.Evaluate(dt, out walkTo, out string supplyStatus); reason = supplyStatus; return false;
                }
            }
            // Example: 3 batches, 1 already loaded and 1 base in the pack give needed 1; a result
            // of zero or less lets the executor continue.
            int needed = job.Batches - job.Loaded - BrewingNativeTransactions.Count(body.GetInventory(), job.Spec.Input);
            if (needed <= 0) return true;
            if (!BrewingRuntimePolicy.SupplyFromChests || !economy.BrewingReady(out string why))
            { Interrupt(Text("base", job.Spec.Input)); return false; }
            // Queue one bounded Take from the nearest verified container holding spare bases.
            ProgressionContainer container = economy.ChainContainers(out _, null)
                .Where(c => c.Verified && c.Distance <= 32f && c.Items.TryGetValue(job.Spec.Input, out int count) && count > c.Reserve)
                .OrderBy(c => c.Distance).FirstOrDefault();
            if (container == null || !BrewingNativeTransactions.TryIdentity(container.Id, out ZDOID supplyIdentity))
            { Interrupt(Text("base", job.Spec.Input)); return false; }
            // The amount is capped by the container's spare stock. Example: needed 3, with 5 held
            // and reserve 4, queues 1 unit.
            int units = Math.Min(needed, container.Items[job.Spec.Input] - container.Reserve);
            // Measure the pack right before queueing so the completed delta can be checked.
            order.SupplyBefore = BrewingNativeTransactions.Count(body.GetInventory(), job.Spec.Input);
            if (!economy.ChainQueueTake(supplyIdentity, job.Spec.Input, units, out string taskId, out string taskReason, false))
            { Interrupt(Text("supplyfailed", taskReason)); return false; }
            order.SupplyTask = taskId; order.SupplyUnits = units; supplyWaiting = 0f; SaveOrder("idle");
            // Returns false even after queueing, so loading waits until the Take completes and its
            // delta is verified.
            return false;
        }
        bool SaveOrder(string stage)
        {
            // Returns false without calling Fail when there is no order or job, or when this peer
            // does not own the view.
            if (order == null || job == null || !view || !view.IsValid() || !view.IsOwner()) return false;
            try
            {
                order.Job = job.Capture(); order.Stage = stage; order.BornUnits = bornUnits; order.Paused = suspended;
                // While saved drops are still waiting to be re-bound, order.Drops is kept as
                // loaded, so a checkpoint cannot erase identities that have not been restored yet.
                if (!restoringSources) { order.Drops.Clear(); foreach (ItemDrop drop in witnessed.Where(d => d && d.m_itemData.m_stack > 0))
                {
                    // Record the native identity and stack of each witnessed drop.
                    ZNetView dropView = drop.GetComponent<ZNetView>();
                    if (!dropView || !dropView.IsValid() || !dropView.IsOwner()) { Fail("witnessed output has no locally owned native identity"); return false; }
                    ZDOID id = dropView.GetZDO().m_uid;
                    order.Drops.Add(new BrewingDropIdentity { User = id.UserID, Id = id.ID, Units = drop.m_itemData.m_stack });
                } }
                var envelope = BrewingOrderCodec.Encode(order); view.GetZDO().Set("lc_brew_order_v1", envelope);
                var read = view.GetZDO().GetByteArray("lc_brew_order_v1", null);
                // The encoded bytes are read back and compared; any difference latches a failure
                // instead of trusting the write.
                if (read == null || !read.SequenceEqual(envelope)) { Fail("brewing checkpoint readback differs"); return false; }
                return true;
            }
            catch (Exception e) { Fail("brewing checkpoint retained: " + e.GetType().Name); return false; }
        }
        bool RestoreOrder()
        {
            // Without ZNet the world UID cannot be checked, so loaded is reset and the restore is
            // tried again on a later call.
            if (ZNet.instance == null) { loaded = false; return false; }
            if (!BrewingOrderCodec.TryLoad(view.GetZDO().GetByteArray("lc_brew_order_v1", null), ZNet.instance.GetWorldUID(),
                view.GetZDO().GetString("lc_id", ""), body.Commander, out order, out string why))
            { Fail(why); return false; }
            string pending = view.GetZDO().GetString(PendingKey, "");
            if (order == null)
            {
                // With no saved order, any leftover pending receipt means a native step was in
                // progress and its drops cannot be traced, so the restore fails.
                if (pending.Length > 0) Fail("unfinished brewing receipt after reload; native output provenance cannot be reconstructed");
                return !failed;
            }
            if (!BrewingJob.TryRestore(order.Job, out job) || job == null) { Fail("invalid brewing job checkpoint"); return false; }
            executor = new BrewingExecutor(job);
            // restoringSources defers re-binding the saved drops to RestoreSources on the next
            // tick.
            bornUnits = order.BornUnits; suspended = order.Paused; restoringSources = true;
            // Idle and complete expect an empty receipt; every other stage expects the exact
            // string that Mark writes.
            string expected = order.Stage == "idle" || order.Stage == "complete" ? ""
                : "1|" + order.Stage + "|" + new ZDOID(order.StationUser, order.StationId) + "|" + job.Spec.Input + "|"
                    + job.Spec.Output + "|" + job.Loaded + "|" + job.Received;
            if (pending != expected || !BrewingRecoveryRules.Stable(order))
            { Fail("unconfirmed native mutation or incomplete spawn history retained after reload"); return false; }
            // A first lookup of the station is attempted; its result is ignored because later
            // ticks retry it.
            ResolveStation();
            return true;
        }
        /// <summary>
        /// Finds the saved barrel by ZDOID and requires local ownership. Its fresh quote must equal
        /// the saved spec in input, hash, yield and duration. Its native content and start time
        /// must then satisfy BrewingRecoveryRules.StationMatches.
        /// </summary>
        bool ResolveStation()
        {
            if (station) return true; if (order == null || !ZNetScene.instance) return false;
            GameObject go = ZNetScene.instance.FindInstance(new ZDOID(order.StationUser, order.StationId));
            Fermenter f = go ? go.GetComponent<Fermenter>() : null; ZNetView sv = f ? f.GetComponent<ZNetView>() : null;
            if (!f || !sv || !sv.IsValid() || !sv.IsOwner()) return false;
            if (!TryQuote(f, job.Spec.Output, out BrewingSpec spec) || spec == null || spec.Input != job.Spec.Input || spec.InputHash != job.Spec.InputHash || spec.Yield != job.Spec.Yield || spec.Seconds != job.Spec.Seconds)
            { Fail("saved barrel conversion differs from the installed game"); return false; }
            int content = sv.GetZDO().GetInt(ZDOVars.s_content, 0);
            if (!BrewingRecoveryRules.StationMatches(order, content, sv.GetZDO().GetLong(ZDOVars.s_startTime, 0L), ZNet.instance.GetTime().Ticks))
            {
                // On a content mismatch the block policy may decide the barrel was taken and close
                // the order; any other mismatch is a permanent failure.
                if (BrewingBlockPolicy.Decide(BrewingReason.ReceiptConflict, order.Job, content, true) == BrewingBlockOutcome.Close)
                { CloseOrder(Text("taken")); return false; }
                Fail("saved barrel identity or native content differs"); return false;
            }
            station = f; return true;
        }
        bool StationDestroyed()
        { return order != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(new ZDOID(order.StationUser, order.StationId)) == null; }
        /// <summary>
        /// Every saved drop must be found, owned, made from the output prefab and have exactly its
        /// saved stack. The lists are replaced only after all drops pass, so a failed restore
        /// leaves them as they were.
        /// </summary>
        bool RestoreSources()
        {
            if (!restoringSources || order == null) return true;
            var found = new List<ItemDrop>();
            foreach (var expected in order.Drops)
            {
                GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(new ZDOID(expected.User, expected.Id)) : null;
                ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null; ZNetView source = drop ? drop.GetComponent<ZNetView>() : null;
                if (!drop || !source || !source.IsValid() || !source.IsOwner() || !drop.m_itemData.m_dropPrefab || drop.m_itemData.m_dropPrefab.name != job.Spec.Output || drop.m_itemData.m_stack != expected.Units)
                { Fail("witnessed brewing output identity or stack changed after reload"); return false; }
                found.Add(drop);
            }
            witnessed.Clear(); witnessedIds.Clear();
            foreach (ItemDrop drop in found)
            {
                witnessed.Add(drop); witnessedIds.Add(drop.GetInstanceID());
            }
            restoringSources = false; return true;
        }

        /// <summary>
        /// ObserveSpawn caps this list at 64 entries. Instance IDs are not saved; SaveOrder stores
        /// ZDOIDs instead, and RestoreSources rebuilds the set from them.
        /// </summary>
        readonly List<ItemDrop> witnessed = new List<ItemDrop>(64);
        readonly HashSet<int> witnessedIds = new HashSet<int>();
        string reason = "";
        public string StatusText()
        {
            // Shows complete or progress text while the order is healthy, and none when there is
            // no job.
            if (!failed) return job != null
                ? (job.Phase == BrewingPhase.Done ? Text("complete", job.Received, job.Spec.Output)
                    : Text("status", job.Received, job.Requested, Text(BrewingTexts.PhaseKey(job.Phase)), reason))
                : Text("none");
            // Any latched failure reports unresolved, whatever the job state.
            return Text("unresolved");
        }
    }
}
