using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core.Death
{
    /// <summary>
    /// A multiset of inventory units keyed by prefab name and quality.
    /// </summary>
    public sealed class ItemTally
    {
        /// <summary>
        /// Ordinal ordering gives Entries and ToString one fixed order on every machine and
        /// culture, so two tallies of the same items always print the same text.
        /// </summary>
        private readonly SortedDictionary<string, int> units = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// A key is prefab, '#', then quality in invariant digits; for example KeyOf("Sword", 3)
        /// gives "Sword#3", whatever the current locale.
        /// </summary>
        public static string KeyOf(string prefab, int quality)
        {
            return prefab + "#" + quality.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits at the last '#', so a prefab name that itself contains '#' comes back whole. A
        /// string with no '#' is returned unchanged.
        /// </summary>
        public static string PrefabOf(string key)
        {
            int separator = key.LastIndexOf('#');
            return separator < 0 ? key : key.Substring(0, separator);
        }

        public IEnumerable<KeyValuePair<string, int>> Entries { get { return units; } }

        public int Total
        {
            get
            {
                // Summed in a long and capped rather than wrapped; two entries of 2,000,000,000
                // report 2147483647, not a negative total.
                long total = 0L;
                foreach (KeyValuePair<string, int> entry in units)
                {
                    total += entry.Value;
                }
                return total <= int.MaxValue ? (int)total : int.MaxValue;
            }
        }

        public int Kinds { get { return units.Count; } }

        public void Add(string prefab, int quality, int amount)
        {
            // A zero amount leaves no zero-count entry behind, so Kinds and the count comparison
            // in SameAs only ever see keys actually held.
            if (amount == 0)
            {
                return;
            }
            // A tally only grows; removal is expressed as the difference between two tallies.
            if (amount < 0)
            {
                throw new ArgumentOutOfRangeException("amount");
            }
            // Quality below 1 is counted as quality 1, so 0, -2 and 1 all land on the same key.
            string key = KeyOf(prefab, Math.Max(1, quality));
            int current;
            units.TryGetValue(key, out current);
            // checked makes an overflowing count throw OverflowException instead of wrapping
            // negative.
            units[key] = checked(current + amount);
        }

        public int Units(string key)
        {
            int value;
            return units.TryGetValue(key, out value) ? value : 0;
        }

        public int UnitsOfPrefab(string prefab)
        {
            int total = 0;
            foreach (KeyValuePair<string, int> entry in units)
            {
                if (PrefabOf(entry.Key) == prefab)
                {
                    total += entry.Value;
                }
            }
            return total;
        }

        /// <summary>
        /// The copy gets its own dictionary, so a later Add to either tally does not show in the
        /// other.
        /// </summary>
        public ItemTally Clone()
        {
            ItemTally copy = new ItemTally();
            foreach (KeyValuePair<string, int> entry in units)
            {
                copy.units[entry.Key] = entry.Value;
            }
            return copy;
        }

        public bool SameAs(ItemTally other)
        {
            // Equal key counts plus every key here matching means both key sets are identical,
            // because no entry ever holds zero. A null tally is never the same.
            if (other == null || other.units.Count != units.Count)
            {
                return false;
            }
            foreach (KeyValuePair<string, int> entry in units)
            {
                if (other.Units(entry.Key) != entry.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Neither input is changed; the result starts as a copy of a and adds b key by key,
        /// throwing on overflow.
        /// </summary>
        public static ItemTally Sum(ItemTally a, ItemTally b)
        {
            ItemTally result = a.Clone();
            foreach (KeyValuePair<string, int> entry in b.units)
            {
                int current;
                result.units.TryGetValue(entry.Key, out current);
                result.units[entry.Key] = checked(current + entry.Value);
            }
            return result;
        }

        public override string ToString()
        {
            return string.Join(",", units.Select(p => p.Key + "x" + p.Value.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// The counted result of a verified grave withdrawal. Credit contains the units the player's inventory
    /// actually gained and therefore equals the units the grave lost; the two are the same thing observed from
    /// the other side, which is how a witnessed move is proven rather than assumed.
    /// </summary>
    public sealed class GraveTakeOutcome
    {
        /// <summary>
        /// Take starts this at true and clears it on any key whose two sides disagree.
        /// </summary>
        public bool Conserved;
        /// <summary>
        /// Keyed by prefab alone: different qualities of one prefab are merged into one credit.
        /// </summary>
        public readonly SortedDictionary<string, int> Credit = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public int CreditedUnits;
        public string Reason = "";
    }

    /// <summary>
    /// Pure rules of the grave transaction. They decide, without UnityEngine, which object stands for a
    /// dropped pack, and whether a fill or a withdrawal conserves every unit.
    ///
    /// Conservation is deliberately counted twice, once on each side. <see cref="FillConserved"/> proves unit
    /// conservation: the items the grave gained equal the body's loss, because items only move between those
    /// containers. <see cref="Take(ItemTally,ItemTally,ItemTally,ItemTally)"/> proves witnessed movement: the
    /// grave's loss and the inventory's gain agree, key by key, and each surviving pair becomes a Credit.
    /// </summary>
    public static class GraveRules
    {
        public const float GraveRadius = 1.5f;
        /// <summary>
        /// IsGraveRadius accepts up to this bound, not just GraveRadius.
        /// </summary>
        public const float MaximumGraveRadius = 2.5f;
        public const float TakeReachMeters = 2.4f;
        public const float FindRadius = 14f;
        public const int GiveUpScans = 3;

        public static bool IsGraveRadius(float radius)
        {
            // Only positive, finite-or-bounded radii count; 2.5 passes, while 2.6, 0, negatives
            // and NaN do not.
            return radius > 0f && radius <= MaximumGraveRadius && !float.IsNaN(radius);
        }

        /// <summary>
        /// A death whose contents went into a world object of its own, recognised by the radius recorded for
        /// the drop site.
        /// </summary>
        public static bool IsGraveDrop(DeathIncident incident)
        {
            return incident != null && incident.HasDropSite && IsGraveRadius(incident.DropRadius);
        }

        /// <summary>
        /// Units are conserved only if what remains on the body plus what the grave holds equals what the body
        /// held before, item by item.
        /// </summary>
        public static bool FillConserved(ItemTally bodyBefore, ItemTally bodyAfter, ItemTally graveAfter,
            out string reason)
        {
            reason = "";
            // Example: body before {Sword#1 x2}, body after {Sword#1 x1}, grave {Sword#1 x1} sums
            // back to x2 and passes; a unit found in neither container fails.
            ItemTally gained = ItemTally.Sum(bodyAfter, graveAfter);
            if (gained.SameAs(bodyBefore))
            {
                return true;
            }
            // All three tallies are spelled out so the lost or extra key can be read straight off
            // the reason.
            reason = "before " + (bodyBefore == null ? null : bodyBefore.ToString()) + " != body " +
                     (bodyAfter == null ? null : bodyAfter.ToString()) + " + grave " +
                     (graveAfter == null ? null : graveAfter.ToString());
            return false;
        }

        /// <summary>
        /// Reconcile a withdrawal. The function trusts neither side alone: a unit credited but never observed is
        /// a mismatch, and so is a unit observed but never credited. Once every key agrees the two totals are
        /// the same number, which is the conservation proof.
        /// </summary>
        public static GraveTakeOutcome Take(ItemTally graveBefore, ItemTally graveAfter, ItemTally bodyBefore,
            ItemTally bodyAfter)
        {
            GraveTakeOutcome outcome = new GraveTakeOutcome {Conserved = true};
            // The union of keys from all four tallies, so a key present on only one side is still
            // compared, with its absent counts read as 0.
            SortedSet<string> keys = new SortedSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> entry in graveBefore.Entries)
            {
                keys.Add(entry.Key);
            }
            foreach (KeyValuePair<string, int> entry in graveAfter.Entries)
            {
                keys.Add(entry.Key);
            }
            foreach (KeyValuePair<string, int> entry in bodyBefore.Entries)
            {
                keys.Add(entry.Key);
            }
            foreach (KeyValuePair<string, int> entry in bodyAfter.Entries)
            {
                keys.Add(entry.Key);
            }

            foreach (string key in keys)
            {
                // Example: grave had 5 and now 2 (lost 3), body had 0 and now 3 (gained 3): the
                // key agrees.
                int lost = graveBefore.Units(key) - graveAfter.Units(key);
                int gained = bodyAfter.Units(key) - bodyBefore.Units(key);
                if (lost != gained)
                {
                    outcome.Conserved = false;
                    // Only the last mismatching key, in ordinal order, remains in Reason.
                    outcome.Reason = "mismatch " + key + ": grave " + lost + " / body " + gained;
                }

                // Only what both sides agree moved is credited; lost 3 against gained 2 credits 2
                // even though the key is a mismatch. A negative change credits nothing.
                int movable = Math.Min(lost, gained);
                if (movable > 0)
                {
                    string prefab = ItemTally.PrefabOf(key);
                    int carry;
                    outcome.Credit.TryGetValue(prefab, out carry);
                    outcome.Credit[prefab] = carry + movable;
                    outcome.CreditedUnits += movable;
                }
            }
            return outcome;
        }

        /// <summary>
        /// What to conclude when 'take' finds no local object: the ZDO may simply not have streamed in yet, so
        /// the pack is only ever concluded lost when it is gone on the server as well as missing here.
        /// </summary>
        public static MissingGraveVerdict MissingObject(GraveState state, bool zdoRegistered, bool packEmpty)
        {
            // This check comes first: a registered Filled pack stays Filled even when it reads
            // empty.
            if (zdoRegistered && state == GraveState.Filled)
            {
                return MissingGraveVerdict.KeepFilled;     // the object just has not streamed in yet
            }
            // Without a registered ZDO the verdict is always MarkLost.
            return zdoRegistered && packEmpty ? MissingGraveVerdict.MarkFilled : MissingGraveVerdict.MarkLost;
        }

        /// <summary>
        /// The state a pack must now sit in. An empty fill is not a resting state - there is nothing to take from
        /// a container with no items - so it is Lost.
        /// </summary>
        public static GraveState StateAfterFill(int stacksInGrave)
        {
            // Zero and negative stack counts both count as empty.
            return stacksInGrave <= 0 ? GraveState.Lost : GraveState.Filled;
        }

        /// <summary>
        /// The object is not found locally, its ZDO is registered, and the pack reads empty.
        /// </summary>
        public static bool Unreadable(bool objectFound, bool zdoRegistered, bool packEmpty)
        {
            return !objectFound && zdoRegistered && packEmpty;
        }

        /// <summary>
        /// The state a settle pass ends in: Lost only when the grave holds no stacks and was not unreadable.
        /// </summary>
        public static GraveState SettledState(int stacksInGrave, bool unreadable)
        {
            // An unreadable pack stays Filled even at zero stacks, so a pack that merely failed to
            // load is not written off.
            return stacksInGrave <= 0 && !unreadable ? GraveState.Lost : GraveState.Filled;
        }

        /// <summary>
        /// What a take should SAY about a pack the world has arrived at but not filled yet. The waiting case is
        /// worth separating from Empty: it tells the player a grave is still settling in, rather than denying
        /// that one was ever there.
        /// </summary>
        public static GraveLook Look(bool objectFound, bool zdoRegistered, int itemsInside)
        {
            if (!objectFound)
            {
                return zdoRegistered ? GraveLook.WaitForObject : GraveLook.Empty;
            }
            return itemsInside > 0 ? GraveLook.Take : GraveLook.Empty;
        }

        /// <summary>
        /// Whether a fill may read the container yet. It reads ONLY while this world cannot have a second
        /// player: a grave visible to another player must not be opened behind their back.
        /// </summary>
        /// <param name="soloWorld">Exactly one player is in this world right now.</param>
        /// <param name="viewOwner">This client owns the grave's ZDO.</param>
        /// <param name="hasOwner">Someone owns it.</param>
        /// <param name="inUse">Another object currently holds the container.</param>
        public static GraveGate FillGate(bool soloWorld, bool viewOwner, bool hasOwner, bool inUse)
        {
            // The shared-world check comes first, so a multiplayer world gets Refuse, never Wait.
            if (!soloWorld)
            {
                return GraveGate.Refuse;
            }
            if (inUse)
            {
                return GraveGate.Wait;
            }
            // Open when this client owns the ZDO or nobody owns it; another owner means Refuse.
            return viewOwner || !hasOwner ? GraveGate.Open : GraveGate.Refuse;
        }

        /// <summary>
        /// The withdrawal's gate extends the fill gate: the body must be owned, and the grave's owner id must
        /// match the Companion's non-zero owner id.
        /// </summary>
        public static GraveGate TakeGate(bool soloWorld, bool bodyOwner, bool viewOwner, bool hasOwner, bool inUse,
            long graveOwnerId, long companionOwnerId)
        {
            // Identity checks run before FillGate, so their Refuse wins over Wait. A zero
            // companion owner id refuses even if the grave's id is also zero.
            if (!bodyOwner || graveOwnerId != companionOwnerId || companionOwnerId == 0L)
            {
                return GraveGate.Refuse;
            }
            return FillGate(soloWorld, viewOwner, hasOwner, inUse);
        }

        public enum GraveGate : byte
        {
            Open,
            Wait,
            Refuse,
        }

        public enum GraveLook : byte
        {
            Take,
            Empty,
            WaitForObject,
        }

        public enum MissingGraveVerdict : byte
        {
            KeepFilled,
            MarkFilled,
            MarkLost,
        }

        /// <summary>
        /// Coarse inventory tabs, derived from ItemDrop.ItemData.ItemType, used to order what is taken back.
        /// </summary>
        public enum GraveItemClass : byte
        {
            Weapon,
            Armor,
            Tool,
            Other,
        }

        /// <summary>
        /// A grave stack as the taking rules see it: which tab it counts against, and its weight.
        /// </summary>
        public struct GraveStack
        {
            public GraveItemClass Class;
            public float Weight;
        }

        /// <summary>
        /// What the Companion will carry home, weapons first. Order is a preference, not a filter: a stack that
        /// does not fit is skipped, not a reason to stop.
        /// </summary>
        public sealed class GraveTakePlan
        {
            /// <summary>The grave indices to move, in the order to move them.</summary>
            public readonly List<int> Take = new List<int>();

            /// <summary>Stacks the budget would not fit. 0 means the whole grave fits.</summary>
            public int LeftStacks;

            /// <summary>Total weight of the stacks chosen to move.</summary>
            public float TakenWeight;

            public bool Whole { get { return LeftStacks == 0; } }
        }

        /// <summary>
        /// Order the grave's stacks for a withdrawal and decide how many the carry budget allows.
        ///
        /// Weapons go first, then armour, then tools, and everything else rides home only on spare capacity.
        /// The budget is the carry limit minus the current pack weight.
        /// </summary>
        public static GraveTakePlan PlanTake(IReadOnlyList<GraveStack> stacks, float packWeight, float carryLimit)
        {
            GraveTakePlan plan = new GraveTakePlan();
            if (stacks == null)
            {
                return plan;
            }
            // A non-finite limit or weight gives a zero budget, and so does a pack already heavier
            // than the limit. Example: limit 300, pack 280 gives budget 20.
            float budget = !float.IsNaN(carryLimit) && !float.IsInfinity(carryLimit) &&
                           !float.IsNaN(packWeight) && !float.IsInfinity(packWeight)
                ? Math.Max(0f, carryLimit - packWeight)
                : 0f;
            // Tabs run in enum order, which is what puts weapons first and Other last.
            for (int tab = (int)GraveItemClass.Weapon; tab <= (int)GraveItemClass.Other; tab++)
            {
                for (int index = 0; index < stacks.Count; index++)
                {
                    if ((int)stacks[index].Class != tab)
                    {
                        continue;
                    }
                    float weight = stacks[index].Weight;
                    // A stack that does not fit is counted and skipped, and a lighter later stack
                    // may still fit: with budget 20, weights 15, 10, 5 take the first and third.
                    if (float.IsNaN(weight) || float.IsInfinity(weight) || weight < 0f ||
                        plan.TakenWeight + weight > budget)
                    {
                        plan.LeftStacks++;
                        continue;
                    }
                    // Indices refer to positions in the caller's stacks list.
                    plan.Take.Add(index);
                    plan.TakenWeight += weight;
                }
            }
            return plan;
        }

        /// <summary>
        /// True when the holders together hold exactly the carried units, each unit in one place
        /// only. With no holders, carried must be empty.
        /// </summary>
        public static bool Single(ItemTally carried, params ItemTally[] holders)
        {
            ItemTally total = new ItemTally();
            foreach (ItemTally holder in holders)
            {
                total = ItemTally.Sum(total, holder);
            }
            return total.SameAs(carried);
        }

        /// <summary>
        /// Unlisted item types fall to Other, so only the listed values ever rank ahead of spare
        /// capacity.
        /// </summary>
        public static GraveItemClass ClassOf(int itemType)
        {
            switch (itemType)
            {
                case 3:
                case 4:
                case 5:
                case 9:
                case 14:
                case 20:
                case 22:
                    return GraveItemClass.Weapon;
                case 6:
                case 7:
                case 11:
                case 17:
                case 18:
                case 24:
                    return GraveItemClass.Armor;
                case 15:
                case 19:
                    return GraveItemClass.Tool;
                default:
                    return GraveItemClass.Other;
            }
        }
    }
}
