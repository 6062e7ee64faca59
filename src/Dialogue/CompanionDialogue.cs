/*
 * Keeps a companion's memory journal in its networked object data, and answers both typed dialogue
 * and remote radial phrases by checking access, filling a status snapshot and running accepted
 * intents. EnsureLoaded guards almost every path. It loads the journal only while this peer owns
 * the view, throws the copy away when ownership is regained after a load, and fails the session if
 * the world or NPC identity no longer matches. Update records observations and autosaves. Flush
 * checks that the stored bytes are still the ones this component last saw, keeps them under a
 * backup key, writes the new encoding and reads it back. Respond and RespondRemote parse the
 * phrase, build a snapshot and hand execution to Execute or ExecuteRemote, which forward non-map
 * intents to the externally supplied Dispatch; an optional language module reaches the same checks
 * through a nested environment object.
 */
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Journal;
using Altarex.Valheim.LivingCompanion.Knowledge;
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion.Dialogue
{
    /// <summary>
    /// Needs a CompanionHumanoid and a ZNetView on the same GameObject. If either is missing, Awake
    /// leaves its field null, Update returns at once, EnsureLoaded returns false and the memory
    /// stays unloaded.
    /// </summary>
    public sealed class CompanionDialogue:
        MonoBehaviour
    {
        /// <summary>
        /// Holds the encoded journal bytes on the ZDO. EnsureLoaded reads this key once per load,
        /// and Flush rewrites it after confirming it still holds what was last read or written.
        /// </summary>
        public const string ZdoKey =
            "lc_memory_v1";

        /// <summary>
        /// Gets the previous bytes of ZdoKey just before each overwrite in Flush, and only when
        /// those bytes were non-empty, so it always lags the main key by one successful write.
        /// </summary>
        public const string BackupZdoKey =
            "lc_memory_backup_v1";

        private CompanionHumanoid body;
        private ZNetView view;

        /// <summary>
        /// Replaced with a fresh instance only when ownership is regained after a load.
        /// EnsureLoaded tests Failed before that reset, so a failed session is never swapped out by
        /// it and the component stays failed.
        /// </summary>
        private MemoryPersistenceSession session =
            new MemoryPersistenceSession();

        /// <summary>
        /// loaded becomes true after a successful Load. dirty marks journal changes that have not
        /// yet been written to ZdoKey, and is cleared only at the end of a successful Flush.
        /// </summary>
        private bool loaded,dirty;
        /// <summary>
        /// Remembers whether ownership held at the last check. A false-to-true change after a load
        /// discards the in-memory journal so it is read again from the ZDO.
        /// </summary>
        private bool wasOwner;
        /// <summary>
        /// Revision of the journal that matches the bytes last read or written. It is -1 when
        /// nothing was stored at load, which Flush compares against the revision decoded from the
        /// stored bytes.
        /// </summary>
        private long persistedRevision =
            -1;
        /// <summary>
        /// Private copy of the bytes last known to be on the ZDO, used as the byte-for-byte
        /// baseline in Flush; null means nothing was stored when the journal was loaded.
        /// </summary>
        private byte[] persistedBlob;
        /// <summary>
        /// The exact array passed to ZDO.Set in the last successful Flush. When the ZDO hands back
        /// that same instance, Flush skips the byte comparison; it is null after every load, so the
        /// first Flush after a load always compares bytes.
        /// </summary>
        private byte[] persistedRef;

        /// <summary>
        /// Last status already recorded as an observation; starts empty, so the first observation
        /// tick records any non-empty status.
        /// </summary>
        private string lastStatus = "";
        private Vector3 lastVisit;
        private bool haveVisit;
        /// <summary>
        /// Both timers add Time.deltaTime in Update. observationTimer resets every 5 seconds, while
        /// saveTimer resets only when a Flush succeeds.
        /// </summary>
        private float observationTimer;
        private float saveTimer;

        /// <summary>
        /// External executor for non-map intents. Execute and ExecuteRemote return a "not
        /// connected" rejection while it is null.
        /// </summary>
        public Func<DialogueIntent,DialogueExecutionResult>
            Dispatch { get; set; }

        private string supportedCapabilities;
        /// <summary>
        /// Returns the localized default while nothing has been set, and assigning null brings that
        /// default back.
        /// </summary>
        public string SupportedCapabilities
        {
            get => supportedCapabilities ?? DialogueLiveText.Get("dlg.capabilities.default");
            set { supportedCapabilities = value; }
        }
        public bool PersistenceError =>
            session.Failed;
        /// <summary>
        /// Reading this property may load the journal from the ZDO as a side effect, because it
        /// calls EnsureLoaded.
        /// </summary>
        public bool Ready => EnsureLoaded();

        public string LastError =>
            session.OriginalError;

        public CompanionMemoryJournal Journal =>
            session.Journal;

        /// <summary>
        /// Falls back to PersonalityPlanningPolicy.Default whenever the journal cannot be loaded,
        /// for example on a peer that does not own the view.
        /// </summary>
        public PersonalityPlanningPolicy PlanningPolicy
        {
            get
            {
                if(!EnsureLoaded())
                {
                    return PersonalityPlanningPolicy.Default;
                }

                return session.Journal.Personality.PlanningPolicy;
            }
        }

        /// <summary>
        /// Caches the two sibling components. Every later check treats a null result as "not
        /// available" rather than failing.
        /// </summary>
        private void Awake()
        {
            body =
                GetComponent
                    <CompanionHumanoid>();

            view =
                GetComponent
                    <ZNetView>();
        }

        /// <summary>
        /// Returns true only when the view is valid and owned, ZNet exists, the world UID is
        /// non-zero, the ZDO carries a non-empty lc_id, and the journal is loaded for exactly that
        /// world and NPC. The first successful call per ownership period reads and decodes ZdoKey;
        /// later calls only re-check identity.
        /// </summary>
        private bool EnsureLoaded()
        {
            if(session.Failed)
            {
                return false;
            }

            if(view == null ||
               body == null ||
               !view.IsValid() ||
               ZNet.instance == null)
            {
                return false;
            }

            // Clearing wasOwner here means that if this peer owns the view again later, the reset
            // block below runs before the journal is trusted.
            if(!view.IsOwner())
            {
                wasOwner = false;
                return false;
            }

            // Ownership was regained after a previous load. Dropping the session and flags forces
            // the next steps to decode ZdoKey again instead of reusing the copy held before
            // ownership was lost.
            if(!wasOwner)
            {
                if(loaded)
                {
                    session =
                        new
                        MemoryPersistenceSession();

                    loaded = false;
                    dirty = false;
                    haveVisit = false;
                    lastStatus = "";
                }

                wasOwner = true;
            }

            var world =
                ZNet.instance.GetWorldUID();

            var npc =
                view.GetZDO()
                    .GetString(
                        "lc_id",
                        "");

            // A zero world UID or an empty lc_id means identity is not available yet. This returns
            // false without failing the session, so a later call can still load.
            if(world == 0 ||
               string.IsNullOrEmpty(npc))
            {
                return false;
            }

            if(loaded)
            {
                // A loaded journal whose world or NPC id differs from the current ZDO fails the
                // session. Flush checks EnsureLoaded first, so nothing is written over the stored
                // bytes after this.
                if(session.Journal.WorldUid !=
                       world ||
                   session.Journal.NpcId !=
                       npc)
                {
                    session.Fail(
                        "World or NPC identity changed; original memory retained");

                    return false;
                }

                return true;
            }

            try
            {
                // A null result means nothing is stored under ZdoKey yet; session.Load receives
                // null in that case and decides what journal to start from.
                var blob =
                    view.GetZDO()
                        .GetByteArray(
                            ZdoKey,
                            null);

                if(!session.Load(
                       blob,
                       world,
                       npc))
                {
                    return false;
                }

                loaded = true;
                // With nothing stored, the revision becomes -1 and dirty becomes true, so the
                // first Flush writes a fresh journal even if the new journal's revision happens to
                // match.
                persistedRevision =
                    blob == null
                        ? -1
                        : session.Journal.Revision;

                // Keeps a clone rather than the ZDO's own array, so the baseline Flush compares
                // against cannot change if that array is altered later.
                persistedBlob =
                    blob == null
                        ? null
                        : (byte[])blob.Clone();

                persistedRef = null;
                // dirty is true only for a first-time journal. A journal decoded from stored bytes
                // starts clean and is written again only after something records into it.
                dirty = blob == null;

                return true;
            }
            catch(Exception exception)
            {
                // Any exception during reading or decoding fails the session with the exception's
                // message and leaves the stored bytes alone.
                session.Fail(
                    exception.Message);

                return false;
            }
        }

        /// <summary>
        /// Per-frame observation and autosave, which run only on the owning peer, while there are
        /// no peer connections, while the body is alive and once the journal is loaded.
        /// </summary>
        private void Update()
        {
            if(view == null ||
               body == null ||
               !view.IsValid())
            {
                return;
            }

            var available =
                view.IsOwner();

            // Ownership loss is noted here too, before EnsureLoaded is reached, so the reset on
            // regained ownership happens even if Update is the only caller.
            if(!available)
            {
                wasOwner = false;
            }

            // Any non-zero peer connection count stops observations and autosave entirely, and
            // EnsureLoaded is evaluated last, only when every earlier condition passes.
            if(!available ||
               ZNet.instance == null ||
               ZNet.instance.GetPeerConnections() !=
                   0 ||
               body.IsDead() ||
               !EnsureLoaded())
            {
                return;
            }

            observationTimer +=
                Time.deltaTime;

            saveTimer +=
                Time.deltaTime;

            // Runs at most once every 5 seconds of accumulated frame time, and the timer restarts
            // from zero rather than carrying the overshoot.
            if(observationTimer >= 5)
            {
                observationTimer = 0;

                if(lastStatus != body.Status)
                {
                    lastStatus = body.Status;

                    // A changed status is stored as a direct observation whose recheck time is two
                    // minutes ahead, which is TimeSpan.FromMinutes(2).Ticks = 1,200,000,000 ticks
                    // added to the current UTC ticks. The status text is sanitized and cut to 300
                    // characters.
                    RecordObserved(
                        MemoryCategory.StateObserved,
                        DialogueLiveText.Format("dlg.memory.state", SafeText(body.Status, 300)),
                        DateTime.UtcNow.Ticks +
                            TimeSpan.FromMinutes(2)
                                .Ticks);
                }

                var position =
                    transform
                        .position;

                // Records a place on the first tick after a load and again once the body is at
                // least 25 units from the last recorded point. Vector3.Distance includes height,
                // so a move from (0,0,0) to (20,0,15) gives sqrt(400+225) = 25 and records.
                if(!haveVisit ||
                   Vector3.Distance(
                       lastVisit,
                       position) >= 25)
                {
                    lastVisit =
                        position;

                    haveVisit = true;

                    // The fact stores only x and z of the position, with a recheck value of 0.
                    // PersonalVisitSummary later reads these as positioned PlaceVisited facts.
                    var fact =
                        new MemoryFact(
                            Guid.NewGuid()
                                .ToString("N"),
                            session.Journal.WorldUid,
                            MemoryCategory.PlaceVisited,
                            MemorySource.DirectObservation,
                            DialogueLiveText.Get("dlg.memory.visited"),
                            DateTime.UtcNow.Ticks,
                            0,
                            1,
                            "",
                            true,
                            position.x,
                            position.z);

                    // dirty is raised only when the journal reports that it accepted the fact.
                    if(session.Journal.Record(
                           fact))
                    {
                        dirty = true;
                    }
                }
            }

            // Because saveTimer resets only inside a successful Flush, a dirty journal is retried
            // every frame once 5 seconds have passed, until a write succeeds or the session fails
            // and Update stops at EnsureLoaded.
            if(saveTimer >= 5 &&
               dirty)
            {
                Flush();
            }
        }

        /// <summary>
        /// Writes the journal only when the ZDO still holds the bytes this component last loaded or
        /// wrote; otherwise it fails the session and writes nothing. After writing it reads the key
        /// back and records the new baseline. Returns true when the write succeeded or when there
        /// was nothing to write.
        /// </summary>
        public bool Flush()
        {
            if(!EnsureLoaded() ||
               session.Failed ||
               !view.IsOwner())
            {
                return false;
            }

            var current =
                view.GetZDO()
                    .GetByteArray(
                        ZdoKey,
                        null);

            // True only when the ZDO returns the exact array instance this component passed to Set
            // in its last Flush; that case skips the byte checks.
            var unchangedReference =
                current != null &&
                current == persistedRef;

            if(!unchangedReference)
            {
                // Without the fast path: if nothing was stored at load, any bytes now present are
                // unexpected; if something was stored, the value must still exist and match byte
                // for byte. For example, persistedBlob null with current non-null fails, and
                // persistedBlob [1,2] with current [1,3] also fails.
                if(persistedBlob == null ?
                       current != null :
                       current == null ||
                       !SameBytes(
                            persistedBlob,
                            current))
                {
                    session.Fail(
                        "Saved memory bytes changed unexpectedly; original data retained");

                    return false;
                }
            }

            // Nothing has changed since the last load or write, so this returns success without
            // encoding or touching the ZDO.
            if(!dirty &&
               persistedRevision ==
                   session.Journal.Revision)
            {
                return true;
            }

            byte[] encoded;

            // An encoding failure returns false here; whether it also fails the session is up to
            // MemoryPersistenceSession.
            if(!session.TryEncode(
                   out encoded))
            {
                return false;
            }

            // An empty or missing previous value is neither verified by decoding nor copied to the
            // backup key.
            if(current != null &&
               current.Length > 0)
            {
                if(!unchangedReference)
                {
                    // When the bytes matched by content but not by reference, they are also
                    // decoded for the current world and NPC. A decode failure fails the session
                    // with the decoder's reason.
                    if(!CompanionMemoryCodec
                            .TryDecode(
                                current,
                                session.Journal
                                    .WorldUid,
                                session.Journal
                                    .NpcId,
                                out var stored,
                                out var reason))
                    {
                        session.Fail(reason);
                        return false;
                    }

                    // The stored bytes must decode to the revision recorded at the last load or
                    // write. For a journal first created by this component, that revision is -1.
                    if(stored.Revision !=
                       persistedRevision)
                    {
                        session.Fail(
                            "Saved memory revision changed unexpectedly; original data retained");

                        return false;
                    }
                }

                // The previous value is saved under BackupZdoKey before the main key is
                // overwritten, so one step of history survives each write.
                view.GetZDO()
                    .Set(
                        BackupZdoKey,
                        current);
            }

            view.GetZDO()
                .Set(
                    ZdoKey,
                    encoded);

            // Reads the key back after Set and accepts either the same array instance or equal
            // contents; a null or different result fails the session and keeps the old baseline.
            var acknowledged =
                view.GetZDO()
                    .GetByteArray(
                        ZdoKey,
                        null);

            if(acknowledged == null ||
               (!ReferenceEquals(
                    acknowledged,
                    encoded) &&
                !SameBytes(
                    acknowledged,
                    encoded)))
            {
                session.Fail(
                    "Saved memory bytes could not be acknowledged; original error retained");

                return false;
            }

            // The clone becomes the comparison baseline and the original instance becomes the
            // fast-path reference; dirty and saveTimer are cleared only here.
            persistedBlob =
                (byte[])encoded.Clone();

            persistedRef =
                encoded;

            persistedRevision =
                session.Journal.Revision;

            dirty = false;
            saveTimer = 0;

            return true;
        }

        /// <summary>
        /// Compares the contents of two arrays. Two nulls, or the same instance, count as equal
        /// through ReferenceEquals, and Flush checks for a single null before calling.
        /// </summary>
        private static bool SameBytes(
            byte[] a,
            byte[] b)
        {
            if(ReferenceEquals(
                   a,
                   b))
            {
                return true;
            }

            if(a.Length != b.Length)
            {
                return false;
            }

            for(int index = 0;
                index < a.Length;
                index++)
            {
                if(a[index] !=
                   b[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gathers the facts DialogueAccess uses to allow or refuse dialogue: commander id, local
        /// player id, ownership, whether there are no peers and memory is ready, distance to the
        /// player, line of sight, whether both are alive, and whether memory, item and food state
        /// are healthy. A missing body, view or survival state yields an all-false result with
        /// infinite distance.
        /// </summary>
        private DialogueAccess Access()
        {
            var player =
                Player.m_localPlayer;

            var humanoid =
                body;

            var nview =
                view;

            if(humanoid == null ||
               nview == null ||
               !nview.IsValid() ||
               humanoid.Survival == null)
            {
                return new DialogueAccess(
                    0,
                    0,
                    false,
                    false,
                    float.PositiveInfinity,
                    false,
                    false,
                    false);
            }

            // Calling Access may load the journal, because EnsureLoaded runs here before the
            // result is built.
            var memoryReady =
                EnsureLoaded();

            // Line of sight is true when no collider on the Default, terrain, piece or
            // static_solid layers lies between the two center points; without a local player it is
            // false.
            var direct =
                player != null &&
                !Physics.Linecast(
                    player
                        .GetCenterPoint(),
                    humanoid
                        .GetCenterPoint(),
                    LayerMask.GetMask(
                        "Default",
                        "terrain",
                        "piece",
                        "static_solid"));

            // Without a local player, the player id becomes 0 and the distance becomes positive
            // infinity, so any range check on the distance fails.
            return new DialogueAccess(
                humanoid.Commander,
                player == null
                    ? (long)0
                    : player.GetPlayerID(),
                nview.IsOwner(),
                ZNet.instance != null &&
                ZNet.instance
                   .GetPeerConnections() == 0 &&
                memoryReady,
                player == null
                    ? float.PositiveInfinity
                    : Vector3.Distance(
                        transform.position,
                        player.transform
                              .position),
                direct,
                !humanoid.IsDead() &&
                player != null &&
                !player.IsDead(),
                memoryReady &&
                !humanoid.PersistenceError &&
                !humanoid.Survival.Failed);
        }

        /// <summary>
        /// Tries handlers in a fixed order and returns the first answer. The order is trade,
        /// brewing, bed sleep, journal questions, craftable-now, reports, the order queue, the
        /// language module, and finally the parsed intent through DialogueReplies. Reordering
        /// changes which handler claims a phrase that several could match.
        /// </summary>
        public string Respond(
            string text)
        {
            var access =
                Access();

            // When dialogue is refused, a failed memory session is reported with its original
            // error before the generic access reason.
            if(!access.Allowed)
            {
                if(session.Failed)
                {
                    return DialogueLiveText.Format("dlg.memory.failed", session.OriginalError);
                }

                return access.Reason;
            }

            // Trade, brewing, sleep and journal phrases are checked on the raw text, before the
            // Russian parser runs.
            if(TradeDialogueAdapter.TryHandle(
                   text,
                   body,
                   out var tradeAnswer))
            {
                return tradeAnswer;
            }

            if(BrewingDialogueAdapter.TryHandle(
                   text,
                   body,
                   out var brewAnswer))
            {
                return brewAnswer;
            }

            if(BedSleepDialogue.TryHandle(text, body, out var sleepAnswer))
            {
                return sleepAnswer;
            }

            if(JournalDialogueAdapter.TryAnswer(
                   text,
                   session.Journal,
                   out var journalAnswer))
            {
                return journalAnswer;
            }

            if(KnowledgeDialogueAdapter.TryAnswerCraftableNow(
                   text,
                   body,
                   out var craftableNow))
            {
                return craftableNow;
            }

            // CompanionReports is optional. It receives Execute so that a report request can start
            // work through the same checks as any other order.
            var reportAnswer =
                GetComponent<CompanionReports>()
                    ?.TryAnswer(
                        text,
                        Execute);

            if(reportAnswer != null)
            {
                return reportAnswer;
            }

            // The phrase is parsed once; the same result feeds queue routing, the language module
            // and the final reply.
            var parsed =
                RussianDialogueParser.Parse(
                    text);

            // A non-null result means the order queue took the phrase and already has a reply.
            var queued =
                CompanionOrderQueue.Route(body, text, parsed, Execute);

            if(queued != null)
            {
                return queued;
            }

            // The language module is consulted before a parse failure is returned, so a phrase the
            // local parser rejects can still get an answer. A null reply falls through to the
            // normal path.
            if(LanguageModuleHost.Active)
            {
                var languageReply = LanguageRespond(text, parsed);
                if(languageReply != null)
                {
                    return languageReply;
                }
            }

            if(!parsed.Success)
            {
                return parsed.Message;
            }

            // The snapshot carries the general status fields; the blocks below add the section
            // that only the matching intent kind needs.
            var snapshot =
                CaptureSnapshot(
                    parsed.Intent.Kind);

            if(LanguageModuleHost.Active)
            {
                snapshot.LanguageNote = LanguageModuleNote();
            }

            if(parsed.Intent.Kind ==
                   DialogueIntentKind.KnowledgeAsk)
            {
                snapshot.Knowledge =
                    KnowledgeDialogueAdapter.Answer(
                        parsed.Intent);
            }

            if(parsed.Intent.Kind ==
               DialogueIntentKind.GatherLimitAsk)
            {
                snapshot.GatherLimits =
                    GatherLimitDialogueAdapter.Answer(body, parsed.Intent);
            }

            // Typed dialogue fills storage answers for three kinds, including trip advice; the
            // remote path fills them for only the first two.
            if(parsed.Intent.Kind == DialogueIntentKind.StorageWhere ||
               parsed.Intent.Kind == DialogueIntentKind.StorageStatus ||
               parsed.Intent.Kind == DialogueIntentKind.StorageTripAdvice)
            {
                snapshot.Storage =
                    BaseLogisticsAdapter.Answer(body, parsed.Intent);
            }

            if(parsed.Intent.Kind ==
               DialogueIntentKind.CampStatus)
            {
                snapshot.Camp =
                    CampDialogueAdapter.Status(body);
            }

            if(CompanionQuestionParser.IsAsk(
                   parsed.Intent))
            {
                snapshot.Talk =
                    CompanionTalkAdapter.Answer(
                        body,
                        parsed.Intent);
            }

            // DialogueReplies receives Execute as the action to run, and a deferred CanExecute
            // check evaluated with the parsed intent.
            return DialogueReplies.Respond(
                text,
                access,
                snapshot,
                Execute,
                () => CanExecute(parsed.Intent));
        }

        /// <summary>
        /// Intents that DialogueCommandPolicy marks as safe control need only local control. Every
        /// other intent also needs the body's local interaction check.
        /// </summary>
        private bool CanExecute(
            DialogueIntent intent)
        {
            return DialogueCommandPolicy.IsSafeControl(intent.Kind) ? body.CanControlLocally() : body.CanInteractLocally();
        }

        /// <summary>
        /// Access and readiness are checked again at execution time because this is called later by
        /// replies, reports, the order queue and the language module. Map intents are handled by
        /// CompanionMap; all others go to Dispatch.
        /// </summary>
        private DialogueExecutionResult Execute(
            DialogueIntent intent)
        {
            var access =
                Access();

            if(!access.Allowed)
            {
                return
                    DialogueExecutionResult
                        .Rejected(
                            access.Reason);
            }

            if(!CanExecute(intent))
            {
                return
                    DialogueExecutionResult
                        .Rejected(DialogueLiveText.Get("dlg.exec.not_ready"));
            }

            var map =
                GetComponent<CompanionMap>();

            // The four map kinds never reach Dispatch. When CompanionMap is missing, the default
            // result passed here is ignored and MapResult returns the "unavailable" text.
            switch(intent.Kind)
            {
                case DialogueIntentKind.MapGive:
                    return MapResult(
                        map == null
                            ? default
                            : map.ReceiveNpcMap(),
                        map);

                case DialogueIntentKind.MapReceive:
                    return MapResult(
                        map == null
                            ? default
                            : map.GivePlayerMap(),
                        map);

                case DialogueIntentKind.MapExchange:
                    return MapResult(
                        map == null
                            ? default
                            : map.ExchangeMaps(),
                        map);

                case DialogueIntentKind.MapNew:
                    return MapResult(
                        map == null
                            ? default
                            : map.ReceiveNewDiscoveries(),
                        map);
            }

            if(Dispatch == null)
            {
                return
                    DialogueExecutionResult
                        .Rejected(DialogueLiveText.Get("dlg.exec.not_connected"));
            }

            var result =
                Dispatch(intent);

            // A successful dispatch is stored as a verified CommandAccepted event for the
            // commander, flushed at once instead of waiting for autosave, and then reported to the
            // campaign and camp adapters.
            if(result.Success)
            {
                RecordVerifiedGameEvent(
                    Guid.NewGuid().ToString("N"),
                    MemoryGameEvent.CommandAccepted,
                    body.Commander,
                    AcceptedNote(
                        intent.Kind,
                        false));

                Flush();
                CampaignDialogueAdapter.NoteAccepted(
                    body,
                    intent);
                CampDialogueAdapter.NoteAccepted(body, intent);
            }

            return result;
        }

        /// <summary>
        /// Builds the note stored with an accepted command; remote selects a separate text key and
        /// is true only from ExecuteRemote.
        /// </summary>
        internal static string AcceptedNote(
            DialogueIntentKind kind,
            bool remote)
        {
            return DialogueLiveText.Format(remote ? "dlg.accepted.note_remote" : "dlg.accepted.note", AcceptedLabel(kind));
        }

        /// <summary>
        /// Maps intent kinds to a shared label key, with several kinds grouped onto one label;
        /// kinds not listed get the generic order label.
        /// </summary>
        private static string AcceptedLabel(
            DialogueIntentKind kind)
        {
            switch(kind)
            {
                case DialogueIntentKind.Follow:
                    return DialogueLiveText.Get("dlg.accepted.follow");
                case DialogueIntentKind.FollowAndGather:
                    return DialogueLiveText.Get("dlg.accepted.follow_gather");
                case DialogueIntentKind.Stay:
                    return DialogueLiveText.Get("dlg.accepted.stay");
                case DialogueIntentKind.Guard:
                    return DialogueLiveText.Get("dlg.accepted.guard");
                case DialogueIntentKind.Collect:
                    return DialogueLiveText.Get("dlg.accepted.collect");
                case DialogueIntentKind.Forage:
                    return DialogueLiveText.Get("dlg.accepted.forage");
                case DialogueIntentKind.Equip:
                case DialogueIntentKind.GearOrder:
                    return DialogueLiveText.Get("dlg.accepted.gear");
                case DialogueIntentKind.ReturnHome:
                    return DialogueLiveText.Get("dlg.accepted.return_home");
                case DialogueIntentKind.SetHome:
                    return DialogueLiveText.Get("dlg.accepted.set_home");
                case DialogueIntentKind.Retreat:
                    return DialogueLiveText.Get("dlg.accepted.retreat");
                case DialogueIntentKind.Resume:
                    return DialogueLiveText.Get("dlg.accepted.resume");
                case DialogueIntentKind.Cancel:
                    return DialogueLiveText.Get("dlg.accepted.cancel");
                case DialogueIntentKind.Eat:
                    return DialogueLiveText.Get("dlg.accepted.eat");
                case DialogueIntentKind.Gather:
                case DialogueIntentKind.TargetGather:
                case DialogueIntentKind.Harvest:
                    return DialogueLiveText.Get("dlg.accepted.gather");
                case DialogueIntentKind.GoalLoopOrder:
                    return DialogueLiveText.Get("dlg.accepted.goal_loop");
                case DialogueIntentKind.Craft:
                case DialogueIntentKind.CraftChain:
                    return DialogueLiveText.Get("dlg.accepted.craft");
                case DialogueIntentKind.BuildHouse:
                case DialogueIntentKind.BuildShelter:
                case DialogueIntentKind.BuildStorage:
                case DialogueIntentKind.BuildPlatform:
                case DialogueIntentKind.BuildFence:
                    return DialogueLiveText.Get("dlg.accepted.build");
                case DialogueIntentKind.Scout:
                case DialogueIntentKind.Survey:
                    return DialogueLiveText.Get("dlg.accepted.scout");
                case DialogueIntentKind.HaulOrder:
                    return DialogueLiveText.Get("dlg.accepted.haul");
                case DialogueIntentKind.SmeltOrder:
                    return DialogueLiveText.Get("dlg.accepted.smelt");
                case DialogueIntentKind.RepairOrder:
                    return DialogueLiveText.Get("dlg.accepted.repair");
                case DialogueIntentKind.FarmPlant:
                    return DialogueLiveText.Get("dlg.accepted.plant");
                case DialogueIntentKind.FarmHarvest:
                    return DialogueLiveText.Get("dlg.accepted.harvest");
                case DialogueIntentKind.CharcoalMake:
                    return DialogueLiveText.Get("dlg.accepted.charcoal");
                case DialogueIntentKind.FishingOrder:
                    return DialogueLiveText.Get("dlg.accepted.fish");
                case DialogueIntentKind.StorageSortOrder:
                case DialogueIntentKind.ChestSortOrder:
                    return DialogueLiveText.Get("dlg.accepted.sort");
                case DialogueIntentKind.CampBuild:
                    return DialogueLiveText.Get("dlg.accepted.camp");
                case DialogueIntentKind.RemoteRest:
                    return DialogueLiveText.Get("dlg.accepted.rest");
                case DialogueIntentKind.CampaignOrder:
                    return DialogueLiveText.Get("dlg.accepted.campaign");
                default:
                    return DialogueLiveText.Get("dlg.accepted.order");
            }
        }

        /// <summary>
        /// A missing map always gives the unavailable text, whatever the result says; otherwise the
        /// result's message is passed on as accepted or rejected.
        /// </summary>
        private static DialogueExecutionResult MapResult(MapExchangeResult result, CompanionMap map)
        {
            if(map != null)
            {
                return result.Success
                    ? DialogueExecutionResult.Accepted(result.Message)
                    : DialogueExecutionResult.Rejected(result.Message);
            }
            return DialogueExecutionResult.Rejected(DialogueLiveText.Get("dlg.map.unavailable"));
        }

        /// <summary>
        /// Finds the newest fact whose source is a verified game result and returns its text with
        /// the age in seconds. It reads only the loaded flag and never loads the journal. Age
        /// divides ticks by 10,000,000, so 25,000,000 ticks gives 2.5 seconds, and a clock that
        /// moved backwards gives 0. Returns false if the sanitized text is empty.
        /// </summary>
        internal bool TryGetLastVerifiedStage(out string text,
            out float ageSeconds)
        {
            text = "";
            ageSeconds = -1f;
            if(!loaded || session.Failed || session.Journal == null)
            {
                return false;
            }
            var fact = session.Journal.Facts
                .Where(f => f.Source == MemorySource.VerifiedGameResult)
                .OrderByDescending(f => f.ObservedUtcTicks)
                .FirstOrDefault();
            if(fact == null)
            {
                return false;
            }
            text = SafeText(fact.Value, 160);
            ageSeconds = (float)Math.Max(
                0, (DateTime.UtcNow.Ticks - fact.ObservedUtcTicks) / 10000000.0);
            return text.Length > 0;
        }

        /// <summary>
        /// Adds a verified game event stamped with the current time and marks the journal dirty,
        /// but does not flush; the caller or the next autosave writes it.
        /// </summary>
        public bool RecordVerifiedGameEvent(
            string operationId,
            MemoryGameEvent kind,
            long playerId,
            string description)
        {
            if(!EnsureLoaded() ||
               !view.IsOwner() ||
               session.Failed)
            {
                return false;
            }

            bool added;
            try
            {
                added = session.Journal.RecordGameEvent(
                    operationId,
                    kind,
                    playerId,
                    description,
                    DateTime.UtcNow.Ticks);
            }
            catch(ArgumentException)
            {
                return false;
            }
            catch(InvalidOperationException exception)
            {
                session.Fail(
                    exception.Message);
                return false;
            }

            if(added)
            {
                dirty = true;
            }

            return added;
        }

        /// <summary>
        /// Unlike RecordVerifiedGameEvent, the session does the work itself and receives Flush as a
        /// callback, so it can write the event immediately.
        /// </summary>
        public bool EnsureVerifiedGameEvent(
            string operationId,
            MemoryGameEvent kind,
            long playerId,
            string description)
        {
            if(!EnsureLoaded() ||
               !view.IsOwner() ||
               session.Failed)
            {
                return false;
            }

            return session.EnsureGameEvent(
                operationId,
                kind,
                playerId,
                description,
                DateTime.UtcNow.Ticks,
                Flush);
        }

        /// <summary>
        /// Records an observation without a position. It reads session.Journal directly, so it must
        /// only run after EnsureLoaded has succeeded, as it does in Update.
        /// </summary>
        private void RecordObserved(
            MemoryCategory category,
            string description,
            long recheck)
        {
            var fact =
                new MemoryFact(
                    Guid.NewGuid().ToString("N"),
                    session.Journal.WorldUid,
                    category,
                    MemorySource.DirectObservation,
                    description,
                    DateTime.UtcNow.Ticks,
                    recheck,
                    1,
                    "",
                    false,
                    0,
                    0);

            if(session.Journal.Record(fact))
            {
                dirty = true;
            }
        }

        /// <summary>
        /// Builds every text section the reply builder may need, and reads the journal without
        /// loading it, so callers run access checks first. Most sections are filled only when query
        /// names them; the rest stay empty strings.
        /// </summary>
        private DialogueSnapshot CaptureSnapshot(
            DialogueIntentKind query)
        {
            var journal =
                session.Journal;

            var map =
                GetComponent<CompanionMap>();

            var health =
                body.GetHealthPercentage();

            var stamina =
                body.GetStaminaPercentage();

            var policy =
                journal.Personality.PlanningPolicy;

            // The needs headline is computed only for a Needs question, and is followed by a space
            // only when it is non-empty.
            var headline = query == DialogueIntentKind.Needs
                ? CompanionTalkAdapter.NeedsHeadline(body) : "";

            var vitals = headline.Length > 0
                ? headline + " " : "";

            var needs =
                vitals + DialogueLiveText.Format(
                    "dlg.needs.vitals",
                    body.GetHealth().ToString("0"),
                    body.GetMaxHealth().ToString("0"),
                    body.Stamina.ToString("0"),
                    body.GetMaxStamina().ToString("0"),
                    body.Survival.FoodSummary) +
                " ";

            // Health and stamina are compared as fractions with the personality thresholds. For
            // example, health 0.25 with RetreatHealthFraction 0.3 adds the heal note.
            if(health <=
               policy.RetreatHealthFraction)
            {
                needs += DialogueLiveText.Get("dlg.needs.heal") + " ";
            }

            if(stamina <=
               policy
                    .CombatStaminaReserveFraction)
            {
                needs += DialogueLiveText.Get("dlg.needs.stamina") + " ";
            }

            // The pack counts as full within 15 weight units of capacity, so with a maximum of
            // 300, a weight of 285 or more adds the note.
            if(body.GetInventory()
                   .GetTotalWeight() >=
               body.MaxCarryWeight() -
               15)
            {
                needs += DialogueLiveText.Format("dlg.needs.pack_full", body.MaxCarryWeight().ToString("0")) + " ";
            }

            needs +=
                DialogueLiveText.Format("dlg.needs.now", body.Status);

            // Only the relationship with the current commander is shown. If there is none, no
            // relationship sentence is added.
            var relation =
                journal.Relationships
                    .FirstOrDefault(
                        r =>
                        r.PlayerId ==
                        body.Commander);

            // The four newest facts, leaving out Uncertainty, are joined with "; ", and each fact
            // that is no longer current at the present time gets the recheck marker.
            var facts =
                journal.Facts
                    .Where(
                        f =>
                        f.Category !=
                        MemoryCategory.Uncertainty)
                    .OrderByDescending(
                        f =>
                        f.ObservedUtcTicks)
                    .Take(4)
                    .ToArray();

            var memory =
                facts.Length == 0
                    ? DialogueLiveText.Get("dlg.memory.none")
                    : string.Join(
                        "; ",
                        facts.Select(
                            f =>
                            SourceLabel(
                                f.Source) +
                            ": " +
                            f.Value +
                            (f.IsCurrent(
                                 DateTime.UtcNow
                                     .Ticks)
                                ? ""
                                : " " + DialogueLiveText.Get("dlg.memory.recheck"))));

            if(relation != null)
            {
                memory +=
                    " " +
                    DialogueLiveText.Format("dlg.memory.relation", relation.VerifiedInteractions, relation.Trust.ToString("0.00"));
            }

            // Personality shows the thresholds as whole percentages, so 0.35 becomes "35". Status,
            // Needs, Capabilities, Memory, StopReason and Death are always filled, and Death
            // receives the query so the body can answer for it.
            return new
                DialogueSnapshot
            {
                Status =
                    ActivityStatusLine(),
                Needs =
                    needs,
                Capabilities =
                    CaptureCapabilities(),
                Personality =
                    DialogueLiveText.Format("dlg.personality", (policy.RetreatHealthFraction * 100f).ToString("0"), (policy.CombatStaminaReserveFraction * 100f).ToString("0")),
                Memory =
                    memory,
                StopReason =
                    ActivityStopReason(),
                Visited =
                    query ==
                        DialogueIntentKind
                            .MapVisited
                        ? map == null
                            ? PersonalVisitSummary(journal)
                            : map.ShowVisitedSummary() + " " +
                              PersonalVisitSummary(journal)
                        : "",
                Death =
                    body.DeathAnswer(query),
                Dangers =
                    query ==
                        DialogueIntentKind
                            .MapDanger
                        ? map?.ShowDangerSummary() ??
                          DialogueLiveText.Get("dlg.dangers.none")
                        : "",
                Resources =
                query ==
                    DialogueIntentKind
                        .MapResources
                    ? map?.ShowResourceSummary() ??
                      DialogueLiveText.Get("dlg.resources.none")
                    : "",
                Survey =
                query ==
                    DialogueIntentKind
                        .SurveyReport
                    ? (GetComponent
                        <CompanionScout
                        >()?.SurveyReportText() ??
                        DialogueLiveText.Get("dlg.survey.unavailable")) +
                      (map == null
                          ? ""
                          : "\n" +
                            map.MapMarkerStatusText())
                    : "",
                Routine =
                    query ==
                        DialogueIntentKind
                            .RoutineStatus
                        ? body.RoutineSummary(true)
                        : "",
                Repair =
                    query ==
                        DialogueIntentKind
                            .RepairStatus
                        ? GetComponent<CompanionRepair>()
                              ?.StatusText() ??
                          DialogueLiveText.Get("dlg.repair.unavailable")
                        : "",
                Gear =
                    query ==
                        DialogueIntentKind
                            .GearStatus
                        ? body.GearStatusText()
                        : "",
                Stance =
                    query ==
                        DialogueIntentKind
                            .StanceStatus
                        ? body.StanceStatusText()
                        : "",
                Sneak =
                    query ==
                        DialogueIntentKind
                            .SneakStatus
                        ? body.SneakStatusText()
                        : "",
                Smelt =
                    query ==
                    DialogueIntentKind
                        .SmeltStatus
                        ? SmeltDialogueAdapter
                            .Status(body)
                        : "",
                Charcoal =
                    query ==
                    DialogueIntentKind
                        .CharcoalStatus
                        ? CharcoalDialogueAdapter
                            .Status(body)
                        : "",
                Haul =
                    query ==
                    DialogueIntentKind
                        .HaulStatus
                        ? HaulDialogueAdapter
                            .Status(body)
                        : "",
                GoalLoop =
                    query ==
                    DialogueIntentKind
                        .GoalLoopStatus
                        ? GoalLoopDialogueAdapter
                            .Status(body)
                        : "",
                Farm =
                    query ==
                    DialogueIntentKind
                        .FarmStatus
                        ? FarmDialogueAdapter
                            .Status(body)
                        : "",
                Campaign =
                    query ==
                    DialogueIntentKind
                        .CampaignStatus
                        ? CampaignDialogueAdapter
                            .Status(body)
                        : "",
                CampaignPlan =
                    query ==
                    DialogueIntentKind
                        .CampaignPlan
                        ? CampaignDialogueAdapter
                            .Plan(body)
                        : "",
                MapMarkers =
                    query ==
                    DialogueIntentKind
                        .MapMarkerStatus
                        ? map?.MapMarkerStatusText() ??
                          DialogueLiveText.Get("dlg.markers.unavailable")
                        : ""
            };
        }

        private string ActivityStatusLine()
        {
            // The one routed explanation; the raw internal status is only
            // shown alongside it when it says something different, and kept
            // whole so the diagnostic word stays searchable.
            var explained =
                CompanionStatusReporter.BriefFor(body);

            // If there is no routed explanation, the raw status is shown. An empty or identical
            // raw status shows the explanation alone. Otherwise both appear, as in "Gathering wood
            // (gather_wait)".
            var line =
                explained.Length == 0
                    ? body.Status
                    : body.Status.Length == 0 ||
                      body.Status == explained
                        ? explained
                        : explained + " (" + body.Status + ")";

            // Progression, routine, goal loop and campaign summaries are added in that order, each
            // separated by one space, with empty parts skipped.
            var summary =
                GetComponent<ProgressionDriver>()
                    ?.Summary ??
                "";

            var routine =
                body.RoutineSummary(false);

            if(routine.Length != 0)
            {
                summary =
                    summary.Length == 0
                        ? routine
                        : summary + " " +
                          routine;
            }

            var goal =
                GetComponent<CompanionGoalLoop>()
                    ?.Summary ??
                "";

            if(goal.Length != 0)
            {
                summary = summary.Length == 0
                    ? goal : summary + " " + goal;
            }

            var arc =
                CampaignDialogueAdapter.Summary(body);

            if(arc.Length != 0)
            {
                summary = summary.Length == 0
                    ? arc
                    : summary + " " + arc;
            }

            return
                summary.Length == 0
                    ? line
                    : line + " " +
                      summary;
        }

        private string ActivityStopReason()
        {
            // The full wording behind the status above, so "stopped" is
            // answered with a cause rather than just with the policy name.
            var full =
                CompanionStatusReporter.FullFor(body, false);

            // Always starts with the last raw status, followed by either the full explanation or
            // the no-reason text.
            var reason =
                full.Length == 0
                    ? DialogueLiveText.Format("dlg.stop.said_last", body.Status) + " " + DialogueLiveText.Get("dlg.stop.no_reason")
                    : DialogueLiveText.Format("dlg.stop.said_last", body.Status) + " " + full;

            var followRefusal =
                GetComponent
                    <CompanionPortalFollow
                    >()?.FreshAnswer() ??
                "";

            var arc =
                CampaignDialogueAdapter.Why(body);

            // The campaign reason goes in front of the status wording, and a recent portal-follow
            // refusal goes after it.
            if(arc.Length != 0)
            {
                reason = arc + " " + reason;
            }

            return
                followRefusal
                    .Length == 0
                    ? reason
                    : reason + " " +
                      followRefusal;
        }

        /// <summary>
        /// Chooses one reason in fixed priority order: memory failure, item persistence, food,
        /// state readiness, building, scouting, economy, inventory lock, then failed control or
        /// interaction checks. A map persistence error is added separately, even after another
        /// reason.
        /// </summary>
        private string CaptureCapabilities()
        {
            // three holds the local control check and four the local interaction check; both are
            // passed to DialogueCapabilities together with the inventory lock.
            var three =
                body.CanControlLocally();

            var four =
                body
                    .CanInteractLocally();

            var inventory =
                body
                    .InventoryMutationLocked;

            var reason = "";

            var building =
                GetComponent
                    <CompanionBuilding>();

            var scout =
                GetComponent
                    <CompanionScout>();
            var economy = GetComponent<CompanionEconomy>();
            var map = GetComponent<CompanionMap>();

            // Only the first condition that matches sets the reason; when none matches, the reason
            // stays empty.
            if(session.Failed)
            {
                reason =
                    DialogueLiveText.Format("dlg.cap.memory_failed", session.OriginalError);
            }
            else if(body.PersistenceError)
            {
                reason =
                    DialogueLiveText.Format("dlg.cap.items_failed", body.Status);
            }
            else if(body.Survival.Failed)
            {
                reason =
                    DialogueLiveText.Format("dlg.cap.food_failed", body.Status);
            }
            else if(!body.StateReady)
            {
                reason = DialogueLiveText.Get("dlg.cap.state_not_ready");
            }
            else if(building?.PersistenceError == true)
            {
                reason =
                    DialogueLiveText.Format("dlg.cap.summary_said_last", building.Summary, body.Status);
            }
            else if(scout?.PersistenceError == true)
            {
                reason =
                    DialogueLiveText.Format("dlg.cap.summary_said_last", scout.Summary, body.Status);
            }
            else if(economy?.Failed == true)
            {
                reason = economy.LastReason;
            }
            else if(inventory)
            {
                reason =
                    DialogueLiveText.Format("dlg.cap.journal_held", body.Status);
            }
            else if(!three || !four)
            {
                reason =
                    DialogueLiveText.Format("dlg.cap.checks_failed", body.Status);
            }

            var base_ = DialogueCapabilities.Describe(three, four, inventory, reason, SupportedCapabilities);
            if(map?.PersistenceError == true)
            {
                base_ += " " + DialogueLiveText.Format("dlg.cap.map_closed", map.LastError);
            }
            return base_;
        }

        /// <summary>
        /// Lists up to four of the newest positioned places the companion recorded itself, as
        /// rounded X/Z pairs. A place at 123.6, -40.2 prints as "124/-40".
        /// </summary>
        private static string PersonalVisitSummary(
            CompanionMemoryJournal journal)
        {
            var places =
                journal.Facts
                    .Where(
                        f =>
                        f.Category ==
                            MemoryCategory
                                .PlaceVisited &&
                        f.Source ==
                            MemorySource
                                .DirectObservation &&
                        f.HasPosition)
                    .OrderByDescending(
                        f =>
                        f
                            .ObservedUtcTicks)
                    .Take(4)
                    .ToArray();

            return
                places.Length == 0
                    ? DialogueLiveText.Get("dlg.visited.none")
                    : DialogueLiveText.Format("dlg.visited.list",
                          string.Join(
                              "; ",
                              places.Select(
                                  f =>
                                  f.X
                                      .ToString("0") +
                                  "/" +
                                  f.Z
                                      .ToString("0"))));
        }

        /// <summary>
        /// PlayerMap, PlayerReport and VerifiedGameResult have their own labels; DirectObservation
        /// and any other source use the companion's own label.
        /// </summary>
        private static string SourceLabel(
            MemorySource source)
        {
            switch(source)
            {
                case MemorySource.PlayerMap:
                    return DialogueLiveText.Get("dlg.source.player_map");

                case MemorySource.PlayerReport:
                    return DialogueLiveText.Get("dlg.source.player_report");

                case MemorySource.VerifiedGameResult:
                    return DialogueLiveText.Get("dlg.source.game_result");
            }

            return DialogueLiveText.Get("dlg.source.own");
        }

        /// <summary>
        /// Copies at most maximum UTF-16 units, dropping control characters and lone surrogates. A
        /// surrogate pair is kept only when both halves fit, so "ab" plus an emoji pair with
        /// maximum 3 gives "ab".
        /// </summary>
        private static string SafeText(
            string value,
            int maximum)
        {
            var builder =
                new StringBuilder(
                    Math.Min(
                        value.Length,
                        maximum));

            for(int index = 0;
                index < value.Length &&
                builder.Length < maximum;
                index++)
            {
                var character =
                    value[index];

                if(char.IsControl(
                       character))
                {
                    continue;
                }

                if(char.IsHighSurrogate(
                       character))
                {
                    if(index + 1 <
                           value.Length &&
                       char.IsLowSurrogate(
                           value[index + 1]) &&
                       builder.Length + 2 <=
                           maximum)
                    {
                        builder.Append(
                            character);

                        builder.Append(
                            value[++index]);
                    }

                    continue;
                }

                if(char.IsLowSurrogate(
                    character))
                {
                    continue;
                }

                builder.Append(
                    character);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Cancels any pending language request first, then writes the journal once more if this
        /// peer still owns a valid view and the session has not failed.
        /// </summary>
        private void OnDestroy()
        {
            CancelLanguageRequest("destroyed");

            if(view != null &&
               view.IsValid() &&
               view.IsOwner() &&
               !session.Failed)
            {
                // Nothing issues commands once the body is destroyed, so
                // only the journal is still owed a write.
                Flush();
            }
        }

        /// <summary>
        /// Created on first use while the language module is active, then reused.
        /// </summary>
        private Core.LanguageModuleFlow languageFlow;

        /// <summary>
        /// Receives language replies that arrive after Respond has returned. Exceptions it throws
        /// are caught and logged by DeliverLanguageReply.
        /// </summary>
        public Action<string> DeferredReply { get; set; }
        /// <summary>
        /// Supplies recent conversation turns for the language context; a null provider or an
        /// exception yields an empty list.
        /// </summary>
        public Func<System.Collections.Generic.IReadOnlyList<Core.LanguageTurn>> RecentTurns { get; set; }
        public string LastLanguageReply { get; private set; } = "";

        /// <summary>
        /// Returns null while the module is inactive, even if a flow was created earlier, so
        /// Respond skips the module. The flow gets this component's environment and
        /// DeliverLanguageReply as its reply callback.
        /// </summary>
        private Core.LanguageModuleFlow LanguageFlow()
        {
            if(!LanguageModuleHost.Active)
            {
                return null;
            }
            return languageFlow ?? (languageFlow =
                new Core.LanguageModuleFlow(
                    new LanguageEnvironment(this),
                    LanguageModuleHost.Client,
                    () => LanguageModuleHost.Now,
                    LanguageModuleHost.IncludeInventory,
                    DeliverLanguageReply));
        }

        private string LanguageRespond(string text, DialogueParseResult parsed)
        {
            return LanguageFlow()?.Respond(text, parsed);
        }

        /// <summary>
        /// Completions that arrive before any flow exists are ignored.
        /// </summary>
        internal void OnLanguageCompletion(Core.LanguageCompletion completion)
        {
            languageFlow?.OnCompletion(completion);
        }

        /// <summary>
        /// Does nothing while the module is inactive; otherwise it cancels the existing flow, if
        /// there is one, with the given reason.
        /// </summary>
        public void CancelLanguageRequest(string reason)
        {
            if(!LanguageModuleHost.Active)
            {
                return;
            }
            languageFlow?.Cancel(reason);
        }

        /// <summary>
        /// Localized note that is added to the snapshot while the module is active, with Russian
        /// and English fallback texts.
        /// </summary>
        private static string LanguageModuleNote()
        {
            return CompanionLocalization.Text(
                "lang.capability_note",
                " Фразы, которые не разобрал локальный разбор, может истолковать необязательный языковой модуль: он только предлагает намерение, а выполнение идёт через обычные проверки. Бой, движение и выживание от него не зависят.",
                " Phrases the local parser does not understand may be interpreted by the optional language module: it only proposes an intent and execution goes through the usual checks. Combat, movement and survival do not depend on it.");
        }

        /// <summary>
        /// Stores the reply before invoking the callback, so LastLanguageReply is updated even if
        /// delivery throws. Only the exception's type name is logged.
        /// </summary>
        private void DeliverLanguageReply(string text)
        {
            LastLanguageReply = text;
            try { DeferredReply?.Invoke(text); }
            catch(Exception exception)
            {
                CompanionDiagnostics.Record(body, "language-delivery", "error=" +
                    exception.GetType().Name);
            }
        }

        // ---- remote radial dialogue.
        private bool remoteResultSuccess;

        /// <summary>
        /// Answers a remote radial phrase through gates ordered from cheapest to strictest: a valid
        /// state, a living body, small talk, parsing, the remote rule for naked orders, loaded
        /// memory with remote control, and Follow range. Only then are the snapshot and reply
        /// built. remoteResultSuccess is cleared here and set by ExecuteRemote during
        /// DialogueReplies.Respond, which is how accepted learns the outcome.
        /// </summary>
        internal string RespondRemote(
            string phrase,
            out bool accepted,
            out RemoteReplyKind kind)
        {
            accepted = false;
            remoteResultSuccess = false;
            kind = RemoteReplyKind.NotReady;

            var player = Player.m_localPlayer;
            if(player == null || body == null || view == null ||
               !view.IsValid())
            {
                // With no player or no valid view, there is no name to show, so "?" is used in the
                // state error.
                return RemoteTalkRuntime.T(
                    "rtalk.err.state", "?");
            }
            var name = RemoteTalkDirectory.NameOf(view.GetZDO());

            // A greeting needs nothing but a living companion - not the
            // memory, not the owner check - and is decided before any of
            // that is consulted, so its refusal can only be "dead".
            if(body.IsDead())
            {
                return RemoteTalkRuntime.T("rtalk.err.dead", name);
            }
            // Small talk is answered right away as an accepted greeting, without loading memory or
            // checking ownership.
            var chat = Core.RemoteTalkConversation.Classify(phrase);
            if(chat != Core.RemoteSmallTalk.None)
            {
                kind = Core.RemoteReplyKind.Greeting;
                accepted = true;
                return RemoteTalkRuntime.T(
                    Core.RemoteTalkConversation.TextKey(chat));
            }

            // Bed phrases reach a sleeping companion before the asleep
            // gate, which otherwise answers an attempt to wake her with a
            // flat refusal for as long as the state holds.
            if(Core.BedSleep.SleepPhrases.TryParse(
                   phrase, out var sleepIntent) &&
               sleepIntent == Core.BedSleep.SleepIntent.GoToSleep)
            {
                // A go-to-sleep phrase is replaced with this fixed phrase before
                // RussianDialogueParser sees it, and the rewritten phrase is also what
                // DialogueReplies receives.
                phrase = "иди спать";
            }

            var parsed = RussianDialogueParser.Parse(phrase);
            if(!parsed.Success)
            {
                kind = Core.RemoteReplyKind.NotUnderstood;
                // The parser's generic refusal is swapped for the remote "unknown" text, while
                // specific parser messages pass through unchanged.
                return Core.RemoteTalkConversation.IsGenericParseRefusal(parsed.Message)
                    ? RemoteTalkRuntime.T("rtalk.err.unknown")
                    : parsed.Message;
            }
            // Intents that the remote rules do not allow on their own still pass when the body can
            // interact locally; otherwise the rule's refusal key is returned.
            var naked = Core.RemoteTalkRules.Classify(parsed.Intent);
            if(!naked.Allowed &&
                !body.CanInteractLocally())
            {
                kind = Core.RemoteReplyKind.Refused;
                return RemoteTalkRuntime.T(naked.RefusalKey);
            }

            // This local loaded shadows the field and holds this call's EnsureLoaded result, which
            // is reused for the access values below.
            var loaded = EnsureLoaded();
            if(!loaded ||
               !body.CanControlRemotely())
            {
                return RemoteTalkRuntime.T(
                    "rtalk.err.state", name);
            }

            // A far-away Follow should say so: she silently teleports to
            // the owner the moment she notices, so a plain confirmation
            // would predict something that does not happen.
            var distance = Vector3.Distance(
                body.transform.position, player.transform.position);
            // A Follow beyond the reach allowed by RemoteTalkRules gets an explanation instead of
            // running. The text shows the rounded distance, so 183.4 becomes "183", next to the
            // literal 70. The kind is Executed while accepted stays false.
            if(parsed.Intent.Kind ==
                   DialogueIntentKind.Follow &&
               !Core.RemoteTalkRules.FollowReachable(distance))
            {
                kind = Core.RemoteReplyKind.Executed;
                return RemoteTalkRuntime.T(
                    "rtalk.refuse.follow_far",
                    Math.Round(distance).ToString("0",
                        System.Globalization.CultureInfo.InvariantCulture),
                    70f.ToString("0",
                        System.Globalization.CultureInfo.InvariantCulture));
            }

            // The same per-intent snapshot additions as typed dialogue, except that storage covers
            // only StorageWhere and StorageStatus.
            var snapshot =
                CaptureSnapshot(
                    parsed.Intent.Kind);

            // Live status for her radial questions: they reach this path
            // rather than the chat dialogue, so the snapshot is filled here
            // as well to report the companion's real state.
            if(parsed.Intent.Kind ==
               DialogueIntentKind.KnowledgeAsk)
            {
                snapshot.Knowledge =
                    KnowledgeDialogueAdapter.Answer(
                        parsed.Intent);
            }

            if(parsed.Intent.Kind ==
               DialogueIntentKind.GatherLimitAsk)
            {
                snapshot.GatherLimits =
                    GatherLimitDialogueAdapter.Answer(body, parsed.Intent);
            }

            if(parsed.Intent.Kind ==
                   DialogueIntentKind
                       .StorageWhere ||
               parsed.Intent.Kind ==
                   DialogueIntentKind
                       .StorageStatus)
            {
                snapshot.Storage =
                    BaseLogisticsAdapter.Answer(body,
                        parsed.Intent);
            }

            if(parsed.Intent.Kind ==
               DialogueIntentKind.CampStatus)
            {
                snapshot.Camp =
                    CampDialogueAdapter.Status(body);
            }

            // "О ком-то" phrases land in RespondRemote too, not in the chat
            // dialogue: the talk answer must reach them just the same.
            if(CompanionQuestionParser.IsAsk(
                   parsed.Intent))
            {
                snapshot.Talk =
                    CompanionTalkAdapter.Answer(
                        body,
                        parsed.Intent);
            }

            // Access is built here rather than by Access(): distance 0 and a clear line of sight
            // are passed, so range and visibility do not refuse a remote phrase, and ownership,
            // peers, liveness and memory health still count.
            var access =
                new DialogueAccess(
                    body.Commander,
                    player.GetPlayerID(),
                    view.IsOwner(),
                    ZNet.instance != null &&
                        ZNet.instance
                           .GetPeerConnections() == 0 &&
                        loaded,
                    0,
                    true,
                    !body.IsDead() &&
                        !player.IsDead(),
                    loaded &&
                        !body
                            .PersistenceError &&
                        !body.Survival
                            .Failed);

            // Remote replies run through ExecuteRemote, with the remote control check as the
            // deferred can-execute test.
            var reply =
                DialogueReplies.Respond(
                    phrase,
                    access,
                    snapshot,
                    ExecuteRemote,
                    () => body
                        .CanControlRemotely());

            // Questions always count as accepted. An order counts only if ExecuteRemote succeeded
            // during this call, and clearing the flag at the start keeps an earlier call's result
            // from carrying over.
            accepted =
                RemoteTalkRules
                    .IsQuestion(
                        parsed.Intent.Kind) ||
                remoteResultSuccess;

            kind =
                RemoteTalkRules
                    .IsQuestion(
                        parsed.Intent.Kind)
                    ? RemoteReplyKind.Answered
                    : RemoteReplyKind.Executed;

            return reply;
        }

        /// <summary>
        /// Runs a remote intent after repeating the naked-order and remote-control checks, then
        /// dispatches either directly or inside RemoteTalkScope. Success is stored in
        /// remoteResultSuccess for RespondRemote and recorded in memory with the remote note.
        /// </summary>
        private DialogueExecutionResult ExecuteRemote(
            DialogueIntent intent)
        {
            // Both gates repeat in the execution path so a reply built
            // before something changed cannot slip past them.
            var naked =
                RemoteTalkRules
                    .Classify(intent);

            var interact =
                body
                    .CanInteractLocally();

            if(!naked.Allowed &&
               !interact)
            {
                return
                    DialogueExecutionResult
                        .Rejected(RemoteTalkRuntime.T(
                            naked.RefusalKey));
            }

            // EnsureLoaded comes after the remote control check, so the journal is not loaded for
            // a body that cannot be controlled remotely.
            if(!body
                    .CanControlRemotely() ||
               !EnsureLoaded())
            {
                return
                    DialogueExecutionResult
                        .Rejected(RemoteTalkRuntime.T(
                            "rtalk.err.state",
                            RemoteTalkDirectory
                                .NameOf(view
                                    .GetZDO())));
            }

            if(Dispatch == null)
            {
                return DialogueExecutionResult.Rejected(PluginText.T("misc.the_game_executor_of_this_task_is_not_connected"));
            }

            DialogueExecutionResult result;
            // When the body can interact locally, the intent is dispatched as usual; only orders
            // that pass by the remote rule alone use the scope.
            if(interact)
            {
                result = Dispatch(intent);
            }
            else
            {
                // Inside the body's own remote-talk scope, so a naked order
                // runs without the companion being close to the owner.
                using(RemoteTalkScope.Enter(body))
                {
                    result = Dispatch(intent);
                }
            }

            // Set before the success branch, so a failed dispatch also overwrites any earlier
            // value.
            remoteResultSuccess = result.Success;
            if(result.Success)
            {
                // Flushes immediately as Execute does. Of the two adapters Execute notifies, only
                // the campaign adapter is notified here.
                RecordVerifiedGameEvent(
                    Guid.NewGuid().ToString("N"),
                    MemoryGameEvent.CommandAccepted,
                    body.Commander,
                    AcceptedNote(
                        intent.Kind,
                        true));

                Flush();
                CampaignDialogueAdapter.NoteAccepted(
                    body,
                    intent);
            }

            return result;
        }

        /// <summary>
        /// Gives the language flow access to this component's private state and checks, so intents
        /// it proposes go through the same Access, CanExecute and Execute path as typed dialogue.
        /// </summary>
        private sealed class LanguageEnvironment : Core.ILanguageFlowEnvironment
        {
            private readonly CompanionDialogue owner;
            internal LanguageEnvironment(CompanionDialogue owner) { this.owner = owner; }

            /// <summary>
            /// Returns the default fence when the view is not valid, owned or connected. Otherwise
            /// it captures world UID, lc_id, commander, lc_last_command and the dialogue version,
            /// the identity the flow can compare with a later capture.
            /// </summary>
            public Core.LanguageContextFence CaptureFence(int dialogueVersion)
            {
                var nview = owner.view;
                var humanoid = owner.body;
                if(nview == null || humanoid == null || !nview.IsValid() ||
                   ZNet.instance == null || !nview.IsOwner())
                {
                    return default;
                }
                var zdo = nview.GetZDO();
                return new Core.LanguageContextFence(
                    ZNet.instance.GetWorldUID(),
                    zdo.GetString("lc_id", ""),
                    humanoid.Commander,
                    zdo.GetLong("lc_last_command", 0),
                    dialogueVersion);
            }

            /// <summary>
            /// Collects mode, status line, vitals and whether a home is set. An active economy task
            /// appears as "Kind Status Completed/Requested", for example "Gather Running 3/10".
            /// </summary>
            public Core.LanguageContextInput CaptureContext()
            {
                var humanoid = owner.body;
                var input = new Core.LanguageContextInput
                {
                    Mode = humanoid.Mode.ToString(),
                    Status = owner.ActivityStatusLine(),
                    Health = humanoid.GetHealth(),
                    MaximumHealth = humanoid.GetMaxHealth(),
                    Stamina = humanoid.Stamina,
                    MaximumStamina = humanoid.GetMaxStamina(),
                    HomeKnown = owner.view.GetZDO().GetBool("lc_has_home", false)
                };
                var task = owner.GetComponent<CompanionEconomy>()?.ActiveTask;
                if(task != null)
                {
                    input.ActiveTask = task.Kind + " " + task.Status + " " +
                        task.Completed + "/" + task.Requested;
                }
                // Stack counts are summed per drop-prefab name, or per shared name when there is
                // no prefab, with negative stacks counted as 0. Only the twelve largest totals are
                // sent, ties ordered by name.
                if(LanguageModuleHost.IncludeInventory)
                {
                    var counts = new System.Collections.Generic.Dictionary<string, int>(
                        System.StringComparer.Ordinal);
                    foreach(var item in humanoid.GetInventory().GetAllItems())
                    {
                        if(item == null || item.m_shared == null) continue;
                        var id = item.m_dropPrefab != null ?
                            item.m_dropPrefab.name : item.m_shared.m_name;
                        counts.TryGetValue(id, out var total);
                        counts[id] = total + Math.Max(0, item.m_stack);
                    }
                    input.Inventory = counts
                        .OrderByDescending(pair => pair.Value)
                        .ThenBy(pair => pair.Key, System.StringComparer.Ordinal)
                        .Take(12)
                        .Select(pair => new Core.LanguageInventoryEntry(
                            pair.Key, pair.Value))
                        .ToArray();
                }
                // A failing or missing turn provider yields an empty array, so context capture
                // does not throw.
                try { input.RecentTurns = owner.RecentTurns?.Invoke() ??
                    new Core.LanguageTurn[0]; }
                catch(Exception) { input.RecentTurns = new Core.LanguageTurn[0]; }
                return input;
            }

            /// <summary>
            /// Forwards to the owner's Access, so the flow sees the same refusals, and may trigger
            /// the same journal load, as typed dialogue.
            /// </summary>
            public DialogueAccess CheckAccess()
            {
                return owner.Access();
            }

            public bool CanExecute(DialogueIntent intent)
            {
                return owner.CanExecute(intent);
            }

            /// <summary>
            /// Proposed intents run through the owner's Execute, which re-checks access and records
            /// accepted commands.
            /// </summary>
            public DialogueExecutionResult Execute(DialogueIntent intent)
            {
                return owner.Execute(intent);
            }

            public Core.DialogueSnapshot CaptureSnapshot(DialogueIntentKind kind)
            {
                return owner.CaptureSnapshot(kind);
            }

            /// <summary>
            /// Text and Format forward to CompanionLocalization with both fallback languages.
            /// </summary>
            public string Text(string key, string russian, string english)
            {
                return CompanionLocalization.Text(key, russian, english);
            }

            public string Format(string key, string russian, string english,
                params object[] args)
            {
                return CompanionLocalization.Format(key, russian, english, args);
            }

            /// <summary>
            /// Diagnostics are recorded against the owner's body, which may be null if Awake did
            /// not find it.
            /// </summary>
            public void Diagnostic(string eventName, string details)
            {
                CompanionDiagnostics.Record(owner.body, eventName, details);
            }
        }
    }
}
