/*
 * Reads a bounded snapshot of the items the companion carries and the known crafting stations near
 * it, as input for the craftable-now answer. TryRead first checks the actor's state and network
 * ownership. It then totals eligible stacks per known item prefab and, for each station in the
 * knowledge base, keeps the best nearby instance. It checks the actor's state again and returns
 * both maps as read-only dictionaries. Failures give false with a short reason code instead of an
 * exception, and Visible supplies the line-of-sight test used when judging a station.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Knowledge
{
    /// <summary>The only game reader for the CraftableNow read-model. It walks exactly the
    /// owner's inventory and the station pieces that really are in use and answers nothing
    /// for stations or recipes that are not in the versioned base.</summary>
    internal static class CraftableNowLiveSnapshot
    {
        /// <summary>
        /// Search radius around the actor's position given to FindStationsInRange; each station
        /// found must also pass its own InUseDistance check.
        /// </summary>
        internal const float StationRadius = 4f;
        /// <summary>
        /// Upper bound on inventory stacks; a larger inventory ends the read with "inventory_bound"
        /// rather than being partly counted.
        /// </summary>
        internal const int MaximumStacks = 512;
        /// <summary>
        /// Upper bound on instances found for one station token; more than this ends the whole read
        /// with "station_bound".
        /// </summary>
        internal const int MaximumCandidatesPerStation = 64;
        internal static bool TryRead(CompanionHumanoid actor, Altarex.Valheim.LivingCompanion.Core.Knowledge.KnowledgeBase kb,
            out Altarex.Valheim.LivingCompanion.Core.CraftableNowFacts facts, out string reason)
        {
            facts = null;
            // Default reason for the early exits below that set none of their own.
            reason = "snapshot_unavailable";
            try
            {
                if (actor == null || kb == null || !actor.StateReady || actor.PersistenceError || actor.InventoryMutationLocked || actor.IsDead())
                    return false;
                var view = actor.GetComponent<ZNetView>();
                // Only the owner of the network view reads the live state; any other peer gets
                // "not_owner".
                if (view == null || !view.IsValid() || !view.IsOwner()) { reason = "not_owner"; return false; }
                var inventory = actor.GetInventory();
                if (inventory == null) return false;
                var items = inventory.GetAllItems();
                if (items.Count > MaximumStacks) { reason = "inventory_bound"; return false; }
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                // Counts only stacks that have shared data, pass EconomyInventory.Eligible, sit at
                // or above the current world level and have positive quality, grouped by prefab
                // name with ordinal comparison.
                foreach (var group in items.Where(i => i != null && i.m_shared != null && EconomyInventory.Eligible(i) && i.m_worldLevel >= Game.m_worldLevel && i.m_quality > 0).GroupBy(EconomyInventory.Prefab, StringComparer.Ordinal))
                {
                    // Prefabs with an empty name or unknown to the knowledge base are skipped, so
                    // counts holds only base items.
                    if (group.Key.Length == 0 || !kb.TryGetItem(group.Key, out _)) continue;
                    // The stacks of one prefab are split by quality, and the largest total of any
                    // single quality is kept, not the sum across qualities. For example, 10 at
                    // quality 1 and 3 at quality 2 give 10.
                    var maxQuality = group.GroupBy(i => i.m_quality).Max(g => g.Sum(i => (long)i.m_stack));
                    // The long total is clamped to int.MaxValue before the narrowing cast.
                    counts[group.Key] = (int)Math.Min(2147483647L, maxQuality);
                }
                var stations = new Dictionary<string, Altarex.Valheim.LivingCompanion.Core.CraftableNowStation>(StringComparer.Ordinal);
                var found = new List<CraftingStation>();
                foreach (var known in kb.Stations)
                {
                    if (known.Token.Length == 0) continue;
                    // The list is shared across tokens and cleared first, so results for the
                    // previous station do not mix in.
                    found.Clear();
                    CraftingStation.FindStationsInRange(known.Token, actor.transform.position, StationRadius, found);
                    if (found.Count > MaximumCandidatesPerStation) { reason = "station_bound"; return false; }
                    Altarex.Valheim.LivingCompanion.Core.CraftableNowStation best = null;
                    foreach (var station in found)
                    {
                        // Skips instances outside use distance, upgrade extensions and stations
                        // without a craft tab.
                        if (station == null || !station.InUseDistance(actor) || station.m_upgrader || !station.m_hasCraftTab) continue;
                        var level = station.GetLevel(true);
                        // Levels outside 1 to 16 are ignored.
                        if (level < 1 || level > 16) continue;
                        var roof = false;
                        if (station.m_roofCheckPoint != null)
                        {
                            Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out var coverPercent, out var hasCover, 0.5f);
                            // A roof counts only when cover is reported and the cover value is
                            // finite and at least 0.7.
                            roof = hasCover && !float.IsNaN(coverPercent) && !float.IsInfinity(coverPercent) && coverPercent >= 0.7f;
                        }
                        var waived = Altarex.Valheim.LivingCompanion.Core.CompanionStationRules.RoofWaived(station.m_craftRequireRoof);
                        var fire = EffectArea.IsPointPlus025InsideBurningArea(station.transform.position);
                        // Usable needs a clear line from the actor's eye, access through any
                        // private area at the station, and the station's roof and fire needs met,
                        // where a waived roof meets the roof need.
                        var usable = actor.m_eye != null && Visible(actor.m_eye.position, station) && PrivateArea.CheckAccess(station.transform.position, 0f, false, false)
                            && (!station.m_craftRequireRoof || roof || waived) && (!station.m_craftRequireFire || fire);
                        var candidate = new Altarex.Valheim.LivingCompanion.Core.CraftableNowStation { Level = level, Usable = usable, HasRoof = roof || waived, HasFire = fire };
                        // A usable instance beats an unusable one, then the higher level wins, and
                        // ties keep the first seen. For example, an unusable level 3 and a usable
                        // level 1 give the usable level 1.
                        if (best == null || (candidate.Usable && !best.Usable) || (candidate.Usable == best.Usable && candidate.Level > best.Level)) best = candidate;
                    }
                    // Stations are keyed by knowledge-base id, not token; a station with no
                    // remaining instance is absent from the map.
                    if (best != null) stations[known.Id] = best;
                }
                // The state is checked again after the walk, so a change during the read gives
                // "inventory_changed" instead of mixed facts.
                if (!actor.StateReady || actor.PersistenceError || actor.InventoryMutationLocked) { reason = "inventory_changed"; return false; }
                facts = new Altarex.Valheim.LivingCompanion.Core.CraftableNowFacts { Inventory = new ReadOnlyDictionary<string, int>(counts), Stations = new ReadOnlyDictionary<string, Altarex.Valheim.LivingCompanion.Core.CraftableNowStation>(stations) };
                reason = "";
                return true;
            }
            catch (Exception ex) { reason = ex.GetType().Name; return false; }
        }

        /// <summary>
        /// True when nothing on the listed layers lies between the eye and a point half a unit
        /// above the station's origin, or when the first thing hit belongs to this same station.
        /// </summary>
        private static bool Visible(UnityEngine.Vector3 eye, CraftingStation station)
        {
            if (!UnityEngine.Physics.Linecast(eye, station.transform.position + UnityEngine.Vector3.up * 0.5f, out var hit, UnityEngine.LayerMask.GetMask("Default", "terrain", "piece", "static_solid")))
                return true;
            return hit.collider != null && hit.collider.GetComponentInParent<CraftingStation>() == station;
        }
    }
}
