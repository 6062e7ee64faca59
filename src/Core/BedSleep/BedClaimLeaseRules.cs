namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

using System;

// When a companion's claim on a bed ends. Pure; bad geometry never releases.
public static class BedClaimLeaseRules {
    public const double IdleSeconds = 20d;
    public const float ApproachMetres = 3f;
    public const float HeadingMinimumSpeed = 0.30f;
    public const float HeadingMinimumCosine = 0.90f;
    public const float OtherBedMargin = 0.3f;

    // Death and a fault end the lease first; NotOwner is the stale-reference
    // exit.
    public static LeaseEnd Evaluate(in BedClaimLeaseInput i) {
        // Order matters because an earlier reason hides every later one, so a dead companion never
        // reports Stolen.
        if (i.Dead) return LeaseEnd.Died;
        if (i.Fault) return LeaseEnd.Fault;
        // A lost owner flag ends the lease before any mode or player check.
        if (!i.Owner) return LeaseEnd.NotOwner;
        if (!i.IdleMode) return LeaseEnd.ModeChanged;
        // Once the claim is written, a bed no longer owned by the companion was
        // taken by someone else.
        if (!i.Pending && !i.OwnerIsNpc) return LeaseEnd.Stolen;
        if (NearPlayer(in i, out var end)) return end;
        if (i.SessionEndedNow) return LeaseEnd.StoodUp;
        // A companion who claimed at 100 s and is not holding lets go at 120 s. A pending claim
        // never idles out.
        if (!i.Pending && !i.Holding && i.Now - i.ClaimedAt >= IdleSeconds) return LeaseEnd.Idle;
        return LeaseEnd.None;
    }

    // A companion standing at his bed should not clear it simply because a
    // friend walked past: the player must be fairly close, in the bed or
    // heading for it, and not nearer another bed. A player already inside
    // counts only when that was not true at claim time.
    public static bool NearPlayer(in BedClaimLeaseInput i, out LeaseEnd end) {
        end = LeaseEnd.None;
        // Only a player 0 to 3 m from the bed counts; NaN or negative distances count as far.
        if (!Finite(i.CommanderToBed) || i.CommanderToBed < 0f || i.CommanderToBed > ApproachMetres) return false;
        if (i.CommanderNearerOtherBed) return false;
        // A player who was already in bed when the claim was made does not end it.
        if (i.CommanderInBed && !i.CommanderInBedAtClaim) { end = LeaseEnd.PlayerInBed; return true; }
        if (!i.CommanderInBed && i.CommanderHeadingToBed) { end = LeaseEnd.PlayerNear; return true; }
        return false;
    }

    // True when all values are finite and the cosine between the commander's
    // movement and the direction to the bed meets the threshold. A near-stop
    // or a standing-on-the-bed target is not a heading.
    public static bool HeadingToBed(float velocityX, float velocityZ, float toBedX, float toBedZ) {
        if (!Finite(velocityX) || !Finite(velocityZ) || !Finite(toBedX) || !Finite(toBedZ)) return false;
        var speed = Math.Sqrt((double)velocityX * velocityX + (double)velocityZ * velocityZ);
        var toBed = Math.Sqrt((double)toBedX * toBedX + (double)toBedZ * toBedZ);
        // Below 0.3 m/s, or with the bed right under him, there is no direction to compare.
        if (speed < HeadingMinimumSpeed || toBed < 0.01) return false;
        var cosine = (velocityX * toBedX + velocityZ * toBedZ) / (speed * toBed);
        // A cosine of 0.90 allows about 26 degrees between the movement and the bed direction.
        return cosine >= HeadingMinimumCosine;
    }

    // True when the nearest other bed is meaningfully closer than the claimed
    // one. Non-finite distances count as not closer, so faults never release.
    public static bool OtherBedCloser(float commanderToLeased, float commanderToNearestOther)
        => Finite(commanderToLeased) && Finite(commanderToNearestOther)
         && commanderToNearestOther + OtherBedMargin < commanderToLeased;

    // Restore the previous owner only while the bed still carries the
    // companion's id and the record does not name the companion himself.
    public static bool TryRestore(in BedClaimRecord record, long currentOwner, long npcOwnerId, out long owner, out string name) {
        owner = record.PreviousOwner;
        name = record.PreviousName;
        // owner and name are filled even when this returns false, so callers must go by the
        // result.
        return npcOwnerId != 0 && currentOwner == npcOwnerId && record.PreviousOwner != npcOwnerId;
    }

    // Given the owner found at a claimed bed, the companion's saved owner id,
    // and whether this body's lease is still the lease on that bed, returns
    // whether the claim is only leftover recorded bookkeeping.
    public static bool IsStale(long bedOwner, long npcOwnerId, bool leasedByThisBody)
        => npcOwnerId != 0 && bedOwner == npcOwnerId && !leasedByThisBody;

    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}
