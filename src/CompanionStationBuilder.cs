/*
 * Connects the companion's station-building campaign phase to the running game. A proxy handed to
 * the campaign forwards Begin, Tick and Cancel to a StationBuildExecutor. That executor is
 * rebuilt, with a fresh World adapter, whenever StationCatalogReader returns a different catalog.
 * World answers the executor's questions about sites, inventory, tools and standing stations,
 * keeps the journal in the body's ZDO, debits materials and stamina, and instantiates the native
 * piece tagged with an operation id. When the executor blocks with the roof message, a field
 * shelter is driven through CompanionBuilding and the phase starts again once it is done; a
 * separate path settles the saved journal of a dead body through DeathWorld.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>Places crafting stations for the companion: the executor chooses the
    /// site, and this adapter checks, pays for and creates the game's own piece.
    /// A changed recipe blocks before anything is debited.</summary>
    public sealed class CompanionStationBuilder : MonoBehaviour
    {
        /// <summary>
        /// ZDO key that PlaceNative writes onto each piece it creates, holding the operation id.
        /// CountOperationPieces matches pieces by this value, and FindAdoptable skips any piece
        /// that carries a non-empty one.
        /// </summary>
        internal const string OperationKey = "lc_station_operation";
        /// <summary>
        /// ZDO key that SaveInventory reads back after SaveState, so the stored inventory bytes can
        /// be compared with a fresh capture of the live inventory.
        /// </summary>
        internal const string InventoryKey = "lc_inventory_v1";
        /// <summary>
        /// ZDO slot that receives the first journal bytes LoadJournal fails to decode. It is
        /// written only while empty, so later undecodable bytes never replace the first preserved
        /// copy.
        /// </summary>
        internal const string BackupKey = "lc_station_build_bad_v1";

        /// <summary>
        /// Matches the whole detail text of the roof refusal and nothing else, because of the
        /// anchors at both ends. Group 1 is the run of non-space characters after "station";
        /// RoofFallback uses it as the prefab name to look for nearby.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RoofBlock
            = new System.Text.RegularExpressions.Regex(
                "^station (\\S+) stands at level \\d+ but needs roof$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // The game's private wear method refreshes m_support. A true return is
        // never sufficient for a companion-owned station until this runs first.
        private static readonly MethodInfo UpdateSupport = typeof(WearNTear)
            .GetMethod("UpdateSupport", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        /// <summary>
        /// Looked up the same way as UpdateSupport. VerifyCore invokes it right after UpdateSupport
        /// and casts the result to bool; if either lookup found nothing, VerifyCore refuses every
        /// piece that has a WearNTear.
        /// </summary>
        private static readonly MethodInfo HaveSupport = typeof(WearNTear)
            .GetMethod("HaveSupport", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        private CompanionHumanoid body;
        private ZNetView view;
        private StationBuildExecutor executor;
        private World world;
        /// <summary>
        /// Cached answer of SavedHasUnresolved and the unscaled time it was taken. Starting at
        /// negative infinity forces a scan on the first read, and SettleForDeath resets it so the
        /// next read scans the store again.
        /// </summary>
        private bool retentionValue;
        private float retentionCheckedAt = float.NegativeInfinity;

        // A station refused for want of a roof gets a field shelter built over it
        // while the phase waits.
        private CraftingStation shelterStation;
        /// <summary>
        /// Phase and context of the latest Begin. They are kept because the proxy's Tick passes
        /// them to RoofFallback, and Tick itself receives neither.
        /// </summary>
        private CampaignPhase savedPhase;
        /// <summary>
        /// Copies held only while a shelter is under way. ShelterTick restarts the executor with
        /// them once the shelter is done, and ClearShelter sets them back to null.
        /// </summary>
        private CampaignPhase shelterPhase;
        private CampaignContext savedContext;
        private CampaignContext shelterContext;
        /// <summary>
        /// Last movement order returned by DriveFieldShelter, which Drive replays while
        /// shelterStation is set. ClearShelter resets only the move flag and text; the destination
        /// and stop distance keep old values, but they are read only while a shelter runs.
        /// </summary>
        private bool shelterMove;
        private Vector3 shelterDestination;
        private float shelterStop = 0.5f;
        private string shelterText = "";

        /// <summary>
        /// Created lazily by PhaseExecutor and then kept, so every read of PhaseExecutor returns
        /// the same proxy instance.
        /// </summary>
        private StationPhaseProxy proxy;
        /// <summary>
        /// Last progress state Report has seen. It starts as Pending and is set back to Pending at
        /// each Begin and at each shelter restart, so each run's Done or failure is announced once.
        /// </summary>
        private CampaignPhaseState reportedState = CampaignPhaseState.Pending;

        // The journal being settled by death recall, saved through SaveDeathJournal.
        private StationJournal deathJournal;

        /// <summary>
        /// Caches sibling components once. The body and its network view are expected on the same
        /// GameObject, and later members test these fields for null instead of fetching the
        /// components again.
        /// </summary>
        private void Awake()
        {
            this.body = this.GetComponent<CompanionHumanoid>();
            this.view = this.GetComponent<ZNetView>();
        }

        /// <summary>The executor the campaign runs for a BuildStation phase.</summary>
        internal ICampaignPhaseExecutor PhaseExecutor
        {
            get { return this.proxy ?? (this.proxy = new StationPhaseProxy(this)); }
        }

        internal StationBuildExecutor Executor { get { return this.executor; } }
        public bool Active { get { return this.executor != null && this.executor.Active; } }
        /// <summary>
        /// Empty until an executor has been created; afterwards it is whatever status the
        /// executor's current order carries.
        /// </summary>
        public string StatusText { get { return this.executor != null ? this.executor.Order.Status : ""; } }

        /// <summary>
        /// Makes sure an executor exists for the catalog StationCatalogReader.Current returns. The
        /// existing World and executor are kept only when World.Catalog is the very object now
        /// returned. Any other catalog cancels a running executor and replaces both, so journal
        /// work never continues against replaced piece tables. On a null catalog it returns false
        /// with the reader's last failure or a fixed message; failure is empty on success.
        /// </summary>
        private bool EnsureExecutor(out string failure)
        {
            failure = "";
            StationCatalog tables = StationCatalogReader.Current();
            if (tables == null)
            {
                // Uses the reader's own failure text when it has one; an empty text falls back to
                // a message naming the two game databases.
                failure = StationCatalogReader.LastFailure.Length > 0
                    ? StationCatalogReader.LastFailure
                    : "ObjectDB or ZNetScene is not loaded";
                return false;
            }

            // World.Catalog returns the tables World was built with, so this is a reference
            // comparison: an equal but newly loaded catalog still counts as a change.
            if (this.executor != null && this.world != null && this.world.Catalog == tables)
                return true;

            // A running executor is cancelled before it is replaced, so the old instance is not
            // left active while a new one starts.
            if (this.executor != null && this.executor.Active)
                this.executor.Cancel("the game's piece tables were reloaded");

            this.world = new World(this, tables);
            this.executor = new StationBuildExecutor(this.world);
            return true;
        }

        /// <summary>Whether a finished station near the body can be used for
        /// crafting; nothing is built here.</summary>
        internal StationHandoffResult CraftReady(string station, int level)
        {
            // Looks only at stations within 8 units of the body and lets StationHandoff.Check
            // decide, passing World.Usability so roof, fire and chimney are measured on the live
            // piece. Tables that cannot be loaded give Unmeasured; a station name the tables
            // cannot resolve gives NoStation with no piece.
            string failure;
            if (!this.EnsureExecutor(out failure) || this.world == null)
                return new StationHandoffResult(StationHandoffVerdict.Unmeasured, null, 0);

            StationPieceInfo piece = this.world.Tables.Resolve(station);
            if (piece == null)
                return new StationHandoffResult(StationHandoffVerdict.NoStation, null, 0);

            return StationHandoff.Check(
                this.world.Standing(this.world.Position, 8f), piece, piece.StationId,
                level, this.world.Position, this.world.Usability, 4f);
        }

        /// <summary>
        /// Where the body should walk to craft at a station. It scans 60 units around the body and
        /// asks StationHandoff.WalkTarget with a 1.5 distance, returning CampaignPoint.Unknown when
        /// the tables are missing or the station name does not resolve.
        /// </summary>
        internal CampaignPoint CraftSpot(string station, int level)
        {
            string failure;
            if (!this.EnsureExecutor(out failure) || this.world == null)
                return CampaignPoint.Unknown;
            StationPieceInfo piece = this.world.Tables.Resolve(station);
            if (piece == null)
                return CampaignPoint.Unknown;
            return StationHandoff.WalkTarget(
                this.world.Standing(this.world.Position, 60f), piece, piece.StationId,
                level, this.world.Position, this.world.Usability, 1.5f);
        }

        /// <summary>Cancels the executor, records the exception and reports the
        /// phase as failed.</summary>
        private CampaignPhaseProgress Unexpected(Exception ex)
        {
            // Cancelling and recording sit in their own try, so an exception thrown by either
            // still ends with the Failed progress below. The executor may be null when the
            // exception came before one was made.
            try
            {
                this.executor?.Cancel("unexpected " + ex.GetType().Name);
                CompanionDiagnostics.Record(this.body, "station",
                    "unexpected " + ex.GetType().Name + ": " + ex.Message);
            }
            catch (Exception)
            {
                // recording the error is the last resort; the phase is stopped either way
            }

            // The returned failure names only the exception type; the diagnostic record above also
            // carries the message.
            return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent,
                "unexpected " + ex.GetType().Name + " in the station builder", false, 0f, 0);
        }

        private void Report(CampaignPhaseProgress progress)
        {
            // Repeated ticks in an unchanged state stop here, so a phase that keeps reporting
            // Blocked is announced only once. Running and Pending are remembered but never
            // announced.
            if (progress.State == this.reportedState)
                return;
            this.reportedState = progress.State;

            if (progress.State == CampaignPhaseState.Running || progress.State == CampaignPhaseState.Pending)
                return;

            // No executor, or an executor with empty player text, keeps the report silent even
            // though the state is recorded.
            string player = this.executor != null ? this.executor.PlayerText : "";
            if (player.Length == 0)
                return;

            // Done maps to Finished, a MissingTool block to NoTool, and any other state that
            // reaches this point, blocked or failed, to NothingFound.
            CompanionStatusReporter.Note(this, progress.State == CampaignPhaseState.Done
                    ? ActivityHintKind.Finished
                    : progress.Block == CampaignBlock.MissingTool
                        ? ActivityHintKind.NoTool
                        : ActivityHintKind.NothingFound,
                player);
        }

        /// <summary>The movement and status the body follows while a shelter or the
        /// executor works.</summary>
        internal bool Drive(float dt, bool threat, out bool move, out Vector3 destination,
            out float stopDistance, out string text)
        {
            // These defaults mean stand still at the current position with a 1.9 stop distance and
            // no text; the caller receives them whenever this returns false.
            move = false;
            destination = this.transform.position;
            stopDistance = 1.9f;
            text = "";

            // A running shelter takes priority over the executor's own order, but only on the peer
            // that owns the body. The values replayed here come from the last DriveFieldShelter
            // call.
            if (this.shelterStation != null && this.view != null && this.view.IsValid()
                && this.view.IsOwner())
            {
                move = this.shelterMove;
                destination = this.shelterDestination;
                stopDistance = this.shelterStop;
                text = this.shelterText;
                return true;
            }

            StationBuildExecutor current = this.executor;
            // Nothing to drive: no executor, an executor that is not active, or a peer that does
            // not own the body.
            if (current == null || !current.Active || this.view == null || !this.view.IsValid() || !this.view.IsOwner())
                return false;

            StationOrder order = current.Order;
            text = order.Status;
            // A move order whose destination is unknown leaves move false but still returns true,
            // so the body holds still while showing the order's status.
            if (order.Move)
            {
                if (order.Destination.Known)
                {
                    destination = new Vector3(order.Destination.X, order.Destination.Y, order.Destination.Z);
                    if (this.world != null)
                    {
                        // The order's height is replaced by the walkable height: SurfaceHeight
                        // prefers a floor of the companion's own hut, then terrain, then the
                        // body's own height. Without a World the raw ground height is used, and if
                        // that also fails the order's Y is kept.
                        destination.y = this.world.SurfaceHeight(destination.x, destination.z);
                    }
                    else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(destination, out float ground))
                    {
                        destination.y = ground;
                    }
                    // The stop distance never goes below 0.5, so an order asking for 0.2 stops at
                    // 0.5.
                    stopDistance = Mathf.Max(0.5f, order.StopDistance);
                    move = true;
                }
            }
            return true;
        }

        /// <summary>Asked by companion states, especially death recall, so they do
        /// not free an OPEN work order behind the journal. The scan is throttled
        /// because recall can re-check its grace window frequently.</summary>
        public bool RequiresRetainedDeath
        {
            get
            {
                try
                {
                    // An executor whose IsSafeToLeave answers false returns true at once, without
                    // consulting or updating the throttle.
                    if (this.executor != null && !this.executor.IsSafeToLeave())
                        return true;
                    // Within one second of the last scan the cached answer is reused: after a scan
                    // at 10.0, a read at 10.4 does no ZDO work, while a read at 11.2 scans again.
                    if (Time.unscaledTime - this.retentionCheckedAt < 1f)
                        return this.retentionValue;
                    this.retentionCheckedAt = Time.unscaledTime;
                    this.retentionValue = this.SavedHasUnresolved();
                    return this.retentionValue;
                }
                catch (Exception)
                {
                    // Any exception answers true, so the work order is kept rather than released
                    // on an error.
                    return true;
                }
            }
        }

        private bool SavedHasUnresolved()
        {
            // Without a view, a body or the network nothing can be read, and that counts as
            // nothing to retain.
            if (this.view == null || !this.view.IsValid() || this.body == null || ZNet.instance == null)
                return false;
            ZDO zdo = this.view.GetZDO();
            byte[] raw = zdo.GetByteArray("lc_station_build_v1", null);
            // No stored journal bytes means nothing is unresolved.
            if (raw == null)
                return false;
            StationJournal journal;
            string why;
            // Bytes that do not decode for this world, this companion id and this commander count
            // as unresolved, as does a decoded journal whose HasUnresolved is set.
            return !StationJournalCodec.TryDecode(
                raw, ZNet.instance.GetWorldUID(), zdo.GetString("lc_id", ""),
                this.body.Commander, out journal, out why) || journal.HasUnresolved;
        }

        /// <summary>
        /// Handed to the campaign as the BuildStation executor. It works directly on the owner's
        /// fields, so every executor call passes through the shelter and reporting logic first.
        /// </summary>
        private sealed class StationPhaseProxy : ICampaignPhaseExecutor
        {
            private readonly CompanionStationBuilder owner;

            internal StationPhaseProxy(CompanionStationBuilder owner)
            {
                this.owner = owner;
            }

            public CampaignPhaseKind Kind { get { return CampaignPhaseKind.BuildStation; } }

            public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
            {
                string failure;
                // Tables that are not loaded at Begin give a Blocked NoKnowledge progress, not a
                // failure, and nothing else about the owner changes.
                if (!this.owner.EnsureExecutor(out failure))
                    return CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge,
                        "the game's piece tables are not loaded: " + failure, true, 0f, 0);

                // Reset so this run's outcome is reported even when it equals the state the
                // previous run ended in.
                this.owner.reportedState = CampaignPhaseState.Pending;
                try
                {
                    // A shelter left over from an earlier phase is dropped before the new phase
                    // and context are stored.
                    this.owner.ClearShelter();
                    this.owner.savedPhase = phase;
                    this.owner.savedContext = context;
                    CampaignPhaseProgress progress = this.owner.executor.Begin(phase, context);
                    // The executor's first answer may already be the roof refusal; RoofFallback
                    // may then swap it for a Running shelter progress.
                    var fallback = this.owner.RoofFallback(progress, phase, context);
                    if (fallback.HasValue)
                        progress = fallback.Value;
                    this.owner.Report(progress);
                    return progress;
                }
                catch (Exception ex)
                {
                    return this.owner.Unexpected(ex);
                }
            }

            public CampaignPhaseProgress Tick(float dt)
            {
                // A Tick before any Begin has created an executor reports Blocked.
                if (this.owner.executor == null)
                    return CampaignPhaseProgress.Blocked(CampaignBlock.Other, "not started", true, 0f, 0);
                try
                {
                    // While a shelter runs, its progress replaces the executor's entirely; the
                    // executor is not ticked until ShelterTick returns null or has restarted it.
                    var shelter = this.owner.ShelterTick(dt);
                    if (shelter.HasValue)
                    {
                        this.owner.Report(shelter.Value);
                        return shelter.Value;
                    }

                    var progress = this.owner.executor.Tick(dt);
                    // The phase and context passed on are those saved by Begin, since Tick has no
                    // parameters for them.
                    var fallback = this.owner.RoofFallback(progress, this.owner.savedPhase, this.owner.savedContext);
                    if (fallback.HasValue)
                        progress = fallback.Value;
                    this.owner.Report(progress);
                    return progress;
                }
                catch (Exception ex)
                {
                    return this.owner.Unexpected(ex);
                }
            }

            public void Cancel(string reason)
            {
                // The local shelter state is dropped first, so Drive stops replaying shelter
                // movement before anything else is cancelled.
                this.owner.ClearShelter();
                // a live shelter is abandoned behind a phase that is leaving too
                this.owner.GetComponent<CompanionBuilding>()?.CancelFieldShelterIfOurs(reason);
                // The executor is cancelled last; a builder that never made one has nothing to
                // cancel here.
                this.owner.executor?.Cancel(reason);
            }

            public bool IsSafeToLeave()
            {
                // With no executor nothing has been started, so leaving is allowed.
                return this.owner.executor == null || this.owner.executor.IsSafeToLeave();
            }
        }

        /// <summary>A station blocked for want of a roof: the body builds a field
        /// shelter over it and the phase runs on while that works.</summary>
        internal CampaignPhaseProgress? RoofFallback(CampaignPhaseProgress progress,
            CampaignPhase phase, CampaignContext context)
        {
            // Only a Blocked progress with the NeedHelp block, and with a known phase and context,
            // can be a roof refusal; anything else is returned unchanged as null.
            if (progress.State != CampaignPhaseState.Blocked || progress.Block != CampaignBlock.NeedHelp
                || phase == null || context == null)
                return null;

            // Only the roof refusal is repaired; any other block stands.
            Match match = RoofBlock.Match(progress.Detail);
            // Without a CompanionBuilding on the body no shelter can be built, so the block stands
            // just as it does for a detail that does not match.
            CompanionBuilding building = this.GetComponent<CompanionBuilding>();
            if (!match.Success || building == null)
                return null;

            // The captured name is looked up among pieces within 60 units of the body, and the
            // nearest crafting station of that prefab is taken.
            CraftingStation station = StationOfPrefab(match.Groups[1].Value);
            if (!station)
                return null; // nothing to put over: the honest block stands

            // The first call passes zero elapsed time, so it only learns whether a shelter can
            // start and what the body should do first.
            FieldShelterStep step = building.DriveFieldShelter(station, 0f,
                out bool move, out Vector3 destination, out float stop, out string text);
            // Working: the shelter's target and text are stored for Drive and ShelterTick, and the
            // phase reports Running with its fraction capped at 0.95, so an executor fraction of
            // 0.98 is shown as 0.95 and the phase never looks finished.
            if (step == FieldShelterStep.Working)
            {
                this.shelterStation = station;
                this.shelterPhase = phase;
                this.shelterContext = context;
                this.shelterMove = move;
                this.shelterDestination = destination;
                this.shelterStop = stop;
                this.shelterText = text;
                return CampaignPhaseProgress.Running("building a shelter over " + match.Groups[1].Value,
                    Math.Min(0.95f, progress.Fraction), progress.AmountDone);
            }
            // Refused keeps the phase waiting for help: the shelter's reason becomes the text and
            // the original roof message stays as the detail.
            if (step == FieldShelterStep.Refused)
            {
                return CampaignPhaseProgress.NeedHelp(text, progress.Detail,
                    progress.Fraction, progress.AmountDone);
            }
            return null; // no shelter could be started: the honest block stands
        }

        internal CampaignPhaseProgress? ShelterTick(float dt)
        {
            // Returns null whenever no shelter is in progress, which lets the proxy tick the
            // executor as usual.
            if (this.shelterStation == null || this.shelterPhase == null || this.shelterContext == null)
                return null;

            CompanionBuilding building = this.GetComponent<CompanionBuilding>();
            // The station or the body going away is not ours to finish: the
            // phase's own block (its station search) decides what follows.
            if (!this.shelterStation || building == null)
            {
                // A missing station or builder clears the shelter and hands control back to the
                // executor's own block.
                this.ClearShelter();
                return null;
            }

            FieldShelterStep step = building.DriveFieldShelter(this.shelterStation, dt,
                out bool move, out Vector3 destination, out float stop, out string text);
            // While working, Drive receives the updated movement and the phase shows the shelter's
            // text at a fixed 0.9 fraction and zero amount.
            if (step == FieldShelterStep.Working)
            {
                this.shelterMove = move;
                this.shelterDestination = destination;
                this.shelterStop = stop;
                this.shelterText = text;
                return CampaignPhaseProgress.Running(text, 0.9f, 0);
            }

            // Phase and context are read before ClearShelter sets them to null.
            CampaignPhase phase = this.shelterPhase;
            CampaignContext context = this.shelterContext;
            this.ClearShelter();
            // Refused: the shelter's text serves as both the message and the detail.
            if (step == FieldShelterStep.Refused)
                return CampaignPhaseProgress.NeedHelp(text, text, 0.9f, 0);

            // Done: the station is findable under the new roof — hand the phase
            // back to its ordinary search and work.
            string failure;
            // The tables may have been reloaded while the shelter was built, so the executor is
            // ensured again; if they cannot be loaded the phase blocks with NoKnowledge.
            if (!this.EnsureExecutor(out failure))
                return CampaignPhaseProgress.Blocked(CampaignBlock.NoKnowledge,
                    "the game's piece tables are not loaded: " + failure, true, 0f, 0);
            // Done: the reported state is reset and the executor begins again from the start with
            // the saved phase, so it searches for the now roofed station and the restarted run's
            // outcome is announced.
            this.reportedState = CampaignPhaseState.Pending;
            return this.executor.Begin(phase, context);
        }

        /// <summary>
        /// shelterDestination and shelterStop are left as they are; Drive reads them only while
        /// shelterStation is set.
        /// </summary>
        internal void ClearShelter()
        {
            this.shelterStation = null;
            this.shelterPhase = null;
            this.shelterContext = null;
            this.shelterMove = false;
            this.shelterText = "";
        }

        private CraftingStation StationOfPrefab(string prefab)
        {
            // Scans 60 units around the body; the result is null when no crafting station of that
            // prefab name stands within range.
            List<Piece> pieces = new List<Piece>(64);
            Piece.GetAllPiecesInRadius(this.transform.position, 60f, pieces);
            CraftingStation best = null;
            float bestDist = float.MaxValue;
            foreach (Piece piece in pieces)
            {
                if (!piece)
                    continue;
                CraftingStation station = piece.GetComponent<CraftingStation>();
                if (!station || Utils.GetPrefabName(piece.gameObject) != prefab)
                    continue;
                float distance = Vector3.Distance(this.transform.position, station.transform.position);
                // The comparison is strict, so on equal distances the piece found first is kept.
                if (distance < bestDist)
                {
                    best = station;
                    bestDist = distance;
                }
            }
            return best;
        }

        /// <summary>Settling a dead body's journal needs the same single-player
        /// ownership by the commander as building does.</summary>
        private bool OwnedForDeath
        {
            get
            {
                // The same conditions as World.Owned except that the body need not be alive:
                // owning peer, state loaded, no persistence or survival failure, no peer
                // connections, and the local player being the commander.
                return this.view != null && this.view.IsValid() && this.view.IsOwner()
                    && this.body.StateReady && !this.body.PersistenceError && !this.body.Survival.Failed
                    && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0
                    && Player.m_localPlayer != null
                    && Player.m_localPlayer.GetPlayerID() == this.body.Commander;
            }
        }

        /// <summary>
        /// Returns true when the station journal no longer requires the dead body to be kept, and
        /// otherwise false with a reason in why.
        /// </summary>
        internal bool SettleForDeath(out string why)
        {
            why = "";
            // For a living body this only reports whether the work order must be retained, using
            // the throttled RequiresRetainedDeath.
            if (this.body == null || !this.body.IsDead())
            {
                why = "the body is alive: the ordinary recovery runs";
                return !this.RequiresRetainedDeath;
            }
            // Without single-player ownership by the commander nothing is settled, and the body is
            // kept.
            if (!this.OwnedForDeath)
            {
                why = "station journal: not the owner, a multiplayer world or the commander is away";
                return false;
            }

            try
            {
                byte[] raw = this.view.GetZDO().GetByteArray("lc_station_build_v1", null);
                // No stored bytes and no journal in the executor: there is nothing to settle.
                if (raw == null && this.executor?.Journal == null)
                    return true;
                string failure;
                // The tables are needed because DeathWorld forwards to World, which only exists
                // once an executor has been ensured.
                if (!this.EnsureExecutor(out failure) || this.world == null)
                {
                    why = "station journal: the game's piece tables are not loaded: " + failure;
                    return false;
                }

                // The executor's in-memory journal is preferred over the stored bytes. Only when
                // it has none are the bytes decoded, for this world, companion id and commander.
                StationJournal journal = this.executor?.Journal;
                if (journal == null
                    && (!StationJournalCodec.TryDecode(
                        raw, ZNet.instance.GetWorldUID(), this.view.GetZDO().GetString("lc_id", ""),
                        this.body.Commander, out journal, out string readFailure) || journal == null))
                {
                    why = "station journal unreadable: " + readFailure;
                    return false;
                }

                // deathJournal is how the save callback reaches the journal; the finally block
                // clears it whether settlement returns or throws.
                this.deathJournal = journal;
                PassiveBuildOutcome outcome = BuildingDeathSettlement.Settle(
                    journal, new DeathWorld(this.world, journal), () => this.SaveDeathJournal());
                // The retention cache is cleared so the next RequiresRetainedDeath read scans the
                // store again rather than returning a pre-settlement answer.
                this.retentionCheckedAt = float.NegativeInfinity;
                // Only Settled returns true. NotSaved and Open each leave a reason and keep the
                // body; any other outcome returns false with an empty reason.
                if (outcome == PassiveBuildOutcome.NotSaved)
                    why = "station journal settlement not saved";
                else if (outcome == PassiveBuildOutcome.Open)
                    why = "a station part may have been paid without a confirmed piece: kept for the commander";
                return outcome == PassiveBuildOutcome.Settled;
            }
            catch (Exception ex)
            {
                // Any exception during settlement keeps the body and names only the exception
                // type.
                why = "station settlement failed: " + ex.GetType().Name;
                return false;
            }
            finally
            {
                this.deathJournal = null;
            }
        }

        private bool SaveDeathJournal()
        {
            // Called back from the settlement; outside SettleForDeath deathJournal is null and
            // this answers false.
            return this.deathJournal != null && this.world != null
                && this.world.SaveJournal(this.deathJournal);
        }

        /// <summary>The world as the death settlement sees one journal's parts.</summary>
        private sealed class DeathWorld : IPassiveBuildWorld
        {
            /// <summary>
            /// Each index handed in is a position in the journal's Parts list; the methods turn it
            /// into the part and forward to World.
            /// </summary>
            private readonly World world;
            private readonly StationJournal journal;

            internal DeathWorld(World world, StationJournal journal)
            {
                this.world = world;
                this.journal = journal;
            }

            public string InventoryHash()
            {
                return this.world.InventoryHash();
            }

            public bool Observable(int index)
            {
                return this.world.ObservablePose(this.journal.Parts[index]);
            }

            public int CountMarkedPieces(int index, out string objectId)
            {
                // The operation id comes from the journal for that index, and the search is
                // centred on the part's recorded X and Z.
                return this.world.CountOperationPieces(this.journal.OperationId(index),
                    this.journal.Parts[index].X, this.journal.Parts[index].Z, out objectId);
            }

            public bool VerifyPiece(int index, string objectId)
            {
                string reason;
                return this.world.VerifyMarkedPiece(this.journal.Parts[index], objectId, out reason);
            }
        }

        /// <summary>The game side of the station executor.</summary>
        private sealed class World : IStationWorld
        {
            /// <summary>
            /// nearby is shared by several methods; each one clears it before filling and again
            /// after use, so it never carries pieces from an earlier query.
            /// </summary>
            private readonly CompanionStationBuilder owner;
            private readonly StationCatalog tables;
            private CompanionBuilding architect;
            private readonly List<Piece> nearby = new List<Piece>(64);
            private readonly List<CraftingStation> stations = new List<CraftingStation>(8);
            /// <summary>
            /// Both buffers are one slot larger than the counts they are compared with; a
            /// completely filled buffer is read as a possible overflow rather than a complete
            /// answer.
            /// </summary>
            private readonly Collider[] obstacles = new Collider[256 + 1];
            private readonly RaycastHit[] sightHits = new RaycastHit[32 + 1];

            internal World(CompanionStationBuilder owner, StationCatalog tables)
            {
                this.owner = owner;
                this.tables = tables;
            }

            internal StationCatalog Tables { get { return this.tables; } }
            private CompanionHumanoid Body { get { return this.owner.body; } }
            private ZNetView View { get { return this.owner.view; } }

            public double NowSeconds { get { return Time.timeAsDouble; } }
            public IStationCatalog Catalog { get { return this.tables; } }
            public string Text(string key, params object[] args) { return StationLocalizer.Text(key, args); }
            /// <summary>
            /// The companion's own id as stored in its ZDO, empty when absent; the journal is bound
            /// to it.
            /// </summary>
            public string NpcId { get { return this.View.GetZDO().GetString("lc_id", ""); } }
            /// <summary>
            /// Zero when the network is not up, so a journal bound to a real world id will not
            /// decode then.
            /// </summary>
            public long WorldUid { get { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; } }
            public long Commander { get { return this.Body.Commander; } }
            public CampaignPoint Position
            {
                get
                {
                    Vector3 position = this.Body.transform.position;
                    return new CampaignPoint(position.x, position.y, position.z);
                }
            }
            /// <summary>
            /// CheckWorking, Charge and PlaceNative require this: the owning peer, a loaded living
            /// body without persistence or survival failure, a world with no peer connections, and
            /// the local player as commander.
            /// </summary>
            public bool Owned
            {
                get
                {
                    return this.View != null && this.View.IsValid() && this.View.IsOwner()
                        && this.Body.StateReady && !this.Body.IsDead() && !this.Body.PersistenceError
                        && !this.Body.Survival.Failed && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0
                        && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == this.Body.Commander;
                }
            }

            private static Piece PrefabPiece(string prefab)
            {
                if (!ZNetScene.instance) return null;
                // Null when the scene is not loaded, the prefab is unknown or it has no Piece
                // component.
                return ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Piece>();
            }

            private static Vector3 Point(StationJournalPart part)
            {
                return new Vector3(part.X, part.Y, part.Z);
            }

            private static bool Ground(Vector3 position, out float height)
            {
                // Height is 0 whenever this returns false; NaN and infinite heights are rejected
                // even when the zone system answers.
                height = 0f;
                return ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGroundHeight(position, out height)
                    && !float.IsNaN(height) && !float.IsInfinity(height);
            }

            private static string KeyOf(ZNetView view)
            {
                // The ZDO id's text is the object id stored in the journal; Resolve expects
                // exactly this form when it parses an id back.
                return view.GetZDO().m_uid.ToString();
            }

            private static float Horizontal(Vector3 a, Vector3 b)
            {
                // Only x and z count: (0,0,0) and (3,10,4) are 5 apart.
                float dx = a.x - b.x;
                float dz = a.z - b.z;
                return (float)Math.Sqrt((double)(dx * dx + dz * dz));
            }

            /// <summary>Owned food of this prefab is held back from recipes.</summary>
            private int Protect(string prefab)
            {
                // If any eligible stack of this prefab is food (a consumable with a health or
                // stamina food value), the whole count of that prefab is held back, not only the
                // food stacks.
                foreach (ItemDrop.ItemData item in this.Body.GetInventory().GetAllItems())
                    if (EconomyInventory.Eligible(item) && EconomyInventory.Prefab(item) == prefab
                        && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                        && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f))
                        return EconomyInventory.Count(this.Body.GetInventory(), prefab);
                return 0;
            }

            public int Held(string item)
            {
                int total = 0;
                foreach (ItemDrop.ItemData inventoryItem in this.Body.GetInventory().GetAllItems())
                    if (EconomyInventory.Eligible(inventoryItem) && !inventoryItem.m_cheated
                        && EconomyInventory.Prefab(inventoryItem) == item)
                        total += inventoryItem.m_stack;
                // Cheated stacks are left out of the total, but Protect counts through
                // EconomyInventory.Count. With 10 held and 10 protected, Held is 0; a negative
                // difference is raised to 0.
                return Math.Max(0, total - this.Protect(item));
            }

            /// <summary>
            /// Returns the first inventory item that can build: not a quest item, with a
            /// build-piece list, of toolPrefab when one is given, offering piecePrefab when one is
            /// given, and with durability left for at least one use. An empty string skips that
            /// filter.
            /// </summary>
            private ItemDrop.ItemData FindTool(string toolPrefab, string piecePrefab)
            {
                foreach (ItemDrop.ItemData item in this.Body.GetInventory().GetAllItems())
                {
                    if (item == null || item.m_shared == null || item.m_shared.m_questItem ||
                        item.m_shared.m_buildPieces?.m_pieces == null)
                        continue;
                    if (toolPrefab.Length > 0 && EconomyInventory.Prefab(item) != toolPrefab)
                        continue;
                    if (piecePrefab.Length > 0 && !item.m_shared.m_buildPieces.m_pieces.Any(
                        delegate(GameObject p) { return p && p.name == piecePrefab; }))
                        continue;
                    // One use needs the drain times the game's durability rate, but at least 0.01:
                    // with drain 1 and rate 1, a tool at 0.5 durability is skipped.
                    if (item.m_shared.m_useDurability
                        && item.m_durability < Math.Max(
                            0.01f, item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate))
                        continue;
                    return item;
                }
                return null;
            }

            /// <summary>
            /// An empty tool prefab means the part needs no tool, so it always counts as ready.
            /// </summary>
            public bool ToolReady(string toolPrefab) { return toolPrefab.Length == 0 || this.FindTool(toolPrefab, "") != null; }

            public bool PieceKnown(StationPieceInfo piece)
            {
                Piece native = PrefabPiece(piece.Prefab);
                // Knowledge is judged for the local player; an unknown prefab counts as not known.
                return native != null && CompanionKnowledge.PieceKnown(native, Player.m_localPlayer);
            }

            public IReadOnlyList<StationStanding> Standing(CampaignPoint around, float radius)
            {
                List<StationStanding> result = new List<StationStanding>();
                // An unknown point or a missing zone system gives an empty list.
                if (!around.Known || ZoneSystem.instance == null)
                    return result;
                this.nearby.Clear();
                // The radius is capped at 60, so a larger request still scans at most 60 units.
                Piece.GetAllPiecesInRadius(new Vector3(around.X, around.Y, around.Z), Mathf.Min(radius, 60f), this.nearby);
                foreach (Piece piece in this.nearby)
                {
                    // At most 64 standings are returned; further pieces are skipped silently.
                    if (!piece || result.Count >= 64)
                        continue;
                    ZNetView view = piece.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid())
                        continue;
                    CraftingStation station = piece.GetComponent<CraftingStation>();
                    Smelter smelter = piece.GetComponent<Smelter>();
                    if (!station && !smelter)
                        continue;
                    string prefab = Utils.GetPrefabName(piece.gameObject);
                    StationStanding standing = new StationStanding
                    {
                        Prefab = prefab,
                        ObjectId = KeyOf(view),
                        X = piece.transform.position.x,
                        Y = piece.transform.position.y,
                        Z = piece.transform.position.z
                    };
                    // Crafting stations get an id of cs: plus their m_name, the level the game
                    // reports, their build range and the prefab names of attached extensions.
                    if (station)
                    {
                        standing.StationId = "cs:" + station.m_name;
                        standing.Level = station.GetLevel(true);
                        standing.BuildRange = station.GetStationBuildRange();
                        List<StationExtension> found = new List<StationExtension>();
                        StationExtension.FindExtensions(station, station.transform.position, found);
                        foreach (StationExtension extension in found)
                            if (extension)
                                standing.Extensions.Add(Utils.GetPrefabName(extension.gameObject));
                    }
                    else
                    {
                        // Smelters get an id of sm: plus their prefab name and a fixed level of 1,
                        // with no range or extensions.
                        standing.StationId = "sm:" + prefab;
                        standing.Level = 1;
                    }
                    result.Add(standing);
                }
                this.nearby.Clear();
                return result;
            }

            public float GroundHeight(float x, float z)
            {
                // Raw terrain only; when the ground cannot be read the body's own height is
                // returned.
                return Ground(new Vector3(x, 0f, z), out float height) ? height : this.Body.transform.position.y;
            }

            public float SurfaceHeight(float x, float z)
            {
                Vector3 probe = new Vector3(x, 0f, z);
                // Hut floor first, terrain second, the body's height last.
                return this.Surface(probe, out float height) ? height : this.Body.transform.position.y;
            }

            public IReadOnlyList<BuildSession> Houses(CampaignPoint around, float radius)
            {
                List<BuildSession> sessions = new List<BuildSession>(1);
                try
                {
                    // The CompanionBuilding is fetched once and then cached on the World.
                    if (this.architect == null)
                        this.architect = this.owner.GetComponent<CompanionBuilding>();
                    // Only the builder's current session is ever offered, so the list holds at
                    // most one entry.
                    BuildSession session = this.architect != null ? this.architect.Session : null;

                    // Only a session whose floors count as usable is offered.
                    if (session == null || !around.Known
                        || !StationFloors.Usable(session)
                        || session.OriginDistanceTo(around.X, around.Z) > radius)
                    {
                        return sessions;
                    }

                    sessions.Add(session);
                }
                catch (Exception)
                {
                    // Any exception from the session is answered with an empty list rather than
                    // reaching the caller.
                    sessions.Clear();
                }
                return sessions;
            }

            private bool Surface(Vector3 position, out float height)
            {
                // A floor of the companion's own hut wins over the terrain beneath it.
                return this.FloorAt(position.x, position.z, out height) || Ground(position, out height);
            }

            /// <summary>The walkable level of one of our own huts at this column,
            /// confirmed by a short ray onto a piece.</summary>
            private bool FloorAt(float x, float z, out float height)
            {
                height = 0f;
                // StationFloors.TrySurface proposes a floor height from a session within 40 of the
                // column. A ray starting 0.3 above it and 0.6 long must hit a piece within 0.15 of
                // that height: a floor planned at 2.0 with a hit at 2.1 passes, a hit at 1.8
                // fails, so a floor not yet built does not count.
                if (!StationFloors.TrySurface(this.Houses(new CampaignPoint(x, 0f, z), 40f), x, z, 0f, out float floor))
                    return false;
                if (!Physics.Raycast(new Vector3(x, floor + 0.3f, z), Vector3.down, out RaycastHit hit,
                    0.6f, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore))
                    return false;
                if (Mathf.Abs(hit.point.y - floor) > 0.15f || float.IsNaN(hit.point.y))
                    return false;
                height = hit.point.y;
                return true;
            }

            public StationSiteFacts Inspect(StationSiteRequest request, StationCandidate candidate)
            {
                // Starts as Unmeasured and is returned so when the prefab, zone system or local
                // player is missing, or when the centre's zone is not loaded or has no surface.
                StationSiteFacts facts = StationSiteFacts.Unmeasured;
                StationPieceInfo info = request.Piece;
                Piece prefab = PrefabPiece(info.Prefab);
                if (!prefab || ZoneSystem.instance == null || Player.m_localPlayer == null)
                    return facts;

                Vector3 point = new Vector3(candidate.X, 0f, candidate.Z);
                if (!ZoneSystem.instance.IsZoneLoaded(point) || !this.Surface(point, out float ground))
                    return facts;
                point.y = ground;

                // Eight points on the footprint's outline at the prefab's own radius,
                // plus the center. The floor test is the body's own walkable surface,
                // not raw terrain: a candidate may rest on a shelter's floor as much
                // as on ground.
                float radius = Mathf.Max(info.Radius, 0.8f);
                float maxGroundDelta = 0f;
                bool allGroundLoaded = true;
                // Water counts when the liquid level is above a point 0.05 below the surface, so
                // liquid that only just reaches the floor still marks the site wet.
                bool water = Floating.GetLiquidLevel(point, 0f, LiquidType.All) > ground - 0.05f;
                // Eight edge points 45 degrees apart at the footprint radius, which is at least
                // 0.8: a prefab radius of 0.5 is sampled at 0.8. GroundDelta is the largest height
                // difference from the centre; an unloaded edge stops the sampling.
                for (int index = 0; index < 8; index++)
                {
                    double angle = index * Math.PI / 4d;
                    Vector3 edge = point + new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle)) * radius;
                    if (!ZoneSystem.instance.IsZoneLoaded(edge) || !this.Surface(edge, out float height))
                    {
                        allGroundLoaded = false;
                        break;
                    }
                    maxGroundDelta = Mathf.Max(maxGroundDelta, Mathf.Abs(height - ground));
                    if (Floating.GetLiquidLevel(edge, 0f, LiquidType.All) > height - 0.05f)
                        water = true;
                }

                // Loaded and GroundKnown both follow the edge sampling; with any edge missing the
                // facts return here and no further test runs.
                facts.Loaded = allGroundLoaded;
                facts.GroundKnown = allGroundLoaded;
                facts.GroundDelta = maxGroundDelta;
                facts.Water = water;
                if (!allGroundLoaded)
                    return facts;

                facts.Interior = Character.InInterior(point);
                facts.NoBuildZone = Location.IsInsideNoBuildLocation(point);

                // The ward/permit question is a buildability condition the catalog cannot
                // know — asked here, gated before any material is taken.
                facts.WardDenied = !PrivateArea.CheckAccess(point, 0f, false, false);
                Heightmap.Biome biome = Heightmap.FindBiome(point);
                // A prefab with no biome restriction is allowed anywhere; otherwise the
                // restriction mask must share a bit with the biome at the centre.
                facts.BiomeAllowed = prefab.m_onlyInBiome == Heightmap.Biome.None
                                     || (prefab.m_onlyInBiome & biome) != Heightmap.Biome.None;

                facts.DistanceToAnchor = Horizontal(point, new Vector3(request.AnchorX, 0f, request.AnchorZ));

                // The candidate's yaw turns every probe below, so roof, smoke and collider offsets
                // follow the chosen orientation.
                Quaternion rotation = Quaternion.Euler(0f, candidate.Yaw, 0f);
                this.MeasureCollisions(prefab, point, rotation, ref facts);

                // Station ownership: cited by this prefab, within capture distance.
                if (info.RequiresStationId.Length > 0)
                {
                    // Substring(3) drops a three-character prefix such as the cs: that Standing
                    // puts in front of a station name. Only stations within 60 are found; when
                    // none is, the two distance fields are not written.
                    CraftingStation required = CraftingStation.FindClosestStationInRange(
                        info.RequiresStationId.Substring(3), point, 60f);
                    if (required)
                    {
                        facts.DistanceToRequiredStation = Horizontal(required.transform.position, point);
                        facts.RequiredStationRange = required.GetStationBuildRange();
                    }
                }

                // Nearby existing pieces: flammability and extension mechanics.
                this.nearby.Clear();
                // Nearby pieces within 12 feed the flammable distance, door blocking and, for
                // extensions, the extension checks.
                Piece.GetAllPiecesInRadius(point, 12f, this.nearby);
                float nearestFlammable = float.PositiveInfinity;
                float nearestExtension = float.PositiveInfinity;
                StationExtension offered = prefab.GetComponent<StationExtension>();
                foreach (Piece other in this.nearby)
                {
                    if (!other || other == prefab)
                        continue;
                    float distance = Horizontal(other.transform.position, point);
                    WearNTear wear = other.GetComponent<WearNTear>();
                    // Only wood and hardwood count as flammable; the nearest such piece's
                    // horizontal distance is kept, infinity when none.
                    if (wear != null && (wear.m_materialType == WearNTear.MaterialType.Wood
                                         || wear.m_materialType == WearNTear.MaterialType.HardWood)
                        && distance < nearestFlammable)
                        nearestFlammable = distance;
                    // A door within 2 horizontally marks the site as blocking it, whatever the
                    // piece kind.
                    if (distance < 2f && other.GetComponent<Door>() != null)
                        facts.BlocksDoor = true;
                    // The remaining tests apply only when the piece being placed is an extension.
                    if (info.Kind != StationPieceKind.Extension)
                        continue;
                    if (other.GetComponent<StationExtension>() != null && distance < nearestExtension)
                        nearestExtension = distance;
                    // Substitution: the very extension the game's own rule replaces.
                    if (prefab.m_blockRadius > 0f && distance < prefab.m_blockRadius
                        && prefab.m_blockingPieces.Any(delegate(Piece block) { return block && block.m_name == other.m_name; }))
                        facts.Occupied = true;
                }
                this.nearby.Clear();
                facts.NearestFlammable = nearestFlammable;
                facts.NearestExtension = nearestExtension;

                // An extension must be within its parent station's own radius now.
                if (info.Kind == StationPieceKind.Extension && offered
                    && offered.m_craftingStation)
                {
                    // The parent is sought first as the station of that name within 2 of the
                    // anchor, then as the closest within the extension's maximum station distance
                    // plus 4. Without a parent the distance is infinite.
                    CraftingStation parent = this.StationAt(
                        offered.m_craftingStation.m_name, request.AnchorX, request.AnchorZ);
                    if (!parent)
                        parent = CraftingStation.FindClosestStationInRange(
                            offered.m_craftingStation.m_name, point, offered.m_maxStationDistance + 4f);
                    facts.DistanceToParent = parent
                        ? Vector3.Distance(parent.transform.position, point)
                        : float.PositiveInfinity;
                }

                // The game's own TestRadius points: roof/cover and burning-area.
                CraftingStation station = prefab.GetComponent<CraftingStation>();
                Smelter smelter = prefab.GetComponent<Smelter>();
                // The game's roof check point is taken from the station or smelter prefab; without
                // one, a point 1.5 above the origin is probed, turned by the yaw.
                Transform roofCheck = station ? station.m_roofCheckPoint : smelter ? smelter.m_roofCheckPoint : null;
                Vector3 local = roofCheck
                    ? prefab.transform.InverseTransformPoint(roofCheck.position)
                    : new Vector3(0f, 1.5f, 0f);
                Vector3 probe = point + rotation * local;
                // Cover and the under-roof flag are measured at the probe; the usability test
                // requires roof with cover of at least 0.7.
                Cover.GetCoverForPoint(probe, out float cover, out bool underRoof, 0.5f);
                facts.UnderRoof = underRoof;
                facts.Cover = cover;
                // The burning-area test uses the site centre, not the roof probe.
                facts.InsideBurningArea = EffectArea.IsPointPlus025InsideBurningArea(point);

                // A forge's chimney needing the same point's clear air.
                if (smelter && smelter.m_smokeSpawner)
                {
                    // The smoke spawner's offset is turned like the roof probe, and any collider
                    // on its test mask within its test radius blocks the chimney.
                    SmokeSpawner spawner = smelter.m_smokeSpawner;
                    Vector3 smokeProbe = point + rotation * prefab.transform.InverseTransformPoint(
                        spawner.transform.position);
                    facts.SmokeBlocked = Physics.CheckSphere(
                        smokeProbe, spawner.m_testRadius, spawner.m_testMask.value);
                }

                // Reachable is set true provisionally so the preliminary evaluation judges only
                // the other facts. The pathfinder is asked only when those accept the site, and
                // its answer replaces the provisional value.
                facts.Reachable = true; // settled below, once the other vetoes pass
                StationSiteVerdict preliminary = StationSiteRules.Evaluate(request, facts);
                if (preliminary.Accepted)
                    facts.Reachable = this.Reaches(point);
                return facts;
            }

            /// <summary>The station of this name standing closest to the anchor,
            /// within two metres of it.</summary>
            private CraftingStation StationAt(string name, float x, float z)
            {
                // A NaN anchor gives null. The scan covers 3 units, but only stations strictly
                // within 2 horizontally count, nearest first.
                if (float.IsNaN(x) || float.IsNaN(z))
                    return null;
                Vector3 point = new Vector3(x, 0f, z);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground))
                    point.y = ground;
                List<Piece> nearby = new List<Piece>(16);
                Piece.GetAllPiecesInRadius(point, 3f, nearby);
                CraftingStation best = null;
                float bestDistance = 2f;
                foreach (Piece piece in nearby)
                {
                    if (!piece)
                        continue;
                    CraftingStation other = piece.GetComponent<CraftingStation>();
                    if (!other || other.m_name != name)
                        continue;
                    float distance = Horizontal(other.transform.position, point);
                    if (distance < bestDistance)
                    {
                        best = other;
                        bestDistance = distance;
                    }
                }
                return best;
            }

            /// <summary>Reachability via the game's own pathfinder.</summary>
            private bool Reaches(Vector3 point)
            {
                Vector3 body = this.Body.transform.position;
                // Within 3 units the point counts as reachable without asking the pathfinder;
                // otherwise a missing pathfinding instance means unreachable, and the path must
                // exist for the humanoid agent that does not swim.
                if (Vector3.Distance(body, point) < 3f)
                    return true;
                return Pathfinding.instance != null
                       && Pathfinding.instance.HavePath(body, point, Pathfinding.AgentType.HumanoidNoSwim);
            }

            /// <summary>Overlap geometry measured through the native prefab: the
            /// OverlapSphere answers are resolved against the prefab's colliders
            /// and transform.</summary>
            private void MeasureCollisions(Piece prefab, Vector3 point, Quaternion rotation,
                ref StationSiteFacts facts)
            {
                // Gathers colliders within 4 of the site on the default, piece, static, character
                // and vehicle layers.
                int count = Physics.OverlapSphereNonAlloc(
                    point, 4f, this.obstacles,
                    LayerMask.GetMask("Default", "piece", "static_solid",
                        "character", "character_net", "character_ghost", "vehicle"));
                // A result of 257 means the buffer filled and more colliders may exist, so the
                // site counts as overlapping rather than being judged on a partial list.
                if (count > this.obstacles.Length - 1)
                {
                    facts.Overlap = true;
                    return;
                }

                Collider[] candidates = prefab.GetComponentsInChildren<Collider>();
                foreach (Collider candidate in candidates)
                {
                    // Triggers, disabled colliders and non-convex mesh colliders of the prefab are
                    // not tested.
                    if (candidate.isTrigger || !candidate.enabled)
                        continue;
                    if (candidate is MeshCollider mesh && !mesh.convex)
                        continue;
                    // Each prefab collider is placed where it would stand: its offset from the
                    // prefab root, scaled by the root's scale and turned by the candidate yaw,
                    // added to the site point, with its rotation kept relative to the root.
                    Vector3 local = prefab.transform.InverseTransformPoint(candidate.transform.position);
                    Vector3 world = point + rotation * Vector3.Scale(local, prefab.transform.lossyScale);
                    Quaternion relative = rotation * Quaternion.Inverse(prefab.transform.rotation)
                                          * candidate.transform.rotation;
                    for (int index = 0; index < count; index++)
                    {
                        Collider obstacle = this.obstacles[index];
                        // The prefab's own children are skipped so a collider is never tested
                        // against itself.
                        if (!obstacle || obstacle.isTrigger || !obstacle.enabled
                            || obstacle.transform.IsChildOf(prefab.transform))
                            continue;

                        // An identical piece already standing at this very point
                        // occupies it.
                        Piece existing = obstacle.GetComponentInParent<Piece>();
                        // An existing piece of the same prefab within 0.15 of the site marks it
                        // occupied and ends the measurement.
                        if (existing != null
                            && Vector3.Distance(existing.transform.position, point) < 0.15f
                            && Utils.GetPrefabName(existing.gameObject) == prefab.gameObject.name)
                        {
                            facts.Occupied = true;
                            return;
                        }

                        if (!Physics.ComputePenetration(
                                candidate, world, relative,
                                obstacle, obstacle.transform.position, obstacle.transform.rotation,
                                out Vector3 direction, out float distance))
                            continue;
                        // Penetration up to 0.15 is tolerated, so touching a neighbour by 0.1 is
                        // not an overlap; the first deeper contact marks Overlap and stops.
                        if (distance <= 0.15f)
                            continue;
                        facts.Overlap = true;
                        return;
                    }
                }
            }

            private Piece FindById(string key, Vector3 near)
            {
                // Only pieces within 1.5 of near are compared by their ZDO id text; a piece with
                // that id standing farther away is not found.
                this.nearby.Clear();
                Piece.GetAllPiecesInRadius(near, 1.5f, this.nearby);
                Piece result = this.nearby.FirstOrDefault(delegate(Piece piece) {
                    return piece != null && piece.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ToString() == key;
                });
                this.nearby.Clear();
                return result;
            }

            /// <summary>A ZDO key names a created instance only on THIS server; a
            /// loaded client or an unloaded zone resolves to nothing rather than
            /// pretending the piece is absent.</summary>
            private static Piece Resolve(string key)
            {
                // Splits at the first colon: the text before it must parse as a long and the text
                // after it as a uint, in invariant culture. No colon, a leading colon or a
                // non-numeric part gives null, as does an instance the scene cannot find.
                int colon = key.IndexOf(':');
                if (colon <= 0 || !ZNetScene.instance
                    || !long.TryParse(key.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out long sector)
                    || !uint.TryParse(key.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint uuid))
                    return null;
                GameObject instance = ZNetScene.instance.FindInstance(new ZDOID(sector, uuid));
                return instance ? instance.GetComponent<Piece>() : null;
            }

            /// <summary>A piece of the journalled part's prefab, pose and creator
            /// that carries no operation marker and that no other part claims. Only
            /// a single candidate that passes the full verification is adoptable;
            /// none or several answer "".</summary>
            public string FindAdoptable(StationJournalPart part)
            {
                Vector3 point = Point(part);
                // A part whose zone is not loaded is never adopted.
                if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point))
                    return "";
                this.nearby.Clear();
                // A 0.6 search, then exact tests: prefab, position within 0.1, yaw within 2
                // degrees and the commander as creator.
                Piece.GetAllPiecesInRadius(point, 0.6f, this.nearby);
                string adoptable = "";
                int matches = 0;
                foreach (Piece piece in this.nearby)
                {
                    ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
                    // Pieces already carrying an operation marker belong to some operation and are
                    // not adoptable.
                    if (view == null || !view.IsValid() || view.GetZDO().GetString(OperationKey, "").Length > 0)
                        continue;
                    if (Utils.GetPrefabName(piece.gameObject) != part.Prefab
                        || Vector3.Distance(piece.transform.position, point) > 0.1f
                        || Quaternion.Angle(piece.transform.rotation, Quaternion.Euler(0f, part.Yaw, 0f)) > 2f
                        || piece.GetCreator() != this.Body.Commander)
                        continue;
                    string id = KeyOf(view);
                    // A piece whose id another part of the executor's journal already records is
                    // skipped.
                    if (this.owner.executor?.Journal != null && this.owner.executor.Journal.Parts.Any(
                        delegate(StationJournalPart other) { return !ReferenceEquals(other, part) && other.ObjectId == id; }))
                        continue;
                    adoptable = id;
                    matches++;
                }
                this.nearby.Clear();
                // Two matching pieces make the answer ambiguous and give empty. Exactly one is
                // fetched again by id and must pass VerifyCore, including support and station
                // registration.
                if (matches != 1)
                    return "";
                Piece found = this.FindById(adoptable, point);
                return found != null && this.VerifyCore(found, part, out string reason) ? adoptable : "";
            }

            public int CountOperationPieces(string operationId, float x, float z, out string objectId)
            {
                objectId = "";
                if (ZoneSystem.instance == null)
                    return 0;
                this.nearby.Clear();
                // Searches 1.5 around the part's column at the walkable height. Only when exactly
                // one piece carries the operation id is objectId set, so two markers return 2 with
                // an empty id.
                Piece.GetAllPiecesInRadius(new Vector3(x, this.SurfaceHeight(x, z), z), 1.5f, this.nearby);
                List<Piece> matches = this.nearby.Where(delegate (Piece p) {
                    return p != null && p.GetComponent<ZNetView>()?.GetZDO()?.GetString(OperationKey, "") == operationId;
                }).ToList();
                this.nearby.Clear();
                if (matches.Count == 1)
                    objectId = KeyOf(matches[0].GetComponent<ZNetView>());
                return matches.Count;
            }

            public bool ObservablePose(StationJournalPart part)
            {
                // A pose counts as observable only when the part has been sited and its zone is
                // loaded.
                return part.Sited && ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(Point(part));
            }

            /// <summary>A foreign, short or forged ZDO key never resolves: the marker
            /// proves network/persistence association, and exact content proves this
            /// one operation instance.</summary>
            public bool VerifyMarkedPiece(StationJournalPart part, string objectId, out string reason)
            {
                reason = "";
                Piece piece = this.FindById(objectId, Point(part));
                // The id text is compared again after the search, and a mismatch reports the piece
                // missing.
                if (piece == null || piece.GetComponent<ZNetView>().GetZDO().m_uid.ToString() != objectId)
                {
                    reason = "the piece is missing";
                    return false;
                }
                return this.VerifyCore(piece, part, out reason);
            }

            /// <summary>Proves the journalled object itself, found by its recorded id.</summary>
            public bool VerifyPiece(StationJournalPart part, out string reason)
            {
                reason = "";
                Piece piece = this.FindById(part.ObjectId, Point(part));
                // Unlike VerifyMarkedPiece, the id comes from the part itself rather than from a
                // marker search.
                if (piece == null || piece.GetComponent<ZNetView>().GetZDO().m_uid.ToString() != part.ObjectId)
                {
                    reason = "the piece is missing";
                    return false;
                }
                return this.VerifyCore(piece, part, out reason);
            }

            private bool VerifyCore(Piece piece, StationJournalPart part, out string reason)
            {
                reason = "";
                // Prefab, position within 0.1, yaw within 2 degrees and the commander as creator
                // must all match the plan.
                if (Utils.GetPrefabName(piece.gameObject) != part.Prefab
                    || Vector3.Distance(piece.transform.position, Point(part)) > 0.1f
                    || Quaternion.Angle(piece.transform.rotation, Quaternion.Euler(0f, part.Yaw, 0f)) > 2f
                    || piece.GetCreator() != this.Body.Commander)
                {
                    reason = "prefab, pose or creator differ from the plan";
                    return false;
                }

                WearNTear wear = piece.GetComponent<WearNTear>();
                if (wear != null)
                {
                    // Support is checked only by the owning peer; zero health or a missing
                    // reflected method refuses.
                    if (!piece.GetComponent<ZNetView>().IsOwner() || wear.GetHealthPercentage() <= 0f
                        || UpdateSupport == null || HaveSupport == null)
                    {
                        reason = "the piece is destroyed or its support cannot be checked by the owner";
                        return false;
                    }
                    // UpdateSupport runs first so HaveSupport reads a value computed now.
                    UpdateSupport.Invoke(wear, null);
                    if (!(bool)HaveSupport.Invoke(wear, null))
                    {
                        reason = "the game does not confirm the support";
                        return false;
                    }
                }

                CraftingStation station = piece.GetComponent<CraftingStation>();
                if (station)
                {
                    this.stations.Clear();
                    // The station must appear in the game's own station search within 0.5 of
                    // itself and be enabled.
                    CraftingStation.FindStationsInRange(station.m_name, piece.transform.position, 0.5f, this.stations);
                    bool registered = this.stations.Contains(station);
                    this.stations.Clear();
                    if (!station.enabled || !registered)
                    {
                        reason = "the station is not registered with the game";
                        return false;
                    }
                }
                return true;
            }

            public int StationLevel(string objectId)
            {
                Piece piece = Resolve(objectId);
                CraftingStation station = piece ? piece.GetComponent<CraftingStation>() : null;
                // An id that does not resolve, or a piece without a crafting station, gives level
                // 0.
                return station ? station.GetLevel(true) : 0;
            }

            public StationUsability Usability(StationStanding standing)
            {
                Piece piece = Resolve(standing.ObjectId);
                if (!piece)
                    return StationUsability.Unmeasured;

                CraftingStation station = piece.GetComponent<CraftingStation>();
                Smelter smelter = piece.GetComponent<Smelter>();
                if (station)
                {
                    // A station has roof when CompanionStationRules.RoofWaived waives its roof
                    // requirement, or when its check point is under roof with enough cover. Its
                    // burning-area test is measured and the last value is false.
                    bool roof = CompanionStationRules.RoofWaived(station.m_craftRequireRoof)
                                || (station.m_roofCheckPoint && RoofOk(station.m_roofCheckPoint.position));
                    bool burning = EffectArea.IsPointPlus025InsideBurningArea(station.transform.position);
                    return new StationUsability(true, roof, burning, false);
                }
                if (smelter)
                {
                    // A smelter's roof uses the game's plain under-roof test, its chimney comes
                    // from the smoke spawner, and it passes true where a station passes its
                    // burning test.
                    bool roof = smelter.m_roofCheckPoint && Cover.IsUnderRoof(smelter.m_roofCheckPoint.position);
                    bool chimney = smelter.m_smokeSpawner && smelter.m_smokeSpawner.IsBlocked();
                    return new StationUsability(true, roof, true, chimney);
                }
                return StationUsability.Unmeasured;
            }

            private static bool RoofOk(Vector3 point)
            {
                Cover.GetCoverForPoint(point, out float cover, out bool roof, 0.5f);
                // Both roof and cover of at least 0.7 are needed: cover of 0.65 under a roof
                // fails.
                return roof && cover >= 0.7f;
            }

            public string InventoryHash()
            {
                // Lowercase hexadecimal SHA-256 of the captured inventory bytes, 64 characters
                // with the separators removed.
                byte[] bytes = this.Body.CaptureInventoryBytes();
                using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }

            /// <summary>Saves the body's state and confirms, by reading it back,
            /// that the stored inventory equals the live one.</summary>
            public bool SaveInventory()
            {
                try
                {
                    // A persistence or survival failure after saving, an exception, or stored
                    // bytes that differ from a fresh capture all answer false.
                    this.Body.SaveState();
                    if (this.Body.PersistenceError || this.Body.Survival.Failed)
                        return false;
                    byte[] stored = this.View.GetZDO().GetByteArray(InventoryKey, null);
                    return stored != null && EconomyRules.Same(stored, this.Body.CaptureInventoryBytes());
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public StationJournal LoadJournal()
            {
                ZDO zdo = this.View.GetZDO();
                byte[] raw = zdo.GetByteArray("lc_station_build_v1", null);
                // No stored bytes means no journal, which is not treated as corruption.
                if (raw == null) return null;
                StationJournal journal;
                string why;
                if (StationJournalCodec.TryDecode(raw, this.WorldUid, this.NpcId, this.Body.Commander, out journal, out why))
                    return journal;
                // Preserve diagnosable corruption in a storage slot the adapter never reads.
                if (zdo.GetByteArray(BackupKey, null) == null)
                    zdo.Set(BackupKey, raw);
                return null;
            }

            public bool SaveJournal(StationJournal journal)
            {
                try
                {
                    // Only the owner writes. After Set the bytes are read back and compared byte
                    // for byte, so a write that did not land answers false.
                    if (!this.View.IsValid() || !this.View.IsOwner()) return false;
                    byte[] encoded = StationJournalCodec.Encode(journal);
                    ZDO zdo = this.View.GetZDO();
                    zdo.Set("lc_station_build_v1", encoded);
                    byte[] observed = zdo.GetByteArray("lc_station_build_v1", null);
                    return observed != null && observed.AsSpan().SequenceEqual(encoded);
                }
                catch (InvalidDataException)
                {
                    // An encoding that throws InvalidDataException counts as not saved; any other
                    // exception reaches the caller.
                    return false;
                }
            }

            public bool EquipTool(string toolPrefab)
            {
                ItemDrop.ItemData tool = this.FindTool(toolPrefab, "");
                if (tool == null)
                    return false;
                // A tool already held counts without equipping; otherwise EquipItem is tried and
                // the right hand is checked again to confirm the result.
                return (this.Body.HoldsOwnRightHandItem(tool) || this.Body.EquipItem(tool, false))
                       && this.Body.HoldsOwnRightHandItem(tool);
            }

            /// <summary>The native recipe's amounts per item, without upgrade
            /// resources.</summary>
            private static Dictionary<string, int> NativeCosts(Piece piece)
            {
                // Keys compare ordinally. Null, itemless or non-positive requirements and upgrade
                // resources are skipped, and repeated items are summed: Wood 5 and Wood 3 give
                // Wood 8.
                Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Piece.Requirement resource in piece.m_resources)
                {
                    if (resource == null || !resource.m_resItem || resource.m_amount <= 0)
                        continue;
                    if (resource.m_upgraderResource)
                        continue;
                    string prefab = resource.m_resItem.gameObject.name;
                    int previous;
                    result[prefab] = result.TryGetValue(prefab, out previous) ? previous + resource.m_amount : resource.m_amount;
                }
                return result;
            }

            private static string SharedName(string prefab)
            {
                ItemDrop source = ObjectDB.instance
                    ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()
                    : null;
                // An item the ObjectDB cannot resolve stops the payment with an exception before
                // anything is removed.
                if (source == null)
                    throw new InvalidOperationException("Unknown item " + prefab + "; materials are not debited");
                return source.m_itemData.m_shared.m_name;
            }

            private static bool QuoteMatches(StationJournalPart part, Piece piece)
            {
                Dictionary<string, int> costs = NativeCosts(piece);
                // The journalled costs must match the native recipe exactly in item count and
                // every amount; a recipe whose amount or items changed fails, so a part is paid
                // only at its recorded price.
                if (costs.Count != part.Costs.Count)
                    return false;
                foreach (StationCost cost in part.Costs)
                {
                    int amount;
                    if (!costs.TryGetValue(cost.Item, out amount) || amount != cost.Amount)
                        return false;
                }
                return true;
            }

            private bool CanSee(Vector3 point)
            {
                Vector3 eye = this.Body.m_eye.position;
                // The ray aims 0.25 above the point from the body's eye.
                Vector3 delta = point + Vector3.up * 0.25f - eye;
                int count = Physics.RaycastNonAlloc(
                    eye, delta.normalized, this.sightHits, delta.magnitude,
                    LayerMask.GetMask("Default", "terrain", "piece", "static_solid"),
                    QueryTriggerInteraction.Ignore);
                // Any hit on the listed layers blocks sight.
                return count < this.sightHits.Length && count == 0; // any hit blocks vision
            }

            public StationWork CheckWorking(StationJournalPart part)
            {
                Piece piece = PrefabPiece(part.Prefab);
                // Checks run in a fixed order and the first failing one is returned: ownership,
                // recipe, distance within 3, permission, station range, sight, stance, tool,
                // materials, stamina.
                if (!this.Owned || this.Body.InventoryMutationLocked)
                    return StationWork.Busy;
                if (piece == null || !QuoteMatches(part, piece))
                    return StationWork.Quote;
                Vector3 point = Point(part);
                if (Vector3.Distance(this.Body.transform.position, point) > 3f)
                    return StationWork.TooFar;
                if (!PrivateArea.CheckAccess(point, 0f, false, false) || Location.IsInsideNoBuildLocation(point))
                    return StationWork.Permission;
                if (piece.m_craftingStation != null)
                {
                    // Both the site and the body must be within range of the station the piece
                    // requires.
                    if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, point) == null
                        || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, this.Body.transform.position) == null)
                        return StationWork.StationRange;
                }
                StationExtension extension = piece.GetComponent<StationExtension>();
                if (extension != null && extension.m_craftingStation && CraftingStation.FindClosestStationInRange(
                    extension.m_craftingStation.m_name, point, extension.m_maxStationDistance) == null)
                    return StationWork.StationRange;
                if (!this.CanSee(point))
                    return StationWork.NotVisible;
                // The surface under the part must be within 0.3 of its recorded height and dry,
                // and the body must stand on ground, not swimming, attacking or dodging.
                if (!this.Surface(point, out float ground) || Mathf.Abs(ground - point.y) > 0.3f
                    || Floating.GetLiquidLevel(point, 0f, LiquidType.All) > ground - 0.05f
                    || this.Body.IsSwimming() || !this.Body.IsOnGround()
                    || this.Body.InAttack() || this.Body.InDodge())
                    return StationWork.Stance;
                ItemDrop.ItemData tool = this.FindTool(part.ToolPrefab, part.Prefab);
                if (tool == null)
                    return StationWork.NoTool;
                // Held already excludes cheated stacks and protected food, so food the body
                // carries is not counted as material.
                foreach (StationCost cost in part.Costs)
                    if (this.Held(cost.Item) < cost.Amount)
                        return StationWork.NoMaterials;
                RawStaminaCost raw; StaminaQuote stamina;
                // Stamina is quoted from the native build cost and must be available with a margin
                // of 5.
                if (!NativeStaminaPricing.TryBuildRaw(this.Body, tool, out raw)
                    || !this.Body.TryStaminaQuote(raw, out stamina)
                    || !this.Body.HaveQuotedStamina(stamina, 5f))
                    return StationWork.NoStamina;
                return StationWork.Ok;
            }

            public bool Charge(StationJournalPart part)
            {
                Piece piece = PrefabPiece(part.Prefab);
                // Every check before the debit throws rather than returning false, and each
                // message states that no material was debited.
                if (!this.Owned || piece == null || !QuoteMatches(part, piece))
                    throw new InvalidOperationException("The recipe or the owner changed; materials are not debited");
                ItemDrop.ItemData tool = this.FindTool(part.ToolPrefab, part.Prefab);
                if (tool == null || !this.Body.HoldsOwnRightHandItem(tool))
                    throw new InvalidOperationException("The build tool is not in the right hand; materials are not debited");
                RawStaminaCost raw; StaminaQuote stamina;
                if (!NativeStaminaPricing.TryBuildRaw(this.Body, tool, out raw)
                    || !this.Body.TryStaminaQuote(raw, out stamina)
                    || !this.Body.HaveQuotedStamina(stamina, 5f))
                    throw new InvalidOperationException("The final stamina quote is unavailable before the resource debit");

                Inventory inventory = this.Body.GetInventory();
                // All costs are verified before any item is removed, so a shortage of the second
                // item leaves the first untouched.
                foreach (StationCost cost in part.Costs)
                {
                    string shared = SharedName(cost.Item);
                    if (inventory.ItemCheated(shared, -1, true) || inventory.CountItems(shared, -1, true) < cost.Amount)
                        throw new InvalidOperationException("Not enough ordinary " + cost.Item);
                }
                // Each removal is verified by recount: with 12 held and a cost of 5, exactly 7
                // must remain or the payment stops.
                foreach (StationCost cost in part.Costs)
                {
                    string shared = SharedName(cost.Item);
                    int before = inventory.CountItems(shared, -1, true);
                    inventory.RemoveItem(shared, cost.Amount, -1, true);
                    if (inventory.CountItems(shared, -1, true) != before - cost.Amount)
                        throw new InvalidOperationException("Resource debit postcondition failed");
                }

                // The stamina is spent after the materials; a moved stamina quote
                // still blocks here.
                if (!this.Body.TrySpendStaminaQuote(stamina))
                    throw new InvalidOperationException("The stamina rate changed before the build payment; the journal keeps the operation");

                // Durability drain is reduced by skill: drain 1, maximum 0.5 and skill factor 0.4
                // give 1 × (1 − 0.2) = 0.8, times the game's rate, never below 0 durability.
                if (tool.m_shared.m_useDurability)
                {
                    float drain = tool.m_shared.m_useDurabilityDrain;
                    if (tool.m_shared.m_placementDurabilitySkill != Skills.SkillType.None)
                        drain *= 1f - tool.m_shared.m_placementDurabilityMax
                            * this.Body.GetSkillFactor(tool.m_shared.m_placementDurabilitySkill);
                    tool.m_durability = Math.Max(0f, tool.m_durability - Math.Max(0f, drain) * Game.m_durabilityRate);
                }
                return true;
            }

            public string PlaceNative(StationJournalPart part, string operationId)
            {
                // Tool, ownership and the right hand are checked again after the payment; a change
                // throws before any object exists.
                Piece piece = PrefabPiece(part.Prefab);
                ItemDrop.ItemData tool = this.FindTool(part.ToolPrefab, part.Prefab);
                if (piece == null || tool == null || !this.Owned || !this.Body.HoldsOwnRightHandItem(tool))
                    throw new InvalidOperationException("The state changed after the payment; no piece is created");

                Vector3 point = Point(part);
                Quaternion rotation = Quaternion.Euler(0f, part.Yaw, 0f);
                GameObject created = UnityEngine.Object.Instantiate(piece.gameObject, point, rotation);
                Piece newPiece = created.GetComponent<Piece>();
                ZNetView newView = created.GetComponent<ZNetView>();
                if (newPiece == null || newView == null || !newView.IsValid() || !newView.IsOwner())
                    throw new InvalidOperationException("The created piece has no valid owned ZDO");
                // The marker is written right after creation, so CountOperationPieces can find
                // this piece by its operation id.
                newView.GetZDO().Set(OperationKey, operationId);
                // The commander becomes the creator, which VerifyCore and FindAdoptable later
                // require.
                newPiece.SetCreator(this.Body.Commander,
                    ((Splatform.IUser)Splatform.PlatformManager.DistributionPlatform.LocalUser).PlatformUserID);

                WearNTear wear = created.GetComponent<WearNTear>();
                // The game's placement hooks run on the new object, the wear component first and
                // then every IPlaced behaviour.
                wear?.OnPlaced();
                foreach (IPlaced placed in created.GetComponents<MonoBehaviour>().OfType<IPlaced>())
                    placed.OnPlaced();
                this.Body.GetComponent<ZSyncAnimation>()?.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
                piece.m_placeEffect.Create(point, rotation, created.transform, 1f, -1, this.Body.GetZDOID());
                this.Body.AddNoise(50f);
                // The returned id is the new object's ZDO id text, which Resolve and FindById look
                // up later.
                return KeyOf(newView);
            }
        }
    }
}
