namespace Altarex.Valheim.LivingCompanion.Core;


// When a falling log has come to rest. A body may never have been woken at
// all, and a log rolling down a slope wakes on every tumble and goes back to
// sleep, so rest is read over a short window rather than once.
public static class TreeSettleRules
{
    // Nothing is released before this much time has passed.
    public const float MinimumSeconds = 1f;

    // How long the bodies have to stay at rest before it counts.
    public const float CalmSeconds = 0.3f;

    // Past this the body is released whatever it is doing.
    public const float MaximumSeconds = 6f;

    // A body that is not sleeping counts as moving only above these speeds,
    // in metres and radians per second.
    public const float MovingSpeed = 0.8f;
    public const float MovingSpin = 1.5f;

    public const float LogSearchMargin = 6f;

    public static bool IsMoving(bool sleeping, float speed, float spin)
    {
        // A sleeping body is still, whatever speeds it reports.
        if (sleeping) return false;
        // A NaN reading counts as moving, so bad data holds the log rather than releasing it; an
        // infinite one exceeds the limits and counts as moving too.
        if (float.IsNaN(speed) || float.IsNaN(spin)) return true;
        return speed > MovingSpeed || spin > MovingSpin;
    }

    // What one poll decides, as Unity-free inputs.
    public static TreeSettleDecision Decide(float elapsed, float calmFor, bool anyMoving)
    {
        // The timeout comes first, so a body that never stops is still released; a NaN elapsed
        // releases as well.
        if (float.IsNaN(elapsed) || elapsed >= MaximumSeconds)
            return TreeSettleDecision.ReleaseTimeout;
        // Before one second nothing is released, even a body reading as still.
        if (elapsed < MinimumSeconds) return TreeSettleDecision.HoldFalling;
        if (anyMoving) return TreeSettleDecision.HoldRolling;
        // A NaN calm window keeps holding.
        if (float.IsNaN(calmFor) || calmFor < CalmSeconds)
            return TreeSettleDecision.HoldCalm;
        return TreeSettleDecision.Release;
    }

    // Whether the body is still wanted: any of the hold decisions.
    public static bool Holds(TreeSettleDecision decision)
    {
        return decision == TreeSettleDecision.HoldFalling
            || decision == TreeSettleDecision.HoldRolling
            || decision == TreeSettleDecision.HoldCalm;
    }

    // The next calm window: grows with real time while nothing moves, resets
    // the moment anything does, never counting more than a quarter second at
    // a time so a hitch cannot carry through a settle that was not seen.
    public static float Calm(float calmFor, bool anyMoving, float dt)
    {
        // A negative or NaN step resets the window, as movement does.
        if (anyMoving || float.IsNaN(dt) || dt < 0f) return 0f;
        // Example: a one second hitch adds only 0.25, so reaching CalmSeconds of 0.3 takes at
        // least two polls.
        return calmFor + (dt > 0.25f ? 0.25f : dt);
    }
}
