namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

using System;

// With no bed to take, a companion keeps watch beside the player's bed instead.
public static class BedFallbackRules {
    public const float PostFromBedMetres = 2.5f;

    public static SleepFallback Decide(bool bedFound, bool playerBedNearby) {
        if (bedFound || !playerBedNearby) return SleepFallback.None;
        return SleepFallback.StandNearPlayerBed;
    }

    // Where to stand: where he already is when close enough, otherwise a few
    // steps from the bed on his own side of it.
    public static void Post(float npcX, float npcZ, float bedX, float bedZ, out float postX, out float postZ) {
        double dx = npcX - bedX;
        double dz = npcZ - bedZ;
        var distance = Math.Sqrt(dx * dx + dz * dz);
        // Standing on the bed, or bad input, gives no direction, so the post is 2.5 m along +X.
        if (double.IsNaN(distance) || double.IsInfinity(distance) || distance < 0.01) {
            postX = bedX + PostFromBedMetres;
            postZ = bedZ;
            return;
        }
        // Within 4 m he stays where he is.
        if (distance <= 4d) {
            postX = npcX;
            postZ = npcZ;
            return;
        }
        // Otherwise the post is 2.5 m toward him: standing 10 m east of the bed gives a post 2.5 m
        // east.
        postX = (float)(bedX + dx / distance * PostFromBedMetres);
        postZ = (float)(bedZ + dz / distance * PostFromBedMetres);
    }
}
