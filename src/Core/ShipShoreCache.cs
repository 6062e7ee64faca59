/*
 * Caches the outcome of one shore search, keyed by the searcher's flat position, the ship pose and
 * the time of the search. Store records the query and its outcome, including a miss. TryGet
 * returns that outcome only while Matches accepts the new query, and Invalidate drops it. A stored
 * miss still counts as a hit, with wasFound false, so a caller can skip repeating a search that
 * failed.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
/// Ship pose used to key a cached shore search. It keeps "no ship" apart from
/// a ship at the origin.
public readonly struct ShipShorePose
{
    public readonly bool HasShip;
    public readonly float X;
    public readonly float Z;
    public readonly float YawDegrees;
    public ShipShorePose(bool hasShip, float x, float z, float yawDegrees)
    {
        HasShip = hasShip;
        X = x;
        Z = z;
        YawDegrees = yawDegrees;
    }
    /// <summary>
    /// Matches compares HasShip before any pose field and stops when both are false, so these zero
    /// coordinates are never compared.
    /// </summary>
    public static ShipShorePose NoShip => new ShipShorePose(false, 0f, 0f, 0f);
}

/// Holds one shore search result for up to twenty seconds while the searcher
/// and the ship stay within half a meter and the ship turns less than five
/// degrees. The stored point is never moved.
public sealed class ShipShoreCache
{
    public const float MoveMeters = 0.5f;
    public const float TurnDegrees = 5f;
    public const float MaxAgeSeconds = 20f;

    public bool Valid => valid;

    public void Invalidate() => valid = false;

    public void Store(
        float fromX, float fromZ, in ShipShorePose shipPose,
        float now, bool wasFound, float x, float y, float z)
    {
        valid = true;
        originX = fromX;
        originZ = fromZ;
        pose = shipPose;
        at = now;
        found = wasFound;
        pointX = x;
        pointY = y;
        pointZ = z;
    }

    public bool TryGet(
        float fromX, float fromZ, in ShipShorePose shipPose,
        float now, out bool wasFound, out float x, out float y, out float z)
    {
        // The outputs are zeroed first, so a rejected lookup still returns defined values.
        wasFound = false;
        x = y = z = 0f;
        if (!valid || !Matches(fromX, fromZ, in shipPose, now))
            return false;
        wasFound = found;
        x = pointX;
        y = pointY;
        z = pointZ;
        return true;
    }

    private bool Matches(
        float fromX, float fromZ, in ShipShorePose shipPose, float now)
    {
        // The negated comparison also rejects a NaN time and a clock earlier than the stored time,
        // because any comparison with NaN is false.
        if (!(now >= at) || now - at > MaxAgeSeconds)
            return false;
        if (!IsFinite(fromX) || !IsFinite(fromZ))
            return false;
        // Only X and Z count here, so a change in height alone does not invalidate the entry.
        if (Flat(fromX - originX, fromZ - originZ) >= MoveMeters)
            return false;
        if (shipPose.HasShip != pose.HasShip)
            return false;
        if (!shipPose.HasShip)
            return true;
        if (!IsFinite(shipPose.X) || !IsFinite(shipPose.Z) ||
            !IsFinite(shipPose.YawDegrees))
            return false;
        if (Flat(shipPose.X - pose.X, shipPose.Z - pose.Z) >= MoveMeters)
            return false;
        return YawDelta(shipPose.YawDegrees, pose.YawDegrees) < TurnDegrees;
    }

    /// <summary>
    /// Returns the smallest angle between two headings, from 0 to 180. For example, a=5 and b=355
    /// give -350 % 360 = -350, which becomes 10 after adding 360.
    /// </summary>
    public static float YawDelta(float a, float b)
    {
        float d = (a - b) % 360f;
        if (d < 0f)
            d += 360f;
        return d > 180f ? 360f - d : d;
    }

    private static float Flat(float dx, float dz) =>
        (float)Math.Sqrt(dx * dx + dz * dz);

    private static bool IsFinite(float v) =>
        !float.IsNaN(v) && !float.IsInfinity(v);

    private bool valid;
    private bool found;
    private float originX;
    private float originZ;
    private float at;
    private float pointX;
    private float pointY;
    private float pointZ;
    private ShipShorePose pose;
}
}
