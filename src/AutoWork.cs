/*
 * Adds the lc_autowork console command and holds the [Autonomy] settings that the work chooser
 * reads. Register installs this command together with the keep-stock and why commands. Run prints
 * the current settings, finds the caller's nearest companion within 60 m, and then either prints
 * its CompanionAI report or clears its back-off and the job in flight. AutoWorkSettings binds
 * every entry in Initialize, runs a one-time, marker-guarded step that may switch WorkChooser on,
 * and then initialises the keep-stock settings. Its properties put the Override values over the
 * config values and clamp the result, and they fall back to fixed defaults while the entries are
 * still unbound.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Console wiring for the work chooser; it keeps no state of its own and reads everything from
    /// AutoWorkSettings and from the nearest companion's CompanionAI.
    /// </summary>
    internal static class AutoWorkConsole
    {
        /// <summary>
        /// One call installs three commands: lc_autowork first, then the keep-stock and why
        /// commands.
        /// </summary>
        internal static void Register()
        {
            // The handler passes the raw arguments straight to Run; index 0 holds the command
            // name, so a subcommand sits at index 1.
            new Terminal.ConsoleCommand(
                "lc_autowork",
                "lc_autowork [status|forget] - the autonomous work chooser ([Autonomy] WorkChooser, on by default since 0.3; nothing starts without a saved right): saved rights, last decision (with the base-upkeep read) and back-off of the nearest companion; forget clears the back-off and the job in flight",
                (Terminal.ConsoleEventArgs args) => Run(args));
            KeepStockConsole.Register();
            WhyConsole.Register();
        }

        /// <summary>
        /// Returns the companion commanded by this player that stands closest, or null when none is
        /// nearer than 60 m. Example: companions at 12 m and 45 m give the 12 m one, and a single
        /// companion at 70 m gives null.
        /// </summary>
        private static CompanionHumanoid Nearest(Player local)
        {
            CompanionHumanoid best = null;
            // The starting value doubles as the search cap: only a strictly smaller distance
            // replaces it, so a companion at exactly 60 m is not found.
            float bestDistance = 60f;
            foreach (var character in Character.GetAllCharacters())
            {
                // Characters that are not companions, and companions whose Commander is another
                // player's id, are skipped.
                if (!(character is CompanionHumanoid companion) || companion.Commander != local.GetPlayerID())
                {
                    continue;
                }
                float d = Vector3.Distance(companion.transform.position, local.transform.position);
                if (d < bestDistance)
                {
                    best = companion;
                    bestDistance = d;
                }
            }
            return best;
        }

        /// <summary>
        /// The settings line is printed first, even when no player or companion is found
        /// afterwards. The subcommand is then matched case-insensitively.
        /// </summary>
        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            // A bare lc_autowork becomes status, and lc_autowork FORGET becomes forget.
            string sub = args.Args.Length > 1 ? args.Args[1].ToLowerInvariant() : "status";
            args.Context.AddString(
                "Autonomy: WorkChooser=" + AutoWorkSettings.Enabled
                + ", IdleSeconds=" + AutoWorkSettings.IdleSeconds.ToString("0")
                + ", WoodTarget=" + AutoWorkSettings.WoodTarget
                + ", StoneTarget=" + AutoWorkSettings.StoneTarget
                + ", MaxJobsPerDay=" + AutoWorkSettings.MaxJobsPerDay
                + ", WorkRadius=" + AutoWorkSettings.WorkRadius.ToString("0") + " m"
                + ", BaseRounds=" + AutoWorkSettings.BaseRounds
                + ", CoalWoodReserve=" + AutoWorkSettings.CoalWoodReserve
                + ", CoalTarget=" + AutoWorkSettings.CoalTarget
                + ", MillSeedReserve=" + AutoWorkSettings.MillSeedReserve
                + ", HotTub=" + AutoWorkSettings.HotTub);
            var local = Player.m_localPlayer;
            // Without a local player there is no position to measure from, so only the settings
            // line is shown.
            if (local == null)
            {
                args.Context.AddString("No player.");
                return;
            }
            var body = Nearest(local);
            if (body == null)
            {
                args.Context.AddString("No companion of yours within 60 m.");
                return;
            }
            // The report and the forget action both go through this component, which lives beside
            // the CompanionHumanoid on the same object.
            var ai = body.GetComponent<CompanionAI>();
            if (ai == null)
            {
                args.Context.AddString("This companion has no AI component.");
                return;
            }
            // An unknown subcommand also reaches this point, so its usage line only appears once a
            // companion and its AI have been found.
            if (sub == "forget")
            {
                ai.AutoWorkForget();
                args.Context.AddString(body.GetHoverName() + ": the back-off is cleared and the job in flight is abandoned.");
            }
            else if (sub == "status")
            {
                args.Context.AddString(body.GetHoverName() + ":");
                // Each report line is indented by two spaces under the companion's hover name.
                foreach (string line in ai.AutoWorkReport())
                {
                    args.Context.AddString("  " + line);
                }
            }
            else
            {
                args.Context.AddString("Usage: lc_autowork status|forget");
            }
        }
    }

    /// <summary>[Autonomy] Work chooser settings.</summary>
    internal static class AutoWorkSettings
    {
        /// <summary>
        /// These entries stay null until Initialize binds them; every property below treats null as
        /// its built-in default.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> rounds;
        private static ConfigEntry<bool> repairRound;
        private static ConfigEntry<bool> defaultsApplied;
        private static ConfigEntry<bool> hotTub;
        private static ConfigEntry<float> idle;
        private static ConfigEntry<float> radius;
        private static ConfigEntry<int> woodTarget;
        private static ConfigEntry<int> stoneTarget;
        private static ConfigEntry<int> maxJobs;
        private static ConfigEntry<int> coalReserve;
        private static ConfigEntry<int> coalTarget;
        private static ConfigEntry<int> seedReserve;

        /// <summary>
        /// Overrides are set from code, not from the config file; a non-null value beats the bound
        /// entry in Enabled, BaseRounds, WoodTarget and StoneTarget.
        /// </summary>
        internal static bool? EnabledOverride { get; set; }
        internal static bool? BaseRoundsOverride { get; set; }
        internal static int? WoodTargetOverride { get; set; }
        internal static int? StoneTargetOverride { get; set; }

        /// <summary>Fuel units one round keeps in the pack for fires and stations, the round's own cap.</summary>
        internal const int MaxBurnCycles = BaseUpkeepRules.MaximumUnits;

        /// <summary>
        /// Must run before the properties can return configured values. enabled and defaultsApplied
        /// are bound before ApplyDefaults030 runs, because that step returns early while either is
        /// null. When the caller passes no log, a named log source is created only if the step
        /// switches the chooser on.
        /// </summary>
        internal static void Initialize(ConfigFile config, ManualLogSource log = null)
        {
            enabled = config.Bind("Autonomy", "WorkChooser", true,
                "The companion chooses useful work by itself when it has been idle for a while: gather wood or stone for a low stock, carry the load to a permitted chest, rest at home, wait for its own eating and repairing rules, keep the fires and the smelters of its home running (see BaseRounds). Every job needs a right you saved before (economy autonomy with a chest grant, rest at home, eat when hungry, standing repair, cooking); a companion with none of them chooses nothing. Danger, a conversation, an order or a fresh command stops it at once. ON by default since 0.3 because nothing starts without a saved right; set false to switch the whole chooser off.");
            rounds = config.Bind("Autonomy", "BaseRounds", true,
                "Base rounds while the companion is at home and idle: refuel the campfires, hearths, torches and braziers that went out or will not last two days, start idle smelters and furnaces with ore and fuel from the chests it may take from, make charcoal when a smelter has ore and there is no coal (or the coal stock is under CoalTarget), carry what the stations made to a chest it may put things into. Needs [Autonomy] WorkChooser, the economy autonomy right, a saved home and at least one chest granted for TAKING; it spends only the fuel and ore those chests hold above each grant's reserve. The collect round (empty the beehives and sap collectors you built, pick up spare eggs and feathers, put it all into a chest it may put things into) needs only the economy autonomy right, takes nothing out of any chest and is switched by this key too. false = no base rounds and no collect round (the other jobs go on).");
            repairRound = config.Bind("Autonomy", "BaseRepair", true,
                "Base repair round while the companion is at home and idle: when buildings you made inside your base are damaged, it takes a hammer from its pack (or from a chest it may take from), walks round the damaged pieces and mends them one swing at a time, load-bearing pieces first. The game's own repair spends no building materials; it costs the hammer's stamina and wear. It never works during a raid or while it is being hit, and it needs a crafting station (such as a workbench) in range of a piece that asks for one. Needs [Autonomy] WorkChooser, BaseRounds on, the base rounds' rights (economy autonomy, a saved home, a chest granted for TAKING) AND your standing repair permission. false = no base repair round (the repair of a guarded post goes on).");
            idle = config.Bind("Autonomy", "IdleSeconds", 120f,
                new ConfigDescription("Seconds the companion must stand idle and quiet (no order, danger, conversation or fresh command) before the work chooser may pick a job.",
                new AcceptableValueRange<float>(30f, 1800f)));
            // On read, WoodTarget only keeps this at 0 or more, so a WoodTargetOverride above the
            // 1000 declared here passes through unchanged; StoneTarget works the same way.
            woodTarget = config.Bind("Autonomy", "WoodTarget", 100,
                new ConfigDescription("Wood stock (pack plus permitted chests near home) the work chooser keeps up; it starts gathering below 70 % of this. 0 = it never gathers wood on its own. The [Harvest] gather limit also applies.",
                new AcceptableValueRange<int>(0, 1000)));
            stoneTarget = config.Bind("Autonomy", "StoneTarget", 50,
                new ConfigDescription("Stone stock (pack plus permitted chests near home) the work chooser keeps up; it starts gathering below 70 % of this. 0 = it never gathers stone on its own. The [Harvest] gather limit also applies.",
                new AcceptableValueRange<int>(0, 1000)));
            maxJobs = config.Bind("Autonomy", "MaxJobsPerDay", 6,
                new ConfigDescription("Most gather jobs (each at most 20 units) the work chooser may start in one game day. It keeps this count in memory only.",
                new AcceptableValueRange<int>(1, 24)));
            radius = config.Bind("Autonomy", "WorkRadius", 32f,
                new ConfigDescription("Radius around home, in metres, of a gather job the work chooser starts. The base rounds look for fires and stations within the same radius (at most 40 m).",
                new AcceptableValueRange<float>(12f, 64f)));
            coalReserve = config.Bind("Autonomy", "CoalWoodReserve", 100,
                new ConfigDescription("Wood in the chests it may take from that the base rounds never burn into charcoal (wood in its own pack is never burnt): only the stock ABOVE this goes into the charcoal kiln. Fine wood and Core wood are never burnt.",
                new AcceptableValueRange<int>(0, 1000)));
            coalTarget = config.Bind("Autonomy", "CoalTarget", 50,
                new ConfigDescription("Coal stock (pack plus the chests it may take from) the base rounds keep up with the charcoal kiln; they start below 70 % of this. 0 = no stock target (a smelter that has ore and no coal at all still gets coal).",
                new AcceptableValueRange<int>(0, 500)));
            seedReserve = config.Bind("Autonomy", "MillSeedReserve", 20,
                new ConfigDescription("Barley and flax (each) in the chests it may take from that the base rounds never grind into flour or spin into thread, because they are what the fields are planted with: only the stock ABOVE this goes to the windmill and the spinning wheel. 0 = no reserve.",
                new AcceptableValueRange<int>(0, 1000)));
            hotTub = config.Bind("Autonomy", "HotTub", true,
                "Base rounds keep a hot tub that you built burning: when it has fuel in it but will not burn two more days, the companion adds wood from the chests it may take from (never urgently, never a tub it finds cold or one someone else built). A cold tub counts as switched off and is never relit. Set false to leave hot tubs alone.");
            // 0.3 default migration (once, marker): 0.2.x wrote WorkChooser=false into every config. The first 0.3
            // start switches an OFF value on once - DefaultsApplied030 records it, so a later manual false stays false.
            defaultsApplied = config.Bind("Autonomy", "DefaultsApplied030", false,
                "Migration marker, not a setting: the first run of version 0.3 switches WorkChooser on once (it was off by default in 0.2.x and every saved config still says false) and sets this to true. Switch WorkChooser off again afterwards if you want it off; it is not switched on a second time.");
            ApplyDefaults030(config, log);
            KeepStockSettings.Initialize(config);
        }

        /// <summary>One-time 0.2.x -> 0.3 migration of [Autonomy] WorkChooser. Nothing happens before the entries
        /// are bound.</summary>
        private static void ApplyDefaults030(ConfigFile config, ManualLogSource log)
        {
            // Guards against a call made before Initialize has bound both entries.
            if (enabled == null || defaultsApplied == null)
            {
                return;
            }
            try
            {
                // Decide receives the marker and the current value; its answer only counts while
                // the marker is still false.
                bool switchOn = AutoWorkConfigMigration.Decide(defaultsApplied.Value, enabled.Value);
                if (defaultsApplied.Value)
                {
                    return; // already applied once - never switch a deliberately configured value back
                }
                if (switchOn)
                {
                    enabled.Value = true;
                }
                // The marker is set even when nothing was switched, so a config that already had
                // WorkChooser on is not touched again. Save writes the changed entries to disk in
                // one go.
                defaultsApplied.Value = true;
                config.Save();
                if (switchOn)
                {
                    (log ?? BepInEx.Logging.Logger.CreateLogSource("LivingCompanion.AutoWork")).LogInfo(
                        "[Autonomy] WorkChooser was false in this config (the 0.2.x default): switched on once for "
                        + "0.3 (it starts nothing without a saved right). Set it to false again to keep it off.");
                }
            }
            catch (Exception)
            {
                // the migration is best effort: the settings work without it
            }
        }

        /// <summary>
        /// Each flag resolves in this order: override, then bound entry, then the built-in default
        /// of true. So a read before Initialize reports the chooser as on.
        /// </summary>
        internal static bool Enabled => EnabledOverride ?? (enabled?.Value ?? true);
        internal static bool BaseRounds => BaseRoundsOverride ?? (rounds?.Value ?? true);
        /// <summary>
        /// Base repair follows BaseRounds, including a BaseRoundsOverride of false, whatever the
        /// BaseRepair entry says.
        /// </summary>
        internal static bool BaseRepair => BaseRounds && (repairRound?.Value ?? true);
        internal static bool RoundsWantKeeper => Enabled && BaseRounds;
        /// <summary>
        /// Range checking is left to AutonomousWorkChooser.ClampIdle; the unbound default is 120 s.
        /// </summary>
        internal static float IdleSeconds => AutonomousWorkChooser.ClampIdle(idle?.Value ?? 120f);
        internal static int WoodTarget => Math.Max(0, WoodTargetOverride ?? (woodTarget?.Value ?? 100));
        internal static int StoneTarget => Math.Max(0, StoneTargetOverride ?? (stoneTarget?.Value ?? 50));
        /// <summary>
        /// A value of 0 or less reads as 1, so at least one gather job a day stays allowed.
        /// </summary>
        internal static int MaxJobsPerDay => Math.Max(1, maxJobs?.Value ?? 6);
        /// <summary>
        /// Clamped to 12..64 m on read; an entry edited to 100 reads as 64, and one edited to 5
        /// reads as 12.
        /// </summary>
        internal static float WorkRadius => Math.Max(12f, Math.Min(64f, radius?.Value ?? 32f));
        /// <summary>
        /// These three repeat their config ranges on read; for example, a CoalTarget of 800 reads
        /// as 500.
        /// </summary>
        internal static int CoalWoodReserve => Math.Max(0, Math.Min(1000, coalReserve?.Value ?? 100));
        internal static int CoalTarget => Math.Max(0, Math.Min(500, coalTarget?.Value ?? 50));
        internal static int MillSeedReserve => Math.Max(0, Math.Min(1000, seedReserve?.Value ?? 20));
        internal static bool HotTub => hotTub?.Value ?? true;
    }
}
