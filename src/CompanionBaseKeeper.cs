/*
 * Drives a companion's fuel work on fireplaces and cooking appliances. A single run is ordered
 * with OrderRefuel and then driven by Drive each frame. Drive walks to the fire and feeds it one
 * unit at a time through the economy, keeping the receipt and the reason. A round (BeginRound,
 * AdvanceRound each frame, EndRound) dispatches a list of fires through OrderRefuel, and Drive
 * settles each visit back into it through FinishRoundVisit. For cooking, TryServiceCookingFire and
 * TryFetchCookingFuel plan with HomesteadFuelPlanner and then refuel, approach, or queue an
 * economy fuel take, which DriveCookingFuel follows until it is saved. Runs, rounds and takes each
 * capture the commander and the "lc_last_command" ZDO value when they start, and abort when either
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Homestead;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The keeper of the fireplaces. With the commander's permission it walks to a fire
    /// and puts in fuel it carries, one unit at a time. It can run a round over several
    /// fires, and it fetches fuel from storage for a cooking appliance that needs heat or
    /// fuel. Every attempt reads the fire's real state after the call.
    /// </summary>
    public sealed class CompanionBaseKeeper : MonoBehaviour
    {
        /// <summary>
        /// Created lazily in WalkToFire through WorkApproachBook.For(body) and reused for every
        /// later walk.
        /// </summary>
        private WorkApproachBook approach;

        /// <summary>Units of the cooking-fuel take in flight, fetched for one cooking
        /// appliance.</summary>
        private int cookingFuelUnits;
        /// <summary>
        /// Inventory count of the fuel item when the take was queued. DriveCookingFuel requires the
        /// count after completion to equal this plus the banked units: 3 held and 5 banked must
        /// read 8.
        /// </summary>
        private int cookingFuelBefore;
        /// <summary>
        /// Commander, command stamp and world captured by StartCookingFuelTake; DriveCookingFuel
        /// cancels the take when any of them no longer matches.
        /// </summary>
        private long cookingFuelAuthor;
        private long cookingFuelCommand;
        private long cookingFuelWorld;
        /// <summary>
        /// DriveCookingFuel cancels a take older than 60 seconds from this time.
        /// </summary>
        private float cookingFuelStarted;
        /// <summary>
        /// Until this time StartCookingFuelTake refuses to queue. It is set 20 seconds ahead after
        /// a refused queue or an aborted take.
        /// </summary>
        private float cookingFuelRetryAt;
        /// <summary>
        /// The appliance the take belongs to; driving the take for a different station cancels it.
        /// </summary>
        private CookingStation cookingFuelRack;
        private const float CookingFuelRetrySeconds = 20f;

        /// <summary>ZDO flag holding the commander's base-keeping permission.</summary>
        public const string RightKey = "lc_basekeeping_right_v1";

        /// <summary>Commander who set the permission; a grant from another commander does
        /// not count.</summary>
        public const string RightAuthorKey = "lc_basekeeping_author_v1";

        /// <summary>
        /// Filled in Awake from components on the same GameObject.
        /// </summary>
        private CompanionHumanoid body;
        private ZNetView view;
        private CompanionEconomy economy;
        /// <summary>
        /// Active needs both a target and remaining units above zero, so zeroing either one stops a
        /// run.
        /// </summary>
        private Fireplace target;
        private int remaining;
        /// <summary>
        /// Drive cancels a run that has lasted more than 60 seconds since this time.
        /// </summary>
        private float started;
        /// <summary>
        /// Commander and command stamp at OrderRefuel; Drive and Update cancel the run when either
        /// changes.
        /// </summary>
        private long author;
        private long command;
        /// <summary>
        /// Throttles RecoverPending to one attempt per second.
        /// </summary>
        private float nextRecovery;

        #region Ground-round lamp

        /// <summary>A refuel round stays open only while the caller renews its lease, and
        /// never longer than its total time budget.</summary>
        private const float RoundLeaseSeconds = 15f;
        /// <summary>
        /// Hard ceiling of 840 seconds for a round, however often its lease is renewed.
        /// </summary>
        private const float RoundSeconds = 14 * 60f;

        /// <summary>
        /// Index into roundSteps of the next step AdvanceRound will try.
        /// </summary>
        private int roundNext;
        private bool roundOpen;
        /// <summary>
        /// True from a successful dispatch until that visit is settled by FinishRoundVisit,
        /// AdvanceRound or EndRound. This lets RoundVisited count each dispatched step exactly
        /// once.
        /// </summary>
        private bool roundOrdered;
        private float roundStarted;
        /// <summary>
        /// Absolute expiry time; each AdvanceRound call that passes the expiry check pushes it 15
        /// seconds ahead.
        /// </summary>
        private float roundLease;
        /// <summary>
        /// Commander and command stamp captured by BeginRound; AdvanceRound ends the round when
        /// either changes.
        /// </summary>
        private long roundAuthor;
        private long roundCommand;
        /// <summary>
        /// The round's own copy of the caller's targets, cleared by EndRound.
        /// </summary>
        private readonly List<RoundTarget> roundSteps = new List<RoundTarget>();

        /// <summary>An open round whose lease has not run out.</summary>
        internal bool RoundScope { get { return roundOpen && UnityEngine.Time.time <= roundLease; } }

        /// <summary>
        /// Unlike RoundScope, this ignores whether the lease has run out.
        /// </summary>
        public bool RoundActive { get { return roundOpen; } }

        /// <summary>Why the last round ended.</summary>
        public string RoundEnd { get; private set; } = "";

        /// <summary>Units confirmed during the current round.</summary>
        public int RoundConfirmed { get; private set; }

        /// <summary>Established steps the round has dispatched - including those the
        /// fire's own reason then refused, because travelling is the leased part.</summary>
        public int RoundVisited { get; private set; }

        /// <summary>The confirmed units of the round.</summary>
        public int RoundUnits { get { return RoundConfirmed; } }

        /// <summary>Opens a round from an already-evaluated set of established steps.
        /// Returns false with the refusal text when the round must not run at all.</summary>
        internal bool BeginRound(IReadOnlyList<RoundTarget> targets, out string reason)
        {
            // Refusal order: disabled, busy, pending receipt, then invalid input or authority.
            reason = "";
            // Counters are reset only when no round is open, so a Busy refusal during an open
            // round keeps that round's counts intact.
            if (!roundOpen) { RoundConfirmed = 0; RoundVisited = 0; }
            if (RecoveryOnly || !ModuleEnabled)
            { reason = BaseKeepingTexts.Reason(BaseKeepingReason.Disabled); return false; }
            var player = Player.m_localPlayer;
            // Either an open round or a single-unit run already in progress blocks a new round.
            if (roundOpen || Active) { reason = BaseKeepingTexts.Reason(BaseKeepingReason.Busy); return false; }
            if (RequiresRetainedDeath)
            { reason = BaseKeepingTexts.Reason(BaseKeepingReason.Pending); return false; }
            // Authority also demands a single-player session, local ownership and a ready, living
            // companion.
            if (targets == null || targets.Count == 0 || !Authority(player))
            { reason = BaseKeepingTexts.Reason(BaseKeepingReason.Invalid); return false; }

            // Copies the steps, so changes to the caller's list afterwards do not alter the round.
            roundSteps.Clear();
            foreach (var step in targets) roundSteps.Add(step);
            roundNext = 0;
            roundOrdered = false;
            RoundConfirmed = 0;
            RoundVisited = 0;
            RoundEnd = "";
            roundOpen = true;
            roundStarted = UnityEngine.Time.time;
            // The first lease runs 15 seconds; the caller keeps it alive by calling AdvanceRound.
            roundLease = UnityEngine.Time.time + RoundLeaseSeconds;
            roundAuthor = body.Commander;
            // Command stamp at start; any newer command ends the round in AdvanceRound.
            roundCommand = view.GetZDO().GetLong("lc_last_command");
            return true;
        }

        /// <summary>Advances the open round by one frame: dispatches the next established
        /// fire, counts when its reason resolved, ends on the last stop, a lost lease, a
        /// changed command, or danger.</summary>
        internal void AdvanceRound(bool danger)
        {
            if (!roundOpen) return;
            // The lease is checked before it is renewed. If more than 15 seconds passed since the
            // last call, the round ends instead of resuming.
            if (UnityEngine.Time.time > roundLease) { EndRound("the AI did not renew the round"); return; }
            roundLease = UnityEngine.Time.time + RoundLeaseSeconds;
            var player = Player.m_localPlayer;
            // Scope checks end the round on lost authority, a new commander, a new command, or 840
            // seconds of total time.
            if (RecoveryOnly || !ModuleEnabled || !Authority(player) || body.Commander != roundAuthor
                || view.GetZDO().GetLong("lc_last_command") != roundCommand
                || UnityEngine.Time.time - roundStarted > RoundSeconds)
            { EndRound("the round's scope ended (new command, rights, time)"); return; }
            if (RequiresRetainedDeath) { EndRound("a refuel receipt is pending"); return; }
            if (danger) { EndRound("danger"); return; }
            // While a dispatched run is still going, Drive owns the walk and the refuel; the round
            // only waits.
            if (Active) return;                   // the current stop drives its own walk

            // Still ordered here means the run stopped without FinishRoundVisit settling it, for
            // example when Drive cancelled it on scope loss. The visit is counted here instead.
            if (roundOrdered)
            {
                roundOrdered = false;
                RoundVisited++;
                // A fire whose reason resolved is counted; one that STILL holds its record
                // must never let the round dispatch the next fire, or one confirmed receipt
                // could be charged to another fire. Leave without erasing the record.
                if (Altarex.Valheim.LivingCompanion.Core.BaseKeepingRoundRules.LeavesRecordUnsaved(LastReason))
                { EndRound("a refuel receipt is not saved"); return; }
            }
            // Dispatches at most one fire per call. Steps whose fire is gone or keeps its own
            // flame are skipped without counting a visit.
            while (roundNext < roundSteps.Count)
            {
                var step = roundSteps[roundNext++];
                if (!step.Fire || OwnEternalFire(step.Fire)) continue;
                bool ordered;
                // The order is placed inside the scope returned by RemoteTalkScope.Enter for this
                // body, which is disposed right after.
                using (RemoteTalkScope.Enter(body))
                    ordered = OrderRefuel(player, step.Fire, step.Units);
                // The next frames are driven by Drive until this visit is settled.
                if (ordered) { roundOrdered = true; return; }
                // Refused at dispatch (the scope had gone naturally): the next step is tried.
                if (LastReason == BaseKeepingReason.Pending) { EndRound("a refuel receipt is pending"); return; }
            }
            // Reached once every remaining step was skipped or refused at dispatch.
            EndRound("done");
        }

        /// <summary>Ends the open round (lease, command change, rights, danger, finished).
        /// Leaves through the single-unit cancellation so no half-walked target is kept.</summary>
        internal void EndRound(string why)
        {
            // Safe to call repeatedly; only an open round is ended.
            if (!roundOpen) return;
            // A dispatched visit that was not yet settled still counts as visited.
            if (roundOrdered) { RoundVisited++; roundOrdered = false; }
            roundOpen = false;
            RoundEnd = why;
            roundSteps.Clear();
            roundNext = 0;
            // An active run is cancelled by clearing remaining and target, so Active turns false
            // and the caller sees Cancelled.
            if (Active) { remaining = 0; target = null; LastReason = BaseKeepingReason.Cancelled; }
            // The diagnostic line reports the reason, the visit count and the confirmed units.
            CompanionDiagnostics.RecordPriority(body, "basekeeping-round",
                "ended: " + why + "; fires visited=" + RoundVisited + "; units=" + RoundConfirmed);
        }

        /// <summary>
        /// Counts a unit only for a run that the round itself dispatched, not for a standalone
        /// order placed while a round is open.
        /// </summary>
        private void NoteRoundUnit() { if (roundOpen && roundOrdered) RoundConfirmed++; }

        /// <summary>
        /// Suffix for diagnostics, for example "; round: 3 unit(s) at 2 of 5 fire(s)"; empty
        /// outside a round.
        /// </summary>
        private string RoundNote()
        {
            if (!roundOpen) return "";
            return "; round: " + RoundConfirmed + " unit(s) at " + RoundVisited + " of "
                + roundSteps.Count + " fire(s)";
        }

        /// <summary>Settles one ground-round visit the moment its verdict lands: a refused
        /// reason counts the visit (travel was the leased part) and the round moves on; a
        /// confirmed save continues immediately. A refusal that STILL holds its record ends
        /// the round instead - the next fire must never inherit it.</summary>
        private void FinishRoundVisit(BaseKeepingReason? refusal)
        {
            // Only settles visits the round dispatched; standalone runs pass through untouched.
            if (!roundOpen || !roundOrdered) return;
            roundOrdered = false;
            RoundVisited++;
            // BaseKeepingRoundRules.AfterVisit decides from the refusal and the round position.
            // Any result other than the two handled below leaves the round open for AdvanceRound
            // to dispatch the next fire.
            var end = Altarex.Valheim.LivingCompanion.Core.BaseKeepingRoundRules.AfterVisit(refusal, roundNext, roundSteps.Count);
            if (end == Altarex.Valheim.LivingCompanion.Core.BaseKeepingVisitEnd.EndUnsaved)
            { EndRound("a refuel receipt is not saved"); return; }
            if (end == Altarex.Valheim.LivingCompanion.Core.BaseKeepingVisitEnd.EndDone) EndRound("done");
        }

        #endregion

        /// <summary>
        /// Returns true (keep walking) when the fire has no valid network view. Destination and
        /// stop distance are replaced by the approach book, and the text is replaced only when it
        /// supplies a non-empty status. Only the GiveUp verdict returns false.
        /// </summary>
        private bool WalkToFire(Fireplace fire, ref Vector3 destination, ref float stop, ref string text)
        {
            var nativeView = fire.GetComponent<ZNetView>();
            if (!nativeView || !nativeView.IsValid()) return true;
            if (approach == null) approach = WorkApproachBook.For(body);
            var point = fire.transform.position;
            var verdict = approach.Walk(new WorkTarget(
                nativeView.GetZDO().m_uid,
                nativeView.transform,
                point,
                point.y,
                2.5f,
                stop,
                0.3f,
                WorkTargetKind.Fire), true, out destination, out stop, out var status);
            if (status.Length > 0) text = status;
            return verdict != WorkApproachVerdict.GiveUp;
        }

        /// <summary>Owner-fresh, local, campaign and enabled scope for a native cooking
        /// appliance before any campfire-specific fuel command is allowed.</summary>
        private bool CookingFuelScopeRefused(CookingStation station, float dt, bool danger, out string status)
        {
            // A refusal cancels any in-flight take before reporting. dt must be finite and within
            // 0..1, and a single-unit run (remaining above zero) counts as busy. The status is
            // picked in order: danger, disabled, forbidden, otherwise busy. For example, a missing
            // grant with no danger reports Forbidden.
            status = "";
            if (RecoveryOnly || !ModuleEnabled || !Granted || !Authority(Player.m_localPlayer)
                || danger || body.InAttack() || body.IsSwimming()
                || !CookingRules.Finite(dt) || dt < 0f || dt > 1f || remaining > 0)
            {
                CancelCookingFuel();
                status = BaseKeepingTexts.Reason(danger ? BaseKeepingReason.Danger
                    : !ModuleEnabled ? BaseKeepingReason.Disabled
                    : !Granted ? BaseKeepingReason.Forbidden : BaseKeepingReason.Busy);
                return true;
            }
            // The cooking record must be established with no pending step, and must belong to this
            // commander, this station's key, this world and this companion's id; otherwise the
            // take is dropped.
            var record = GetComponent<CompanionCooking>()?.Snapshot;
            var nativeView = station.GetComponent<ZNetView>();
            var machine = nativeView && nativeView.IsValid() ? Key(nativeView) : "";
            if (record == null || record.Pending != null || record.State != CookingState.Established
                || record.Commander != body.Commander || record.Machine != machine
                || record.World != ZNet.instance.GetWorldUID()
                || record.Npc != view.GetZDO().GetString("lc_id", ""))
            {
                CancelCookingFuel();
                status = BaseKeepingTexts.Reason(BaseKeepingReason.Busy);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any other job that holds the inventory or the economy blocks queuing a new take, but
        /// does not cancel one already in flight.
        /// </summary>
        private bool CookingFuelBusy()
        {
            return body.InventoryMutationLocked || RequiresRetainedDeath || economy.HasPendingOperation
                || economy.ActiveTask != null || GetComponent<CompanionBrewing>()?.RequiresRetainedDeath == true
                || GetComponent<CompanionLogistics>()?.Active == true || GetComponent<CompanionSmelter>()?.Active == true;
        }

        /// <summary>
        /// On success it stores everything DriveCookingFuel later checks the take against. Its
        /// callers ignore the returned bool and pass the status text on.
        /// </summary>
        private bool StartCookingFuelTake(CookingStation station, HomesteadFuelTake take, long world, out string status)
        {
            status = "";
            if (UnityEngine.Time.time < cookingFuelRetryAt)
            { status = S2Text("basekeeping.cook.retry"); return false; }
            // A refused queue arms the 20-second backoff, so the planner is not re-asked every
            // frame.
            if (!economy.BaseKeepingQueueTake(take, out cookingFuelTask, out var refusal))
            {
                status = refusal;
                cookingFuelRetryAt = UnityEngine.Time.time + CookingFuelRetrySeconds;
                return false;
            }
            cookingFuelRack = station;
            cookingFuelItem = take.FuelItem;
            cookingFuelUnits = take.Units;
            // Counted before any fuel is carried, to verify the banked units later.
            cookingFuelBefore = EconomyInventory.Count(body.GetInventory(), take.FuelItem);
            cookingFuelWorld = world;
            cookingFuelAuthor = body.Commander;
            cookingFuelCommand = view.GetZDO().GetLong("lc_last_command");
            cookingFuelStarted = UnityEngine.Time.time;
            status = S2Text("basekeeping.cook.fetch");
            return true;
        }

        /// <summary>Refuels the fire that heats a cooking appliance needing fire, fetching
        /// fuel from storage first when none is held.</summary>
        public bool TryServiceCookingFire(CookingStation station, float dt, bool danger, out bool moves, out Vector3 destination, out float stop, out string status)
        {
            // Returning false means this appliance is not this method's business or is already
            // lit; true means the status and movement outputs should be used.
            moves = false; destination = Vector3.zero; stop = 2f; status = "";
            // Only stations that need an outside fire and burn no fuel of their own are handled
            // here.
            if (!station || station.m_useFuel || !station.m_requireFire) return false;
            if (CookingFuelScopeRefused(station, dt, danger, out status)) return true;
            // A take already in flight is followed before anything is replanned.
            if (cookingFuelTask.Length > 0) return DriveCookingFuel(station, dt, out moves, out destination, out stop, out status);
            if (CookingFuelBusy())
            { status = BaseKeepingTexts.Reason(BaseKeepingReason.Pending); return true; }
            try
            {
                // NativeFireLit is a reflection lookup of CookingStation's non-public IsFireLit;
                // when it is missing the case is reported Unsupported.
                if (NativeFireLit == null) { status = BaseKeepingTexts.Reason(BaseKeepingReason.Unsupported); return true; }
                // An already lit appliance needs nothing, so the caller may go on cooking.
                if ((bool)NativeFireLit.Invoke(station, Array.Empty<object>())) return false;
                var fire = CookingFire(station);
                var spec = fire ? SpecOf(fire) : null;
                if (!fire || spec == null) { status = BaseKeepingTexts.Reason(BaseKeepingReason.Unsupported); return true; }
                // A fire the companion built itself keeps its own flame: no wood is spent
                // on it, the companion only waits for it to flare up.
                if (OwnEternalFire(fire)) { status = OwnFireWaitText(); return true; }
                var nativeView = fire.GetComponent<ZNetView>();
                // The companion's process must own the fire's ZDO before any fuel is spent.
                if (!nativeView || !nativeView.IsValid() || !nativeView.IsOwner())
                { status = BaseKeepingTexts.Reason(BaseKeepingReason.NotOwned); return true; }
                // A fire that holds fuel but is not burning is reported as UnsafeFireArea and
                // receives nothing.
                if (nativeView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f && !fire.IsBurning())
                { status = BaseKeepingTexts.Reason(BaseKeepingReason.UnsafeFireArea); return true; }
                var now = ZNet.instance.GetTimeSeconds();
                // Reserve is the larger of 2 (only for Wood) and what the smelter protects. Wood
                // with 5 protected gives 5, Wood with none gives 2, and Coal with none gives 0.
                var reserve = Math.Max(spec.FuelItem == "Wood" ? 2 : 0,
                    GetComponent<CompanionSmelter>()?.ProtectedUnits(spec.FuelItem) ?? 0);
                // Attended is true when the local player stands within 6 m of the fire.
                var facts = new BaseKeepingFacts
                {
                    Key = Key(nativeView), Fuel = nativeView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f),
                    Distance = Vector3.Distance(body.transform.position, fire.transform.position), Now = now, ObservedAt = now,
                    Enabled = ModuleEnabled, RefuelRight = Granted, Owned = true,
                    Visible = Visible(body, fire, station),
                    GameAccess = PrivateArea.CheckAccess(fire.transform.position, 0f, false, false),
                    InventoryReady = !body.InventoryMutationLocked, Danger = danger,
                    Attended = Vector3.Distance(Player.m_localPlayer.transform.position, fire.transform.position)
                        <= 6f, SafeFireArea = SafeFireArea(fire),
                    Burning = fire.IsBurning(), Held = EconomyInventory.Count(body.GetInventory(), spec.FuelItem),
                    Reserve = reserve, NearWork = true
                };
                // Storage sources are observed into the shared cookingFuelBook. The complete flag
                // tells the planner whether the observation covered everything.
                var sources = economy.BaseKeepingObserveFuelSources(cookingFuelBook, now,
                    out var complete);
                var request = new HomesteadFuelRequest(ZNet.instance.GetWorldUID(),
                    view.GetZDO().GetString("lc_id", ""),
                    new HaulPoint(fire.transform.position.x, fire.transform.position.y, fire.transform.position.z), now,
                    ModuleEnabled,
                    ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(fire.transform.position),
                    body.StateReady, complete, RequiresRetainedDeath, danger,
                    32d,
                    CookingFetchUnits(spec.SecondsPerFuel, spec.MaximumFuel, facts.Fuel, spec.FuelItem),
                    86400d);
                // Plans for exactly this one fire. SingleOrDefault throws on more than one entry,
                // and the catch below turns that into NotSaved.
                var plan = HomesteadFuelPlanner.Plan(request, new[] { new HomesteadFuelStation(
                    new BaseKeepingStation(spec, facts), new HaulPoint(fire.transform.position.x,
                    fire.transform.position.y, fire.transform.position.z), request.WorldUid, request.NpcId, true, facts.Visible) }, cookingFuelBook, sources);
                var entry = plan.Entries.SingleOrDefault();
                if (entry == null) { status = BaseKeepingTexts.Reason(BaseKeepingReason.Invalid); return true; }
                // The caller walks to within 2.5 m of the fire, and the next call plans again.
                if (entry.Kind == HomesteadFuelStepKind.ApproachThenRecheck)
                { moves = true; destination = fire.transform.position; stop = 2.5f;
                    status = S2Text("basekeeping.cook.approach"); return true; }
                // Only the first fetch is queued; a retry wait or a queue refusal comes back
                // through status.
                if (entry.Kind == HomesteadFuelStepKind.FetchThenRecheck && plan.Fetches.Count > 0)
                { StartCookingFuelTake(station, plan.Fetches[0], request.WorldUid, out status); return true; }
                // Falls back to NoStock when the planner gave no quote reason.
                if (!entry.CanRefuelNow)
                { status = BaseKeepingTexts.Reason(entry.Quote?.Reason ?? BaseKeepingReason.NoStock); return true; }
                // One unit is put in directly here. It bumps ConfirmedUnits but never touches
                // round accounting.
                if (economy.BaseKeepingExecuteOne(fire, reserve, danger, out var receipt, out var reason, station))
                { LastReceipt = receipt; ConfirmedUnits++; LastReason = BaseKeepingReason.None; status = BaseKeepingTexts.Confirmed(1); }
                else { LastReason = reason; status = BaseKeepingTexts.Reason(reason); }
                return true;
            }
            catch (Exception exception)
            { CompanionDiagnostics.Record(body, "basekeeping-cooking-fire", exception.GetType().Name);
                status = BaseKeepingTexts.Reason(BaseKeepingReason.NotSaved); return true; }
        }

        /// <summary>Fetches fuel from storage for a fuelled cooking appliance. Returns false
        /// when the appliance can be refuelled now, or when it needs no such fuel.</summary>
        public bool TryFetchCookingFuel(CookingStation station, float dt, bool danger, out bool moves,
            out Vector3 destination, out float stop, out string status)
        {
            // Same contract as TryServiceCookingFire, except that false here also means the caller
            // may put in fuel itself.
            moves = false; destination = Vector3.zero; stop = 2f; status = "";
            // Only appliances that burn a fuel item of their own are handled.
            if (!station || !station.m_useFuel || !station.m_fuelItem) return false;
            if (CookingFuelScopeRefused(station, dt, danger, out status)) return true;
            if (cookingFuelTask.Length > 0) return DriveCookingFuel(station, dt, out moves, out destination, out stop, out status);
            if (CookingFuelBusy())
            { status = BaseKeepingTexts.Reason(BaseKeepingReason.Pending); return true; }
            try
            {
                var nativeView = station.GetComponent<ZNetView>();
                // The appliance's ZDO must be owned locally, since its stored fuel level is read
                // here.
                if (!nativeView || !nativeView.IsValid() || !nativeView.IsOwner())
                { status = BaseKeepingTexts.Reason(BaseKeepingReason.NotOwned); return true; }
                var fuelItem = station.m_fuelItem.gameObject.name;
                var position = station.transform.position;
                var now = ZNet.instance.GetTimeSeconds();
                // The spec is built from the appliance's own fuel settings instead of SpecOf,
                // which recognises only hammer-built fireplaces.
                var spec = new BaseKeepingSpec(Utils.GetPrefabName(station.gameObject), fuelItem,
                    station.m_secPerFuel, station.m_maxFuel, true, true, true, false, false);
                if (!spec.Valid) { status = BaseKeepingTexts.Reason(BaseKeepingReason.Unsupported); return true; }
                // Keep a small wood reserve and whatever the smelter protects of this kind.
                var reserve = Math.Max(fuelItem == "Wood" ? 2 : 0,
                    GetComponent<CompanionSmelter>()?.ProtectedUnits(fuelItem) ?? 0);
                // Distance, visibility, attendance, fire-area safety and burning are fixed here,
                // while the fire path measures them.
                var facts = new BaseKeepingFacts
                {
                    Key = Key(nativeView), Fuel = nativeView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f),
                    Distance = 0f, Now = now, ObservedAt = now,
                    Enabled = ModuleEnabled, RefuelRight = Granted, Owned = true, Visible = true,
                    GameAccess = PrivateArea.CheckAccess(position, 0f, false, false),
                    InventoryReady = !body.InventoryMutationLocked, Danger = danger,
                    Attended = true, SafeFireArea = true, Burning = false,
                    Held = EconomyInventory.Count(body.GetInventory(), fuelItem), Reserve = reserve,
                    NearWork = true
                };
                var sources = economy.BaseKeepingObserveFuelSources(cookingFuelBook, now,
                    out var complete);
                var request = new HomesteadFuelRequest(ZNet.instance.GetWorldUID(),
                    view.GetZDO().GetString("lc_id", ""),
                    new HaulPoint(position.x, position.y, position.z), now, ModuleEnabled,
                    ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(position),
                    body.StateReady, complete, RequiresRetainedDeath, danger,
                    32d,
                    CookingFetchUnits(station.m_secPerFuel, station.m_maxFuel, facts.Fuel, fuelItem),
                    86400d);
                var plan = HomesteadFuelPlanner.Plan(request, new[] { new HomesteadFuelStation(
                    new BaseKeepingStation(spec, facts), new HaulPoint(position.x, position.y,
                    position.z), request.WorldUid, request.NpcId, true, true) }, cookingFuelBook, sources);
                // Exactly one station was planned, so at most one entry is expected.
                var entry = plan.Entries.SingleOrDefault();
                if (entry == null)
                { status = BaseKeepingTexts.Reason(BaseKeepingReason.Invalid); return true; }
                // Queues the first planned fetch; later calls follow it through DriveCookingFuel.
                if (entry.Kind == HomesteadFuelStepKind.FetchThenRecheck && plan.Fetches.Count > 0)
                { StartCookingFuelTake(station, plan.Fetches[0], request.WorldUid, out status); return true; }
                // Enough fuel is at hand, so the caller performs the refuel itself.
                if (entry.CanRefuelNow) return false;
                status = BaseKeepingTexts.Reason(entry.Quote?.Reason ?? BaseKeepingReason.NoStock);
                return true;
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "basekeeping-cooking-oven-fuel", exception.GetType().Name);
                status = BaseKeepingTexts.Reason(BaseKeepingReason.NotSaved);
                return true;
            }
        }

        /// <summary>Drives the queued fuel take until it is saved. A refusal, cancel, or
        /// changed scope aborts the take and backs off; it never restores state.</summary>
        private bool DriveCookingFuel(CookingStation station, float dt, out bool moves, out Vector3 destination,
            out float stop, out string status)
        {
            // Defaults to the fetch status and the economy's interaction distance, then narrows
            // them below.
            moves = false; destination = Vector3.zero;
            stop = economy.InteractionStopDistance;
            status = S2Text("basekeeping.cook.fetch");
            // Scope of the take: same station, owned companion view, same commander, world and
            // command, and under 60 seconds old. Losing any of these aborts the take with the
            // backoff armed.
            if (station != cookingFuelRack || !view || !view.IsValid() || !view.IsOwner()
                || body.Commander != cookingFuelAuthor || ZNet.instance.GetWorldUID() != cookingFuelWorld
                || view.GetZDO().GetLong("lc_last_command") != cookingFuelCommand
                || UnityEngine.Time.time - cookingFuelStarted > 60d)
            {
                CancelCookingFuel();
                cookingFuelRetryAt = UnityEngine.Time.time + CookingFuelRetrySeconds;
                status = BaseKeepingTexts.Reason(BaseKeepingReason.Cancelled);
                return true;
            }
            // A pending or failed economy is waited on; the take is neither advanced nor
            // cancelled.
            if (economy.HasPendingOperation || economy.Failed)
            { status = BaseKeepingTexts.Reason(BaseKeepingReason.Pending); return true; }
            // The economy task must still be this take: same author and item, a Load task for
            // exactly the units requested. Otherwise it is aborted.
            if (!economy.ChainTryGetTask(cookingFuelTask, out var task) || task == null || task.Author != cookingFuelAuthor
                || task.Item != cookingFuelItem || task.Kind != EconomyTaskKind.Load
                || task.Requested != cookingFuelUnits)
            {
                CancelCookingFuel();
                cookingFuelRetryAt = UnityEngine.Time.time + CookingFuelRetrySeconds;
                status = BaseKeepingTexts.Reason(BaseKeepingReason.Invalid);
                return true;
            }
            // Completion counts only when the save reports every unit banked and the inventory
            // grew by exactly that amount. Example: 3 before and 5 banked must read 8.
            if (task.Status == EconomyTaskStatus.Completed)
            {
                // A failed check keeps the take and reports NotSaved. Later calls recheck it until
                // the 60-second scope ends it.
                if (!economy.BaseKeepingTakeSaved(cookingFuelTask, cookingFuelItem, cookingFuelUnits, out var banked)
                    || banked != cookingFuelUnits || EconomyInventory.Count(body.GetInventory(), cookingFuelItem) != cookingFuelBefore + banked)
                { status = BaseKeepingTexts.Reason(BaseKeepingReason.NotSaved); return true; }
                // The take is cleared without a backoff, so the next call plans again with the
                // fetched fuel in hand.
                cookingFuelTask = ""; cookingFuelRack = null;
                status = S2Text("basekeeping.cook.recheck");
                return true;
            }
            // Terminal, blocked or user-interrupted tasks are aborted; a system interruption falls
            // through and is resumed below.
            if (task.Terminal || task.Status == EconomyTaskStatus.Blocked
                || (task.Status == EconomyTaskStatus.Interrupted && !task.SystemInterruption))
            {
                CancelCookingFuel();
                cookingFuelRetryAt = UnityEngine.Time.time + CookingFuelRetrySeconds;
                status = BaseKeepingTexts.Reason(BaseKeepingReason.Cancelled);
                return true;
            }
            // Another economy task is running, so this one waits its turn.
            if (economy.ActiveTask?.Id != cookingFuelTask)
            { status = BaseKeepingTexts.Reason(BaseKeepingReason.Busy); return true; }
            // Resumes an interrupted task, then lets the economy step it; moves and destination
            // come from the economy's own walk.
            economy.ResumeAfterInterruption();
            moves = economy.Evaluate(dt, out destination, out status);
            stop = economy.InteractionStopDistance;
            return true;
        }

        /// <summary>A fire the companion built itself keeps its own flame; the keeper spends
        /// no fuel on it.</summary>
        internal static bool OwnEternalFire(Fireplace fire)
        {
            // The fire must be a Piece; the decision is left to CookingFuelRules under the eternal
            // own-fire policy.
            if (!fire) return false;
            var piece = fire.GetComponent<Piece>();
            return piece && CookingFuelRules.LeaveToOwnFire(OwnFirePolicy.Eternal, CompanionBuilding.IsEnginePiece(piece));
        }

        /// <summary>Status shown while waiting for the companion's own fire.</summary>
        private static string OwnFireWaitText()
        {
            // Localised lookup with Russian and English fallback texts.
            return CompanionLocalization.Text("basekeeping.cook.ownfire",
                "Этот костёр я сложил сам: он сам не гаснет, дрова на него не трачу, жду, пока разгорится.",
                "I built this fire myself: it keeps itself burning, so I spend no wood on it and wait for it to flare up.");
        }

        /// <summary>
        /// Looks the key up in BaseKeepingS2Texts; an unknown key is returned unchanged as the
        /// display text.
        /// </summary>
        private static string S2Text(string key)
        {
            return BaseKeepingS2Texts.TryGet(key, out var text)
                ? CompanionLocalization.Text(key, text.Item1, text.Item2) : key;
        }

        private void CancelHomestead() { }

        /// <summary>
        /// Aborts the economy chain task only when one is in flight and the economy exists; the
        /// fields are cleared either way. No backoff is set here.
        /// </summary>
        private void CancelCookingFuel()
        {
            if (cookingFuelTask.Length > 0 && economy != null)
                economy.ChainAbort(cookingFuelTask, "basekeeping: cooking fuel scope ended");
            cookingFuelTask = ""; cookingFuelRack = null;
        }

        /// <summary>Forgets an in-flight cooking-fuel take, e.g. on a command change or a
        /// body/economy reset.</summary>
        public void CancelCookingFireService() { CancelCookingFuel(); }

        /// <summary>The nearest owned, accessible fire whose burning area covers every
        /// check point of the station; null when the geometry is unknown.</summary>
        private Fireplace CookingFire(CookingStation station)
        {
            // The appliance's fire check points, at most 8, are the points that must be heated.
            // More than 8, or a missing one, gives null; with none defined, the station's centre
            // is used.
            var points = new List<CampaignPoint>();
            if (station.m_fireCheckPoints != null && station.m_fireCheckPoints.Length > 0)
            {
                if (station.m_fireCheckPoints.Length > 8) return null;
                foreach (var checkPoint in station.m_fireCheckPoints)
                {
                    if (!checkPoint) return null;
                    var point = checkPoint.position;
                    points.Add(new CampaignPoint(point.x, point.y, point.z));
                }
            }
            else
            {
                var centre = station.transform.position;
                points.Add(new CampaignPoint(centre.x, centre.y, centre.z));
            }
            cookingFirePieces.Clear();
            // Candidate fires are pieces within 12 m of the station, gathered into a reused list.
            Piece.GetAllPiecesInRadius(station.transform.position, 12f, cookingFirePieces);
            Fireplace best = null;
            var bestDistance = float.PositiveInfinity;
            try
            {
                foreach (var piece in cookingFirePieces)
                {
                    var fire = piece ? piece.GetComponent<Fireplace>() : null;
                    // A candidate must be a recognised fuelled fireplace in an area the player may
                    // access, with a locally owned ZDO.
                    if (!fire || SpecOf(fire) == null || !PrivateArea.CheckAccess(fire.transform.position, 0f, false, false)) continue;
                    var nativeView = fire.GetComponent<ZNetView>();
                    if (!nativeView || !nativeView.IsValid() || !nativeView.IsOwner()) continue;
                    var effects = fire.GetComponentsInChildren<EffectArea>(true);
                    // Fires carrying more than 16 effect areas are skipped.
                    if (effects.Length > 16) continue;
                    var covered = false;
                    foreach (var effect in effects)
                    {
                        // Only Burning areas with a sphere collider are measured.
                        if ((effect.m_type & EffectArea.Type.Burning) == 0) continue;
                        var collider = effect.GetComponent<SphereCollider>();
                        if (!collider) continue;
                        var lossy = collider.transform.lossyScale;
                        // The scale must be positive and uniform so that radius times scale is a
                        // true sphere radius; a radius of 1.5 at scale 2 covers 3 m.
                        if (lossy.x <= 0f || lossy.x != lossy.y || lossy.x != lossy.z) continue;
                        var centre = collider.transform.TransformPoint(collider.center);
                        // The fire counts once any one burning sphere covers every check point.
                        if (BaseKeepingHeatCoverage.Covers(points, new CampaignPoint(centre.x, centre.y, centre.z), collider.radius * lossy.x))
                        { covered = true; break; }
                    }
                    if (!covered) continue;
                    var distance = Vector3.Distance(body.transform.position, fire.transform.position);
                    // Among covering fires the one nearest the companion wins.
                    if (distance < bestDistance) { best = fire; bestDistance = distance; }
                }
                return best;
            }
            finally { cookingFirePieces.Clear(); }
        }

        /// <summary>
        /// How many fuel units to fetch for the current cooking order; 1 when there is no cooking
        /// record.
        /// </summary>
        private int CookingFetchUnits(double secondsPerFuel, double maximumFuel, double fuel, string fuelItem)
        {
            var record = GetComponent<CompanionCooking>()?.Snapshot;
            if (record == null) return 1;
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(fuelItem) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // The weight of one unit; 0 when the item prefab is unknown.
            var weight = drop ? drop.m_itemData.GetWeight(1) : 0f;
            // The carry limit comes from current total weight, unit weight and a cap of 32.
            var free = CookingFuelRules.FetchCeiling(body.GetInventory().GetTotalWeight(), weight,
                32);
            // Sized from the items still owed (Requested minus Received, for example 6 minus 2
            // gives 4), the cook time, the burn rate, the current and maximum fuel, and the carry
            // limit.
            return CookingFuelRules.WholeOrderUnits(record.Requested - record.Received,
                record.CookSeconds, secondsPerFuel, fuel, maximumFuel, free);
        }

        #region testable p(rotation) choice

        /// <summary>
        /// One planned round step: the fire, its ZDO key, its fuel item and the units to order.
        /// </summary>
        internal readonly struct RoundTarget
        {
            internal RoundTarget(Fireplace fire, string key, string fuel, int units)
            { Fire = fire; Key = key; Fuel = fuel; Units = units; }
            internal Fireplace Fire { get; }
            internal string Key { get; }
            internal string Fuel { get; }
            internal int Units { get; }
        }

        /// <summary>
        /// Builds the persistence key "UserID:ID" from the ZDO id, for example "12:345".
        /// </summary>
        internal static string Key(ZNetView nativeView)
        {
            var id = nativeView.GetZDO().m_uid;
            // This is a persistence key, so both halves are formatted invariant.
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Reads the fuelled fires around the home into readings for the policy,
        /// at most 64, each fire once.</summary>
        internal static void ReadFires(UnityEngine.Vector3 home, float radius, List<FireReading> into,
            Dictionary<string, Fireplace> map, CompanionHumanoid body = null, List<string> resting = null)
        {
            // The scan goes through PieceScanShare, and no more than 64 readings are collected.
            var pieces = new List<Piece>();
            PieceScanShare.InRadius(home, radius, pieces);
            for (var i = 0; i < pieces.Count && into.Count < 64; i++)
            {
                var fire = pieces[i] ? pieces[i].GetComponent<Fireplace>() : null;
                if (!fire) continue;
                var spec = SpecOf(fire);
                // Unrecognised fires and fires that keep their own flame are never read.
                if (spec == null || OwnEternalFire(fire)) continue;
                var nativeView = fire.GetComponent<ZNetView>();
                if (!nativeView || !nativeView.IsValid()) continue;
                var position = fire.transform.position;
                // Serviceable needs a buildable, enabled, refillable, non-infinite fire that is
                // locally owned, accessible and free of burnables in its ignite area.
                var serviceable = spec.Buildable && spec.EnabledPiece && spec.CanRefill && !spec.Infinite
                    && nativeView.IsOwner()
                    && PrivateArea.CheckAccess(position, 0f, false, false)
                    && SafeFireArea(fire);
                var key = Key(nativeView);
                // One reading per ZDO key; a repeated key is ignored.
                if (map.ContainsKey(key)) continue;
                // A fire the approach book marks as skipped is still read but made unserviceable,
                // and its key is added to resting when that list was given.
                if (serviceable && body != null
                    && WorkApproachBook.TargetSkipped(body, nativeView.GetZDO().m_uid))
                { serviceable = false; resting?.Add(key); }
                into.Add(new FireReading
                {
                    Key = key, FuelItem = spec.FuelItem,
                    Fuel = nativeView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f),
                    MaxFuel = spec.MaximumFuel, SecondsPerFuel = spec.SecondsPerFuel,
                    Lit = fire.IsBurning(), Serviceable = serviceable,
                    Distance = Vector3.Distance(position, home)
                });
                // Lets the caller map a chosen reading's key back to its Fireplace.
                map[key] = fire;
            }
        }

        /// <summary>The commander is near the fire, or near home while a round is open.</summary>
        internal static bool Attended(CompanionHumanoid body, Player player, Vector3 firePosition)
        {
            // Only the living commander of this companion can attend.
            if (!player || player.IsDead() || player.GetPlayerID() != body.Commander) return false;
            // Standing within 6 m of the fire is always enough.
            if (Vector3.Distance(player.transform.position, firePosition) <= 6f) return true;
            var keeper = body.GetComponent<CompanionBaseKeeper>();
            // Otherwise, during a leased round, it is enough for the commander to be near the
            // companion's base as judged by AutonomousWorkChooser.
            return keeper != null && keeper.RoundScope && GatherLimitRuntime.TryBase(body, out var home)
                && AutonomousWorkChooser.CommanderNearHome(Vector3.Distance(player.transform.position, home));
        }

        /// <summary>False when something that can burn lies inside the fire's ignite
        /// capsule (or the fire's zone is not loaded); true for a fire that cannot ignite
        /// its surroundings.</summary>
        internal static bool SafeFireArea(Fireplace fireplace)
        {
            // An unloaded zone, or no living local player, is treated as unsafe.
            if (!fireplace || ZoneSystem.instance == null
                || !ZoneSystem.instance.IsZoneLoaded(fireplace.transform.position)) return false;
            var player = Player.m_localPlayer;
            if (!player || player.IsDead()) return false;
            // A fire with no ignite settings, or one that cannot ignite, is safe without any
            // physics query.
            if (fireplace.m_igniteInterval <= 0f || fireplace.m_igniteChance <= 0f
                || fireplace.m_igniteCapsuleRadius <= 0f || !fireplace.CanIgnite()) return true;
            var keeper = player.GetComponent<CompanionBaseKeeper>();
            // Reuses the 64-slot buffer of a keeper found on the player object, otherwise
            // allocates one.
            var buffer = keeper != null ? keeper.touches : new Collider[64];
            var count = Physics.OverlapCapsuleNonAlloc(
                fireplace.transform.position + fireplace.m_igniteCapsuleStart,
                fireplace.transform.position + fireplace.m_igniteCapsuleEnd,
                fireplace.m_igniteCapsuleRadius, buffer, -1, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the area is treated as unsafe.
            if (count >= buffer.Length) return false;
            for (var i = 0; i < count; i++)
            {
                var collider = buffer[i];
                // The fire's own colliders are ignored; any other collider that Cinder says can
                // burn makes the area unsafe.
                if (collider && !collider.transform.IsChildOf(fireplace.transform)
                    && Cinder.CanBurn(collider, collider.transform.position, out _))
                    return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Resolved once per type load; null when CookingStation has no such method.
        /// </summary>
        private static readonly MethodInfo NativeFireLit = typeof(CookingStation).GetMethod(
            "IsFireLit", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Scratch list for CookingFire, emptied after every use.
        /// </summary>
        private readonly List<Piece> cookingFirePieces = new List<Piece>();
        /// <summary>
        /// Storage observations shared by both cooking paths and passed to the planner.
        /// </summary>
        private readonly StorageBook cookingFuelBook = new StorageBook();
        /// <summary>
        /// An empty id means no cooking-fuel take is in flight.
        /// </summary>
        private string cookingFuelTask = "";
        private string cookingFuelItem = "";

        /// <summary>Shared overlap buffer for the ignite-capsule check.</summary>
        private readonly Collider[] touches = new Collider[64];

        /// <summary>Whether base keeping is switched on.</summary>
        public bool ModuleEnabled { get; set; }

        /// <summary>Only pending refuels are recovered; no new work starts.</summary>
        public bool RecoveryOnly { get; private set; }

        /// <summary>Why the last unit did not take; the caller reports it once, when the
        /// run ends.</summary>
        public BaseKeepingReason LastReason { get; private set; } = BaseKeepingReason.Disabled;

        /// <summary>True while a run has been ordered and has not ended.</summary>
        public bool Active => remaining > 0 && target != null;

        /// <summary>True while an interrupted refuel transaction is still held by the
        /// economy and must be resolved first.</summary>
        public bool RequiresRetainedDeath => economy != null && economy.BaseKeepingWalHeld();

        /// <summary>Units that actually went in during the run just ended.</summary>
        public int ConfirmedUnits { get; private set; }

        /// <summary>Receipt of the last confirmed unit.</summary>
        public BaseKeepingReceipt LastReceipt { get; private set; }

        /// <summary>Permission to refuel: an open round's lease, or the commander's own
        /// stored grant.</summary>
        public bool Granted
        {
            // An open, leased round grants permission by itself. Otherwise the stored flag must be
            // set and authored by the current, non-zero commander, so a grant from an earlier
            // commander stops counting.
            get { return RoundScope || view && view.IsValid() && body.Commander != 0L
                && view.GetZDO().GetBool(RightKey, false)
                && view.GetZDO().GetLong(RightAuthorKey, 0L) == body.Commander; }
        }

        /// <summary>
        /// Caches sibling components; the other methods use them without checking.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
            economy = GetComponent<CompanionEconomy>();
        }

        /// <summary>
        /// Revoking also cancels any run and cooking take, whether or not the write read back
        /// correctly.
        /// </summary>
        public bool SetPermission(Player player, bool allow)
        {
            if (RecoveryOnly || !Authority(player) || !body.CanInteractLocally() || RequiresRetainedDeath) return false;
            // The author is written before the flag, and both are read back. The result is true
            // only when the stored values match the request.
            view.GetZDO().Set(RightAuthorKey, body.Commander);
            view.GetZDO().Set(RightKey, allow);
            var set = view.GetZDO().GetBool(RightKey, false) == allow
                && view.GetZDO().GetLong(RightAuthorKey, 0L) == body.Commander;
            if (!allow) ResetExecution();
            return set;
        }

        /// <summary>The local, living player commands this companion, this process owns it
        /// and no peers are connected. Nothing is transferred or deleted.</summary>
        private bool Authority(Player player)
        {
            // Single-player only: any connected peer denies authority, as do a dead player or
            // companion, foreign ownership, an unready state or a persistence error.
            return player && player == Player.m_localPlayer && !player.IsDead()
                && view && view.IsValid() && view.IsOwner() && body.Commander == player.GetPlayerID()
                && !body.IsDead() && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0
                && body.StateReady && !body.PersistenceError;
        }

        /// <summary>Orders a run of 1..32 units into a fireplace within 40 m. Returns false
        /// with the reason in LastReason, leaving everything else untouched.</summary>
        public bool OrderRefuel(Player player, Fireplace fireplace, int units = 1)
        {
            // Refusal order: disabled, forbidden, then everything else as Invalid.
            if (RecoveryOnly || !ModuleEnabled) { LastReason = BaseKeepingReason.Disabled; return false; }
            if (!Granted) { LastReason = BaseKeepingReason.Forbidden; return false; }
            // Limits: 1..32 units, no run already active, a recognised fire, and at most 40 m
            // away.
            if (!Authority(player) || !body.CanInteractLocally() || RequiresRetainedDeath
                || !fireplace || units < 1 || units > 32
                || Active || SpecOf(fireplace) == null
                || Vector3.Distance(body.transform.position, fireplace.transform.position) > 40f)
            { LastReason = BaseKeepingReason.Invalid; return false; }

            // A fire that keeps its own flame never takes any fuel.
            if (OwnEternalFire(fireplace)) { LastReason = BaseKeepingReason.EnoughFuel; return false; }
            // The run state is written only after every check passes, so a refusal changes nothing
            // but LastReason.
            target = fireplace;
            remaining = units;
            started = UnityEngine.Time.time;
            author = body.Commander;
            command = view.GetZDO().GetLong("lc_last_command");
            ConfirmedUnits = 0;
            LastReceipt = null;
            LastReason = BaseKeepingReason.None;
            return true;
        }

        /// <summary>Runs the ordered target's walk and refuel inside the owner's Update.
        /// False when there is no run to drive.</summary>
        internal bool Drive(float dt, bool danger, out bool move, out Vector3 destination,
            out float stopDistance, out string text)
        {
            // Defaults used when nothing moves: stop at 2 m with no text.
            move = false; destination = Vector3.zero; stopDistance = 2f; text = "";
            // False tells the caller there is no run to drive this frame.
            if (RecoveryOnly || !ModuleEnabled || !Active) return false;
            // On any scope loss the run stops with Pending, Danger or Cancelled, in that priority.
            // The target stays set, but Active is false because remaining is zero. A round visit
            // cut off here is settled later by AdvanceRound.
            if (!ModuleEnabled || !Granted || !Authority(Player.m_localPlayer) || author != body.Commander
                || command != view.GetZDO().GetLong("lc_last_command")
                || UnityEngine.Time.time - started > 60d || danger || RequiresRetainedDeath)
            {
                LastReason = RequiresRetainedDeath ? BaseKeepingReason.Pending
                    : danger ? BaseKeepingReason.Danger : BaseKeepingReason.Cancelled;
                remaining = 0;
                text = BaseKeepingTexts.Reason(LastReason);
                return true;
            }

            destination = target.transform.position;
            // Beyond 2.5 m the companion walks; no fuel moves on walking frames.
            if (Vector3.Distance(transform.position, destination) > 2.5f)
            {
                move = true;
                text = EconomyLiveText.Get("eco.keeper.refuel_walk");
                // The approach book gave up, so the run ends as NotVisible.
                if (!WalkToFire(target, ref destination, ref stopDistance, ref text))
                { LastReason = BaseKeepingReason.NotVisible; remaining = 0; move = false; }
                return true;
            }
            // Each call puts in at most one unit, so a run of N units takes N arrival frames.
            if (economy.RefuelOne(target, ModuleEnabled, Granted, 2, danger,
                out var receipt, out var reason))
            {
                LastReceipt = receipt;
                ConfirmedUnits++;
                remaining--;
                LastReason = BaseKeepingReason.None;
                NoteRoundUnit();
                // The last unit settles the round visit with no refusal.
                if (remaining < 1) FinishRoundVisit(null);
            }
            else
            {
                LastReason = reason;
                remaining = 0;
                CompanionDiagnostics.RecordPriority(body, "basekeeping",
                    "refuel refused: " + reason + "; the visit confirmed " + ConfirmedUnits
                    + " unit(s) before" + RoundNote());
                // A refusal ends the run and settles the round visit with that reason.
                FinishRoundVisit(reason);
            }
            // The confirmed count is shown only when the last receipt reports a native change and
            // no refusal followed; otherwise the reason text is shown.
            text = LastReceipt != null && LastReceipt.NativeDelta
                && ConfirmedUnits > 0 && LastReason == BaseKeepingReason.None
                ? BaseKeepingTexts.Confirmed(ConfirmedUnits) : BaseKeepingTexts.Reason(LastReason);
            return true;
        }

        private void Update()
        {
            // Destroyed target: the run forgets it rather than chasing a null.
            if (remaining > 0 && !target) { remaining = 0; target = null; LastReason = BaseKeepingReason.Invalid; return; }
            // Lost ownership, a dead companion, a new commander or a new command cancels the
            // active run together with any cooking take.
            if (Active && (!view || !view.IsValid() || !view.IsOwner() || body.IsDead()
                || body.Commander != author || view.GetZDO().GetLong("lc_last_command") != command))
                ResetExecution();
        }

        /// <summary>
        /// Clears the run and the cooking take. It does not end an open round; that happens through
        /// AdvanceRound or EndRound.
        /// </summary>
        public void ResetExecution()
        {
            remaining = 0; target = null;
            CancelCookingFuel();
            CancelHomestead();
            LastReason = BaseKeepingReason.Cancelled;
        }

        /// <summary>
        /// RecoveryOnly leaves ModuleEnabled false, so no new work starts while pending refuels are
        /// still recovered.
        /// </summary>
        internal void SetMode(BaseKeepingMode mode)
        {
            ModuleEnabled = mode == BaseKeepingMode.Enabled;
            RecoveryOnly = mode == BaseKeepingMode.RecoveryOnly;
            if (!ModuleEnabled && Active) ResetExecution();
        }

        /// <summary>
        /// Runs at most once per second. Reconciling a prepared transaction takes precedence and
        /// reports Cancelled; resolving a held one reports None.
        /// </summary>
        internal void RecoverPending()
        {
            if (economy == null || UnityEngine.Time.time < nextRecovery) return;
            nextRecovery = UnityEngine.Time.time + 1f;
            if (economy.ReconcilePreparedBaseKeeping())
            { LastReason = BaseKeepingReason.Cancelled; return; }
            if (economy.ResolveHeldBaseKeeping())
                LastReason = BaseKeepingReason.None;
        }

        #region Fire and fuel recognition - Valheim read, never written

        /// <summary>A fuelled fireplace that the hammer can build. Local and lifecycle
        /// permissions are checked by the caller.</summary>
        internal static BaseKeepingSpec SpecOf(Fireplace fireplace)
        {
            // Needs a fuel item and a Piece component.
            if (!fireplace || !fireplace.m_fuelItem || !fireplace.GetComponent<Piece>()) return null;
            var name = Utils.GetPrefabName(fireplace.gameObject);
            // The fire counts only when its prefab name appears, as a Fireplace piece, in the
            // Hammer's build list of at most 1024 pieces.
            var hammer = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            var pieces = hammer ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces?.m_pieces : null;
            if (pieces == null || pieces.Count > 1024 || !pieces.Any(p => p && p.name == name
                && p.GetComponent<Fireplace>())) return null;
            // The last flag is true only when the ignite interval, chance and capsule radius are
            // all positive.
            return new BaseKeepingSpec(name, fireplace.m_fuelItem.gameObject.name,
                fireplace.m_secPerFuel, fireplace.m_maxFuel, true,
                fireplace.GetComponent<Piece>().m_enabled, fireplace.m_canRefill,
                fireplace.m_infiniteFuel,
                fireplace.m_igniteInterval > 0f && fireplace.m_igniteChance > 0f && fireplace.m_igniteCapsuleRadius > 0f);
        }

        /// <summary>Public-fact wrapper over the same terrain/piece/static-solid line used
        /// by a native cooking appliance. The machine itself may be the blocker it exempts.</summary>
        internal static bool Visible(CompanionHumanoid body, Fireplace fireplace, CookingStation seeThrough = null)
        {
            // Casts from the companion's eye to 0.3 m above the fire against Default, terrain,
            // piece and static_solid layers; an unobstructed line is visible.
            if (!Physics.Linecast(body.m_eye.position, fireplace.transform.position + Vector3.up * 0.3f,
                out var hit, LayerMask.GetMask("Default", "terrain", "piece", "static_solid")))
                return true;
            // A hit on the fire itself, or on the appliance passed as seeThrough, still counts as
            // visible.
            return hit.collider && (hit.collider.GetComponentInParent<Fireplace>() == fireplace
                || seeThrough != null && hit.collider.GetComponentInParent<CookingStation>() == seeThrough);
        }

        #endregion
    }
}
