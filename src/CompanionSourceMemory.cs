/*
 * Keeps the companion's memory of where resources can be gathered, stored in its networked object
 * under one key, and feeds it from harvest events, place observations, damage and finished
 * surveys. Every entry point goes through EnsureLoaded, which loads only while this peer owns a
 * living body with no peer connections. A failed load sets a sticky flag that blocks all further
 * use until ownership is gained again. Update runs on a half-second tick: it periodically lets the
 * journal decide whether to save, then tries to start any pending scout request. Advice calls can
 * queue a scout request that StepPending turns into a survey, and FoldSurvey later matches the
 * finished plan by id, folds the outcome into memory, saves at once and reports it.
 * NoteHarvestTarget records which source the later reached, blocked and yield notes refer to.
 */
using System.Text;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Altarex.Valheim.LivingCompanion.Core.Sources;
using Altarex.Valheim.LivingCompanion.Dialogue;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The body-side half of resource-source memory. Owner-authoritative,
    /// gated like every other companion writer, and explicit about loss:
    /// an unreadable journal disables this component - it never hands out
    /// an empty replacement memory that a later save could overwrite.
    /// </summary>
    public sealed class CompanionSourceMemory : MonoBehaviour
    {
        public const string ZdoKey = "lc_srcmem_v1";

        /// <summary>
        /// Update only does work once its accumulated frame time reaches this, so all journal work
        /// runs at most about twice a second.
        /// </summary>
        internal const float TickSeconds = 0.5f;
        /// <summary>
        /// Measured in accumulated tick time, so the flush check runs on the first tick at or after
        /// five seconds, not exactly at five.
        /// </summary>
        internal const float FlushCheckSeconds = 5f;
        /// <summary>
        /// A queued scout request expires this many seconds of game time after it was queued,
        /// whether or not it ever started.
        /// </summary>
        internal const float PendingSeconds = 90f;
        /// <summary>
        /// Minimum spacing between attempts to start the pending scout; each attempt pushes the
        /// next one out by this much, even if it returns early.
        /// </summary>
        internal const float PendingRetrySeconds = 2f;
        /// <summary>
        /// Minimum spacing between recorded empty-scan notes, so repeated scans of the same area do
        /// not flood memory.
        /// </summary>
        internal const float ScanNoteSeconds = 30f;

        // Order in which remembered resources are described in the summary;
        // at most three are shown.
        private static readonly SourceResource[] SummaryOrder =
        {
            SourceResource.CopperOre,
            SourceResource.TinOre,
            SourceResource.IronScrap,
            SourceResource.SilverOre,
            SourceResource.Stone,
            SourceResource.Flint,
            SourceResource.Wood,
        };

        /// <summary>
        /// Journal store over the companion's networked byte arrays. A read needs only a valid
        /// view, but a write also needs ownership. Either check failing throws rather than
        /// returning or discarding data quietly.
        /// </summary>
        private sealed class ZdoSourceStore : IPlaceJournalStore
        {
            private readonly ZNetView owner;

            internal ZdoSourceStore(ZNetView owner)
            {
                this.owner = owner;
            }

            public byte[] Read(string key)
            {
                if (owner == null || !owner.IsValid())
                {
                    throw new System.InvalidOperationException("NPC state unavailable");
                }

                return owner.GetZDO().GetByteArray(key);
            }

            public void Write(string key, byte[] value)
            {
                if (owner == null || !owner.IsValid() || !owner.IsOwner())
                {
                    throw new System.InvalidOperationException("NPC state is not owned here");
                }

                owner.GetZDO().Set(key, value);
            }
        }

        // Adapts the place layer's known-map record to the read-only
        // known-map protocol.
        private sealed class KnownMap : IKnownMapView
        {
            private readonly CompanionMap map;

            internal KnownMap(CompanionMap map)
            {
                this.map = map;
            }

            public bool IsKnown(float x, float z) => map.IsKnownAt(x, z);
        }

        /// <summary>
        /// Pairs the request that started a survey with the plan id the scout returned, so
        /// FoldSurvey can tell its own survey from any other completed one.
        /// </summary>
        private sealed class ActiveScout
        {
            internal ScoutRequest Request;
            internal string PlanId = "";
        }

        private ZNetView view;
        private CompanionHumanoid body;
        private ResourceSourceJournal journal;
        private ZdoSourceStore store;
        /// <summary>
        /// Set only after a successful load; once set, EnsureLoaded stops rechecking ownership and
        /// just reports whether a journal exists.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Sticky: once a load fails, EnsureLoaded returns false at once and nothing reads or
        /// writes memory until ResetState clears it on regaining ownership.
        /// </summary>
        private bool failed;
        private string loadError = "";
        /// <summary>
        /// Ownership seen on the previous frame, used to detect the moment this peer becomes owner.
        /// </summary>
        private bool wasOwner;
        private float tickTimer;
        private float flushTimer;
        /// <summary>
        /// World ticks of the last place sync, passed to the feed as the lower bound. It is zero
        /// after a reset, so the first sync after loading starts from zero.
        /// </summary>
        private long syncWatermark;
        private ScoutRequest pending;
        private float pendingUntil;
        /// <summary>
        /// Time.time before which StepPending will not try again; zero lets the next tick try at
        /// once.
        /// </summary>
        private float pendingRetry;
        private ActiveScout active;
        /// <summary>
        /// Negative infinity makes Time.time minus this infinite, so the first empty scan always
        /// passes the 30-second throttle.
        /// </summary>
        private float lastScanNote = float.NegativeInfinity;
        private string lastAdvice = "";
        private string lastOutcome = "";
        private string lastStartRefusal = "";
        // The harvest target last asked for, for yield/failure attribution.
        private int lastHarvestSourceId;
        private SourceResource lastHarvestResource = SourceResource.None;
        /// <summary>
        /// The source already marked reachable, so NoteHarvestReached records each target once
        /// until a new target is noted.
        /// </summary>
        private int reachedSourceId;

        public bool PersistenceError => failed;

        public string LastError => failed ? loadError : "";

        public ResourceSourceMemory Memory => journal?.Memory;

        public bool ScoutPending => pending != null;

        public bool ScoutActive => active != null;

        internal string LastAdvice => lastAdvice;

        internal string LastOutcome => lastOutcome;

        internal string LastStartRefusal => lastStartRefusal;

        private static string Translate(string key, string ru, string en) =>
            CompanionLocalization.Text(key, ru, en);

        /// <summary>
        /// Ownership here means a valid, owned view, a living body and zero peer connections, so
        /// memory only loads in a session with no connected peers.
        /// </summary>
        private bool Owned =>
            view != null && view.IsValid() && view.IsOwner() &&
            body != null && !body.IsDead() &&
            ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0;

        /// <summary>
        /// The store is built even if the view is missing; every read or write then throws.
        /// </summary>
        private void Awake()
        {
            view = GetComponent<ZNetView>();
            body = GetComponent<CompanionHumanoid>();
            store = new ZdoSourceStore(view);
        }

        /// <summary>
        /// Converts network time in seconds into ticks of 100 nanoseconds, so 12.5 seconds becomes
        /// 125,000,000. long.MinValue is the no-time sentinel, and every caller skips its note on
        /// it. The 9e10 second cap keeps the product (9e17) below long.MaxValue (about 9.22e18).
        /// </summary>
        private static long WorldTicks()
        {
            if (ZNet.instance == null)
            {
                return long.MinValue;
            }

            double seconds = ZNet.instance.GetTimeSeconds();
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) ||
                seconds < 0.0 || seconds > 9e10)
            {
                return long.MinValue;
            }

            return (long)(seconds * 1e7);
        }

        /// <summary>
        /// Clears load state so the next EnsureLoaded reloads from the current networked data
        /// instead of reusing state held from an earlier ownership. Timers, last texts and the scan
        /// throttle are left as they were.
        /// </summary>
        private void ResetState()
        {
            loaded = false;
            failed = false;
            loadError = "";
            journal = null;
            syncWatermark = 0L;
            pending = null;
            active = null;
            lastHarvestSourceId = 0;
            lastHarvestResource = SourceResource.None;
            reachedSourceId = 0;
        }

        /// <summary>
        /// Returns true only when a journal is loaded. The failed check comes first so a broken
        /// journal is never retried. The loaded check comes second so later calls skip the
        /// ownership test. A missing world id leaves the state unloaded, so a later call can retry.
        /// </summary>
        private bool EnsureLoaded()
        {
            if (failed)
            {
                return false;
            }

            if (loaded)
            {
                return journal != null;
            }

            if (!Owned || store == null || ZNet.instance == null)
            {
                return false;
            }

            long world = ZNet.instance.GetWorldUID();
            if (world == 0L)
            {
                return false;
            }

            try
            {
                // Load reports a null journal through its return value with a reason in loadError;
                // both that and a thrown exception set the sticky failure.
                journal = ResourceSourceJournal.Load(store, world, out loadError);
                if (journal == null)
                {
                    failed = true;
                    return false;
                }

                loaded = true;
                return true;
            }
            catch (System.Exception exception)
            {
                failed = true;
                loadError = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs checks in order: valid view, ownership change, death, peer count, tick gate, load,
        /// periodic flush, then the pending scout. Any early return stops every later step for that
        /// frame.
        /// </summary>
        private void Update()
        {
            if (view == null || !view.IsValid() || body == null ||
                ZNet.instance == null)
            {
                return;
            }

            bool owner = view.IsOwner();
            // Gaining ownership resets load state, and the reload happens on the next tick.
            if (owner && !wasOwner)
            {
                ResetState();
            }

            wasOwner = owner;
            if (!owner)
            {
                return;
            }

            // A dead body drops its scout requests but keeps the loaded journal for when it can
            // act again.
            if (body.IsDead())
            {
                DropRequests();
                return;
            }

            // With peers connected nothing advances, including the tick and flush timers.
            if (ZNet.instance.GetPeerConnections() != 0)
            {
                return;
            }

            tickTimer += Time.deltaTime;
            if (tickTimer < TickSeconds)
            {
                return;
            }

            // The whole accumulated time carries into the flush timer, so frames totalling 0.52
            // seconds add 0.52, not 0.5.
            float elapsed = tickTimer;
            tickTimer = 0f;
            // Until a load succeeds the flush timer does not advance and pending scouts are not
            // stepped.
            if (!EnsureLoaded() || journal == null)
            {
                return;
            }

            flushTimer += elapsed;
            if (flushTimer >= FlushCheckSeconds)
            {
                flushTimer = 0f;
                // Changes are noted before asking whether to flush. The journal decides using
                // unscaled real time, which a change in game time scale does not affect.
                journal.NoteChanges();
                if (journal.ShouldFlush(Time.unscaledTimeAsDouble))
                {
                    FlushNow();
                }
            }

            StepPending();
        }

        /// <summary>
        /// An active survey record dropped here makes a later FoldSurvey for that plan treat it as
        /// unrequested.
        /// </summary>
        private void DropRequests()
        {
            pending = null;
            active = null;
        }

        /// <summary>
        /// Returns the journal's own save result. A failed save is only recorded in diagnostics and
        /// does not set the failed flag, so later flushes can still try.
        /// </summary>
        private bool FlushNow()
        {
            if (journal == null || store == null)
            {
                return false;
            }

            bool saved = journal.Flush(store, Time.unscaledTimeAsDouble);
            if (!saved)
            {
                CompanionDiagnostics.Record(body, "srcmem-save-failed", "source_journal");
            }

            return saved;
        }

        /// <summary>
        /// Saves one last time only if memory loaded, has not failed and this peer still owns the
        /// view. Unlike the ownership gate used elsewhere, it does not check death or peer count.
        /// Any exception is recorded by type name so teardown continues.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (loaded && journal != null && view != null &&
                    view.IsValid() && view.IsOwner() && !failed)
                {
                    journal.NoteChanges();
                    FlushNow();
                }
            }
            catch (System.Exception exception)
            {
                CompanionDiagnostics.Record(body, "srcmem-save-failed",
                    "teardown " + exception.GetType().Name);
            }
        }

        // World unload: flushes the same way the destroy callback does.
        internal void FlushForUnload()
        {
            // A later real destroy runs the same checks again, so memory may be flushed twice;
            // whether that writes again is up to the journal.
            OnDestroy();
        }

        // The place journal has just folded newly committed knowledge
        // (owner-side only, by its own gate). Feed it in since the last sync.
        internal void OnPlacesObserved(ObservedPlaceBook book)
        {
            if (book == null || !EnsureLoaded() || journal == null)
            {
                return;
            }

            // If world time is unavailable the watermark is left unchanged, so those places are
            // fed on a later call.
            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return;
            }

            CompanionScout scout = GetComponent<CompanionScout>();
            // Whether a survey is running is passed with the places, so sightings made during a
            // scan can be told apart.
            bool scanning = scout != null && scout.SurveyActive;
            ResourceSourceFeed.FromPlaces(journal.Memory, book, syncWatermark,
                scanning, BiomeAt);
            syncWatermark = now;
            journal.NoteChanges();
        }

        /// <summary>
        /// Looks up the biome at ground height zero and narrows the enum to ushort. Any exception
        /// from the lookup gives 0.
        /// </summary>
        private static ushort BiomeAt(float x, float z)
        {
            try
            {
                return (ushort)Heightmap.FindBiome(new Vector3(x, 0f, z));
            }
            catch (System.Exception)
            {
                return 0;
            }
        }

        // A real forward task put `target` in front of the worker - the
        // sighting is the requested prefab, so the recorded resource is the
        // requested one, never a native fallback.
        internal void NoteHarvestTarget(NativeHarvestTarget target)
        {
            if (target == null || !EnsureLoaded() || journal == null)
            {
                return;
            }

            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return;
            }

            SourceResource resource = ResourceSourceRules.FromItem(target.RequestedPrefab);
            if (resource == SourceResource.None)
            {
                return;
            }

            // Prefers the live source object's position and falls back to the hit point when the
            // object is gone.
            Vector3 position = target.Source != null
                ? target.Source.transform.position
                : target.HitPoint;
            SourceSighting sighting = ResourceSourceFeed.FromNativeTarget(resource,
                position.x, position.y, position.z,
                target.SourceId.UserID, target.SourceId.ID, target.ToolTier,
                BiomeAt(position.x, position.z));
            journal.Memory.Observe(sighting, now, out ResourceSource recorded);
            // If Observe records nothing, the id becomes 0, which turns off the reached, blocked
            // and yield notes until the next target.
            lastHarvestSourceId = recorded != null ? recorded.Id : 0;
            lastHarvestResource = resource;
            // Cleared so the new target can be marked reachable even if it has the same id as the
            // last one reached.
            reachedSourceId = 0;
            journal.NoteChanges();
        }

        internal void NoteHarvestReached()
        {
            // Skips when no target is known or this target was already marked reachable.
            if (lastHarvestSourceId == 0 || reachedSourceId == lastHarvestSourceId ||
                !EnsureLoaded() || journal == null)
            {
                return;
            }

            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return;
            }

            reachedSourceId = lastHarvestSourceId;
            journal.Memory.NoteReachable(lastHarvestSourceId, now);
            journal.NoteChanges();
        }

        // Native targeting refused the last harvest target: recorded as a
        // failure for that source. Wood is exempt.
        internal void NoteHarvestBlocked(HarvestBlockReason reason)
        {
            // Wood is checked before loading, so blocked wood targets never touch memory.
            if (lastHarvestSourceId == 0 || lastHarvestResource == SourceResource.Wood ||
                !EnsureLoaded() || journal == null)
            {
                return;
            }

            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return;
            }

            journal.Memory.NoteFailure(lastHarvestSourceId,
                ResourceSourceFeed.FailureOf(reason), now);
            journal.NoteChanges();
        }

        /// <summary>
        /// No dedupe: each call records one more yield for the last target.
        /// </summary>
        internal void NoteHarvestYield()
        {
            if (lastHarvestSourceId == 0 || !EnsureLoaded() || journal == null)
            {
                return;
            }

            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return;
            }

            journal.Memory.NoteYield(lastHarvestSourceId, now);
            journal.NoteChanges();
        }

        // The companion's own scan found nothing in the loaded area. Accept
        // both the status-code English fallback and any localized rendering
        // of the same caption, so the recording never depends on the
        // display language.
        internal void NoteHarvestScanEmpty(string prefab, Vector3 anchor,
            float radius, string status)
        {
            // Only a clean nothing-found status counts; any other status, including null, is
            // ignored.
            bool cleanEmpty = ResourceSourceFeed.IsCleanNothingFound(status) ||
                              (status != null &&
                               status.StartsWith(PluginText.T("harvest.nothing_in_loaded_area"),
                               System.StringComparison.Ordinal));
            if (!cleanEmpty || !EnsureLoaded() || journal == null)
            {
                return;
            }

            // The throttle is stamped before the time and resource checks, so a call that then
            // fails on them still uses up the 30-second window.
            if (Time.time - lastScanNote < ScanNoteSeconds)
            {
                return;
            }

            lastScanNote = Time.time;
            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return;
            }

            SourceResource resource = ResourceSourceRules.FromItem(prefab);
            if (resource == SourceResource.None)
            {
                return;
            }

            Vector3 own = transform.position;
            // Both the scan anchor with its radius and the companion's own position are recorded,
            // since the two can differ.
            journal.Memory.NoteAreaScanned(resource, anchor.x, anchor.z, radius,
                own.x, own.z, now);
            journal.NoteChanges();
        }

        internal void NoteDamage(float damage)
        {
            if (!EnsureLoaded() || journal == null)
            {
                return;
            }

            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return;
            }

            Vector3 position = transform.position;
            // NoteHarm returns how much memory it changed; changes are noted only when that is
            // positive.
            if (journal.Memory.NoteHarm(position.x, position.z, damage, now) > 0)
            {
                journal.NoteChanges();
            }
        }

        // A finished survey is evidence: fold whatever its own sensors
        // committed, plus the coarse area-scanned claim.
        internal void FoldSurvey(SurveyPlan plan)
        {
            if (plan == null || !EnsureLoaded() || journal == null)
            {
                return;
            }

            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return;
            }

            // Places are refreshed from the map before folding, so sightings the survey's own
            // sensors made are already in memory.
            CompanionMap map = GetComponent<CompanionMap>();
            if (map != null)
            {
                OnPlacesObserved(map.Places);
            }

            // Only a plan whose id matches the active scout counts as requested, and only then is
            // the active record cleared. Any other survey folds as a generic completed-survey
            // request built from the plan's anchor and radius.
            bool requested = active != null && active.PlanId == plan.Id;
            ScoutRequest request;
            if (requested)
            {
                request = active.Request;
                active = null;
            }
            else
            {
                request = ScoutRequest.ForCompletedSurvey(plan.AnchorX,
                    plan.AnchorZ, plan.Radius, now);
            }

            int coverage = SurveyGeometry.CoveragePercent(plan);
            ScoutOutcome outcome = SourceScoutFold.Fold(journal.Memory, request,
                plan.StartWorldTicks, coverage, now);
            journal.NoteChanges();
            // Saves at once instead of waiting for the periodic flush check.
            FlushNow();

            // Unrequested surveys and requests without a resource fold silently, with no status or
            // report.
            if (!requested || request.Resource == SourceResource.None)
            {
                return;
            }

            lastOutcome = ResourceSourceText.Outcome(Translate, outcome);
            if (body != null)
            {
                body.Status = lastOutcome;
            }

            CompanionReports reports = GetComponent<CompanionReports>();
            if (reports != null)
            {
                reports.NoteSourceMemory(lastOutcome,
                    outcome.Found > 0 || outcome.TargetConfirmed);
            }
        }

        /// <summary>
        /// Returns the highest tool tier among usable items of the matching skill, or -1 when there
        /// is none. For copper, a tier-2 pickaxe plus a tier-3 one at zero durability gives 2.
        /// Stone and flint always get -1.
        /// </summary>
        private int BestToolTier(SourceResource resource)
        {
            Skills.SkillType skill;
            if (resource == SourceResource.Wood)
            {
                skill = Skills.SkillType.Axes;
            }
            else if (resource == SourceResource.CopperOre ||
                     resource == SourceResource.TinOre ||
                     resource == SourceResource.IronScrap ||
                     resource == SourceResource.SilverOre)
            {
                skill = Skills.SkillType.Pickaxes;
            }
            else
            {
                return -1;
            }

            int best = -1;
            Inventory inventory = body?.GetInventory();
            if (inventory == null)
            {
                return -1;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared == null || item.m_shared.m_skillType != skill)
                {
                    continue;
                }

                if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                {
                    continue;
                }

                best = System.Math.Max(best, item.m_shared.m_toolTier);
            }

            return best;
        }

        /// <summary>
        /// If reading night or wet weather throws, both stay false. Results are capped at five,
        /// with normal tolerance. When no harvesting component exists, IsBlocked is null.
        /// </summary>
        private SourceQuery BuildQuery(SourceResource resource, long now,
            ObservedPlaceBook book)
        {
            Vector3 position = transform.position;
            bool night = false;
            bool badWeather = false;
            try
            {
                night = EnvMan.IsNight();
                badWeather = EnvMan.IsWet();
            }
            catch (System.Exception)
            {
            }

            CompanionHarvesting harvesting = GetComponent<CompanionHarvesting>();
            return new SourceQuery
            {
                Resource = resource,
                X = position.x,
                Z = position.z,
                NowTicks = now,
                ToolTier = BestToolTier(resource),
                Tolerance = SourceTolerance.Normal,
                Night = night,
                BadWeather = badWeather,
                Dangers = book != null ? ResourceSourceFeed.DangersFrom(book) : null,
                IsBlocked = harvesting != null
                    ? harvesting.IsSourceBlocked
                    : (System.Func<HarvestSourceKey, bool>)null,
                MaxResults = 5,
            };
        }

        /// <summary>
        /// The owner's position is filled only when the local player is this companion's commander
        /// and alive; otherwise it is zero with OwnerKnown false. Surveys are allowed only when the
        /// companion stands in the Meadows, and a failed biome lookup disallows them.
        /// </summary>
        private SourceScoutContext BuildContext(SourceResource resource, long now,
            ObservedPlaceBook book)
        {
            Vector3 position = transform.position;
            Player player = Player.m_localPlayer;
            bool ownerKnown = player != null && body != null &&
                              player.GetPlayerID() == body.Commander &&
                              !player.IsDead();
            CompanionMap map = GetComponent<CompanionMap>();
            bool biomeAllowed = false;
            try
            {
                biomeAllowed = Heightmap.FindBiome(position) == Heightmap.Biome.Meadows;
            }
            catch (System.Exception)
            {
            }

            return new SourceScoutContext
            {
                Resource = resource,
                X = position.x,
                Y = position.y,
                Z = position.z,
                OwnerKnown = ownerKnown,
                OwnerX = ownerKnown ? player.transform.position.x : 0f,
                OwnerZ = ownerKnown ? player.transform.position.z : 0f,
                SurveyBiomeAllowed = biomeAllowed,
                Map = map != null ? new KnownMap(map) : null,
                Dangers = book != null ? ResourceSourceFeed.DangersFrom(book) : null,
                NowTicks = now,
            };
        }

        // The chain's advice verdict. An action request within survey bounds
        // is queued for a bounded survey; an ask-player verdict is noted in
        // memory.
        internal string AdviseForChain(string item)
        {
            // Returns null when memory or time is unavailable, the item is not a tracked resource,
            // or the advice has no chain text.
            if (!EnsureLoaded() || journal == null || body == null)
            {
                return null;
            }

            SourceResource resource = ResourceSourceRules.FromItem(item);
            long now = WorldTicks();
            if (resource == SourceResource.None || now == long.MinValue)
            {
                return null;
            }

            ObservedPlaceBook book = GetComponent<CompanionMap>()?.Places;
            SourceAdvice advice = ResourceSourceAdvisor.Advise(journal.Memory,
                BuildQuery(resource, now, book),
                BuildContext(resource, now, book),
                Translate, body.CanInteractLocally());
            lastAdvice = advice.FullText;

            ScoutRequest request = advice.Request;
            // An in-bounds action replaces any existing pending request, restarts its 90-second
            // expiry and clears the retry wait so the next tick may try to start it.
            if (request.IsAction && request.WithinSurveyBounds)
            {
                pending = request;
                pendingUntil = Time.time + PendingSeconds;
                pendingRetry = 0f;
                lastStartRefusal = "";
            }
            else if (request.Kind == ScoutRequestKind.AskPlayer)
            {
                Vector3 position = transform.position;
                journal.Memory.NoteAsked(resource, position.x, position.z, now);
                journal.NoteChanges();
            }

            return advice.ChainText.Length != 0 ? advice.ChainText : null;
        }

        /// <summary>
        /// Ranks remembered sources for the item and turns the result into a reach verdict; returns
        /// the default reach when memory, time or the resource is unavailable.
        /// </summary>
        internal TaskReach ReachForChain(string item)
        {
            if (!EnsureLoaded() || journal == null || body == null)
            {
                return default;
            }

            SourceResource resource = ResourceSourceRules.FromItem(item);
            long now = WorldTicks();
            if (resource == SourceResource.None || now == long.MinValue)
            {
                return default;
            }

            ObservedPlaceBook book = GetComponent<CompanionMap>()?.Places;
            SourceQuery query = BuildQuery(resource, now, book);
            return SourceTaskReach.Decide(
                ResourceSourceQueries.Query(journal.Memory, query),
                query.Tolerance);
        }

        // A hunt's own area scout: the same bounded survey and the same
        // outcome fold the chain path uses, requested without a chain result
        // (a hunt has no item to advise on).
        internal HuntScoutRefusal RequestAreaScout(bool permitted)
        {
            // Refusals are checked in a fixed order: no memory, already scouting, not permitted,
            // no world time, then no in-bounds plan.
            if (!EnsureLoaded() || journal == null || body == null)
            {
                return HuntScoutRefusal.NoMemory;
            }

            if (pending != null || active != null)
            {
                return HuntScoutRefusal.AlreadyScouting;
            }

            if (!permitted)
            {
                return HuntScoutRefusal.NotPermitted;
            }

            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return HuntScoutRefusal.Unavailable;
            }

            ObservedPlaceBook book = GetComponent<CompanionMap>()?.Places;
            ScoutRequest request = SourceScoutPlanner.PlanArea(journal.Memory,
                BuildContext(SourceResource.None, now, book));
            if (!request.IsAction || !request.WithinSurveyBounds)
            {
                lastStartRefusal = "";
                return HuntScoutRefusal.NoPlan;
            }

            pending = request;
            pendingUntil = Time.time + PendingSeconds;
            pendingRetry = 0f;
            lastStartRefusal = "";
            return HuntScoutRefusal.None;
        }

        /// <summary>
        /// Same advice as AdviseForChain, but it assumes local interaction is possible, does not
        /// keep the text and never queues or notes requests.
        /// </summary>
        internal string HintFor(string item)
        {
            if (!EnsureLoaded() || journal == null || body == null)
            {
                return null;
            }

            SourceResource resource = ResourceSourceRules.FromItem(item);
            long now = WorldTicks();
            if (resource == SourceResource.None || now == long.MinValue)
            {
                return null;
            }

            ObservedPlaceBook book = GetComponent<CompanionMap>()?.Places;
            SourceAdvice advice = ResourceSourceAdvisor.Advise(journal.Memory,
                BuildQuery(resource, now, book),
                BuildContext(resource, now, book),
                Translate, true);
            return advice.ChainText.Length != 0 ? advice.ChainText : null;
        }

        /// <summary>
        /// Needs a loaded journal; it is only called from SummaryLine after loading.
        /// </summary>
        private string DescribeSource(SourceResource resource, long now,
            ObservedPlaceBook book)
        {
            SourceQueryResult query = ResourceSourceQueries.Query(journal.Memory,
                BuildQuery(resource, now, book));
            return ResourceSourceText.Ranking(Translate, query, 2);
        }

        /// <summary>
        /// Appends rankings for up to three remembered resources in SummaryOrder, then the last
        /// outcome. With copper, stone, flint and wood remembered, it describes copper, stone and
        /// flint and stops.
        /// </summary>
        internal string SummaryLine()
        {
            if (failed)
            {
                return "";
            }

            if (!EnsureLoaded() || journal == null)
            {
                return "";
            }

            long now = WorldTicks();
            if (now == long.MinValue)
            {
                return "";
            }

            StringBuilder text = new StringBuilder(
                ResourceSourceText.Summary(Translate, journal.Memory, now));
            ObservedPlaceBook book = GetComponent<CompanionMap>()?.Places;
            int described = 0;
            foreach (SourceResource resource in SummaryOrder)
            {
                if (described >= 3)
                {
                    break;
                }

                if (journal.Memory.CountOf(resource) == 0)
                {
                    continue;
                }

                text.Append('\n').Append(DescribeSource(resource, now, book));
                described++;
            }

            if (lastOutcome.Length > 0)
            {
                text.Append('\n').Append(lastOutcome);
            }

            return text.ToString();
        }

        // Pending scout requests start a bounded survey once no task is
        // active; a stale request simply drops.
        private void StepPending()
        {
            if (pending == null)
            {
                return;
            }

            // Expiry is checked before the retry wait, so an expired request is dropped even
            // during a wait.
            if (Time.time > pendingUntil)
            {
                pending = null;
                return;
            }

            if (Time.time < pendingRetry)
            {
                return;
            }

            // The retry time is set before the checks below, so every blocked attempt waits two
            // seconds.
            pendingRetry = Time.time + PendingRetrySeconds;
            CompanionScout scout = GetComponent<CompanionScout>();
            Player player = Player.m_localPlayer;
            // Starts only when a scout exists, the local player is present, no scout task is
            // running, the body is not already scouting and can interact locally.
            if (scout == null || player == null || body == null ||
                scout.HasActiveTask || body.Mode == CompanionMode.Scout ||
                !body.CanInteractLocally())
            {
                return;
            }

            string code = CompanionStatusReporter.CodeFor(body);
            // No survey starts while the companion is paused for danger or retreating.
            if (code == ActivityStatusTexts.CodeOf(ActivityReason.PausedForDanger) ||
                code == ActivityStatusTexts.CodeOf(ActivityReason.Retreating))
            {
                return;
            }

            ScoutRequest request = pending;
            if (!scout.StartSourceScout(player, request, out string planId,
                out string refusal))
            {
                // A refused start keeps the request pending, so it is retried until it expires.
                lastStartRefusal = refusal;
                return;
            }

            // If the body refuses scout mode, the unstarted survey is abandoned so the scout does
            // not keep a plan with nothing carrying it out; the request stays pending.
            if (!body.Command(CompanionMode.Scout))
            {
                scout.AbandonUnstartedSurvey();
                lastStartRefusal = PluginText.T("misc.the_survey_mode_was_not_accepted_by_the_executor");
                return;
            }

            active = new ActiveScout { Request = request, PlanId = planId };
            pending = null;
            lastStartRefusal = "";
            body.Status = refusal;
        }
    }
}
