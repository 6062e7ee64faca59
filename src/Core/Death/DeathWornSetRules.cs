/*
 * Decides how a fresh companion body should put back on the gear it wore when it died. WornAtDeath
 * picks the death records flagged as worn. Plan takes them in list order and matches each one to
 * an unclaimed live inventory item with the same prefab and quality. It classifies every match as
 * missing, not gear, broken, already worn, blocked by an occupied slot, or to be equipped, and
 * updates the occupied slots as it goes. BrokenPrefabs then lists the distinct prefabs found
 * broken, while the engine side supplies the WornPackFact values and performs the equipping.
 */
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// A live inventory item as the engine states it; the engine adapter reads the grid, the
    /// core only judges. <see cref="Intact"/> is durability above zero, and gear that does
    /// not use durability counts as intact.
    /// </summary>
    public struct WornPackFact
    {
        /// <summary>
        /// Claim identity in Plan: once a fact with this Id is matched, later records skip every
        /// fact carrying the same Id.
        /// </summary>
        public int Id;
        public string Prefab;
        public int Quality;
        /// <summary>
        /// None marks an item that is not wearable gear; Plan reports a match with it as NotGear.
        /// </summary>
        public WornSlot Slot;
        /// <summary>
        /// In Plan a two-handed weapon occupies the shield slot as well as the weapon slot.
        /// </summary>
        public bool TwoHanded;
        public bool UsesDurability;
        public float Durability;
        public bool Equipped;

        /// <summary>
        /// When UsesDurability is set, zero, negative, NaN or infinite durability all count as
        /// broken; when it is clear, the item is intact whatever Durability holds.
        /// </summary>
        public bool Intact => !UsesDurability || (!float.IsNaN(Durability) && !float.IsInfinity(Durability) && Durability > 0f);
    }

    /// <summary>
    /// The death-worn rules: which death items were worn, and how to put the set back on after
    /// the companion returns as a fresh body. The engine does the equipping; this class only
    /// finds the matching items and decides every step.
    /// </summary>
    public static class DeathWornSetRules
    {
        /// <summary>
        /// Keeps, in record order, the items flagged Equipped that have a positive stack and a
        /// non-empty prefab. DeathWornCapture sets that flag for items that were still equipped or
        /// broke while worn. A null incident yields an empty list.
        /// </summary>
        public static List<DeathItem> WornAtDeath(DeathIncident incident)
        {
            List<DeathItem> worn = new List<DeathItem>();
            if (incident == null)
            {
                return worn;
            }
            foreach (DeathItem item in incident.Items)
            {
                if (item != null && item.Equipped && item.Stack > 0 && item.Prefab.Length > 0)
                {
                    worn.Add(item);
                }
            }
            return worn;
        }

        public static List<WornRestoreStep> Plan(IReadOnlyList<DeathItem> worn, IReadOnlyList<WornPackFact> pack)
        {
            List<WornRestoreStep> steps = new List<WornRestoreStep>();
            if (worn == null || worn.Count == 0)
            {
                return steps;
            }
            if (pack == null)
            {
                pack = System.Array.Empty<WornPackFact>();
            }

            // Holds the pack Ids already matched, so two death records of the same prefab and
            // quality take two different pack items.
            HashSet<int> claimed = new HashSet<int>();
            // Slots already held by an intact equipped item.
            HashSet<WornSlot> taken = new HashSet<WornSlot>();
            // Seeds the taken slots only from intact equipped items, so a broken item still
            // sitting in a slot does not block its replacement.
            for (int i = 0; i < pack.Count; i++)
            {
                WornPackFact fact = pack[i];
                if (fact.Equipped && fact.Intact && fact.Slot != WornSlot.None)
                {
                    taken.Add(fact.Slot);
                    if (fact.Slot == WornSlot.Weapon && fact.TwoHanded)
                    {
                        taken.Add(WornSlot.Shield);
                    }
                }
            }

            for (int i = 0; i < worn.Count; i++)
            {
                DeathItem record = worn[i];
                int match = -1;
                int matchScore = -1;
                for (int k = 0; k < pack.Count; k++)
                {
                    WornPackFact fact = pack[k];
                    if (claimed.Contains(fact.Id) || fact.Prefab != record.Prefab || fact.Quality != record.Quality)
                    {
                        continue;
                    }
                    // Intact outweighs equipped: an intact unequipped copy scores 2 and beats a
                    // broken equipped one at 1, and an intact equipped copy at 3 beats both. The
                    // strict > keeps the earliest item in pack order on a tie.
                    int score = (fact.Intact ? 2 : 0) + (fact.Equipped ? 1 : 0);
                    if (score > matchScore)
                    {
                        matchScore = score;
                        match = k;
                    }
                }
                if (match < 0)
                {
                    steps.Add(Step(WornRestoreKind.Missing, record, -1, WornSlot.None));
                    continue;
                }
                WornPackFact found = pack[match];
                claimed.Add(found.Id);
                if (found.Slot == WornSlot.None)
                {
                    steps.Add(Step(WornRestoreKind.NotGear, record, found.Id, WornSlot.None));
                }
                else if (!found.Intact)
                {
                    steps.Add(Step(WornRestoreKind.Broken, record, found.Id, found.Slot));
                }
                else if (found.Equipped)
                {
                    // An intact item that is already on is reported as Worn, with no equip step,
                    // whatever other records want that slot.
                    steps.Add(Step(WornRestoreKind.Worn, record, found.Id, found.Slot));
                }
                else if (taken.Contains(found.Slot) || (found.Slot == WornSlot.Weapon && found.TwoHanded && taken.Contains(WornSlot.Shield)))
                {
                    steps.Add(Step(WornRestoreKind.Taken, record, found.Id, found.Slot));
                }
                else
                {
                    steps.Add(Step(WornRestoreKind.Equip, record, found.Id, found.Slot));
                    // Marking the slot here makes later records for the same slot come out Taken,
                    // so the worn-list order decides which item wins. For example, a two-handed
                    // weapon listed before a shield claims both Weapon and Shield, and the shield
                    // record then becomes Taken.
                    taken.Add(found.Slot);
                    if (found.Slot == WornSlot.Weapon && found.TwoHanded)
                    {
                        taken.Add(WornSlot.Shield);
                    }
                }
            }
            return steps;
        }

        /// <summary>
        /// Returns the distinct prefabs of Broken steps in first-seen order. Quality is ignored, so
        /// a prefab broken at two qualities appears once, and null steps give an empty list.
        /// </summary>
        public static List<string> BrokenPrefabs(IReadOnlyList<WornRestoreStep> steps)
        {
            List<string> prefabs = new List<string>();
            if (steps == null)
            {
                return prefabs;
            }
            for (int i = 0; i < steps.Count; i++)
            {
                if (steps[i].Kind == WornRestoreKind.Broken && !prefabs.Contains(steps[i].Prefab))
                {
                    prefabs.Add(steps[i].Prefab);
                }
            }
            return prefabs;
        }

        private static WornRestoreStep Step(WornRestoreKind kind, DeathItem item, int packId, WornSlot slot)
        {
            // Prefab and quality come from the death record. For a matched step they equal the
            // pack item's values, since a match requires both to agree.
            return new WornRestoreStep { Kind = kind, Prefab = item.Prefab, Quality = item.Quality, PackId = packId, Slot = slot };
        }
    }
}
