namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

using System;
using System.Collections.Generic;

/// <summary>
/// Result of a bed search; the default value (Found false, Id 0) means no bed qualified.
/// </summary>
public struct BedChoice {
    public bool Found;
    public int Id;
    public bool Mine;   // belongs to this NPC already
    public float Distance; // from the NPC to the bed

    public override string ToString() {
        if (!Found) return "no bed";
        return "bed#" + Id + (Mine ? " (mine)" : " (free)") + " " + Distance.ToString("0.0");
    }
}

// A companion claims a bed only when it is genuinely theirs to use: never
// another player's bed, and not miles away.  Picked deterministically from the
// entity snapshot so two bodies (or two runs) agree.
public static class BedChoiceRules {
    public const float DefaultSearchRadius = 30f;
    public const float MinimumSearchRadius = 5f;
    public const float MaximumSearchRadius = 60f;

    /// <summary>
    /// Examples: 100 gives 60, 2 gives 5, and NaN or infinity gives 30.
    /// </summary>
    public static float ClampRadius(float radius) {
        if (float.IsNaN(radius) || float.IsInfinity(radius)) return DefaultSearchRadius;
        return Math.Max(MinimumSearchRadius, Math.Min(MaximumSearchRadius, radius));
    }

    // beds: registered beds with coordinates and owner.
    // commanderX/commanderZ: roughly centre of the pack.
    // npcOwnerId: this companion's own owner id (he owns his own bed).
    // mayClaim: whether unowned beds may be claimed at all.
    public static BedChoice Choose(IReadOnlyList<BedCandidate> beds, float commanderX, float commanderZ,
                                   float npcX, float npcZ, long npcOwnerId, bool mayClaim, float radius,
                                   bool hasPlayerSpawn = false, float spawnX = 0f, float spawnZ = 0f) {
        var best = default(BedChoice);
        // Owner id 0 marks a free bed, so a companion with id 0 would treat every free bed as his
        // own; he gets no bed instead.
        if (beds == null || npcOwnerId == 0) return best;
        radius = ClampRadius(radius);

        int bestOwnership = int.MaxValue;
        double bestDistance = double.MaxValue;

        // int.MinValue matches no bed id while there is no spawn, so no free bed is demoted.
        int preferredSpawnId = int.MinValue;
        double preferredSpawnDist = double.MaxValue;

        // The free bed nearest the commander's spawn point is the one he may
        // want for himself: it is kept as a reference and ranked last below.
        if (hasPlayerSpawn && Finite(spawnX) && Finite(spawnZ)) {
            for (int j = 0; j < beds.Count; j++) {
                var cand = beds[j];
                if (!cand.Valid || cand.Reserved || cand.PlayerSpawn || cand.OwnerId != 0
                    || !Finite(cand.X) || !Finite(cand.Z)) continue;
                var ds = Distance(cand.X, cand.Z, spawnX, spawnZ);
                // Equal distances go to the lower id, so the reference stays deterministic.
                if (ds < preferredSpawnDist || (ds == preferredSpawnDist && cand.Id < preferredSpawnId)) {
                    preferredSpawnDist = ds; preferredSpawnId = cand.Id;
                }
            }
        }

        for (int i = 0; i < beds.Count; i++) {
            var bed = beds[i];
            if (!bed.Valid || bed.Reserved || bed.PlayerSpawn || !Finite(bed.X) || !Finite(bed.Y) || !Finite(bed.Z)) continue;

            int ownership;
            if (bed.OwnerId == npcOwnerId) ownership = 0;
            else if (bed.OwnerId == 0 && mayClaim) {
                // A free bed ranks below his own; the one nearest the
                // commander's spawn (see preferredSpawnId) ranks last, so it is
                // taken only while there is no other free one.
                ownership = bed.Id == preferredSpawnId ? 2 : 1;
            }
            else continue; // another player's bed, or free but claiming is off

            // The NPC may stand up to 1.5 times the radius away: with 30, a bed 45 m from him
            // still counts.
            var toCommander = Distance(bed.X, bed.Z, commanderX, commanderZ);
            var toNpc = Distance(bed.X, bed.Z, npcX, npcZ);
            // Too far from the pack: that bed is not for us.
            if (toCommander > radius || toNpc > radius * 1.5) continue;

            // The commander counts twice as much as the NPC: 10 m from the commander and 8 m from
            // the NPC scores 14.
            double score = toCommander + 0.5 * toNpc;
            // Ownership rank beats any distance, so his own bed 25 m away wins over a free one at
            // 1 m. Equal scores go to the lower id.
            if (ownership < bestOwnership || (ownership == bestOwnership && (score < bestDistance || (score == bestDistance && bed.Id < best.Id)))) {
                bestOwnership = ownership;
                bestDistance = score;
                // Distance holds the NPC's own distance to the bed, not the score.
                best = new BedChoice { Found = true, Id = bed.Id, Mine = ownership == 0, Distance = (float)toNpc };
            }
        }
        return best;
    }

    static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

    static double Distance(float x, float z, float ox, float oz) {
        double dx = (double)x - ox;
        double dz = (double)z - oz;
        return Math.Sqrt(dx * dx + dz * dz);
    }
}
