/*
 * Runs one companion's campaign (a planned, multi-phase job) and an optional boss chain that
 * queues boss and preparation jobs as campaigns, and keeps both in the body's networked ZDO.
 * Control arrives from Unity's Update, from the movement loop through Drive, and from the dialogue
 * layer through Order, Resume, Cancel, Permission and the status queries. EnsureLoaded must
 * succeed first: it builds the orchestrator once, decodes the saved record or adopts a ledger
 * copy, and loads the chain record. Most work shares the orchestrator, the context object the
 * reader refreshes, the cached rights and the chain record. Every save writes bytes and reads them
 * back before it counts as done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Altarex.Valheim.LivingCompanion.Dialogue;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Owns the commander's campaign on the companion body.
    /// </summary>
    public sealed class CompanionCampaign : MonoBehaviour
    {
        /// <summary>
        /// Skill names parsed into Skills.SkillType by ChainSkills for the boss preparation
        /// judgement; a name that does not parse is left out of the result rather than failing the
        /// order.
        /// </summary>
        static readonly string[] ChainSkillNames =
        {
            "Swords", "Clubs", "Axes", "Spears", "Knives", "Polearms", "Bows"
        };
        /// <summary>
        /// ChainTick runs at most once per this many seconds; ChainDeferred also subtracts it from
        /// the backoff so the backoff is measured from the deferral itself.
        /// </summary>
        const float ChainTickSeconds = 1.0f;
        /// <summary>
        /// After a deferred start the next tick waits this long. Trace: a deferral at t=100 sets
        /// chainTickAt to 100+5-1=104, and ChainTick's test Time.time-104 &lt; 1 holds until t=105.
        /// </summary>
        const float ChainBackoffSeconds = 5f;
        /// <summary>
        /// The third deferral in a row stalls the chain through the driver instead of waiting
        /// again; any start, settled start, new order or resume resets the count to zero.
        /// </summary>
        const int ChainMaxDeferrals = 3;
        /// <summary>
        /// The boss chain record in memory, null when there is none. ChainOrder replaces it with a
        /// new generation and puts the previous one back when the new chain cannot start a plan.
        /// </summary>
        BossChainRecord chain;
        BossChainDriver chainDriver;
        int chainDeferrals;
        /// <summary>
        /// Set whenever the record or the driver's events changed; ChainSave without force writes
        /// nothing while this is false, and a successful write clears it.
        /// </summary>
        bool chainDirty;
        /// <summary>
        /// Set by ChainStart when a job's campaign actually started; ChainOrder reads it after
        /// ChainRun to tell a real start from a settled or deferred one, so it is nulled before
        /// each run.
        /// </summary>
        CampaignPlan chainStartedPlan;
        CampaignStartCode chainStartedCode;
        /// <summary>
        /// The adapter instance the cached recipe set was built from; ChainRecipes compares by
        /// reference, so a new adapter instance (or a change to or from null) rebuilds the set.
        /// </summary>
        ICampaignKnowledge chainRecipesKb;
        /// <summary>
        /// One facts object reused for every fill; each ChainFill overwrites it, so a reference
        /// obtained earlier sees the newest values, not a snapshot.
        /// </summary>
        readonly BossChainFacts chainFacts = new BossChainFacts();
        /// <summary>
        /// Negative infinity lets the first ChainTick after load run at once instead of waiting a
        /// full tick.
        /// </summary>
        float chainTickAt = float.NegativeInfinity;
        /// <summary>
        /// Text key naming why the last start was deferred; ChainDeferred falls back to the
        /// open-campaign key when it is empty.
        /// </summary>
        string chainDeferKey = "";
        /// <summary>
        /// Text shown when a chain order cannot start: the last deferral reason or the boss plan's
        /// refusal reason. ChainOrder clears it before each new chain.
        /// </summary>
        string chainFailDetail = "";
        /// <summary>
        /// Remembers which boss the commander was asked about; ChainOrder records the question with
        /// Ask and only proceeds with a non-preparation chain when TryConsume succeeds.
        /// </summary>
        readonly BossChainConsent chainConsent = new BossChainConsent();
        HashSet<string> chainRecipes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Preparation note added to the end of the normal order answer; cleared at the start of
        /// every order and read once by ChainOrderTail.
        /// </summary>
        string chainPrepNote = "";
        /// <summary>
        /// Line naming the next boss; set by ChainNextBoss, put in front of texts by ChainLead, and
        /// read once by ChainOrderLead.
        /// </summary>
        string chainLead = "";

        internal const string RightsKey = "lc_campaign_rights";
        internal const string BaseKey = "lc_campaign_base";
        internal const string HasBaseKey = "lc_campaign_has_base";
        /// <summary>
        /// Every right a commander can grant; Permission(true) writes the same six flags.
        /// </summary>
        internal const CampaignRights AllRights = CampaignRights.Autonomy | CampaignRights.Boss | CampaignRights.Dungeon
            | CampaignRights.Build | CampaignRights.FarTravel | CampaignRights.Containers;
        /// <summary>
        /// A clean record is rewritten at most this often when Save is called without force; a
        /// dirty one only waits MinimumSaveGap.
        /// </summary>
        const float SaveSeconds = 20f;
        const float MinimumSaveGap = 1f;
        const float TellGap = 4f;
        const float MemoryRetrySeconds = 1f;
        const float PermitSweepSeconds = 5f;

        /// <summary>
        /// Default way to put the consent question to the commander: it offers the intent through
        /// the body's CompanionReports and passes ChainDeclined as the decline callback, so
        /// declining drops the recorded consent. It returns false when the body has no reports
        /// component.
        /// </summary>
        static Func<CompanionHumanoid, DialogueIntent, bool> ChainAskOpener =
            (companion, intent) => companion != null &&
                companion.GetComponent<CompanionReports>() is CompanionReports reports &&
                reports.OfferQuestion(intent, companion.GetComponent<CompanionCampaign>() == null
                    ? (Action)null : companion.GetComponent<CompanionCampaign>().ChainDeclined);

        /// <summary>
        /// Static, so the replacement opener applies to every companion in the process; a null
        /// opener makes ChainOrder treat the question as not opened.
        /// </summary>
        internal static void InstallChainAsk(Func<CompanionHumanoid, DialogueIntent, bool> opener)
        {
            ChainAskOpener = opener;
        }

        /// <summary>
        /// Callback of the offered question: clearing consent means the next order for that boss
        /// asks again.
        /// </summary>
        void ChainDeclined()
        {
            chainConsent.Clear();
        }

        /// <summary>
        /// Closes any open consent question before an order or a cancellation; a failure is only
        /// recorded, so a broken reports component never blocks the order or cancellation that
        /// follows.
        /// </summary>
        void ChainCloseQuestion(bool consumed = false)
        {
            try
            {
                body.GetComponent<CompanionReports>()?.CloseOfferedQuestion(consumed);
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "bosschain-ask", "close " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Looks a key up in the chain runtime texts, then the preparation texts, and finally in
        /// the campaign texts through Template, which returns the key itself when no entry exists.
        /// </summary>
        static string ChainTemplate(string key)
        {
            if (CampaignBossChainTexts.TryGet(key, out var runtimeText))
                return CompanionLocalization.Text(key, runtimeText.Ru, runtimeText.En);

            if (CampaignBossChainPrepTexts.TryGet(key, out var prepText))
                return CompanionLocalization.Text(key, prepText.Ru, prepText.En);

            return Template(key);
        }

        /// <summary>
        /// Creates the driver once but rewrites its options on every call, so switching cooking,
        /// brewing or boss camps on or off takes effect at the next call. Portal preparation, item
        /// stands and dungeon altars are always off; gear, exploring, table and going home are
        /// always on.
        /// </summary>
        BossChainDriver ChainDriver()
        {
            if (chainDriver == null) chainDriver = new BossChainDriver(null);
            BossChainOptions options = chainDriver.Options;
            options.PrepareFood = CookingCampaignRegistration.Enabled;
            options.PrepareMeads = BrewingRuntimePolicy.Enabled;
            options.PrepareGear = true;
            options.PrepareExplore = true;
            options.PrepareCamp = BossCampGate.Enabled;
            options.PreparePortal = false;
            options.PrepareTable = true;
            options.GoHome = true;
            options.ItemStands = false;
            options.DungeonAltar = false;
            return chainDriver;
        }

        /// <summary>
        /// Fills the shared facts from the world, the recipe set, the open campaign's state, the
        /// death recovery and the home data, then returns that same shared instance; the plan id is
        /// empty when no plan exists.
        /// </summary>
        BossChainFacts ChainFill()
        {
            BossChainFacts f = chainFacts;
            BossChainDriver.FillWorld(f.World, ctx, ChainRecipes());
            CampaignState state = orch.State;
            f.CampaignOpen = state.Open;
            f.CampaignStatus = state.Status;
            f.CampaignBlock = state.Block;
            f.CampaignPlanId = state.Plan != null ? state.Plan.Id : "";
            f.CampaignDeaths = state.Deaths;
            f.DeathRecoveryActive = RecoveryActive();
            ChainFillHome(f);
            return f;
        }

        /// <summary>
        /// Resets the home facts first, so an invalid view leaves home unknown with a NaN distance.
        /// Home counts as known only when the flag is set and all three coordinates are finite; a
        /// home walk counts as active when its stamp is non-zero or the portal follower holds one.
        /// </summary>
        void ChainFillHome(BossChainFacts f)
        {
            f.HomeKnown = false;
            f.DistanceFromHome = float.NaN;
            f.HomeWalkActive = false;
            if (view == null || !view.IsValid()) return;

            var zdo = view.GetZDO();
            var home = zdo.GetVec3("lc_home", new UnityEngine.Vector3(float.NaN, float.NaN, float.NaN));
            if (zdo.GetBool("lc_has_home", false) && BuildingPlan.FinitePosition(home.x, home.y, home.z))
            {
                f.HomeKnown = true;
                f.DistanceFromHome = UnityEngine.Vector3.Distance(transform.position, home);
            }

            f.HomeWalkActive = zdo.GetLong("lc_homewalk", 0L) != 0L || GetComponent<CompanionPortalFollow>()?.TravelHoldsHomeWalk == true;
        }

        /// <summary>
        /// Caches the known recipes per adapter instance, so the set is rebuilt only after the
        /// adapter changes, not on every fill.
        /// </summary>
        HashSet<string> ChainRecipes()
        {
            KnowledgeCampaignAdapter adapter = CampaignKnowledgeSource.Adapter;
            if (!ReferenceEquals(adapter, chainRecipesKb))
            {
                chainRecipes = BossChainDriver.KnownRecipesOf(adapter);
                chainRecipesKb = adapter;
            }
            return chainRecipes;
        }

        /// <summary>
        /// Drops the chain from memory only; the bytes in the ZDO are untouched, so the next
        /// owner's ChainLoad finds them again.
        /// </summary>
        void ChainUnload()
        {
            chain = null;
            chainDirty = false;
            chainTickAt = float.NegativeInfinity;
            chainStartedPlan = null;
            chainConsent.Clear();
            chainDeferrals = 0;
        }

        /// <summary>
        /// Decodes the stored chain against this world, companion id and commander. A good record
        /// is restored and marked dirty so the next save rewrites it; a missing one may be adopted
        /// from the ledger; anything else leaves no chain and keeps the raw bytes as a backup. Any
        /// exception also leaves no chain.
        /// </summary>
        void ChainLoad(ZDO zdo, long world, string npc, long owner)
        {
            chain = null;
            chainDirty = false;
            try
            {
                var raw = zdo.GetByteArray("lc_bosschain_v1", null);
                BossChainLoad loaded = CampaignBossChainCodec.Decode(raw, world, npc, owner);
                switch (loaded.Status)
                {
                    case BossChainLoadStatus.Ok:
                        chain = loaded.Record;
                        BossChainDriver.Restored(chain);
                        chainDirty = true;
                        break;

                    case BossChainLoadStatus.Missing:
                        ChainAdopt(world, npc, owner);
                        break;

                    default:
                        // Only the first bad copy is backed up; a later bad load never overwrites
                        // it.
                        if (zdo.GetByteArray("lc_bosschain_backup_v1", null) == null && raw != null)
                            zdo.Set("lc_bosschain_backup_v1", raw);
                        CompanionDiagnostics.Record(body, "bosschain-record", loaded.Status + ": " + loaded.Reason);
                        break;
                }
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "bosschain-load", exception.GetType().Name + ": " + exception.Message);
                chain = null;
            }
        }

        /// <summary>
        /// Adopts the chain copy ChainMirror left in the per-world ledger for this commander. It
        /// decodes with the same "ledger" id ChainMirror writes, drops an inactive copy, renames
        /// the record to this companion, and clears the ledger only after a forced save succeeds,
        /// so a failed save leaves the copy for another attempt.
        /// </summary>
        void ChainAdopt(long world, string npc, long owner)
        {
            byte[] bytes = ChainLedgerStore.Read(world, owner);
            if (bytes == null) return;
            // The copy is keyed to the commander; only the companion the ledger names may adopt it.
            if (!string.Equals(ChainLedgerStore.ReadNpc(world, owner), npc, StringComparison.Ordinal)) return;

            BossChainLoad loaded = CampaignBossChainCodec.Decode(bytes, world, "ledger", owner);
            if (loaded.Status != BossChainLoadStatus.Ok || loaded.Record == null)
            {
                CompanionDiagnostics.Record(body, "bosschain-ledger", "copy " + loaded.Status + ": " + loaded.Reason);
                return;
            }

            BossChainRecord record = loaded.Record;
            if (!record.Active)
            {
                ChainLedgerStore.Clear(world, owner);
                return;
            }
            record.Npc = npc;
            BossChainDriver.Restored(record);
            chain = record;
            chainDirty = true;
            if (ChainSave(true))
            {
                ChainLedgerStore.Clear(world, owner);
                CompanionDiagnostics.Record(body, "bosschain-adopted", "target=" + record.Target);
            }
        }

        /// <summary>
        /// Returns false without a record or when this machine does not own a valid view; returns
        /// true without writing when nothing changed and no force is asked. A readback that differs
        /// throws and is reported as false with chainDirty still set. Saving a finished (inactive)
        /// record clears the ledger copy so a later adoption cannot revive it.
        /// </summary>
        bool ChainSave(bool force = false)
        {
            BossChainRecord record = chain;
            if (record == null || view == null || !view.IsValid() || !view.IsOwner()) return false;
            if (!chainDirty && !force) return true;

            try
            {
                var zdo = view.GetZDO();
                byte[] bytes = CampaignBossChainCodec.Encode(record);
                zdo.Set("lc_bosschain_v1", bytes);
                if (!CampaignBossChainCodec.Same(bytes, zdo.GetByteArray("lc_bosschain_v1", null)))
                    throw new InvalidOperationException("boss chain readback failed");

                chainDirty = false;
                if (!record.Active && ZNet.instance != null)
                    ChainLedgerStore.Clear(ZNet.instance.GetWorldUID(), record.Owner);
                return true;
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "bosschain-save-failed", exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Called when the body dies: saves an active chain, then writes a clone tagged "ledger" to
        /// the per-world ledger under the commander, naming this companion as writer so ChainAdopt
        /// can check it. Failures are recorded and never thrown.
        /// </summary>
        void ChainMirror()
        {
            try
            {
                BossChainRecord record = chain;
                if (record == null || !record.Active || ZNet.instance == null) return;
                ChainSave(true);
                BossChainRecord copy = record.Clone();
                copy.Npc = "ledger";
                // One record per commander and world; the ledger also names the companion that wrote it.
                if (!ChainLedgerStore.Write(ZNet.instance.GetWorldUID(), body.Commander,
                        CampaignBossChainCodec.Encode(copy), record.Npc))
                    CompanionDiagnostics.Record(body, "bosschain-ledger", "the copy could not be written");
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "bosschain-ledger", "write " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// True while the chain runs a preparation job whose plan id equals the open campaign's
        /// plan id; an empty job plan id never matches. Speak uses it to keep the campaign's own
        /// call for help silent while a chain preparation runs.
        /// </summary>
        bool ChainPrepOpen()
        {
            BossChainRecord record = chain;
            CampaignPlan plan = orch?.State.Plan;
            return record != null && plan != null &&
                record.State == BossChainRunState.Running &&
                record.JobKind == BossChainJobKind.Prep &&
                record.JobPlanId.Length > 0 &&
                string.Equals(plan.Id, record.JobPlanId, StringComparison.Ordinal);
        }

        bool ChainRunning()
        {
            return chain != null && chain.State == BossChainRunState.Running;
        }

        /// <summary>
        /// Steps an active chain that is running or stopped for a reload, throttled to
        /// ChainTickSeconds. Without an open campaign DriveCore refreshes nothing, so rights and
        /// the context are refreshed here before the chain decides. Lines go to the commander
        /// directly (null sink), and a dirty record is saved.
        /// </summary>
        void ChainTick()
        {
            BossChainRecord record = chain;
            if (record == null || !record.Active || orch == null || !loaded || failed) return;
            if (record.State != BossChainRunState.Running && record.Stop != BossChainStop.Reload)
                return;
            if (Time.time - chainTickAt < ChainTickSeconds) return;
            chainTickAt = Time.time;

            try
            {
                if (!orch.State.Open && record.State == BossChainRunState.Running)
                {
                    rights = ReadRights();
                    reader.Refresh(ctx, Live());
                }

                ChainRun(null);
                if (chainDirty) ChainSave();
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "bosschain-error", exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Asks the driver for up to 16 steps, refilling facts before each. Start result 1 saves
        /// and ends; -1 defers and ends; 0 settles the job and loops again only while the chain
        /// still runs and a sink is collecting lines. Campaign cancellation and going home loop on;
        /// any other action ends the run. Example: in ChainOrder a refused preparation job returns
        /// 0 and the loop moves on to the next job in the same call.
        /// </summary>
        void ChainRun(List<string> sink)
        {
            BossChainRecord record = chain;
            if (record == null || orch == null) return;
            var driver = ChainDriver();

            for (int guard = 0; guard < 16; guard++)
            {
                BossChainFacts facts = ChainFill();
                BossChainAction action = driver.Step(record, facts);
                if (driver.Events.Count > 0)
                {
                    chainDirty = true;
                    ChainSpeak(driver, facts, sink);
                }

                switch (action.Kind)
                {
                    case BossChainActionKind.Start:
                        chainDirty = true;
                        int started = action.Job != null ? ChainStart(driver, record, action.Job, facts, sink) : -1;
                        if (started > 0)
                        {
                            chainDeferrals = 0;
                            ChainSave(true);
                            return;
                        }
                        if (started < 0)
                        {
                            ChainDeferred(driver, record, facts, sink);
                            return;
                        }
                        chainDeferrals = 0;
                        if (record.State != BossChainRunState.Running) return;
                        // Without a sink (the timed tick) a settled start ends the call; the next
                        // job is tried at the next tick one second later.
                        if (sink == null) return;
                        break;

                    case BossChainActionKind.CancelCampaign:
                        chainDirty = true;
                        ChainCancelCampaign(action.Reason);
                        break;

                    case BossChainActionKind.GoHome:
                        chainDirty = true;
                        ChainGoHome(driver, record, action.Reason, sink);
                        break;

                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Takes the failure text from the last defer key. The third consecutive deferral stalls
        /// the chain through the driver, resets the count and speaks the driver's events; earlier
        /// ones only push the next tick out by the backoff.
        /// </summary>
        void ChainDeferred(BossChainDriver driver, BossChainRecord rec, BossChainFacts f, List<string> sink)
        {
            string key = chainDeferKey.Length > 0 ? chainDeferKey : "bosschain.defer.open";
            chainFailDetail = ChainTemplate(key);
            if (++chainDeferrals >= ChainMaxDeferrals)
            {
                chainDeferrals = 0;
                driver.Stall(rec, f, chainFailDetail);
                chainDirty = true;
                CompanionDiagnostics.Record(body, "bosschain-stalled", key);
                ChainSpeak(driver, f, sink);
                return;
            }
            chainTickAt = Time.time + ChainBackoffSeconds - ChainTickSeconds;
        }

        /// <summary>
        /// Asks the body to walk home after a boss; an exception counts as a refusal with the
        /// exception type as reply. A started walk speaks its reply if it has one; a refused one is
        /// handed to the driver and the driver's events are spoken with freshly filled facts.
        /// </summary>
        void ChainGoHome(BossChainDriver driver, BossChainRecord rec, string bossId, List<string> sink)
        {
            string reply = "";
            bool walked = false;
            try { walked = body.ReturnHome(out reply); }
            catch (Exception exception)
            {
                reply = exception.GetType().Name;
                CompanionDiagnostics.Record(body, "bosschain-home", exception.GetType().Name + ": " + exception.Message);
            }
            CompanionDiagnostics.Record(body, "bosschain-home", "after " + bossId + ": " + (walked ? "started" : "refused") + " " + reply);
            if (walked)
            {
                if (!string.IsNullOrEmpty(reply))
                {
                    if (sink != null) sink.Add(reply); else Tell(Cap(reply));
                }
                return;
            }
            driver.HomeFailed(rec, bossId, reply);
            ChainSpeak(driver, ChainFill(), sink);
        }

        /// <summary>
        /// Cancels the open campaign on the chain's behalf with the reason prefixed by "chain:".
        /// The active phase is read before Cancel so the task decision reflects the phase that was
        /// running; self-steering and delivery phases keep their task, others have it cancelled
        /// after the save.
        /// </summary>
        void ChainCancelCampaign(string reason)
        {
            CampaignPhase previous = orch.ActivePhase;
            bool stop = previous != null && !SelfSteering(previous.Kind) &&
                previous.Kind != CampaignPhaseKind.Deliver;
            orch.Cancel("chain:" + reason);
            EndTrip();
            Save(true);
            if (stop)
            {
                try { body.CancelTask(); }
                catch (Exception) { }
            }
            Flush();
        }

        /// <returns>1 started, 0 refused (settled), -1 retry later.</returns>
        int ChainStart(BossChainDriver driver, BossChainRecord rec, BossChainJob job,
            BossChainFacts f, List<string> sink)
        {
            // Turns one chain job into a campaign start. Returns -1 (retry later) without
            // knowledge or while another campaign is open, or when the plan cannot be saved; 0
            // when the job is settled as refused, already satisfied or not plannable; 1 when the
            // plan started and was saved.
            ICampaignKnowledge kb = CampaignKnowledgeSource.Adapter;
            if (kb == null)
            {
                chainDeferKey = "bosschain.defer.nokb";
                return -1;
            }

            // A null request means the knowledge does not know the job's item or biome; it is
            // reported as an invalid start, not retried.
            CampaignRequest request = ChainRequest(job, kb);
            if (request == null)
            {
                driver.StartFailed(rec, job, CampaignStartCode.Invalid, "", f);
                ChainSpeak(driver, f, sink);
                return 0;
            }

            // Rights are reread and the context remembered just before Start, so the plan is
            // judged against current permissions.
            rights = ReadRights();
            reader.Remember(ctx);
            CampaignStartOutcome outcome = orch.Start(request, ctx);
            switch (outcome.Code)
            {
                case CampaignStartCode.AlreadyOpen:
                    chainDeferKey = "bosschain.defer.open";
                    return -1;

                case CampaignStartCode.Satisfied:
                case CampaignStartCode.Invalid:
                case CampaignStartCode.NeedsHelp:
                    // A preparation job reports the raw result code; a boss job gets the localized
                    // plan reason built by ChainPlanReason.
                    string reason = job.Kind == BossChainJobKind.Prep
                        ? (outcome.Result?.Code ?? "") : ChainPlanReason(outcome.Result);
                    // Kept so the order's refusal can say why the boss plan failed.
                    if (job.Kind == BossChainJobKind.Boss) chainFailDetail = reason;
                    driver.StartFailed(rec, job, outcome.Code, reason, f);
                    ChainSpeak(driver, f, sink);
                    return 0;
                default:
                    CampaignPlan plan = outcome.Plan;
                    // The driver may refuse the plan the orchestrator produced for a preparation
                    // job; the orchestrator is then reset to discard that plan and the job is
                    // settled as needing help.
                    string planRefusal = BossChainDriver.PrepPlanRefusal(job, plan);
                    if (planRefusal.Length > 0)
                    {
                        orch.Reset();
                        CompanionDiagnostics.Record(body, "bosschain-prep-refused", job.Prep + " " + job.Subject + ": " + planRefusal);
                        driver.StartFailed(rec, job, CampaignStartCode.NeedsHelp, planRefusal, f);
                        ChainSpeak(driver, f, sink);
                        return 0;
                    }
                    // A plan that cannot be saved is discarded and the job deferred under the save
                    // key rather than settled.
                    if (!Save(true)) { orch.Reset(); chainDeferKey = "bosschain.defer.save"; return -1; }
                    Flush();
                    driver.Started(rec, job, plan.Id);
                    // Recorded for ChainOrder, which decides from these whether the order started
                    // a plan and which acceptance text to use.
                    chainStartedPlan = plan;
                    chainStartedCode = outcome.Code;
                    return 1;
            }
        }

        /// <summary>
        /// Uses the localized text for the plan's result code, filled with the subject's display
        /// name, when such a text exists; otherwise the planner's raw reason, and an empty string
        /// for a null result.
        /// </summary>
        static string ChainPlanReason(CampaignPlanResult result)
        {
            string code = result?.Code ?? "";
            return CampaignTexts.TryGet(CampaignTexts.PlanCodeKey(code), out _)
                ? F(CampaignTexts.PlanCodeKey(code), Name(result?.Subject ?? "")) : (result?.Reason ?? "");
        }

        /// <summary>
        /// Builds the campaign request for a job; the generation is one above the open plan's, or 1
        /// without a plan. A boss job asks for one boss defeat; an explore job needs a biome the
        /// knowledge knows; any other preparation job needs a known item, and its kind picks the
        /// request kind with consumable checked before tool. Unknown subjects return null.
        /// </summary>
        CampaignRequest ChainRequest(BossChainJob job, ICampaignKnowledge kb)
        {
            int generation = orch.State.Plan != null ? orch.State.Plan.Generation + 1 : 1;
            var request = new CampaignRequest
            {
                Id = Guid.NewGuid().ToString("N"),
                Generation = generation,
                Owner = body.Commander,
                CreatedUtcTicks = DateTime.UtcNow.Ticks,
                Delivery = CampaignDelivery.Keep
            };

            if (job.Kind == BossChainJobKind.Boss)
            {
                request.Kind = CampaignKind.BossDefeat;
                request.TargetName = CampaignBossChainTexts.Boss(job.BossId, Name);
                request.Targets.Add(new CampaignTarget { Item = job.Subject, Amount = 1, Kind = CampaignTargetKind.Boss });
                return request;
            }

            if (job.Prep == BossChainPrepKind.Explore)
            {
                if (kb.Biome(job.Subject) == null) return null;
                request.Kind = CampaignKind.ExploreBiome;
                request.TargetName = Name(job.Subject);
                request.Targets.Add(new CampaignTarget { Item = job.Subject, Amount = 1, Kind = CampaignTargetKind.Biome });
                return request;
            }

            CkItem item = kb.Item(job.Subject);
            if (item == null) return null;
            request.Kind = item.IsConsumable ? CampaignKind.Consumable : item.IsTool ? CampaignKind.Tool : CampaignKind.SingleItem;
            request.TargetName = Name(job.Subject);
            request.Targets.Add(new CampaignTarget
            {
                Item = job.Subject, Amount = job.Amount, Kind = CampaignTargetKind.Item, Mode = 1
            });
            return request;
        }

        /// <summary>
        /// Renders every pending driver event against one description of the chain; a failing
        /// render is recorded and skipped so the other events are still spoken. Lines go to the
        /// sink when given, otherwise each is told to the commander capped.
        /// </summary>
        void ChainSpeak(BossChainDriver driver, BossChainFacts f, List<string> sink)
        {
            if (driver.Events.Count == 0 || chain == null) return;
            BossChainView view = driver.Describe(chain, f);
            var sentences = new List<string>();
            foreach (BossChainEvent e in driver.Events)
            {
                try
                {
                    string line = CampaignBossChainTexts.Event(e, view, ChainTemplate, Name);
                    if (line.Length > 0) sentences.Add(line);
                }
                catch (Exception exception)
                {
                    CompanionDiagnostics.Record(body, "bosschain-report", exception.GetType().Name);
                }
            }
            foreach (string line in sentences)
            {
                if (sink != null) sink.Add(line);
                else Tell(Cap(line));
            }
        }

        /// <summary>
        /// Handles a single-target boss order through the chain. Null means the normal campaign
        /// path should answer (not a boss order, or a preparation note was left for
        /// ChainOrderTail); any value is the whole answer. Non-preparation chains need the
        /// commander's consent, asked for by a question on the first order. A chain that starts no
        /// plan is rolled back to the previous record.
        /// </summary>
        DialogueExecutionResult? ChainOrder(CampaignResolution resolution, ZDO zdo, string baseNote, bool baseWritten)
        {
            chainPrepNote = "";
            if (resolution.Kind != CampaignKind.BossDefeat || resolution.Targets.Count != 1 || orch == null)
                return null;

            BossChainDriver driver = ChainDriver();
            BossChainFacts f = ChainFill();
            BossChainOrderDecision decision = driver.DecideOrder(resolution.Targets[0].Item, f.World);
            BossPrepOrderDecision prep = ChainPrepDecide(decision, f, driver);
            // The preparation refusal applies only when the order itself was not refused; a
            // refused order gets its own text below.
            if (prep.Kind == BossPrepOrderKind.Refuse && decision.Kind != BossChainOrderKind.Refused)
            {
                ForgetBase(zdo, baseWritten);
                return DialogueExecutionResult.Rejected(Cap(ChainLead(
                    CampaignBossChainPrepTexts.Refusal(prep.Verdict, ChainTemplate, Name))));
            }
            // The chain is not built; the preparation note is added by ChainOrderTail to the
            // answer of the normal campaign that follows.
            if (decision.Kind == BossChainOrderKind.BuildChain && prep.Kind != BossPrepOrderKind.Prepare)
            {
                chainPrepNote = CampaignBossChainPrepTexts.Note(prep, ChainTemplate, Name);
                return null;
            }
            bool prepChain = false;
            if (decision.Kind == BossChainOrderKind.BuildChain)
            {
                decision = BossChainPrepOrder.PrepChain(decision);
                prepChain = true;
            }
            if (decision.Kind == BossChainOrderKind.Refused)
            {
                ForgetBase(zdo, baseWritten);
                return DialogueExecutionResult.Rejected(Cap(CampaignBossChainTexts.Refused(decision, ChainTemplate, Name)));
            }
            // Preparation chains start without asking; a boss chain first needs consent the
            // commander gave earlier.
            if (!prepChain && !chainConsent.TryConsume(decision.Target.Id, UnityEngine.Time.unscaledTime))
            {
                ForgetBase(zdo, baseWritten);
                CampaignOrderPacket original = resolution.Packet;
                // The question carries an intent rebuilt from the original order packet, with the
                // same verb, target, level and text.
                var ask = new DialogueIntent(DialogueIntentKind.CampaignOrder, original.Amount,
                    CampaignOrderPacket.Pack(original.Verb, original.ForSelf, original.Level, original.Text), null, 0f, false);
                bool opened = false;
                try { opened = ChainAskOpener != null && ChainAskOpener(body, ask); }
                catch (Exception exception)
                {
                    CompanionDiagnostics.Record(body, "bosschain-ask", exception.GetType().Name + ": " + exception.Message);
                }
                // The ask is recorded whether or not the question could be opened.
                chainConsent.Ask(decision.Target.Id, UnityEngine.Time.unscaledTime);
                return DialogueExecutionResult.Rejected(Cap(CampaignBossChainTexts.Ask(decision, opened, ChainTemplate, Name)));
            }

            long world = ZNet.instance.GetWorldUID();
            string npc = zdo.GetString("lc_id", "");
            // Each new chain gets the next generation of the one it replaces; `previous` is kept
            // so every failure path below can put it back.
            int generation = chain != null ? chain.Generation + 1 : 1;
            BossChainRecord previous = chain;
            BossChainRecord record = BossChainDriver.NewRecord(decision, world, npc,
                body.Commander, generation, DateTime.UtcNow.Ticks);
            chain = record;
            chainStartedPlan = null;
            chainFailDetail = "";
            chainDirty = true;
            chainDeferrals = 0;
            chainDeferKey = "";

            var sentences = new List<string>();
            // Lines produced while starting are collected into the answer instead of being told
            // separately.
            ChainRun(sentences);

            if (prepChain)
            {
                if (chainStartedPlan == null || record.State != BossChainRunState.Running)
                {
                    // The preparation never began, so the earlier chain stands undisturbed and no campaign is created.
                    chain = previous;
                    chainDirty = false;
                    // Downgrading to Proceed changes the note so the normal order that follows
                    // says it goes ahead without preparation.
                    prep.Kind = BossPrepOrderKind.Proceed;
                    chainPrepNote = CampaignBossChainPrepTexts.Note(prep, ChainTemplate, Name);
                    return null;
                }
            }

            // No plan started: roll back and name what still cannot be made.
            if (chainStartedPlan == null || record.State != BossChainRunState.Running)
            {
                // The tail is the recorded failure text first; otherwise the stop reason of a
                // chain paused for anything other than NoPlan; otherwise empty.
                string tail = chainFailDetail.Length > 0 ? chainFailDetail
                    : record.State == BossChainRunState.Paused && record.Stop != BossChainStop.NoPlan
                    ? CampaignBossChainTexts.Reason(record.Stop, "", ChainTemplate) : "";
                chain = previous; chainDirty = false;
                ForgetBase(zdo, baseWritten);
                return DialogueExecutionResult.Rejected(Cap(CampaignBossChainTexts.NoPlan(decision.Pending[0].Id, tail, ChainTemplate, Name)));
            }
            // If the new chain cannot be saved, the campaign ChainStart began is reset and the
            // previous chain restored, so nothing half-started survives.
            if (!ChainSave(true))
            {
                orch.Reset(); chain = previous; chainDirty = false;
                ForgetBase(zdo, baseWritten);
                return DialogueExecutionResult.Rejected(F("campaign.refuse.save"));
            }

            // Phases other than ReturnToRole are counted for the answer; a plan of four phases
            // ending in ReturnToRole reports 3.
            CampaignPlan plan = chainStartedPlan;
            int reportable = 0;
            foreach (CampaignPhase p in plan.Phases)
                if (p.Kind != CampaignPhaseKind.ReturnToRole) reportable++;
            string boss = record.JobBoss;
            var options = driver.Options;
            string skipped = "";
            // Notes for disabled food and mead preparation are appended to the start line.
            if (!options.PrepareFood) skipped += ChainTemplate("bosschain.start.nofood");
            if (!options.PrepareMeads) skipped += ChainTemplate("bosschain.start.nomead");
            string startLine = prepChain
                ? ChainLead(CampaignBossChainPrepTexts.Plan(prep, GoalResolverRuntime.PrepNote(body, prep.Requests, ctx), ChainTemplate, Name))
                : CampaignBossChainTexts.Start(decision, boss, skipped, ChainTemplate, Name);
            string startText = F(chainStartedCode == CampaignStartCode.Proposed ? "campaign.proposed" : "campaign.accepted",
                plan.TargetName, reportable, CampaignTexts.PlanLine(plan, Template, Name));
            // Answer order: base note, start line, collected chain lines, then the accepted or
            // proposed text, all capped to 480 characters.
            return DialogueExecutionResult.Accepted(Cap((baseNote.Length > 0 ? baseNote + " " : "") +
                startLine + (sentences.Count > 0 ? " " + string.Join(" ", sentences) : "") + " " + startText));
        }

        string ChainLead(string text) { return chainLead.Length > 0 ? chainLead + " " + text : text; }

        /// <summary>The line that named the next boss, so the plan answer can open with it. Consumed once so the note is not repeated.</summary>
        internal string ChainOrderLead()
        {
            // Returns the lead with a trailing space so it can be put straight in front of an
            // answer, or an empty string.
            string value = chainLead;
            chainLead = "";
            return value.Length > 0 ? value + " " : "";
        }

        /// <summary>The preparation note for the order's answer. Consumed once.</summary>
        internal string ChainOrderTail()
        {
            // Returns the note with a leading space so it can be appended straight to an answer,
            // or an empty string.
            string value = chainPrepNote;
            chainPrepNote = "";
            return value.Length > 0 ? " " + value : "";
        }

        /// <summary>
        /// Judges the preparation from world facts, skill levels and armor under the driver's
        /// options; an exception is recorded and a default-constructed decision is returned instead
        /// of failing the order.
        /// </summary>
        BossPrepOrderDecision ChainPrepDecide(BossChainOrderDecision decision, BossChainFacts f, BossChainDriver driver)
        {
            try { return BossChainPrepOrder.Decide(decision, BossChainPrepOrder.FactsOf(f.World, ChainSkills(), ChainArmor()), driver.Options); }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "bossprep", exception.GetType().Name + ": " + exception.Message);
                return new BossPrepOrderDecision();
            }
        }

        /// <summary>
        /// Skill levels on a 0 to 100 scale keyed case-insensitively: a factor of 0.235 becomes
        /// 23.5, and anything outside the range is clamped. A skill whose read throws is left out.
        /// </summary>
        Dictionary<string, float> ChainSkills()
        {
            var skills = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in ChainSkillNames)
                if (Enum.TryParse(name, out Skills.SkillType skill))
                    try { skills[name] = UnityEngine.Mathf.Clamp(body.GetSkillFactor(skill) * 100f, 0f, 100f); }
                    catch (Exception) { }
            return skills;
        }

        /// <summary>
        /// Negative armor reads as 0; a failed read gives NaN so it stays distinguishable from a
        /// body with no armor.
        /// </summary>
        float ChainArmor()
        {
            try { return UnityEngine.Mathf.Max(0f, body.GetBodyArmor()); }
            catch (Exception) { return float.NaN; }
        }

        /// <summary>The next boss not yet defeated, resolved the same deterministic way as a named order, or null.</summary>
        internal CampaignResolution ChainNextBoss(CampaignOrderPacket packet)
        {
            // Clears the lead and note at the start of every order, so text from an earlier order
            // never leaks into this one's answer.
            chainLead = "";
            chainPrepNote = "";
            if (packet == null || packet.Verb != CampaignVerb.Defeat || !BossChainPrepOrder.IsNextBossText(packet.Text))
                return null;

            // Bosses count as defeated by the world's global keys; if the zone system cannot be
            // read, the keys in the last read context are used.
            var defeated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (ZoneSystem.instance != null)
                    foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                        defeated.Add(key);
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "bossprep-next", exception.GetType().Name);
            }
            // No zone system: fall back to the keys already read.
            if (defeated.Count == 0) foreach (string key in ctx.GlobalKeys) defeated.Add(key);

            BossChainStep next = BossChainPrepOrder.NextUndefeated(defeated, GoalResolverRuntime.BossTiers());
            // The lead is set even when no boss is left; Order then rejects with that lead alone,
            // because the resolution comes back with status None.
            chainLead = CampaignBossChainPrepTexts.NextBoss(next, ChainTemplate, Name);
            var resolution = new CampaignResolution { Packet = packet, Status = CampaignResolveStatus.None };
            if (next == null) return resolution;

            resolution.Status = CampaignResolveStatus.Unique;
            resolution.Kind = CampaignKind.BossDefeat;
            resolution.Display = CampaignBossChainTexts.Boss(next.Id, Name);
            resolution.Targets.Add(new CampaignTarget { Item = next.Prefab, Amount = 1, Kind = CampaignTargetKind.Boss });
            return resolution;
        }

        /// <summary>Resumes a paused boss chain while no campaign is open.</summary>
        DialogueExecutionResult? ChainResume()
        {
            // Resumes only a paused chain and only while no campaign is open. It returns null,
            // leaving Resume to the campaign, when the driver says resuming would change nothing
            // or refuses. On success the driver's lines and the run's lines form the answer and
            // the record is saved.
            BossChainRecord record = chain;
            if (record == null || record.State != BossChainRunState.Paused) return null;
            if (!EnsureLoaded() || orch == null || failed) return null;
            if (orch.State.Open) return null;   // The existing campaign resume owns an open campaign.

            rights = ReadRights();
            reader.Refresh(ctx, Live(), true);
            BossChainDriver driver = ChainDriver();
            BossChainFacts f = ChainFill();
            if (driver.ResumeWouldStandStill(record, f)) return null;
            if (!driver.Resume(record, f)) return null;

            chainDirty = true;
            chainDeferrals = 0;
            chainDeferKey = "";
            var sentences = new List<string>();
            ChainSpeak(driver, f, sentences);
            ChainRun(sentences);
            ChainSave(true);
            return DialogueExecutionResult.Accepted(Cap(string.Join(" ", sentences)));
        }

        /// <summary>Appended to the normal cancellation answer.</summary>
        string ChainCancelNote()
        {
            // Cancels an active chain, collects the driver's lines and saves; an empty string
            // means there was nothing to cancel.
            BossChainRecord record = chain;
            if (record == null || !record.Active || orch == null) return "";
            BossChainDriver driver = ChainDriver();
            BossChainFacts f = ChainFill();
            driver.Cancel(record, f);
            chainDirty = true;
            var sentences = new List<string>();
            ChainSpeak(driver, f, sentences);
            ChainSave(true);
            return string.Join(" ", sentences);
        }

        /// <summary>The status answer names the boss chain as long as there is one.</summary>
        string ChainWrapStatus(string campaignStatus)
        {
            // Leaves the campaign status alone when there is no chain or it is None or Cancelled.
            // A one-boss chain still preparing is described by the preparation readiness verdict
            // instead of the chain status. Any exception falls back to the plain campaign status.
            BossChainRecord record = chain;
            if (record == null || orch == null || record.State == BossChainRunState.None ||
                record.State == BossChainRunState.Cancelled)
                return campaignStatus;
            try
            {
                var driver = ChainDriver();
                BossChainFacts f = ChainFill();
                BossChainView view = driver.Describe(record, f);
                string text = CampaignBossChainTexts.Status(view, ChainTemplate, Name);
                if (record.Total == 1 && view.Phase == BossChainPhase.Preparing && view.Boss.Length > 0)
                {
                    BossPrepVerdict verdict = BossChainPrepReadiness.Judge(view.Boss, new BossPrepFacts { World = f.World });
                    text = CampaignBossChainPrepTexts.Status(verdict, ChainTemplate, Name);
                }
                return text.Length > 0
                    ? Cap(CampaignBossChainTexts.WrapStatus(record.State, orch.State.Open, text, campaignStatus))
                    : campaignStatus;
            }
            catch (Exception exception)
            {
                CompanionDiagnostics.Record(body, "bosschain-status", exception.GetType().Name);
                return campaignStatus;
            }
        }


        CompanionHumanoid body;          // Own rig, never Instance: one module may run on every companion body.
        /// <summary>
        /// The body's network view; every read and write of saved state goes through its ZDO and
        /// requires this machine to own it.
        /// </summary>
        ZNetView view;
        CompanionAI ai;
        /// <summary>
        /// Null until EnsureEngine succeeds; most entry points return early while it is null.
        /// </summary>
        CampaignOrchestrator orch;
        /// <summary>
        /// Replaced by a fresh registry in EnsureEngine before any executor is registered.
        /// </summary>
        CampaignExecutorRegistry registry = new CampaignExecutorRegistry();
        CampaignContextReader reader;
        /// <summary>
        /// One context object refreshed in place by the reader and shared with the orchestrator,
        /// the trip guard and the goal module through GoalFacts.
        /// </summary>
        readonly CampaignContext ctx = new CampaignContext();
        CampaignWorkWorld work;
        HuntBossSet hunt;
        CampaignTripGuard trips;
        float permitSweepAt = float.NegativeInfinity;
        /// <summary>
        /// loaded: saved state was decoded for the current ownership. failed: a newer schema or a
        /// failed save blocks all work until Unload. wasOwner and wasOpen remember the previous
        /// frame to detect ownership gain and campaign close.
        /// </summary>
        bool loaded, failed, wasOwner, wasOpen;
        bool recoveringRetreat;
        /// <summary>
        /// Frame in which Order started a plan; NoteForeignCommand ignores command stamps seen in
        /// that same frame.
        /// </summary>
        int startedFrame = -1;
        string failure = "";
        /// <summary>
        /// Execution lease token taken at load; DriveCore and UpdateCore unload as soon as the
        /// body's lease is no longer this token.
        /// </summary>
        ExecutorToken token;
        CampaignRights rights = CampaignRights.None;
        float recoverProbeAt = float.NegativeInfinity;
        float rightsAt = float.NegativeInfinity;
        float lastSave = float.NegativeInfinity;
        float tellAt = float.NegativeInfinity;
        string pendingTell = "";

        void Awake()
        {
            body = GetComponent<CompanionHumanoid>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// True only with a loaded, non-failed engine and an open campaign record.
        /// </summary>
        public bool Open { get { return loaded && !failed && orch != null && orch.State.Open; } }
        public bool Failed { get { return failed; } }
        internal CampaignState UiState { get { return loaded && !failed && orch != null ? orch.State : null; } }

        /// <summary>True while the campaign holds this body.</summary>
        internal bool OwnsBody
        {
            // Delegates the decision to CampaignCommandWatch from the record's openness and
            // status, the active executor and the waiting block.
            get { return loaded && !failed && orch != null &&
                CampaignCommandWatch.CampaignOwnsBody(orch.State.Open, orch.State.Status, orch.HasActiveExecutor, orch.Waiting); }
        }
        internal string Failure { get { return failure; } }
        internal CampaignRights Rights { get { return rights; } }

        // ---------- strings ----------

        internal static string Template(string key)
        {
            // Falls back to the key itself, so a missing text shows the key rather than an empty
            // string.
            return CampaignTexts.TryGet(key, out CampaignTexts.Entry entry)
                ? CompanionLocalization.Text(key, entry.Ru, entry.En) : key;
        }

        internal static string Name(string id)
        {
            return CampaignKnowledgeSource.Name(id);
        }

        /// <summary>
        /// Formats with the invariant culture; when the template's placeholders do not fit the
        /// arguments, the unformatted template is returned instead of throwing.
        /// </summary>
        static string F(string key, params object[] args)
        {
            try { return string.Format(CultureInfo.InvariantCulture, Template(key), args); }
            catch (FormatException) { return Template(key); }
        }

        /// <summary>
        /// Keeps every message within 480 characters: a 500-character text becomes its first 479
        /// characters plus an ellipsis, 480 in all.
        /// </summary>
        static string Cap(string text) { return text.Length > 480 ? text.Substring(0, 479) + "…" : text; }

        // ---------- engine lifecycle ----------

        bool EnsureEngine()
        {
            // Builds the engine once per component. Core executors are registered first, then each
            // optional module inside Module so a failing module is only recorded. Order matters:
            // the readiness module may replace `rules` before hunt-boss captures them, and the
            // orchestrator is created last from the filled registry and the same rules.
            if (orch != null) return true;

            // The planner and the orchestrator share one knowledge adapter.
            KnowledgeCampaignAdapter kb = CampaignKnowledgeSource.Adapter;
            if (kb == null) return false;
            ai = GetComponent<CompanionAI>();
            registry = new CampaignExecutorRegistry();
            work = new CampaignWorkWorld(body);
            // The reader gets a function rather than the adapter, so it always sees the current
            // knowledge adapter.
            reader = new CampaignContextReader(body, () => CampaignKnowledgeSource.Adapter);

            var defaults = new CampaignDefaultReadiness(kb);
            registry.Register(new CampaignWaitPrepareExecutor(defaults));
            registry.Register(new CampaignVerifyKitExecutor());
            registry.Register(new CampaignAskExecutor(CampaignPhaseKind.FindLocation, Template, Name));
            registry.Register(new CampaignAskExecutor(CampaignPhaseKind.Explore, Template, Name));
            registry.Register(new CampaignWorkExecutor(CampaignPhaseKind.ChainItem, work, Template, Name));
            registry.Register(new CampaignWorkExecutor(CampaignPhaseKind.Craft, work, Template, Name));
            registry.Register(new CampaignWorkExecutor(CampaignPhaseKind.Brew, work, Template, Name));
            registry.Register(new CampaignDeliverExecutor(work, Template, Name));

            Module("cooking", () =>
                CookingCampaignRegistration.Register(registry, gameObject));

            Module("brewing", () =>
                BrewingCampaignRegistration.Register(registry, gameObject));

            ICampaignReadinessRules rules = defaults;
            Module("readiness", () =>
            {
                ReadinessModule module = ReadinessModule.Install(body, registry, kb);
                rules = module.Rules;
                // The guardian's own reports stay silent here.
                module.Guardian.SpeakReports = false;
            });

            Module("hunt-boss", () =>
            {
                // Hunting needs the AI; without it no hunt executors are registered.
                if (ai == null) return;
                // Scout reports remembered in THIS body's dungeon state. One shared adapter would
                // serve the first companion's memory to every other companion this module lands on.
                hunt = HuntBossRuntime.Create(
                    body, ai, new CampaignHuntScoutSink(body, new HuntScoutBudget(), () => Time.time),
                    rules, CampaignKnowledgeSource.HuntBoss, CampaignKnowledgeSource.HuntBoss);
                hunt.Register(registry);
            });

            Module("station", () =>
                StationCampaign.Register(registry, gameObject));

            Module("station-processing", () =>
                StationProcessingCampaign.Register(registry, gameObject));

            Module("dungeon", () =>
                CampaignDungeonPhases.Register(registry, gameObject));

            Module("explore", () =>
                CampaignExplorePhases.Register(registry, gameObject));

            Module("structure", () =>
            {
                var building = GetComponent<CompanionBuilding>();
                if (building != null) registry.Register(new BuildStructureExecutor(building.Driver));
            });

            Module("mistlands-tap", () => MistlandsCampaign.Register(registry, body));

            Module("plains", () => PlainsCampaign.Register(registry, gameObject));

            // The guard receives the context through a function, so it reads the shared context
            // object at use time.
            Module("guard", () => ReadinessModule.GuardInstalled(registry, () => ctx));

            orch = new CampaignOrchestrator(new CampaignPlanner(kb), registry, rules, kb);
            trips = new CampaignTripGuard(new CampaignTripGate(body));
            return true;
        }

        /// <summary>
        /// Runs one installer and records any exception with the module label, so the remaining
        /// modules still install.
        /// </summary>
        void Module(string label, Action install)
        {
            try { install(); }
            catch (Exception e) { CompanionDiagnostics.Record(body, "campaign-module", label + ": " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// Forgets everything in memory: the orchestrator is reset and its dirty flag and events
        /// are discarded without saving or speaking, so the stored bytes stay as they were for the
        /// next owner. lastStamp goes back to 0 so WatchCommands takes a fresh baseline.
        /// </summary>
        void Unload()
        {
            EndTrip();
            if (orch != null)
            {
                try { orch.Reset(); orch.TakeDirty(); orch.TakeEvents(); } catch (Exception) { }
            }
            loaded = false; failed = false; failure = "";
            wasOwner = false; wasOpen = false; lastStamp = 0; pendingTell = "";
            reader?.Forget();
            ChainUnload();
            if (work != null) work.Permits = null;
        }

        /// <summary>
        /// Checks in order: a valid view and network, ownership (losing it unloads), a first gain
        /// of ownership (unloads stale state), an earlier load (returns !failed), body readiness, a
        /// non-zero world, companion id and commander with the lease held, and the engine. Only
        /// then is the saved record decoded and the chain loaded.
        /// </summary>
        bool EnsureLoaded()
        {
            if (view == null || body == null || !view.IsValid() || ZNet.instance == null) return false;
            if (!view.IsOwner())
            {
                if (loaded || wasOwner) Unload();
                return false;
            }
            if (!wasOwner) { Unload(); wasOwner = true; }
            if (loaded) return !failed;
            if (!body.StateReady) return false;

            ZDO zdo = view.GetZDO();
            long world = ZNet.instance.GetWorldUID();
            string npc = zdo.GetString("lc_id", "");
            long owner = body.Commander;
            // Any missing identity or lease returns false without setting loaded, so the load is
            // tried again on the next call.
            if (world == 0 || npc.Length == 0 || owner == 0 || !body.ExecLease.Held) return false;
            if (!EnsureEngine()) return false;

            // Set before decoding, so an unsupported record leaves loaded and failed both true and
            // later calls return false without decoding again.
            loaded = true;
            token = body.ExecLease.Token();
            rights = ReadRights();
            ReadBase();

            var raw = zdo.GetByteArray("lc_campaign_v1", null);
            CampaignLoad load = CampaignCodec.Decode(raw, world, npc, owner);
            switch (load.Status)
            {
                case CampaignLoadStatus.Ok:
                    orch.Restore(load.State);
                    break;
                case CampaignLoadStatus.Unsupported:
                    failed = true; failure = "newer schema";
                    return false;
                case CampaignLoadStatus.Missing:
                    TryAdopt(world, npc, owner);
                    break;
                // A damaged record keeps its reason in failure but does not set failed, so the
                // companion continues with an empty orchestrator.
                default:
                    // A copy of the bad bytes survives for inspection.
                    if (zdo.GetByteArray("lc_campaign_backup_v1", null) == null && raw != null)
                        zdo.Set("lc_campaign_backup_v1", raw);
                    failure = load.Reason;
                    CompanionDiagnostics.Record(body, "campaign-record", load.Status + ": " + load.Reason);
                    break;
            }

            // Baselines the command stamp at load, so a command given before loading is not taken
            // for a foreign command.
            lastStamp = body.CampaignCommandStamp;
            ChainLoad(zdo, world, npc, owner);
            // A restored or adopted record that cannot be saved fails the load (Save then also
            // sets failed).
            if (orch.Dirty && !Save(true))
                return false;
            Flush();
            return true;
        }

        /// <summary>
        /// Adopts the campaign copy MirrorToLedger left for this commander; it is decoded with the
        /// "ledger" id it was written under. A closed copy is simply cleared. A copy paused by
        /// death is relabelled OwnerLost, and the ledger is cleared only after a forced save
        /// succeeds.
        /// </summary>
        void TryAdopt(long world, string npc, long owner)
        {
            byte[] bytes = CampaignLedgerStore.Read(world, owner);
            if (bytes == null) return;

            CampaignLoad loaded = CampaignCodec.Decode(bytes, world, "ledger", owner);
            if (loaded.Status != CampaignLoadStatus.Ok || loaded.State == null)
            {
                CompanionDiagnostics.Record(body, "campaign-ledger", "copy " + loaded.Status + ": " + loaded.Reason);
                return;
            }
            CampaignState copy = loaded.State;
            if (!copy.Open)
            {
                CampaignLedgerStore.Clear(world, owner);
                return;
            }

            orch.Restore(copy);
            if (copy.Status == CampaignStatus.Paused && copy.Pause == CampaignPause.Death)
                copy.Pause = CampaignPause.OwnerLost;
            if (Save(true))
            {
                CampaignLedgerStore.Clear(world, owner);
                CompanionDiagnostics.Record(body, "campaign-adopted", "plan=" + copy.Plan?.Id);
            }
        }

        /// <returns>False if the campaign could not be saved.</returns>
        bool Save(bool force = false)
        {
            // Refuses when not the owner or already failed. Without a plan it discards the dirty
            // flag and reports success without writing. Without force it waits at least
            // MinimumSaveGap after the last save, and SaveSeconds when clean. A write whose
            // readback differs, or any exception, sets failed and tells the commander at once.
            if (orch == null || view == null || !view.IsValid() || !view.IsOwner() || failed) return false;
            if (orch.State.Plan == null) { orch.TakeDirty(); return true; }
            if (!force && Time.time - lastSave < MinimumSaveGap) return true;
            if (!force && !orch.Dirty && Time.time - lastSave < SaveSeconds) return true;

            try
            {
                var zdo = view.GetZDO();
                byte[] bytes = CampaignCodec.Encode(orch.State, ZNet.instance.GetWorldUID(), zdo.GetString("lc_id", ""), body.Commander);
                zdo.Set("lc_campaign_v1", bytes);
                if (!CampaignCodec.Same(bytes, zdo.GetByteArray("lc_campaign_v1", null)))
                    throw new InvalidOperationException("campaign readback failed");
                orch.TakeDirty();
                lastSave = Time.time;
                return true;
            }
            catch (Exception e)
            {
                failed = true; failure = e.GetType().Name + ": " + e.Message;
                CompanionDiagnostics.Record(body, "campaign-save-failed", failure);
                // Never approximated silently: the commander is told immediately.
                body.TellCommander(F("campaign.refuse.save"));
                return false;
            }
        }

        /// <summary>
        /// Keeps a byte copy of an open campaign in the per-world ledger.
        /// </summary>
        void MirrorToLedger()
        {
            // Called after a death; only an open campaign is copied, under the world and commander
            // with the "ledger" id. Failures are recorded, never thrown.
            try
            {
                if (orch == null || !orch.State.Open || ZNet.instance == null) return;
                long world = ZNet.instance.GetWorldUID();
                byte[] bytes = CampaignCodec.Encode(orch.State, world, "ledger", body.Commander);
                if (!CampaignLedgerStore.Write(world, body.Commander, bytes))
                    CompanionDiagnostics.Record(body, "campaign-ledger", "the copy could not be written");
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "campaign-ledger", "write " + e.GetType().Name);
            }
        }

        CampaignRights ReadRights()
        {
            // An absent key reads 0, which is None; the mask keeps only the low six bits of the
            // stored value.
            if (view == null || !view.IsValid()) return CampaignRights.None;
            return (CampaignRights)((byte)view.GetZDO().GetInt(RightsKey, 0) & 0x3F);
        }

        /// <summary>
        /// Writes the rights as a byte and reads them back; the cached rights change only when the
        /// readback matches.
        /// </summary>
        bool WriteRights(CampaignRights value)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            view.GetZDO().Set(RightsKey, (byte)value);
            if (view.GetZDO().GetInt(RightsKey, -1) != (byte)value) return false;
            rights = value;
            return true;
        }

        /// <summary>
        /// A stored base is usable only when its x and z are finite; y is not checked.
        /// </summary>
        void ReadBase()
        {
            if (view == null || !view.IsValid() || reader == null) return;
            var zdo = view.GetZDO();
            if (zdo.GetBool(HasBaseKey, false))
            {
                UnityEngine.Vector3 b = zdo.GetVec3(BaseKey, new UnityEngine.Vector3(float.NaN, float.NaN, float.NaN));
                reader.SetFallbackBase(b, !(float.IsNaN(b.x) || float.IsNaN(b.z) || float.IsInfinity(b.x) || float.IsInfinity(b.z)));
            }
        }

        /// <summary>
        /// Forgetting only clears the flag, leaving stale coordinates that are ignored. A point
        /// with NaN x or z is refused. A write counts only when the flag reads back set and the
        /// stored point lies within 0.1 units of the requested one (squared distance at most 0.01).
        /// </summary>
        bool WriteBase(UnityEngine.Vector3 point, bool forget = false)
        {
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            var zdo = view.GetZDO();
            if (forget)
            {
                zdo.Set(HasBaseKey, false);
                reader.SetFallbackBase(UnityEngine.Vector3.zero, false);
                return !zdo.GetBool(HasBaseKey, false);
            }
            if (float.IsNaN(point.x) || float.IsNaN(point.z)) return false;
            zdo.Set(BaseKey, point);
            zdo.Set(HasBaseKey, true);
            UnityEngine.Vector3 snap = zdo.GetVec3(BaseKey, new UnityEngine.Vector3(float.NaN, float.NaN, float.NaN));
            if (!zdo.GetBool(HasBaseKey, false) || (snap - point).sqrMagnitude > 0.01f)
                return false;
            reader.SetFallbackBase(point, true);
            return true;
        }

        /// <summary>
        /// Reports whether another activity of this body is running. A smelter run owned by the
        /// station processing campaign does not count. An exception counts as busy.
        /// </summary>
        bool OtherBusy()
        {
            try
            {
                CompanionGoalLoop goal = GetComponent<CompanionGoalLoop>();
                if (goal != null && goal.Open) return true;
                if (GetComponent<ProgressionDriver>()?.Active == true) return true;
                if (GetComponent<CompanionFarm>()?.Active == true) return true;
                if (GetComponent<CompanionTerraform>()?.Active == true) return true;
                if (GetComponent<CompanionFishing>()?.Active == true) return true;
                if (GetComponent<CompanionSilverDowsing>()?.Active == true) return true;
                if (GetComponent<CompanionRepair>()?.Active == true) return true;
                CompanionSmelter smelter = GetComponent<CompanionSmelter>();
                if (smelter?.Active == true && !smelter.StationProcessingCampaignOwned) return true;
                if (GetComponent<Altarex.Valheim.LivingCompanion.CompanionScout>()?.HasActiveTask == true) return true;
                if (GetComponent<Altarex.Valheim.LivingCompanion.CompanionHaul>()?.Active == true) return true;
                return body.CampaignForeignMission(work != null ? work.OwnNonce : 0L);
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// A failure reading the death watch counts as no recovery.
        /// </summary>
        bool RecoveryActive()
        {
            try
            {
                CompanionDeathWatch watch = GetComponent<CompanionDeathWatch>();
                return watch != null && watch.Recovery != null && watch.Recovery.Active;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Collects the live facts for a context refresh; other activities are only checked while
        /// the campaign has no active executor of its own.
        /// </summary>
        CampaignLiveFacts Live(bool unsafeEnvironment = false)
        {
            return new CampaignLiveFacts
            {
                UnsafeEnvironment = unsafeEnvironment,
                ThreatNear = ai != null && ai.DungeonThreatNear,
                InCombat = ai != null && ai.DungeonInCombat,
                ConversationOpen = Plugin.Panel == body,
                LeaseHeld = body.ExecLease.IsCurrent(token),
                LeaseEpoch = token.Epoch,
                DeathRecoveryActive = RecoveryActive(),
                OtherExecutorBusy = orch != null && !orch.HasActiveExecutor && OtherBusy(),
                Rights = rights
            };
        }

        // ---------- driving ----------

        static bool SelfSteering(CampaignPhaseKind kind) => CampaignTripRules.SelfSteering(kind);

        /// <summary>
        /// One campaign tick from the movement loop. True when the campaign takes this body's movement.
        /// </summary>
        internal bool Drive(float dt, bool commanderActive, bool unsafeEnvironment,
            out UnityEngine.Vector3 destination, out float stopDistance, out string status, out bool moves, out bool run)
        {
            // Outputs are set before the call and again after an exception, so the caller always
            // gets the body's own position, a 3 m stop and no movement on error. Errors are
            // recorded at most once per 5 s, sharing errorAt with Update.
            destination = transform.position; stopDistance = 3f; status = ""; moves = false; run = false;
            try
            {
                return DriveCore(dt, unsafeEnvironment, out destination, out stopDistance, out status, out moves, out run);
            }
            catch (Exception e)
            {
                destination = transform.position; stopDistance = 3f; status = ""; moves = false; run = false;
                if (Time.time - errorAt > 5f)
                {
                    errorAt = Time.time;
                    CompanionDiagnostics.Record(body, "campaign-drive-error", e.GetType().Name + ": " + e.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Without an open campaign it only serves a dungeon retreat still owed and ends any trip.
        /// With one it refreshes rights (once per second) and the context, hands the board's
        /// permits to the work world, lets the trip guard hold the tick, ticks the orchestrator and
        /// flushes. A tick error is recorded and passed to the orchestrator as a foreign command.
        /// </summary>
        bool DriveCore(float dt, bool unsafeEnvironment,
            out UnityEngine.Vector3 destination, out float stopDistance, out string status, out bool moves, out bool run)
        {
            destination = transform.position; stopDistance = 3f; status = ""; moves = false; run = false;
            if (!EnsureLoaded() || orch == null || failed) return false;
            if (!body.ExecLease.IsCurrent(token)) { Unload(); return false; }

            if (!orch.State.Open)
            {
                // A dungeon retreat may still be owed after the campaign closed.
                if (recoveringRetreat || Time.time - recoverProbeAt >= 2f)
                {
                    recoverProbeAt = Time.time;
                    recoveringRetreat = CampaignDungeonPhases.RetreatPending(registry);
                    if (recoveringRetreat && Time.time - rightsAt > 1f)
                    {
                        rightsAt = Time.time;
                        rights = ReadRights();
                    }
                    if (recoveringRetreat)
                    {
                        reader.Refresh(ctx, Live(unsafeEnvironment));
                        recoveringRetreat = CampaignDungeonPhases.RecoverRetreat(registry, ctx, dt, out status);
                    }
                    if (recoveringRetreat) return true;
                }
                EndTrip();
                return false;
            }

            bool waiting = false;
            string tripStatus = "";
            try
            {
                if (Time.time - rightsAt > 1f)
                {
                    rightsAt = Time.time;
                    rights = ReadRights();
                }
                reader.Refresh(ctx, Live(unsafeEnvironment));
                // Work permits follow the campaign board before each tick.
                if (work != null) work.Permits = orch.State.Board;
                waiting = TripGate(out tripStatus);
                if (!waiting) orch.Tick(ctx, dt);
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "campaign-error", e.GetType().Name + ": " + e.Message);
                try { orch.NoteForeignCommand(); } catch (Exception) { }
                return false;
            }
            Flush();

            // The tick may have closed the campaign; the trip is ended and the movement released.
            if (!orch.State.Open)
            {
                EndTrip();
                return false;
            }
            if (waiting)
            {
                status = tripStatus;
                return true;
            }
            return Steering(out destination, out stopDistance, out status, out moves, out run);
        }

        /// <summary>Steps the far-trip guard; true while the campaign waits for the trip.</summary>
        bool TripGate(out string status)
        {
            // The trip input carries a real-time clock, so its waiting and timeout run on real
            // time rather than game time. A refusal or timeout blocks the active phase for safety
            // with a capped text and returns false, so DriveCore goes on to Steering.
            status = "";
            CampaignTripGuard g = trips;
            CampaignOrchestrator o = orch;
            if (g == null || o == null) return false;

            var input = new CampaignTripInput
            {
                Running = o.State.Status == CampaignStatus.Running,
                Waiting = o.Waiting != CampaignBlock.None,
                HasActiveExecutor = o.HasActiveExecutor,
                Phase = o.ActivePhase,
                PlanId = o.State.Plan != null ? o.State.Plan.Id : "",
                Now = UnityEngine.Time.realtimeSinceStartupAsDouble
            };
            switch (g.Step(input, ctx))
            {
                case CampaignTripVerdict.Waiting:
                    // The request stops the follower's idle task from replacing the order before the trip starts itself.
                    ai?.DungeonHold();
                    status = g.Deferred ? F("campaign.trip.deferred", g.Reason) : Template("campaign.trip.waiting");
                    return true;

                case CampaignTripVerdict.Refused:
                    string text = g.TimedOut ? Template("campaign.trip.timeout")
                        : g.Text.Length > 0 ? g.Text : F("campaign.trip.refused", g.Reason);
                    CompanionDiagnostics.Record(body, "campaign-trip", (g.TimedOut ? "area not ready: " : "refused: ") + g.Reason);
                    ai?.DungeonHold();
                    o.BlockActive(ctx, CampaignBlock.Safety,
                        g.TimedOut ? "the area around the companion never loaded" : "far trip refused: " + g.Reason, Cap(text));
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Ends any far trip; exceptions are swallowed so every caller can end a trip
        /// unconditionally.
        /// </summary>
        void EndTrip()
        {
            try { trips?.End(); } catch (Exception) { }
        }

        /// <summary>
        /// True when the campaign wants this body's movement this tick and wrote a destination.
        /// False leaves every other idle producer in charge.
        /// </summary>
        bool Steering(out UnityEngine.Vector3 destination, out float stopDistance, out string status, out bool moves, out bool run)
        {
            // A walking executor with a known target gets the movement, with a stop distance of at
            // least 1. An active executor without a walk keeps the movement only for self-steering
            // phases. Otherwise the body walks back at a run to within 12 m of an out-of-range
            // commander when the campaign waits for them.
            destination = transform.position; stopDistance = 3f; status = ""; moves = false; run = false;

            CampaignPhase phase = orch.ActivePhase;
            if (orch.HasActiveExecutor && phase != null)
            {
                var walk = registry.For(phase.Kind) as ICampaignWalkingExecutor;
                if (walk != null && walk.WantsWalk(out CampaignPoint target, out float stop, out bool sprint) && target.Known)
                {
                    destination = new UnityEngine.Vector3(target.X, target.Y, target.Z);
                    stopDistance = UnityEngine.Mathf.Max(1f, stop);
                    run = sprint;
                    moves = true;
                    status = Line(phase);
                    return true;
                }
                return SelfSteering(phase.Kind);
            }

            // Commander out of range: walk back toward the commander.
            CampaignState s = orch.State;
            if ((s.Status == CampaignStatus.Paused && s.Pause == CampaignPause.CommanderAway ||
                 s.Status == CampaignStatus.Running && orch.Waiting == CampaignBlock.CommanderAway)
                && ctx.CommanderPresent && ctx.CommanderOutOfRange && ctx.CommanderPosition.Known)
            {
                destination = new UnityEngine.Vector3(ctx.CommanderPosition.X, ctx.CommanderPosition.Y, ctx.CommanderPosition.Z);
                stopDistance = 12f; run = true; moves = true;
                status = F("campaign.walk.back");
                return true;
            }

            return false;
        }

        /// <summary>
        /// A failure building the line gives an empty status rather than breaking the drive.
        /// </summary>
        string Line(CampaignPhase phase)
        {
            try { return CampaignTexts.Brief(orch.State, Template) + ": " + CampaignTexts.PhaseLabel(phase, Template, Name); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Shared by Drive and Update so each logs errors at most once per 5 s.
        /// </summary>
        float errorAt = float.NegativeInfinity;

        void Update()
        {
            try { UpdateCore(); }
            catch (Exception e)
            {
                if (Time.time - errorAt > 5f)
                {
                    errorAt = Time.time;
                    CompanionDiagnostics.Record(body, "campaign-update-error", e.GetType().Name + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs only on the owner with no peer connections, after a successful load, with the lease
        /// current and the body alive. Then it watches commands, flushes events, ends trips of a
        /// campaign no longer running, releases a held report after 4 s, delivers memory, sweeps
        /// permits and ticks the chain.
        /// </summary>
        void UpdateCore()
        {
            if (view == null || body == null || !view.IsValid()) return;
            if (!view.IsOwner())
            {
                if (loaded || wasOwner) Unload();
                return;
            }
            if (ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0) return;
            if (!EnsureLoaded() || orch == null || failed) return;
            if (!body.ExecLease.IsCurrent(token)) { Unload(); return; }
            if (body.IsDead()) return;          // Death Watch owns the death path.

            WatchCommands();
            Flush();

            // A trip left open by a campaign that is no longer running is ended.
            if (trips != null && trips.Open)
            {
                if (!orch.State.Open || orch.State.Status != CampaignStatus.Running)
                    EndTrip();
            }

            if (pendingTell.Length > 0 && Time.time - tellAt >= 4f)
            {
                string text = pendingTell; pendingTell = "";
                Tell(text);
            }
            DeliverMemory();
            SweepPermits();
            ChainTick();

            // A campaign that just closed remembers its context and forces a fresh read.
            bool open = orch.State.Open;
            // On the open-to-closed edge the context is remembered and the reader invalidated, so
            // the next read is fresh.
            if (wasOpen && !open)
            {
                reader.Remember(ctx);
                reader.Invalidate();
            }
            wasOpen = open;
        }

        /// <summary>
        /// Sweeps the work permits against the campaign board every few seconds. Owner's machine only.
        /// </summary>
        void SweepPermits()
        {
            // Runs every 5 s. The sweep returns how many permits it removed, and any removal is
            // saved at once.
            if (work == null || orch == null || Time.time - permitSweepAt < 5f) return;
            permitSweepAt = Time.time;

            // Craft and brew phases keep their permits while they run.
            CampaignPhase current = orch.ActivePhase;
            // Craft and brew phases are skipped here, so they keep their permits while running.
            if (current != null && (current.Kind == CampaignPhaseKind.Craft || current.Kind == CampaignPhaseKind.Brew)) return;

            work.Permits = orch.State.Board;
            if (work.SweepPermits() > 0)
                Save(true);
        }

        long lastStamp;

        /// <summary>
        /// A new movement/mode command while the campaign is underway stops it. The command the
        /// campaign itself issued did not come from the commander; its stamp is recorded by the body.
        /// </summary>
        void WatchCommands()
        {
            // The first call only takes a baseline. A changed stamp is ignored when it is the work
            // world's own nonce or one the body issued itself, and when no campaign is underway.
            // With an active phase the phase kind and mode decide whether the campaign yields;
            // without one, only a movement command makes it yield.
            long stamp = body.CampaignCommandStamp;
            if (lastStamp == 0) { lastStamp = stamp; return; }
            if (stamp == lastStamp) return;
            lastStamp = stamp;

            if (work == null || orch == null) return;
            if (stamp == work.OwnNonce || body.IsOwnCommand(stamp)) return;

            if (!orch.Underway) return;

            CampaignPhase phase = orch.ActivePhase;
            int mode = (int)body.Mode;
            bool yield = phase != null ? CampaignCommandWatch.Yields(phase.Kind, mode)
                : CommanderPolicy.ClassifyMode(mode) == CommandClass.Movement;
            if (yield) NoteForeignCommand();
        }

        /// <summary>
        /// A stamp seen in the frame Order started the plan is the campaign's own, so it is
        /// ignored. Otherwise the orchestrator is told and the result saved with force.
        /// </summary>
        internal void NoteForeignCommand()
        {
            if (orch == null || !loaded || failed || !orch.Underway) return;
            if (Time.frameCount == startedFrame) return;
            orch.NoteForeignCommand();
            Flush(true);
        }

        // ---------- reporting ----------

        void Flush(bool force = false)
        {
            // Events are spoken before the save so their state changes go into the same write;
            // force saves even when nothing is dirty.
            if (orch == null) return;
            if (orch.PendingEvents.Count > 0)
                foreach (CampaignEvent e in orch.TakeEvents())
                    Speak(e);
            if (orch.Dirty || force)
                Save(force);
        }

        /// <summary>
        /// ReturnToRole only marks the state. NeedHelp is silent while a chain preparation runs.
        /// Finished queues a memory of at most 180 characters and a status note, even when its text
        /// is empty. A non-urgent report within 4 s of the last one replaces any held report, so
        /// only the latest held one is told later.
        /// </summary>
        void Speak(CampaignEvent e)
        {
            try
            {
                if (e.Kind == CampaignEventKind.ReturnToRole) { orch.State.RoleReturned = true; return; }
                if (e.Kind == CampaignEventKind.NeedHelp && ChainPrepOpen()) return;

                string text = CampaignTexts.EventText(e, orch, Template, Name);
                if (e.Kind == CampaignEventKind.Finished && orch.State.Plan != null)
                {
                    pendingMemoryId = "campaign:" + orch.State.Plan.Id;
                    pendingMemoryText = text.Length <= 180 ? text : text.Substring(0, 180);
                    memoryAttempts = 0;
                    CompanionStatusReporter.Note(
                        this,
                        ActivityHintKind.Finished,
                        text);
                }
                if (text.Length == 0) return;

                // Reports closer than 4 s apart are held back so the second does not overwrite the first.
                if (!e.Urgent && e.Kind != CampaignEventKind.Finished && Time.time - tellAt < 4f)
                {
                    pendingTell = text;
                    return;
                }
                Tell(text);
            }
            catch (Exception ex) { CompanionDiagnostics.Record(body, "campaign-report", ex.GetType().Name); }
        }

        /// <summary>
        /// Telling resets the gap clock and drops any held report.
        /// </summary>
        void Tell(string text)
        {
            tellAt = Time.time; pendingTell = "";
            body.TellCommander(Cap(text));
        }

        /// <summary>
        /// Earliest time of the next memory delivery attempt.
        /// </summary>
        float memoryAt;
        string pendingMemoryId = "", pendingMemoryText = "";
        int memoryAttempts;

        /// <summary>
        /// Tries once per second to store the finished campaign as a verified game event; after 31
        /// failed attempts, about half a minute, the memory is dropped.
        /// </summary>
        void DeliverMemory()
        {
            if (pendingMemoryId.Length == 0 || Time.time < memoryAt) return;
            memoryAt = Time.time + 1f;
            if (GetComponent<CompanionDialogue>() is CompanionDialogue dialogue &&
                dialogue.EnsureVerifiedGameEvent(pendingMemoryId, MemoryGameEvent.WorkCompleted,
                    body.Commander, pendingMemoryText))
            {
                pendingMemoryId = ""; pendingMemoryText = "";
            }
            else if (++memoryAttempts > 30)
            {
                pendingMemoryId = ""; pendingMemoryText = "";
            }
        }

        // ---------- death ----------

        /// <summary>
        /// The body has died: the campaign survives the death and reports it. Any walk the campaign
        /// owns is cancelled; the record ends paused as the owner's.
        /// </summary>
        internal void OnBodyDeath()
        {
            // Loads if needed, then mirrors the chain before the campaign checks, so the chain
            // copy is written even when no campaign is open. An open campaign ends its trip and is
            // ticked with zero time in a dead context so the orchestrator pauses it, then it is
            // saved with force and copied to the ledger.
            try
            {
                if (!loaded && !EnsureLoaded()) return;
                ChainMirror();
                if (orch == null || failed) return;
                if (!orch.State.Open) return;

                EndTrip();
                ctx.Dead = true;
                ctx.Rights = rights;
                ctx.ExecutorLeaseHeld = true;
                orch.Tick(ctx, 0);                       // paints Dead/OwnerLost; nothing executes while dead
                Flush(true);
                MirrorToLedger();
            }
            catch (Exception e)
            {
                CompanionDiagnostics.Record(body, "campaign-death", e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Ends the trip and releases the hunt runtime and the raid hook; exceptions are swallowed
        /// during teardown.
        /// </summary>
        void OnDestroy()
        {
            EndTrip();
            try { hunt?.Dispose(); FulingRaidRuntime.Detach(body); } catch (Exception) { }
        }

        // ---------- queries used by the dialogue, status and report layers ----------

        internal string StatusText()
        {
            // A failed record answers with the state refusal before any load is tried; the goal
            // note is appended after the status, which may carry the boss chain's wrap.
            if (failed) return F("campaign.refuse.state");
            if (!EnsureLoaded() || orch == null) return F("campaign.refuse.notready");
            string goal = GoalResolverRuntime.StatusNote(body, orch.State, ctx);
            return ChainWrapStatus(CampaignTexts.Status(orch, Template, Name)) + (goal.Length > 0 ? " " + goal : "");
        }

        internal string PlanText()
        {
            if (failed) return F("campaign.refuse.state");
            if (!EnsureLoaded() || orch == null) return F("campaign.refuse.notready");
            return CampaignTexts.PlanAnswer(orch.State, Template, Name);
        }

        internal string WhyText()
        {
            // Empty unless a campaign is open.
            if (!Open || orch == null) return "";
            return CampaignTexts.WhyStanding(orch, Template, Name);
        }

        /// <summary>
        /// Empty unless a campaign is open; it carries no boss chain wrap.
        /// </summary>
        public string Summary { get { return Open && orch != null ? CampaignTexts.Status(orch, Template, Name) : ""; } }

        /// <summary>Commander-side order. Runs on the thread that received the speech (main thread).</summary>
        internal DialogueExecutionResult Order(Player player, DialogueIntent intent)
        {
            // Only the commander may order. Checks run in order: knowledge, failed state, load, no
            // open campaign, no paused own goal, a valid spoken packet. A "next boss" order is
            // resolved from defeated bosses, anything else by the resolver preferring bosses. The
            // base is ensured and the context refreshed before a boss order goes through
            // ChainOrder; a null answer from it continues with a normal campaign.
            if (player == null || player.GetPlayerID() != body.Commander)
                return DialogueExecutionResult.Rejected(F("campaign.refuse.local"));

            KnowledgeCampaignAdapter kb = CampaignKnowledgeSource.Adapter;
            if (kb == null)
                return DialogueExecutionResult.Rejected(F("campaign.refuse.notready"));
            if (failed) return DialogueExecutionResult.Rejected(F("campaign.refuse.state"));
            if (!EnsureLoaded() || orch == null)
                return DialogueExecutionResult.Rejected(F("campaign.refuse.notready"));
            if (orch.State.Open)
                return DialogueExecutionResult.Rejected(Cap(F("campaign.refuse.exists", orch.State.Plan?.TargetName ?? "")));
            CompanionGoalLoop goal = GetComponent<CompanionGoalLoop>();
            if (goal != null && goal.Open && !goal.Active)
                return DialogueExecutionResult.Rejected(F("campaign.refuse.goalpaused"));

            if (!CampaignOrderPacket.TryUnpackSpoken(intent.Resource, intent.Amount, out CampaignOrderPacket packet) || packet == null)
                return DialogueExecutionResult.Rejected(F("campaign.refuse.invalid"));

            CampaignResolution next = ChainNextBoss(packet);
            if (next != null && next.Status == CampaignResolveStatus.None)
                return DialogueExecutionResult.Rejected(Cap(ChainOrderLead().Trim()));
            CampaignResolution resolution = next ?? BossChainDriver.PreferBoss(CampaignTargetResolver.Resolve(packet, kb));
            // An ambiguous target lists at most six options.
            if (resolution.Status == CampaignResolveStatus.Ambiguous)
                return DialogueExecutionResult.Rejected(Cap(F("campaign.refuse.which",
                    string.Join(", ", resolution.Options.Take(6).Select(o => o.Display)))));
            if (resolution.Status == CampaignResolveStatus.None)
                return DialogueExecutionResult.Rejected(Cap(F("campaign.refuse.unknown", packet.Text)));

            ZDO zdo = view.GetZDO();
            string baseNote = EnsureBase(zdo, out bool baseWritten, out bool baseFailed);
            if (baseFailed) return DialogueExecutionResult.Rejected(F("campaign.refuse.save"));

            rights = ReadRights();
            reader.Invalidate();
            reader.Refresh(ctx, Live(), true);

            // A boss order goes through the boss chain first.
            ChainCloseQuestion();
            DialogueExecutionResult? chained = ChainOrder(resolution, zdo, baseNote, baseWritten);
            if (chained.HasValue) return chained.Value;

            int generation = orch.State.Plan != null ? orch.State.Plan.Generation + 1 : 1;
            CampaignRequest request = CampaignTargetResolver.ToRequest(resolution, body.Commander, generation,
                DateTime.UtcNow.Ticks, Guid.NewGuid().ToString("N"));

            // A relative station request is fixed to the station level known now.
            CampaignTargetResolver.FreezeRelativeStations(request, ctx.StationLevel);

            // Every refusal forgets a base written for this order, so a failed order leaves no new
            // base behind.
            CampaignStartOutcome outcome = orch.Start(request, ctx);
            switch (outcome.Code)
            {
                case CampaignStartCode.Satisfied:
                    ForgetBase(zdo, baseWritten);
                    return DialogueExecutionResult.Rejected(Cap(F("campaign.satisfied", resolution.Display)));
                case CampaignStartCode.Invalid:
                    ForgetBase(zdo, baseWritten);
                    return DialogueExecutionResult.Rejected(F("campaign.refuse.invalid"));
                case CampaignStartCode.AlreadyOpen:
                    ForgetBase(zdo, baseWritten);
                    return DialogueExecutionResult.Rejected(F("campaign.refuse.busy"));
                case CampaignStartCode.NeedsHelp:
                    ForgetBase(zdo, baseWritten);
                    return DialogueExecutionResult.Rejected(Cap(NoPlanText(resolution.Display, outcome.Result)));
            }

            CampaignPlan plan = outcome.Plan;
            startedFrame = Time.frameCount;          // The command stamp this write produces is the campaign's own.
            if (!Save(true))
            {
                orch.Reset();
                ForgetBase(zdo, baseWritten);
                return DialogueExecutionResult.Rejected(F("campaign.refuse.save"));
            }
            Flush();

            int reportable = 0; foreach (CampaignPhase p in plan.Phases) if (p.Kind != CampaignPhaseKind.ReturnToRole) reportable++;
            string stationNote = GoalResolverRuntime.OrderNote(body, plan, ctx);
            // Answer order: next-boss lead, base note, accepted or proposed text, station note,
            // then the preparation note, capped as a whole.
            return DialogueExecutionResult.Accepted(Cap(ChainOrderLead()
                + (baseNote.Length > 0 ? baseNote + " " : "") +
                F(outcome.Code == CampaignStartCode.Proposed ? "campaign.proposed" : "campaign.accepted",
                  plan.TargetName, reportable, CampaignTexts.PlanLine(plan, Template, Name))
                + (stationNote.Length > 0 ? " " + stationNote : "") + ChainOrderTail()));
        }

        /// <summary>
        /// An existing base is kept and gives no note. A refused base (not finite, indoors, in a
        /// no-build area, under threat or in water) returns a refusal note but not failed, so the
        /// order goes on without a base. Only a write that does not read back sets failed.
        /// </summary>
        string EnsureBase(ZDO zdo, out bool written, out bool failed)
        {
            written = false; failed = false;
            if (CampaignBaseAccess.TryGet(zdo, out _, out _)) return "";

            UnityEngine.Vector3 p = transform.position;
            bool finite = DungeonRules.WalkTargetFinite(p.x, p.y, p.z);
            CampaignLiveFacts live = Live();
            CampaignBaseRefusal refusal = CampaignBaseRules.DefaultRefusal(finite,
                finite && Character.InInterior(p),
                finite && Location.IsInsideNoBuildLocation(p),
                live.ThreatNear || live.InCombat,
                body.InWater());
            if (refusal != CampaignBaseRefusal.None)
                return F("campaign.base.refused", F(Altarex.Valheim.LivingCompanion.Core.CampaignBaseRules.ReasonKey(refusal)));
            if (!WriteBase(p))
            {
                failed = true;
                return "";
            }
            written = true;
            return F("campaign.base.set");
        }

        /// <summary>Forgets a newly written base when no campaign started (never moves an existing base).</summary>
        void ForgetBase(ZDO zdo, bool written)
        {
            // Does nothing unless this order wrote the base; errors are swallowed so a refusal
            // answer is still returned.
            if (!written) return;
            try
            {
                WriteBase(UnityEngine.Vector3.zero, true);
                reader.Invalidate();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The planner's reason for refusing, named by its code when a text exists for it.
        /// </summary>
        static string NoPlanText(string target, CampaignPlanResult result)
        {
            // Same text choice as ChainPlanReason, wrapped in the no-plan refusal with the target
            // name.
            string code = result?.Code ?? "";
            string subject = CampaignTexts.TryGet(CampaignTexts.PlanCodeKey(code), out _)
                ? F(CampaignTexts.PlanCodeKey(code), Name(result?.Subject ?? "")) : (result?.Reason ?? "");
            return F("campaign.refuse.noplan", target, subject);
        }

        /// <summary>Resumes a paused plan at its recorded phase, never clearing it. Runs on the main thread.</summary>
        internal DialogueExecutionResult? Resume(Player player)
        {
            // The boss chain owns its own paused record; the campaign keeps resuming a campaign.
            DialogueExecutionResult? chain = ChainResume();
            // A non-null answer from the chain means it resumed; the campaign is only tried
            // otherwise.
            if (chain != null) return chain;
            return ResumeCampaign(player);
        }

        /// <summary>
        /// Resumption after a death recovery. If the recovery does not allow it, the record stays paused
        /// for the commander's normal Resume and the status is reported.
        /// </summary>
        internal DialogueExecutionResult? ResumeAfterRecovery(Player player, out CampaignRecoveryResume verdict)
        {
            // NotOpen also goes to Resume so a paused boss chain can still resume; other verdicts
            // leave the record paused and report its status. On those paths EnsureLoaded
            // succeeded, so orch is set.
            verdict = EnsureLoaded() && orch != null && !failed
                ? CampaignOrchestrator.AfterRecovery(orch.State)
                : CampaignRecoveryResume.NotOpen;
            if (verdict == CampaignRecoveryResume.Resume || verdict == CampaignRecoveryResume.NotOpen) return Resume(player);
            CompanionDiagnostics.Record(body, "campaign-resume", "after the death recovery: " + verdict + " (" +
                orch.State.Status + "/" + orch.State.Pause + "); left for the commander");
            return DialogueExecutionResult.Rejected(Cap(CampaignTexts.Status(orch, Template, Name)));
        }

        /// <summary>The plan's target, for a report after death. Empty when there is no plan.</summary>
        internal string TargetName
        {
            get { return loaded && !failed && orch != null ? orch.State.Plan?.TargetName ?? "" : ""; }
        }

        /// <summary>
        /// Returns null when nothing is open or a paused own goal should take the resume. Proposed
        /// is rejected like a missing permission, because Permission(true) is what starts it. A
        /// successful resume is saved before it is reported.
        /// </summary>
        DialogueExecutionResult? ResumeCampaign(Player player)
        {
            if (!EnsureLoaded() || orch == null || failed) return null;
            if (!orch.State.Open) return null;

            // A paused own goal is its record's to resume, not the campaign's.
            CompanionGoalLoop goal = GetComponent<CompanionGoalLoop>();
            if (goal != null && CampaignCommandWatch.ResumeGoesToGoal(goal.Open, goal.Active, orch.State.Status, orch.State.Pause))
                return null;

            rights = ReadRights();
            reader.Refresh(ctx, Live(), true);

            string planName = orch.State.Plan?.TargetName ?? "";
            switch (orch.Resume(ctx))
            {
                case CampaignResumeCode.NotOpen: return null;
                case CampaignResumeCode.PermissionOff:
                case CampaignResumeCode.Proposed:
                    return DialogueExecutionResult.Rejected(F("campaign.resume.permissionoff"));
                case CampaignResumeCode.SpentLimits:
                    return DialogueExecutionResult.Rejected(F("campaign.resume.spent"));
                case CampaignResumeCode.AlreadyRunning:
                    return DialogueExecutionResult.Accepted(Cap(F("campaign.resume.running", CampaignTexts.Brief(orch.State, Template))));
                default:
                    if (!Save(true)) return DialogueExecutionResult.Rejected(F("campaign.refuse.save"));
                    Flush();
                    return DialogueExecutionResult.Accepted(Cap(F("campaign.resume.done", planName, orch.State.DonePhases, orch.State.TotalPhases)));
            }
        }

        /// <summary>The answer cancellation gives. Runs on the thread that received the speech (main thread).</summary>
        internal DialogueExecutionResult? CancelGeneric(Player player)
        {
            // A running boss chain is cancelled together with any campaign.
            if (loaded && orch != null && orch.State.Open) return Cancel(player);
            // Without an open campaign, a running chain still goes through Cancel so it is
            // cancelled too.
            return ChainRunning() ? Cancel(player) : CancelCampaign(player);
        }

        /// <summary>
        /// The chain note is taken before the campaign is cancelled. Without a chain the campaign's
        /// answer stands; without a campaign the chain note is the answer; a rejected campaign
        /// cancellation wins; otherwise both texts are joined.
        /// </summary>
        internal DialogueExecutionResult? Cancel(Player player)
        {
            ChainCloseQuestion();
            string chain = ChainCancelNote();
            DialogueExecutionResult? result = CancelCampaign(player);
            if (chain.Length == 0) return result;
            if (!result.HasValue) return DialogueExecutionResult.Accepted(Cap(chain));
            if (!result.Value.Success) return result;
            return DialogueExecutionResult.Accepted(Cap(result.Value.Message + " " + chain));
        }

        /// <summary>
        /// The task decision uses the phase active before Cancel. A failed save returns its refusal
        /// before any task is cancelled.
        /// </summary>
        DialogueExecutionResult? CancelCampaign(Player player)
        {
            if (!EnsureLoaded() || orch == null || failed) return null;
            if (!orch.State.Open) return null;

            string name = orch.State.Plan?.TargetName ?? "";
            int done = orch.State.DonePhases, total = orch.State.TotalPhases;
            CampaignPhase active = orch.ActivePhase;
            bool stopTask = active != null && !SelfSteering(active.Kind) && active.Kind != CampaignPhaseKind.Deliver;

            orch.Cancel("player");
            EndTrip();                                         // stops the walk and its enforcement
            if (!Save(true)) return DialogueExecutionResult.Rejected(F("campaign.refuse.save"));
            if (stopTask)
            {
                try { body.CancelTask(); } catch (Exception) { }
            }
            Flush();
            return DialogueExecutionResult.Accepted(Cap(F("campaign.cancel.done", name, done, total)));
        }

        /// <summary>Owner-only permission. Revoke wins for the current tick.</summary>
        internal DialogueExecutionResult Permission(bool on)
        {
            // Rights are written before loading is checked, so permission changes even when no
            // campaign can load. Granting starts a Proposed record by resuming it. Revoking ticks
            // the orchestrator with zero time so it sees the revoked rights, ends the trip and
            // stops a non-self-steering task.
            if (failed) return DialogueExecutionResult.Rejected(F("campaign.refuse.state"));

            CampaignRights old = rights;
            CampaignRights next = on
                ? CampaignRights.Autonomy | CampaignRights.Boss | CampaignRights.Dungeon | CampaignRights.Build
                 | CampaignRights.FarTravel | CampaignRights.Containers
                : CampaignRights.None;
            if (!WriteRights(next))
            {
                rights = old;
                return DialogueExecutionResult.Rejected(F("campaign.refuse.save"));
            }

            if (!EnsureLoaded() || orch == null)
                return DialogueExecutionResult.Accepted(F(on ? "campaign.permission.on" : "campaign.permission.off"));

            if (on)
            {
                // Resuming is how a Proposed record becomes Running.
                if (orch.State.Status == CampaignStatus.Proposed)
                {
                    reader.Refresh(ctx, Live(), true);
                    string name = orch.State.Plan?.TargetName ?? "";
                    if (orch.Resume(ctx) == CampaignResumeCode.Resumed && Save(true))
                    {
                        Flush();
                        return DialogueExecutionResult.Accepted(Cap(F("campaign.permission.started", name)));
                    }
                }
                return DialogueExecutionResult.Accepted(F("campaign.permission.on"));
            }

            CampaignPhase current = orch.ActivePhase;
            bool stopTask = orch.State.Open && current != null && !SelfSteering(current.Kind) && current.Kind != CampaignPhaseKind.Deliver;

            if (orch.State.Open)
            {
                // The tick sees the revoked rights at once.
                reader.Refresh(ctx, Live(), true);
                try { orch.Tick(ctx, 0); } catch (Exception) { }
                EndTrip();
                Flush(true);
                if (stopTask)
                {
                    try { body.CancelTask(); } catch (Exception) { }
                }
            }
            return DialogueExecutionResult.Accepted(F("campaign.permission.off"));
        }

        // ---------- seam for the goal module's execution ----------

        internal CampaignContext GoalFacts { get { return ctx; } }
        /// <summary>
        /// Null unless loaded and not failed.
        /// </summary>
        internal CampaignState GoalState { get { return loaded && !failed && orch != null ? orch.State : null; } }

        /// <summary>
        /// Cancels only the open plan with this exact id; its events are taken and dropped, so the
        /// cancellation is not reported.
        /// </summary>
        internal bool ReleaseMaterials(string campaignId)
        {
            if (string.IsNullOrEmpty(campaignId) || !loaded || failed || orch == null ||
                !orch.State.Open || orch.State.Plan == null || !string.Equals(orch.State.Plan.Id, campaignId, StringComparison.Ordinal))
                return false;

            orch.Cancel("materials delivered");
            EndTrip();
            orch.TakeEvents();
            Save(true);
            return true;
        }

        /// <summary>
        /// A goal whose bill runs out asks its own campaign for the same pieces. Runs on the thread that received the speech (main thread).
        /// </summary>
        internal DialogueExecutionResult OrderMaterials(Player player, string display, IEnumerable<KeyValuePair<string, int>> bill, out string campaignId)
        {
            // Items are kept only with a non-empty id the knowledge knows and a positive amount,
            // sorted by amount descending then id ordinal, at most 8, each capped at 100000.
            // Example: Wood 20, Stone 20, Resin 5 gives Stone, Wood, Resin. Unlike Order, an
            // already satisfied bill is accepted, and the display name is cut to 160 characters.
            campaignId = "";
            if (player == null || player.GetPlayerID() != body.Commander) return DialogueExecutionResult.Rejected(F("campaign.refuse.local"));
            KnowledgeCampaignAdapter kb = CampaignKnowledgeSource.Adapter;
            if (kb == null) return DialogueExecutionResult.Rejected(F("campaign.refuse.notready"));
            if (failed) return DialogueExecutionResult.Rejected(F("campaign.refuse.state"));
            if (!EnsureLoaded() || orch == null) return DialogueExecutionResult.Rejected(F("campaign.refuse.notready"));
            if (orch.State.Open) return DialogueExecutionResult.Rejected(Cap(F("campaign.refuse.exists", orch.State.Plan?.TargetName ?? "")));

            // Order matches the portable request shape: non-increasing amount, then case-sensitive id.
            List<CampaignTarget> targets = (bill ?? new KeyValuePair<string, int>[0])
                .Where(p => p.Key != null && p.Key.Length > 0 && p.Value > 0 && kb.Item(p.Key) != null)
                .OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
                .Take(8)
                .Select(p => new CampaignTarget(p.Key, Math.Min(p.Value, 100000)) { Kind = CampaignTargetKind.Item, Mode = 3 })
                .ToList();
            if (targets.Count == 0) return DialogueExecutionResult.Rejected(F("campaign.refuse.invalid"));

            ZDO zdo = view.GetZDO();
            string baseNote = EnsureBase(zdo, out bool baseWritten, out bool baseFailed);
            if (baseFailed) return DialogueExecutionResult.Rejected(F("campaign.refuse.save"));

            rights = ReadRights();
            reader.Invalidate();
            reader.Refresh(ctx, Live(), true);

            ChainCloseQuestion();
            int generation = orch.State.Plan != null ? orch.State.Plan.Generation + 1 : 1;
            var request = new CampaignRequest
            {
                Id = Guid.NewGuid().ToString("N"), Generation = generation, Owner = body.Commander,
                Kind = CampaignKind.ItemSet, TargetName = (display ?? "").Length <= 160 ? (display ?? "") : display.Substring(0, 160),
                Targets = targets, Delivery = CampaignDelivery.Keep, CreatedUtcTicks = DateTime.UtcNow.Ticks
            };
            CampaignStartOutcome outcome = orch.Start(request, ctx);
            switch (outcome.Code)
            {
                case CampaignStartCode.Satisfied:
                    ForgetBase(zdo, baseWritten);
                    return DialogueExecutionResult.Accepted(Cap(F("campaign.satisfied", request.TargetName)));
                case CampaignStartCode.Invalid:
                    ForgetBase(zdo, baseWritten);
                    return DialogueExecutionResult.Rejected(F("campaign.refuse.invalid"));
                case CampaignStartCode.AlreadyOpen:
                    ForgetBase(zdo, baseWritten);
                    return DialogueExecutionResult.Rejected(F("campaign.refuse.busy"));
                case CampaignStartCode.NeedsHelp:
                    ForgetBase(zdo, baseWritten);
                    return DialogueExecutionResult.Rejected(Cap(NoPlanText(request.TargetName, outcome.Result)));
            }

            CampaignPlan plan = outcome.Plan;
            if (!Save(true))
            {
                orch.Reset();
                ForgetBase(zdo, baseWritten);
                return DialogueExecutionResult.Rejected(F("campaign.refuse.save"));
            }
            Flush();
            campaignId = plan.Id;
            int reportable = 0; foreach (CampaignPhase p in plan.Phases) if (p.Kind != CampaignPhaseKind.ReturnToRole) reportable++;
            return DialogueExecutionResult.Accepted(Cap((baseNote.Length > 0 ? baseNote + " " : "") +
                F(outcome.Code == CampaignStartCode.Proposed ? "campaign.proposed" : "campaign.accepted",
                  plan.TargetName, reportable, CampaignTexts.PlanLine(plan, Template, Name))));
        }

        /// <summary>
        /// The needed materials the companion's own death left carried, so a new trip can use them first.
        /// Peeking changes nothing.
        /// </summary>
        internal bool TryPeekKeptLoot(out List<KeptLootPlace> places, out Func<string, bool> huntResumes)
        {
            // Outputs are set before the load check, so a false return still gives an empty list
            // and a predicate that always answers false. The predicate matches only the current
            // hunt phase of an open campaign not paused by a new command, manually or for a lost
            // owner; its names are normalized, and the predicate itself compares without
            // normalizing.
            places = new List<KeptLootPlace>();
            huntResumes = _ => false;
            if (!EnsureLoaded() || orch == null) return false;

            CampaignState state = orch.State;
            places = KeptLootRules.Peek(state.Board);

            // A kill of the creature the current hunt phase is after counts toward resuming that hunt.
            List<CampaignPhase> phases = state.Plan?.Phases;
            int current = state.Current;
            if (state.Open && state.Pause != CampaignPause.NewCommand && state.Pause != CampaignPause.Manual &&
                state.Pause != CampaignPause.OwnerLost && phases != null && current >= 0 && current < phases.Count &&
                phases[current].Kind == CampaignPhaseKind.HuntCreature)
            {
                var subjects = new HashSet<string>(StringComparer.Ordinal);
                foreach (string subject in phases[current].Subjects) subjects.Add(HuntKillTally.Norm(subject));
                huntResumes = subject => subjects.Contains(subject);
            }
            return true;
        }

        /// <summary>Drops one kept member once its items are in. Returns true when something was actually forgotten.</summary>
        internal bool ForgetKeptLoot(KeptLootPlace place)
        {
            // Saves with force only when a member was really removed.
            if (!EnsureLoaded() || orch == null) return false;
            bool forgot = KeptLootRules.Forget(orch.State.Board, place);
            if (forgot) Save(true);
            return forgot;
        }
    }
}
