namespace Altarex.Valheim.LivingCompanion.Core.BedSleep;

using System;
using System.Collections.Generic;

// One bed per companion, pack-wide.  BedChoiceRules finds the best bed for one
// NPC in isolation; this turns it into a claim table: every NPC in the pack
// goes for its best unclaimed bed in id order, so two companions never race
// for the same one.
public static class BedAssignment {
    // Seeker id -> its bed; a bed taken by a lower id is reserved for the rest.
    public static Dictionary<long, BedChoice> Assign(IReadOnlyList<BedSeeker> seekers, IReadOnlyList<BedCandidate> beds,
                                                     float centerX, float centerZ, float radius) {
        // A null list of seekers or beds gives an empty table.
        var result = new Dictionary<long, BedChoice>();
        if (seekers == null || beds == null) return result;

        var ordered = new List<BedSeeker>(seekers);
        // Sorting by id makes the result independent of input order, and the lowest id gets first
        // pick.
        ordered.Sort((a, b) => a.Id.CompareTo(b.Id));

        var taken = new HashSet<int>();
        foreach (var seeker in ordered)
        {
            // A repeated id keeps the bed chosen for its first occurrence.
            if (result.ContainsKey(seeker.Id)) continue;

            var candidates = new List<BedCandidate>(beds.Count);
            foreach (var bed in beds)
            {
                var local = bed;
                if (taken.Contains(bed.Id)) local.Reserved = true;
                candidates.Add(local);
            }

            var choice = BedChoiceRules.Choose(candidates, centerX, centerZ, seeker.X, seeker.Z, seeker.OwnerId, seeker.MayClaim, radius);
            result[seeker.Id] = choice;
            // A seeker that found nothing reserves nothing, so later ids still see every bed.
            if (choice.Found) taken.Add(choice.Id);
        }
        return result;
    }
}
