using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>Names and sorts obstacles: the word a line uses for a kind, and Mistlands cliffs.</summary>
    public static class ObstacleClassifier
    {
        /// <summary>The noun for an obstacle kind, in Russian or English, lower case for use inside a sentence.</summary>
        public static string What(ObstacleKind kind, bool english)
        {
            switch (kind)
            {
                case ObstacleKind.Ledge: return english ? "ledge" : "уступ";
                case ObstacleKind.Rock: return english ? "rock" : "скала";
                case ObstacleKind.MineRock: return english ? "ore rock" : "рудная глыба";
                case ObstacleKind.Tree: return english ? "tree" : "дерево";
                case ObstacleKind.Log: return english ? "log" : "бревно";
                case ObstacleKind.Stump: return english ? "stump" : "пень";
                case ObstacleKind.Bush: return english ? "bush" : "куст";
                case ObstacleKind.PlayerPiece: return english ? "building piece" : "постройка";
                case ObstacleKind.Door: return english ? "door" : "дверь";
                case ObstacleKind.Container: return english ? "chest" : "сундук";
                case ObstacleKind.Ship: return english ? "ship" : "корабль";
                case ObstacleKind.Altar: return english ? "altar" : "алтарь";
                case ObstacleKind.LocationPiece: return english ? "ruin" : "руины";
                case ObstacleKind.Creature: return english ? "creature" : "существо";
                case ObstacleKind.Terrain: return english ? "slope" : "склон";
                case ObstacleKind.Ditch: return english ? "ditch" : "канава";
                default: return english ? "obstacle" : "препятствие";
            }
        }

        /// <summary>The Mistlands cliff prefabs (cliff_mistlands1, cliff_mistlands2_frac...), clone suffix allowed.</summary>
        public static bool IsMistlandsCliffName(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && prefab.StartsWith("cliff_mistlands", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A Mistlands cliff is rock, never a harvest target: one low enough to jump a link over
        /// (ObstacleJumpRules.LinkLedgeCap) is a ledge, anything taller or unmeasured is rock.
        /// </summary>
        public static ObstacleKind CliffKind(float height)
        {
            return !float.IsNaN(height) && height >= 0f && height <= ObstacleJumpRules.LinkLedgeCap
                ? ObstacleKind.Ledge
                : ObstacleKind.Rock;
        }

        /// <summary>
        /// The kind a prefab name says, clone suffix allowed: altars, ore rocks, logs before the
        /// trees they come from, stumps, rocks and cliffs, bushes, ships and carts, chests and
        /// doors. A name that says none of these is Unknown.
        /// </summary>
        public static ObstacleKind FromPrefab(string prefab)
        {
            string name = Plain(prefab);
            if (name.Length == 0) return ObstacleKind.Unknown;
            if (Has(name, "altar", "bossstone", "offeringbowl")) return ObstacleKind.Altar;
            if (name.StartsWith("minerock") || Has(name, "_ore", "copper", "_tin", "silver", "obsidian", "meteorite")) return ObstacleKind.MineRock;
            if (Has(name, "stub", "stump")) return ObstacleKind.Stump;
            if (Has(name, "_log", "log_") || name.EndsWith("log")) return ObstacleKind.Log;
            if (IsMistlandsCliffName(name) || Has(name, "rock", "boulder", "cliff")) return ObstacleKind.Rock;
            if (Has(name, "tree", "beech", "birch", "oak", "pine", "fir_", "yggashoot", "swamptree")) return ObstacleKind.Tree;
            if (Has(name, "bush", "shrub")) return ObstacleKind.Bush;
            if (Has(name, "karve", "raft", "vikingship", "longship", "cart")) return ObstacleKind.Ship;
            if (Has(name, "chest", "barrel")) return ObstacleKind.Container;
            if (Has(name, "door", "gate")) return ObstacleKind.Door;
            return ObstacleKind.Unknown;
        }

        /// <summary>One-of-a-kind world props that are never cleared: guide stones, rune stones, boss stones, trader camps.</summary>
        public static bool IsUniqueName(string prefab)
        {
            string name = Plain(prefab);
            return name.Length > 0 && Has(name, "vegvisir", "runestone", "bossstone", "haldor", "hildir", "bogwitch", "dragonegg", "treasurechest");
        }

        /// <summary>Pieces of dungeons, crypts and caves, whose walls and props are not cleared.</summary>
        public static bool IsDungeonName(string prefab)
        {
            string name = Plain(prefab);
            return name.Length > 0 && (name.StartsWith("dungeon") || name.StartsWith("dg_")
                || Has(name, "crypt", "trollcave", "cave_", "dvergrtown", "mountaincave", "charred_fortress"));
        }

        private static string Plain(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            int clone = prefab.IndexOf("(Clone)", StringComparison.Ordinal);
            return (clone >= 0 ? prefab.Substring(0, clone) : prefab).Trim().ToLowerInvariant();
        }

        private static bool Has(string name, params string[] words)
        {
            foreach (string word in words)
                if (name.Contains(word)) return true;
            return false;
        }
    }
}
