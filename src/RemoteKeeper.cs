/*
 * Binds the catch-up options and keeps minimap pins for the local player's companions that are not
 * loaded. RemoteCompanionKeeper.Tick runs its work at most every three seconds and only with a
 * live local player, no peer connections and a minimap; otherwise it removes every pin it added.
 * It counts loaded companions the player commands and skips the companion directory while that
 * count still covers the last directory result. For each unloaded companion it pins the stored
 * position and, when enabled, may move a following companion without open work next to the player
 * on a short per-companion cooldown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using Altarex.Valheim.LivingCompanion.Core.Places;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    internal static class RemoteKeeperSettings
    {
        private static ConfigEntry<bool> catchUp;
        private static ConfigEntry<float> meters;

        internal static void Initialize(ConfigFile config)
        {
            // Enabled when the entry has not been bound yet, since CatchUp falls back to true.
            catchUp = config.Bind("Follow", "CatchUpTeleport", true,
                "OWN FUNCTION (the game does not simulate far objects): when the companion follows you and has " +
                "been left behind (not loaded because you are far away, or loaded but more than 70 m from you), it " +
                "is moved next to you so that it can follow again. Only the 'follow me' mode, with a cooldown; it " +
                "never moves a companion that works, stays, guards or rests. false = it stays where it was left.");
            meters = config.Bind("Follow", "CatchUpMeters", 130f,
                new ConfigDescription(
                    "Distance from you, in metres, beyond which a left-behind following companion is moved next to " +
                        "you. The game stops simulating objects farther than about 100 m.",
                    new AcceptableValueRange<float>(80f, 400f)));
        }

        /// <summary>
        /// True when Initialize has not run.
        /// </summary>
        internal static bool CatchUp { get { return catchUp?.Value ?? true; } }

        internal static float Meters
        {
            get
            {
                float value = meters?.Value ?? 130f;
                // NaN falls back to 130; other values are clamped to 80 to 400 even if the config
                // check is bypassed.
                return float.IsNaN(value) ? 130f : Mathf.Clamp(value, 80f, 400f);
            }
        }
    }

    internal static class RemoteCompanionKeeper
    {
        /// <summary>
        /// Minimum unscaled seconds between two moves of the same companion.
        /// </summary>
        private const float CooldownSeconds = 25f;

        /// <summary>
        /// Pins this class added, keyed by companion id; a pin the map removed elsewhere is
        /// detected in ShowPin and replaced.
        /// </summary>
        private static readonly Dictionary<string, Minimap.PinData> pins =
            new Dictionary<string, Minimap.PinData>(StringComparer.Ordinal);

        private static readonly Dictionary<string, float> movedAt =
            new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Reads the minimap's private pin list by reflection; when the field is missing, ShowPin
        /// adds nothing.
        /// </summary>
        private static readonly FieldInfo PinList =
            typeof(Minimap).GetField("m_pins", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic);

        private static float next;
        private static float nextDirectoryRead;
        /// <summary>
        /// -1 means no directory result yet, which forces a directory read on the next tick.
        /// </summary>
        private static int knownCompanions = -1;

        internal static void Tick()
        {
            if (Time.unscaledTime < next)
            {
                return;
            }

            // The three-second throttle also applies to the early returns below.
            next = Time.unscaledTime + 3f;
            Player player = Player.m_localPlayer;
            ZNet network = ZNet.instance;
            Minimap map = Minimap.instance;
            if (player == null)
            {
                // No character means that no own companion can exist. Forget the last count so a new character
                // never trusts the previous character's loaded population before there is a Player to ask.
                knownCompanions = -1;
                nextDirectoryRead = 0f;
            }

            // Any of these conditions removes every pin this class added and skips the rest of the
            // tick.
            if (player == null || player.IsDead() || network == null || network.GetPeerConnections() != 0 || map == null)
            {
                Clear(map);
                return;
            }

            try
            {
                int loaded = LoadedCommanded(player);
                // Skip while at least one companion is loaded, no fewer than the last directory
                // count, inside the 60 second window. Example: the directory found 2 and 2 are
                // loaded, so nothing is unloaded and the pins are cleared.
                bool noChange = loaded > 0 && loaded >= knownCompanions
                                && Time.unscaledTime < nextDirectoryRead;
                if (noChange)
                {
                    Clear(map);
                    return;
                }

                List<RemoteCompanion> candidates = RemoteTalkRuntime.Companions(player, false);
                knownCompanions = candidates.Count;
                // The 60 second skip is granted only when every companion from the directory is
                // loaded; otherwise 0 makes the next tick read again.
                nextDirectoryRead = loaded > 0 && candidates.Count <= loaded
                    ? Time.unscaledTime + 60f : 0f;
                HashSet<string> keep = new HashSet<string>(StringComparer.Ordinal);
                foreach (RemoteCompanion companion in candidates)
                {
                    if (companion == null || companion.Zdo == null || !companion.Zdo.IsValid() || companion.Id.Length == 0)
                    {
                        continue;
                    }

                    // A loaded companion is on screen, so its pin is removed and it is never
                    // caught up.
                    if (companion.Loaded)
                    {
                        Remove(map, companion.Id);
                        continue;
                    }

                    keep.Add(companion.Id);
                    Vector3 position = companion.Zdo.GetPosition();
                    if (!float.IsNaN(position.x) && !float.IsNaN(position.z))
                    {
                        ShowPin(map, companion, position);
                        if (RemoteKeeperSettings.CatchUp)
                        {
                            CatchUp(companion, player, position);
                        }
                    }
                }

                // Ids are gathered first because Remove changes the dictionary being enumerated.
                List<string> obsolete = new List<string>();
                foreach (string id in pins.Keys)
                {
                    if (!keep.Contains(id))
                    {
                        obsolete.Add(id);
                    }
                }

                foreach (string id in obsolete)
                {
                    Remove(map, id);
                }
            }
            catch (Exception)
            {
                // Minimap presentation must never interrupt the game's update loop.
            }
        }

        private static int LoadedCommanded(Player player)
        {
            long playerId = player.GetPlayerID();
            int result = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                // Counts loaded bodies commanded by this player's id that can be viewed remotely.
                if (character is CompanionHumanoid body && body.Commander == playerId && body.CanViewRemotely())
                {
                    result++;
                }
            }

            return result;
        }

        private static void ShowPin(Minimap map, RemoteCompanion companion, Vector3 position)
        {
            List<Minimap.PinData> list = PinList?.GetValue(map) as List<Minimap.PinData>;
            if (list == null)
            {
                return;
            }

            Minimap.PinData pin;
            // A stored pin no longer in the map's own list was removed elsewhere, so it is
            // forgotten and added again.
            if (pins.TryGetValue(companion.Id, out pin) && !list.Contains(pin))
            {
                pins.Remove(companion.Id);
                pin = null;
            }

            if (pin != null)
            {
                // An existing pin is moved in place rather than replaced.
                pin.m_pos = position;
                return;
            }

            bool available = false;
            // A pin is added only when the minimap has a Player icon sprite; otherwise this
            // companion gets no pin on this tick.
            foreach (Minimap.SpriteData sprite in map.m_icons)
            {
                if (sprite.m_name == Minimap.PinType.Player && sprite.m_icon != null)
                {
                    available = true;
                    break;
                }
            }

            if (!available)
            {
                return;
            }

            string text = companion.Name.Length > 0 ? companion.Name : PluginText.T("map.companion");
            pins[companion.Id] = map.AddPin(position, Minimap.PinType.Player, text, false, false);
        }

        private static void Remove(Minimap map, string id)
        {
            Minimap.PinData pin;
            if (!pins.TryGetValue(id, out pin))
            {
                return;
            }

            // The id is dropped before RemovePin, so even a failing removal leaves no stale entry.
            pins.Remove(id);
            try
            {
                if (map != null && pin != null)
                {
                    map.RemovePin(pin);
                }
            }
            catch (Exception)
            {
                // The map pin may already have been removed by a scene change.
            }
        }

        private static void Clear(Minimap map)
        {
            if (pins.Count == 0)
            {
                return;
            }

            // Copies the keys, because Remove edits the dictionary.
            foreach (string id in new List<string>(pins.Keys))
            {
                Remove(map, id);
            }
        }

        /// <summary>
        /// True when a goal loop, long trip or campaign stored on the companion is still open; the
        /// goal and campaign decoders are checked against world, companion and player ids.
        /// </summary>
        private static bool HasOpenWork(RemoteCompanion companion, Player player)
        {
            try
            {
                long session = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
                GoalLoopLoad loop = GoalLoopCodec.Decode(
                    companion.Zdo.GetByteArray("lc_goal_v1", null),
                    session, companion.Id, player.GetPlayerID());
                if (loop.Usable && loop.Goal != null && !loop.Goal.Terminal)
                {
                    return true;
                }

                LongTripLoad trip = LongTripCodec.DecodeAnyIdentity(companion.Zdo.GetByteArray("lc_trip_v1", null));
                if (trip.Usable && trip.Record != null && !trip.Record.Ended)
                {
                    return true;
                }

                CampaignLoad campaign = CampaignCodec.Decode(companion.Zdo.GetByteArray("lc_campaign_v1", null),
                    session, companion.Id, player.GetPlayerID());
                return campaign.Status == CampaignLoadStatus.Ok && campaign.State != null && campaign.State.Open;
            }
            catch (Exception)
            {
                // A decode failure counts as open work, so an unreadable state blocks the move.
                return true;
            }
        }

        private static void CatchUp(RemoteCompanion companion, Player player, Vector3 position)
        {
            // Own, following, living, not inside a building, and carrying no unfinished work: only an
            // aimlessly following companion is brought back next to the player.
            if (companion.Zdo.GetInt("lc_mode", 0) != 0)
            {
                return;
            }

            if (companion.Zdo.GetLong("lc_commander", 0L) != player.GetPlayerID())
            {
                return;
            }

            if (companion.Zdo.GetBool("lc_dead_retained", false)
                || companion.Zdo.GetBool("lc_dead_archived_v1", false)
                || companion.Zdo.GetBool("lc_death_ledger_pending", false)
                || companion.Zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
            {
                return; // never teleport a dead or archived companion
            }

            if (Character.InInterior(position))
            {
                return;
            }

            // A companion held by an active portal exchange is left alone.
            if (CompanionPortalFollow.CatchUpHeldByPortal(companion.Zdo, position, player.GetPlayerID(), player.transform.position))
            {
                return;
            }

            if (HasOpenWork(companion, player))
            {
                return;
            }

            Vector3 anchor = player.transform.position;
            // Distance on the ground plane only; at 150 m with the default of 130 the move goes
            // ahead, at 120 m it does not.
            float distance = Vector2.Distance(new Vector2(position.x, position.z), new Vector2(anchor.x, anchor.z));
            if (distance < RemoteKeeperSettings.Meters)
            {
                return;
            }

            float last;
            // Blocks a repeat move of the same companion within 25 seconds of the last one.
            if (movedAt.TryGetValue(companion.Id, out last) && Time.unscaledTime - last < CooldownSeconds)
            {
                return;
            }

            if (ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                return;
            }

            // Target 4 m behind the direction the player faces.
            Vector3 target = anchor - player.transform.forward * 4f;
            float groundHeight = 0f;
            float solidHeight = 0f;
            // The target must have matching ground and solid heights within 0.25, sit at least 0.1
            // above water level, not be lava, and neither point may be inside an interior.
            bool landed = !Character.InInterior(anchor) && !Character.InInterior(target)
                          && ZoneSystem.instance.GetGroundHeight(target, out groundHeight)
                          && ZoneSystem.instance.GetSolidHeight(target, out solidHeight)
                          && Mathf.Abs(solidHeight - groundHeight) <= 0.25f
                          && solidHeight > ZoneSystem.instance.m_waterLevel + 0.1f
                          && !ZoneSystem.instance.IsLava(target);
            // No move while the player swims, teleports, stands on a ship or steers one.
            bool traversalLocked = player.IsSwimming() || player.IsTeleporting()
                                   || player.GetStandingOnShip() != null || player.GetControlledShip() != null;
            if (!landed || traversalLocked)
            {
                return;
            }

            // Places the companion 0.30 above the solid height found.
            target.y = solidHeight + 0.30f;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            // A capsule of radius 0.30 from 0.45 to 1.60 above the target must touch nothing on
            // these layers.
            bool blocked = Physics.CheckCapsule(target + Vector3.up * 0.45f, target + Vector3.up * 1.60f,
                0.30f, mask, QueryTriggerInteraction.Ignore);
            if (blocked)
            {
                return;
            }

            // The time is stored before the move, so the cooldown counts from this attempt.
            movedAt[companion.Id] = Time.unscaledTime;
            // Takes ZDO ownership for this session before writing the new position.
            companion.Zdo.SetOwner(ZDOMan.GetSessionID());
            companion.Zdo.SetPosition(target);
            CompanionDiagnostics.RecordSession("follow-catchup",
                "distance=" + Mathf.RoundToInt(distance) + "; moved next to the player");
        }
    }

    internal static class RemoteTalkTranslationDefaults
    {
        /// <summary>
        /// Feeds every remote talk text entry into CompanionLocalization as a default, each with a
        /// key plus Russian and English text.
        /// </summary>
        internal static void Register()
        {
            foreach (RemoteTalkTexts.Entry entry in RemoteTalkTexts.All)
            {
                CompanionLocalization.RegisterDefaults(entry.Key, entry.Ru, entry.En);
            }
        }
    }
}
