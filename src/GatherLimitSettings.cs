using System.Collections.Generic;
using BepInEx.Configuration;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
    /// <summary>
    /// Gather limits and base logistics: how much of a resource is enough (counted in the pack and in
    /// the permitted chests near home), how far from home the companion walks to a chest, and which
    /// chest errands (unloading, dropping junk, stone piles, fetching a tool) it may run. Every value
    /// is read from its entry on each use, so an edited config applies without a restart.
    /// </summary>
    internal static class GatherLimitSettings
    {
        private static ConfigEntry<bool> logistics;
        private static ConfigEntry<bool> autoUnload;
        private static ConfigEntry<bool> junk;
        private static ConfigEntry<bool> pile;
        private static ConfigEntry<bool> toolFetch;
        private static ConfigEntry<float> homeTripRange;
        private static ConfigEntry<string> limits;
        private static ConfigEntry<int> foodReserve;
        private static ConfigEntry<int> ammoReserve;
        private static ConfigEntry<int> potionReserve;
        private static GatherLimitTable table;
        private static LogisticsPolicy policy;

        internal static void Initialize(ConfigFile config)
        {
            logistics = config.Bind("Logistics", "Enabled", true,
                "Sorting into the permitted chests near home and the answers about what lies in them. false = the companion never puts anything into a chest and says so.");
            autoUnload = config.Bind("Logistics", "AutoUnload", true,
                "When the pack is full on a gathering trip, walk home and put the load into the permitted chests, then go on.");
            junk = config.Bind("Logistics", "DropJunk", true,
                "On a full pack, drop what no chest takes and no job needs (junk) instead of carrying it home.");
            pile = config.Bind("Logistics", "StonePiles", true,
                "Stone the chests cannot hold is stacked as a stone pile near home.");
            toolFetch = config.Bind("Logistics", "ToolFetch", true,
                "With no suitable axe or pickaxe in the pack, borrow one from a permitted chest near home for the job and put it back afterwards.");
            homeTripRange = config.Bind("Logistics", "HomeTripRange", GatherLimitCount.DefaultHomeTripRange,
                new ConfigDescription("How far from home (metres) chests count as 'near home' and a trip home is made.",
                    new AcceptableValueRange<float>(GatherLimitCount.MinimumHomeTripRange, GatherLimitCount.MaximumHomeTripRange)));
            foodReserve = config.Bind("Logistics", "FoodReserve", 4,
                new ConfigDescription("Food items the companion keeps in its pack when it unloads.", new AcceptableValueRange<int>(0, 50)));
            ammoReserve = config.Bind("Logistics", "AmmoReserve", 30,
                new ConfigDescription("Arrows or bolts kept in the pack when it unloads.", new AcceptableValueRange<int>(0, 200)));
            potionReserve = config.Bind("Logistics", "PotionReserve", 2,
                new ConfigDescription("Potions kept in the pack when it unloads.", new AcceptableValueRange<int>(0, 20)));
            limits = config.Bind("Logistics", "GatherLimits", GatherLimitTable.Default().ToConfigString(),
                "Enough is enough: Key:count pairs separated by commas, e.g. Wood:500,Stone:500,Ore:500,CopperOre:50. "
                + "Wood, Stone and Ore count the whole family; any other key is one item. 0 = no limit; empty = the defaults.");
            table = null;
            policy = null;
            limits.SettingChanged += (_, __) => table = null;
            foodReserve.SettingChanged += (_, __) => policy = null;
            ammoReserve.SettingChanged += (_, __) => policy = null;
            potionReserve.SettingChanged += (_, __) => policy = null;
        }

        internal static bool LogisticsEnabled => logistics?.Value ?? true;
        internal static bool AutoUnloadEnabled => autoUnload?.Value ?? true;
        internal static bool JunkEnabled => junk?.Value ?? true;
        internal static bool PileEnabled => pile?.Value ?? true;
        internal static bool ToolFetchEnabled => toolFetch?.Value ?? true;

        internal static float HomeTripRange => GatherLimitCount.ClampRange(homeTripRange?.Value ?? GatherLimitCount.DefaultHomeTripRange);

        /// <summary>
        /// The limits parsed from the config text. A text with faulty entries keeps the good ones; one
        /// with none gives the default table.
        /// </summary>
        internal static GatherLimitTable Table
        {
            get
            {
                if (table == null)
                {
                    table = limits == null ? GatherLimitTable.Default() : GatherLimitTable.Parse(limits.Value, out IReadOnlyList<string> _);
                }
                return table;
            }
        }

        /// <summary>
        /// Sets one limit (0 lifts it) and writes the table back to the config text, so it holds
        /// after a restart. False when the key or value is invalid or the table is full.
        /// </summary>
        internal static bool TrySetLimit(string key, int limit)
        {
            GatherLimitTable current = Table;
            GatherLimitTable next = current.With(key, limit);
            if (ReferenceEquals(next, current)) return false;
            if (limits != null) limits.Value = next.ToConfigString();
            table = next;
            return true;
        }

        internal static LogisticsPolicy LogisticsPolicy
        {
            get
            {
                if (policy == null)
                {
                    var next = new LogisticsPolicy();
                    if (foodReserve != null) next.FoodReserve = foodReserve.Value;
                    if (ammoReserve != null) next.AmmoReserve = ammoReserve.Value;
                    if (potionReserve != null) next.PotionReserve = potionReserve.Value;
                    policy = next;
                }
                return policy;
            }
        }
    }
}
