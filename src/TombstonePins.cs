/*
 * Builds a commander's tombstone map markers from the profile death ledger, caches them for 5 s,
 * and places any missing Death pins on the local minimap. Markers loads the ledger for the current
 * world and commander and maps each incident into a TombstoneIncident, which TombstoneRules turns
 * into markers under the current policy. Compose merges these with other markers, and PlaceNow
 * adds each tombstone marker that has no matching Death pin of ours nearby. The static cache
 * fields are shared by all callers and companions.
 */
using System;
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using Altarex.Valheim.LivingCompanion.Core.Death;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Splatform;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Местный type=4 поверх общего кольца. Книга дела рассказывает прошлое.
    /// Эти pin'ы эфемерны: вошедший commander видит их сразу.
    /// </summary>
    internal static class TombstonePins
    {
        private const double CacheSeconds = 5.0;
        private static List<MapMarker> cache = new List<MapMarker>();
        /// <summary>
        /// Negative infinity makes the first call always load.
        /// </summary>
        private static double cacheAt = double.NegativeInfinity;
        private static long cacheCommander;
        /// <summary>
        /// Matches the translator shape that MapMarkerTexts.PinName takes.
        /// </summary>
        private static string Translate(string key, string ru, string en)
        {
            return CompanionLocalization.Text(key, ru, en);
        }

        internal static List<MapMarker> Markers(long commander, bool force)
        {
            double now = UnityEngine.Time.unscaledTimeAsDouble;
            var policy = MapMarkerSettings.Policy;
            // When disabled, with no commander or no network, the method returns a fresh empty
            // list and stamps the cache with it.
            if (!BedSleepSettings.TombstonePin || !policy.Enabled || commander == 0L
                || ZNet.instance == null)
            {
                cache = new List<MapMarker>();
                cacheAt = now;
                cacheCommander = commander;
                return cache;
            }
            // A cache hit needs no force, the same commander and an age under 5 s: with a load at
            // t=10, a call at t=14.9 is served from the cache and one at t=15 reloads.
            if (!force && commander == cacheCommander && now - cacheAt < CacheSeconds) return cache;
            // The stamp is set before loading, so a failed load also serves an empty result for 5
            // s.
            cacheAt = now;
            cacheCommander = commander;
            var modeled = new List<TombstoneIncident>();
            try
            {
                long world = ZNet.instance.GetWorldUID();
                var store = new ProfileDeathLedgerStore(world, commander);
                if (store.Available && DeathRecorder.TryLoad(store, world, commander,
                        out var ledger, out _) && ledger != null)
                    foreach (var incident in ledger.Incidents)
                        modeled.Add(new TombstoneIncident
                        {
                            Id = incident.Id,
                            IsOpen = incident.IsOpen,
                            ItemCount = incident.Items.Count,
                            RemainingUnits = incident.RemainingUnits,
                            HasDropSite = incident.HasDropSite,
                            DropX = incident.DropX,
                            DropY = incident.DropY,
                            DropZ = incident.DropZ,
                            X = incident.X,
                            Y = incident.Y,
                            Z = incident.Z,
                            UtcTicks = incident.UtcTicks,
                        });
            }
            catch (Exception) { modeled.Clear(); }
            cache = TombstoneRules.Markers(modeled, policy);
            return cache;
        }

        /// <summary>Все видимые pin'ы как local context: вместе с common markers.</summary>
        internal static List<MapMarker> Compose(CompanionHumanoid body, List<MapMarker> others)
        {
            // Not forced, so repeated calls within 5 s reuse the cached list.
            return TombstoneRules.Compose(Markers(body.Commander, false), others);
        }

        /// <summary>
        /// Ставит недостающие pin'ы Tombstone сразу, если локальный игрок — commander.
        /// </summary>
        internal static void PlaceNow(CompanionHumanoid body)
        {
            try
            {
                var commander = Player.m_localPlayer;
                var map = Minimap.instance;
                // Pins are placed only when the local player is this companion's commander.
                if (commander == null || map == null || body.Commander == 0L
                    || commander.GetPlayerID() != body.Commander) return;
                var pins = MapMarkerProbe.RawPins();
                if (pins == null) return;
                // Forced, so the placement works from a freshly loaded ledger.
                foreach (var marker in Markers(body.Commander, true))
                {
                    if (marker.Subkind != MapMarkerSubkind.Tombstone) continue;
                    // The match radius is the subkind's merge radius plus 6: with a radius of 10,
                    // a pin within 16 on the horizontal plane (squared distance ≤ 256) counts as
                    // present.
                    float merge = MapMarkerRules.MergeRadius(marker.Subkind) + 6f;
                    bool present = false;
                    foreach (var pin in pins)
                        if (pin != null && MapMarkerRules.IsOurs(pin.m_name)
                            && pin.m_type == Minimap.PinType.Death)
                        {
                            float dx = pin.m_pos.x - marker.X;
                            float dz = pin.m_pos.z - marker.Z;
                            if (dx * dx + dz * dz <= merge * merge) { present = true; break; }
                        }
                    if (!present)
                        map.AddPin(new UnityEngine.Vector3(marker.X, marker.Y, marker.Z),
                            Minimap.PinType.Death,
                            MapMarkerTexts.PinName(marker, Translate), true, false, 0L,
                            default(PlatformUserID));
                }
            }
            catch (Exception error)
            {
                CompanionDiagnostics.Record(body, "tombstone-error",
                    error.GetType().Name + ": " + error.Message);
            }
        }
    }
}
