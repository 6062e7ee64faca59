/*
 * Keeps a companion NPC's own record of explored minimap pixels and observed places, stores both
 * in the NPC's networked object data, and lets the commanding player trade exploration with it.
 * Work runs only on the owning client while no peers are connected. There, Update lazily loads the
 * saved map through EnsureLoaded, marks the area around the NPC once a second, refreshes marker
 * pins and flushes the pixel map and place journal on timers. The exchange methods read the game
 * minimap's private explored bit arrays by reflection and check that their sizes match the saved
 * geometry before copying bits either way. CompanionMapMarker separately keeps a single
 * player-style pin at the NPC's position and removes it whenever its conditions lapse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Expects ZNetView and CompanionHumanoid on the same object; if either is missing, Update
    /// returns early every frame and the public queries report the map as unavailable.
    /// </summary>
    public sealed class CompanionMap : MonoBehaviour
    {
        /// <summary>
        /// Key of the encoded pixel map in the NPC's ZDO; a save under any other key is not read,
        /// and the NPC starts with an empty map.
        /// </summary>
        public const string ZdoKey = "lc_map_v1";
        private ZNetView view;
        private CompanionHumanoid body;
        private CompanionMapMarker marker;
        private CompanionExploration knowledge;
        private bool loaded;
        private bool dirty;
        /// <summary>
        /// Latches after a decode error, geometry change or exception; while set, EnsureLoaded and
        /// Flush refuse, so the stored bytes are never overwritten. Only a fresh gain of ownership
        /// in Update clears it.
        /// </summary>
        private bool failed;
        private bool wasOwner;
        private float observeTimer;
        private float saveTimer;
        private const double PeriodicEncodeSeconds = 30d;
        /// <summary>
        /// Starts at negative infinity so the first periodic flush of a dirty map encodes at once
        /// instead of waiting 30 seconds.
        /// </summary>
        private double lastEncodeAt = double.NegativeInfinity;
        /// <summary>
        /// Private Minimap members found by name; any of them may be null, and the exchange code
        /// treats null as an API mismatch.
        /// </summary>
        private static readonly FieldInfo ExploredField = typeof(Minimap).GetField("m_explored", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo OthersField = typeof(Minimap).GetField("m_exploredOthers", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FogField = typeof(Minimap).GetField("m_fogTexture", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo ExploreMethod = typeof(Minimap).GetMethod("ExploreOthers", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int), typeof(int) }, null);
        /// <summary>
        /// Built lazily from ExploreMethod on the first exchange and shared by all instances, since
        /// it takes the Minimap as its first argument.
        /// </summary>
        private static Func<Minimap, int, int, bool> ExplorePixel;
        /// <summary>
        /// Uses the NPC's ZDO as storage for the place journal: reads only need a valid view,
        /// writes also need ownership and throw instead of writing when it is missing.
        /// </summary>
        private sealed class ZdoPlaceStore : Core.Places.IPlaceJournalStore
        {
            private readonly ZNetView owner;
            internal ZdoPlaceStore(ZNetView owner) => this.owner = owner;
            public byte[] Read(string key)
            {
                if (owner == null || !owner.IsValid())
                    throw new InvalidOperationException("NPC state unavailable");
                // An absent key yields null rather than an empty array.
                return owner.GetZDO().GetByteArray(key, null);
            }
            public void Write(string key, byte[] value)
            {
                if (owner == null || !owner.IsValid() || !owner.IsOwner())
                    throw new InvalidOperationException("NPC state is not owned here");
                owner.GetZDO().Set(key, value);
            }
        }
        public bool PersistenceError => failed;
        private string journalLoadError = "";
        private Core.Places.ObservedPlaceJournal journal;
        private ZdoPlaceStore placeStore;
        private CompanionPlaceObserver placeObserver;
        private MapMarkerPins markerPins;
        public string LastError { get; private set; } = "";
        /// <summary>
        /// With no journal this is the load error, which is empty until a load has been attempted.
        /// </summary>
        public string PlacesNote => journal == null ? journalLoadError : journal.Diagnostic;
        public Core.Places.ObservedPlaceBook Places => journal?.Book;
        public int PlacePasses => placeObserver?.Passes ?? 0;
        internal Core.RealThreatMemory RealThreats => placeObserver?.RealThreats;
        public void RequestPlacePass() => placeObserver?.RequestPass();
        /// <summary>
        /// Helpers are created once and keep the view and body fetched here, so those components
        /// must already be present when the object wakes.
        /// </summary>
        private void Awake()
        {
            view = GetComponent<ZNetView>();
            body = GetComponent<CompanionHumanoid>();
            marker = new CompanionMapMarker(body, view);
            placeObserver = new CompanionPlaceObserver(body);
            placeStore = new ZdoPlaceStore(view);
            markerPins = new MapMarkerPins(body);
        }
        private void Update()
        {
            // Runs before the guard below so the marker can remove its pin even when nothing else
            // may run this frame.
            marker?.Tick();
            if (view == null || !view.IsValid() || ZNet.instance == null || Minimap.instance == null || body == null) return;
            bool ownerNow = view.IsOwner();
            // On a fresh gain of ownership all cached state is dropped, and the next EnsureLoaded
            // rereads the ZDO that another owner may have changed; this also clears a latched
            // failure.
            if (ownerNow && !wasOwner) { loaded = false; knowledge = null; failed = false; LastError = ""; journal = null; journalLoadError = ""; }
            wasOwner = ownerNow;
            // Observation and saving happen only for the owner, in a session with no peers, while
            // the NPC is alive.
            if (!ownerNow || ZNet.instance.GetPeerConnections() != 0 || body.IsDead()) return;
            if (!EnsureLoaded()) return;
            observeTimer += Time.deltaTime;
            saveTimer += Time.deltaTime;
            if (observeTimer >= 1f)
            {
                observeTimer = 0f;
                float r = Minimap.instance.m_exploreRadius;
                // An out-of-range radius falls back to 100; for example NaN or 600 becomes 100,
                // while 0 and 500 are kept.
                if (r < 0f || r > 500f || float.IsNaN(r) || float.IsInfinity(r)) r = 100f;
                Vector3 p = transform.position;
                // A positive count of newly marked pixels makes the map dirty for the next flush.
                if (knowledge.ObservePosition(p.x, p.z, r, DateTime.UtcNow.Ticks) > 0) dirty = true;
                SyncMapMarkers();
            }
            // Checked at most every 5 seconds, when the map is dirty or the journal asks to flush;
            // the map itself may still skip encoding inside its 30-second window.
            if (saveTimer >= 5f && (dirty || (journal != null && journal.ShouldFlush(Time.unscaledTimeAsDouble))))
                FlushPeriodic();
        }
        public int MarkerSyncs => markerPins?.Syncs ?? 0;
        public int MarkerPinCount => markerPins?.PinCount ?? 0;
        public string MarkerNote => markerPins?.Note ?? "";
        /// <summary>
        /// Pins follow the journal's book at the current world time; a non-empty result names a
        /// newly found marker and goes to the dialogue component if one is attached.
        /// </summary>
        private void SyncMapMarkers()
        {
            if (markerPins == null || journal == null) return;
            long now = WorldTicks();
            if (now < 0L) return;
            string found = markerPins.Tick(journal.Book, now, transform.position);
            if (found.Length > 0)
                GetComponent<Dialogue.CompanionReports>()?.NoteMapMarkerFound(found);
        }
        public string MapMarkerStatusText()
        {
            // Local adapter that lets the shared text builders fetch localized strings.
            string Tr(string key, string ru, string en) => CompanionLocalization.Text(key, ru, en);
            // Without a loaded map, journal, pins or valid world time, the no-map text is returned
            // instead of a status.
            if (!EnsureLoaded() || journal == null || markerPins == null)
                return Core.Places.MapMarkerTexts.NoMap(Tr);
            long now = WorldTicks();
            if (now < 0L) return Core.Places.MapMarkerTexts.NoMap(Tr);
            var p = MapMarkerSettings.Policy;
            return Core.Places.MapMarkerTexts.Status(Core.Places.MapMarkerBuilder.Build(journal.Book, now, p), p, Tr);
        }

        /// <summary>
        /// Returns true only when knowledge is usable. After a load, every call checks the world
        /// UID, texture size and pixel size again; any change latches failure without touching the
        /// ZDO. Before a load it needs ownership and a minimap whose explored array already has
        /// side squared bits, for example 4,194,304 for a side of 2048.
        /// </summary>
        private bool EnsureLoaded()
        {
            if (failed) return false;
            if (loaded)
            {
                if (knowledge != null && ZNet.instance != null && Minimap.instance != null)
                {
                    if (knowledge.WorldUid != ZNet.instance.GetWorldUID()
                        || knowledge.Side != Minimap.instance.m_textureSize
                        || knowledge.PixelSize != Minimap.instance.m_pixelSize)
                    {
                        failed = true;
                        LastError = "World/map geometry changed; saved NPC map retained";
                        return false;
                    }
                }
                return knowledge != null;
            }
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null || Minimap.instance == null) return false;
            try
            {
                var m = Minimap.instance;
                var explored = ExploredField?.GetValue(m) as BitArray;
                // A missing or not-yet-sized array returns false without failing, so the next
                // frame tries again; the checked product throws on overflow and ends in the catch
                // below.
                if (explored == null || explored.Length != checked(m.m_textureSize * m.m_textureSize)) return false;
                long world = ZNet.instance.GetWorldUID();
                byte[] raw = view.GetZDO().GetByteArray(ZdoKey, null);
                // Nothing saved yet: start an empty map for this world and geometry.
                if (raw == null)
                {
                    knowledge = new CompanionExploration(world, m.m_textureSize, m.m_pixelSize);
                }
                else
                {
                    if (!CompanionMapCodec.TryDecode(raw, world, m.m_textureSize, m.m_pixelSize,
                        out knowledge, out string err))
                    {
                        // The ZDO bytes stay as they are, because Flush refuses to write while
                        // failed.
                        failed = true; // preserve corrupt/foreign bytes unchanged
                        LastError = err;
                        return false;
                    }
                }
                // The map counts as loaded whatever the journal outcome; journalLoadError carries
                // any message, and later code checks journal for null.
                journal = Core.Places.ObservedPlaceJournal.Load(placeStore, world, out journalLoadError);
                loaded = true;
                // Loaded as the owner: Update must not take this for newly gained ownership and drop it.
                wasOwner = true;
                return true;
            }
            catch (Exception e)
            {
                // Any reflection, ZDO or decode exception disables the map, and its message is
                // surfaced through LastError.
                failed = true;
                LastError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Turns world seconds into 100-nanosecond ticks, for example 12.5 s into 125,000,000. It
        /// returns -1 for a missing ZNet or for NaN, negative or infinite values, or values above
        /// 9e10 s; 9e10 × 1e7 = 9e17 stays under long's maximum.
        /// </summary>
        private static long WorldTicks()
        {
            if (ZNet.instance == null) return -1L;
            double seconds = ZNet.instance.GetTimeSeconds();
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)
                || seconds < 0d || seconds > 90000000000d)
                return -1L;
            return checked((long)(seconds * 10000000d));
        }
        /// <summary>
        /// Reports success when there is no journal or store to flush.
        /// </summary>
        private bool FlushPlaces() =>
            journal == null || placeStore == null || journal.Flush(placeStore, Time.unscaledTimeAsDouble);

        public bool Flush() => Flush(force: true);
        public bool FlushPeriodic() => Flush(force: false);
        /// <summary>
        /// A forced flush encodes whenever the map is dirty; a periodic one waits until 30 seconds
        /// have passed since the last encode. A failed encode leaves dirty set so a later flush
        /// tries again.
        /// </summary>
        private bool Flush(bool force)
        {
            if (!EnsureLoaded() || !view.IsOwner() || failed) return false;
            bool mapSaved = true;
            double now = Time.unscaledTimeAsDouble;
            if (dirty && (force || now - lastEncodeAt >= PeriodicEncodeSeconds))
            {
                try
                {
                    byte[] payload = CompanionMapCodec.Encode(knowledge);
                    view.GetZDO().Set(ZdoKey, payload);
                    dirty = false;
                    lastEncodeAt = now;
                }
                catch (Exception e) { LastError = e.Message; mapSaved = false; }
            }
            // Resets even when nothing was encoded, so Update waits another 5 seconds.
            saveTimer = 0f;
            // The non-short-circuit & flushes places even when the map save failed.
            return FlushPlaces() & mapSaved;
        }

        /// <summary>Owner-local place observation pass.</summary>
        public void ObservePlaces()
        {
            // Runs only when the observer reports it is due and the same owner, single-player and
            // loaded conditions as Update hold.
            if (placeObserver == null || !placeObserver.Due ||
                view == null || !view.IsValid() || !view.IsOwner() ||
                body == null || body.IsDead() || ZNet.instance == null ||
                ZNet.instance.GetPeerConnections() != 0 ||
                !EnsureLoaded() || journal == null) return;
            long now = WorldTicks();
            if (now < 0L || !placeObserver.TryObserve(journal.Book, now, out var report)) return;
            // The scan report goes into the journal, and the source-memory hooks then see the
            // updated book.
            journal.NoteScan(report);
            SourceMemoryHooks.PlacesObserved(this, journal.Book);
        }

        /// <summary>Accepts sightings volunteered by the player; when any are added the
        /// places are flushed and the source memory is re-armed.</summary>
        public int ReceivePlayerPlaces(IReadOnlyList<Core.Places.PlaceSighting> reported)
        {
            // Returns 0 with no journal, no ownership or invalid world time; otherwise it returns
            // the journal's count of added sightings.
            if (reported == null || !EnsureLoaded() || journal == null || !view.IsOwner()) return 0;
            long now = WorldTicks();
            if (now < 0L) return 0;
            int added = journal.ReceivePlayerPlaces(reported, now);
            if (added > 0)
            {
                FlushPlaces();
                SourceMemoryHooks.PlacesObserved(this, journal.Book);
            }
            return added;
        }
        /// <summary>
        /// Disabling only removes the pin; the data stays cached.
        /// </summary>
        private void OnDisable() => marker?.Dispose();
        private void OnDestroy()
        {
            marker?.Dispose();
            // A final forced save on destruction, skipped after a latched failure so stored bytes
            // stay intact.
            if (view && view.IsValid() && view.IsOwner() && !failed) Flush();
        }
        public string ShowVisitedSummary()
        {
            if (!EnsureLoaded())
                return PluginText.F("map.the_map_is_unavailable", LastError.Length == 0 ? PluginText.T("map.the_world_or_the_map_is_still_loading") : LastError);
            // Reports three separate counts taken from the loaded map.
            return PluginText.F("map.personally_explored_areas_received_from_the", knowledge.CountVisited(), knowledge.CountReceived(), knowledge.CountKnown());
        }

        /// <summary>
        /// Allows an exchange only in a session with no peers, for the NPC's commander standing
        /// within 3 m, on the owning client, with a loaded map of the current world; otherwise
        /// reason holds the localized cause.
        /// </summary>
        private bool CanExchange(out string reason)
        {
            reason = "";
            var player = Player.m_localPlayer;
            if (player == null || body == null || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0)
            {
                reason = PluginText.T("map.map_exchange_at_this_stage_is_available_only_in"); return false;
            }
            if (!body.CanInteractLocally() || view == null || !view.IsValid() || !view.IsOwner()
                || player.GetPlayerID() != body.Commander || Vector3.Distance(player.transform.position, transform.position) > 3f)
            {
                reason = PluginText.T("map.come_to_your_companion_within_talking_distance"); return false;
            }
            if (!EnsureLoaded()) { reason = PluginText.F("map.the_npc_map_is_not_loaded", LastError); return false; }
            if (knowledge.WorldUid != ZNet.instance.GetWorldUID()) { reason = PluginText.T("map.the_map_of_another_world"); return false; }
            return true;
        }

        public MapExchangeResult ReceiveNpcMap()
        {
            // Same operation as ReceiveNewDiscoveries.
            return ReceiveNewDiscoveries();
        }

        /// <summary>
        /// Copies NPC-known pixels into the player's minimap through the game's ExploreOthers. Only
        /// pixels unknown in both of the player's arrays are tried. Index i maps to x = i % Side
        /// and y = i / Side; for a side of 256, i = 513 gives (1, 2). Only true returns are
        /// counted.
        /// </summary>
        public MapExchangeResult ReceiveNewDiscoveries()
        {
            if (!CanExchange(out string access)) return new MapExchangeResult(false, 0, access);
            try
            {
                var m = Minimap.instance;
                var explored = ExploredField?.GetValue(m) as BitArray;
                var others = OthersField?.GetValue(m) as BitArray;
                var fog = FogField?.GetValue(m) as Texture2D;
                // Any reflection gap or size difference aborts before a single pixel is changed.
                if (explored == null || others == null || fog == null
                    || explored.Length != knowledge.PixelCount
                    || others.Length != knowledge.PixelCount
                    || ExploreMethod == null || ExploreMethod.ReturnType != typeof(bool)
                    || m.m_textureSize != knowledge.Side || m.m_pixelSize != knowledge.PixelSize)
                    throw new InvalidOperationException("Minimap API/geometry mismatch");
                if (ExplorePixel == null)
                    ExplorePixel = (Func<Minimap, int, int, bool>)Delegate.CreateDelegate(
                        typeof(Func<Minimap, int, int, bool>), ExploreMethod);
                int added = 0;
                for (int i = 0; i < knowledge.PixelCount; i++)
                    if (knowledge.IsKnown(i) && !explored[i] && !others[i]
                        && ExplorePixel(m, i % knowledge.Side, i / knowledge.Side)) added++;
                // Fog texture, map data and profile are saved once, after the whole loop, and only
                // when something changed.
                if (added > 0)
                {
                    fog.Apply();
                    m.SaveMapData();
                    Game.instance.SavePlayerProfile(false, false);
                }
                string message = added == 0
                    ? PluginText.T("map.no_new_discoveries_the_map_and_markers_are_kept")
                    : PluginText.F("map.added_new_areas_the_real_exploration_data_was", added);
                // Places are shared even when no pixels were added, and their message is appended
                // on a new line.
                string shared = ShareNewPlaces();
                return new MapExchangeResult(true, added, shared.Length == 0 ? message : message + "\n" + shared);
            }
            catch (Exception e) { return new MapExchangeResult(false, 0, PluginText.F("map.the_exchange_was_not_completed", e.Message)); }
        }

        /// <summary>
        /// Merges the union of the player's own and others' explored bits into the NPC map, then
        /// forces a save. Success reflects that save, while the added count is reported either way.
        /// </summary>
        public MapExchangeResult GivePlayerMap()
        {
            if (!CanExchange(out string access)) return new MapExchangeResult(false, 0, access);
            try
            {
                var m = Minimap.instance;
                var explored = ExploredField?.GetValue(m) as BitArray;
                var others = OthersField?.GetValue(m) as BitArray;
                if (explored == null || others == null || explored.Length != knowledge.PixelCount
                    || others.Length != knowledge.PixelCount || m.m_textureSize != knowledge.Side
                    || m.m_pixelSize != knowledge.PixelSize)
                    throw new InvalidOperationException("Minimap exploration dimensions differ");
                // Works on a copy so Or does not change the minimap's own array.
                var payload = new BitArray(explored);
                payload.Or(others);
                int added = knowledge.ReceivePlayerExploration(payload, DateTime.UtcNow.Ticks);
                dirty = true;
                // dirty is set first so the forced flush encodes even when nothing new was added.
                bool saved = Flush();
                return new MapExchangeResult(saved, added, saved ? PluginText.F("map.the_npc_received_new_areas_with_the_source_from", added) : PluginText.F("map.the_data_was_received_in_memory_but_the_npc_save", LastError));
            }
            catch (Exception e) { return new MapExchangeResult(false, 0, PluginText.F("map.the_player_s_map_was_not_handed_over", e.Message)); }
        }

        public MapExchangeResult ExchangeMaps()
        {
            // The player receives first; if that fails, the NPC gets nothing and the incoming
            // result is returned alone.
            MapExchangeResult incoming = ReceiveNpcMap();
            if (!incoming.Success) return incoming;
            MapExchangeResult outgoing = GivePlayerMap();
            return new MapExchangeResult(outgoing.Success, incoming.AddedPixels + outgoing.AddedPixels,
                incoming.Message + " " + outgoing.Message);
        }

        private bool PlacesReady(out string reason, out Vector3 reference)
        {
            // Distances in the summaries are measured from the local player, or from the NPC when
            // there is none.
            reference = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
                                                     : transform.position;
            reason = "";
            if (!EnsureLoaded())
            {
                reason = PluginText.F("map.the_map_is_unavailable", LastError.Length == 0 ? PluginText.T("map.the_world_or_the_map_is_still_loading") : LastError);
                return false;
            }
            // A failed journal still carries its diagnostic in PlacesNote: the
            // report must name it, not silently pass off as empty knowledge.
            if (journal == null)
            {
                reason = PluginText.F("map.the_observation_journal_is_unavailable", journalLoadError.Length == 0 ? PluginText.T("map.still_loading") : journalLoadError);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Puts the journal diagnostic in front of summaries, separated by a space.
        /// </summary>
        private string PlacesPrefix() => PlacesNote.Length == 0 ? "" : PlacesNote + " ";

        public string ShowDangerSummary()
        {
            if (!PlacesReady(out string reason, out Vector3 reference)) return reason;
            long now = WorldTicks();
            // Summaries need a valid world time to judge how old an entry is.
            if (now < 0L) return PluginText.T("map.world_time_is_unavailable_the_age_of_the");
            return PluginText.F("map.distances_are_from_you",
                PlacesPrefix(),
                Core.Places.ObservedPlaceSummary.Dangers(
                    journal.Book, reference.x, reference.z, now));
        }

        public string ShowResourceSummary()
        {
            if (!PlacesReady(out string reason, out Vector3 reference)) return reason;
            long now = WorldTicks();
            if (now < 0L) return PluginText.T("map.world_time_is_unavailable_the_age_of_the");
            // Extra source-memory notes are appended on their own line, only when they are
            // non-empty.
            string notes = SourceMemoryHooks.Summary(this);
            return PluginText.F("map.distances_are_from_you_2",
                PlacesPrefix(),
                Core.Places.ObservedPlaceSummary.Resources(
                    journal.Book, reference.x, reference.z, now),
                notes.Length == 0 ? "" : "\n" + notes);
        }

        public bool IsKnownAt(float x, float z)
        {
            // False before a load or when the position falls outside the map; the pixel index is
            // row-major, pz * Side + px.
            return knowledge != null && knowledge.WorldToPixel(x, z, out int px, out int pz)
                && knowledge.IsKnown(pz * knowledge.Side + px);
        }
        /// <summary>
        /// Returns the load error when there is no journal and an empty string when world time is
        /// invalid. A flush happens only when places were handed over; if that save fails, the
        /// result is wrapped with the journal diagnostic.
        /// </summary>
        private string ShareNewPlaces()
        {
            if (journal == null) return journalLoadError;
            long now = WorldTicks();
            if (now < 0L) return "";
            Vector3 p = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position : transform.position;
            string result = journal.ShareNewPlaces(p.x, p.z, now, out int added);
            if (added == 0) return result;
            if (!FlushPlaces()) return PluginText.F("map.the_handover_mark_was_not_saved", result, journal.Diagnostic);
            return result;
        }
    }
    /// <summary>
    /// Keeps at most one minimap pin for the NPC, bound to a specific Minimap instance, world and
    /// NPC object.
    /// </summary>
    internal sealed class CompanionMapMarker : IDisposable
    {
        /// <summary>
        /// DeclaredOnly restricts the lookup to fields declared on Minimap itself; the field's type
        /// is checked in Tick before use.
        /// </summary>
        private static readonly FieldInfo Pins = typeof(Minimap).GetField(
            "m_pins", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic);
        private readonly CompanionHumanoid body;
        private readonly ZNetView view;
        private Minimap map;
        private Minimap.PinData pin;
        private long world;
        private ZDOID npc;
        internal Minimap.PinData CurrentPin => pin;
        internal CompanionMapMarker(CompanionHumanoid body, ZNetView view)
        { this.body = body; this.view = view; }

        internal void Tick()
        {
            var m = Minimap.instance;
            var z = ZNet.instance;
            var p = Player.m_localPlayer;
            // Any lapse (plugin off, NPC inactive, dead or not ready, not owner, peers present, no
            // local player, or a player other than the commander) removes the pin.
            if (Plugin.Instance == null || !Plugin.Instance.isActiveAndEnabled ||
                body == null || !body.isActiveAndEnabled || body.IsDead() || !body.StateReady ||
                view == null || !view.IsValid() || !view.IsOwner() || z == null ||
                z.GetPeerConnections() != 0 || p == null || m == null || body.Commander != p.GetPlayerID())
            { Dispose(); return; }
            var zdo = view.GetZDO();
            long uid = z.GetWorldUID();
            ZDOID key = zdo.m_uid;
            Vector3 pos = body.transform.position;
            // A zero world UID, an empty object id or a non-finite or far-out position also
            // removes the pin.
            if (uid == 0L || key == default(ZDOID) || !Finite(pos)) { Dispose(); return; }
            // A new minimap, world or NPC object removes the old pin and rebinds to the new
            // identity.
            if (map != m || world != uid || npc != key) { Dispose(); map = m; world = uid; npc = key; }
            if (!(Pins?.FieldType == typeof(List<Minimap.PinData>)
                && Pins.GetValue(m) is List<Minimap.PinData> pins)) { Dispose(); return; }
            // A pin removed by other code is forgotten and recreated below.
            if (pin != null && !pins.Contains(pin)) pin = null;
            string name = SafeName(body.GetHoverName());
            if (pin == null)
            {
                // Only if this client already has the vanilla player icon.
                bool allowed = false;
                foreach (var s in m.m_icons)
                    if (s.m_name == Minimap.PinType.Player && s.m_icon != null) { allowed = true; break; }
                if (!allowed) return;
                pin = m.AddPin(pos, Minimap.PinType.Player, name, false, false, 0L, default(PlatformUserID));
            }
            // Position and name are refreshed every tick, not only when the pin is created.
            pin.m_pos = pos;
            pin.m_name = name;
        }
        /// <summary>
        /// Can be called repeatedly; it clears the bound identity so the next Tick starts fresh.
        /// </summary>
        public void Dispose()
        {
            if (map != null && pin != null) map.RemovePin(pin);
            pin = null;
            map = null;
            world = 0L;
            npc = default(ZDOID);
        }
        /// <summary>
        /// Each coordinate must be finite and within ±1,000,000.
        /// </summary>
        private static bool Finite(Vector3 p) =>
            !float.IsNaN(p.x) && !float.IsInfinity(p.x) && Math.Abs(p.x) <= 1000000f &&
            !float.IsNaN(p.y) && !float.IsInfinity(p.y) && Math.Abs(p.y) <= 1000000f &&
            !float.IsNaN(p.z) && !float.IsInfinity(p.z) && Math.Abs(p.z) <= 1000000f;
        /// <summary>
        /// Drops control characters and angle brackets and keeps at most 80 characters; for example
        /// "&lt;b&gt;Hi&lt;/b&gt;" becomes "bHi/b". Blank input, or input with nothing left after
        /// filtering, gives the localized default name.
        /// </summary>
        private static string SafeName(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return PluginText.T("map.companion");
            char[] chars = new char[Math.Min(80, source.Length)]; int n = 0;
            for (int i = 0; i < source.Length && n < chars.Length; i++)
            { char c = source[i]; if (!char.IsControl(c) && c != '<' && c != '>') chars[n++] = c; }
            return n == 0 ? PluginText.T("map.companion") : new string(chars, 0, n);
        }
    }
}
