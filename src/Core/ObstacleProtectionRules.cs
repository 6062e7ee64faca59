using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// What keeps a blocker from being broken. Only a natural rock, ore outcrop, tree, log or
    /// stump may be broken, and only when nothing of the player's, the world's or a creature's
    /// stands in it or near it.
    /// </summary>
    public static class ObstacleProtectionRules
    {
        /// <summary>The natural kinds the ladder may break with a pickaxe or an axe.</summary>
        public static bool IsNaturalBreakable(ObstacleKind kind)
            => kind == ObstacleKind.Rock || kind == ObstacleKind.MineRock || kind == ObstacleKind.Tree
                || kind == ObstacleKind.Log || kind == ObstacleKind.Stump;

        /// <summary>
        /// The first protection that applies, None when the blocker may be broken. A creature, an
        /// altar, a container, a ship or cart, a built or warded piece, a dungeon or location piece
        /// and a unique prop come before the kind; then a kind that is not natural, a blocker
        /// holding up a piece, one regrowing, one nearer than the radius to a built piece, and one
        /// whose parts could not be read.
        /// </summary>
        public static ObstacleProtection Check(in ObstacleFacts facts, float protectRadius)
        {
            if (facts.Kind == ObstacleKind.Creature) return ObstacleProtection.Creature;
            if (facts.Altar || facts.Kind == ObstacleKind.Altar) return ObstacleProtection.Altar;
            if (facts.Container || facts.Kind == ObstacleKind.Container) return ObstacleProtection.Container;
            if (facts.ShipOrCart || facts.Kind == ObstacleKind.Ship) return ObstacleProtection.ShipOrCart;
            if (facts.PlayerBuilt || facts.Kind == ObstacleKind.PlayerPiece) return ObstacleProtection.PlayerBuilt;
            if (facts.Warded) return ObstacleProtection.Warded;
            if (facts.InDungeon) return ObstacleProtection.Dungeon;
            if (facts.InLocation || facts.Kind == ObstacleKind.LocationPiece) return ObstacleProtection.LocationFixed;
            if (facts.UniqueProp) return ObstacleProtection.UniqueProp;
            if (facts.Kind == ObstacleKind.Unknown) return ObstacleProtection.Unclassified;
            if (!IsNaturalBreakable(facts.Kind)) return ObstacleProtection.NotNatural;
            if (facts.SupportsPiece) return ObstacleProtection.Supporting;
            if (facts.Regrowing) return ObstacleProtection.Regrowing;
            // A radius that is not a number protects everything; a distance that is not one is
            // taken as near.
            if (float.IsNaN(protectRadius) || float.IsNaN(facts.NearBuiltMeters)
                || facts.NearBuiltMeters < protectRadius) return ObstacleProtection.NearBase;
            if (facts.ComponentsUnknown) return ObstacleProtection.Unclassified;
            return ObstacleProtection.None;
        }

        /// <summary>
        /// Flat metres from a point to the edge of the nearest piece (centre distance less its
        /// radius, never below 0). No piece gives positive infinity; pairs past the shortest list
        /// and pieces with a coordinate that is not a number are skipped.
        /// </summary>
        public static float NearestPieceMeters(float x, float z, IReadOnlyList<float> pieceX,
            IReadOnlyList<float> pieceZ, IReadOnlyList<float> pieceR)
        {
            float best = float.PositiveInfinity;
            if (pieceX == null || pieceZ == null) return best;
            int n = Math.Min(pieceX.Count, pieceZ.Count);
            for (int i = 0; i < n; i++)
            {
                float dx = pieceX[i] - x, dz = pieceZ[i] - z;
                float r = pieceR != null && i < pieceR.Count && pieceR[i] > 0f ? pieceR[i] : 0f;
                float d = (float)Math.Sqrt(dx * dx + dz * dz) - r;
                if (float.IsNaN(d)) continue;
                if (d < 0f) d = 0f;
                if (d < best) best = d;
            }
            return best;
        }
    }
}
