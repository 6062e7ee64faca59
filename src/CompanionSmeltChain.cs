/*
 * Adapts a companion's body, network view and smelter to the ISmeltChainPort interface that
 * SmeltChainExecutor reads and acts through, and hands the campaign a phase executor for the
 * smelting step. Campaign calls reach the executor through ChainPhaseProxy, which creates it on
 * first use, turns exceptions into a Failed progress and sends state changes to the player as
 * notes. The executor queries machines, recipes, held items and fuel here, and starts, polls and
 * aborts jobs through CompanionSmelter. Its record lives in the ZDO under "lc_smeltchain_v1".
 * Awake must run before any port member is used, since it caches the components those members
 * read.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    public sealed class CompanionSmeltChain : MonoBehaviour, ISmeltChainPort
    {
        /// <summary>
        /// Holds the first payload that failed to decode; Load writes it only when empty, so later
        /// bad loads never overwrite it.
        /// </summary>
        internal const string BackupKey = "lc_smeltchain_bad_v1";

        private CompanionHumanoid body = null!;
        private ZNetView view = null!;
        private CompanionSmelter smelter = null!;

        /// <summary>
        /// The smelter may be absent, so members that use it check for null and fall back to a
        /// refusal or an empty value.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
            smelter = GetComponent<CompanionSmelter>();
        }

        private ChainPhaseProxy? proxy;

        /// <summary>
        /// Built once and reused, so every campaign call on the same component reaches the same
        /// proxy and executor.
        /// </summary>
        internal ICampaignPhaseExecutor PhaseExecutor { get { return proxy ?? (proxy = new ChainPhaseProxy(this)); } }

        private SmeltChainExecutor? executor;
        /// <summary>
        /// Until the proxy first touches this, Active, StatusText, Drive and Report treat the chain
        /// as idle.
        /// </summary>
        private SmeltChainExecutor Real { get { return executor ?? (executor = new SmeltChainExecutor(this)); } }

        /// <summary>
        /// Last state passed to Report, so a note is sent only when the state changes, not on every
        /// tick.
        /// </summary>
        private CampaignPhaseState reportedState;

        private sealed class ChainPhaseProxy : ICampaignPhaseExecutor
        {
            private readonly CompanionSmeltChain owner;
            internal ChainPhaseProxy(CompanionSmeltChain owner) { this.owner = owner; }

            public CampaignPhaseKind Kind { get { return CampaignPhaseKind.Smelt; } }

            public CampaignPhaseProgress Begin(CampaignPhase phase, CampaignContext context)
            {
                // Resetting to Pending makes the new phase's first non-Pending result count as a
                // change even if the previous phase ended in that same state.
                owner.reportedState = CampaignPhaseState.Pending;
                try { CampaignPhaseProgress p = owner.Real.Begin(phase, context); owner.Report(p); return p; }
                catch (Exception ex) { return owner.Unexpected(ex); }
            }

            public CampaignPhaseProgress Tick(float dt)
            {
                try { CampaignPhaseProgress p = owner.Real.Tick(dt); owner.Report(p); return p; }
                catch (Exception ex) { return owner.Unexpected(ex); }
            }

            /// <summary>
            /// Cancel and IsSafeToLeave go straight to the executor without the exception wrapper
            /// used by Begin and Tick.
            /// </summary>
            public void Cancel(string reason) { owner.Real.Cancel(reason); }
            public bool IsSafeToLeave() { return owner.Real.IsSafeToLeave(); }
        }

        private CampaignPhaseProgress Unexpected(Exception ex)
        {
            // The inner catch ignores failures while cancelling or logging, so the Failed result
            // below is still returned.
            try { executor?.Cancel("unexpected " + ex.GetType().Name); CompanionDiagnostics.Record(body, "smeltchain", "unexpected " + ex.GetType().Name + ": " + ex.Message); } catch (Exception) { }
            return CampaignPhaseProgress.Failed(CampaignBlock.Inconsistent, "unexpected " + ex.GetType().Name + " in the smelting chain");
        }

        private void Report(CampaignPhaseProgress progress)
        {
            if (progress.State == reportedState) return;
            reportedState = progress.State;
            // Only settled states with player text are announced. Example: Running then Done with
            // text sends one Finished note; a second Done returns at the earlier check; any other
            // settled state reports NothingFound.
            if (progress.State == CampaignPhaseState.Running || progress.State == default(CampaignPhaseState) || executor == null || executor.PlayerText.Length == 0) return;
            CompanionStatusReporter.Note(this, progress.State == CampaignPhaseState.Done ? ActivityHintKind.Finished : ActivityHintKind.NothingFound, executor.PlayerText);
        }

        public bool Active { get { return executor != null && executor.Active; } }
        public string StatusText { get { if (executor == null) return ""; return executor.StatusLine; } }
        public double NowSeconds { get { return Time.timeAsDouble; } }
        public string Text(string key, params object[] args) { return StationLocalizer.Text(key, args); }
        public string ItemName(string prefab) { return CompanionSmelter.Name(prefab); }
        /// <summary>
        /// Fuel is handled by an optional charcoal component; without it fuel counts as 0, a fetch
        /// is refused with an empty reason, and nothing is busy.
        /// </summary>
        public int FuelInChests(string fuel) { return GetComponent<CompanionCharcoal>()?.FuelInChests(fuel) ?? 0; }
        public bool StartFuelFetch(string fuel, int units, out string reason) { var c = GetComponent<CompanionCharcoal>(); if (c == null) { reason = ""; return false; } return c.StartFuelFetch(fuel, units, out reason); }
        public bool FuelFetchBusy { get { return GetComponent<CompanionCharcoal>()?.FuelFetchBusy ?? false; } }

        public string NpcId { get { return view.GetZDO().GetString("lc_id", ""); } }
        public long WorldUid { get { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; } }
        public long Commander { get { return body.Commander; } }

        public bool Owned
        {
            get
            {
                // True only when this peer owns the view, the companion is ready, alive and free
                // of persistence or survival failure, no peers are connected, and the living local
                // player is the commander.
                return view != null && view.IsValid() && view.IsOwner()
                    && body.StateReady && !body.IsDead() && !body.PersistenceError && !body.Survival.Failed
                    && ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0
                    && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                    && Player.m_localPlayer.GetPlayerID() == body.Commander;
            }
        }

        public int Held(string item) { return EconomyInventory.Count(body.GetInventory(), item); }
        public int Protected(string item) { return smelter != null ? smelter.ChainProtected(item) : 0; }

        public IReadOnlyList<SmeltMachineView> Machines()
        {
            return smelter != null ? smelter.ChainMachines() : new List<SmeltMachineView>();
        }
        public bool JournalHeld { get { return smelter != null && smelter.RequiresRetainedDeath; } }
        public string JobLine { get { return smelter != null ? smelter.ChainLine : ""; } }

        public IReadOnlyList<SmeltRecipeHint> Recipes(string output)
        {
            var list = new List<SmeltRecipeHint>();
            var catalog = ObjectDbRecipeCatalog.Current();
            if (catalog == null) return list;
            foreach (ProgressionRecipe r in catalog.RecipesFor(output))
            {
                if (r.Kind != ProgressionRecipeKind.Smelt) continue;
                if (!CompanionSmelter.ChainParse(r.Id, out string machine, out string ore, out string produces)) continue;
                // The second input is read as the fuel; a single-input recipe gives an empty fuel
                // item and 0 fuel per product.
                ProgressionIngredient? fuelLine = r.Inputs.Count > 1 ? r.Inputs[1] : null;
                list.Add(new SmeltRecipeHint
                {
                    Machine = machine, Ore = ore, Output = produces,
                    FuelItem = fuelLine?.Item ?? "", FuelPerProduct = fuelLine?.Amount ?? 0,
                });
                // At most eight hints are returned.
                if (list.Count >= 8) break;
            }
            return list;
        }

        public SmeltJobStart StartJob(string machinePrefab, string ore, string output, int units)
        {
            return smelter == null
                ? SmeltJobStart.Refused("the smelting module is missing", SmeltReason.NoSmelter)
                : smelter.ChainStart(machinePrefab, ore, output, units);
        }

        public SmeltJobView Poll(string reference)
        {
            return smelter != null ? smelter.ChainView(reference) : SmeltJobView.None;
        }

        public void AbortJob(string reason) { smelter?.AbortForChain(reason); }

        /// <summary>
        /// Adds the saved record's held items to the map; a missing or undecodable record adds
        /// nothing, and any exception is swallowed.
        /// </summary>
        internal void Custody(Dictionary<string, int> into)
        {
            try
            {
                if (view == null || !view.IsValid() || ZNet.instance == null) return;
                byte[]? b = view.GetZDO().GetByteArray("lc_smeltchain_v1", null);
                // Decoding is bound to the world UID, companion id and commander, so a record
                // written under a different one of these is not accepted.
                if (b == null || !SmeltChainCodec.TryDecode(b, WorldUid, NpcId, body.Commander, out SmeltChainRecord? r, out _)) return;
                CampaignCustody.FromSmeltChain(r!, smelter != null ? smelter.ChainLedger() : null, into);
            }
            catch (Exception) { }
        }

        public SmeltChainRecord? Load()
        {
            if (view == null || !view.IsValid() || ZNet.instance == null) return null;
            ZDO zdo = view.GetZDO();
            byte[]? b = zdo.GetByteArray("lc_smeltchain_v1", null);
            if (b == null) return null;
            if (SmeltChainCodec.TryDecode(b, WorldUid, NpcId, body.Commander, out SmeltChainRecord? r, out _)) return r;
            // An undecodable record is kept as a backup once, and null lets the executor start
            // fresh.
            if (zdo.GetByteArray(BackupKey, null) == null) zdo.Set(BackupKey, b);
            return null;
        }

        public bool Save(SmeltChainRecord record)
        {
            try
            {
                // Only the owner may write.
                if (view == null || !view.IsValid() || !view.IsOwner()) return false;
                byte[] encoded = SmeltChainCodec.Encode(record);
                ZDO zdo = view.GetZDO();
                zdo.Set("lc_smeltchain_v1", encoded);
                byte[]? b = zdo.GetByteArray("lc_smeltchain_v1", null);
                // Reading the bytes back confirms the ZDO now holds exactly what was encoded; an
                // InvalidDataException from encoding also gives false, while other exceptions
                // propagate.
                return b != null && b.AsSpan().SequenceEqual(encoded);
            }
            catch (InvalidDataException) { return false; }
        }

        internal bool Drive(out string text)
        {
            text = "";
            // Yields to the smelter while it is running its own job, so the chain's status line
            // appears only between jobs and only when it has text.
            if (executor == null || !executor.Active || (smelter != null && smelter.Active) || executor.StatusLine.Length == 0) return false;
            text = executor.StatusLine;
            return true;
        }
    }
}
