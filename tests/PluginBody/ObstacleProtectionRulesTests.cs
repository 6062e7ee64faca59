/*
 * Checks ObstacleProtectionRules.Check, which names what keeps a blocker from being broken. Each
 * row changes one fact of a plain rock 50 m from buildings, with 20 m passed as the radius. It
 * also checks NearestPieceMeters, which measures from a point to the nearest piece's edge.
 */
using System.Collections.Generic;
using Altarex.Valheim.LivingCompanion.Core;
using Xunit;

namespace Altarex.Valheim.LivingCompanion.Tests.PluginBody
{
    public class ObstacleProtectionRulesTests
    {
        private static ObstacleFacts Rock() => new ObstacleFacts { Kind = ObstacleKind.Rock, NearBuiltMeters = 50f };

        [Theory]
        [InlineData("free", ObstacleProtection.None)]
        [InlineData("built", ObstacleProtection.PlayerBuilt)]
        [InlineData("warded", ObstacleProtection.Warded)]
        [InlineData("dungeon", ObstacleProtection.Dungeon)]
        [InlineData("near", ObstacleProtection.NearBase)]
        [InlineData("door", ObstacleProtection.NotNatural)]
        [InlineData("unknown", ObstacleProtection.Unclassified)]
        [InlineData("creature", ObstacleProtection.Creature)]
        public void ProtectionNamesWhatKeepsABlockerWhole(string what, ObstacleProtection expected)
        {
            ObstacleFacts f = Rock();
            switch (what)
            {
                case "built": f.PlayerBuilt = true; break;
                case "warded": f.Warded = true; break;
                case "dungeon": f.InDungeon = true; break;
                // 5 m is inside the 20 m radius.
                case "near": f.NearBuiltMeters = 5f; break;
                case "door": f.Kind = ObstacleKind.Door; break;
                case "unknown": f.Kind = ObstacleKind.Unknown; break;
                case "creature": f.Kind = ObstacleKind.Creature; break;
            }
            Assert.Equal(expected, ObstacleProtectionRules.Check(in f, 20f));
        }

        [Fact]
        public void NearestPieceIsMeasuredToItsEdge()
        {
            var x = new List<float> { 10f, 3f }; var z = new List<float> { 0f, 4f }; var r = new List<float> { 0.5f, 0.5f };
            // The pieces lie 10 m and 5 m away; taking off the 0.5 m radius, the nearer is 4.5 m.
            // With no pieces the answer is positive infinity, even with a null radius list.
            Assert.Equal(4.5f, ObstacleProtectionRules.NearestPieceMeters(0f, 0f, x, z, r), 3);
            Assert.True(float.IsPositiveInfinity(ObstacleProtectionRules.NearestPieceMeters(0f, 0f, new List<float>(), new List<float>(), null)));
        }
    }
}
