using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Structure sessions: the paced build engine, preconditions, resumption and refusal copy.
    /// </summary>
    public sealed partial class CompanionBuilding
    {
        /// <summary>
        /// A creature at the site, or a site problem other than a missing station, waits in place while the site watch says so;
        /// the status line then carries the recorded refusal. A piece that already stands there never waits.
        /// </summary>
        private bool StructureSiteWaits(int index, BuildingPart part, string reason, out string status)
        {
            status = "";
            if (session == null || plan == null || plan.Template != BuildingTemplate.Structure
                || !session.IsActive) return false;
            // A position inside the batch maps to its field in the session; any other index is
            // used as the field itself.
            int field = index >= 0 && index < batchIndices.Length ? batchIndices[index] : index;
            // The refusal is recorded before any early return, so SayBlockHere and the wait status
            // can quote its words even when nothing waits.
            DescribeRefusal(part, reason, field);
            bool creature = reason == CreatureInWayReason;
            var kind = BuildingSiteReasons.Classify(reason);
            bool siteProblem = BuildingSiteReasons.IsSiteProblem(kind)
                && kind != BuildingSiteRejection.Station;
            if (!creature && !siteProblem) return false;
            if (kind == BuildingSiteRejection.Structure) return false; // authoritative: the piece stands there
            double retryAt;
            // The wait is keyed on the session and the field, so a wait recorded for one field
            // does not hold another.
            if (siteWatch.Decide(session.Id, field, 0, creature, Time.time, out retryAt)
                != StructureSiteAction.Wait) return false;
            status = F("arch.status.site_wait", refusalWhy);
            return true;
        }
        /// <summary>
        /// The block's own words on this refusal: a creature by name, or the server's reason where the block says a generic
        /// line. Fresh for ten seconds.
        /// </summary>
        private string SayBlockHere(BuildStructureBlock block, string reason)
        {
            // A refusal older than ten seconds no longer supplies a name or a reason; a creature
            // then reads as "?".
            bool fresh = Time.time - refusalAt < 10f;
            if (reason == CreatureInWayReason)
                return F("arch.block.creature", fresh && refusalWho.Length > 0 ? refusalWho : "?");
            // only the generic staked line yields to the server's reason; the station, the materials, the tool say their own
            if (block == BuildStructureBlock.SiteChanged && fresh && refusalWhy.Length > 0
                && !reason.StartsWith(SiteWhyPrefix(), StringComparison.Ordinal))
                return F("arch.block.site_why", refusalWhy);
            return SayBlock(block, reason);
        }
        private static string SiteWhyPrefix()
        {
            string pattern = T("arch.block.site_why");
            int at = pattern.IndexOf("{0}", StringComparison.Ordinal);
            // Without a placeholder, or with it at the very start, the whole pattern is the
            // prefix. For "Site: {0}" the prefix is "Site: ".
            return at > 0 ? pattern.Substring(0, at) : pattern;
        }
        /// <summary>
        /// The journal: the objectId of every confirmed or already existing part of the structure batch, up to its bound.
        /// </summary>
        private void NoteJournalIds(List<BuildPieceState> outcomes)
        {
            // Outcomes are read in step with plan.Parts, so lists of different lengths are ignored
            // whole.
            if (plan == null || plan.Template != BuildingTemplate.Structure
                || outcomes.Count != plan.Parts.Count) return;
            for (int i = 0; i < outcomes.Count; i++)
            {
                BuildingPart part = plan.Parts[i];
                // Once the journal holds MaximumJournalIds entries, further ids are dropped
                // without notice.
                if ((outcomes[i] == BuildPieceState.Confirmed || outcomes[i] == BuildPieceState.Existing)
                    && part.ObjectId.Length > 0 && journalIds.Count < MaximumJournalIds)
                    journalIds.Add(part.ObjectId);
            }
        }

        /// <summary>The tiles of the session's footprint, worked out once per session.</summary>
        private List<StructureTile> FootprintTiles()
        {
            if (session == null) return footprintTiles;
            // The footprint is worked out again only when the session id changes.
            if (footprintFor != session.Id)
            {
                footprintFor = session.Id;
                footprintTiles = StructureFootprint.TilesOf(session);
            }
            return footprintTiles;
        }

        /// <summary>
        /// Station-first: the batch is cut before the first piece that needs a station not in range, or the design's own
        /// pending station is built first, or a single session raises its own bench.
        /// </summary>
        private bool StationFirst(IList<int> indices)
        {
            if (session == null || plan == null || ZNetScene.instance == null) return false;
            var parts = new List<StationBatchPart>(plan.Parts.Count);
            foreach (BuildingPart part in plan.Parts)
            {
                Piece prefab = Prefab(part);
                string needs = "";
                string provides = "";
                if (prefab != null)
                {
                    provides = StationNameOf(prefab);
                    CraftingStation station = prefab.m_craftingStation;
                    // A piece needs a station only when none of that name is in range of its own
                    // position.
                    if (station != null && CraftingStation.HaveBuildStationInRange(station.m_name, Position(part)) == null)
                        needs = station.m_name;
                }
                // The Existing flag goes along with each piece so the cut rules can tell a
                // standing piece from an unbuilt one.
                parts.Add(new StationBatchPart(needs, provides, part.Status == BuildingPartStatus.Existing));
            }
            StationCut cut = StructureStationRules.Cut(parts);
            if (cut.Kind == StationCutKind.Clear) return false;
            if (cut.Keep > 0)
            {
                CompanionDiagnostics.Record(body, "structure-station",
                    "batch cut at " + cut.Keep + " of " + indices.Count + " before the first piece that needs " + cut.Missing
                        + (cut.Kind == StationCutKind.CutAtProvider ? " (its station is placed in front of it)" : ""));
                // The plan and batch indices are cleared before the shorter batch starts, so it
                // begins from an empty plan.
                plan = null;
                batchIndices = Array.Empty<int>();
                // Only the pieces before the cut are raised now. With 8 indices and Keep 3, the
                // first three form the next batch.
                StartNextBatch(indices.Take(cut.Keep).ToList());
                return true;
            }
            // With nothing kept, the very first piece needs the missing station. The design's own
            // pending station is preferred to a bench of the companion's own.
            int pending = PendingStationPiece(cut.Missing);
            if (pending >= 0)
            {
                CompanionDiagnostics.Record(body, "structure-station",
                    "the design's own " + cut.Missing + " (piece " + pending + ") is placed first");
                plan = null;
                batchIndices = Array.Empty<int>();
                StartNextBatch(new List<int> { pending });
                return true;
            }
            // A campaign stops here, and StationFirst returns false without raising anything.
            if (!OwnStationSession()) return false;
            return PlaceOwnStation(cut.Missing);
        }

        /// <summary>True for a single session: a campaign never raises a bench that is not its own.</summary>
        private bool OwnStationSession()
        {
            return session != null && session.CampaignId.Length == 0;
        }
        private static string StationNameOf(Piece piece)
        {
            CraftingStation station = piece.GetComponent<CraftingStation>();
            return station != null ? station.m_name : "";
        }

        /// <summary>The first unbuilt session piece that is the named station itself, or -1.</summary>
        private int PendingStationPiece(string station)
        {
            if (session == null || ZNetScene.instance == null || station.Length == 0) return -1;
            for (int i = 0; i < session.Pieces.Count; i++)
            {
                var piece = session.Pieces[i];
                if (piece.Done) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(piece.Prefab);
                CraftingStation requires = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
                // Stations are matched by their m_name, not by the prefab name.
                if (requires != null && requires.m_name == station) return i;
            }
            return -1;
        }

        private static string Localize(string token)
        {
            // Without a localization instance, or when it throws, the raw token is returned.
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch (Exception) { return token; }
        }

        /// <summary>The dialogue command counter, noted once at the block.</summary>
        private void NoteBlockCommand()
        {
            // A failed read gives 0, which StructureRecheckTick treats as unset and replaces with
            // the current counter.
            try { blockCommand = view != null && view.IsValid() ? view.GetZDO().GetLong("lc_last_command", 0L) : 0L; }
            catch (Exception) { blockCommand = 0L; }
        }

        /// <summary>The stem of the own-station block line, before its placeholder.</summary>
        private static string StationOwnPrefix()
        {
            string pattern = T("arch.block.station_own");
            int at = pattern.IndexOf("{0}", StringComparison.Ordinal);
            return at > 0 ? pattern.Substring(0, at) : pattern;
        }

        /// <summary>
        /// Every reason to hold off instead of raising an own workbench: a campaign, a station other than the bench, too many
        /// tries for the session, the commander's build right, the bill of the bench and the hammer. Empty when raising now
        /// could succeed.
        /// </summary>
        private string OwnStationWhyNot(string missing)
        {
            if (session == null || ZNetScene.instance == null) return T("arch.station.why_spot");
            if (!OwnStationSession()) return F("arch.station.why_other", Localize(missing)); // a campaign never borrows
            // The try count belongs to one session and starts again at zero for a new one.
            if (ownStationFor != session.Id) { ownStationFor = session.Id; ownStationTries = 0; }
            const string stationPrefab = "piece_workbench";
            GameObject prefab = ZNetScene.instance.GetPrefab(stationPrefab);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Only a workbench can be raised. Any other missing station refuses here with its
            // localized name.
            if (piece == null || StationNameOf(piece) != missing) return F("arch.station.why_other", Localize(missing));
            if (ownStationTries >= 2) return T("arch.station.why_tries"); // a third bench chased by the same data is bookkeeping, not a build
            if (!CampaignRightsAccess.Read(body).HasFlag(CampaignRights.Build)) return T("arch.station.why_right");
            try
            {
                // The costs are sorted by ordinal order, so the shortfall list reads the same way
                // each time.
                var costs = PieceCostsMulti(piece, false).OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList();
                var short_ = new List<string>();
                foreach (var cost in costs)
                    if (body.GetInventory().ItemCheated(cost.Key, -1, true)
                        || body.GetInventory().CountItems(cost.Key, -1, true) < cost.Value)
                        short_.Add(MaterialToken(cost.Key) + " " + cost.Value.ToString(CultureInfo.InvariantCulture));
                if (short_.Count > 0) return F("arch.station.why_materials", string.Join(", ", short_));
            }
            catch (InvalidOperationException ex) { return ex.Message; }
            if (FindHammer(new BuildingPart { Prefab = stationPrefab }) == null) return T("arch.block.hammer");
            return "";
        }

        /// <summary>
        /// Raises a workbench as a one-piece plan on the first fitting spot around the first piece of the batch. False only
        /// without a session, a plan or the scene; every refusal, also when no spot fits, blocks the structure with its own words.
        /// </summary>
        private bool PlaceOwnStation(string missing)
        {
            const string stationPrefab = "piece_workbench";
            if (session == null || plan == null || plan.Parts.Count == 0 || ZNetScene.instance == null) return false;
            string refusal = OwnStationWhyNot(missing);
            Vector3 spot = Position(plan.Parts[0]);
            if (refusal.Length == 0)
            {
                // GetPrefab cannot be null here, because OwnStationWhyNot returns empty only after
                // it has found the workbench piece.
                Piece withPrefab = ZNetScene.instance.GetPrefab(stationPrefab).GetComponent<Piece>();
                var watched = new List<StationPoint>(session.Pieces.Count);
                for (int i = 0; i < session.Pieces.Count; i++)
                {
                    ArchWorldPiece piece = BuildSessionRules.World(session, i);
                    watched.Add(new StationPoint(piece.X, piece.Z));
                }
                var costs = PieceCostsMulti(withPrefab, false).OrderBy(kv => kv.Key, StringComparer.Ordinal).ToList();
                const int maximumRingPlacements = 48;
                int ringsTested = 0;
                // With an empty bill no spot is tried, and the refusal falls through to why_spot.
                foreach (StationSpot candidate in costs.Count == 0 ? new List<StationSpot>()
                             : StructureStationRules.Spots(spot.x, spot.z, watched,
                                 transform.position.x, transform.position.z))
                {
                    // At most 48 candidate spots are tried.
                    if (++ringsTested > maximumRingPlacements) break;
                    // A spot without ground under it is skipped.
                    if (!Ground(new Vector3(candidate.X, 0f, candidate.Z), out float groundY)) continue;
                    BuildingPlan ownPlan;
                    try
                    {
                        ownPlan = BuildingPlan.CreateStructureBatch(
                            new[] { (stationPrefab, candidate.X, groundY, candidate.Z, candidate.YawDegrees) },
                            ZNet.instance.GetWorldUID(), body.Commander, view.GetZDO().GetString("lc_id", ""));
                    }
                    catch (ArgumentException)
                    {
                        continue;
                    }
                    BuildingPart part = ownPlan.Parts[0];
                    // costs[0] exists here because an empty bill never enters the loop. The first
                    // cost goes to ResourceName/WoodAmount and the rest to ExtraCosts as
                    // "key=value;key=value".
                    part.ResourceName = costs[0].Key; part.WoodAmount = costs[0].Value;
                    part.ExtraCosts = string.Join(";", costs.Skip(1).Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture)));
                    // An invalid ExtraCosts string ends the search altogether, and the block then
                    // reads why_spot.
                    if (!BuildingPlan.ValidExtraCosts(part.ExtraCosts)) break;
                    plan = ownPlan;
                    batchIndices = Array.Empty<int>();
                    // The approach and sight state of the earlier plan is cleared, so the
                    // one-piece plan starts fresh.
                    Array.Clear(approachSet, 0, approachSet.Length);
                    approachSalt = 0;
                    ResetSight();
                    part.Status = BuildingPartStatus.Planned;
                    part.ObjectId = "";
                    // A rejected spot drops the plan, and the next candidate is tried.
                    if (!CheckPlacement(part, false, out string ownRejection)) { plan = null; continue; }
                    // A try is counted only after the placement check passes; after two,
                    // OwnStationWhyNot refuses with why_tries.
                    ownStationTries++;
                    plan.Status = BuildingStatus.Active;
                    plan.Reason = "";
                    plan.Record("own station " + stationPrefab + " for the piece at " + spot.ToString("F1")
                        + " (ring " + candidate.RingMeters.ToString("0", CultureInfo.InvariantCulture) + " m)");
                    recovery = false;
                    reverifyPending = false;
                    ResetStandingWatch();
                    CompanionDiagnostics.Record(body, "structure-station",
                        "no bench in the design or in range: placing my own at "
                            + new Vector3(candidate.X, groundY, candidate.Z).ToString("F1") + " for the piece at " + spot.ToString("F1"));
                    body.TellCommander(F("arch.station.own", ItemName(stationPrefab)));
                    Flush();
                    return true;
                }
                // Every candidate failed or none was tried.
                plan = null;
                refusal = T("arch.station.why_spot");
            }
            batchIndices = Array.Empty<int>();
            // The result is true here as well: the structure is blocked with the reason, and the
            // caller treats the batch as handled.
            BlockStructure(F("arch.block.station_own", refusal), BuildStructureBlock.NeedStation);
            return true;
        }

        /// <summary>
        /// The cause of the current block: the recorded block kind, or, for a block without a kind, the stored reason.
        /// </summary>
        private StructureBlockCause BlockCauseNow()
        {
            if (session == null) return StructureBlockCause.None;
            switch (structureBlock)
            {
                case BuildStructureBlock.NeedStation: return StructureBlockCause.Station;
                case BuildStructureBlock.NeedMaterials: return StructureBlockCause.Materials;
                case BuildStructureBlock.NeedTool: return StructureBlockCause.Tool;
            }
            // Any other recorded kind has no recheckable cause.
            if (structureBlock != BuildStructureBlock.None) return StructureBlockCause.None;
            // A block without a kind is recognised by its stored text, compared with the localized
            // block lines.
            string reason = session.Reason;
            if (reason.Length == 0) return StructureBlockCause.None;
            if (reason == T("arch.block.station") || reason.StartsWith(StationOwnPrefix(), StringComparison.Ordinal))
                return StructureBlockCause.Station;
            if (IsMaterialsReason(reason)) return StructureBlockCause.Materials;
            if (reason == T("arch.block.hammer")) return StructureBlockCause.Tool;
            return StructureBlockCause.None;
        }

        /// <summary>
        /// True when the cause no longer holds for the next batch: every needed station is in range, pending or raisable,
        /// the whole bill is held, or a hammer fits every piece.
        /// </summary>
        private bool CauseGone(StructureBlockCause cause)
        {
            try
            {
                if (session == null || ZNetScene.instance == null) return false;
                // Only the next batch is checked, not the whole session; an empty batch never
                // counts as gone.
                List<int> batch = BuildSessionRules.PeekBatch(session, 20, 12f);
                if (batch.Count == 0) return false;
                List<BuildBatchPiece> pieces = BuildSessionRules.Batch(session, batch);
                switch (cause)
                {
                    case StructureBlockCause.Station:
                        foreach (BuildBatchPiece piece in pieces)
                        {
                            Piece prefab = ZNetScene.instance.GetPrefab(piece.Prefab)?.GetComponent<Piece>();
                            CraftingStation station = prefab != null ? prefab.m_craftingStation : null;
                            if (station == null) continue;
                            if (CraftingStation.HaveBuildStationInRange(station.m_name,
                                new Vector3(piece.X, piece.Y, piece.Z)) != null) continue;
                            // A station that the design itself will build counts as available.
                            if (PendingStationPiece(station.m_name) >= 0) continue;
                            // Otherwise the station must be raisable right now; any refusal keeps
                            // the block.
                            if (OwnStationWhyNot(station.m_name).Length != 0) return false;
                        }
                        return true;
                    case StructureBlockCause.Materials:
                    {
                        var bill = new Dictionary<string, int>(StringComparer.Ordinal);
                        foreach (BuildBatchPiece piece in pieces)
                        {
                            Piece item = ZNetScene.instance.GetPrefab(piece.Prefab)?.GetComponent<Piece>();
                            // An unknown prefab keeps a materials block in place.
                            if (item == null) return false;
                            foreach (KeyValuePair<string, int> cost in PieceCostsMulti(item, false))
                            {
                                int sum;
                                // Costs are summed over the whole batch. Two pieces needing 4 and
                                // 6 of one item require 10 held.
                                bill[cost.Key] = bill.TryGetValue(cost.Key, out sum) ? sum + cost.Value : cost.Value;
                            }
                        }
                        foreach (KeyValuePair<string, int> cost in bill)
                            if (body.GetInventory().ItemCheated(cost.Key, -1, true)
                                || body.GetInventory().CountItems(cost.Key, -1, true) < cost.Value) return false;
                        // An empty bill never counts as gone.
                        return bill.Count > 0;
                    }
                    case StructureBlockCause.Tool:
                        foreach (BuildBatchPiece piece in pieces)
                            if (FindHammer(new BuildingPart { Prefab = piece.Prefab }) == null) return false;
                        return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        private string ResumeLine(StructureBlockCause cause)
        {
            switch (cause)
            {
                case StructureBlockCause.Materials: return T("arch.resume.materials");
                case StructureBlockCause.Station: return T("arch.resume.station");
                // The tool line also stands for any other cause.
                default: return T("arch.resume.tool");
            }
        }

        /// <summary>
        /// The structure recheck: a blocked single session resumes itself once the cause of its block is gone, while no
        /// dialogue command has come in since the block. The resume line is told only when the recheck says so.
        /// </summary>
        private void StructureRecheckTick()
        {
            BuildSession current = session;
            // Only a blocked single session is rechecked, and only when the recheck timer allows
            // it.
            if (current == null || current.Phase != BuildSessionPhase.Blocked || current.CampaignId.Length > 0
                || SessionPersistenceError || !loaded || !recheck.Look(Time.time)) return;
            if (!Owned || PersistenceError
                || (plan != null && plan.Template == BuildingTemplate.Structure
                    && plan.Status == BuildingStatus.Active))
            {
                return; // unloaded, and a step of its own (own bench, re-verification) runs: the word rides it
            }
            long command = view.GetZDO().GetLong("lc_last_command", 0L);
            if (blockCommand == 0L) blockCommand = command; // the block that restored the stored state keeps its hail
            if (command != blockCommand) return; // he is talking: the line rides his next answer
            StructureBlockCause cause = BlockCauseNow();
            bool staged = StructureStaged;
            // A materials block of a staged session is never reported gone here; it is left to the
            // hauling trips.
            bool causeGone = cause != StructureBlockCause.None
                && !(staged && cause == StructureBlockCause.Materials)
                && CauseGone(cause);
            // A companion that is busy or in a conversation is passed to the recheck as not free.
            bool free = body.CanInteractLocally() && Plugin.Panel != body;
            StructureRecheckAction action = recheck.Decide(new StructureRecheckFacts(
                current.Id, cause, true, staged, causeGone, free, current.Done));
            if (action != StructureRecheckAction.Resume) return;
            DialogueExecutionResult? answer = StructureDialogueAdapter.Resume(body);
            if (answer == null || !answer.Value.Success)
            {
                // A refused resume is reported with the progress so far, so the recheck can weigh
                // the next attempt.
                recheck.Refused(Time.time, current.Done);
                return;
            }
            recheck.Resumed(Time.time, current.Done);
            // The cause and the session are kept so that RecheckQuiet can silence the same block
            // if it returns.
            recheckCause = cause;
            recheckSession = current.Id;
            blockCommand = view.GetZDO().GetLong("lc_last_command", 0L); // the resume step is not a talk
            CompanionDiagnostics.Record(body, "structure-recheck",
                "the cause of the block is gone (" + cause + "): resumed at " + current.Done + "/"
                    + current.Total + ", attempt " + recheck.Attempts);
            if (recheck.ShouldTell) body.TellCommander(ResumeLine(cause));
        }

        /// <summary>
        /// A block of the same cause the recheck already resumed this session for is quiet: one retried refusal must not grow
        /// into repeated dialogue.
        /// </summary>
        private bool RecheckQuiet(BuildStructureBlock block)
        {
            return recheck.Attempts > 0 && session != null && session.Id == recheckSession
                && ((block == BuildStructureBlock.NeedStation && recheckCause == StructureBlockCause.Station)
                    || (block == BuildStructureBlock.NeedMaterials && recheckCause == StructureBlockCause.Materials)
                    || (block == BuildStructureBlock.NeedTool && recheckCause == StructureBlockCause.Tool));
        }

        /// <summary>
        /// True when the cost of a single, unfinished session is to be hauled in trips the companion can carry.
        /// </summary>
        internal bool StructureStaged
        {
            get
            {
                if (session == null || session.IsTerminal || session.CampaignId.Length > 0) return false;
                if (stagedFor == session.Id) return stagedValue; // the weight is read once per session state
                bool staged = false;
                try { staged = ArchStaging.IsStaged(session.Cost, body.MaxCarryWeight(), StructureCarry.UnitWeightOf); }
                catch (Exception) { }
                stagedFor = session.Id;
                stagedValue = staged;
                return staged;
            }
        }

        // the hauling trip
        internal int StructureTrip { get { return tripNumber; } }
        internal bool TripOpen { get { return tripOpen; } }
        private void ResetTrips()
        {
            tripNumber = 0;
            tripGathering = false;
            tripOpen = false;
            tripResuming = false;
            tripBill = "";
            pieceCosts = null;
            pieceCostsFor = "";
            // Clearing stagedFor makes the next read of StructureStaged weigh the session again.
            stagedFor = "";
            stagedValue = false;
            obtainer = null;
        }

        /// <summary>
        /// The status line of the hauling trip: the pending resume, the next trip with what is lacking while blocked between
        /// trips, or the current trip with its bill.
        /// </summary>
        private string TripStatus()
        {
            // This expects a session to be present, because it reads session.Phase.
            bool tripBlocked = tripOpen && !tripGathering && session.Phase == BuildSessionPhase.Blocked;
            string reason = T("arch.resume.materials");
            if (tripBlocked && tripResuming) return reason; // the resume is pending, not yet a new load
            if (tripBlocked)
            {
                // Only items still lacking are listed.
                string need = ArchExplain.Materials(lastMissing.Where(m => m.Lack > 0)
                    .Select(m => new KeyValuePair<string, int>(m.Item, m.Lack)), ItemName);
                // While blocked between trips the status names the coming trip. After trip 2 it
                // speaks of trip 3.
                return ArchExplain.Status(session, T, ItemName, tripNumber + 1, true, need);
            }
            return ArchExplain.Status(session, T, ItemName, tripNumber, tripGathering, tripBill);
        }

        /// <summary>
        /// A materials block of a staged session opens a trip instead of a plain wait.
        /// </summary>
        private bool TripStartsHere(BuildStructureBlock block)
        {
            if (block != BuildStructureBlock.NeedMaterials || !StructureStaged) return false;
            // The trip opens with no bill and no gathering; TripBegin fills them in.
            tripOpen = true;
            tripResuming = false;
            return true;
        }

        internal void TripBegin(int number, string bill)
        {
            tripNumber = number;
            tripGathering = true;
            tripOpen = true;
            tripResuming = false;
            tripBill = bill;
        }

        /// <summary>Closes the trip and clears its bill.</summary>
        internal void TripEnd()
        {
            tripGathering = false;
            tripOpen = false;
            tripResuming = false;
            tripBill = "";
        }

        /// <summary>The gathering is over; tripOpen stays until the resume is answered.</summary>
        internal void TripResumePending() { tripGathering = false; tripResuming = true; }

        /// <summary>
        /// The resume of a hauling trip, answered like the dialogue command: the campaign gate, the switch to Build mode, then
        /// the resume of the session; every refusal says why.
        /// </summary>
        internal bool ResumeForTrip(out string refusal)
        {
            refusal = "";
            if (session == null || !StructureResumable)
            {
                refusal = "the session is not blocked or paused";
                return false;
            }
            if (!body.CampaignGate(out refusal)) return false;
            long command;
            // The switch to Build mode is asked for only when the companion is in another mode.
            if (body.Mode != CompanionMode.Build
                && !body.CampaignCommand(CompanionMode.Build, out command, out refusal)) return false;
            if (!ResumeStructure(true))
            {
                refusal = "the session would not resume (the journal, too many lost pieces, the saved state)";
                return false;
            }
            return true;
        }

        internal bool HoldsBill(IReadOnlyDictionary<string, int> bill)
        {
            // A null or empty bill is never held.
            if (bill == null || bill.Count == 0) return false;
            foreach (KeyValuePair<string, int> material in bill)
                if (material.Value > 0 && StructureCarry.HeldOf(body, material.Key) < material.Value) return false;
            return true;
        }

        private int AffordableParts()
        {
            if (plan == null) return 0;
            var bill = new Dictionary<string, int>(StringComparer.Ordinal);
            int affordable = 0;
            // Parts are walked in order and stop at the first planned part that is unknown or
            // cannot be paid for. Parts that are not planned count without cost.
            for (int i = 0; i < plan.Parts.Count; i++)
            {
                BuildingPart part = plan.Parts[i];
                if (part.Status == BuildingPartStatus.Planned)
                {
                    Piece prefab = Prefab(part);
                    if (prefab == null) break;
                    Dictionary<string, int> costs = CostsOf(prefab);
                    bool affords = true;
                    foreach (KeyValuePair<string, int> cost in costs)
                        if (Remaining(bill, cost.Key) < cost.Value) { affords = false; break; }
                    if (!affords) break;
                    foreach (KeyValuePair<string, int> cost in costs)
                        bill[cost.Key] = Remaining(bill, cost.Key) - cost.Value;
                }
                // The result is the length of the affordable prefix. With parts [existing, wood 4,
                // wood 4] and 6 wood held, the third fails and the result is 2.
                affordable = i + 1;
            }
            return affordable;
        }

        private int Remaining(Dictionary<string, int> left, string token)
        {
            // A material not yet in the ledger starts from the inventory count, and later reads
            // see what is left after earlier parts.
            return left.TryGetValue(token, out int amount) ? amount : body.GetInventory().CountItems(token, -1, true);
        }
    }
}
