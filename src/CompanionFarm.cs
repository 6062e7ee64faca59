/*
 * Lets the companion's commander grant a circular garden plot and order planting and harvesting
 * runs, keeping a byte-encoded ledger in the companion's ZDO. Order methods pass Gate or
 * OrderGate, then StartRun creates a FarmRun that Drive advances on each AI refresh. The run calls
 * back through the IFarmWorld and IFarmManagementWorld members here to probe spots, place
 * saplings, list and pick crops, prepare soil and fetch seeds from chests. Update runs only on the
 * owning peer; it ends interrupted or expired runs and reconciles the pending placement intent and
 * the plant registry. Ledger edits copy the state first, save with readback, and restore the copy
 * when the save fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Dialogue;

namespace Altarex.Valheim.LivingCompanion
{
    // The companion, owning the ground of one farm.
    //
    // State:   gardener/base:farm ZDO
    // Sapling: Instantiate + the real Plant ctor in ONE frame; the intent is
    //          recorded before, the registry entry after.
    // Crops:   the native Pickable finishes as itself — drops, thrown from
    //          its own origin; the companion only walks, waits and claims.
    // Every live wait re-validates on every tick; no coroutine holds an
    // authority decision.
    public sealed class CompanionFarm : MonoBehaviour, IFarmWorld, IFarmManagementWorld
    {
        /// <summary>
        /// Both are fetched once in Awake from the same GameObject, and most methods below use them
        /// without further null tests.
        /// </summary>
        private CompanionHumanoid body;
        private ZNetView view;

        /// <summary>
        /// The decoded garden ledger, null until EnsureState loads it for the current owner.
        /// Rollbacks replace it with an earlier Copy rather than undoing edits, so a reference held
        /// across a failed save points at the discarded object.
        /// </summary>
        private FarmState state;
        /// <summary>
        /// The bytes last loaded from the ZDO or confirmed there by SaveState's readback.
        /// </summary>
        private byte[] savedBytes;
        /// <summary>
        /// Set once the ZDO record has been read in this ownership period, whether decoding
        /// succeeded or not, so a corrupt record is not decoded again on every tick.
        /// </summary>
        private bool stateLoaded;
        /// <summary>
        /// Latched by a ledger decode failure, a failed save readback, or a corrupt or unsaved
        /// management record. EnsureState then returns false until ownership is lost and regained,
        /// which resets it.
        /// </summary>
        private bool stateFailed;
        private string stateError = "";
        /// <summary>
        /// Remembers ownership between EnsureState calls. The change from not owning to owning
        /// discards the run, the ledger, the fault and the management caches, so a companion handed
        /// between peers reloads from the ZDO.
        /// </summary>
        private bool wasOwner;
        /// <summary>
        /// Summary of the last finished run from FarmTexts.Summary; StatusText appends it to the
        /// idle report when it is not empty.
        /// </summary>
        private string lastSummary = "";

        /// <summary>
        /// An x of NaN means no move target yet. Drive tests it with float.IsNaN, so the first Move
        /// command always requests a navigation reset.
        /// </summary>
        private Vector3 lastTarget = new Vector3(float.NaN, 0, 0);
        /// <summary>
        /// One-shot flag read and cleared by TakeNavigationReset. It is raised when a run starts or
        /// ends, when the move target shifts by more than 0.2 m, and when a seed errand reports
        /// ready.
        /// </summary>
        private bool navigationReset;

        /// <summary>
        /// Work-completed events waiting for the dialogue memory. Update offers the head once per
        /// second and drops it once it is accepted or has failed more than 30 times.
        /// </summary>
        private readonly List<MemoryItem> memory = new List<MemoryItem>();
        /// <summary>
        /// False until ReconcilePending has found no intent, or has resolved one and saved. Update
        /// and OrderHarvest run registry reconciliation only once this is true.
        /// </summary>
        private bool pendingChecked;
        /// <summary>
        /// The order in progress; null means idle, and Active, OrderGate, Grant and FinishRun all
        /// key off it.
        /// </summary>
        private FarmRun run;
        /// <summary>
        /// The companion's lc_last_command value, captured at StartRun. Interrupted ends the run
        /// once the ZDO holds a different value, and the seed errand is started with the same value
        /// for its Authority test.
        /// </summary>
        private long runNonce;
        /// <summary>
        /// Recomputed at the start of every Drive tick from survival needs, attacking and swimming.
        /// Npc and WorkWindow read it during the same tick.
        /// </summary>
        private bool runDanger;
        /// <summary>
        /// Last interruption reason written to diagnostics. A reason is recorded only when it
        /// differs from this one, and a check that finds no interruption clears it.
        /// </summary>
        private string lastInterruptWhy = "";
        /// <summary>
        /// Cause text written just before FinishRun is called; FinishRun puts it into the
        /// diagnostics record and then empties it.
        /// </summary>
        private string finishCause = "";
        /// <summary>
        /// Time.time deadlines for the 1.5 s reconciliation pass and the 1 s memory retry.
        /// </summary>
        private float nextReconcile;
        private float memoryRetry;
        /// <summary>
        /// True after PrepareSoil has reached a preparer. AbandonSoil forwards CancelSoil only
        /// while this is set, and clears it.
        /// </summary>
        private bool soilRequested;

        /// <summary>
        /// Losses recorded by RecordLoss, rendered into ManagementStatus and exposed through
        /// Losses.
        /// </summary>
        private readonly FarmLossLog lossLog = new FarmLossLog();
        /// <summary>
        /// Time.unscaledTime of the last ManagementStatus rebuild. Starting at -100 makes the first
        /// call rebuild instead of returning the empty cache.
        /// </summary>
        private float managementAt = -100f;
        private string managementText = "";
        /// <summary>
        /// Layer masks built lazily on first use; zero means not yet built.
        /// </summary>
        private static int spaceMask;
        private static int roofMask;
        private static int sightMask;
        /// <summary>
        /// Overlap buffers shared by every instance. Each loop nulls the slots it reads, so no
        /// collider stays referenced after the query.
        /// </summary>
        private static readonly Collider[] SpaceBuffer = new Collider[64];
        private static readonly Collider[] SeekBuffer = new Collider[256];

        /// <summary>
        /// True exactly while a run object exists, including the gap between a run finishing itself
        /// and Drive or Update calling FinishRun.
        /// </summary>
        public bool Active { get { return run != null; } }
        public bool PersistenceError { get { return stateFailed; } }
        public string StateError { get { return stateError; } }
        public string LastSummary { get { return lastSummary; } }
        public int PendingMemoryEvents { get { return memory.Count; } }

        /// <summary>
        /// The soil preparer is registered globally. SoilCaller is non-null only while PrepareSoil
        /// or AbandonSoil is inside a call to the preparer, and finally blocks reset it, so the
        /// preparer can tell which companion is asking.
        /// </summary>
        internal static IFarmSoilPreparer SoilPreparer { get; set; }
        internal static CompanionFarm SoilCaller { get; private set; }

        private void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        // Localized text for a key; the key itself if no row exists.
        private static string T(string key)
        {
            // Three text tables are tried in turn, and the first hit supplies the Russian and
            // English rows. A key found in none of them is returned unchanged, so a gap shows the
            // raw key instead of failing.
            FarmTexts.Entry entry;
            if (!FarmTexts.TryGet(key, out entry) && !FarmStatusTexts.TryGet(key, out entry)
                && !FarmManagementTexts.TryGet(key, out entry))
            {
                return key;
            }
            return CompanionLocalization.Text(key, entry.Ru, entry.En);
        }

        // Validated formatting; a row with the wrong number of bracket pairs
        // falls back to the bare text rather than throwing.
        private static string F(string key, params object[] args)
        {
            // Arguments are formatted with the invariant culture, so 2.5 always prints with a dot.
            // A row that uses a second placeholder when only one argument is given throws
            // FormatException, and the unformatted row is returned instead.
            string t = T(key);
            try { return string.Format(CultureInfo.InvariantCulture, t, args); }
            catch (FormatException) { return t; }
        }

        // The localized item name, or the prefab id.
        private static string Name(string prefab)
        {
            // Any exception while resolving the item, and a null ObjectDB or Localization
            // instance, all fall through to returning the prefab id.
            try
            {
                ItemDrop item = ObjectDB.instance
                    ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()
                    : null;
                if (item != null && Localization.instance != null)
                {
                    return Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                }
            }
            catch (Exception)
            {
            }
            return prefab;
        }

        /// <summary>
        /// Upper-cases only the first character, using invariant rules; an empty string is returned
        /// as it is.
        /// </summary>
        private static string Cap(string text)
        {
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Three refusals have rows with placeholders and get fixed numbers as arguments. The
        /// radius pair is rendered with the format "0", so 3f prints as 3. Every other refusal is
        /// formatted without arguments.
        /// </summary>
        private static string Reason(FarmRefusal refusal)
        {
            switch (refusal)
            {
                case FarmRefusal.BadAmount:
                    return F(FarmTexts.RefusalKey(refusal), 12);
                case FarmRefusal.BadRadius:
                    return F(FarmTexts.RefusalKey(refusal),
                        3f.ToString("0", CultureInfo.InvariantCulture),
                        12f.ToString("0", CultureInfo.InvariantCulture));
                case FarmRefusal.PlotFull:
                    return F(FarmTexts.RefusalKey(refusal), 24);
            }
            return F(FarmTexts.RefusalKey(refusal));
        }

        /// <summary>
        /// Turns a refusal into a rejected dialogue result: a capitalised sentence with a trailing
        /// full stop.
        /// </summary>
        private static DialogueExecutionResult Refuse(FarmRefusal refusal)
        {
            return DialogueExecutionResult.Rejected(Cap(Reason(refusal)) + ".");
        }

        /// <summary>
        /// Converters between Unity vectors and FarmPoint, copying component for component.
        /// </summary>
        private static FarmPoint P(Vector3 v) { return new FarmPoint(v.x, v.y, v.z); }
        private static Vector3 V(FarmPoint p) { return new Vector3(p.X, p.Y, p.Z); }

        /// <summary>
        /// Owning the network view is the precondition for every write to the ZDO records used
        /// here.
        /// </summary>
        private bool Owned
        {
            get { return view != null && view.IsValid() && view.IsOwner(); }
        }

        // The farm state, scoped to the loaded world; a corrupt record halts
        // work, never a partial step.
        private bool EnsureState()
        {
            // No view, an invalid view or no network layer means there is nothing to load. A peer
            // that does not own the view also forgets it was owner, so gaining ownership later
            // triggers the reset below.
            if (view == null || !view.IsValid() || ZNet.instance == null) { return false; }
            if (!view.IsOwner()) { wasOwner = false; return false; }

            // This is the first call as owner after a period without ownership. Every cache is
            // dropped, including a run and a latched failure, so the data is re-read from the ZDO.
            if (!wasOwner)
            {
                wasOwner = true;
                stateLoaded = false;
                state = null;
                run = null;
                stateFailed = false;
                stateError = "";
                pendingChecked = false;
                managementLoaded = false;
                managementRecord = null;
            }
            // After the first read the result is cached; a failed load keeps returning false
            // without decoding again.
            if (stateLoaded)
            {
                return !stateFailed && state != null;
            }

            ZDO zdo = view.GetZDO();
            long world = ZNet.instance.GetWorldUID();
            string npc = zdo.GetString("lc_id", "");
            // This return comes before stateLoaded is set, so a world without a UID or a companion
            // without an lc_id is retried on every call instead of being marked loaded.
            if (world == 0 || npc.Length == 0) { return false; }

            byte[] raw = zdo.GetByteArray("lc_farm_v1");
            stateLoaded = true;
            FarmState loaded;
            string error;
            // The codec receives the world UID and the companion id along with the bytes. Any
            // rejection latches stateFailed and stores its error text for StatusText.
            if (!FarmStateCodec.TryLoad(raw, world, npc, out loaded, out error))
            {
                stateFailed = true;
                stateError = error;
                return false;
            }
            state = loaded;
            savedBytes = raw;
            return true;
        }

        private bool SaveState()
        {
            if (state == null || view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }
            try
            {
                // The record is written, read back and compared byte for byte. A null or different
                // readback is thrown into the catch below, so every failure latches stateFailed
                // and returns false, and callers restore their copy.
                byte[] encoded = FarmStateCodec.Encode(state);
                view.GetZDO().Set("lc_farm_v1", encoded);
                byte[] saved = view.GetZDO().GetByteArray("lc_farm_v1");
                if (saved == null || !saved.SequenceEqual(encoded))
                {
                    throw new InvalidOperationException("farm state readback failed");
                }
                savedBytes = encoded;
                return true;
            }
            catch (Exception exception)
            {
                stateFailed = true;
                stateError = exception.Message;
                CompanionDiagnostics.Record(body, "farm-save-failed", exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Only these five modes accept or keep a farm order; Interrupted ends a running order when
        /// the body leaves them.
        /// </summary>
        private static bool ModeAllowsOrder(CompanionMode mode)
        {
            return mode == CompanionMode.Follow || mode == CompanionMode.Stay
                || mode == CompanionMode.Guard || mode == CompanionMode.Collect
                || mode == CompanionMode.Forage;
        }

        /// <summary>
        /// Stay, Forage and Collect runs are told to come back to their origin; Follow and Guard
        /// runs are not.
        /// </summary>
        private static bool ModeNeedsReturn(CompanionMode mode)
        {
            return mode == CompanionMode.Stay || mode == CompanionMode.Forage || mode == CompanionMode.Collect;
        }

        private bool Gate(Player player, out FarmRefusal refusal)
        {
            // Fails for a null, remote or dead player, a player who is not the commander, a body
            // that cannot interact, or an unloaded ledger. Only a latched state failure reports
            // Faulted; every other cause reports NotReady.
            refusal = FarmRefusal.None;
            if (player == null || player != Player.m_localPlayer || player.IsDead()
                || player.GetPlayerID() != body.Commander || !body.CanInteractLocally() || !EnsureState() || state == null)
            {
                refusal = stateFailed ? FarmRefusal.Faulted : FarmRefusal.NotReady;
                return false;
            }
            return true;
        }

        // A player order additionally needs transport, danger is only a
        // refusal here (a running order pauses instead).
        private bool OrderGate(Player player, out FarmRefusal refusal)
        {
            // The checks run in a fixed order and the first failure names the refusal, so a busy
            // companion in the wrong mode is told it is busy.
            if (!Gate(player, out refusal))
            {
                return false;
            }
            // Read once up front; the danger test further down uses this snapshot.
            SurvivalNeeds needs = body.Survival.Needs;
            if (state.Faulted) { refusal = FarmRefusal.Faulted; return false; }
            if (!state.Granted || state.Commander != body.Commander) { refusal = FarmRefusal.NoPlot; return false; }
            // An unresolved placement intent blocks new orders until ReconcilePending clears it.
            if (state.Pending != null) { refusal = FarmRefusal.NotReady; return false; }
            if (run != null) { refusal = FarmRefusal.Busy; return false; }
            // A building component with an active task, or with a proposal awaiting confirmation,
            // also makes the order busy.
            if ((GetComponent<CompanionBuilding>()?.HasActiveTask ?? false)
                || (GetComponent<CompanionBuilding>()?.AwaitingConfirmation ?? false))
            { refusal = FarmRefusal.Busy; return false; }
            if (!ModeAllowsOrder(body.Mode)) { refusal = FarmRefusal.WrongMode; return false; }
            if (FarmSettings.DaylightOnly && EnvMan.IsNight()) { refusal = FarmRefusal.Night; return false; }
            if (needs.UnsafeEnvironment || needs.RequiresRecovery || body.InAttack() || body.IsSwimming())
            { refusal = FarmRefusal.Danger; return false; }
            // Distance is measured on the ground plane only, so height differences never count
            // toward the 60 m limit.
            Vector3 there = new Vector3(transform.position.x, 0f, transform.position.z);
            Vector3 plot = new Vector3(state.CX, 0f, state.CZ);
            if (Vector3.Distance(there, plot) > 60f)
            { refusal = FarmRefusal.PlotTooFar; return false; }
            // The plot centre's zone must be loaded; GroundAt and the overlap searches used by the
            // run give no answer in an unloaded zone.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(V(state.Center)))
            { refusal = FarmRefusal.ZoneNotLoaded; return false; }
            return true;
        }

        // --- Orders -------------------------------------------------------

        internal DialogueExecutionResult Grant(Player player, float radius)
        {
            // Granting uses the basic gate, not OrderGate, so it works in any mode and at any
            // distance from an old plot. It is refused while a run, or a farm fence or marker
            // build, is in progress.
            FarmRefusal refusal;
            if (!Gate(player, out refusal))
            {
                return Refuse(refusal);
            }
            if (run != null || HasFarmSite)
            {
                return Refuse(FarmRefusal.Busy);
            }
            // The management record is checked when management is enabled or when a record already
            // exists. A leftover seed errand therefore blocks a new grant even after the setting
            // is turned off.
            if (FarmSettings.ManagementEnabled || view.GetZDO().GetByteArray("lc_farm_management_v1") != null)
            {
                if (!EnsureManagement() || managementRecord?.SupplyIntent == true)
                {
                    return Refuse(FarmRefusal.NotReady);
                }
            }
            // A radius of zero or less selects the 6 m default before validation;
            // FarmRules.ValidRadius then decides whether the value is accepted.
            if (radius <= 0f) { radius = 6f; }
            if (!FarmRules.ValidRadius(radius))
            {
                return Refuse(FarmRefusal.BadRadius);
            }
            // The companion must stand within 12 m of the player. The new plot is centred on the
            // companion's position, at terrain height.
            if (Vector3.Distance(transform.position, player.transform.position) > 12f)
            {
                return Refuse(FarmRefusal.TooFarFromPlayer);
            }
            float ground;
            // With no terrain height under the companion, the centre cannot be fixed and the grant
            // is refused.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(transform.position, out ground))
            {
                return Refuse(FarmRefusal.NoGround);
            }
            // The copy and the two flags are taken before Grant changes anything; they feed the
            // rollback and the choice of reply.
            FarmState before = state.Copy();
            bool hadEntries = state.Plants.Count > 0;
            bool wasGranted = state.Granted;
            FarmPoint center = new FarmPoint(transform.position.x, ground, transform.position.z);
            if (!state.Grant(center, radius, body.Commander))
            {
                state = before;
                return Refuse(before.Pending != null ? FarmRefusal.NotReady : FarmRefusal.BadRadius);
            }
            // Reopened means the same plot again. For example, a previous centre at a Flat
            // distance of 0.3 m with radius 6, against a new radius of 6.005, qualifies; a 0.6 m
            // shift or a radius of 6.5 does not.
            bool reopened = wasGranted && before.Center.Flat(center) <= 0.5f
                && Math.Abs(before.Radius - radius) <= 0.01f;
            if (!SaveState())
            {
                state = before;
                return DialogueExecutionResult.Rejected(F("farm.state.unsaved"));
            }
            // The tilled share of the plot, reported with the grant.
            int tilled;
            int measured;
            // CountSoil reads the state that was just saved, so the figures describe the new plot.
            CountSoil(out tilled, out measured);
            string soil = " " + F("farm.grant.soil", tilled, measured);
            string shown = radius.ToString("0.#", CultureInfo.InvariantCulture);
            if (reopened)
            {
                return DialogueExecutionResult.Accepted(F("farm.grant.same", shown) + soil);
            }
            // If entries existed and their number is unchanged by the grant, the plot is reported
            // reopened with its count. If entries existed but the count changed, the moved text is
            // used, and a first grant gets the plain text.
            if (hadEntries && state.Plants.Count == before.Plants.Count)
            {
                return DialogueExecutionResult.Accepted(
                    F("farm.grant.reopen", shown, state.Plants.Count) + soil);
            }
            return DialogueExecutionResult.Accepted((hadEntries ? F("farm.grant.moved", shown) : F("farm.grant.ok", shown)) + soil);
        }

        internal DialogueExecutionResult Close(Player player)
        {
            // Closing needs only the basic gate, so a faulted or distant garden can still be
            // closed.
            FarmRefusal refusal;
            if (!Gate(player, out refusal))
            {
                return Refuse(refusal);
            }
            // Nothing is granted, there are no entries and there is no fault: the garden is
            // already closed, and nothing is saved.
            if (!state.Granted && state.Plants.Count == 0 && !state.Faulted)
            {
                return DialogueExecutionResult.Accepted(F("farm.close.none"));
            }
            // The copy is taken before the run is aborted. A later rollback restores only the
            // ledger, not the finished run or the cancelled errands.
            FarmState before = state.Copy();
            if (run != null)
            {
                finishCause = "the garden was closed";
                FinishRun(FarmOutcome.Aborted, FarmRefusal.Interrupted);
            }
            CancelSeedSupply();
            // Cancelling may leave the supply intent set. Closing then stops here with the ledger
            // untouched, although the run above has already ended.
            if (managementRecord?.SupplyIntent == true)
            {
                return DialogueExecutionResult.Rejected(T("farm.management.pending"));
            }
            CancelFarmSite();
            // Close revokes and clears; entries, sites and visual state go with it.
            state.Close();
            // Closing also clears Faulted, which OrderGate would otherwise refuse on every order.
            state.Faulted = false;
            if (!SaveState())
            {
                state = before;
                return DialogueExecutionResult.Rejected(F("farm.state.unsaved"));
            }
            return DialogueExecutionResult.Accepted(F("farm.close.ok"));
        }

        internal DialogueExecutionResult SetForeign(Player player, bool allowed)
        {
            FarmRefusal refusal;
            if (!Gate(player, out refusal))
            {
                return Refuse(refusal);
            }
            // Only the commander's current grant can change the foreign-harvest switch. Crops and
            // BeginPick read it on every call.
            if (!state.Granted || state.Commander != body.Commander)
            {
                return Refuse(FarmRefusal.NoPlot);
            }
            FarmState before = state.Copy();
            state.AllowForeign = allowed;
            if (!SaveState())
            {
                state = before;
                return DialogueExecutionResult.Rejected(F("farm.state.unsaved"));
            }
            return DialogueExecutionResult.Accepted(F(allowed ? "farm.foreign.on" : "farm.foreign.off"));
        }

        internal DialogueExecutionResult OrderPlant(Player player, string family, int amount, bool soilAsked = false)
        {
            FarmRefusal refusal;
            // Planting goes through OrderGate, so it also needs the plot within 60 m, a loaded
            // centre zone, an allowed mode and, when daylight-only is set, daytime.
            if (!OrderGate(player, out refusal))
            {
                return Refuse(refusal);
            }
            if (FarmSettings.ManagementEnabled)
            {
                if (!EnsureManagement() || managementRecord?.SupplyIntent == true)
                {
                    return Refuse(FarmRefusal.NotReady);
                }
            }
            // Zero selects six plants; any other value, including a negative one, must pass
            // ValidPlantAmount.
            if (amount == 0) { amount = 6; }
            if (!FarmRules.ValidPlantAmount(amount))
            {
                return Refuse(FarmRefusal.BadAmount);
            }
            FarmCatalog.Snapshot snapshot = FarmCatalog.Current();
            if (snapshot == null || snapshot.Defs.Count == 0) { return Refuse(FarmRefusal.UnknownSeed); }
            // A null family becomes empty and the family is lower-cased before matching.
            // SupplySeeds caps each seed's wish at the group size when the family is empty.
            family = (family ?? "").ToLowerInvariant();
            if (!snapshot.Defs.Any(d => FarmCrops.Matches(d, family))) { return Refuse(FarmRefusal.UnknownSeed); }

            // ObservedStocks lists only carried seeds whose sapling recipe is known, so a carried
            // seed with an unknown recipe yields no stock here.
            FarmSeedStock? stock = FarmRules.PickSeed(ObservedStocks(), family);
            // Nothing on the body; with seed supply on, the order is allowed
            // through and the seeds are fetched toward the garden. Without
            // seed supply the old refusals stand.
            if (!stock.HasValue && !FarmSettings.SeedSupply)
            {
                // Seeds of the family are on the body but none passed the recipe test, so the
                // refusal names the unknown recipe rather than a lack of seeds.
                if (snapshot.Defs.Any(d => FarmCrops.Matches(d, family) && CountSeed(d.Seed) > 0))
                {
                    return Refuse(FarmRefusal.SeedNotKnown);
                }
                return Refuse(FarmRefusal.NoSeeds);
            }
            // With seed supply on and nothing carried, the first catalog member of the family that
            // is known and has a ready tool is used. If there is none, def stays null and the
            // order is refused for lack of a tool.
            FarmSeedDef def = stock?.Def
                ?? snapshot.Defs.FirstOrDefault(d => FarmCrops.Matches(d, family) && Known(d)
                    && ((IFarmWorld)this).Tool(d) == FarmToolState.Ready);
            if (def == null) { return Refuse(FarmRefusal.NoTool); }
            // The tool is checked again for a carried stock, and a worn tool is reported
            // separately from an absent one.
            switch (((IFarmWorld)this).Tool(def))
            {
                case FarmToolState.Ready:
                    break;
                case FarmToolState.Worn:
                    return Refuse(FarmRefusal.ToolWorn);
                default:
                    return Refuse(FarmRefusal.NoTool);
            }

            // The order captures the settings at this moment. ClearOf records the player's
            // position, and RotationCycle comes from the management record, or 0 without one. Soil
            // is prepared when the setting is on or when the player asked for it.
            FarmOrder order = new FarmOrder
            {
                Kind = FarmOrderKind.Plant,
                Family = family,
                Amount = amount,
                NeedsReturn = ModeNeedsReturn(body.Mode),
                Origin = P(transform.position),
                GroupSize = FarmSettings.PlantGroupSize,
                KeepClear = true,
                ClearOf = P(player.transform.position),
                Aisles = FarmSettings.KeepToAisles,
                Rotation = FarmSettings.CropRotation,
                RotationCycle = managementRecord?.Cycle ?? 0,
                SeedSupply = FarmSettings.SeedSupply,
                Scheduled = FarmSettings.WorkWindow,
                PrepareSoil = FarmSettings.PrepareSoil || soilAsked,
                SoilAsked = soilAsked
            };
            StartRun(order);
            // The reply names the chosen definition's seed and the requested amount, not the
            // amount carried.
            return DialogueExecutionResult.Accepted(F("farm.order.plant", Name(def.Seed), amount));
        }

        internal DialogueExecutionResult OrderHarvest(Player player, bool replant = false)
        {
            FarmRefusal refusal;
            if (!OrderGate(player, out refusal))
            {
                return Refuse(refusal);
            }
            // Registry reconciliation is forced here only once the pending intent has been
            // checked, under the same rule as in Update.
            if (pendingChecked)
            {
                // a stale registry entry would otherwise lead to a walk to nothing
                ReconcileRegistry();
            }

            // Crops lists registered saplings as unripe, and grown crops with a ripeness already
            // filtered by the plot and foreign rules.
            IReadOnlyList<FarmCropView> crops = ((IFarmWorld)this).Crops();
            int ripe = crops.Count(c => c.Ripe);
            int growing = crops.Count - ripe;
            if (crops.Count == 0) { return Refuse(FarmRefusal.NoCrops); }
            // Example: three saplings and two unripe grown crops give the NotRipe text with (5),
            // followed by the estimated ripening time.
            if (ripe == 0)
            {
                return DialogueExecutionResult.Rejected(Cap(Reason(FarmRefusal.NotRipe)) + " (" + growing + ")." + RipeEtaText());
            }

            // Replanting is on when it was asked for or when the setting forces it. No family or
            // amount is needed, because the run works from Crops.
            FarmOrder order = new FarmOrder
            {
                Kind = FarmOrderKind.Harvest,
                NeedsReturn = ModeNeedsReturn(body.Mode),
                Origin = P(transform.position),
                Replant = replant || FarmSettings.ReplantAtOnce,
                Scheduled = FarmSettings.WorkWindow,
                PrepareSoil = FarmSettings.PrepareSoil
            };
            StartRun(order);
            return DialogueExecutionResult.Accepted(F("farm.order.harvest",
                (state.AllowForeign ? T("farm.order.harvest.foreign") : "")
                + (order.Replant ? T("farm.order.harvest.replant") : "")));
        }

        // Exactly the player's ledger; derived numbers are never persisted.
        internal string StatusText()
        {
            if (!EnsureState() || state == null)
            {
                return stateFailed
                    ? F("farm.state.corrupt", stateError)
                    : F(FarmTexts.RefusalKey(FarmRefusal.NotReady));
            }
            // The faulted and pending markers are appended to every variant of the status below.
            string faults = (state.Faulted ? T("farm.status.faulted") : "")
                + (state.Pending != null ? T("farm.status.pending") : "");
            if (managementRecord?.SupplyIntent == true)
            {
                faults = faults + " " + T("farm.management.pending");
            }
            if (run != null)
            {
                // For a harvest run the target column repeats run.Planted, since a harvest has no
                // planting target.
                return F("farm.status.active",
                    T(run.Returning ? "farm.phase.returning" : run.Order.Kind == FarmOrderKind.Plant ? "farm.phase.planting" : "farm.phase.harvesting"),
                    run.Planted, run.Order.Kind == FarmOrderKind.Plant ? run.Order.Amount : run.Planted,
                    run.CropsPicked, run.HarvestedUnits) + faults;
            }
            if (!state.Granted)
            {
                // A revoked plot that still has entries reports how many remain.
                return (state.Plants.Count > 0
                    ? F("farm.status.closed", state.Plants.Count)
                    : F("farm.status.none")) + faults;
            }
            // Every non-sapling entry counts as grown; 24 is passed as a fixed format argument
            // next to the entry count.
            int saplings = state.Plants.Count(p => p.Phase == FarmPhase.Sapling);
            int grown = state.Plants.Count - saplings;
            string text = F("farm.status.idle", state.Radius.ToString("0.#", CultureInfo.InvariantCulture),
                state.Plants.Count, 24, saplings, grown, state.TotalPlanted,
                state.TotalHarvested, T(state.AllowForeign ? "farm.yes" : "farm.no"),
                faults);
            text += ManagementStatus();
            return lastSummary.Length == 0 ? text : text + F("farm.status.last", lastSummary);
        }

        private void StartRun(FarmOrder order)
        {
            // The start time goes into the FarmRun; Update asks run.Expired with the current time
            // every frame.
            run = new FarmRun(order, Time.timeAsDouble);
            // The command counter is captured now, and any later change to it interrupts the run.
            runNonce = view.GetZDO().GetLong("lc_last_command", 0);
            navigationReset = true;
            lastTarget = new Vector3(float.NaN, 0, 0);
        }

        private bool Interrupted()
        {
            // The first matching reason wins, in this order, so death outranks ownership. A ledger
            // that is merely faulted does not interrupt.
            string why = body.IsDead() ? "dead"
                : !view.IsValid() || !view.IsOwner() ? "not the owner"
                : view.GetZDO().GetLong("lc_last_command", 0) != runNonce ? "a new command (nonce)"
                : !ModeAllowsOrder(body.Mode) ? "mode " + body.Mode
                : state == null ? "no state"
                : !state.Granted ? "the farm grant is gone"
                : state.Commander != body.Commander ? "commander changed"
                : "";
            // Diagnostics get a record only when the reason changes, so a lasting cause is logged
            // once rather than every tick.
            if (why.Length > 0 && why != lastInterruptWhy)
            {
                lastInterruptWhy = why;
                CompanionDiagnostics.Record(body, "farm-interrupted", why);
            }
            if (why.Length == 0) { lastInterruptWhy = ""; }
            return why.Length != 0;
        }

        private void FinishRun(FarmOutcome forced, FarmRefusal reason)
        {
            // run is cleared before any callback, so Active is false during those callbacks and a
            // nested or repeated FinishRun returns at once.
            FarmRun finished = run;
            run = null;
            if (finished == null)
            {
                return;
            }
            // Management bookkeeping and the pick and soil abandonment run before the run's result
            // is read.
            ManagementFinished(finished);
            navigationReset = true;
            ((IFarmWorld)this).AbandonPick();
            ((IFarmWorld)this).AbandonSoil();
            // The forced outcome and reason apply only to a run that had not finished itself; a
            // run that did finish keeps its own result.
            if (!finished.Finished)
            {
                finished.Outcome = forced;
                finished.Reason = reason;
            }
            // The full run record goes to diagnostics.
            CompanionDiagnostics.Record(body, "farm-run",
                "finished: kind=" + finished.Order.Kind + "; outcome=" + finished.Outcome
                + "; reason=" + finished.Reason
                + "; planted=" + finished.Planted + "; picked=" + finished.CropsPicked
                + "; units=" + finished.HarvestedUnits
                + "; forced=" + forced + "/" + reason
                + "; cause=" + (finishCause.Length > 0 ? finishCause : "the run ended itself")
                + "; body ready=" + body.StateReady + " persistence="
                + body.PersistenceError + " survival=" + body.Survival.Failed);
            finishCause = "";
            // Seeds left are counted for the run's seed definition; a run without one reports 0.
            int seedLeft = finished.Seed == null ? 0 : CountSeed(finished.Seed.Seed);
            lastSummary = FarmTexts.Summary(finished, seedLeft, T);
            // after tool work, the usual gear goes back on
            if (finished.Order.Kind == FarmOrderKind.Plant && finished.Attempts > 0
                || finished.Replanted + finished.ReplantMissed > 0)
            {
                // Reached after a plant run with attempts, or after any run that replanted or
                // missed a replant, because && binds tighter than ||. EquipAvailable is called
                // only for a living, locally controlled body.
                if (!body.IsDead() && body.CanControlLocally())
                {
                    body.EquipAvailable();
                }
            }
            // The first match wins: complete, tool, capacity, path, then progress. Example: an
            // aborted run with reason NoPath and two plants gives NoPath, not Finished, while an
            // interrupted run with progress gives Finished.
            ActivityHintKind hint = finished.Outcome == FarmOutcome.Complete
                ? ActivityHintKind.Finished
                : finished.Reason == FarmRefusal.NoTool || finished.Reason == FarmRefusal.ToolWorn
                    ? ActivityHintKind.NoTool
                    : finished.Reason == FarmRefusal.Capacity
                        ? ActivityHintKind.CapacityRefused
                        : finished.Reason == FarmRefusal.NoPath
                            ? ActivityHintKind.NoPath
                            : finished.Progress > 0 ? ActivityHintKind.Finished : ActivityHintKind.NothingFound;
            CompanionStatusReporter.Note(this, hint, lastSummary);

            // Only runs that made progress create a memory event; its id is a fresh GUID and its
            // text is cut to 180 characters.
            if (finished.Progress > 0)
            {
                string text = F("farm.memory", lastSummary);
                memory.Add(new MemoryItem
                {
                    Id = "farm:" + Guid.NewGuid().ToString("N"),
                    Text = text.Length <= 180 ? text : text.Substring(0, 180)
                });
            }
        }

        // --- Drive loop ---------------------------------------------------

        // Called from RefreshBehavior between action loops; false leaves the
        // body to ordinary Follow/Stay/Guard/Collect based on its mode.
        internal bool Drive(float dt, SurvivalNeeds needs, out Vector3 destination, out float stopDistance,
            out string status, out bool moves)
        {
            // The defaults mean staying in place with a 1.5 m stop distance and no movement, and
            // they are returned on every path that does not override them.
            destination = transform.position;
            stopDistance = 1.5f;
            status = "";
            moves = false;
            if (run == null || !EnsureState() || state == null)
            {
                return false;
            }
            // The step handed to the seed errand is clamped: a tick of zero or less, or longer
            // than one second, becomes 0.05 s. So dt 2.0 drives the economy with 0.05.
            supplyDt = dt > 0f && dt <= 1f ? dt : 0.05f;

            // Danger is recomputed before the run ticks, so Npc and WorkWindow answer with this
            // tick's value.
            runDanger = needs.UnsafeEnvironment || needs.RequiresRecovery || body.InAttack() || body.IsSwimming();
            // Interrupted is passed in rather than acted on here; the run decides and reports
            // Finish, which Drive then turns into an abort.
            FarmCommand command = run.Next(new FarmTick
            {
                Now = Time.timeAsDouble,
                Npc = P(transform.position),
                Interrupted = Interrupted()
            }, this);

            // Outside the work window the window's own text labels the status; inside it the phase
            // name does.
            string phase = run.Window != FarmWindow.Work ? T(FarmSchedule.Key(run.Window))
                : T(run.Returning ? "farm.phase.returning" : run.Order.Kind == FarmOrderKind.Plant ? "farm.phase.planting" : "farm.phase.harvesting");
            switch (command.Kind)
            {
                case FarmCommandKind.Move:
                    // The target is dropped to terrain height. Navigation is reset only when the
                    // target moved more than 0.2 m, so small corrections do not restart the path.
                    destination = MoveTarget(command.Point);
                    stopDistance = command.Stop;
                    moves = true;
                    if (float.IsNaN(lastTarget.x) || Vector3.Distance(lastTarget, destination) > 0.2f)
                    {
                        navigationReset = true;
                        lastTarget = destination;
                    }
                    status = phase + ": " + F("farm.status.progress", run.Planted, run.CropsPicked, run.HarvestedUnits);
                    return true;
                // Finish is always passed on as an aborted interruption, but FinishRun keeps the
                // run's own outcome when it finished itself.
                case FarmCommandKind.Finish:
                    finishCause = "the AI tick: " + (lastInterruptWhy.Length > 0 ? lastInterruptWhy : "the run reported its end");
                    FinishRun(FarmOutcome.Aborted, FarmRefusal.Interrupted);
                    return false;
            }
            // Any other command keeps the body at its own position with the progress status, while
            // Drive still claims control.
            status = phase + ": " + F("farm.status.progress", run.Planted, run.CropsPicked, run.HarvestedUnits);
            return true;
        }

        private static Vector3 MoveTarget(FarmPoint point)
        {
            // ground height, not NavMesh
            Vector3 where = V(point);
            float ground;
            // Terrain height replaces the stored y when the zone can answer; otherwise the
            // recorded y stays.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(where, out ground))
            {
                where.y = ground;
            }
            return where;
        }

        internal bool TakeNavigationReset()
        {
            // Read-and-clear, so each reset request is delivered to the caller once.
            bool reset = navigationReset;
            navigationReset = false;
            return reset;
        }

        // --- Owner-side per-frame surveillance ----------------------------

        private void Update()
        {
            // A peer without ownership drops every cached run and record without writing anything,
            // so the next owner starts from the ZDO.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                ForgetManagementRuntime();
                return;
            }
            if (body == null || body.IsDead() || !body.StateReady || body.PersistenceError || body.Survival.Failed)
            {
                // An unusable body ends the run and cancels seed errands, picks, soil work and
                // farm site builds, while ownership still lets those cancellations be written.
                StopManagementRuntime("the body is not usable: dead=" + (body != null && body.IsDead())
                    + " ready=" + (body != null && body.StateReady));
                return;
            }
            if (!EnsureState() || state == null)
            {
                return;
            }
            // The management record stays loaded whenever management is on, a record was loaded
            // before, or one exists in the ZDO, but only while the ledger's commander is the
            // body's non-zero commander.
            if (FarmSettings.ManagementEnabled || managementRecord != null
                || view.GetZDO().GetByteArray("lc_farm_management_v1") != null)
            {
                if (state.Commander == body.Commander && body.Commander != 0)
                {
                    EnsureManagement();
                    // A seed errand with no run, or with seed supply switched off, is cancelled on
                    // every frame it persists.
                    if (run == null || !FarmSettings.SeedSupply) { CancelSeedSupply(); }
                }
            }
            // Orders created while the management switches were on are aborted once the switches
            // go off.
            if (run != null && !FarmSettings.ManagementEnabled && FarmRules.NeedsManagementSwitches(run.Order))
            {
                finishCause = "the management switches are off for an order that needs them";
                FinishRun(FarmOutcome.Aborted, FarmRefusal.Interrupted);
            }
            if (run != null)
            {
                // a new command, a left mode or death ends the run immediately
                if (Interrupted() || run.Finished)
                {
                    // An interruption or a run that finished itself is ended here even when Drive
                    // does not tick.
                    finishCause = "Update: " + (lastInterruptWhy.Length > 0 ? lastInterruptWhy : "the run was already finished");
                    FinishRun(FarmOutcome.Aborted, FarmRefusal.Interrupted);
                }
            }
            // FinishRun leaves run null, so this check only sees a run that survived the
            // interruption test above.
            if (run != null && run.Expired(Time.timeAsDouble))
            {
                FinishRun(FarmOutcome.TimedOut, FarmRefusal.Timeout);
            }
            // Every 1.5 s the pending intent is tried first. Registry reconciliation waits until
            // the intent has been resolved once in this ownership period, and can then run in the
            // same pass.
            if (Time.time >= nextReconcile)
            {
                nextReconcile = Time.time + 1.5f;
                if (!pendingChecked) { ReconcilePending(); }
                if (pendingChecked) { ReconcileRegistry(); }
            }
            // One memory event is offered per second. Attempts lives on the queued object, so the
            // event is dropped on its 31st failure, about half a minute later.
            if (memory.Count > 0 && Time.time >= memoryRetry)
            {
                memoryRetry = Time.time + 1f;
                CompanionDialogue dialogue = GetComponent<CompanionDialogue>();
                MemoryItem item = memory[0];
                if (dialogue != null && dialogue.EnsureVerifiedGameEvent(item.Id,
                    MemoryGameEvent.WorkCompleted, body.Commander, item.Text))
                {
                    memory.RemoveAt(0);
                }
                else if (++item.Attempts > 30)
                {
                    memory.RemoveAt(0);
                }
            }
        }

        // --- Status reports -----------------------------------------------

        internal FarmLossLog Losses { get { return lossLog; } }

        private static string CropName(string sapling)
        {
            // Uses the seed's localized name when the catalog knows the sapling; otherwise the
            // family derived from the sapling name.
            FarmSeedDef def = FarmCatalog.Find(sapling);
            return def != null ? Name(def.Seed) : FarmCrops.FamilyOf(sapling);
        }

        // One row per registered plant; the garden ZDO is canonical.
        internal List<FarmPlantView> PlantViews()
        {
            // One row per ledger entry, even when a lookup fails; a failed lookup leaves the row
            // with no stall.
            List<FarmPlantView> views = new List<FarmPlantView>();
            if (state == null) { return views; }
            foreach (FarmPlantEntry entry in state.Plants)
            {
                FarmPlantView view = new FarmPlantView { Sapling = entry.Sapling, Phase = entry.Phase };
                try
                {
                    FarmSeedDef def = FarmCatalog.Find(entry.Sapling);
                    if (def != null)
                    {
                        view.GrowMin = def.GrowTimeMin;
                        view.GrowMax = def.GrowTimeMax;
                    }
                    // The age comes from the sapling's ZDO plant time, and is -1 for grown entries
                    // or when the time is unknown.
                    view.AgeSeconds = AgeOf(entry);
                    if (entry.Phase == FarmPhase.Grown)
                    {
                        // Grown rows read ripeness from the live pickable, so a crop that is not
                        // instantiated reads as not ripe.
                        view.Ripe = IsRipe(PickableOf(entry.ZdoUser, entry.ZdoId));
                    }
                    else
                    {
                        // Sapling rows look for the live Plant at the recorded spot and turn its
                        // status text into a stall kind.
                        Plant plant = PlantAt(entry.Point, entry.Sapling);
                        if (plant != null) { view.Stall = FarmReadiness.StallOf(plant.GetStatus().ToString()); }
                    }
                }
                catch (Exception)
                {
                    view.Stall = FarmStall.None;
                }
                views.Add(view);
            }
            return views;
        }

        private static float AgeOf(FarmPlantEntry entry)
        {
            // Only saplings have an age; grown entries and an absent network layer give -1.
            if (entry.Phase != FarmPhase.Sapling || ZDOMan.instance == null || ZNet.instance == null) { return -1f; }
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(entry.ZdoUser, entry.ZdoId));
            long planted = zdo != null ? zdo.GetLong(ZDOVars.s_plantTime, 0L) : 0L;
            // The plant time is stored as DateTime ticks and compared with server time, so a
            // sapling planted ten minutes ago reports 600. A zero or absent value gives -1.
            return planted > 0 ? (float)(ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds : -1f;
        }

        internal string ManagementStatus()
        {
            if (state == null) { return ""; }
            // The text is rebuilt at most every 2 s of unscaled time; in between the cached text
            // is returned, so status polling does not rescan every plant.
            if (Time.unscaledTime - managementAt < 2f) { return managementText; }
            managementAt = Time.unscaledTime;
            List<FarmPlantView> views = PlantViews();
            string text = views.Count == 0 ? ""
                : FarmReport.Text(FarmReport.Build(views), T, CropName);
            // The loss log appends its lines for the plot centre, with side names from the status
            // table.
            text += lossLog.Text(state.Center, T, side => T(FarmStatusTexts.SideKey(side)), false);
            return managementText = text + ScheduleAdvice();
        }

        internal string RipeEtaText()
        {
            return state == null ? "" : FarmReport.EtaText(FarmReport.Build(PlantViews()), T);
        }

        // The weather and the night are modelled; a cause the game does not
        // expose stays absent.
        private string ScheduleAdvice()
        {
            try
            {
                // Night, wet weather and unsafe surroundings decide the schedule. A decision
                // without a key adds nothing, and any exception yields an empty string.
                string key = FarmSchedule.Key(FarmSchedule.Decide(EnvMan.IsNight(), CompanionWeather.Wet(EnvMan.IsWet()),
                    body.Survival.Needs.UnsafeEnvironment));
                return key.Length == 0 ? "" : T(key);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private void RecordLoss(FarmPlantEntry entry)
        {
            // The positions of every living, untamed character that is neither a player, a
            // companion nor in the players' faction become sightings. An exception partway through
            // keeps the sightings gathered so far.
            List<FarmCreatureSighting> sightings = new List<FarmCreatureSighting>();
            try
            {
                foreach (Character beast in Character.GetAllCharacters())
                {
                    if (beast == null || beast.IsDead() || beast.IsPlayer() || beast.IsTamed() || beast is CompanionHumanoid
                        || beast.GetFaction() == Character.Faction.Players)
                    {
                        continue;
                    }
                    Vector3 where = beast.transform.position;
                    string name = Localization.instance != null ? Localization.instance.Localize(beast.m_name) : beast.m_name;
                    sightings.Add(new FarmCreatureSighting(name, where.x, where.z, true));
                }
            }
            catch (Exception)
            {
            }
            // The loss is classified from its time, spot, sapling and the sightings, then
            // recorded.
            lossLog.Record(FarmLossLog.Classify(Time.timeAsDouble, entry.Point, entry.Sapling, sightings));
        }

        // --- World queries ------------------------------------------------

        private void ForgetManagementRuntime()
        {
            // Drops caches only and writes nothing. Setting wasOwner to false makes the next
            // EnsureState as owner reset the remaining flags.
            run = null;
            wasOwner = false;
            stateLoaded = false;
            state = null;
            pendingChecked = false;
            managementLoaded = false;
            managementRecord = null;
            soilRequested = false;
            navigationReset = true;
        }

        private void StopManagementRuntime(string cause = "the component was disabled or destroyed")
        {
            // Without ownership nothing in the world can be written, so only the caches are
            // dropped.
            if (!Owned)
            {
                ForgetManagementRuntime();
                return;
            }
            // With ownership the run ends first, then the seed errand, pick, soil work and farm
            // site build are cancelled.
            if (run != null)
            {
                finishCause = cause;
                FinishRun(FarmOutcome.Aborted, FarmRefusal.Interrupted);
            }
            CancelSeedSupply();
            ((IFarmWorld)this).AbandonPick();
            ((IFarmWorld)this).AbandonSoil();
            CancelFarmSite();
        }

        private void OnDisable()
        {
            // Disabling or destroying the component ends work in the same way as an unusable body
            // does.
            StopManagementRuntime("the component was disabled or destroyed");
        }

        private void OnDestroy()
        {
            StopManagementRuntime("the component was disabled or destroyed");
        }

        // Soil work is delegated to the registered preparer; a failure is a
        // blocked step, never an exception.
        FarmSoilProgress IFarmWorld.PrepareSoil(FarmSoilRequest request)
        {
            // Without a registered preparer, soil work is reported as unavailable.
            IFarmSoilPreparer preparer = SoilPreparer;
            if (preparer == null)
            {
                return FarmSoilProgress.Unavailable();
            }
            // Marking the request lets AbandonSoil cancel it later; SoilCaller exposes this
            // companion only for the duration of the call.
            soilRequested = true;
            SoilCaller = this;
            try
            {
                return preparer.PrepareSoil(request);
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "farm-soil-failed", exception.GetType().Name + ": " + exception.Message);
                return FarmSoilProgress.Blocked(FarmRefusal.NotReady, "the soil preparer failed: " + exception.GetType().Name, 0, 0);
            }
            finally
            {
                SoilCaller = null;
            }
        }

        void IFarmWorld.AbandonSoil()
        {
            // There is nothing to cancel unless PrepareSoil was called since the last abandon;
            // exceptions from the preparer are swallowed.
            if (!soilRequested)
            {
                return;
            }
            soilRequested = false;
            SoilCaller = this;
            try
            {
                SoilPreparer?.CancelSoil();
            }
            catch (Exception)
            {
            }
            finally
            {
                SoilCaller = null;
            }
        }

        FarmState IFarmWorld.State
        {
            // Before the ledger loads, callers get a shared, default-constructed ledger instead of
            // null.
            get { return state ?? EmptyState; }
        }

        private static readonly FarmState EmptyState = new FarmState();

        FarmNpcFacts IFarmWorld.Npc()
        {
            // The last flag is true only with ownership, a ready body with no persistence or
            // survival failure, and a loaded ledger that has not failed.
            return new FarmNpcFacts(P(transform.position), body.IsDead(), runDanger, body.InventoryMutationLocked,
                Owned && body.StateReady && !body.PersistenceError && !body.Survival.Failed && state != null && !stateFailed);
        }

        internal int CountSeed(string prefab)
        {
            // Sums every non-quest stack of the prefab, so stacks of 3 and 7 give 10. StepPick
            // also uses it to count harvested items.
            Inventory inv = body.GetInventory();
            int count = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!item.m_shared.m_questItem && EconomyInventory.Prefab(item) == prefab)
                {
                    count += item.m_stack;
                }
            }
            return count;
        }

        // One stack to plant from; none mutated here.
        private ItemDrop.ItemData FindSeed(string prefab)
        {
            // Returns the first non-quest stack of the prefab with at least one unit; PlaceNative
            // removes one unit from exactly this stack.
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_questItem || item.m_stack < 1 || EconomyInventory.Prefab(item) != prefab)
                {
                    continue;
                }
                return item;
            }
            return null;
        }

        private static Piece PieceOf(FarmSeedDef def)
        {
            // The sapling's Piece component comes from its network prefab; the result is null when
            // ZNetScene or the prefab is absent.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.Sapling) : null;
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }

        // Accepted pieces, or the player's own known recipe.
        private static bool Known(FarmSeedDef def)
        {
            Player player = Player.m_localPlayer;
            Piece piece = PieceOf(def);
            // Global knowledge of every piece settles the question first. Otherwise the local
            // player must know the recipe, and a null piece can pass only through the first test.
            if (CompanionKnowledge.KnowsEveryPiece(piece))
            {
                return true;
            }
            return player != null && piece != null && player.HaveRequirements(piece, Player.RequirementMode.IsKnown);
        }

        internal List<FarmSeedStock> ObservedStocks()
        {
            List<FarmSeedStock> stocks = new List<FarmSeedStock>();
            FarmCatalog.Snapshot snapshot = FarmCatalog.Current();
            if (snapshot == null)
            {
                return stocks;
            }
            foreach (FarmSeedDef def in snapshot.Defs)
            {
                int count = CountSeed(def.Seed);
                // Only seeds with at least one unit and a known recipe become stocks, each
                // carrying its whole carried total.
                if (count >= 1 && Known(def))
                {
                    stocks.Add(new FarmSeedStock(def, count));
                }
            }
            return stocks;
        }

        IReadOnlyList<FarmSeedStock> IFarmWorld.Stocks()
        {
            return ObservedStocks();
        }

        // A tool is selected, not assumed: the first held piece table that
        // offers the accepted sapling decides; worn is a separate finding.
        private ItemDrop.ItemData FindTool(FarmSeedDef def, Piece piece, out bool worn)
        {
            worn = false;
            foreach (ItemDrop.ItemData item in body.GetInventory().GetAllItems())
            {
                // Only items of the definition's tool prefab whose piece table lists the sapling
                // by name qualify.
                if (item.m_shared.m_questItem || EconomyInventory.Prefab(item) != def.Tool)
                {
                    continue;
                }
                PieceTable table = item.m_shared.m_buildPieces;
                if (table == null || table.m_pieces == null)
                {
                    continue;
                }
                if (!table.m_pieces.Any(p => p != null && p.name == def.Sapling))
                {
                    continue;
                }
                // One use costs at least 0.01 durability. With drain 1 and a durability rate of 1,
                // a copy with 0.5 left is worn, and the search moves on to any other copy.
                float cost = Math.Max(0.01f, item.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
                if (item.m_shared.m_useDurability && item.m_durability < cost)
                {
                    worn = true;
                    continue;
                }
                return item;
            }
            return null;
        }

        FarmToolState IFarmWorld.Tool(FarmSeedDef def)
        {
            Piece piece = PieceOf(def);
            if (piece == null)
            {
                // A sapling prefab without a Piece cannot be placed at all, so it reads as
                // Missing.
                return FarmToolState.Missing;
            }
            bool worn;
            return FindTool(def, piece, out worn) != null ? FarmToolState.Ready
                : worn ? FarmToolState.Worn : FarmToolState.Missing;
        }

        private static bool GroundAt(FarmPoint point, out Vector3 position)
        {
            position = V(point);
            float height;
            // Non-finite points and unloaded zones are rejected before the ground query; on
            // success y becomes the terrain height.
            if (!point.Finite || ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(position)
                || !ZoneSystem.instance.GetGroundHeight(position, out height))
            {
                return false;
            }
            position.y = height;
            return true;
        }

        private static bool HaveGrowSpace(FarmSeedDef def, Vector3 position)
        {
            if (spaceMask == 0)
            {
                spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }
            // The search radius is the crop's grow radius, at least 5 cm, so a grow radius of 0.5
            // searches 0.5 m.
            int hits = Physics.OverlapSphereNonAlloc(position, Mathf.Max(0.05f, def.GrowRadius),
                SpaceBuffer, spaceMask);
            if (hits >= SpaceBuffer.Length)
            {
                return false; // too dense to measure exactly — caution
            }
            bool clear = true;
            for (int i = 0; i < hits; i++)
            {
                Collider hit = SpaceBuffer[i];
                SpaceBuffer[i] = null;
                if (hit == null) { continue; }
                Plant crowded = hit.GetComponent<Plant>();
                // An unhealthy plant in range does not block; every other collider, and every
                // healthy plant, does.
                if (crowded == null || crowded.GetStatus() == Plant.Status.Healthy)
                {
                    clear = false; // a foreign solid or a healthy plant
                }
            }
            return clear;
        }

        private FarmSpotFacts Measure(FarmSeedDef def, FarmPoint point, bool free = false)
        {
            FarmSpotFacts facts = new FarmSpotFacts();
            Vector3 position;
            if (!GroundAt(point, out position))
            {
                // With no ground height, the facts keep every field at its default, Ground
                // included.
                return facts;
            }
            facts.Ground = true;
            // Free placements skip the plot test by declaring the spot to be in the plot.
            facts.InPlot = free || (state != null && state.InPlot(point));
            // NoBuild covers both no-build locations and interiors.
            facts.NoBuild = Location.IsInsideNoBuildLocation(position) || Character.InInterior(position);
            // Ward is set when the private-area check denies access at the spot.
            facts.Ward = !PrivateArea.CheckAccess(position, 0f, false, false);
            Heightmap cell = Heightmap.FindHeightmap(position);
            // The biome comes from the heightmap cell when one covers the spot, otherwise from the
            // global biome lookup.
            facts.Biome = (int)(cell != null ? cell.GetBiome(position, 0.02f, false) : Heightmap.FindBiome(position));
            facts.Cultivated = cell != null && cell.IsCultivated(position);
            // Water counts as present when any liquid surface lies higher than 5 cm below the
            // ground.
            facts.Water = global::Floating.GetLiquidLevel(position, 0f, LiquidType.All) > position.y - 0.05f;
            if (roofMask == 0)
            {
                roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            }
            // Any hit straight up within 100 m on the default, static or piece layers marks a
            // roof.
            facts.Roof = Physics.Raycast(position + Vector3.up * 0.05f, Vector3.up,
                100f, roofMask);
            facts.Space = HaveGrowSpace(def, position);
            if (def.NotOnTilting)
            {
                // Only definitions flagged NotOnTilting are slope-tested, and a normal y below 0.8
                // marks the spot tilted.
                facts.Tilted = SlopeNormalY(position) < 0.8f;
            }
            // Any living character within 0.9 m on the ground plane blocks the spot, the companion
            // and players included; comparing squares avoids a root.
            foreach (Character who in Character.GetAllCharacters())
            {
                if (who == null || who.IsDead()) { continue; }
                float dx = who.transform.position.x - position.x;
                float dz = who.transform.position.z - position.z;
                if (dx * dx + dz * dz < 0.81f) // 0.9 m
                {
                    facts.Blocked = true;
                    break;
                }
            }
            return facts;
        }

        // Steepness from four ground samples (half a metre): 1 flat, near 0 a
        // wall.
        private static float SlopeNormalY(Vector3 position)
        {
            if (ZoneSystem.instance == null)
            {
                return 0f;
            }
            float px;
            float mx;
            float pz;
            float mz;
            // A failed sample returns 0, which the 0.8 test in Measure reads as tilted.
            if (!ZoneSystem.instance.GetGroundHeight(position + new Vector3(0.5f, 0f, 0f), out px)
                || !ZoneSystem.instance.GetGroundHeight(position + new Vector3(-0.5f, 0f, 0f), out mx)
                || !ZoneSystem.instance.GetGroundHeight(position + new Vector3(0f, 0f, 0.5f), out pz)
                || !ZoneSystem.instance.GetGroundHeight(position + new Vector3(0f, 0f, -0.5f), out mz))
            {
                return 0f;
            }
            float dx = px - mx;
            float dz = pz - mz;
            // The samples span one metre per axis, so dx and dz are rises per metre and the result
            // is the y of the unit normal. A 0.5 m rise across x gives 1/sqrt(1.25), about 0.89; a
            // 0.75 m rise gives exactly 0.8, still not below the threshold.
            return 1f / Mathf.Sqrt(1f + dx * dx + dz * dz);
        }

        FarmSpotFacts IFarmWorld.Probe(FarmSeedDef def, FarmPoint point)
        {
            return Measure(def, point);
        }

        private bool CanSee(Vector3 target)
        {
            if (sightMask == 0)
            {
                sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            }
            RaycastHit hit;
            // Sight runs from the body's centre to 0.4 m above the target, ignoring triggers; no
            // hit means the target is visible.
            if (!Physics.Linecast(body.GetCenterPoint(), target + Vector3.up * 0.4f, out hit, sightMask, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            // A hit on any plant or pickable counts as seen, so the target itself or a
            // neighbouring crop does not block the view.
            return hit.collider.GetComponentInParent<Plant>() != null || hit.collider.GetComponentInParent<Pickable>() != null;
        }

        // Cultivated/sampled over the loaded grid inside the allotment — the
        // reading the grant reports so the owner sees the tilled share, not
        // only a radius.
        private void CountSoil(out int cultivated, out int sampled)
        {
            cultivated = 0;
            sampled = 0;
            if (state == null || ZoneSystem.instance == null)
            {
                return;
            }
            // Samples lie on a 1.5 m grid clipped to the circle. Radius 6 gives four steps each
            // way, 81 grid points, of which 49 lie within 6 m; points without a loaded zone or
            // ground are not counted.
            float pitch = 1.5f;
            int steps = (int)Math.Floor(state.Radius / pitch);
            for (int x = -steps; x <= steps; x++)
            {
                for (int z = -steps; z <= steps; z++)
                {
                    FarmPoint cell = new FarmPoint(state.CX + x * pitch, state.CY, state.CZ + z * pitch);
                    // Grid points beyond the radius are skipped, so only the circle is sampled.
                    if (cell.Flat(state.Center) > state.Radius)
                    {
                        continue;
                    }
                    Vector3 position;
                    if (!GroundAt(cell, out position))
                    {
                        continue;
                    }
                    sampled++;
                    Heightmap map = Heightmap.FindHeightmap(position);
                    if (map != null && map.IsCultivated(position))
                    {
                        cultivated++;
                    }
                }
            }
        }

        private Plant PlantAt(FarmPoint point, string sapling)
        {
            // All layers, triggers included, are searched within 0.6 m of a point 0.2 m above the
            // spot. Only a Plant of the exact sapling prefab within 0.35 m on the ground plane
            // counts, and the nearest one wins.
            int hits = Physics.OverlapSphereNonAlloc(V(point) + Vector3.up * 0.2f,
                0.6f, SeekBuffer, ~0, QueryTriggerInteraction.Collide);
            Plant best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                Collider hit = SeekBuffer[i];
                SeekBuffer[i] = null;
                Plant plant = hit != null ? hit.GetComponentInParent<Plant>() : null;
                if (plant == null || Utils.GetPrefabName(plant.gameObject) != sapling)
                {
                    continue;
                }
                float distance = point.Flat(P(plant.transform.position));
                if (distance <= 0.35f && distance < bestDistance)
                {
                    best = plant;
                    bestDistance = distance;
                }
            }
            return best;
        }

        // The nearest known grown crop at a point.
        private Pickable PickableAt(FarmPoint point, FarmCatalog.Snapshot snapshot)
        {
            // Works like PlantAt with a 0.7 m search, accepting any pickable whose prefab is a
            // known grown name.
            int hits = Physics.OverlapSphereNonAlloc(V(point) + Vector3.up * 0.2f,
                0.7f, SeekBuffer, ~0, QueryTriggerInteraction.Collide);
            Pickable best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                Collider hit = SeekBuffer[i];
                SeekBuffer[i] = null;
                Pickable pickable = hit != null ? hit.GetComponentInParent<Pickable>() : null;
                if (pickable == null || !snapshot.GrownNames.Contains(Utils.GetPrefabName(pickable.gameObject)))
                {
                    continue;
                }
                float distance = point.Flat(P(pickable.transform.position));
                if (distance <= 0.35f && distance < bestDistance)
                {
                    best = pickable;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private static Pickable PickableOf(long user, uint id)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            // Only an instantiated object is found, so an entry in an unloaded zone yields null.
            GameObject instance = ZNetScene.instance.FindInstance(new ZDOID(user, id));
            return instance != null ? instance.GetComponent<Pickable>() : null;
        }

        private static bool IsRipe(Pickable p)
        {
            // Ripe means enabled and active, pickable by the game, and not yet picked.
            return p != null && p.enabled && p.gameObject.activeInHierarchy
                && p.GetEnabled() && p.CanBePicked() && !p.GetPicked();
        }

        private static string CropId(Pickable p)
        {
            ZNetView view = p.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // Grown ids take the form g:user:id; without a ZDO the id is empty, and callers skip
            // the crop.
            return zdo != null ? "g:" + zdo.m_uid.UserID + ":" + zdo.m_uid.ID : "";
        }

        private static bool TryParseCropId(string id, out long user, out uint number)
        {
            user = 0;
            number = 0;
            string[] parts = id.Split(':');
            // Exactly three parts with a g prefix parse. The s-prefixed sapling ids built in Crops
            // fail here, so BeginPick refuses them.
            return parts.Length == 3 && parts[0] == "g"
                && long.TryParse(parts[1], out user) && uint.TryParse(parts[2], out number);
        }

        IReadOnlyList<FarmCropView> IFarmWorld.Crops()
        {
            List<FarmCropView> crops = new List<FarmCropView>();
            if (state == null || !state.Granted)
            {
                return crops;
            }
            FarmCatalog.Snapshot snapshot = FarmCatalog.Current();
            if (snapshot == null) { return crops; }

            // registered plants first: the ticket and proof were recorded at plant time
            foreach (FarmPlantEntry entry in state.Plants)
            {
                // Saplings are listed by their recorded id and spot, and are never ripe.
                if (entry.Phase == FarmPhase.Sapling)
                {
                    crops.Add(new FarmCropView { Id = "s:" + entry.ZdoUser + ":" + entry.ZdoId, Point = entry.Point, Ripe = false, Registered = true, Sapling = entry.Sapling });
                    continue;
                }
                // Grown entries whose crop is not instantiated, or is no longer a known grown
                // prefab, are left out of the list but stay in the ledger.
                Pickable p = PickableOf(entry.ZdoUser, entry.ZdoId);
                if (p == null)
                {
                    continue;
                }
                string id = CropId(p);
                if (id.Length == 0 || !snapshot.GrownNames.Contains(Utils.GetPrefabName(p.gameObject)))
                {
                    continue;
                }
                FarmPoint here = P(p.transform.position);
                // Ripeness passes through CropAllowed with the registered flag, the foreign
                // setting and current plot membership, so a registered crop outside the plot can
                // be listed as unripe.
                crops.Add(new FarmCropView { Id = id, Point = here, Registered = true, Sapling = entry.Sapling, Ripe = FarmRules.CropAllowed(true, state.AllowForeign, state.InPlot(here), IsRipe(p)) });
            }

            if (!state.AllowForeign)
            {
                return crops; // foreign remains unmarked and untouched
            }
            // foreign harvest: known grown pickables in the plot, never replanted
            int hits = Physics.OverlapSphereNonAlloc(V(state.Center) + Vector3.up * 0.5f,
                state.Radius + 1f, SeekBuffer, ~0, QueryTriggerInteraction.Collide);
            // The scan radius is the plot radius plus 1 m; several colliders of one pickable are
            // merged by instance id.
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < hits; i++)
            {
                Collider hit = SeekBuffer[i];
                SeekBuffer[i] = null;
                Pickable p = hit != null ? hit.GetComponentInParent<Pickable>() : null;
                if (p == null || !seen.Add(p.GetInstanceID()))
                {
                    continue;
                }
                if (!snapshot.GrownNames.Contains(Utils.GetPrefabName(p.gameObject)))
                {
                    continue;
                }
                FarmPoint here = P(p.transform.position);
                // Crops at a registered spot were handled above, and crops outside the plot are
                // skipped.
                if (state.Registered(here) || !state.InPlot(here))
                {
                    continue;
                }
                string id = CropId(p);
                // Foreign crops are added only while the whole list holds fewer than 64 rows.
                if (id.Length != 0 && crops.Count < 64)
                {
                    crops.Add(new FarmCropView { Id = id, Point = here, Registered = false, Ripe = FarmRules.CropAllowed(false, true, true, IsRipe(p)) });
                }
            }
            return crops;
        }

        // The inventory is saved and read back; only an identical record
        // counts as acknowledged.
        private bool InventoryAcknowledged()
        {
            // SaveState is called on the body and the stored inventory bytes are compared with a
            // fresh capture; a persistence error counts as not acknowledged.
            body.SaveState();
            byte[] saved = view.GetZDO().GetByteArray("lc_inventory_v1");
            return !body.PersistenceError && saved != null && EconomyRules.Same(saved, body.CaptureInventoryBytes());
        }

        private bool Fault(string reason)
        {
            // Marks the ledger faulted and tries to save, ignoring the save result. stateError is
            // set either way, and the method always returns false.
            if (state != null)
            {
                state.Faulted = true;
                SaveState();
            }
            stateError = reason;
            return false;
        }

        FarmPlaceResult IFarmWorld.Place(FarmSeedDef def, FarmPoint point)
        {
            return PlaceNative(def, point, false);
        }

        internal FarmPlaceResult PlaceFree(FarmSeedDef def, FarmPoint point)
        {
            // Free placement skips the plot test and the plant registry, leaving only the pending
            // intent and the seed accounting.
            return PlaceNative(def, point, true);
        }

        internal FarmRefusal ProbeFree(FarmSeedDef def, FarmPoint point, out bool transient)
        {
            FarmSpotFacts facts = Measure(def, point, true);
            FarmRefusal why = FarmRules.SpotRefusal(def, facts);
            // Transient is reported when the refusal is NoSpace although grow space was free and a
            // character was in the way, so waiting may clear it.
            transient = why == FarmRefusal.NoSpace && facts.Space && facts.Blocked;
            return why;
        }

        internal FarmRefusal TreeReadiness(FarmSeedDef def)
        {
            if (!EnsureState() || state == null || !Owned)
            {
                // Readiness is reported in a fixed order: ledger, fault, pending intent, recipe,
                // then tool. None is returned only when the tool is ready.
                return stateFailed ? FarmRefusal.Faulted : FarmRefusal.NotReady;
            }
            if (state.Faulted)
            {
                return FarmRefusal.Faulted;
            }
            if (state.Pending != null)
            {
                return FarmRefusal.NotReady;
            }
            if (!Known(def))
            {
                return FarmRefusal.SeedNotKnown;
            }
            switch (((IFarmWorld)this).Tool(def))
            {
                case FarmToolState.Worn:
                    return FarmRefusal.ToolWorn;
                case FarmToolState.Ready:
                    return FarmRefusal.None;
                default:
                    return FarmRefusal.NoTool;
            }
        }

        internal bool NearGardenPlot(Vector3 p, float margin)
        {
            // False without a granted plot; otherwise true when the Flat distance from the centre
            // is no greater than the radius plus the margin.
            return state != null && state.Granted && state.Center.Flat(new FarmPoint(p.x, p.y, p.z)) <= state.Radius + margin;
        }

        // The native sapling, exactly: Instantiate + the real Plant ctor in
        // one frame; intent before, confirmation after.
        private FarmPlaceResult PlaceNative(FarmSeedDef def, FarmPoint point, bool free)
        {
            // The checks before the intent is written change nothing in the ledger or the seed
            // count; only from the intent onward can a failure fault the garden.
            if (state == null || !Owned || !body.StateReady || body.PersistenceError || body.Survival.Failed
                || body.InventoryMutationLocked || state.Faulted || state.Pending != null)
            {
                return FarmPlaceResult.Refused(FarmRefusal.NotReady);
            }
            // The local player must be the living commander, since the piece is stamped with the
            // local platform user id below.
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.GetPlayerID() != body.Commander)
            {
                return FarmPlaceResult.Refused(FarmRefusal.NotReady);
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.Sapling) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            Plant plantComponent = prefab != null ? prefab.GetComponent<Plant>() : null;
            if (prefab == null || piece == null || plantComponent == null)
            {
                return FarmPlaceResult.Refused(FarmRefusal.UnknownSeed);
            }
            if (!CompanionKnowledge.PieceKnown(piece, player))
            {
                return FarmPlaceResult.Refused(FarmRefusal.SeedNotKnown);
            }
            bool worn;
            ItemDrop.ItemData tool = FindTool(def, piece, out worn);
            if (tool == null)
            {
                return FarmPlaceResult.Refused(worn ? FarmRefusal.ToolWorn : FarmRefusal.NoTool);
            }
            ItemDrop.ItemData seedStack = FindSeed(def.Seed);
            if (seedStack == null)
            {
                return FarmPlaceResult.Refused(FarmRefusal.NoSeeds);
            }
            Vector3 where;
            if (!GroundAt(point, out where))
            {
                return FarmPlaceResult.Refused(FarmRefusal.NoGround);
            }
            // The companion must stand within 3.2 m of the spot on the ground plane; anything
            // further is reported as NoPath.
            if (Vector3.Distance(new Vector3(transform.position.x, 0f, transform.position.z),
                new Vector3(where.x, 0f, where.z)) > 3.2f)
            {
                return FarmPlaceResult.Refused(FarmRefusal.NoPath);
            }
            // Spot rules are applied to fresh measurements, with the plot test waived for free
            // placement.
            FarmRefusal spot = FarmRules.SpotRefusal(def, Measure(def, point, free));
            if (spot != FarmRefusal.None)
            {
                return FarmPlaceResult.Refused(spot);
            }
            if (!CanSee(where))
            {
                return FarmPlaceResult.Refused(FarmRefusal.PlaceRefused);
            }
            // Tool in hand and a steady stance, before stamina and before the
            // seed debit.
            if (!body.HoldsOwnRightHandItem(tool) && (!body.EquipItem(tool) || !body.HoldsOwnRightHandItem(tool)))
            {
                return FarmPlaceResult.Refused(FarmRefusal.NoTool);
            }
            // Attacking, dodging, swimming or being off the ground refuses the placement as
            // Danger.
            if (body.InAttack() || body.InDodge() || body.IsSwimming() || !body.IsOnGround())
            {
                return FarmPlaceResult.Refused(FarmRefusal.Danger);
            }

            RawStaminaCost staminaCost;
            StaminaQuote staminaQuote;
            // The stamina cost is priced for the tool, quoted, and the quote is checked with 5f
            // before anything is spent; it is spent only after the sapling is registered.
            if (!NativeStaminaPricing.TryBuildRaw(body, tool, out staminaCost) || !body.TryStaminaQuote(staminaCost, out staminaQuote)
                || !body.HaveQuotedStamina(staminaQuote, 5f))
            {
                return FarmPlaceResult.Refused(FarmRefusal.NoStamina);
            }

            body.SetLookDir((where + Vector3.up * 0.3f) - body.m_eye.position);
            Inventory inv = body.GetInventory();
            // The seed count before the debit anchors every later check, and the chosen stack must
            // still be in the inventory.
            int before = CountSeed(def.Seed);
            if (before < 1 || !inv.GetAllItems().Contains(seedStack))
            {
                return FarmPlaceResult.Refused(FarmRefusal.NoSeeds);
            }
            // The rollback copy is taken before the sequence increments, so its TotalPlanted is
            // the pre-placement figure handed to the receipt.
            FarmState rollback = state.Copy();
            state.Sequence++;
            // The intent records the sapling, seed, count before and spot, and is saved before the
            // seed is removed, so an interruption after this point leaves a record that
            // ReconcilePending can resolve.
            state.Pending = new FarmPending
            {
                Sapling = def.Sapling,
                Seed = def.Seed,
                SeedBefore = before,
                X = where.x,
                Y = where.y,
                Z = where.z,
                Sequence = state.Sequence
            };
            if (!SaveState())
            {
                state = rollback;
                return FarmPlaceResult.Fault(FarmRefusal.NotReady);
            }

            // A one-unit clone of the stack is kept as the refund in case instantiation throws.
            ItemDrop.ItemData debited = seedStack.Clone();
            debited.m_stack = 1;
            // Example: 5 seeds before must become 4. If the count is still 5 nothing was debited,
            // so the intent is cleared and the spot refused; any other count faults the garden.
            if (!inv.RemoveItem(seedStack, 1) || CountSeed(def.Seed) != before - 1)
            {
                if (CountSeed(def.Seed) == before)
                {
                    state.Pending = null;
                    SaveState();
                    return FarmPlaceResult.Refused(FarmRefusal.PlaceRefused);
                }
                Fault("seed debit mismatch");
                return FarmPlaceResult.Fault(FarmRefusal.PlaceRefused);
            }
            // The debit must be persisted before the sapling exists.
            if (!InventoryAcknowledged())
            {
                Fault("inventory persistence after the seed debit was not acknowledged");
                return FarmPlaceResult.Fault(FarmRefusal.NotReady);
            }

            GameObject instance = null;
            ZNetView view = null;
            try
            {
                // The rotation is the sequence times 53 degrees, modulo 360; sequence 7 gives 371
                // mod 360, so 11 degrees.
                Quaternion rotation = Quaternion.Euler(0f, (float)(state.Sequence * 53 % 360), 0f);
                instance = Instantiate(prefab, where, rotation);
                Piece instantiated = instance.GetComponent<Piece>();
                view = instance.GetComponent<ZNetView>();
                // The fresh instance must have a Piece, a Plant and a valid view owned here;
                // otherwise the throw sends it down the refund path.
                if (instantiated == null || view == null || !view.IsValid() || !view.IsOwner()
                    || instance.GetComponent<Plant>() == null)
                {
                    throw new InvalidOperationException("Native sapling has no valid owned ZDO");
                }
                // The piece is credited to the commander with the local platform user id, and the
                // placement hooks run as they would for a built piece.
                instantiated.SetCreator(body.Commander, ((Splatform.IUser)Splatform.PlatformManager.DistributionPlatform.LocalUser).PlatformUserID);
                instance.GetComponent<WearNTear>()?.OnPlaced();
                foreach (IPlaced placed in instance.GetComponents<MonoBehaviour>().OfType<IPlaced>())
                {
                    placed.OnPlaced();
                }
                // The place effect is created at the spot with the body as source, and 50 noise is
                // added.
                piece.m_placeEffect.Create(where, rotation, instance.transform,
                    1f, -1, body.GetZDOID());
                body.AddNoise(50f);
            }
            catch (Exception)
            {
                // On any exception the instance is destroyed, the seed refunded and the intent
                // closed. Only a confirmed refund, a saved ledger and an acknowledged inventory
                // keep this a plain refusal; anything else faults the garden.
                if (instance != null)
                {
                    try { ZNetScene.instance.Destroy(instance); } catch (Exception) { }
                }
                bool refunded = inv.AddItem(debited) && CountSeed(def.Seed) == before;
                state.Pending = null;
                bool saved = SaveState();
                if (!refunded || !saved || !InventoryAcknowledged())
                {
                    Fault("seed refund after a failed placement was not confirmed");
                    return FarmPlaceResult.Fault(FarmRefusal.PlaceRefused);
                }
                return FarmPlaceResult.Refused(FarmRefusal.PlaceRefused);
            }

            // The registry entry carries the new sapling's ZDO id, which Crops, AgeOf and Observe
            // look up later.
            ZDOID made = view.GetZDO().m_uid;
            FarmPlantEntry entry = new FarmPlantEntry
            {
                ZdoUser = made.UserID,
                ZdoId = made.ID,
                Sapling = def.Sapling,
                Seed = def.Seed,
                X = where.x,
                Y = where.y,
                Z = where.z,
                Phase = FarmPhase.Sapling,
                Sequence = state.Sequence
            };
            // The intent closes before registration. Free placements need only the closing save,
            // while garden placements also need AddPlant to accept the entry.
            state.Pending = null;
            if (free)
            {
                if (!SaveState())
                {
                    Fault("planted but the intent was not closed");
                    return FarmPlaceResult.Fault(FarmRefusal.PlaceRefused);
                }
            }
            else if (!state.AddPlant(entry) || !SaveState())
            {
                Fault("planted but the registration was not acknowledged");
                return FarmPlaceResult.Fault(FarmRefusal.PlaceRefused);
            }
            // The quoted stamina is spent only now; a failure to spend just sets a status line,
            // and the placement stands.
            if (!body.TrySpendStaminaQuote(staminaQuote))
            {
                body.Status = PluginText.T("misc.the_sp_spending_for_planting_is_not_confirmed");
            }
            if (tool.m_shared.m_useDurability)
            {
                float cost = tool.m_shared.m_useDurabilityDrain;
                if (tool.m_shared.m_placementDurabilitySkill != Skills.SkillType.None)
                {
                    // Skill reduces the drain: drain 1, a maximum of 0.5 and a skill factor of 0.4
                    // give 0.8, which is then multiplied by the global durability rate and kept at
                    // or above 0.
                    cost *= 1f - tool.m_shared.m_placementDurabilityMax * body.GetSkillFactor(tool.m_shared.m_placementDurabilitySkill);
                }
                tool.m_durability = Math.Max(0f, tool.m_durability - Math.Max(0f, cost) * Game.m_durabilityRate);
            }
            // The body is saved again so the durability change is persisted.
            body.SaveState();
            // The receipt verifies the stored record as well as the actual
            // seed count; a placement the garden ledger refused is a fault.
            if (free)
            {
                // The free receipt needs exactly one seed spent and healthy ownership and
                // persistence. A mismatch is logged and returned as a fault result without marking
                // the garden faulted.
                bool acknowledged = before - CountSeed(def.Seed) == 1
                    && Owned && view.IsValid() && view.IsOwner() && !body.PersistenceError && !stateFailed;
                if (!acknowledged)
                {
                    CompanionDiagnostics.Record(body, "forestry", "placement receipt did not match: seeds "
                        + before + " -> " + CountSeed(def.Seed)
                        + " (expected one less), owned=" + Owned + ", network owner=" + (view.IsValid() && view.IsOwner())
                        + ", persistence error=" + body.PersistenceError + ", state failed=" + stateFailed
                        + "; the garden record is left as it was");
                }
                return acknowledged ? FarmPlaceResult.Placed() : FarmPlaceResult.Fault(FarmRefusal.PlaceRefused);
            }
            // For garden placements the receipt checks the ledger, seed counts, planted total and
            // new ZDO id; any result but Placed faults the garden.
            FarmPlaceResult result = FarmPlacementReceipt.Result(state, def, point, before,
                CountSeed(def.Seed), rollback.TotalPlanted, state.Sequence, made.UserID, made.ID,
                Owned && view.IsValid() && view.IsOwner() && !body.PersistenceError && !stateFailed);
            if (result.State != FarmPlaceState.Placed)
            {
                Fault("farm placement receipt did not match the actual seed and registry");
            }
            return result;
        }

        // --- Pickup journey ------------------------------------------------

        private sealed class PickJob
        {
            /// <summary>
            /// Holds one harvest across ticks: the crop id and source, the expected yield, the item
            /// count before picking, and whether and when the pick RPC was sent.
            /// </summary>
            internal string Id = "";
            internal Pickable Source;
            internal ZNetView SourceView;
            internal string ItemPrefab = "";
            internal int Yield;
            internal int Before;
            internal double RpcAt;
            internal bool Rpc;
            internal Vector3 At;
        }

        /// <summary>
        /// Only one pick is tracked, and a call for a different crop id replaces it.
        /// </summary>
        private PickJob pick;

        void IFarmWorld.AbandonPick()
        {
            pick = null;
        }

        FarmPickProgress IFarmWorld.Pick(FarmCropView crop)
        {
            // Refused without ownership, a ready body or an unfaulted ledger, even partway through
            // a pick.
            if (state == null || !Owned || !body.StateReady || body.PersistenceError || body.Survival.Failed || state.Faulted)
            {
                return FarmPickProgress.Refused(FarmRefusal.NotReady);
            }
            // A new job starts when none exists or the run has moved to another crop; the same id
            // resumes the job in progress.
            if (pick == null || pick.Id != crop.Id)
            {
                FarmRefusal why;
                pick = BeginPick(crop, out why);
                if (pick == null)
                {
                    return FarmPickProgress.Refused(why);
                }
            }
            return StepPick(pick);
        }

        // Every authority is re-read: the registry, plot and ripeness, the
        // native drop table and its capacity. Foreign is an order option but
        // never a replant duty.
        private PickJob BeginPick(FarmCropView crop, out FarmRefusal why)
        {
            why = FarmRefusal.PickRefused;
            FarmCatalog.Snapshot snapshot = FarmCatalog.Current();
            long user;
            uint number;
            // Only grown ids parse, and the crop must be a live, known grown prefab that the
            // current registry, plot, foreign and ripeness rules allow.
            if (snapshot == null || state == null || !TryParseCropId(crop.Id, out user, out number))
            {
                return null;
            }
            Pickable pickable = PickableOf(user, number);
            if (pickable == null || !snapshot.GrownNames.Contains(Utils.GetPrefabName(pickable.gameObject)))
            {
                return null;
            }
            FarmPoint here = P(pickable.transform.position);
            bool registered = state.Registered(here);
            if (!FarmRules.CropAllowed(registered, state.AllowForeign, state.InPlot(here), IsRipe(pickable)))
            {
                return null;
            }
            // only a plain item drop: no extra drops whose contribution cannot
            // be observed here
            if (pickable.m_itemPrefab == null || pickable.m_extraDrops == null || !pickable.m_extraDrops.IsEmpty()
                || pickable.m_aggravateRange > 0f)
            {
                return null;
            }
            // A drop that is a quest item is refused as well.
            ItemDrop drop = pickable.m_itemPrefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData.m_shared.m_questItem)
            {
                return null;
            }
            // The yield mirrors the native amount: the plain amount when the crop is not scaled,
            // otherwise the game's scaled drop count, never below the scaled minimum.
            int count = pickable.m_dontScale ? pickable.m_amount
                : Mathf.Max(pickable.m_minAmountScaled, Game.instance.ScaleDrops(pickable.m_itemPrefab, pickable.m_amount));
            ItemDrop.ItemData stackData = drop.m_itemData.Clone();
            stackData.m_dropPrefab = pickable.m_itemPrefab;
            // Fewer than 1 or more than 64 units, too much weight, or no room refuses with
            // Capacity. Example: carrying 290 of a 300 limit, a yield of 3 units at 4 each adds 12
            // and is refused.
            if (count < 1 || count > 64
                || body.GetInventory().GetTotalWeight() + stackData.GetWeight(1) * count
                    > body.MaxCarryWeight()
                || !NativePickupCapacity.CanAccept(body.GetInventory(), stackData, count))
            {
                why = FarmRefusal.Capacity;
                return null;
            }
            // Before is the current count of the drop item, the baseline that StepPick measures
            // the gain against.
            return new PickJob
            {
                Id = crop.Id,
                Source = pickable,
                SourceView = pickable.GetComponent<ZNetView>(),
                ItemPrefab = pickable.m_itemPrefab.name,
                Yield = count,
                Before = CountSeed(pickable.m_itemPrefab.name),
                At = pickable.transform.position
            };
        }

        private FarmPickProgress StepPick(PickJob job)
        {
            Pickable pickable = job.Source;
            ZNetView sourceView = job.SourceView;
            // First phase: validate the crop, take ownership of it, and send the native pick RPC
            // once.
            if (!job.Rpc)
            {
                // While the inventory is locked, the job waits instead of failing.
                if (body.InventoryMutationLocked)
                {
                    return FarmPickProgress.Pending();
                }
                if (pickable == null || sourceView == null || !sourceView.IsValid() || !IsRipe(pickable))
                {
                    return FarmPickProgress.Refused(FarmRefusal.PickRefused);
                }
                // The companion must be within 2.6 m of the crop and able to see it.
                if (Vector3.Distance(transform.position, pickable.transform.position) > 2.6f || !CanSee(pickable.transform.position))
                {
                    return FarmPickProgress.Refused(FarmRefusal.PickRefused);
                }
                // Claiming returns Pending; a later tick finds the ownership in place and sends
                // the RPC.
                if (!sourceView.IsOwner())
                {
                    // the owner takes it; the drops spawn there natively
                    sourceView.ClaimOwnership();
                    return FarmPickProgress.Pending();
                }
                body.SetLookDir((pickable.transform.position + Vector3.up * 0.2f - body.m_eye.position));
                // The RPC is sent once; every later tick only collects.
                sourceView.InvokeRPC("RPC_Pick", 0);
                job.Rpc = true;
                job.RpcAt = Time.timeAsDouble;
                return FarmPickProgress.Pending();
            }

            if (body.InventoryMutationLocked)
            {
                return FarmPickProgress.Pending();
            }
            // Second phase: each tick pulls nearby matching drops into the body and measures the
            // gain against the baseline.
            CollectDrops(job);
            int gained = CountSeed(job.ItemPrefab) - job.Before;
            bool consumed = pickable == null || sourceView == null || !sourceView.IsValid() || pickable.GetPicked();
            // Done needs the full yield gained, the crop consumed or gone, and at least 0.3 s
            // since the RPC. With a yield of 3 from a baseline of 2, the job waits until 5 are
            // carried.
            if (gained < job.Yield || !consumed || Time.timeAsDouble - job.RpcAt < 0.3)
            {
                return FarmPickProgress.Pending();
            }
            // The harvested items must be persisted before the ledger records the harvest.
            if (!InventoryAcknowledged())
            {
                Fault("inventory persistence after the harvest was not acknowledged");
                pick = null;
                return FarmPickProgress.Fault(FarmRefusal.NotReady);
            }
            FarmState rollback = state.Copy();
            // A registered entry at the crop's spot leaves the ledger, while foreign crops find
            // none. The total counts the units gained, capped at one million.
            FarmPlantEntry registered = state.Find(P(job.At));
            if (registered != null)
            {
                state.Plants.Remove(registered);
            }
            state.TotalHarvested = Math.Min(1000000, state.TotalHarvested + Math.Max(0, gained));
            // The job is cleared before the save, so a failed save does not resume a finished
            // pick.
            pick = null;
            if (!SaveState())
            {
                state = rollback;
                Fault("harvest registry was not acknowledged");
                return FarmPickProgress.Fault(FarmRefusal.NotReady);
            }
            return FarmPickProgress.Done(gained);
        }

        // Collects what this crop dropped into the companion now, through the
        // native pickup, no rescan.
        private void CollectDrops(PickJob job)
        {
            // Drops are sought within 3.5 m of a point 0.5 m above the crop, and at most six are
            // picked up per tick.
            int hits = Physics.OverlapSphereNonAlloc(job.At + Vector3.up * 0.5f, 3.5f,
                SeekBuffer, ~0, QueryTriggerInteraction.Collide);
            int taken = 0;
            for (int i = 0; i < hits; i++)
            {
                Collider hit = SeekBuffer[i];
                SeekBuffer[i] = null;
                ItemDrop drop = hit != null ? hit.GetComponentInParent<ItemDrop>() : null;
                if (drop == null || taken >= 6
                    || !drop.m_autoPickup || Utils.GetPrefabName(drop.gameObject) != job.ItemPrefab)
                {
                    continue;
                }
                ZNetView view = drop.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // A drop owned elsewhere is claimed and skipped until a later tick.
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                    continue;
                }
                // Load refreshes the item data from the drop's ZDO before the pickup checks.
                drop.Load();
                if (!drop.CanPickup() || !NativePickupCapacity.ValidItem(drop.m_itemData))
                {
                    continue;
                }
                taken++;
                body.Pickup(drop.gameObject);
            }
        }

        // --- Pending-intent recovery ----------------------------------------

        // A sapling at the expected spot adopts the intent; a spent seed with
        // no sapling clears it and is counted as lost.
        private void ReconcilePending()
        {
            if (state == null)
            {
                return;
            }
            // With no intent there is nothing to resolve, and the registry may be reconciled.
            if (state.Pending == null)
            {
                pendingChecked = true;
                return;
            }
            FarmPending pending = state.Pending;
            // The spot's zone must be loaded, because the absence of the sapling means something
            // only there.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(V(pending.Point)))
            {
                return; // checked again once the spot loads
            }
            FarmState before = state.Copy();
            Plant plant = PlantAt(pending.Point, pending.Sapling);
            ZNetView view = plant != null ? plant.GetComponent<ZNetView>() : null;
            Piece placed = plant != null ? plant.GetComponent<Piece>() : null;
            // ours: a valid sapling whose creator is the commander
            bool ours = plant != null && view != null && view.IsValid() && placed != null
                && (placed.GetCreator() == body.Commander || placed.GetCreator() == state.Commander);
            // Ownership accepts the body's commander or the ledger's. FarmRules decides from that
            // and from the seed count before and now.
            FarmPendingResolution resolution = FarmRules.ResolvePending(ours,
                CountSeed(pending.Seed), pending.SeedBefore);
            // tree saplings share the intent discipline but never enter the
            // plant registry or the garden accounting
            bool foreign = ForestryRules.ForSapling(pending.Sapling) != null
                || FarmCatalog.FindTree(pending.Sapling) != null;
            // Tree saplings known to either catalog skip adoption and loss counting, but their
            // intent is still cleared.
            if (resolution == FarmPendingResolution.AdoptPlant && !foreign)
            {
                ZDOID id = view.GetZDO().m_uid;
                state.AddPlant(new FarmPlantEntry
                {
                    ZdoUser = id.UserID,
                    ZdoId = id.ID,
                    Sapling = pending.Sapling,
                    Seed = pending.Seed,
                    X = pending.X,
                    Y = pending.Y,
                    Z = pending.Z,
                    Phase = FarmPhase.Sapling,
                    Sequence = pending.Sequence
                });
            }
            else if (resolution == FarmPendingResolution.ClearSeedLost && !foreign)
            {
                // Lost seeds are counted up to one million.
                state.TotalLost = Math.Min(1000000, state.TotalLost + 1);
            }
            state.Pending = null;
            if (!SaveState())
            {
                state = before;
                return; // resolved again on the next tick
            }
            // pendingChecked becomes true only after the resolution is saved.
            pendingChecked = true;
        }

        // --- Registry truth ------------------------------------------------

        private FarmObservation Observe(FarmPlantEntry entry, FarmCatalog.Snapshot snapshot)
        {
            FarmObservation observation = new FarmObservation();
            Vector3 where = V(entry.Point);
            observation.ZoneLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(where);
            if (!observation.ZoneLoaded)
            {
                return observation; // absence is unproven far away
            }
            // A sapling whose ZDO exists is settled; otherwise the entry may already have grown.
            if (entry.Phase == FarmPhase.Sapling)
            {
                observation.SaplingExists = ZDOMan.instance != null && ZDOMan.instance.GetZDO(new ZDOID(entry.ZdoUser, entry.ZdoId)) != null;
                if (observation.SaplingExists)
                {
                    return observation;
                }
            }
            Pickable grown = entry.Phase == FarmPhase.Grown ? PickableOf(entry.ZdoUser, entry.ZdoId) : null;
            if (grown == null)
            {
                // the recorded id is gone, but a grown crop at the same spot
                // is the same plant: name it, never count it as lost
                grown = PickableAt(entry.Point, snapshot);
            }
            ZNetView gv = grown != null ? grown.GetComponent<ZNetView>() : null;
            // A valid grown crop's own ZDO id and ripeness are recorded for FarmRegistry to
            // compare with the entry.
            if (grown != null && gv != null && gv.IsValid())
            {
                ZDOID id = gv.GetZDO().m_uid;
                observation.GrownExists = true;
                observation.GrownUser = id.UserID;
                observation.GrownId = id.ID;
                observation.GrownRipe = IsRipe(grown);
            }
            return observation;
        }

        private void ReconcileRegistry()
        {
            if (state == null || state.Plants.Count == 0)
            {
                return;
            }
            FarmCatalog.Snapshot snapshot = FarmCatalog.Current();
            if (snapshot == null)
            {
                return;
            }
            FarmState before = state.Copy();
            bool changed = false;
            // Iterating backwards keeps indices valid while entries are removed.
            for (int i = state.Plants.Count - 1; i >= 0; i--)
            {
                FarmPlantEntry entry = state.Plants[i];
                FarmEntryChange change = FarmRegistry.Reconcile(entry, Observe(entry, snapshot));
                // Removed entries are logged together with nearby creatures and counted as lost,
                // up to one million.
                if (change == FarmEntryChange.Removed)
                {
                    // record what was near the lost crop for the status report
                    RecordLoss(entry);
                    state.Plants.RemoveAt(i);
                    state.TotalLost = Math.Min(1000000, state.TotalLost + 1);
                    changed = true;
                }
                else if (change == FarmEntryChange.Promoted)
                {
                    // Nothing changes the entry here; the flag only asks for a save.
                    changed = true;
                }
            }
            // The ledger is saved only when something changed; a failed save restores the earlier
            // copy, removed entries included.
            if (changed && !SaveState())
            {
                state = before;
            }
        }

        /// <summary>
        /// The per-garden management record, bound to the ledger's world, the companion and the
        /// commander; null until loaded.
        /// </summary>
        private FarmManagementRecord managementRecord;
        private bool managementLoaded;
        /// <summary>
        /// The errand state machine that drives a seed fetch from a chest.
        /// </summary>
        private readonly FarmSeedErrand seedErrand = new FarmSeedErrand();
        /// <summary>
        /// Step time captured by Drive and used by the seed port when it evaluates the economy.
        /// </summary>
        private float supplyDt = 0.05f;

        /// <summary>Load the bounded per-garden record; corruption halts work.</summary>
        private bool EnsureManagement()
        {
            if (!EnsureState() || state == null || !Owned || body.Commander == 0)
            {
                return false;
            }
            // A loaded record that matches the ledger's world and companion and the current
            // commander is reused; any mismatch reloads.
            if (managementLoaded && managementRecord != null && managementRecord.World == state.World
                && managementRecord.Npc == state.Npc && managementRecord.Commander == body.Commander)
            {
                return true;
            }
            managementLoaded = true;
            byte[] raw = view.GetZDO().GetByteArray("lc_farm_management_v1");
            FarmManagementRecord loaded;
            // Corrupt bytes latch the same stateFailed as the ledger does, which EnsureState then
            // reports, halting every order.
            if (!FarmManagementCodec.TryLoad(raw, state.World, state.Npc, body.Commander, out loaded))
            {
                stateFailed = true;
                stateError = T("farm.management.corrupt");
                return false;
            }
            managementRecord = loaded;
            // A supply intent found on load is cancelled at once rather than resumed.
            if (loaded.SupplyIntent)
            {
                CancelSeedSupply();
            }
            return !stateFailed;
        }

        private bool SaveManagement()
        {
            // Writes only while the record still belongs to this world, companion and commander,
            // then verifies by readback as SaveState does.
            if (managementRecord == null || !Owned || state == null || managementRecord.World != state.World
                || managementRecord.Npc != state.Npc || body.Commander != managementRecord.Commander)
            {
                return false;
            }
            try
            {
                byte[] encoded = FarmManagementCodec.Encode(managementRecord);
                view.GetZDO().Set("lc_farm_management_v1", encoded);
                if (!Owned || !encoded.SequenceEqual(view.GetZDO().GetByteArray("lc_farm_management_v1") ?? Array.Empty<byte>()))
                {
                    throw new InvalidOperationException("farm management readback");
                }
                return true;
            }
            catch (Exception exception)
            {
                stateFailed = true;
                stateError = exception.Message;
                CompanionDiagnostics.Record(body, "farm-management-save", exception.Message);
                return false;
            }
        }

        private bool SeedRight(CompanionEconomy economy)
        {
            // Seed trips need autonomous hauling to be allowed by either the economy or the haul
            // component.
            return economy.HaulAutonomousOn || GetComponent<CompanionHaul>()?.AutoAllowed == true;
        }

        FarmWindow IFarmManagementWorld.WorkWindow()
        {
            // The window honours the run's danger flag as well as the live survival needs.
            return FarmSchedule.Decide(EnvMan.IsNight(), CompanionWeather.Wet(EnvMan.IsWet()),
                runDanger || body.Survival.Needs.UnsafeEnvironment || body.Survival.Needs.RequiresRecovery);
        }

        FarmSupplyProgress IFarmManagementWorld.SupplySeeds(string family, int remaining)
        {
            // Refused when supply is off, the record is unavailable, the plot is not this
            // commander's, the run is interrupted, or the request lies outside 1 to 12 seeds.
            if (!FarmSettings.SeedSupply || !EnsureManagement() || managementRecord == null || state == null
                || !state.Granted || state.Commander != body.Commander || Interrupted()
                || remaining < 1 || remaining > 12)
            {
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.NotReady, false, default(FarmPoint), 0f);
            }
            CompanionEconomy economy = GetComponent<CompanionEconomy>();
            string hauling;
            // Hauling that is not ready or not permitted cancels any errand before refusing.
            if (economy == null || !economy.HaulReady(out hauling) || !SeedRight(economy))
            {
                CancelSeedSupply();
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.NotReady, false, default(FarmPoint), 0f);
            }
            FarmManagementRecord record = managementRecord;
            // An errand in flight is ticked; when it reports Ready, navigation is reset and
            // Working is returned.
            if (record.SupplyIntent)
            {
                FarmSupplyProgress owned = seedErrand.Tick(record, Time.timeAsDouble, runNonce,
                    new NativeFarmSeedPort(this, economy));
                if (owned.State != FarmSupplyState.Ready)
                {
                    return owned;
                }
                navigationReset = true;
                return new FarmSupplyProgress(FarmSupplyState.Working, FarmRefusal.None, false, default(FarmPoint), 0f);
            }
            // A haul that is already busy blocks a new errand.
            if (economy.HaulBusy)
            {
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.Busy, false, default(FarmPoint), 0f);
            }
            FarmCatalog.Snapshot snapshot = FarmCatalog.Current();
            if (snapshot == null)
            {
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.UnknownSeed, false, default(FarmPoint), 0f);
            }
            // Same trip-ready family members as the direct plant order, fastest growing first.
            List<FarmSeedDef> wanted = snapshot.Defs
                .Where(d => FarmCrops.Matches(d, family) && Known(d) && ((IFarmWorld)this).Tool(d) == FarmToolState.Ready)
                .OrderBy(d => d.GrowTimeMax > 0f ? d.GrowTimeMax : float.MaxValue)
                .ThenBy(d => d.Sapling, StringComparer.Ordinal).ToList();
            // Candidates are family members with a known recipe and a ready tool; unknown grow
            // times sort last, and ties fall back to the sapling name.
            if (wanted.Count == 0)
            {
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.NoTool, false, default(FarmPoint), 0f);
            }
            // Holdings count every distinct catalog seed on the body, not only the wanted ones, so
            // the carry limit sees them all.
            List<FarmSeedHolding> holding = snapshot.Defs.Select(d => d.Seed).Distinct(StringComparer.Ordinal)
                .Select(seed => new FarmSeedHolding(seed, CountSeed(seed))).ToList();
            // Each wanted seed wishes for the remaining count. With an empty family the wish is
            // capped at the group size, so remaining 10 and group 4 wish for 4 each.
            List<FarmSeedWish> wishes = wanted.GroupBy(d => d.Seed, StringComparer.Ordinal)
                .Select(g => new FarmSeedWish(g.Key,
                    family.Length == 0 ? Math.Min(FarmSettings.PlantGroupSize, remaining) : remaining)).ToList();
            FarmSeedPolicy policy = new FarmSeedPolicy();
            if (holding.Sum(p => p.Units) > policy.Carry)
            {
                // already carrying more seeds than a trip allows
                return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.Capacity, false, default(FarmPoint), 0f);
            }
            // Nearest verified chest first; a chest with nothing to take is skipped.
            foreach (ProgressionContainer source in economy.ChainContainers(out _)
                .Where(c => c.Verified && c.Distance <= 40f)
                .OrderBy(c => c.Distance).ThenBy(c => c.Id, StringComparer.Ordinal).ToList())
            {
                // Only chests the economy has verified, within 40 m, are tried, nearest first;
                // each chest's reserve feeds the plan.
                policy.ChestReserve = source.Reserve;
                List<FarmSeedHolding> chest = source.Items.Select(i => new FarmSeedHolding(i.Key, i.Value)).ToList();
                // Only the plan's first take is used, and an empty take skips the chest.
                FarmSeedHolding next = FarmSeedSupply.Plan(wishes, holding, chest, policy).Take.FirstOrDefault();
                if (string.IsNullOrEmpty(next.Seed) || next.Units < 1)
                {
                    continue;
                }
                // Chest ids must have the form user:id with non-zero parts, the same form
                // QueueTake parses later.
                string[] parts = source.Id.Split(':');
                long user;
                uint number;
                if (parts.Length != 2 || !long.TryParse(parts[0], out user) || !uint.TryParse(parts[1], out number)
                    || user == 0 || number == 0)
                {
                    continue;
                }
                // A refused start is reported as Faulted if an intent is still recorded, otherwise
                // as NoSeeds.
                if (!seedErrand.Begin(record, source.Id, next.Seed,
                    next.Units, runNonce, P(transform.position), Time.timeAsDouble,
                    new NativeFarmSeedPort(this, economy)))
                {
                    return new FarmSupplyProgress(FarmSupplyState.Blocked,
                        record.SupplyIntent ? FarmRefusal.Faulted : FarmRefusal.NoSeeds, false, default(FarmPoint), 0f);
                }
                return new FarmSupplyProgress(FarmSupplyState.Working, FarmRefusal.None, false, default(FarmPoint), 0f);
            }
            // No chest offered anything, so the result is Ready only if carried, known seeds of
            // the family already cover the remaining count.
            int inHand = ObservedStocks().Where(s => FarmCrops.Matches(s.Def, family)).Sum(s => s.Units);
            return new FarmSupplyProgress(inHand >= remaining ? FarmSupplyState.Ready : FarmSupplyState.Blocked,
                inHand >= remaining ? FarmRefusal.None : FarmRefusal.NoSeeds, false, default(FarmPoint), 0f);
        }

        private void CancelSeedSupply()
        {
            FarmManagementRecord record = managementRecord;
            // Only the owner cancels, and only with an active intent. Without an economy component
            // the intent stays set, which Close and StopManagement detect through SupplyIntent.
            if (record == null || !record.SupplyIntent || !Owned)
            {
                return;
            }
            CompanionEconomy economy = GetComponent<CompanionEconomy>();
            if (economy != null)
            {
                FarmSeedErrand.Cancel(record, new NativeFarmSeedPort(this, economy));
            }
        }

        void IFarmManagementWorld.AbandonSupply()
        {
            CancelSeedSupply();
        }

        private void ManagementFinished(FarmRun finished)
        {
            CancelSeedSupply();
            // A finished plant run with rotation and at least one planting advances the rotation
            // cycle, capped at one million; the save result is not checked.
            if (finished.Order.Rotation && finished.Order.Kind == FarmOrderKind.Plant && finished.Planted > 0
                && managementRecord != null)
            {
                managementRecord.Cycle = Math.Min(1000000, managementRecord.Cycle + 1);
                SaveManagement();
            }
        }

        internal DialogueExecutionResult SiteProposal(Player player, bool fence)
        {
            // Fences and markers have separate switches; the proposal also needs OrderGate and a
            // loaded management record with no seed errand.
            if (!(fence ? FarmSettings.PlotFence : FarmSettings.PlotMarkers))
            {
                return DialogueExecutionResult.Rejected(T("farm.management.disabled"));
            }
            FarmRefusal refusal;
            if (!OrderGate(player, out refusal))
            {
                return Refuse(refusal);
            }
            if (!EnsureManagement() || managementRecord?.SupplyIntent == true)
            {
                return Refuse(FarmRefusal.NotReady);
            }
            CompanionBuilding building = GetComponent<CompanionBuilding>();
            if (building == null)
            {
                return DialogueExecutionResult.Rejected(T("farm.management.no_builder"));
            }
            FarmCatalog.Snapshot snapshot = FarmCatalog.Current();
            // Spacing is the largest spacing among valid definitions, or 2 when there are none or
            // no catalog.
            float spacing = snapshot == null ? 2f
                : snapshot.Defs.Where(d => d.Valid).Select(d => d.Spacing).DefaultIfEmpty(2f).Max();
            return building.ProposeFarmSite(player, state, fence, spacing);
        }

        internal DialogueExecutionResult StopManagement(Player player)
        {
            FarmRefusal refusal;
            if (!Gate(player, out refusal))
            {
                return Refuse(refusal);
            }
            // Stopping management ends the run, any seed errand and any farm site build, but
            // leaves the plot granted.
            if (run != null)
            {
                finishCause = "the management was stopped by the player";
                FinishRun(FarmOutcome.Aborted, FarmRefusal.Interrupted);
            }
            CancelSeedSupply();
            CancelFarmSite();
            // If the errand could not be cancelled, the reply says it is still pending.
            return managementRecord?.SupplyIntent == true
                ? DialogueExecutionResult.Rejected(T("farm.management.pending"))
                : DialogueExecutionResult.Accepted(T("farm.management.stopped"));
        }

        private bool HasFarmSite
        {
            get
            {
                BuildSession session = GetComponent<CompanionBuilding>()?.Session;
                // Only a non-terminal build session for this world, companion and commander, with
                // a farm fence or marker campaign, counts.
                return session != null && !session.IsTerminal && state != null && session.WorldUid == state.World
                    && session.CompanionId == state.Npc && session.Commander == body.Commander
                    && (session.CampaignId == "farm:fence" || session.CampaignId == "farm:markers");
            }
        }

        private void CancelFarmSite()
        {
            if (HasFarmSite)
            {
                GetComponent<CompanionBuilding>()?.Cancel();
            }
        }

        /// <summary>
        /// A queued memory event; Attempts counts failed offers.
        /// </summary>
        private sealed class MemoryItem
        {
            internal string Id = "";
            internal string Text = "";
            internal int Attempts;
        }

        /// <summary>
        /// Adapter through which FarmSeedErrand reaches the economy and this farm; it holds nothing
        /// but the two references.
        /// </summary>
        private sealed class NativeFarmSeedPort : IFarmSeedErrandPort
        {
            private readonly CompanionFarm farm;
            private readonly CompanionEconomy economy;

            internal NativeFarmSeedPort(CompanionFarm farm, CompanionEconomy economy)
            {
                this.farm = farm;
                this.economy = economy;
            }

            /// <summary>
            /// Ready needs ownership and a haul-ready economy; the reason text is discarded.
            /// </summary>
            public bool Ready { get { string reason; return farm.Owned && economy.HaulReady(out reason); } }
            public bool HasTripRight { get { return farm.SeedRight(economy); } }

            /// <summary>
            /// The errand keeps authority only while this peer owns the companion, the plot is
            /// granted to the current commander, the command counter still matches and the world is
            /// unchanged.
            /// </summary>
            public bool Authority(long command)
            {
                return farm.Owned && farm.state != null && farm.state.Granted
                    && farm.state.Commander == farm.body.Commander
                    && farm.view.GetZDO().GetLong("lc_last_command", 0) == command
                    && ZNet.instance != null && ZNet.instance.GetWorldUID() == farm.state.World;
            }

            /// <summary>
            /// Pack units count the seeds the body carries; chest units come from the economy.
            /// </summary>
            public int PackUnits(string seed) { return farm.CountSeed(seed); }
            public int ChestUnits(string chest, string seed) { return economy.HaulChestUnits(chest, seed); }

            /// <summary>
            /// Saving is refused for any record object other than the farm's current one.
            /// </summary>
            public bool Save(FarmManagementRecord record)
            {
                return ReferenceEquals(record, farm.managementRecord) && farm.SaveManagement();
            }

            /// <summary>
            /// The chest id is parsed back into a ZDOID before a chest take is queued.
            /// </summary>
            public bool QueueTake(string chest, string seed, int units, out string task)
            {
                task = "";
                string[] parts = chest.Split(':');
                long user;
                uint number;
                string why;
                return parts.Length == 2 && long.TryParse(parts[0], out user) && uint.TryParse(parts[1], out number)
                    && economy.ChainQueueTake(new ZDOID(user, number), seed, units, out task, out why, false);
            }

            /// <summary>
            /// Only chest-take tasks are visible, and the pending-journal flag defaults to true
            /// when the economy has no haul view.
            /// </summary>
            public FarmSupplyTaskView Task(string id)
            {
                EconomyTask source;
                if (!economy.ChainTryGetTask(id, out source) || source == null
                    || source.Kind != EconomyTaskKind.ChestTake)
                {
                    return null;
                }
                return new FarmSupplyTaskView
                {
                    Id = source.Id,
                    Chest = source.ContainerUser + ":" + source.ContainerId,
                    Seed = source.Item,
                    Commander = source.Author,
                    Requested = source.Requested,
                    Completed = source.Completed,
                    Terminal = source.Terminal,
                    Success = source.Status == EconomyTaskStatus.Completed,
                    PendingJournal = economy.HaulView(id)?.PendingJournal ?? true
                };
            }

            /// <summary>
            /// Driving first confirms the task still exists, then lets the economy resume and
            /// evaluate with Drive's step time, copying its status to the body.
            /// </summary>
            public FarmSupplyProgress Drive(string id)
            {
                if (Task(id) == null)
                {
                    return new FarmSupplyProgress(FarmSupplyState.Blocked, FarmRefusal.Interrupted, false, default(FarmPoint), 0f);
                }
                // Honour the economy's native-take interlock.
                economy.ResumeAfterInterruption();
                bool moves = economy.Evaluate(farm.supplyDt, out Vector3 destination, out string status);
                farm.body.Status = status;
                return new FarmSupplyProgress(FarmSupplyState.Working, FarmRefusal.None, moves, CompanionFarm.P(destination),
                    economy.InteractionStopDistance);
            }

            /// <summary>
            /// Abort requires ownership and passes a fixed cancellation reason.
            /// </summary>
            public bool Abort(string task)
            {
                return farm.Owned && economy.HaulAbort(task, "farm seed errand cancelled");
            }
        }
    }
}
