using System;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>Own-timebase lease over the companion's block. The caller asks
/// whether a raise may succeed now and re-asks every tick; the lease caps how
/// long one hold lasts and spaces out forced restarts.</summary>
public sealed class BlockLease {
    /// <summary>Hard ceiling on one continuous hold, however healthy the bot.</summary>
    public const float MaximumHoldSeconds = 1.5f;

    /// <summary>Forced release opens a cooldown before the next raise may begin,
    /// so a torn-off hold cannot be followed by an instantly-recreated one.</summary>
    public const float CooldownSeconds = 0.4f;

    /// <summary>
    /// latest is valid only while haveTime is set. forcedAt starts far in the past so the first
    /// raise has no cooldown.
    /// </summary>
    private float heldSince;
    private float forcedAt = float.NegativeInfinity;
    private float latest;
    private bool haveTime;

    public bool Held { get; private set; }

    /// <summary>How many times this lease has torn a hold off by itself.</summary>
    public int ForcedReleases { get; private set; }

    /// <remarks><paramref name="now"/> must never move backwards; a backwards
    /// jump invalidates the hold rather than being trusted.</remarks>
    public bool TryRaise(float now) {
        // A non-finite, negative or backwards time ends any hold and refuses the raise.
        if (!Usable(now)) {
            ForceRelease(now);
            return false;
        }

        Advance(now);

        if (Held) {
            return Maintain(now);
        }

        // Worked example: a hold forced off at 5.0 blocks raises until 5.4.
        if (now - forcedAt < CooldownSeconds) {
            return false;
        }

        Held = true;
        heldSince = now;
        return true;
    }

    /// <summary>Call every tick before a re-block may be attempted - a hold past
    /// MaximumHoldSeconds is released here first, so the caller's own
    /// successful re-block from an earlier frame cannot keep one alive.</summary>
    public bool Maintain(float now) {
        if (!Held) {
            return false;
        }

        if (!Usable(now)) {
            ForceRelease(now);
            return false;
        }

        Advance(now);

        // Worked example: a raise at 2.0 is torn off on the first tick at or after 3.5.
        if (now - heldSince >= MaximumHoldSeconds) {
            ForceRelease(now);
            return false;
        }

        // This method only decides whether the hold may continue at all.
        return true;
    }

    public void Release(float now) {
        Held = false;
        // A backwards time still drops the hold but does not move latest.
        if (Usable(now)) {
            Advance(now);
        }
    }

    /// <summary>How long the companion has held its block in THIS lease. Callers that must
    /// change movement depending on committed blocking use it instead of a separate timer -
    /// a second clock can only drift out of step with the lease it is meant to describe.</summary>
    public float HeldFor(float now) =>
        Held && Usable(now) ? Math.Max(0f, now - heldSince) : 0f;

    private bool Usable(float now) =>
        CombatMath.Finite(now) && now >= 0f && (!haveTime || now >= latest);

    private void Advance(float now) {
        latest = now;
        haveTime = true;
    }

    private void ForceRelease(float now) {
        if (Held) {
            ForcedReleases++;
        }
        Held = false;
        // A backwards time clears both the time base and the cooldown, so the next forward time
        // starts fresh.
        if (CombatMath.Finite(now) && now >= 0f && haveTime && now < latest) {
            // A time domain change is not evidence that the companion blocked
            // recently. Invalidate the old hold/cooldown rather than manufacturing
            // an impossible interval from the two clocks.
            haveTime = false;
            forcedAt = float.NegativeInfinity;
        } else {
            // Without a time base there is no cooldown to start.
            forcedAt = haveTime ? latest : float.NegativeInfinity;
        }
    }
}
