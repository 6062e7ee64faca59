/*
 * Decides whether a stump stands close enough to placed base pieces to hold back felling, and how
 * wide to search for them. Normalize clamps the configured radius, QueryRadius covers the fall
 * reach, and NearBase returns the first piece within reach.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.Collections.Generic;

public static class TreeBaseProtectRules
{
    public const float DefaultRadius = 10f;
    public const float MaximumRadius = 60f;
    public const float PieceCacheSeconds = 4f;
    public const int MaximumPieces = 192;

    public static float Normalize(float configured)
    {
        if (float.IsNaN(configured) || float.IsInfinity(configured)) return DefaultRadius;
        if (configured <= 0f) return 0f;
        return configured > MaximumRadius ? MaximumRadius : configured;
    }

    public static bool Enabled(float radius) => !float.IsNaN(radius) && radius > 0f;

    public static float QueryRadius(float protectRadius, float length)
    {
        // With length 20 this is 20 + 2.5 + 3 = 25.5, and a missing or negative length gives 21.5.
        // The larger of this and the protect radius plus 3 wins.
        float reach = (float.IsNaN(length) || length < 0f ? 16f : length)
            + TreeSafetyRules.LengthMargin + 3f;
        return Math.Max(Enabled(protectRadius) ? protectRadius + 3f : 0f, reach);
    }

    public static int NearBase(float stumpX, float stumpZ, float radius,
        IReadOnlyList<float> pieceX, IReadOnlyList<float> pieceZ,
        IReadOnlyList<float> pieceRadius)
    {
        if (!Enabled(radius) || pieceX == null || pieceZ == null) return -1;
        var count = Math.Min(pieceX.Count, pieceZ.Count);
        for (var i = 0; i < count; i++)
        {
            var dx = pieceX[i] - stumpX;
            var dz = pieceZ[i] - stumpZ;
            if (float.IsNaN(dx + dz) || float.IsInfinity(dx + dz)) continue;
            // A missing, non-positive or non-finite radius adds nothing to reach.
            var bodyRadius = pieceRadius != null && i < pieceRadius.Count
                && pieceRadius[i] > 0f && !float.IsNaN(pieceRadius[i])
                && !float.IsInfinity(pieceRadius[i])
                ? pieceRadius[i]
                : 0f;
            var reach = radius + bodyRadius;
            // With radius 10, a body of 2 and an offset of (6, 8), 100 <= 144 counts as a hit.
            if (dx * dx + dz * dz <= reach * reach) return i;
        }
        return -1;
    }
}
