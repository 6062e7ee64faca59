using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Which drop an obstacle is worked for. Stone belongs to quarry gathering, never to
    // obstacle work.
    public static class ObstacleBreakItemRules
    {
        public const string Wood = "Wood";

        // Gather-node drops: just because the nearest rock is such a node must not make Stone usable.
        public static bool IsLegacyGather(string item)
        {
            // Exact, case-sensitive names; any other spelling is not treated as a gather drop.
            return item == "Stone" || item == "Flint" || item == "Raspberry" || item == "Ooze"
                || item == "Dandelion";
        }

        /// <summary>Trees, logs and stumps give Wood. Rocks give an ore when they drop one,
        /// otherwise a drop with a known harvest route; among equals the ordinally smallest
        /// name wins.</summary>
        /// <param name="yields">Known drops of the target.</param>
        /// <param name="harvestRoute">True when this drop already has a harvest route.</param>
        public static string Pick(ObstacleKind kind, IEnumerable<string> yields,
            System.Func<string, bool> harvestRoute)
        {
            // Wood kinds ignore yields entirely, even when yields is null.
            if (kind == ObstacleKind.Tree || kind == ObstacleKind.Log || kind == ObstacleKind.Stump)
                return Wood;
            // Empty string means "no drop to work for"; callers must treat "" as no pick.
            if (kind != ObstacleKind.Rock && kind != ObstacleKind.MineRock) return "";
            if (yields == null) return "";
            var best = "";
            foreach (var item in yields)
            {
                // Wood from a rock is skipped: Wood is only ever picked by kind, never from a
                // rock's yields.
                if (string.IsNullOrEmpty(item) || IsLegacyGather(item) || item == Wood) continue;
                var ore = item == "CopperOre" || item == "IronScrap";
                // Ores pass without a harvest route; with a null harvestRoute only ores can be
                // picked.
                if (!ore && (harvestRoute == null || !harvestRoute(item))) continue;
                // Any ore replaces a non-ore best; a non-ore never replaces an ore; within the
                // same class the ordinally smaller name wins. The result does not depend on yield
                // order or duplicates: {"IronScrap", "CopperOre"} gives "CopperOre", and {"Resin"
                // with a route, "IronScrap"} gives "IronScrap".
                if (best.Length > 0 && !(ore && best != "CopperOre" && best != "IronScrap"))
                {
                    if (!ore && (best == "CopperOre" || best == "IronScrap")) continue;
                    if (string.CompareOrdinal(item, best) >= 0) continue;
                }
                best = item;
            }
            return best;
        }
    }
}
