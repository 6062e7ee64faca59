using System;
using System.Collections.Generic;
using System.Reflection;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Knowledge;
using Altarex.Valheim.LivingCompanion.Core.Places;
using Altarex.Valheim.LivingCompanion.Core.Respawn;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>
/// //入口 (English): thin Valheim-side input for the gather decision, read at the DECISION point: world time and weather off the
/// native classifiers, carry weight off the companion's inventory, danger zones off the map's marker pins and revisits off the
/// respawn planner. Every reader degrades to Fair/zero/empty rather than throwing.
/// </summary>
internal static class GatherBestRuntime
{
    // 入口 (English): the carry weight the companion's pack is measured against.
    internal const double MaximumCarryWeight = 300.0;
    /// <summary>
    /// Starts at -1 so the first call can never match Time.frameCount. The cache holds one slot
    /// only, so alternating bodies within one frame re-read every time.
    /// </summary>
    private static int conditionsFrame = -1;
    private static int conditionsBody;
    private static GatherConditions conditionsCache;
    private static KnowledgeBase catalogFor;
    private static RespawnPlannerCatalog catalog;

    // 入口 (English): English unless the selected companion language is Russian.
    internal static bool English => !(CompanionLocalization.CurrentLanguage ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    // 入口 (English): the decision's reading of the world, cached for ONLY one game frame per scanned body, so a long-lived
    // companion never keeps an old reading across decisions.
    internal static GatherConditions Conditions(CompanionHumanoid body)
    {
        // A null body skips the cache on both read and write, so every null call reads again (and
        // ReadConditions gives Fair for it).
        if (body != null && conditionsFrame == Time.frameCount && conditionsBody == body.GetInstanceID())
        {
            return conditionsCache;
        }

        // The value is read before the cache key is stamped, so a throw inside ReadConditions
        // (already caught there) never leaves a key pointing at a stale value.
        GatherConditions value = ReadConditions(body);
        if (body != null)
        {
            conditionsFrame = Time.frameCount;
            conditionsBody = body.GetInstanceID();
            conditionsCache = value;
        }
        return value;
    }

    private static GatherConditions ReadConditions(CompanionHumanoid body)
    {
        try
        {
            EnvMan environment = EnvMan.instance;
            Player player = Player.m_localPlayer;
            // 14400 is the squared distance, so the cut-off is 120 metres (120 × 120), checked
            // without a square root.
            if (environment == null || player == null || body == null || (body.transform.position - player.transform.position).sqrMagnitude > 14400f)
            {
                return GatherConditions.Fair; // far away from the local player = neutral
            }

            // Windy is only ever set when it is also wet and the wind intensity is above 0.85.
            bool wet = CompanionWeather.Wet(EnvMan.IsWet());
            return new GatherConditions(
                EnvMan.IsNight(),
                wet,
                wet && environment.GetWindIntensity() > 0.85f,
                CompanionWeather.Cold(EnvMan.IsCold()));
        }
        catch (Exception) { return GatherConditions.Fair; } // degrade, never throw onto a lookup
    }

    // 入口 (English): the map's marker pins, read by reflection off the companion's map component.
    private static readonly FieldInfo MarkerPinsField = typeof(CompanionMap).GetField("markerPins", BindingFlags.Instance | BindingFlags.NonPublic);

    // 入口 (English): danger zones per body, reused for at most two seconds so a decision never relies on an old reading.
    private static readonly Dictionary<int, (float Second, IReadOnlyList<GatherDangerZone> Zones)> zoneCache = new Dictionary<int, (float Second, IReadOnlyList<GatherDangerZone> Zones)>();

    internal static IReadOnlyList<GatherDangerZone> Zones(CompanionHumanoid body)
    {
        // If reflection did not find the markerPins field, every body always gets an empty zone
        // list.
        if (body == null || MarkerPinsField == null)
        {
            return Array.Empty<GatherDangerZone>();
        }

        int bodyId = body.GetInstanceID();
        // Unscaled time keeps the two-second window running while the game's time scale is changed
        // or zero.
        float now = Time.unscaledTime;
        if (zoneCache.TryGetValue(bodyId, out (float Second, IReadOnlyList<GatherDangerZone> Zones) cached) && now - cached.Second < 2.0f)
        {
            return cached.Zones;
        }

        IReadOnlyList<GatherDangerZone> zones = Array.Empty<GatherDangerZone>();
        try
        {
            CompanionMap map = body.GetComponent<CompanionMap>();
            MapMarkerPins pins = map == null ? null : MarkerPinsField.GetValue(map) as MapMarkerPins;
            if (pins != null)
            {
                zones = GatherDangerZones.FromMarkers(pins.Markers);
            }
        }
        catch (Exception) { zones = Array.Empty<GatherDangerZone>(); } // degrade, never throw onto a request path
        // The cache clears before the insert, so it holds at most nine bodies. It also clears when
        // an existing body is only being refreshed.
        if (zoneCache.Count > 8)
        {
            zoneCache.Clear(); // a handful of bodies at most: a short session's growth bound
        }
        // A failed read is cached too, as empty, for the same two seconds.
        zoneCache[bodyId] = (now, zones);
        return zones;
    }

    // 入口 (English): the companion's current load against the carry weight; no inventory reads as empty.
    internal static GatherLoad Load(CompanionHumanoid body)
    {
        Inventory inventory = body == null ? null : body.GetInventory();
        if (inventory != null)
        {
            // Example: a total weight of 150 gives a load of 150 against 300.
            return new GatherLoad(inventory.GetTotalWeight(), MaximumCarryWeight);
        }
        return new GatherLoad(0.0, MaximumCarryWeight);
    }

    // 入口 (English): the respawn planner's revisit candidates for the item: places the companion's own map has observed, converted
    // into yield-board candidates. This only READS RespawnPlanner.Plan and converts its answer. No server, no map, no catalog, or
    // any unexpected failure = an EMPTY candidate set, so the yield pass's other decisions are untouched.
    internal static IReadOnlyList<SourceYieldCandidate> PlannerRevisits(CompanionHumanoid body, string item, Vector3 npc, long nowTicks)
    {
        try
        {
            // A null item throws on Length and lands in the catch, so it also yields an empty set.
            if (body == null || item.Length == 0 || ZNet.instance == null)
            {
                return Array.Empty<SourceYieldCandidate>();
            }

            ObservedPlaceBook atlas = body.GetComponent<CompanionMap>()?.Places;
            IGameKnowledge knowledge = Knowledge.GameKnowledgeProvider.Current;
            // Revisits are only offered while the game knowledge reports unmodified vanilla and
            // has a base catalog.
            if (atlas == null || knowledge.Mode != KnowledgeMode.Base || knowledge.Base == null)
            {
                return Array.Empty<SourceYieldCandidate>();
            }

            // The planner catalog is keyed by reference. A new Base object with equal content
            // still rebuilds it, and the same object never does.
            if (!ReferenceEquals(catalogFor, knowledge.Base))
            {
                catalog = new RespawnPlannerCatalog(knowledge.Base); // rebuilt only when the game catalog REFERENCE changes
                catalogFor = knowledge.Base;
            }

            // Only x and z of the companion's position go to the planner; height is dropped.
            RespawnRouteRequest request = new RespawnRouteRequest(ZNet.instance.GetWorldUID(), nowTicks, item, npc.x, npc.z,
                150f, 600f, 6, 64, null);
            return GatherRespawnBook.FromPlan(RespawnPlanner.Plan(catalog, atlas, request), npc.x, npc.z);
        }
        catch (Exception) { return Array.Empty<SourceYieldCandidate>(); } // the planner is a decision EXTRA, never a reason to break the pick
    }

    // 入口 (English): the server clock in planner ticks (DateTime ticks), read HERE only; no server = 0.
    internal static long NowTicks()
    {
        try
        {
            // DateTime ticks are 100 ns each, so one second is 10,000,000 ticks. A zero result
            // means only that no server was reachable.
            return ZNet.instance == null ? 0L : ZNet.instance.GetTime().Ticks;
        }
        catch (Exception) { return 0L; }
    }

    // 入口 (English): the chat and the decision line share ONE rendering of the work summary; an empty summary yields "".
    internal static string SummaryLine(GatherWorkSummary summary)
    {
        // A null summary and a summary with zero or negative units both render as "".
        return summary == null || summary.TotalUnits <= 0
            ? ""
            : GatherBestTexts.Summary(summary, ItemName, YieldPriorityRuntime.Template, English);
    }

    // 入口 (English): the display name of an item prefab for the summary card (ItemDrop -> SharedData -> localized m_name),
    // degrading to the raw prefab string so a missing or unloaded prefab never breaks the message.
    internal static string ItemName(string prefab)
    {
        try
        {
            ItemDrop drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            // Without a localization instance the raw prefab string is returned, not the
            // unlocalized m_name.
            if (drop != null && Localization.instance != null)
            {
                return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
            }
        }
        catch (Exception) { }
        return prefab;
    }
}
