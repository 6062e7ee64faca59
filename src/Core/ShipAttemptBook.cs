using System;

namespace Altarex.Valheim.LivingCompanion.Core;

// How often the walk is tried is what keeps a body from running to a hull all day, a failure that repeats quickly must cost its own time. Two failures a minute apart gate the next attempt behind a minute. One nav miss is not enough to block the ship entirely, a settled walk onto another board can clear it. Danger is transient and never counted.
public sealed class ShipAttemptBook
{
    /// <summary>
    /// Eight slots. When full the oldest is dropped, which cannot change the pause, since two
    /// entries already give the long one.
    /// </summary>
    private readonly float[] failures = new float[8];
    private int count;
    private float cooldownUntil;
    private float announcedAt = float.NegativeInfinity;
    private ShipEnd announced = ShipEnd.None;

    // Every failure ever, several walks an episode the all-time count inside one minute must not cross the window, or it could re-announce "thinking about the ship" still walking in it.
    public int TotalFailures { get; private set; }

    public void Reset()
    {
        count = 0;
        cooldownUntil = 0;
        announcedAt = float.NegativeInfinity;
        announced = ShipEnd.None;
        TotalFailures = 0;
    }

    /// <summary>
    /// Keeps failures from the last 120 seconds and drops any stamped after now, as after a clock
    /// reset.
    /// </summary>
    private void Prune(float now)
    {
        int kept = 0;
        for (int i = 0; i < count; i++)
            if (now - failures[i] <= 120f && now >= failures[i])
                failures[kept++] = failures[i];
        count = kept;
    }

    public int FailuresInWindow(float now)
    {
        if (!ShipPassengerRules.Finite(now)) return 0;
        Prune(now);
        return count;
    }

    public bool CooldownActive(float now) => ShipPassengerRules.Finite(now) && now < cooldownUntil;

    public float CooldownRemaining(float now)
        => !ShipPassengerRules.Finite(now) || now >= cooldownUntil ? 0 : cooldownUntil - now;

    public void RecordFailure(float now)
    {
        if (!ShipPassengerRules.Finite(now)) return;
        Prune(now);
        // A bounded ring, a crowded pier must not grow this without limit, and the window comparison stays simple.
        if (count == failures.Length)
        {
            for (int i = 1; i < count; i++) failures[i - 1] = failures[i];
            count--;
        }
        failures[count++] = now;
        // TotalFailures is not pruned. Only Reset clears it.
        TotalFailures++;
        // One failure in the window gives 10 seconds, two or more give 60. Example: failures at 0
        // and 100 are both inside 120, so the second pauses until 160.
        float pause = count >= 2 ? 60f : 10f;
        // Max keeps a longer cooldown, such as one from danger, from being shortened.
        cooldownUntil = Math.Max(cooldownUntil, now + pause);
    }

    // A fight or a fire, the walk stops and comes back after the swing, so a body does not sit beside the hull being eaten, the commander's calls do not need the ship.
    public void RecordDanger(float now)
    {
        if (ShipPassengerRules.Finite(now))
            cooldownUntil = Math.Max(cooldownUntil, now + 8f);
    }

    public void RecordSuccess()
    {
        // Clears the window and the pause. TotalFailures and the last announcement stay.
        count = 0;
        cooldownUntil = 0;
    }

    public bool TryAnnounce(ShipEnd reason, float now)
    {
        if (!ShipPassengerRules.Finite(now)) return false;
        // The same reason is silenced for 30 seconds. A different reason passes and takes over,
        // and a now earlier than the last stamp lets a repeat through.
        if (reason == announced && now >= announcedAt && now - announcedAt < 30f)
            return false;
        announced = reason;
        announcedAt = now;
        return true;
    }
}
