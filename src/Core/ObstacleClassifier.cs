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
    }
}
