using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>
/// F6-PingFollow: the pure policy behind a ping.  When the commander
/// ping-points at a place, the companion walks to that spot; if it cannot,
/// it says why and does nothing else.
///
/// It is a stand-off rule: how far the point may be, and which places the
/// companion refuses to enter on command.
/// Pure and deterministic - no Unity, so it is unit-tested.
/// </summary>
public static class PingFollowRules
{
    /// <summary>Minimum spacing between two accepted pings, so one held
    /// ping does not become many commands.</summary>
    public const float MinSecondsBetween = 1.5f;

    /// <summary>Deeper than this and the point counts as water it will not enter.</summary>
    public const float MaxWaterDepth = 0.9f;

    /// <summary>Farther than this from the companion the point is refused
    /// when the caller gives no positive limit of its own.</summary>
    public const float DefaultMaxDistance = 250f;

    /// <summary>Measurement cadence the facts are taken at.</summary>
    public const float PollSeconds = 0.2f;

    /// <summary>
    /// Checks run in a fixed order and the first failing one decides. Quiet answers say nothing at
    /// all, while Refuse answers carry a text key for PingFollowTexts.
    /// </summary>
    public static PingVerdict Decide( in PingFacts f )
    {
        // Feature switches and a missing companion come first and stay silent, so a disabled or
        // absent companion never speaks.
        if ( ! f.Enabled || ! f.RightOn || ! f.SinglePlayer || ! f.NpcFound )
            return PingVerdict.Quiet;
        // The check is negated rather than written as "<", so a NaN age also stays quiet. A second
        // ping under 1.5 s after the last accepted one is dropped without a reply.
        if ( ! ( f.SecondsSinceLastPing >= MinSecondsBetween ) )
            return PingVerdict.Quiet;
        if ( ! f.NpcReady )
            return PingVerdict.Refuse( "ping.refuse.state" );
        if ( ! f.PointFinite )
            return PingVerdict.Refuse( "ping.refuse.point" );
        if ( f.Fighting )
            return PingVerdict.Refuse( "ping.refuse.combat" );
        if ( f.Lying )
            return PingVerdict.Refuse( "ping.refuse.sleeping" );
        if ( f.WardForbids )
            return PingVerdict.Refuse( "ping.refuse.ward" );
        if ( f.WaterDepth > MaxWaterDepth )
            return PingVerdict.Refuse( "ping.refuse.water" );
        // A NaN, zero or negative caller limit falls back to 250 m. Any positive value, even a
        // very small one, is used as given.
        float limit = float.IsNaN( f.MaxDistance ) || f.MaxDistance <= 0
            ? DefaultMaxDistance : f.MaxDistance;
        // NaN or infinite distance is refused as "far". Both arguments are whole metres in
        // invariant culture: 312.6 m against the default gives "313" and "250". A non-finite
        // distance is shown as "0".
        if ( float.IsNaN( f.DistanceToNpc ) || float.IsInfinity( f.DistanceToNpc )
             || f.DistanceToNpc > limit )
            return PingVerdict.Refuse( "ping.refuse.far",
                System.Math.Round( float.IsFinite( f.DistanceToNpc )
                    ? f.DistanceToNpc : 0 ).ToString( "0", CultureInfo.InvariantCulture ),
                System.Math.Round( limit ).ToString( "0", CultureInfo.InvariantCulture ) );
        return PingVerdict.Go;
    }

    /// <summary>A ping is a fact about the world only while it is recent.</summary>
    public static bool IsFresh( float ageSeconds )
        => ageSeconds >= 0f && ageSeconds < 1.2f;
}
