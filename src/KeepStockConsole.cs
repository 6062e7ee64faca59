/*
 * Registers the lc_keepstock console command. It prints the autonomy settings, finds the local
 * player's nearest commanded companion within 60 m, and then either prints that companion AI's
 * keep-stock report or saves an empty order book over its orders.
 */
using System;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// The keep-stock orders of the nearest companion. The orders are spoken ("keep 50 arrows
    /// stocked"); this shows what lives in the saved text - what each order lacks at the last
    /// read, the job in flight and its back-off.
    /// </summary>
    internal static class KeepStockConsole
    {
        internal static void Register()
        {
            _ = new Terminal.ConsoleCommand("lc_keepstock",
                "lc_keepstock [status|clear] - keep-stock orders (\"keep 50 arrows stocked\", [Autonomy] KeepStock): " +
                "the saved orders of the nearest companion, the last read (what each order lacks), " +
                "the job in flight and the back-off; clear removes every order",
                args => Run(args));
        }
        /// <summary>
        /// Only companions whose Commander equals the local player's ID count. The distance must be
        /// strictly under 60, and on a tie the first one found is kept.
        /// </summary>
        private static CompanionHumanoid Nearest(Player local)
        {
            CompanionHumanoid near = null;
            float bestDistance = 60f;
            foreach (Character active in Character.GetAllCharacters()) {
                if (!(active is CompanionHumanoid candidate) || candidate.Commander != local.GetPlayerID()) continue;
                float distance = UnityEngine.Vector3.Distance(candidate.transform.position, local.transform.position);
                if (distance < bestDistance) { near = candidate; bestDistance = distance; }
            }
            return near;
        }
        private static void Run(Terminal.ConsoleEventArgs args)
        {
            // Args[0] is the command itself; the action defaults to status and is compared in
            // lower case.
            string action = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            // The settings line is printed before any player or companion check, so it appears
            // even when the command stops early.
            args.Context.AddString("Autonomy: WorkChooser=" + AutoWorkSettings.Enabled +
                ", KeepStock=" + KeepStockSettings.Enabled);
            Player local = Player.m_localPlayer;
            if (local == null) { args.Context.AddString("No player."); return; }
            CompanionHumanoid body = Nearest(local);
            if (body == null) { args.Context.AddString("No companion of yours within 60 m."); return; }
            if (action == "clear") {
                // clear does not load the existing book, so it also replaces saved text that
                // cannot be read.
                bool stored = KeepStockWorld.Save(body, new Altarex.Valheim.LivingCompanion.Core.KeepStockBook(), out string failure);
                args.Context.AddString(body.GetHoverName() + ": " + (stored ? "every keep-stock order is removed." : "not removed: " + failure));
                return;
            }
            // Any action other than clear or status only prints usage.
            if (action != "status") { args.Context.AddString("Usage: lc_keepstock status|clear"); return; }
            CompanionAI ai = body.GetComponent<CompanionAI>();
            if (ai == null) { args.Context.AddString("This companion has no AI component."); return; }
            args.Context.AddString(body.GetHoverName() + ":");
            // Each report line is indented by two spaces under the companion's name.
            foreach (string line in ai.KeepStockReport())
                args.Context.AddString("  " + line);
        }
    }
}
