/*
 * Turns the local player's map pings into walk-and-wait orders for the nearest living companion
 * that player commands. Each tick reads the ping texts shown in chat, drops faded ones from
 * pingHandled and pingMarks, and passes each fresh new or moved ping to FollowPing. FollowPing
 * gathers facts about the companion and the point, and PingFollowRules.Decide accepts, refuses or
 * stays silent. An accepted order puts the companion in Guard mode anchored at the point and saves
 * it; a refusal is spoken by the companion, or shown top-left when there is none.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;
using static Chat;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Ping follow: with the rule on, a map ping of the player sends the player's companion to the
    /// pinged spot to wait there, or it says why it will not go (PingFollowRules).
    /// </summary>
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void EnsurePingFollowConfig()
        {
            // A failed bind leaves the field null, so binding is retried each tick and ping follow
            // stays off meanwhile.
            if (pingFollowConfig != null) return;
            try
            {
                pingFollowConfig = Config.Bind("Commands", "WalkToMapPing", false,
                    "When you ping the map, your companion walks to the ping and waits there. A fight, sleep, deep water, "
                    + "a foreign ward or a ping beyond 250 m is refused in words.");
            }
            catch (Exception e) { Logger.LogWarning("Ping option unavailable: " + e.GetType().Name); }
        }

        private void TickPingFollow()
        {
            EnsurePingFollowConfig();
            Player player = Player.m_localPlayer;
            if (pingFollowConfig == null || !pingFollowConfig.Value || player == null || Chat.instance == null) return;
            pingBuffer.Clear();
            Chat.instance.GetPingWorldTexts(pingBuffer);
            // Pings that faded are forgotten, so the list and the marks stay as small as the pings shown.
            pingHandled.RemoveAll(ping => !pingBuffer.Contains(ping));
            foreach (WorldTextInstance gone in pingMarks.Keys.Where(ping => !pingBuffer.Contains(ping)).ToArray()) pingMarks.Remove(gone);
            foreach (WorldTextInstance ping in pingBuffer)
            {
                // The game reuses one ping text per player and moves it, so a ping is new when it
                // is not yet handled or stands somewhere else than when it was.
                if (!PingFollowRules.IsFresh(ping.m_timer)) continue;
                if (pingHandled.Contains(ping) && pingMarks.TryGetValue(ping, out Vector3 seen) && seen == ping.m_position) continue;
                if (!pingHandled.Contains(ping)) pingHandled.Add(ping);
                // The position is stored before following, so the same ping does not fire again
                // next frame even when FollowPing refuses.
                pingMarks[ping] = ping.m_position;
                FollowPing(player, ping.m_position);
            }
        }

        private void FollowPing(Player player, Vector3 point)
        {
            // The companion is chosen by distance to the player, not to the ping; the strict
            // comparison keeps the first one found on a tie.
            CompanionHumanoid body = null;
            float nearest = float.MaxValue;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!(candidate is CompanionHumanoid companion) || companion.IsDead() || companion.Commander != player.GetPlayerID()) continue;
                float distance = Vector3.Distance(companion.transform.position, player.transform.position);
                if (distance < nearest) { nearest = distance; body = companion; }
            }
            // For a non-finite point the ground, water and ward lookups are skipped, leaving depth
            // 0 and no ward, and the rules see finite as false.
            bool finite = CompanionAI.MovementTargetFinite(point);
            float depth = 0f;
            bool wardForbids = false;
            if (finite)
            {
                // Depth is the liquid surface above the ground, clamped at zero: liquid at 32 over
                // ground at 30.5 gives 1.5, and dry ground gives 0. Without a ground height depth
                // stays 0.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground))
                    depth = Math.Max(0f, Floating.GetLiquidLevel(new Vector3(point.x, ground, point.z), 0f, LiquidType.All) - ground);
                wardForbids = !PrivateArea.CheckAccess(point, 0f, false, false);
            }
            BaseAI ai = body != null ? body.GetComponent<BaseAI>() : null;
            // The elapsed time counts from the last accepted order only, because lastPingOrderAt
            // is stamped only after Guard succeeds.
            var facts = new PingFacts(
                pingFollowConfig != null && pingFollowConfig.Value,
                body != null && body.Commander == player.GetPlayerID(),
                ZNet.instance != null && ZNet.instance.GetPeerConnections() == 0,
                body != null,
                body != null && body.CanControlRemotely(),
                ai != null && ai.IsAlerted(),
                body != null && body.BedFlagRaised,
                Time.unscaledTime - lastPingOrderAt,
                body != null ? Vector3.Distance(body.transform.position, point) : float.NaN,
                0f, finite, depth, wardForbids);
            PingVerdict verdict = PingFollowRules.Decide(in facts);
            if (verdict.Silent) return;
            if (verdict.Accepted)
            {
                // Walking to a point is a Guard order anchored there, as the point command does it.
                if (!body.Command(CompanionMode.Guard))
                {
                    // A refused Guard order leaves no anchor, save or timestamp.
                    body.TellCommander(PingText("ping.refuse.state"));
                    return;
                }
                lastPingOrderAt = Time.unscaledTime;
                body.SetDeathTripAnchor(point);
                body.SaveState();
                CompanionDiagnostics.Record(body, "ping-follow", "to " + point.ToString("F1"));
                // On acceptance the verdict's key names the reply line.
                body.TellCommander(PingText(verdict.RefusalKey));
                return;
            }
            string line = PingText(verdict.RefusalKey, verdict.RefusalArg, verdict.RefusalArg2);
            // With no companion to speak, the refusal goes to the player's own message area.
            if (body != null) body.TellCommander(line);
            else player.Message(MessageHud.MessageType.TopLeft, line);
        }

        private static string PingText(string key, params object[] args)
        {
            // An unknown key is shown as the raw key, and its arguments are dropped.
            return PingFollowTexts.TryGet(key, out string ru, out string en)
                ? CompanionLocalization.Format(key, ru, en, args)
                : key;
        }
    }
}
