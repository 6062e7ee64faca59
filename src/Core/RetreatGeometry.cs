using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Pure geometry for the retreat destination: the flee line is leaned
/// toward an ally when that ally is on the flee side, so the bot retires in
/// their direction instead of along a line of its own.</summary>
public static class RetreatGeometry {
    /// <summary>An ally inside this range is already close; no lean toward
    /// them happens.</summary>
    public const float NearAllyDistance = 6f;
    /// <summary>Dot product between the flee direction and the direction to
    /// the ally below which no lean happens - 0.2 is ~78 degrees off the
    /// flee line both ways: a companion overlapping the threat still
    /// produces the plain flee line.</summary>
    public const float MinimumAlignment = 0.2f;

    /// <summary>True with (x,z) the unit step toward the chosen destination.
    /// Without an ally far enough away and aligned with the flee side, this is
    /// the plain normalized flee line.</summary>
    public static bool TryDirection(
            float awayX, float awayZ,
            float allyX, float allyZ, float allyDistance,
            out float x, out float z) {
        // Outputs are zeroed first so a false return leaves (0, 0).
        x = z = 0f;
        if (!CombatMath.Finite(awayX) || !CombatMath.Finite(awayZ)) { return false; }
        float la = (float)Math.Sqrt(awayX * awayX + awayZ * awayZ);
        // A near-zero flee vector has no direction, so no step is returned.
        if (la < 0.001f) { return false; }
        awayX /= la; awayZ /= la;
        x = awayX; z = awayZ;   // fallback = the pre-existing flee line
        // A missing ally, or one closer than 6, keeps the plain flee line.
        if (!CombatMath.Finite(allyX) || !CombatMath.Finite(allyZ) || !CombatMath.Finite(allyDistance)
            || allyDistance < NearAllyDistance) { return true; }
        float la2 = (float)Math.Sqrt(allyX * allyX + allyZ * allyZ);
        if (la2 < 0.001f) { return true; }
        allyX /= la2; allyZ /= la2;
        // Worked example: flee (1, 0) and ally (0, 1) give a dot of 0, which is below 0.2, so
        // there is no lean.
        if (awayX * allyX + awayZ * allyZ < MinimumAlignment) { return true; }
        // The two unit vectors are summed. Flee (1, 0) and ally (0.6, 0.8) give (1.6, 0.8), which
        // normalises to about (0.894, 0.447).
        float mx = awayX + allyX, mz = awayZ + allyZ;
        float lm = (float)Math.Sqrt(mx * mx + mz * mz);
        if (lm < 0.001f) { return true; }   // exactly opposite: plain flee line
        x = mx / lm; z = mz / lm;
        return true;
    }
}
