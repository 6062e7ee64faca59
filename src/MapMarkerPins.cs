/*
 * Keeps the game minimap's companion pins in step with the markers built from an
 * ObservedPlaceBook, and may return a spoken line about newly marked dangers. Tick runs only for a
 * living companion commanded by the local player. It takes a static lease so one instance edits
 * pins at a time. It stays idle while the book version, the policy flags, our pin count and a
 * 30-second ageing deadline all show no change. Sync snapshots our pins under stable integer
 * handles, asks the planner for a diff and applies a capped batch of add, recreate, move and
 * remove ops, setting pending when some are left over. The handle maps, the ledger and PinCount
 * carry state from one sync to the next.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // The companion's own minimap layer. A pin is "ours" only if MapMarkerRules.IsOurs accepts its name.
    // Every read of the game's pin list and every RemovePin goes through that one test.
    internal sealed class MapMarkerPins
    {
        /// <summary>
        /// Private minimap field found through reflection; when the game does not declare it this
        /// is null, and moved pins still get their new position but no redraw request is made.
        /// </summary>
        private static readonly FieldInfo UpdateFlag = typeof(Minimap).GetField(
            "m_pinUpdateRequired", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// After this many seconds without a sync, the idle check in Tick fails and a full sync
        /// runs even if nothing else changed.
        /// </summary>
        private const double AgeingSeconds = 30;
        /// <summary>
        /// Op budget per sync while the feature is disabled, against 6 while enabled; e.g. 50 stale
        /// pins take three syncs to clear at 24 (24, 24, 2) instead of nine at 6.
        /// </summary>
        private const int RemoveAllBudget = 24;
        // Cross-body pin pool: static state lets exactly ONE body hold the minimap layer; a second
        // body yields until the first stops ticking for LeaseSeconds.
        private const double LeaseSeconds = 10;
        /// <summary>
        /// Shared by all instances: the instance that last passed the lease check, and the unscaled
        /// time at which it did.
        /// </summary>
        private static MapMarkerPins leaseHolder;
        /// <summary>
        /// Negative infinity makes the elapsed time on any first check infinite, so it never counts
        /// as a live lease.
        /// </summary>
        private static double leaseAt = double.NegativeInfinity;
        private readonly CompanionHumanoid body;
        private readonly MapMarkerThrottle throttle = new MapMarkerThrottle();
        private readonly MapMarkerSuppression suppression = new MapMarkerSuppression();
        private readonly MapMarkerLedger ledger = new MapMarkerLedger();
        private readonly MapMarkerAnnouncer announcer = new MapMarkerAnnouncer();
        /// <summary>
        /// Two-way map between the game's pin objects and our integer handles; the planner and
        /// ledger only see handles, so every add or remove must update both dictionaries together.
        /// </summary>
        private readonly Dictionary<Minimap.PinData, int> handles = new Dictionary<Minimap.PinData, int>();
        private readonly Dictionary<int, Minimap.PinData> pinsByHandle = new Dictionary<int, Minimap.PinData>();
        /// <summary>
        /// Handles start at 1 and only grow, even across Clear, so a removed pin's handle is never
        /// reused for a later pin.
        /// </summary>
        private int nextHandle = 1;
        private long lastVersion = -1;
        private string lastPolicy = "";
        private double nextAging;
        /// <summary>
        /// Starts true so the first Tick syncs; it is set again when the lease changes hands, after
        /// an exception, after Clear, or when ops were left over.
        /// </summary>
        private bool pending = true;
        /// <summary>
        /// Diagnostic counters; PinCount is our pin count after the last sync and is what
        /// PinsMatchLedger compares against.
        /// </summary>
        internal int Syncs;
        internal int OpsTotal;
        internal int PinCount;
        private List<MapMarker> current = new List<MapMarker>();
        internal List<MapMarker> Markers { get { return current; } }
        /// <summary>
        /// Status text describing the last outcome; it does not affect control flow.
        /// </summary>
        internal string Note = "";

        internal MapMarkerPins(CompanionHumanoid body)
        {
            this.body = body;
        }

        /// <summary>
        /// Handed as a delegate to the planner and announcer so they fetch localized text by key,
        /// with Russian and English defaults.
        /// </summary>
        private static string Translate(string key, string ru, string en)
        {
            return CompanionLocalization.Text(key, ru, en);
        }

        /// <summary>
        /// Returns a line for the companion to say, or the empty string on every skip, idle,
        /// throttle or failure path.
        /// </summary>
        internal string Tick(ObservedPlaceBook book, long worldTicks, Vector3 npc)
        {
            Minimap map = Minimap.instance;
            Player local = Player.m_localPlayer;
            if (map == null || local == null || body == null || body.IsDead() || body.Commander != local.GetPlayerID())
            {
                return "";
            }
            List<Minimap.PinData> raw = MapMarkerProbe.RawPins();
            if (raw == null)
            {
                Note = "Minimap pin list unavailable";
                return "";
            }
            // Multi-companion across summons: one body owns the pool, the others stay out of its way.
            double heldAt = Time.unscaledTimeAsDouble;
            // Yields while another instance ticked less than 10 seconds ago; e.g. holder last
            // ticked at 100.0, this one at 105.0 gives 5 < 10 and returns, but at 111.0 it takes
            // the lease.
            if (leaseHolder != null && !ReferenceEquals(leaseHolder, this) && heldAt - leaseAt < LeaseSeconds)
            {
                Note = "another companion keeps the map markers";
                return "";
            }
            // Taking the lease from another instance forces a full sync instead of the idle
            // shortcut.
            if (!ReferenceEquals(leaseHolder, this))
            {
                pending = true;
            }
            leaseHolder = this;
            leaseAt = heldAt;
            // Only these four flags form the key, so changing one of them ends the idle state on
            // the next tick.
            string policyKey = MapMarkerSettings.Policy.Enabled + "/" + MapMarkerSettings.Policy.Food + "/"
                + MapMarkerSettings.Policy.Resources + "/" + MapMarkerSettings.Policy.Dangers;
            double now = Time.unscaledTimeAsDouble;
            // All five conditions must hold to stay idle; PinsMatchLedger notices our pins being
            // added or deleted outside this class, by count only.
            if (!pending && book.MaterialVersion == lastVersion && policyKey == lastPolicy && now < nextAging
                && PinsMatchLedger(raw))
            {
                return ""; // idle: nothing changed since the last sync
            }
            // A refusal marks nothing pending, so the same conditions are checked again on the
            // next tick.
            if (!throttle.TryBegin(now))
            {
                return "";
            }
            try
            {
                return Sync(map, raw, book, worldTicks, npc, policyKey, now);
            }
            catch (Exception exp)
            {
                // A failed sync leaves its message in Note and sets pending so the next tick
                // retries instead of going idle.
                Note = exp.GetType().Name + ": " + exp.Message;
                pending = true;
                return "";
            }
        }

        // Counts our pins and compares with the count from the last sync.
        private bool PinsMatchLedger(List<Minimap.PinData> raw)
        {
            int mine = 0;
            foreach (Minimap.PinData pin in raw)
            {
                if (pin != null && MapMarkerRules.IsOurs(pin.m_name))
                {
                    mine++;
                }
            }
            // Equal counts pass even if one of our pins was deleted and another with our name
            // added; only the ageing deadline forces a resync then.
            return mine == PinCount;
        }

        /// <summary>
        /// Applies one capped batch and records the version, policy key, pin count and deadline
        /// that the next idle check compares against.
        /// </summary>
        private string Sync(Minimap map, List<Minimap.PinData> raw, ObservedPlaceBook book,
                            long worldTicks, Vector3 npc, string policyKey, double now)
        {
            Syncs++;
            MapMarkerPolicy policy = MapMarkerSettings.Policy;
            List<MapPinSnapshot> existing = new List<MapPinSnapshot>();
            HashSet<int> seen = new HashSet<int>();
            HashSet<Minimap.PinData> alive = new HashSet<Minimap.PinData>();
            // Foreign pins get no handle here, so no op the planner returns can refer to them.
            foreach (Minimap.PinData pin in raw)
            {
                if (pin == null || !MapMarkerRules.IsOurs(pin.m_name))
                {
                    continue; // never touched, never seen by the planner
                }
                alive.Add(pin);
                int handle;
                // A pin seen for the first time, e.g. after a reload, gets the next free handle.
                if (!handles.TryGetValue(pin, out handle))
                {
                    handle = nextHandle++;
                    handles[pin] = handle;
                    pinsByHandle[handle] = pin;
                }
                seen.Add(handle);
                existing.Add(new MapPinSnapshot(handle, pin.m_pos.x, pin.m_pos.z, pin.m_name, pin.m_type.ToString()));
            }
            // Pins removed outside our control are simply forgotten.
            List<Minimap.PinData> lost = new List<Minimap.PinData>();
            // Collected first and removed in a second loop, because changing a Dictionary while
            // enumerating it throws.
            foreach (KeyValuePair<Minimap.PinData, int> entry in handles)
            {
                if (!alive.Contains(entry.Key))
                {
                    lost.Add(entry.Key);
                }
            }
            foreach (Minimap.PinData gone in lost)
            {
                pinsByHandle.Remove(handles[gone]);
                handles.Remove(gone);
            }
            // A duplicate of a marker we already observed comes OUT before anything is added.
            foreach (MapMarker dup in ledger.Reconcile(seen))
            {
                // Suppression is recorded before Diff, which receives the same suppression object
                // and world tick.
                suppression.Suppress(dup, worldTicks);
            }
            // The wanted list is rebuilt from the book and policy on every sync, then passed
            // through TombstonePins.Compose for this body; Markers exposes the result.
            current = MapMarkerBuilder.Build(book, worldTicks, policy);
            current = TombstonePins.Compose(body, current);
            List<MapPinOp> ops = MapMarkerPlanner.Diff(current, existing, Translate, suppression, worldTicks);
            // Limit caps how many ops run now; e.g. 10 ops with the feature on runs 6 and leaves
            // pending set for the other 4.
            int budget = policy.Enabled ? 6 : RemoveAllBudget;
            List<MapPinOp> batch = MapMarkerPlanner.Limit(ops, budget);
            List<MapMarker> added = new List<MapMarker>();
            bool moved = false;
            // OpsTotal counts attempted ops, including those skipped by continue.
            foreach (MapPinOp op in batch)
            {
                OpsTotal++;
                switch (op.Kind)
                {
                    case MapPinOpKind.Add:
                    {
                        int created;
                        if (!AddPin(map, op, out created))
                        {
                            // continue inside the switch goes on to the next op, so a failed add
                            // leaves no ledger entry and raises no alert.
                            continue;
                        }
                        added.Add(op.Marker);
                        ledger.Created(created, op.Marker);
                        break;
                    }
                    // Recreated markers are not put in added, so they raise no remote alert or
                    // danger announcement.
                    case MapPinOpKind.Recreate:
                    {
                        // Remove the old pin, then add the new one right away.
                        Minimap.PinData old;
                        if (pinsByHandle.TryGetValue(op.Handle, out old))
                        {
                            map.RemovePin(old);
                            handles.Remove(old);
                            pinsByHandle.Remove(op.Handle);
                            // The old handle leaves the ledger; the new pin gets its own entry below.
                            ledger.Forget(op.Handle);
                        }
                        int created;
                        if (!AddPin(map, op, out created))
                        {
                            continue;
                        }
                        ledger.Created(created, op.Marker);
                        break;
                    }
                    case MapPinOpKind.Move:
                    {
                        Minimap.PinData pin;
                        if (!pinsByHandle.TryGetValue(op.Handle, out pin) || op.Marker == null)
                        {
                            continue;
                        }
                        // A move keeps the same pin object and handle; only the position changes.
                        pin.m_pos = new Vector3(op.Marker.X, op.Marker.Y, op.Marker.Z);
                        moved = true;
                        break;
                    }
                    default: // Remove + RemoveAll
                    {
                        Minimap.PinData pin;
                        // A handle missing from pinsByHandle, e.g. one already dropped as lost, is
                        // ignored.
                        if (pinsByHandle.TryGetValue(op.Handle, out pin))
                        {
                            ledger.Forget(op.Handle);
                            map.RemovePin(pin);
                            handles.Remove(pin);
                            pinsByHandle.Remove(op.Handle);
                        }
                        break;
                    }
                }
            }
            if (moved && UpdateFlag != null && UpdateFlag.FieldType == typeof(bool))
            {
                UpdateFlag.SetValue(map, true); // lets the game redraw the moved icon
            }
            // Alerts run after the whole batch, one per newly added marker.
            foreach (MapMarker newcomer in added)
            {
                RemoteAlertHub.OnNewMarker(body, newcomer, worldTicks);
            }
            // Recounted after the batch so the next PinsMatchLedger compares against the post-sync
            // number.
            int count = 0;
            foreach (Minimap.PinData pin in raw)
            {
                if (pin != null && MapMarkerRules.IsOurs(pin.m_name))
                {
                    count++;
                }
            }
            PinCount = count;
            // Leftover ops keep pending set, so the next tick skips the idle check and goes
            // straight to the throttle.
            pending = ops.Count > batch.Count;
            lastVersion = book.MaterialVersion;
            lastPolicy = policyKey;
            nextAging = now + AgeingSeconds;
            Note = "sync " + Syncs + ": " + current.Count + " wanted, " + count + " pins, " + batch.Count + "/" + ops.Count + " ops";
            // Announcing needs both the setting and the feature; only dangers among this sync's
            // new adds reach the announcer, which also gets the companion's x and z.
            if (!MapMarkerSettings.AnnounceDangers || !policy.Enabled)
            {
                return "";
            }
            List<MapMarker> dangersNew = new List<MapMarker>();
            foreach (MapMarker marker in added)
            {
                if (marker.IsDanger)
                {
                    dangersNew.Add(marker);
                }
            }
            return announcer.Next(dangersNew, npc.x, npc.z, now, Translate);
        }

        /// <summary>
        /// On success the new pin is stored under a fresh handle before the caller records it in
        /// the ledger; every failure returns false with handle -1.
        /// </summary>
        private bool AddPin(Minimap map, MapPinOp op, out int handle)
        {
            handle = -1;
            if (op.Marker == null)
            {
                return false;
            }
            Minimap.PinType? type = ResolveType(map, op.Icon);
            if (type == null)
            {
                // The failure shows only in Note; Sync then skips this op.
                Note = "No usable map icon for " + op.Icon;
                return false;
            }
            Minimap.PinData pin = map.AddPin(
                new Vector3(op.Marker.X, op.Marker.Y, op.Marker.Z),
                type.Value, op.Name, true, false, 0L, default(Splatform.PlatformUserID));
            if (pin == null)
            {
                return false;
            }
            handle = nextHandle++;
            handles[pin] = handle;
            pinsByHandle[handle] = pin;
            return true;
        }

        /// <summary>
        /// Tries the requested icon, then the rules' fallback icon, accepting either only if the
        /// minimap has a non-null sprite for it; Enum.TryParse also accepts numeric strings, which
        /// HasSprite then filters out.
        /// </summary>
        private static Minimap.PinType? ResolveType(Minimap map, string name)
        {
            Minimap.PinType type;
            if (Enum.TryParse(name, out type) && HasSprite(map, type))
            {
                return type;
            }
            Minimap.PinType fallback;
            if (Enum.TryParse(MapMarkerRules.FallbackIconName, out fallback) && HasSprite(map, fallback))
            {
                return fallback;
            }
            return null; // never an obscure enum with a missing sprite
        }

        /// <summary>
        /// Linear scan of the minimap's icon table; a type listed with a null sprite counts as
        /// missing.
        /// </summary>
        private static bool HasSprite(Minimap map, Minimap.PinType type)
        {
            foreach (Minimap.SpriteData hub in map.m_icons)
            {
                if (hub.m_name == type && hub.m_icon != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes every pin that IsOurs accepts, not only those with handles, empties both handle
        /// maps and sets pending so the next Tick runs a full sync.
        /// </summary>
        internal void Clear()
        {
            Minimap map = Minimap.instance;
            List<Minimap.PinData> raw = MapMarkerProbe.RawPins();
            if (map == null || raw == null)
            {
                return;
            }
            // Copies our pins first so the removal loop does not iterate the list that RemovePin
            // may change.
            List<Minimap.PinData> ours = new List<Minimap.PinData>();
            foreach (Minimap.PinData pin in raw)
            {
                if (pin != null && MapMarkerRules.IsOurs(pin.m_name))
                {
                    ours.Add(pin);
                }
            }
            foreach (Minimap.PinData pin in ours)
            {
                map.RemovePin(pin);
            }
            handles.Clear();
            pinsByHandle.Clear();
            PinCount = 0;
            pending = true;
        }
    }
}
