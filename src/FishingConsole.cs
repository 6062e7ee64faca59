/*
 * Registers the lc_fish console command. Run first prints the current fishing settings on every
 * call, then finds the nearest own companion within 60 m and its fishing module. Depending on the
 * subcommand it prints the probe lines, the result of a manual record release, or status text from
 * the module and the driver.
 */
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Console status, read-only probe and manual record release for the opt-in fishing order
    /// of the nearest own companion.
    /// </summary>
    internal static class FishingConsole
    {
        internal static void Register()
        {
            new Terminal.ConsoleCommand("lc_fish",
                "lc_fish [status|probe|release] - fishing: the order state; probe = read-only " +
                "rod/bait/fish/spot facts; release = clear a held catch record (only when you " +
                "checked the pack)",
                args => Run(args));
        }

        /// <summary>
        /// Unlike the farm console, this search skips no dead companions and does not require the
        /// fishing module. A nearer companion without the module therefore makes Run stop, even if
        /// a farther one has it.
        /// </summary>
        private static CompanionHumanoid Nearest(Player local)
        {
            CompanionHumanoid found = null;
            float best = 60f;
            foreach (Character character in Character.GetAllCharacters())
            {
                CompanionHumanoid companion = character as CompanionHumanoid;
                if (companion == null || companion.Commander != local.GetPlayerID()) continue;
                float distance = Vector3.Distance(companion.transform.position, local.transform.position);
                if (distance < best) { found = companion; best = distance; }
            }
            return found;
        }

        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            // A missing subcommand means status.
            string action = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            args.Context.AddString("Fishing: Enabled=" + FishingSettings.Enabled +
                ", DaylightOnly=" + FishingSettings.DaylightOnly +
                ", MaxCatch=" + FishingSettings.MaxCatch +
                ", MaxCasts=" + FishingSettings.MaxCasts +
                ", BiteWait=" + FishingSettings.BiteWait.ToString("0") + " s");
            Player local = Player.m_localPlayer;
            if (local == null) { args.Context.AddString("No player."); return; }
            CompanionHumanoid companion = Nearest(local);
            if (companion == null) { args.Context.AddString("No companion of yours within 60 m."); return; }
            CompanionFishing module = companion.GetComponent<CompanionFishing>();
            if (module == null) { args.Context.AddString("This companion has no fishing module."); return; }
            // EnsureFor runs for every action, including probe and unknown ones; a null driver
            // only affects release and the driver status line.
            FishingDriver driver = FishingSettings.EnsureFor(companion);
            if (action == "probe")
            {
                foreach (string line in module.Probe()) args.Context.AddString(line);
                return;
            }
            if (action == "release")
            {
                if (driver == null) { args.Context.AddString("No fishing record to release."); return; }
                // A false result means a float is still out or the companion cannot save its state
                // now; the message tells the player so.
                args.Context.AddString(driver.ManualRelease()
                    ? "Fishing record released: the cast marker and the catch ledger are cleared."
                    : "Not released: a float is still out, or the companion cannot save its state now.");
                return;
            }
            // An unknown subcommand prints usage only after the settings line and the companion
            // lookup.
            if (action != "status") { args.Context.AddString("Usage: lc_fish status|probe|release"); return; }
            args.Context.AddString(companion.GetHoverName() + ": " + module.StatusText());
            // The driver line is printed only when a driver exists; the module's status is printed
            // in every case.
            if (driver != null)
                args.Context.AddString("driver: " + driver.Status +
                    "; caught since start " + driver.TotalCaught +
                    "; marker/hold " + driver.InventoryHoldRequired +
                    "; catch held " + driver.CatchHeld +
                    "; last gate " + driver.LastRefusal);
        }
    }
}
