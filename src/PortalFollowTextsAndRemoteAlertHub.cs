/*
 * Registers default localized texts for several text tables, and turns companion state into remote
 * radio alerts with optional map pings. RemoteAlertHub works only with a local player and no peer
 * connections. Each Pump call expires old pings, then every half second scans loaded companion
 * bodies. It reads facts into a per-body Box that keeps state between scans and feeds them through
 * that body's sensors into a shared limiter. The OnTaskFinished and OnNewMarker hooks offer events
 * to the same limiter directly. Pump then shows at most one queued alert per call as a radio
 * message and may pin it on the minimap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using UnityEngine.SceneManagement;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Feeds every entry of four text tables into CompanionLocalization as defaults, each entry
    /// giving a key plus Russian and English text.
    /// </summary>
    internal static class PortalFollowTranslationDefaults
    {
        internal static void Register()
        {
            foreach ((string key, string ru, string en) in PortalFollowText.Entries())
            {
                CompanionLocalization.RegisterDefaults(key, ru, en);
            }

            foreach ((string key, string ru, string en) in PortalTravelText.Entries())
            {
                CompanionLocalization.RegisterDefaults(key, ru, en);
            }

            foreach ((string key, string ru, string en) in HomeText.Entries())
            {
                CompanionLocalization.RegisterDefaults(key, ru, en);
            }
            foreach (PortalBuildTexts.Entry entry in PortalBuildTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
    /// <summary>
    /// All state here is static and shared by Pump and the hooks, so alerts from every companion go
    /// through one limiter and one ping list.
    /// </summary>
    internal static class RemoteAlertHub
    {
        /// <summary>
        /// Prefix put in front of every map wisp label made by Ping.
        /// </summary>
        internal const string PingTag = "[LC!] ";

        /// <summary>
        /// Lifetime of a map wisp; Ping stores the expiry time and ExpirePings removes the pin once
        /// that time has passed.
        /// </summary>
        private const double PingSeconds = 25d;
        private static readonly RemoteAlertLimiter limiter = new RemoteAlertLimiter();
        /// <summary>
        /// One Box per companion source id, created on first sight in Poll; cleared whenever there
        /// is no local player or peers are connected, so its stored health and food state starts
        /// over.
        /// </summary>
        private static readonly Dictionary<string, Box> boxes = new Dictionary<string, Box>(StringComparer.Ordinal);
        /// <summary>
        /// Each entry pairs a pin this class added with its expiry time in unscaled seconds.
        /// </summary>
        private static readonly List<KeyValuePair<Minimap.PinData, double>> pings =
            new List<KeyValuePair<Minimap.PinData, double>>();
        /// <summary>
        /// Unscaled time before which Pump skips the body scan.
        /// </summary>
        private static float nextPoll;

        // Diagnostic counters: alerts shown and dropped by the limiter.
        internal static int ShownCount { get { return limiter.Shown; } }

        internal static int DroppedCount { get { return limiter.Dropped; } }

        internal static void Pump()
        {
            // Unscaled time, so a changed time scale does not speed up or stall pings, polling or
            // the limiter.
            double now = Time.unscaledTimeAsDouble;
            ExpirePings(now);
            Player player = Player.m_localPlayer;
            // Alerts run only with no peer connections; otherwise the queue and every Box are
            // dropped, so nothing stale shows when play returns to this state.
            if (player == null || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0)
            {
                limiter.Clear();
                boxes.Clear();
                return;
            }

            RemoteAlertLevel level = RemoteTalkSettings.AlertLevel;
            // Off empties the queue but keeps the Boxes, so the stored health and food state
            // survives a later switch back on.
            if (level == RemoteAlertLevel.Off)
            {
                limiter.Clear();
                return;
            }

            // Body scan is throttled; the limiter queue is drained every tick (it gates itself on time).
            if (Time.unscaledTime >= nextPoll)
            {
                // Next scan half a second later; a scan may add several events, but the limiter
                // releases them one per call.
                nextPoll = Time.unscaledTime + 0.5f;
                Poll(now, level);
            }

            // At most one alert is shown per Pump call; the limiter decides by time whether one is
            // due.
            if (limiter.TryNext(now, out RemoteAlert alert))
            {
                Show(alert, player);
            }
        }

        private static void Poll(double now, RemoteAlertLevel level)
        {
            // Only CompanionHumanoid bodies that have a valid network view and can be viewed
            // remotely are scanned.
            foreach (Character character in Character.GetAllCharacters())
            {
                CompanionHumanoid body = character as CompanionHumanoid;
                if (body == null)
                {
                    continue;
                }

                ZNetView view = body.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !body.CanViewRemotely())
                {
                    continue;
                }

                string source = RemoteTalkDirectory.IdOf(view.GetZDO());
                if (!boxes.TryGetValue(source, out Box box))
                {
                    box = new Box(source);
                    boxes[source] = box;
                }

                // The try is per body, so an exception on one companion is recorded against it and
                // the scan goes on with the rest.
                try
                {
                    RemoteAlertFacts facts = ReadFacts(body, box, now);
                    // The Box's sensors turn this scan's facts into events, and the limiter
                    // filters them by the current alert level.
                    foreach (RemoteAlertEvent detected in box.Sensors.Poll(in facts, now))
                    {
                        limiter.Offer(detected, now, level);
                    }
                }
                catch (Exception error)
                {
                    CompanionDiagnostics.Record(body, "alert-error", error.GetType().Name + ": " + error.Message);
                }
            }
        }

        private static RemoteAlertFacts ReadFacts(CompanionHumanoid body, Box box, double now)
        {
            // Detail strings start empty rather than null; later steps fill them only when a
            // matching condition holds.
            RemoteAlertFacts facts = new RemoteAlertFacts
            {
                Alive = !body.IsDead(),
                BrokenTool = "",
                StuckDetail = "",
                ThreatDetail = ""
            };

            float health = body.GetHealth();
            float maximum = body.GetMaxHealth();
            // A body with no maximum health counts as full health instead of dividing by zero.
            facts.HealthFraction = maximum > 0f ? health / maximum : 1f;
            // A drop of more than 0.5 since the last scan marks damage: from 50 to 49.4 counts,
            // from 50 to 49.6 does not. LastHealth starts at -1, so the first reading never
            // counts.
            if (box.LastHealth >= 0f && health < box.LastHealth - 0.5f)
            {
                box.DamagedAt = now;
            }

            box.LastHealth = health;
            // True for 6 seconds after the last drop; with DamagedAt still at negative infinity
            // the difference is infinite and the result is false.
            facts.DamagedRecently = now - box.DamagedAt < 6d;

            Inventory inventory = body.GetInventory();
            // Full means within 15 of the carry limit or no empty slot: with a limit of 300, a
            // weight of 285 already counts.
            facts.InventoryFull = inventory.GetTotalWeight() >= body.MaxCarryWeight() - 15f
                                  || !inventory.HaveEmptySlot();
            facts.BrokenTool = BrokenTool(inventory);

            bool hasFood = HasFood(body, inventory);
            if (hasFood)
            {
                // Latched: once seen, HadFood stays true until this Box is discarded with the
                // others.
                box.HadFood = true;
            }

            // Only a companion that was actually eating, not one without any food in the first place.
            facts.OutOfFood = box.HadFood && !hasFood;

            CompanionStatusReporter reporter = body.GetComponent<CompanionAI>()?.StatusReporter;
            // A reporter whose status is not fresh is ignored, leaving Stuck false and Shelter at
            // its default of zero.
            ActivityStatus status = reporter != null && reporter.Fresh ? reporter.Current : null;
            if (status != null)
            {
                facts.Stuck = status.Reason == ActivityReason.Stuck;
                if (facts.Stuck)
                {
                    facts.StuckDetail = CompanionStatusReporter.Headline(status);
                }

                ActivityReason current = status.Effective;
                if (current == ActivityReason.RecoveringFromCold || current == ActivityReason.RecoveringFromWet
                    || (current == ActivityReason.Resting && status.Cause == ActivityCause.RestSheltered))
                {
                    // Recovering from cold or wet, or resting sheltered, sets Shelter to 1 at
                    // night and 2 otherwise.
                    facts.Shelter = EnvMan.IsNight() ? (byte)1 : (byte)2;
                }
            }

            facts.BaseThreat = BaseThreat(body, out string threatDetail);
            facts.ThreatDetail = threatDetail;
            return facts;
        }

        private static string BrokenTool(Inventory inventory)
        {
            // Returns the localized name of the first tool or weapon that uses durability and is
            // at or below 10 percent, or an empty string when none is found.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || !item.m_shared.m_useDurability)
                {
                    continue;
                }

                // Tools and weapons, not armour.
                if ((item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool || item.IsWeapon())
                    && item.GetDurabilityPercentage() <= 0.10f)
                {
                    return Localization.instance.Localize(item.m_shared.m_name);
                }
            }

            return "";
        }

        private static bool HasFood(CompanionHumanoid body, Inventory inventory)
        {
            // A body without working survival data always counts as fed, so it never raises an
            // out-of-food alert.
            if (body.Survival == null || body.Survival.Failed)
            {
                return true;
            }

            // Any food stamina above 0.01 counts as fed before the inventory is searched.
            body.Survival.FoodBar(out float stamina, out _);
            if (stamina > 0.01f)
            {
                return true;
            }

            // No stamina bar, but food in the bag still means that we are not about to starve.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item != null && item.m_shared.m_food > 0f && item.m_stack > 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool BaseThreat(CompanionHumanoid body, out string detail)
        {
            detail = "";
            RandEventSystem events = RandEventSystem.instance;
            // A threat needs an active random event that is close either to the body, judged on
            // the ground plane, or to the companion's stored home.
            if (events == null || !RandEventSystem.HaveActiveEvent())
            {
                return false;
            }

            RandomEvent current = events.GetCurrentRandomEvent();
            if (current == null)
            {
                return false;
            }

            Vector3 position = body.transform.position;
            // Bodies above a height of 3000 skip the direct range test and can only match through
            // the home position.
            bool near = position.y <= 3000f
                        && Utils.DistanceXZ(position, current.m_pos) < current.m_eventRange;
            if (!near)
            {
                ZDO zdo = body.GetComponent<ZNetView>().GetZDO();
                if (zdo.GetBool("lc_has_home", false))
                {
                    // Straight-line distance from the stored home to the event, with a 100 m
                    // limit; without lc_has_home this check is skipped.
                    near = Vector3.Distance(zdo.GetVec3("lc_home", body.transform.position), current.m_pos) <= 100f;
                }
            }

            if (!near)
            {
                return false;
            }

            // The detail is the localized start message when there is one, else the event's raw
            // name, clipped to 48 characters.
            string text = string.IsNullOrEmpty(current.m_startMessage)
                ? current.m_name
                : Localization.instance.Localize(current.m_startMessage);
            detail = RemoteTalkRules.Clip(text ?? "", 48);
            return true;
        }

        internal static void OnTaskFinished(Component owner, string detail)
        {
            // A null owner passes a null body, so Raise returns without offering anything.
            Raise(owner != null ? owner.GetComponent<CompanionHumanoid>() : null,
                RemoteAlertKind.TaskDone, RemoteTalkRules.Clip(detail ?? "", 48),
                0, false, default);
        }

        internal static void OnNewMarker(CompanionHumanoid body, MapMarker marker, long worldTicks)
        {
            // Markers are ignored without a positive world tick count or when first observed more
            // than 1,800,000,000 ticks before it.
            if (marker == null || worldTicks <= 0L
                || worldTicks - marker.FirstObservedTicks > 1800000000L)
            {
                return;
            }

            Vector3 position = new Vector3(marker.X, marker.Y, marker.Z);
            // A boss altar raises RareFind with variant 0 and the marker position.
            if (marker.Subkind == MapMarkerSubkind.BossAltar)
            {
                Raise(body, RemoteAlertKind.RareFind, "", 0, true, position);
                return;
            }

            // Workbench, campfire, forge, fireplace and cooking station. The detail is the enum name itself,
            // not display text.
            if (marker.Category == MapMarkerCategory.Resource && marker.Subkind >= MapMarkerSubkind.Workbench
                && marker.Subkind <= MapMarkerSubkind.Cookingstation)
            {
                Raise(body, RemoteAlertKind.Discovery, marker.Subkind.ToString(), 1, true, position);
            }
        }

        /// <summary>
        /// Applies the same gates as Pump (a body, no peers, a valid remotely viewable view, alerts
        /// not Off) before offering a single event stamped with the current unscaled time.
        /// </summary>
        private static void Raise(CompanionHumanoid body, RemoteAlertKind kind, string detail,
            int variant, bool hasPosition, Vector3 position)
        {
            try
            {
                if (body == null || ZNet.instance == null || ZNet.instance.GetPeerConnections() != 0)
                {
                    return;
                }

                ZNetView view = body.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !body.CanViewRemotely())
                {
                    return;
                }

                RemoteAlertLevel level = RemoteTalkSettings.AlertLevel;
                if (level == RemoteAlertLevel.Off)
                {
                    return;
                }

                limiter.Offer(
                    new RemoteAlertEvent(kind, RemoteTalkDirectory.IdOf(view.GetZDO()), detail, variant,
                        hasPosition, position.x, position.y, position.z),
                    Time.unscaledTimeAsDouble, level);
            }
            catch (Exception error)
            {
                CompanionDiagnostics.Record(body, "alert-error", "raise " + error.GetType().Name);
            }
        }

        private static void Show(RemoteAlert alert, Player player)
        {
            RemoteAlertEvent ev = alert.Event;
            RemoteCompanion speaker = null;
            // Looks for the loaded companion whose id matches the event source; if none is found
            // the alert is still shown with fallback name and position.
            foreach (RemoteCompanion candidate in RemoteTalkDirectory.Find(player, false, false))
            {
                // The source companion's own id, loaded only.
                if (candidate.Loaded && candidate.Id == ev.Source)
                {
                    speaker = candidate;
                    break;
                }
            }

            // Empty details become the localized no-detail text for the kinds in the second group
            // below.
            string detail = ev.Detail.Length > 0 ? ev.Detail : RemoteTalkRuntime.T("alert.detail.none");
            string text;
            switch (ev.Kind)
            {
                case RemoteAlertKind.Downed:
                case RemoteAlertKind.UnderAttack:
                    // Downed and UnderAttack fill an empty detail with a question mark instead.
                    text = RemoteTalkRuntime.T(RemoteAlertRules.TextKey(ev.Kind, ev.Variant),
                        ev.Detail.Length > 0 ? ev.Detail : "?");
                    break;
                case RemoteAlertKind.ToolBroken:
                case RemoteAlertKind.Stuck:
                case RemoteAlertKind.BaseThreat:
                case RemoteAlertKind.TaskDone:
                    text = RemoteTalkRuntime.T(RemoteAlertRules.TextKey(ev.Kind, ev.Variant), detail);
                    break;
                default:
                    text = RemoteTalkRuntime.T(RemoteAlertRules.TextKey(ev.Kind, ev.Variant));
                    break;
            }

            string name = speaker != null ? speaker.Name : RemoteTalkRules.CleanName("");
            // Position comes from the event when it has one, else from the speaker, else from the
            // player.
            Vector3 position = ev.HasPosition ? new Vector3(ev.X, ev.Y, ev.Z)
                : speaker != null ? speaker.Position : player.transform.position;
            string activity = speaker != null && speaker.Body != null
                ? CompanionStatusReporter.BriefFor(speaker.Body) : "";
            // The radio line is placed at the speaker when known, otherwise at the position chosen
            // above.
            RemoteTalkRuntime.Show(RemoteTalkRuntime.Radio(name,
                speaker != null ? speaker.Position : position, activity, text));

            // One map wisp per successful alert, bounded and self-expiring.
            RemoteAlertPriority priority = RemoteAlertRules.PriorityOf(ev.Kind);
            // Pins only when enabled and the alert is critical, a rare find or a stuck report.
            if (RemoteTalkSettings.MinimapPing
                && (priority == RemoteAlertPriority.Critical || ev.Kind == RemoteAlertKind.RareFind
                    || ev.Kind == RemoteAlertKind.Stuck))
            {
                Ping(position, name);
            }

            CompanionHumanoid body = speaker != null ? speaker.Body : null;
            string key = "alert";
            // Records kind, priority and the limiter's running totals; the body is null when no
            // speaker was found.
            CompanionDiagnostics.Record(body, key,
                "kind=" + ev.Kind + "; priority=" + priority + "; shown=" + limiter.Shown + "; dropped="
                + limiter.Dropped);
        }

        private static void Ping(Vector3 position, string name)
        {
            try
            {
                Minimap map = Minimap.instance;
                // A NaN coordinate or six live wisps already on the map means no new pin is added.
                if (map == null || float.IsNaN(position.x) || float.IsNaN(position.z) || pings.Count >= 6)
                {
                    return; // never stack more than a few wisps on the map
                }

                // The label is the tag plus the speaker name clipped to 20 characters.
                Minimap.PinData pin = map.AddPin(position, Minimap.PinType.Ping,
                    PingTag + RemoteTalkRules.Clip(name, 20), false, false, 0L,
                    default(PlatformUserID));
                if (pin != null)
                {
                    // A null pin is not tracked, so it never counts against the cap of six.
                    pings.Add(new KeyValuePair<Minimap.PinData, double>(pin, Time.unscaledTimeAsDouble + PingSeconds));
                }
            }
            catch (Exception error)
            {
                CompanionDiagnostics.Record(null, "alert-ping-error", error.GetType().Name);
            }
        }

        private static void ExpirePings(double now)
        {
            if (pings.Count == 0)
            {
                return;
            }

            Minimap map = Minimap.instance;
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (int index = pings.Count - 1; index >= 0; index--)
            {
                // With no minimap every tracked entry is dropped without a RemovePin call.
                if (pings[index].Value <= now || map == null)
                {
                    try
                    {
                        if (map != null)
                        {
                            map.RemovePin(pings[index].Key);
                        }
                    }
                    catch (Exception)
                    {
                        // The pin may already be gone (scene change); expiring it is the goal anyway.
                    }

                    pings.RemoveAt(index);
                }
            }
        }

        // Latched state for one loaded companion body.
        private sealed class Box
        {
            internal readonly RemoteAlertSensors Sensors;
            internal bool HadFood;
            /// <summary>
            /// Negative means no reading yet, which keeps the first scan from counting as damage.
            /// </summary>
            internal float LastHealth = -1f;
            /// <summary>
            /// Negative infinity keeps DamagedRecently false until a real drop is seen.
            /// </summary>
            internal double DamagedAt = double.NegativeInfinity;
            internal Box(string source)
            {
                this.Sensors = new RemoteAlertSensors(source);
            }
        }
    }
}
