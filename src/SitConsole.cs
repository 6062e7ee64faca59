/*
 * Prints the Sit diagnostics to the console. The settings line comes first, then one line for each
 * companion the local player commands that is no farther than 60 m away. Each line joins the sit
 * state machine's purpose, phase, counters and cooldown with the companion's rest state and
 * environment flags. It adds the wait-seat state when a CompanionAI component is present and the
 * last sit note when that note is not empty. A count of printed lines decides whether the closing
 * "none" message appears.
 */
using System.Text;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

// The Sit diagnostics console command: prints the sit settings and the sit and rest state of each
// of the local player's companions within 60 m.
internal static class SitConsole
{
    internal static void Run(Terminal.ConsoleEventArgs args)
    {
        var local = Player.m_localPlayer;
        // The settings line is written before the player check, so it still appears when there is
        // no local player.
        args.Context.AddString("Sit settings: RestSitting=" + SitSettings.RestSitting +
            ", WaitingSeat=" + SitSettings.WaitingSeat + ", WaitSeconds=" + SitSettings.WaitSeconds.ToString("0"));

        if (local == null)
        {
            args.Context.AddString("No player.");
            return;
        }

        var shown = 0;
        foreach (var ch in Character.GetAllCharacters())
        {
            // Later lines dereference both Sit and Survival, so a companion missing either one is
            // skipped.
            if (ch is not CompanionHumanoid body || body.Commander != local.GetPlayerID() ||
                body.Sit == null || body.Survival == null)
            {
                continue;
            }

            var dist = Vector3.Distance(body.transform.position, local.transform.position);
            // Only distances above 60 are skipped, so a companion at exactly 60 m is shown; one at
            // 60.4 m is skipped, although its distance would print as "60".
            if (dist > 60f)
            {
                continue;
            }

            var env = body.Survival.Environment;
            var sit = body.Sit;
            var waiting = body.GetComponent<CompanionAI>();
            var sb = new StringBuilder(body.GetHoverName()).Append(" (").Append(dist.ToString("0"))
                .Append(" m, mode ").Append(body.Mode).Append("): ");
            sb.Append("sit ").Append(sit.Purpose).Append('/').Append(sit.Phase)
                .Append(", sits ").Append(sit.Sits).Append(", stands ").Append(sit.Stands)
                .Append(", last stand ").Append(sit.LastStand)
                .Append(", cooldown ").Append(sit.CooldownRemaining.ToString("0")).Append(" s, animator ")
                .Append(body.SitAnimatorReady ? "ready" : "NO sit emote")
                .Append(", IsSitting ").Append(body.IsSitting())
                .Append(sit.Faulted ? ", RISE FAULT" : "");
            // The single "cold" flag is Cold or Freezing combined, so the two cannot be told apart
            // in this output.
            sb.Append("; rest intent ").Append(body.Survival.IsRestingIntent)
                .Append(", resting ").Append(body.Survival.RestingNow)
                .Append(" (seated ").Append(body.Survival.RestingSeated)
                .Append(", sheltered ").Append(body.Survival.RestingSheltered)
                .Append("), canSit ").Append(env.CanSit).Append(", canRest ").Append(env.CanRest)
                .Append(", nearFire ").Append(env.NearFire).Append(", wet ").Append(env.Wet)
                .Append(", cold ").Append(env.Cold || env.Freezing).Append(", roofed ").Append(env.Shelter);
            if (waiting != null)
            {
                // Where the idle-seat state machine stands.
                sb.Append("; wait ").Append(waiting.WaitSeatState);
            }
            if (sit.Last.Length > 0)
            {
                sb.Append("; last: ").Append(sit.Last);
            }

            args.Context.AddString(sb.ToString());
            shown++;
        }

        // This appears only when the filters above rejected every character.
        if (shown == 0)
        {
            args.Context.AddString("No companion of yours within 60 m.");
        }
    }
}
