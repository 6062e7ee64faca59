/*
 * Registers the lc_farm_manage console command. It finds the nearest living companion the local
 * player commands that is within 12 m and carries a CompanionFarm, sends status, markers, fence or
 * stop to it, and prints the text that comes back.
 */
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Console commands for the opt-in farm management of the nearest own farm companion.
    /// </summary>
    internal static class FarmManagementConsole
    {
        /// <summary>
        /// Makes repeated Register calls add the command only once.
        /// </summary>
        private static bool registered;

        internal static void Register()
        {
            if (registered) return;
            registered = true;
            new Terminal.ConsoleCommand("lc_farm_manage",
                "lc_farm_manage [status|markers|fence|stop] - farm management; " +
                "markers/fence create a plot proposal requiring separate E confirmation",
                args => Run(args));
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Player local = Player.m_localPlayer;
            if (local == null) { args.Context.AddString("No local player."); return; }
            CompanionFarm found = null;
            // Starting at 12 means only companions strictly closer than 12 m qualify; each closer
            // match then lowers the bound.
            float best = 12f;
            foreach (Character character in Character.GetAllCharacters())
            {
                CompanionHumanoid companion = character as CompanionHumanoid;
                if (companion == null || companion.Commander != local.GetPlayerID() || companion.IsDead()) continue;
                float distance = Vector3.Distance(local.transform.position, companion.transform.position);
                if (distance >= best) continue;
                CompanionFarm module = companion.GetComponent<CompanionFarm>();
                // A companion without the module is skipped without lowering the bound, so a
                // farther farmer can still be chosen.
                if (module == null) continue;
                found = module;
                best = distance;
            }
            if (found == null) { args.Context.AddString("No farm companion of yours within 12 m."); return; }

            // A missing or unrecognised subcommand falls through to status; markers and fence
            // share SiteProposal, and its flag is true only for fence.
            string action = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            if (action == "markers" || action == "fence")
                args.Context.AddString(found.SiteProposal(local, action == "fence").Message);
            else if (action == "stop") args.Context.AddString(found.StopManagement(local).Message);
            else args.Context.AddString(found.StatusText());
        }
    }
}
