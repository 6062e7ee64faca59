/*
 * Binds the husbandry settings and adds the lc_collect console command. EnsureInitialized makes a
 * single attempt to bind the five entries from the plugin's config when the first getter is read.
 * Each getter falls back to its default when its entry is missing and passes the value through a
 * clamp. HusbandryConsole registers the command only once the terminal reports itself initialized.
 * The command prints the settings, finds the local player's nearest companion within 60 m, and
 * reads or drives that companion's CompanionHusbandry module by subcommand.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;
using HarmonyLib;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

// Husbandry settings:
// `Husbandry.DirectFeed` — the companion hands the hungry animal its food instead of dropping it at
// its feet (HandFeedWorld). Off = the drop.
// `Husbandry.SeedReserve`, `FlockHens`, `CollectRadius`, `CollectMinUnits` — the seed reserve kept
// from feeding and the limits of the collect round around home.
internal static class HusbandryConfig
{
    private static ConfigEntry<bool> directFeed;
    private static ConfigEntry<int> seedReserve;
    private static ConfigEntry<int> flockHens;
    private static ConfigEntry<float> radius;
    private static ConfigEntry<int> minUnits;
    private static bool initialized;

    internal static void EnsureInitialized()
    {
        if (initialized) return;
        // The flag is set before the attempt, so a missing plugin or a failed bind is not retried,
        // and the getters then return defaults.
        initialized = true;
        try { if (Plugin.Instance != null) Initialize(Plugin.Instance.Config); }
        catch (Exception) { }
    }

    internal static void Initialize(ConfigFile config)
    {
        directFeed = config.Bind("Husbandry", "DirectFeed", true,
            "Hand-feed the hungry tame animals: the companion walks to the nearest spot it can reach within arm's length of the animal (over a fence if need be) and hands the food over, instead of dropping it a few metres ahead where a penned animal never finds it. Off = the old drop. This is the companion's own function (the stock game has no hand-feeding for a tame) and is not proven in the game yet.");
        seedReserve = config.Bind("Husbandry", "SeedReserve", 10,
            new ConfigDescription("Units of every sowing item (carrot, turnip and onion seeds, barley, flax and the vegetables a seed crop costs) the companion never feeds to animals: they stay for the next sowing. 0 = no reserve.", new AcceptableValueRange<int>(0, 100)));
        flockHens = config.Bind("Husbandry", "FlockHens", 4,
            new ConfigDescription("Hens (chicks counted) the flock may grow to. A collect round picks up the chicken eggs lying around home only once the flock is full; below it they are left to hatch.", new AcceptableValueRange<int>(1, 30)));
        radius = config.Bind("Husbandry", "CollectRadius", 24f,
            new ConfigDescription("Radius around home, in metres, of the collect round: the beehives and sap collectors you built, spare eggs and feathers lying around.", new AcceptableValueRange<float>(8f, 48f)));
        minUnits = config.Bind("Husbandry", "CollectMinUnits", 3,
            new ConfigDescription("Fewest units a collect round must be worth before the companion starts it by itself; an order from you ignores it, and a full hive or collector always counts.", new AcceptableValueRange<int>(1, 50)));
    }

    /// <summary>
    /// A null entry gives the default, and the value still passes through the rules' clamp.
    /// </summary>
    internal static bool DirectFeed { get { EnsureInitialized(); return directFeed?.Value ?? true; } }
    internal static int SeedReserve { get { EnsureInitialized(); return FeedReserve.Clamp(seedReserve?.Value ?? 10); } }
    internal static int FlockHens { get { EnsureInitialized(); return EggRules.ClampFlock(flockHens?.Value ?? 4); } }
    internal static float CollectRadius { get { EnsureInitialized(); return HomeCollectRules.ClampRadius(radius?.Value ?? 24f); } }
    /// <summary>
    /// Clamped inline to 1..50, matching the bound range: 0 becomes 1, 80 becomes 50.
    /// </summary>
    internal static int CollectMinUnits { get { EnsureInitialized(); return Math.Max(1, Math.Min(50, minUnits?.Value ?? 3)); } }
}

// Console command /lc_collect: shows the plan and the round's state of the nearest companion,
// and starts or cancels its collect and hand-feeding rounds. Registered once the terminal is up.
internal static class HusbandryConsole
{
    private static bool registered;

    /// <summary>
    /// Safe to call repeatedly; it returns early until the terminal's static m_terminalInitialized
    /// field reads true.
    /// </summary>
    internal static void EnsureRegistered()
    {
        if (registered) return;
        bool up;
        // A failed reflection read or a non-bool value counts as not up, so the check runs again
        // on a later call.
        try { up = AccessTools.Field(typeof(Terminal), "m_terminalInitialized")?.GetValue(null) is bool b && b; }
        catch (Exception) { up = false; }
        if (!up) return;
        // The flag is set only once the terminal is up, so the command is registered a single
        // time.
        registered = true;
        new Terminal.ConsoleCommand("lc_collect",
            "lc_collect [status|start|feed|cancel] - the collect round around home (hives, sap collectors, spare eggs, feathers -> permitted chests) and the hand-feeding round of the companion nearest to you; status only reads", args => Run(args));
    }

    private static CompanionHumanoid Nearest(Player local)
    {
        // Starting at 60 m limits the search to that radius; only a strictly closer companion
        // replaces the best.
        CompanionHumanoid best = null; float bestDist = 60f;
        foreach (Character c in Character.GetAllCharacters())
            if (c is CompanionHumanoid h && h.Commander == local.GetPlayerID() && Vector3.Distance(h.transform.position, local.transform.position) < bestDist)
            { best = h; bestDist = Vector3.Distance(h.transform.position, local.transform.position); }
        return best;
    }

    /// <summary>
    /// Formats a whole number with the invariant culture.
    /// </summary>
    private static string F(float v) { return v.ToString("0", System.Globalization.CultureInfo.InvariantCulture); }

    internal static void Run(Terminal.ConsoleEventArgs args)
    {
        // With no argument the subcommand is status; the match ignores case.
        string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
        // The settings line is printed for every subcommand, even when no player or companion is
        // found.
        args.Context.AddString("Husbandry: DirectFeed=" + HusbandryConfig.DirectFeed + ", SeedReserve=" + HusbandryConfig.SeedReserve
            + ", FlockHens=" + HusbandryConfig.FlockHens + ", CollectRadius=" + F(HusbandryConfig.CollectRadius) + " m, CollectMinUnits=" + HusbandryConfig.CollectMinUnits);
        Player local = Player.m_localPlayer;
        if (local == null) { args.Context.AddString("No player."); return; }
        CompanionHumanoid companion = Nearest(local);
        if (companion == null) { args.Context.AddString("No companion of yours within 60 m."); return; }
        CompanionHusbandry h = companion.GetComponent<CompanionHusbandry>();
        if (h == null) { args.Context.AddString("This companion has no husbandry module."); return; }
        string who = companion.GetHoverName();
        switch (sub)
        {
            case "status":
                args.Context.AddString(who + ": " + (h.Active ? "busy: " + h.Describe() : "idle"));
                // The plan is computed twice: autonomous, which adds the flock summary, and
                // explicit order, which lists each target.
                foreach (bool forced in new[] { false, true })
                {
                    CollectPlan plan = h.PlanCollectRound(forced);
                    args.Context.AddString("  round (" + (forced ? "explicit order" : "autonomous") + "): "
                        + (plan.Worth ? "worth it" : "no (" + plan.Refusal + ")")
                        + "; targets " + plan.Targets.Count + "; expected " + (plan.Expected.Count == 0 ? "nothing" : string.Join(", ", plan.Expected.Select(p => p.Key + " " + p.Value))));
                    if (!forced)
                    {
                        args.Context.AddString("  flock " + plan.Hens + " hens + " + plan.Chicks + " chicks of " + plan.FlockCap
                            + "; eggs taken " + plan.EggsTaken + ", left to hatch " + plan.EggsLeft + (plan.Dropped > 0 ? "; dropped for weight " + plan.Dropped : ""));
                    }
                    else
                    {
                        foreach (CollectTarget t in plan.Targets)
                            args.Context.AddString("    " + t.Kind + " " + t.Item + " x" + t.Expect + " at " + F(t.X) + "/" + F(t.Z));
                    }
                }
                break;
            case "start":
                // The reason from TryStartCollectRound is shown whether or not the round started.
                args.Context.AddString(who + ": " + (h.TryStartCollectRound(true, true, out string why) ? "round started: " + why : "not started: " + why));
                break;
            case "feed":
                args.Context.AddString(who + ": " + (h.TryStartFeedRound(out string fwhy) ? "hand-feeding round started." : "not started: " + fwhy));
                break;
            case "cancel":
                // Cancel returns a description of what was dropped; an empty string means no job
                // was running.
                string dropped = h.Cancel();
                args.Context.AddString(who + ": " + (dropped.Length > 0 ? dropped : "no husbandry job in flight."));
                break;
            // An unknown subcommand prints the usage after the settings line.
            default:
                args.Context.AddString("Usage: lc_collect status|start|feed|cancel");
                break;
        }
    }
}
