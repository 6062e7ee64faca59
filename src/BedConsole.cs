/*
 * Handles the lc_bed console command. It reads the second argument as a subcommand, defaulting to
 * status, and needs a local player for every branch. The player's companion is the first loaded
 * CompanionHumanoid whose Commander equals the player's id. Release works on beds directly and
 * needs no companion, while sleep, wake and status all answer through the terminal context.
 */
using System.Linq;
using Altarex.Valheim.LivingCompanion.Core.BedSleep;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    // Player-facing controls through the standard Terminal. `status` is the first thing to
    // check when a companion should be in bed but is not: it prints the phase, the last
    // stand reason and whether the sleep animation could be set.
    internal static class BedConsole
    {
        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            // Args[0] is the command word itself, so a bare lc_bed falls through to status; the
            // subcommand is lowercased, so SLEEP and sleep are the same.
            string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                args.Context.AddString("lc_bed: no local player.");
                return;
            }
            if (sub == "release")
            {
                // Release runs before the companion search, so it works even when no companion is
                // loaded; the 8 m radius is measured from where the player stands.
                int cleared = CompanionBedSleep.Release(
                    player.GetPlayerID(), player.transform.position, 8f);
                args.Context.AddString("lc_bed: released " + cleared +
                    " bed(s) within 8 m; they are free to claim now.");
                return;
            }
            // If several companions share this Commander, only the first one returned is used, and
            // FindObjectsSortMode.None gives no fixed order among them.
            CompanionHumanoid companion = Object.FindObjectsByType<CompanionHumanoid>(
                    FindObjectsSortMode.None)
                .FirstOrDefault(b => b != null && b.Commander == player.GetPlayerID());
            if (sub == "sleep" || sub == "wake")
            {
                if (companion == null || companion.BedSleep == null)
                {
                    args.Context.AddString("lc_bed: no companion of yours is loaded.");
                    return;
                }
                if (sub == "sleep")
                {
                    // The sleep order goes through BedSleepDialogue.Order, and whatever line that
                    // returns is shown after the prefix.
                    args.Context.AddString("lc_bed: " + BedSleepDialogue.Order(
                        companion, null, false, out _));
                }
                else
                {
                    companion.BedSleep.WakeUp();
                    args.Context.AddString("lc_bed: wake up ordered.");
                }
                return;
            }
            // Any word other than the four known ones reaches this usage line; an unknown word
            // never falls back to status.
            if (sub != "status")
            {
                args.Context.AddString("Usage: lc_bed [status|release|sleep|wake]");
                return;
            }
            if (companion == null || companion.BedSleep == null)
            {
                // Without a companion, the owner id derived from the player's id is still printed,
                // so beds claimed for that player can be matched by their owner value.
                args.Context.AddString("lc_bed: no companion of yours is loaded. Owner id for your beds: " +
                    BedClaimRules.NpcOwnerId(player.GetPlayerID()));
                return;
            }
            CompanionBedSleep bed = companion.BedSleep;
            Bed claimed = bed.ClaimedBed;
            // A missing claimed bed or seat prints none instead of being dereferenced, and the
            // bed's spawn point is shown with one decimal.
            args.Context.AddString("lc_bed: enabled=" + BedSleepSettings.Enabled +
                " phase=" + bed.Phase +
                " sleeps=" + bed.Sleeps +
                " stands=" + bed.Stands +
                " lastStand=" + bed.LastStand +
                " animator=" + bed.AnimatorReady +
                " lying=" + bed.Lying +
                " bed=" + (claimed == null ? "none" : claimed.GetSpawnPoint().ToString("0.0")) +
                " routine=" + bed.RoutineReason + (bed.RoutineDriven ? "(driving)" : "") +
                " order=" + bed.OrderActive +
                " guard=" + bed.GuardPhase + "/" + bed.GuardDuties +
                " seat=" + (companion.Seat == null
                    ? "none" : companion.Seat.Phase + "/" + companion.Seat.Sits) +
                " last=\"" + bed.Last + "\"");
        }
    }
}
